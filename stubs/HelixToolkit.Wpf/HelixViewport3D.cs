// Stands in for HelixToolkit.Wpf.HelixViewport3D: a control hosting a WPF Viewport3D with a perspective camera, mouse camera control and zoom to extents.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>
    /// Hosts a Viewport3D whose children are the visuals added in XAML or code. The camera looks at
    /// a target (Position + LookDirection); the camera controller turns, pans and zooms it with the
    /// mouse. A white head light shines along the view so unlit scenes stay visible. Camera moves
    /// are applied at once (animation times are not played); the coordinate system and view cube
    /// switches are kept but nothing draws them.
    /// </summary>
    [ContentProperty(nameof(Children))]
    public class HelixViewport3D : Control
    {
        public static readonly RoutedEvent CameraChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(CameraChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(HelixViewport3D));

        public static readonly DependencyProperty ShowCoordinateSystemProperty = DependencyProperty.Register(
            nameof(ShowCoordinateSystem), typeof(bool), typeof(HelixViewport3D), new PropertyMetadata(false));

        /// <summary>
        /// Defaults to false here, unlike HelixToolkit, where the view cube is shown by default.
        /// </summary>
        public static readonly DependencyProperty ShowViewCubeProperty = DependencyProperty.Register(
            nameof(ShowViewCube), typeof(bool), typeof(HelixViewport3D), new PropertyMetadata(false));

        private readonly Border m_border;
        private readonly Viewport3D m_viewport;
        private readonly CameraController m_controller;
        private readonly DirectionalLight m_headLight;
        private Point3D m_fixedRotationPoint;
        private bool m_hasFixedRotationPoint;

        public HelixViewport3D()
        {
            var camera = new PerspectiveCamera(new Point3D(10, -10, 10), new Vector3D(-10, 10, -10), new Vector3D(0, 0, 1), 45);
            m_viewport = new Viewport3D { Camera = camera, ClipToBounds = true };
            // This white head light is always present and follows the view, unlike HelixToolkit,
            // where the head light stays off unless IsHeadLightEnabled is set.
            m_headLight = new DirectionalLight(Colors.White, camera.LookDirection);
            m_viewport.Children.Add(new ModelVisual3D { Content = m_headLight });
            m_controller = new CameraController(this);
            m_controller.Children.Add(m_viewport);
            m_border = new Border { Child = m_controller };
            m_border.SetBinding(Border.BackgroundProperty, new Binding(nameof(Background)) { Source = this });
            AddVisualChild(m_border);
            camera.Changed += (s, e) => onCameraChanged();
            SizeChanged += (s, e) => onCameraChanged();
        }

        public event RoutedEventHandler CameraChanged
        {
            add { AddHandler(CameraChangedEvent, value); }
            remove { RemoveHandler(CameraChangedEvent, value); }
        }

        public ProjectionCamera Camera => m_viewport.Camera as ProjectionCamera;

        public CameraController CameraController => m_controller;

        public Visual3DCollection Children => m_viewport.Children;

        public MouseGesture RotateGesture { get; set; } = new MouseGesture(MouseAction.RightClick);

        public MouseGesture PanGesture { get; set; } = new MouseGesture(MouseAction.RightClick, ModifierKeys.Shift);

        /// <summary>Turning is done about the camera target until a fixed rotation point is set.</summary>
        public Point3D FixedRotationPoint
        {
            get { return m_fixedRotationPoint; }
            set
            {
                m_fixedRotationPoint = value;
                // Setting the point switches it on at once, unlike HelixToolkit, which turns about
                // the fixed point only when FixedRotationPointEnabled is also true.
                m_hasFixedRotationPoint = true;
            }
        }

        /// <summary>Kept for callers; the wheel always zooms towards the camera target.</summary>
        public bool ZoomAroundMouseDownPoint { get; set; }

        public bool ShowCoordinateSystem
        {
            get { return (bool)GetValue(ShowCoordinateSystemProperty); }
            set { SetValue(ShowCoordinateSystemProperty, value); }
        }

        public bool ShowViewCube
        {
            get { return (bool)GetValue(ShowViewCubeProperty); }
            set { SetValue(ShowViewCubeProperty, value); }
        }

        internal Point3D RotationCenter
        {
            get
            {
                var camera = Camera;
                return m_hasFixedRotationPoint || camera == null ? m_fixedRotationPoint : camera.Position + camera.LookDirection;
            }
        }

        /// <summary>World units per screen pixel at the camera target, used to size points, lines and labels.</summary>
        internal double WorldPerPixel
        {
            get
            {
                double height = ActualHeight > 0 ? ActualHeight : 400;
                switch (Camera)
                {
                    case PerspectiveCamera p:
                        return 2 * p.LookDirection.Length * Math.Tan(p.FieldOfView * Math.PI / 360) / height;
                    case OrthographicCamera o:
                        return o.Width / (ActualWidth > 0 ? ActualWidth : height);
                    default:
                        return 1;
                }
            }
        }

        public void SetView(Point3D position, Vector3D lookDirection, Vector3D upDirection, double animationTime)
        {
            var camera = Camera;
            if (camera == null)
            {
                return;
            }
            camera.Position = position;
            camera.LookDirection = lookDirection;
            camera.UpDirection = upDirection;
        }

        /// <summary>Moves the camera back along its view direction until all visuals fit the view.</summary>
        public void ZoomExtents(double animationTime)
        {
            var camera = Camera;
            Rect3D bounds = Rect3D.Empty;
            foreach (Visual3D child in Children)
            {
                Rect3D b = VisualTreeHelper.GetContentBounds(child);
                b.Union(VisualTreeHelper.GetDescendantBounds(child));
                if (!b.IsEmpty && child.Transform != null)
                {
                    b = child.Transform.TransformBounds(b);
                }
                bounds.Union(b);
            }
            if (camera == null || bounds.IsEmpty)
            {
                return;
            }
            var center = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
            double radius = Math.Max(new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length / 2, 1e-3);
            Vector3D dir = camera.LookDirection;
            if (dir.Length == 0 || double.IsNaN(dir.Length))
            {
                dir = new Vector3D(0, 0, -1);
            }
            dir.Normalize();
            double distance = radius * 2;
            if (camera is PerspectiveCamera p)
            {
                distance = radius / Math.Sin(p.FieldOfView * Math.PI / 360);
            }
            else if (camera is OrthographicCamera o)
            {
                o.Width = radius * 2;
            }
            camera.LookDirection = dir * distance;
            camera.Position = center - camera.LookDirection;
        }

        private void onCameraChanged()
        {
            var camera = Camera;
            if (camera == null)
            {
                return;
            }
            m_headLight.Direction = camera.LookDirection;
            double worldPerPixel = WorldPerPixel;
            foreach (Visual3D child in Children)
            {
                (child as ScreenSpaceVisual3D)?.OnCameraChanged(camera, worldPerPixel);
            }
            RaiseEvent(new RoutedEventArgs(CameraChangedEvent, this));
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => m_border;

        protected override Size MeasureOverride(Size constraint)
        {
            m_border.Measure(constraint);
            return m_border.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            m_border.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }
    }
}
