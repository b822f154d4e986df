// Stands in for the screen-sized visuals of HelixToolkit.Wpf: the shared base of points, lines and labels whose size is given in pixels.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>
    /// Sizes given in pixels are turned into world units at the camera target distance. The mesh is
    /// rebuilt when that scale changes by more than a quarter (zooming), not on every turn of the camera.
    /// </summary>
    public abstract class ScreenSpaceVisual3D : ModelVisual3D
    {
        private double m_builtScale;

        /// <summary>World units per pixel of the viewport this visual is in.</summary>
        internal double WorldPerPixel { get; private set; } = 1;

        internal ProjectionCamera Camera { get; private set; }

        internal virtual void OnCameraChanged(ProjectionCamera camera, double worldPerPixel)
        {
            Camera = camera;
            WorldPerPixel = worldPerPixel;
            double ratio = m_builtScale > 0 ? worldPerPixel / m_builtScale : 0;
            if (ratio < 0.8 || ratio > 1.25)
            {
                Rebuild();
            }
        }

        /// <summary>Takes the scale of the viewport the visual has just been added to.</summary>
        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            DependencyObject parent = VisualTreeHelper.GetParent(this);
            while (parent != null && parent is not HelixViewport3D)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            if (parent is HelixViewport3D viewport && viewport.Camera != null)
            {
                Camera = viewport.Camera;
                WorldPerPixel = viewport.WorldPerPixel;
                Rebuild();
            }
        }

        protected void Rebuild()
        {
            m_builtScale = WorldPerPixel;
            Content = BuildModel();
        }

        protected static void OnGeometryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ScreenSpaceVisual3D)d).Rebuild();
        }

        /// <summary>A flat colour that shows the same from every side and under any light.</summary>
        protected static Material FlatMaterial(Brush brush)
        {
            var material = new MaterialGroup();
            material.Children.Add(new DiffuseMaterial(Brushes.Black));
            material.Children.Add(new EmissiveMaterial(brush));
            material.Freeze();
            return material;
        }

        protected abstract Model3D BuildModel();
    }
}
