/*
 * Hosts ArtnetNodesControl in a tool window owned by the application's main window and passes the
 * server, universe configuration and main view to the control's init. The window position is
 * restored on open and saved once the window has closed.
 */
using ELM.Model.Artnet;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;
using static ELM.Model.Output.OutputManager;

namespace ELM.View.Config {
    public partial class ArtnetNodesWindow : MetroWindow {
        /// <summary>
        /// Static, so every instance shares the saved position and it survives closing and
        /// reopening the window.
        /// </summary>
        private static ViewConstants.WindowPosition m_position = new ViewConstants.WindowPosition();
        private ViewConstants.ToolWindowHelper m_toolWindow;

        public ArtnetNodesWindow(ArtnetServer server, UniverseOutputConfig[] universeOutputConfig, IMainView mainView) {
            InitializeComponent();

            Owner = Application.Current.MainWindow;

            m_toolWindow = new ViewConstants.ToolWindowHelper(mainView, this);
            m_position.restore(this);

            nodesControl.init(server, universeOutputConfig, mainView);
            Closed += ArtnetNodesWindow_Closed;
        }

        private void ArtnetNodesWindow_Closed(object sender, System.EventArgs a) {
            m_position.save(this);
        }

        /// <summary>
        /// Releases the tool-window helper and the control's view model before the base closing
        /// logic runs.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
            m_toolWindow.Dispose();
            nodesControl.cleanup();
            base.OnClosing(e);
        }
    }
}
