/*
 * Hosts a nodes control in a window owned by the application's main window. It hands the control
 * the server, the per-universe output configs and the main view when the window is built, and
 * calls the control's cleanup when the window closes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MahApps.Metro.Controls;
using TalmeZa.Model;
using TalmeZa.Model.Artnet;
using TalmeZa.Model.Output;

namespace TalmeZa.View.Config {
  public partial class ArtnetNodesWindow : MetroWindow {
    
    public ArtnetNodesWindow(ArtnetServer server, List<OutputManager.UniverseOutputConfig> universeOutputConfig, IMainView mainView) {
      InitializeComponent();
      Owner = App.Current.MainWindow;

      nodesControl.init(server, universeOutputConfig, mainView);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
      // Cleanup runs before base.OnClosing raises Closing, so it happens even if a Closing handler
      // then cancels the close.
      nodesControl.cleanup();
      base.OnClosing(e);
    }
  }
}
