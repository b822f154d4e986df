/*
 * Shows one voxel stage in a read-only monitor window with its wiring drawn. The constructor
 * titles the window with the stage name, builds a non-interactive VoxelVolumeView for the view
 * model and optional console, and puts it in the host. SetWiringVisible and SetTestPattern let
 * callers change that view and the stage's test mode after the window is open.
 */
namespace ELM.View.Stage
{
    using ELM.ViewModel.Stage;
    using ELM.Model.Voxel;

    public partial class VoxelMonitorWindow: MahApps.Metro.Controls.MetroWindow
    {
        // ================================================================
        // ------------------------ Fields --------------------------------
        // ================================================================
        private readonly VoxelVolumeView m_view;
        private readonly VoxelStageViewModel m_vm;
        // ================================================================

        public VoxelMonitorWindow(VoxelStageViewModel viewModel,
                                  Model.Console? console = null)
        {
            InitializeComponent();
            Title = viewModel.Name;
            m_vm  = viewModel;

            // The view starts with wiring shown; SetWiringVisible can hide it later.
            m_view = new VoxelVolumeView(viewModel, console, interactive: false, showWiring: true);
            host.Content = m_view;

            // Cleanup is tied to Closed, so the view is stopped once the window is gone.
            Closed += (_, _) => m_view.Cleanup();
        }

        public void SetWiringVisible(bool visible) => m_view.SetWiringVisible(visible);

        /// <summary>
        /// Unknown names are ignored and leave the current test state untouched. "Off" parses but
        /// switches testing off, so any other pattern turns it on.
        /// </summary>
        public void SetTestPattern(string name)
        {
            if (System.Enum.TryParse<EVoxelTestPattern>(name, ignoreCase: true, out var p))
            {
                m_vm.Model.TestMode.Pattern   = p;
                m_vm.Model.TestMode.IsTesting = p != EVoxelTestPattern.Off;
            }
        }
    }
}
