// Stands in for HelixToolkit.Wpf.PointsVisual3D: draws each point as a small cube of Size pixels in one colour.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class PointsVisual3D : ScreenSpaceVisual3D
    {
        public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
            nameof(Points), typeof(Point3DCollection), typeof(PointsVisual3D), new PropertyMetadata(null, OnGeometryChanged));

        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
            nameof(Color), typeof(Color), typeof(PointsVisual3D), new PropertyMetadata(Colors.Black, OnGeometryChanged));

        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
            nameof(Size), typeof(double), typeof(PointsVisual3D), new PropertyMetadata(1.0, OnGeometryChanged));

        public Point3DCollection Points
        {
            get { return (Point3DCollection)GetValue(PointsProperty); }
            set { SetValue(PointsProperty, value); }
        }

        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        public double Size
        {
            get { return (double)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        protected override Model3D BuildModel()
        {
            var points = Points;
            if (points == null || points.Count == 0)
            {
                return null;
            }
            var builder = new MeshBuilder(false, false, false);
            double half = Size * WorldPerPixel / 2;
            foreach (Point3D p in points)
            {
                // Each point becomes a cube sized for the camera target's distance, unlike
                // HelixToolkit, which draws a flat screen-facing square that keeps its pixel size
                // at every depth.
                builder.AddCube(p, half);
            }
            return new GeometryModel3D(builder.ToMesh(true), FlatMaterial(new SolidColorBrush(Color)));
        }
    }
}
