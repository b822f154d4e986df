// Stands in for HelixToolkit.Wpf.ArrowVisual3D: a round shaft from Point1 with a cone head at Point2.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>The head is three diameters long (at most half the arrow) and twice as wide as the shaft.</summary>
    public class ArrowVisual3D : ModelVisual3D
    {
        public static readonly DependencyProperty Point1Property = DependencyProperty.Register(
            nameof(Point1), typeof(Point3D), typeof(ArrowVisual3D), new PropertyMetadata(new Point3D(), onChanged));

        public static readonly DependencyProperty Point2Property = DependencyProperty.Register(
            nameof(Point2), typeof(Point3D), typeof(ArrowVisual3D), new PropertyMetadata(new Point3D(0, 0, 10), onChanged));

        public static readonly DependencyProperty DiameterProperty = DependencyProperty.Register(
            nameof(Diameter), typeof(double), typeof(ArrowVisual3D), new PropertyMetadata(1.0, onChanged));

        public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
            nameof(Fill), typeof(Brush), typeof(ArrowVisual3D), new PropertyMetadata(Brushes.Blue, onChanged));

        public ArrowVisual3D()
        {
            update();
        }

        public Point3D Point1
        {
            get { return (Point3D)GetValue(Point1Property); }
            set { SetValue(Point1Property, value); }
        }

        public Point3D Point2
        {
            get { return (Point3D)GetValue(Point2Property); }
            set { SetValue(Point2Property, value); }
        }

        public double Diameter
        {
            get { return (double)GetValue(DiameterProperty); }
            set { SetValue(DiameterProperty, value); }
        }

        public Brush Fill
        {
            get { return (Brush)GetValue(FillProperty); }
            set { SetValue(FillProperty, value); }
        }

        private static void onChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ArrowVisual3D)d).update();
        }

        private void update()
        {
            Vector3D dir = Point2 - Point1;
            double length = dir.Length;
            if (length == 0)
            {
                Content = null;
                return;
            }
            double headLength = Math.Min(Diameter * 3, length / 2);
            Point3D neck = Point2 - dir * (headLength / length);
            var builder = new MeshBuilder(true, false, false);
            builder.AddCylinder(Point1, neck, Diameter / 2, Diameter / 2, 12);
            // Both cylinders are fixed at 12 divisions and the head at three diameters, while
            // Helix's ArrowVisual3D takes these from its ThetaDiv and HeadLength properties, which
            // this stub lacks.
            builder.AddCylinder(neck, Point2, Diameter, 0, 12);
            Content = new GeometryModel3D(builder.ToMesh(true), new DiffuseMaterial(Fill));
        }
    }
}
