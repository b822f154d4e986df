// Stands in for HelixToolkit.Wpf.DefaultLights: a soft ambient light and two directional lights for a scene.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class DefaultLights : ModelVisual3D
    {
        public DefaultLights()
        {
            var lights = new Model3DGroup();
            lights.Children.Add(new AmbientLight(Color.FromRgb(40, 40, 40)));
            lights.Children.Add(new DirectionalLight(Color.FromRgb(120, 120, 120), new Vector3D(-1, -1, -2)));
            lights.Children.Add(new DirectionalLight(Color.FromRgb(60, 60, 60), new Vector3D(1, 1, 1)));
            Content = lights;
        }
    }
}
