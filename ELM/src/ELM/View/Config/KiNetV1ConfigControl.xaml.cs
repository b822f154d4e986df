/*
 * Drives the settings panel for the KiNetV1 output. init hands the output manager and main view to
 * a universes view model, a status monitor and the network selector. The first time the control
 * becomes visible, it fills the universe list, binds the server's network binding and starts the
 * server. While the control is visible, a one-second timer refreshes each universe's in-use flag
 * and the status panel; hiding it stops the timer and closes the locate window. init must run
 * before the control is first shown, because the visibility handler reads m_outputManager and the
 * view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using System.Windows.Threading;

using ELM.ViewModel.Config;
using ELM.Model;
using static ELM.Model.StripFixture;
using ELM.Model.Output;
using ELM.Model.Diagnostics;
using ELM.Model.KiNet;
using ELM.View;



namespace ELM.View.Config
{
    /// <summary>
    /// Interaction logic for KiNetV1ConfigControl.xaml
    /// </summary>
    public partial class KiNetV1ConfigControl : UserControl
    {
        /// <summary>
        /// A Windows Forms timer, whose Tick arrives through the creating thread's message loop, so
        /// the handler can update controls directly; only the visibility handler starts and stops
        /// it.
        /// </summary>
        private System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Set once on first visibility; it guards the one-time population and makes the group-size
        /// combo handler ignore changes before then.
        /// </summary>
        private bool m_hasBeenPopulated = false;
        /// <summary>
        /// The open channel monitor and locate windows, or null; each Closed handler clears its
        /// field so a later click builds a fresh window.
        /// </summary>
        private DMXChannelViewWindow m_channelViewWindow;
        private LocateUniverseWindow m_locateWindow;

        private OutputManager m_outputManager;
        private IMainView m_view;

        public KiNetV1ConfigControl()
        {
            InitializeComponent();

            // 1000 ms, so universe activity and status refresh once per second while the control
            // is visible.
            m_refreshTimer.Interval = 1000;
            m_refreshTimer.Tick += m_refreshTimer_Tick;

            nodeConfigureBtn.Click += NodeConfigureBtn_Click;
            locateBtn.Click += LocateBtn_Click;
            monitorBtn.Click += ChannelsMonitorBtn_Click;

            IsVisibleChanged += Control_IsVisibleChanged;
        }

        public void init(OutputManager outputManager, IMainView view)
        {
            m_outputManager = outputManager;
            m_view = view;

            initNetworkSelector(networkControl, m_outputManager.KiNetV1Server);

            DataContext = new UniversesConfigViewModel(m_outputManager.universesConfigFor(EDMXUniverseType.KiNetV1),
                                                       (string)"kinet hardcoded output id",
                                                       0,
                                                       1,
                                                       false);

            // The first callback always returns true; the second reads IsOutputActive on every
            // call, so the monitor sees the live output state rather than a snapshot.
            statusControl.DataContext = new StatusMonitorViewModel(m_outputManager.KiNetV1Server.Status,
                                                                   new Func<bool>(() =>
                                                                   {
                                                                       return true;
                                                                   }),
                                                                  new Func<bool>(() =>
                                                                  {
                                                                      return m_outputManager.KiNetV1Server.IsOutputActive;
                                                                  }));

            networkControl.AdapterChange += networkControl_AdapterChange;
        }

        private void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            if (IsVisible == true)
            {
                // Runs one refresh at once so the panel is current without waiting a second for
                // the first tick.
                m_refreshTimer_Tick(null, null);
                m_refreshTimer.Start();
                if (m_hasBeenPopulated == false)
                {
                    m_hasBeenPopulated = true;
                    // Population runs in this order: universes, available adapters, server
                    // binding, then the NIC handler is subscribed and called once, which starts
                    // the server on the current adapters and refreshes discovery.
                    ViewModel.populateUniverses();
                    ViewModel.setAvailableNics(m_outputManager.NetworkManager.NetworkAdapters);
                    ViewModel.attachBinding(m_outputManager.KiNetV1Server.NetBinding);
                    ViewModel.NicSelectionChanged += onNicSelectionChanged;
                    onNicSelectionChanged();
                    // Adapter list changes reach the view model later through onAdaptersChanged,
                    // which posts to the dispatcher.
                    m_outputManager.NetworkManager.AdaptersChange += onAdaptersChanged;
                    // The view model calls ConfirmAssign with a title and message and gets back
                    // the main view's confirmation result.
                    ViewModel.ConfirmAssign = (string title, string message) =>
                    {
                        return m_view.showConfirmMessage(texts.ELM_View_Enum_RequestType_kA1645H, title, message,
                                    texts.ELM_View_Config_KiNetConfigControl_ConfirmAssign_title_AssignController_V_4H);
                    };
                    ViewModel.NbUniversesPerGroup = m_outputManager.KiNetV1Server.NbUniversesPerGroup;
                }
            }
            else
            {
                m_refreshTimer.Stop();
                // Only the locate window is closed on hide; an open channel monitor stays open.
                if (m_locateWindow != null)
                {
                    m_locateWindow.Close();
                    m_locateWindow = null;
                }
            }
        }

        private void ChannelsMonitorBtn_Click(object sender, RoutedEventArgs a)
        {
            if (m_channelViewWindow != null)
            {
                ViewConstants.makeSureWindowIsFocused(m_channelViewWindow);
            }
            else
            {
                // Built on the view model's current universe rows; the title is "DMX: " plus the
                // localized KiNet name.
                m_channelViewWindow = new DMXChannelViewWindow(m_outputManager, ViewModel.UniverseOutputConfig, m_view);
                m_channelViewWindow.Title = @"DMX: " + Localizer.T(texts.ELM_View_LocateUniverseWindow_init_KiNet_iS, "KiNet");
                m_channelViewWindow.Closed += m_channelViewWindow_Closed;
                m_channelViewWindow.Show();
            }
        }

        private void m_channelViewWindow_Closed(object sender, EventArgs a)
        {
            m_channelViewWindow.Closed -= m_channelViewWindow_Closed;
            m_channelViewWindow = null;
        }

        private void LocateBtn_Click(object sender, RoutedEventArgs a)
        {
            if (m_locateWindow != null)
            {
                ViewConstants.makeSureWindowIsFocused(m_locateWindow);
            }
            else
            {
                m_locateWindow = new LocateUniverseWindow(m_outputManager, ViewModel.UniverseOutputConfig, m_view);
                m_locateWindow.Closed += M_locateWindow_Closed;
                m_locateWindow.Show();
            }
        }

        private void M_locateWindow_Closed(object sender, EventArgs a)
        {
            m_locateWindow.Closed -= M_locateWindow_Closed;
            m_locateWindow = null;
        }

        private void NodeConfigureBtn_Click(object sender, RoutedEventArgs a)
        {
            try
            {
                List<UniversesConfigViewModel.UniverseConfigViewModel> universes = ViewModel.UniverseOutputConfig;
                int count = 0;

                // Walks consecutive universes from the 1-based nodeFirstUniverse for up to
                // nodeCount entries and stops at the end of the list. For example, first 3 and
                // count 2 on ten rows sets indexes 2 and 3.
                for (int i = (int)nodeFirstUniverse.Value - 1; i < universes.Count && count < nodeCount.Value; ++count, ++i)
                {
                    // Each universe gets the box text as it stands, so a blank or wildcard entry
                    // is copied unchanged to every universe in the run.
                    universes[i].setRawIP(nodeIP.Text);

                    string ip = nodeIP.Text.Trim();

                    // Only a concrete address, non-empty and with no '*', is stepped on by one for
                    // the next universe. If stepping throws, the text is left as is and the
                    // following universes reuse it.
                    if (ip != "" && !ip.Contains("*", StringComparison.Ordinal)) // is an IP address
                    {
                        try
                        {
                            nodeIP.Text = KiNetConfigControl.getNextIpAddress(ip, 1);
                        }
                        catch
                        {
                        }
                    }
                }
                // Advances by the number actually assigned, so in the example above the field
                // moves from 3 to 5 and the next click carries on after this run.
                nodeFirstUniverse.Value += count;
            }
            catch (Exception e)
            {
                m_view.EventHandler.onError(Localizer.errorTitle(texts.user_interface_outputs_configuration_node_configuration_failure_45p, "Node configuration failure"), e);
            }
        }

        private void NbUniversesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs a)
        {
            // Selections made before the first population are ignored.
            if (m_hasBeenPopulated == false) return;

            // Queued on the dispatcher so it runs after the current selection event. It returns
            // the pager to its first page, then pushes the view model's group size to the server.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                universesPages.SelectedIndex = 0;
                m_outputManager.KiNetV1Server.NbUniversesPerGroup = ViewModel.NbUniversesPerGroup;
            }));
            
        }

        /// <summary>
        /// The focused box's data context is its universe row; any other context is ignored.
        /// </summary>
        private void IPTextBox_GotFocus(object sender, RoutedEventArgs a)
        {
            ((sender as FrameworkElement)?.DataContext as UniversesConfigViewModel.UniverseConfigViewModel)?.setHasFocus(true);
        }

        private void IPTextBox_LostFocus(object sender, RoutedEventArgs a)
        {
            UniversesConfigViewModel.UniverseConfigViewModel universe = (sender as FrameworkElement)?.DataContext as UniversesConfigViewModel.UniverseConfigViewModel;
            universe?.setHasFocus(false);
            // If the sender carries no universe row, focus is cleared on every row instead.
            if (universe == null)
            {
                foreach (UniversesConfigViewModel.UniverseConfigViewModel m in ViewModel.UniverseOutputConfig) m.setHasFocus(false);
            }
        }

        private void m_refreshTimer_Tick(object sender, EventArgs a)
        {
            // DataContext stays null until init, so ticks before then do nothing.
            if (ViewModel == null) return;

            List<UniversesConfigViewModel.UniverseConfigViewModel> universes = ViewModel.UniverseOutputConfig;
            KiNetV1Server server = m_outputManager.KiNetV1Server;

            foreach (UniversesConfigViewModel.UniverseConfigViewModel universe in universes)
            {
                // Buffers are indexed by the universe number held in each row.
                universe.IsActive = m_outputManager.universeBuffersFor(EDMXUniverseType.KiNetV1)[universe.Universe].IsInUse;
            }

            ViewModel.refreshStatus();

            // The status panel is shown and refreshed only while the server reports errors or
            // warnings.
            if (server.Status.HasErrors || server.Status.HasWarnings)
            {
                statusControl.Visibility = Visibility.Visible;
                (statusControl.DataContext as StatusMonitorViewModel).refresh();
            }
            else
            {
                statusControl.Visibility = Visibility.Collapsed;
            }
        }

        private UniversesConfigViewModel ViewModel
        {
            get
            {
                return DataContext as UniversesConfigViewModel;
            }
        }

        private void networkControl_AdapterChange(NetworkAdapter adapter)
        {
            // The chosen adapter goes to the output manager at once; only the warning update is
            // posted to the dispatcher.
            m_outputManager.KiNetV1NetworkAdapter = adapter;

            Dispatcher.BeginInvoke((Action)(() =>
            {
                // The warning is hidden only when the adapter's first IPv4 octet is 10 and shown
                // for any other address.
                ipConfigWarningBox.Visibility = adapter.ipBytes[0] == 10 ? Visibility.Collapsed : Visibility.Visible;
            }));
        }

        private void initNetworkSelector(NetworkSelectorControl control, KiNetV1Server server)
        {
            // The preferred MAC, preferred IP and current adapter are set on the selector before
            // its init runs with the network manager.
            control.PreferredMAC = server.PreferredNetworkAdapterMAC;
            control.PreferredIP = server.PreferredNetworkAdapterIP;
            control.Adapter = server.CurNetworkAdapter;
            control.init(m_outputManager.NetworkManager);
        }

        private void onAdaptersChanged(List<NetworkAdapter> adapters)
        {
            // Posted to the control's dispatcher so the view model is updated on the UI thread;
            // any exception is discarded.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    ViewModel?.setAvailableNics(adapters);
                }
                catch
                {
                }
            }));

        }

        private void onNicSelectionChanged()
        {
            try
            {
                // Restarts the server over the full adapter list, then refreshes discovery; a
                // failure is only logged as a warning and the panel carries on.
                m_outputManager?.KiNetV1Server?.start(m_outputManager.NetworkManager.NetworkAdapters);

                m_outputManager?.refreshDiscovery();
            }
            catch (Exception e)
            {
                Log.Warn("Failed to restart KiNet output due to " + e.GetType().Name + " Exception: " + e.Message);
            }
        }
    }
}
