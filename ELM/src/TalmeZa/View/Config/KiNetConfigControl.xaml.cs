/*
 * Shows the KiNet output settings: a network adapter selector, a list of per-universe controls and
 * a status panel. While the control is visible, a one-second timer copies each universe's active
 * state from the server. init must run before the control is shown; it binds the selector to the
 * server's adapter preferences, sets the view model and the status view model, and forwards
 * adapter choices to the output manager. The universe list is built on first display and grows in
 * pages behind a button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TalmeZa.Model;
using TalmeZa.Model.KiNet;
using TalmeZa.ViewModel;
using TalmeZa.ViewModel.Config;
using TalmeZa.Model.Output;

namespace TalmeZa.View.Config {
  public partial class KiNetConfigControl : UserControl {
    private OutputManager m_outputManager;
    private System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();

    public KiNetConfigControl() {
      InitializeComponent();
      m_refreshTimer.Interval = 1000;
      m_refreshTimer.Tick += m_refreshTimer_Tick;
      IsVisibleChanged += Control_IsVisibleChanged;
    }

    public void init(OutputManager outputManager) {
      m_outputManager = outputManager;

      initNetworkSelector(networkControl, m_outputManager.KiNetServer);

      DataContext = new UniversesConfigViewModel(m_outputManager.KinetOutputConfig, "broadcast", 0, 1, false);
      statusControl.DataContext = new StatusMonitorViewModel("", m_outputManager.KiNetServer.Status, () => m_outputManager.KiNetServer.IsOutputActive, "", ""); 

      networkControl.AdapterChange += networkControl_AdapterChange;
    }

    private void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
      if (IsVisible) {
        // One refresh runs at once, so the state is current before the first timer tick.
        m_refreshTimer_Tick(null, null);
        m_refreshTimer.Start();
        // The list is populated only on first display; later showings keep the items already
        // built.
        if (this.listBox.Items.Count == 0) {
          ViewModel.populateUniverses();
          populateUniverses();
        }
      } else {
        m_refreshTimer.Stop();
      }
    }

    /// <summary>
    /// Adds universe controls in pages and keeps a load-more button as the last item while
    /// universes remain. With 500 universes, the first call adds 192 controls and the button. A
    /// click removes the button and adds 160 more, up to 352, and the next click adds the last 148
    /// without putting the button back.
    /// </summary>
    private void populateUniverses() {
      Button loadMoreButton = null;
      if (listBox.Items.Count > 0) {
        // The button is taken out before counting, so Items.Count is then the number of universe
        // controls already shown.
        loadMoreButton = this.listBox.Items[this.listBox.Items.Count - 1] as Button;
        listBox.Items.RemoveAt(listBox.Items.Count - 1);
      }
      int count = listBox.Items.Count == 0 ? 192 : 160;
      for (int i = listBox.Items.Count, upto = Math.Min(listBox.Items.Count + count, ViewModel.UniverseOutputConfig.Count); i < upto; i++) {
        var uni = ViewModel.UniverseOutputConfig[i];
        listBox.Items.Add(new KiNetUniverseControl() { DataContext = uni });
      }
      if (listBox.Items.Count < ViewModel.UniverseOutputConfig.Count) {
        if (loadMoreButton == null) {
          loadMoreButton = new Button() { Content = "Show more devices", Margin = new Thickness(5) };
          loadMoreButton.Click += LoadMoreButton_Click;
        }
        listBox.Items.Add(loadMoreButton);
      }
    }
    private void LoadMoreButton_Click(object sender, RoutedEventArgs e) {
      populateUniverses();
    }

    private void m_refreshTimer_Tick(object sender, EventArgs e) {
      // DataContext holds no UniversesConfigViewModel before init, so a tick at that point does
      // nothing.
      if (ViewModel == null) return;
      var universes = this.ViewModel.UniverseOutputConfig;
      var server = this.m_outputManager.KiNetServer;
      foreach (var uni in universes) {
        uni.IsActive = server.isOutputUniverseActive(uni.Universe);
      }
      // The status panel is shown and refreshed only while the server reports errors or warnings.
      if (server.Status.HasErrors || server.Status.HasWarnings) {
        statusControl.Visibility = Visibility.Visible;
        (statusControl.DataContext as StatusMonitorViewModel).refresh();
      }
      else {
        statusControl.Visibility = Visibility.Collapsed;
      }
    }
    private UniversesConfigViewModel ViewModel {
      get { return this.DataContext as UniversesConfigViewModel; }
    }
    private void networkControl_AdapterChange(NetworkAdapter adapter) {
      m_outputManager.KiNetNetworkAdapter = adapter;
    }
    private void initNetworkSelector(NetworkSelectorControl control, KiNetServer server) {
      control.PreferredMAC = server.PreferredNetworkAdapterMAC;
      control.PreferredIP = server.PreferredNetworkAdapterIP;
      control.Adapter = server.CurNetworkAdapter;
      control.init(m_outputManager.NetworkManager);
    }
  }
}
