// Stands in for HelixToolkit.Wpf.BillboardTextVisual3D: a text label at a point that always faces the camera.
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>The label is a quad centred on Position, turned to the camera on every camera move and sized in pixels.</summary>
    public class BillboardTextVisual3D : ScreenSpaceVisual3D
    {
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
            nameof(Position), typeof(Point3D), typeof(BillboardTextVisual3D), new PropertyMetadata(new Point3D(), OnGeometryChanged));

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(BillboardTextVisual3D), new PropertyMetadata(null, OnGeometryChanged));

        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
            nameof(Foreground), typeof(Brush), typeof(BillboardTextVisual3D), new PropertyMetadata(Brushes.Black, OnGeometryChanged));

        public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register(
            nameof(FontSize), typeof(double), typeof(BillboardTextVisual3D), new PropertyMetadata(12.0, OnGeometryChanged));

        public Point3D Position
        {
            get { return (Point3D)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        public double FontSize
        {
            get { return (double)GetValue(FontSizeProperty); }
            set { SetValue(FontSizeProperty, value); }
        }

        internal override void OnCameraChanged(ProjectionCamera camera, double worldPerPixel)
        {
            base.OnCameraChanged(camera, worldPerPixel);
            Rebuild();
        }

        protected override Model3D BuildModel()
        {
            var camera = Camera;
            if (string.IsNullOrEmpty(Text) || camera == null)
            {
                return null;
            }
            var text = new FormattedText(Text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), FontSize, Foreground, 1.0);
            var drawing = new GeometryDrawing(Foreground, null, text.BuildGeometry(new Point()));
            var brush = new DrawingBrush(drawing) { Stretch = Stretch.Uniform };

            Vector3D right = Vector3D.CrossProduct(camera.LookDirection, camera.UpDirection);
            right.Normalize();
            Vector3D up = Vector3D.CrossProduct(right, camera.LookDirection);
            up.Normalize();
            right *= text.Width * WorldPerPixel / 2;
            up *= text.Height * WorldPerPixel / 2;
            Point3D c = Position;
            var mesh = new MeshGeometry3D
            {
                Positions = new Point3DCollection { c - right - up, c + right - up, c + right + up, c - right + up },
                TextureCoordinates = new PointCollection { new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0) },
                TriangleIndices = new Int32Collection { 0, 1, 2, 0, 2, 3 },
            };
            return new GeometryModel3D(mesh, new EmissiveMaterial(brush));
        }
    }
}
