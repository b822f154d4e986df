// Stands in for HelixToolkit.Wpf.LinesVisual3D: draws each pair of points as a bar Thickness pixels wide.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class LinesVisual3D : ScreenSpaceVisual3D
    {
        public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
            nameof(Points), typeof(Point3DCollection), typeof(LinesVisual3D), new PropertyMetadata(null, OnGeometryChanged));

        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
            nameof(Color), typeof(Color), typeof(LinesVisual3D), new PropertyMetadata(Colors.Black, OnGeometryChanged));

        public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register(
            nameof(Thickness), typeof(double), typeof(LinesVisual3D), new PropertyMetadata(1.0, OnGeometryChanged));

        /// <summary>Segment ends in pairs: points 0-1 are the first segment, 2-3 the second.</summary>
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

        public double Thickness
        {
            get { return (double)GetValue(ThicknessProperty); }
            set { SetValue(ThicknessProperty, value); }
        }

        protected override Model3D BuildModel()
        {
            var points = Points;
            if (points == null || points.Count < 2)
            {
                return null;
            }
            var builder = new MeshBuilder(false, false, false);
            double half = Thickness * WorldPerPixel / 2;
            for (int i = 0; i + 1 < points.Count; i += 2)
            {
                // Each segment becomes a square-section bar whose width is scaled only at the
                // camera target, unlike HelixToolkit, which builds flat screen-facing quads that
                // keep the pixel thickness at every depth.
                builder.AddPrism(points[i], points[i + 1], half);
            }
            return new GeometryModel3D(builder.ToMesh(true), FlatMaterial(new SolidColorBrush(Color)));
        }
    }
}
