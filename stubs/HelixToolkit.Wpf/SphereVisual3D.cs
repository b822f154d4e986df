// Stands in for HelixToolkit.Wpf.SphereVisual3D: a sphere of a given centre, radius and fill.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>The unit sphere mesh is built once; centre and radius move and scale it.</summary>
    public class SphereVisual3D : ModelVisual3D
    {
        public static readonly DependencyProperty CenterProperty = DependencyProperty.Register(
            nameof(Center), typeof(Point3D), typeof(SphereVisual3D), new PropertyMetadata(new Point3D(), onChanged));

        public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register(
            nameof(Radius), typeof(double), typeof(SphereVisual3D), new PropertyMetadata(1.0, onChanged));

        public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
            nameof(Fill), typeof(Brush), typeof(SphereVisual3D), new PropertyMetadata(Brushes.Blue, onChanged));

        private static MeshGeometry3D s_unitSphere;
        private readonly GeometryModel3D m_model = new GeometryModel3D();

        public SphereVisual3D()
        {
            if (s_unitSphere == null)
            {
                var builder = new MeshBuilder(true, false, false);
                // The sphere always has 24 divisions, and centre and radius only scale and move
                // this one shared mesh; the HelixToolkit class instead has ThetaDiv and PhiDiv
                // properties and rebuilds its own mesh when they, the centre or the radius change.
                builder.AddSphere(new Point3D(), 1, 24);
                s_unitSphere = builder.ToMesh(true);
            }
            m_model.Geometry = s_unitSphere;
            Content = m_model;
            update();
        }

        public Point3D Center
        {
            get { return (Point3D)GetValue(CenterProperty); }
            set { SetValue(CenterProperty, value); }
        }

        public double Radius
        {
            get { return (double)GetValue(RadiusProperty); }
            set { SetValue(RadiusProperty, value); }
        }

        public Brush Fill
        {
            get { return (Brush)GetValue(FillProperty); }
            set { SetValue(FillProperty, value); }
        }

        private static void onChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SphereVisual3D)d).update();
        }

        private void update()
        {
            var place = new Transform3DGroup();
            place.Children.Add(new ScaleTransform3D(Radius, Radius, Radius));
            place.Children.Add(new TranslateTransform3D(Center.X, Center.Y, Center.Z));
            m_model.Transform = place;
            m_model.Material = new DiffuseMaterial(Fill);
        }
    }
}
