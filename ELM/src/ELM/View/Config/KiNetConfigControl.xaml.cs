/*
 * Drives the KiNet output settings panel. init must run first, since almost every handler uses the
 * output manager or the view model it sets as DataContext. While the panel is visible, a
 * one-second timer refreshes each universe's active flag and the server status. The first time the
 * panel becomes visible, it populates universes and adapters, binds the network, and wires adapter
 * and NIC events, once only. The monitor and locate buttons each keep at most one child window,
 * and the configure button assigns consecutive ports of one node to consecutive universes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using ELM.Model;
using ELM.Model.Diagnostics;
using ELM.Model.KiNet;
using ELM.Model.Output;
using static ELM.Model.StripFixture;
using ELM.ViewModel.Config;


using Timer = System.Windows.Forms.Timer;

namespace ELM.View.Config {

    public partial class KiNetConfigControl : UserControl {

        private bool m_hasBeenPopulated;
        private Timer m_refreshTimer = new Timer();
        private DMXChannelViewWindow m_channelViewWindow;
        private LocateUniverseWindow m_locateWindow;
        private OutputManager m_outputManager;
        private IMainView m_view;

        public KiNetConfigControl() {
            InitializeComponent();

            m_refreshTimer.Interval = 1000;  // Refresh the GUI once per second
            m_refreshTimer.Tick += m_refreshTimer_Tick;

            nodeConfigureBtn.Click += NodeConfigureBtn_Click;
            locateBtn.Click += LocateBtn_Click;
            monitorBtn.Click += ChannelsMonitorBtn_Click;
            IsVisibleChanged += Control_IsVisibleChanged;
        }

        public void init(OutputManager outputManager, IMainView view) {
            m_outputManager = outputManager;
            m_view = view;

            initNetworkSelector(networkControl, m_outputManager.KiNetServer);

            // Sets the DataContext that the ViewModel property reads; ViewModel is null until this
            // runs.
            DataContext = new UniversesConfigViewModel(m_outputManager.universesConfigFor(EDMXUniverseType.KiNetV2), awe.jlw(49171), 0, 1, false);

            // The lambdas are evaluated later, so the status view model always reads the current
            // output state.
            statusControl.DataContext = new StatusMonitorViewModel(m_outputManager.KiNetServer.Status, () => true, () => m_outputManager.KiNetServer.IsOutputActive);
            networkControl.AdapterChange += networkControl_AdapterChange;
        }

        private void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a) {
            if (IsVisible) {
                // Runs one tick at once so the panel doesn't show stale flags for the first
                // second.
                m_refreshTimer_Tick(null, null);
                m_refreshTimer.Start();

                // The flag makes this setup run once and also unblocks
                // NbUniversesComboBox_SelectionChanged, so selection changes made while populating
                // are ignored.
                if (!m_hasBeenPopulated) {
                    m_hasBeenPopulated = true;

                    ViewModel.populateUniverses();
                    ViewModel.setAvailableNics(m_outputManager.NetworkManager.NetworkAdapters);
                    ViewModel.attachBinding(m_outputManager.KiNetServer.NetBinding);
                    ViewModel.NicSelectionChanged += onNicSelectionChanged;
                    // Called once by hand so the server starts with the current selection, not
                    // only on later changes.
                    onNicSelectionChanged();
                    m_outputManager.NetworkManager.AdaptersChange += onAdaptersChanged;
                    ViewModel.ConfirmAssign = (a, b) => m_view.showConfirmMessage(awe.jlw(48203), a, b, awe.jlw(48353));
                    ViewModel.NbUniversesPerGroup = m_outputManager.KiNetServer.NbUniversesPerGroup;
                }
            } else {
                m_refreshTimer.Stop();

                // Hiding the panel closes the locate window; the monitor window is left open.
                if (m_locateWindow != null) {
                    m_locateWindow.Close();
                    m_locateWindow = null;
                }
            }
        }

        private void ChannelsMonitorBtn_Click(object sender, RoutedEventArgs a) {
            // Only one monitor window at a time; its Closed handler clears the field so the next
            // click builds a new one.
            if (m_channelViewWindow != null) {
                ViewConstants.makeSureWindowIsFocused(m_channelViewWindow);
            } else {
                m_channelViewWindow = new DMXChannelViewWindow(m_outputManager, ViewModel.UniverseOutputConfig, m_view);
                m_channelViewWindow.Title = awe.jlw(49350) + Localizer.T(awe.jlw(49362), awe.jlw(53089));
                m_channelViewWindow.Closed += m_channelViewWindow_Closed;
                m_channelViewWindow.Show();
            }
        }

        private void m_channelViewWindow_Closed(object sender, EventArgs a) {
            m_channelViewWindow.Closed -= m_channelViewWindow_Closed;
            m_channelViewWindow = null;
        }

        private void LocateBtn_Click(object sender, RoutedEventArgs a) {
            if (m_locateWindow != null) {
                ViewConstants.makeSureWindowIsFocused(m_locateWindow);
            } else {
                m_locateWindow = new LocateUniverseWindow(m_outputManager, ViewModel.UniverseOutputConfig, m_view);
                m_locateWindow.Closed += M_locateWindow_Closed;
                m_locateWindow.Show();
            }
        }

        private void M_locateWindow_Closed(object sender, EventArgs a) {
            m_locateWindow.Closed -= M_locateWindow_Closed;
            m_locateWindow = null;
        }

        private void NbUniversesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs a) {
            if (!m_hasBeenPopulated) {
                return;
            }

            // Runs after the current selection handling finishes. It returns paging to the first
            // page and pushes the chosen group size to the server.
            Dispatcher.BeginInvoke(() => {
                universesPages.SelectedIndex = 0;
                m_outputManager.KiNetServer.NbUniversesPerGroup = ViewModel.NbUniversesPerGroup;
            });
        }

        private void IPTextBox_GotFocus(object sender, RoutedEventArgs a) {
            ((sender as FrameworkElement)?.DataContext
                as UniversesConfigViewModel.UniverseConfigViewModel)
                ?.setHasFocus(true);
        }

        private void IPTextBox_LostFocus(object sender, RoutedEventArgs a) {

            var vm = (sender as FrameworkElement)?.DataContext
                as UniversesConfigViewModel.UniverseConfigViewModel;

            vm?.setHasFocus(false);

            // If the TextBox has multiple bindings but some are for fields without DataContext,
            // those fields are bound to default instances of controls that still get the focus.
            // They do not inherit the window DataContext.
            if (vm == null) {
                // Without a row view model there is no way to tell which row lost focus, so focus
                // is cleared on every universe row.
                foreach(var optVm in ViewModel.UniverseOutputConfig) {
                    optVm.setHasFocus(false);
                }
            }
        }

        private void m_refreshTimer_Tick(object sender, EventArgs a) {

            if (ViewModel == null) {
                return;
            }

            var universes = ViewModel.UniverseOutputConfig;
            var server = m_outputManager.KiNetServer;

            foreach (var univCfg in universes) {
                // The buffer is looked up by the row's universe number, not by the row's position
                // in the list.
                univCfg.IsActive = m_outputManager.universeBuffersFor(EDMXUniverseType.KiNetV2)[univCfg.Universe].IsInUse;
            }

            ViewModel.refreshStatus();

            // The status area appears only while the server reports errors or warnings; otherwise
            // it takes no space.
            if (server.Status.HasErrors || server.Status.HasWarnings) {
                statusControl.Visibility = Visibility.Visible;
                (statusControl.DataContext as StatusMonitorViewModel).refresh();
            } else {
                statusControl.Visibility = Visibility.Collapsed;
            }
        }

        private UniversesConfigViewModel ViewModel => DataContext as UniversesConfigViewModel;

        private void networkControl_AdapterChange(NetworkAdapter adapter) {
            m_outputManager.KiNetNetworkAdapter = adapter;

            Dispatcher.BeginInvoke(() => {
                ipConfigWarningBox.Visibility = adapter.ipBytes[0] == 10 ? Visibility.Collapsed : Visibility.Visible;
            });
        }

        private void initNetworkSelector(NetworkSelectorControl control, KiNetServer server) {
            control.PreferredMAC = server.PreferredNetworkAdapterMAC;
            control.PreferredIP = server.PreferredNetworkAdapterIP;
            control.Adapter = server.CurNetworkAdapter;
            // Preferences and the current adapter are assigned before init is called.
            control.init(m_outputManager.NetworkManager);
        }

        private void NodeConfigureBtn_Click(object sender, RoutedEventArgs a) {
            try {
                int nbConfigured = 0;
                var universes = ViewModel.UniverseOutputConfig;
                string rawNodeIP = nodeIP.Text.Trim();
                int port = (int)startPort.Value;

                // The node's first universe is entered 1-based. The loop stops at the end of the
                // list, after nodeNbPorts universes, or once the port passes 16. Example: start
                // port 15 and 3 ports gives ports 15 and 16, then 17 breaks, so only 2 are
                // configured.
                for (int u = (int)nodeFirstUniverse.Value - 1; u < universes.Count && nbConfigured < nodeNbPorts.Value; u++) {

                    universes[u].setRawIP(nodeIP.Text);
                    universes[u].Port = port;

                    nbConfigured++;
                    port++;

                    if (port > 16) {
                        break;
                    }
                }

                // The IP moves to the next usable address unless it equals a fixed special value
                // or contains a wildcard.
                if (rawNodeIP != awe.jlw(52839) && !rawNodeIP.Contains("*", StringComparison.Ordinal)) {
                    try {
                        nodeIP.Text = getNextIpAddress(rawNodeIP, 1);

                    } catch {
                        // Ignore, invalid user input.
                    }
                }
                // Moves the first-universe field past the universes just configured, so the next
                // click continues from there.
                nodeFirstUniverse.Value += nbConfigured;

            } catch (Exception ex) {
                m_view.EventHandler.onError(Localizer.errorTitle(awe.jlw(48745), awe.jlw(48698)), ex);
            }
        }

        public static string getNextIpAddress(string ipAddress, uint increment) {

            if (!IPAddress.TryParse(ipAddress, out var ipAdress)) {
                // Text that isn't a valid address is returned unchanged.
                return ipAddress;
            }
            byte[] nextIp;
            // The bytes are reversed into a host integer, on a little-endian machine, so adding
            // the increment carries into higher octets.
            var inetIp = BitConverter.ToUInt32(Enumerable.Reverse(ipAdress.GetAddressBytes()).ToArray(), 0);

            // Skips *.0 and *.255 addresses
            do {
                inetIp += increment;
                nextIp = BitConverter.GetBytes(inetIp);
            } while (!isIPValid(nextIp));

            return string.Join(awe.jlw(48801), Enumerable.Reverse(nextIp));
        }

        /// <summary>
        /// The bytes come in GetBytes order, so index 0 is the last octet. The method rejects a
        /// last octet of 0, or 255 in any position.
        /// </summary>
        private static bool isIPValid(byte[] ip) {

            for (int i = 0; i < ip.Length; i++) {

                if (i == 0 && ip[i] == 0 || ip[i] == 255) {
                    return false;
                }
            }

            return true;
        }

        private void onAdaptersChanged(List<NetworkAdapter> adapters) {

            // Moved onto the UI dispatcher. Errors are swallowed because the view may already be
            // gone by the time it runs.
            Dispatcher.BeginInvoke(() => {
                try {
                    ViewModel?.setAvailableNics(adapters);
                } catch {
                    // Ignore (view may be gone).
                }
            });
        }

        private void onNicSelectionChanged() {

            try {
                // Restarts the KiNet server on the current adapter list and refreshes discovery. A
                // failure is only logged, so a bad NIC choice never throws out of the selection
                // event.
                m_outputManager?.KiNetServer?.start(m_outputManager.NetworkManager.NetworkAdapters);
                m_outputManager?.refreshDiscovery();

            } catch (Exception e) {
                Log.Warn(awe.jlw(48511) + e.GetType().Name + awe.jlw(48609) + e.Message);
            }
        }
    }
}
