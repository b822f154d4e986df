/*
 * Shows a voxel stage as a 3D point cloud, optionally painted with live colours from a console and
 * overlaid with a wiring path. Constructor flags choose whether the camera can be handled, whether
 * a wiring path object is built and whether live painting replaces the plain points. Painting
 * follows the control's visibility and stops when unloaded, while Cleanup pauses the wiring and
 * disposes the painter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using ELM.Model;
using ELM.ViewModel.Stage;
using HelixToolkit.Wpf;

namespace ELM.View.Stage
{
    public partial class VoxelVolumeView : UserControl
    {
        private readonly VoxelWirePath m_wire;
        private readonly VoxelLivePaint m_paint;
        private readonly Point3DCollection m_noPoints = new Point3DCollection();
        private readonly Point3DCollection m_positions;

        public VoxelVolumeView(VoxelStageViewModel viewModel, ELM.Model.Console console, bool liveColours = true, bool interactive = true, bool showAxes = true, bool showWiring = false)
        {
            InitializeComponent();

            m_positions = viewModel.Positions;
            points.Points = m_positions;

            // A non-interactive view ignores mouse input and hides the camera buttons and help.
            viewPort.IsHitTestVisible = interactive;
            viewControls.Visibility = interactive ? Visibility.Visible : Visibility.Collapsed;
            cameraHelp.Visibility = interactive ? Visibility.Visible : Visibility.Collapsed;
            if(interactive)
            {
                viewResetBtn.Click += (a, b) => VoxelCameraControls.Reset(viewPort);
                viewFrontBtn.Click += (a, b) => VoxelCameraControls.Front(viewPort);
                viewTopBtn.Click += (a, b) => VoxelCameraControls.Top(viewPort);
                viewSideBtn.Click += (a, b) => VoxelCameraControls.Side(viewPort);
            }

            if(showAxes || showWiring)
            {
                // The wiring object is built only when axes or wiring are requested, so m_wire may
                // be null for the rest of the control's life.
                m_wire = new VoxelWirePath(viewPort) { ShowWiring = showWiring };
                m_wire.setData(viewModel.wiringStrips(), viewModel.Bounds, viewModel.addressLabels());
            }

            VoxelCameraControls.ApplyInitialView(viewPort);

            if(liveColours && console != null)
            {
                m_paint = new VoxelLivePaint(viewPort, console, viewModel.Model, interactive) { ShowColours = true };
                // Live colours replace the plain points by swapping in an empty collection.
                points.Points = m_noPoints;
            }

            IsVisibleChanged += (a, b) => updateActive();
            Loaded += (a, b) => updateActive();
            Unloaded += (a, b) => m_paint?.setActive(false);
        }

        /// <summary>
        /// Painting runs only while the control is visible, and does nothing when no painter was
        /// created.
        /// </summary>
        private void updateActive() => m_paint?.setActive(IsVisible);

        public void SetWiringVisible(bool visible) { if(m_wire != null) { m_wire.ShowWiring = visible; } }

        public void Cleanup()
        {
            m_wire?.Pause();
            m_paint?.Dispose();
        }
    }
}
