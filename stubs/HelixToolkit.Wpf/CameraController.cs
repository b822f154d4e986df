// Stands in for HelixToolkit.Wpf.CameraController: turns, pans and zooms the camera of a HelixViewport3D with the mouse and answers the standard view commands.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>
    /// The input layer over the viewport. The rotate and pan gestures of the viewport start a drag;
    /// the wheel zooms. The view commands look along the model axes with Z up (front looks along -X,
    /// left along -Y, right along +Y).
    /// </summary>
    public class CameraController : Grid
    {
        public static readonly RoutedCommand FrontViewCommand = new RoutedCommand(nameof(FrontViewCommand), typeof(CameraController));
        public static readonly RoutedCommand LeftViewCommand = new RoutedCommand(nameof(LeftViewCommand), typeof(CameraController));
        public static readonly RoutedCommand RightViewCommand = new RoutedCommand(nameof(RightViewCommand), typeof(CameraController));

        private readonly HelixViewport3D m_owner;
        private Point m_lastPoint;
        private bool m_rotating;
        private bool m_panning;

        internal CameraController(HelixViewport3D owner)
        {
            m_owner = owner;
            Background = Brushes.Transparent;
            CommandBindings.Add(new CommandBinding(FrontViewCommand, (s, e) => ChangeDirection(new Vector3D(-1, 0, 0), new Vector3D(0, 0, 1), 0)));
            CommandBindings.Add(new CommandBinding(LeftViewCommand, (s, e) => ChangeDirection(new Vector3D(0, -1, 0), new Vector3D(0, 0, 1), 0)));
            CommandBindings.Add(new CommandBinding(RightViewCommand, (s, e) => ChangeDirection(new Vector3D(0, 1, 0), new Vector3D(0, 0, 1), 0)));
        }

        /// <summary>Zooms out by the given fraction of the target distance (negative zooms in).</summary>
        public void AddZoomForce(double delta)
        {
            var camera = m_owner.Camera;
            if (camera == null)
            {
                return;
            }
            Point3D target = camera.Position + camera.LookDirection;
            Vector3D look = camera.LookDirection * Math.Max(0.01, 1 + delta);
            camera.LookDirection = look;
            camera.Position = target - look;
        }

        /// <summary>Looks along the given direction at the same target from the same distance.</summary>
        public void ChangeDirection(Vector3D lookDirection, Vector3D upDirection, double animationTime)
        {
            var camera = m_owner.Camera;
            if (camera == null)
            {
                return;
            }
            Point3D target = camera.Position + camera.LookDirection;
            double distance = camera.LookDirection.Length;
            lookDirection.Normalize();
            camera.LookDirection = lookDirection * distance;
            camera.Position = target - camera.LookDirection;
            camera.UpDirection = upDirection;
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            m_panning = m_owner.PanGesture != null && m_owner.PanGesture.Matches(this, e);
            m_rotating = !m_panning && m_owner.RotateGesture != null && m_owner.RotateGesture.Matches(this, e);
            if (m_panning || m_rotating)
            {
                m_lastPoint = e.GetPosition(this);
                CaptureMouse();
                Focus();
                e.Handled = true;
            }
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (m_panning || m_rotating)
            {
                m_panning = m_rotating = false;
                ReleaseMouseCapture();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var camera = m_owner.Camera;
            if ((!m_panning && !m_rotating) || camera == null)
            {
                return;
            }
            Point p = e.GetPosition(this);
            Vector delta = p - m_lastPoint;
            m_lastPoint = p;
            Vector3D right = Vector3D.CrossProduct(camera.LookDirection, camera.UpDirection);
            right.Normalize();
            Vector3D up = Vector3D.CrossProduct(right, camera.LookDirection);
            up.Normalize();
            if (m_panning)
            {
                double scale = m_owner.WorldPerPixel;
                camera.Position += (-right * delta.X + up * delta.Y) * scale;
                return;
            }
            // Dragging sideways turns about the up direction, dragging up and down about the
            // camera's right direction, both about the rotation centre.
            Point3D center = m_owner.RotationCenter;
            var turn = new Transform3DGroup();
            turn.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(camera.UpDirection, -delta.X * 0.5), center));
            turn.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(right, -delta.Y * 0.5), center));
            Vector3D look = turn.Transform(camera.LookDirection);
            Vector3D newUp = turn.Transform(camera.UpDirection);
            camera.Position = turn.Transform(camera.Position);
            camera.LookDirection = look;
            camera.UpDirection = newUp;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            AddZoomForce(-e.Delta / 1200.0);
            e.Handled = true;
        }
    }
}
