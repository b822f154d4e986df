/*
 * Provides the settings panel for Art-Net output and keeps its switches, takeover mode and
 * display-mode box in step with the OutputManager in both directions. `init` must run before the
 * panel is shown or clicked, because the handlers use the output manager and main view it stores
 * without null checks. User changes are written to the model and flag the main view as modified.
 * Model change events write back to the controls under the `m_isRefreshing` guard, so the control
 * handlers do not echo the value. Visibility starts or stops a one-second status poll, and the
 * first time the panel is shown it fills the universe view model. The nodes, locate and monitor
 * windows are each kept to one open instance.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using ELM.ViewModel.Config;
using ELM.Model.Output;
using ELM.Model.Artnet;
using static ELM.Model.StripFixture;
using System.CodeDom.Compiler;

namespace ELM.View.Config
{
	/// <summary>
	/// Logique d'interaction pour ArtnetConfigControl.xaml
	/// </summary>
	///
	public partial class ArtnetConfigControl : UserControl
	{
        /// <summary>
        /// Each auxiliary window field is null while that window is closed; its Closed handler
        /// clears it so the next button click creates a fresh window.
        /// </summary>
        ArtnetNodesWindow m_nodesWindow;
        LocateUniverseWindow m_locateWindow;
        DMXChannelViewWindow m_channelViewWindow;
        /// <summary>
        /// Set the first time the panel becomes visible; gates the one-time universe and NIC
        /// population and makes the group-size handler ignore selection changes before then.
        /// </summary>
        bool m_hasBeenPopulated = false;
        /// <summary>
        /// A Windows Forms timer raises Tick through the creating thread's message loop, so the
        /// tick handler can update WPF controls directly.
        /// </summary>
        System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// True while code sets control values itself; the toggle, takeover and display-mode
        /// handlers return early so those programmatic changes are not written back to the model or
        /// mark the document modified.
        /// </summary>
        bool m_isRefreshing = false;
        /// <summary>
        /// Stays null until init runs, and the click, tick and toggle handlers dereference it
        /// directly.
        /// </summary>
        OutputManager m_outputManager = null;

        IMainView m_mainView;
        
		/// <summary>
		/// Wires button, toggle and combo events only; the timer is not started here, and the
		/// display-mode box is subscribed later in init.
		/// </summary>
		public ArtnetConfigControl()
		{
			this.InitializeComponent();

            this.showNodes.Click += showNodes_Click;
            this.locateBtn.Click += LocateBtn_Click;
            this.monitorBtn.Click += ChannelsMonitorBtn_Click;

            this.sendPartialFrames.Toggled += sendPartialFrames_IsCheckedChanged;
            this.sendArtSync.Toggled += SendArtSync_IsCheckedChanged;
            this.automaticUnicast.Toggled += AutomaticUnicast_Toggled;
            this.automaticTakeoverMode.SelectionChanged += AutomaticTakeoverMode_SelectionChanged;

            // Items are LocalizedEnum wrappers of the three takeover modes, so the selection
            // handler converts SelectedValue back to the enum.
            this.automaticTakeoverMode.ItemsSource = LocalizedEnumExt.ToLocalized(new[] { ArtnetServer.EAutomaticTakeoverMode.disabled , ArtnetServer.EAutomaticTakeoverMode.primary , ArtnetServer.EAutomaticTakeoverMode.backup }) ;

            // Poll every 1000 ms while visible.
            m_refreshTimer.Interval = 1000;
            m_refreshTimer.Tick += (m_refreshTimer_Tick);

            IsVisibleChanged += ArtnetConfigControl_IsVisibleChanged;
        }

        private void showNodes_Click(object sender, RoutedEventArgs a)
        {
            // A second click only brings the existing nodes window to the front.
            if (m_nodesWindow != null)
            {
                ViewConstants.makeSureWindowIsFocused(m_nodesWindow);
                return;
            }

            m_nodesWindow = new ArtnetNodesWindow(m_outputManager.ArtnetOutputServer, m_outputManager.universesConfigFor(EDMXUniverseType.ArtNet), m_mainView);
            m_nodesWindow.Closed += nodesWindow_Closed;
            m_nodesWindow.Show();
        }


        private void nodesWindow_Closed(object sender, EventArgs a)
        {
            m_nodesWindow.Closed -= nodesWindow_Closed;
            m_nodesWindow = null;
        }


        private void LocateBtn_Click(object sender, RoutedEventArgs a)
        {
            if (m_locateWindow != null)
            {
                ViewConstants.makeSureWindowIsFocused(m_locateWindow);
                return;
            }

            // The locate window gets the view model's universe list; unlike the other two windows,
            // it is closed when this panel is hidden.
            m_locateWindow = new LocateUniverseWindow(m_outputManager, ViewModel.UniverseOutputConfig, m_mainView);
            m_locateWindow.Closed += (M_locateWindow_Closed);
            m_locateWindow.Show();
        }
   
        private void M_locateWindow_Closed(object sender, EventArgs a)
        {
            m_locateWindow.Closed -= (M_locateWindow_Closed);
            m_locateWindow = null;
        }

        private void ChannelsMonitorBtn_Click(object sender, RoutedEventArgs a)
        {
            if (m_channelViewWindow != null)
            {
                ViewConstants.makeSureWindowIsFocused(m_channelViewWindow);
                return;
            }

            m_channelViewWindow = new DMXChannelViewWindow(m_outputManager, ViewModel.UniverseOutputConfig, m_mainView);
            // Gives a title such as "ArtNet Monitor", with only the second word localized.
            m_channelViewWindow.Title = "ArtNet" + " " + Localizer.T("Monitor" , "Monitor");
            m_channelViewWindow.Closed += m_channelViewWindow_Closed;
            m_channelViewWindow.Show();
        }

        private void m_channelViewWindow_Closed(object sender, EventArgs a)
        {
            m_channelViewWindow.Closed -= m_channelViewWindow_Closed;
            m_channelViewWindow = null;
        }

        private void ArtnetConfigControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            // Showing the panel runs one tick at once, so status appears without waiting a full
            // second, then starts polling.
            if (IsVisible)
            {
                // start to refresh timer
                m_refreshTimer_Tick(null, null);
                m_refreshTimer.Start();

                // The hex/decimal preference lives on the main view and may have changed while the
                // panel was hidden; the guard stops the resulting box change from re-marking the
                // document modified.
                if (m_mainView.DisplayArtnetHexadecimal != ViewModel.DisplayHexadecimal)
                {
                    m_isRefreshing = true;
                    this.refreshDisplayModeBox();
                    this.ViewModel.DisplayHexadecimal = m_mainView.DisplayArtnetHexadecimal;
                    m_isRefreshing = false;
                }

                if (m_hasBeenPopulated == false)
                {
                    m_hasBeenPopulated = true;

                    // Runs once: fills universes and the NIC list, binds the server's network
                    // binding, then calls onNicSelectionChanged directly so the server starts with
                    // the current adapters.
                    this.ViewModel.populateUniverses();

                    this.ViewModel.setAvailableNics(m_outputManager.NetworkManager.NetworkAdapters);
                    this.ViewModel.attachBinding(m_outputManager.ArtnetOutputServer.NetBinding);
                    this.ViewModel.NicSelectionChanged += this.onNicSelectionChanged;
                    onNicSelectionChanged();

                    // Later adapter changes from the network manager refresh the NIC list via
                    // onAdaptersChanged.
                    m_outputManager.NetworkManager.AdaptersChange += this.onAdaptersChanged;

                    // Callback the view model calls before an assignment that would overwrite; it
                    // returns whatever the main view's confirmation dialog returns.
                    this.ViewModel.ConfirmAssign = (title, text) =>
                    {
                        return m_mainView.showConfirmMessage("Artnet (overwrite)" , title , text , "Overwrite") ;
                    };

                    this.ViewModel.NbUniversesPerGroup = m_outputManager.ArtnetOutputServer.NbUniversesPerGroup;
                }
            }
            else
            {
                // Hiding stops polling and closes only the locate window; the nodes and monitor
                // windows stay open.
                m_refreshTimer.Stop();
                if (m_locateWindow != null)
                {
                    m_locateWindow.Close();
                    m_locateWindow = null;
                }
            }
        }

        private void AutomaticTakeoverMode_SelectionChanged(object sender, SelectionChangedEventArgs a)
        {
            if (m_isRefreshing) return;
            // The model write is deferred through the dispatcher, so it runs after the selection
            // event has finished.
            Dispatcher.BeginInvoke(() =>
            {
                m_outputManager.AutomaticTakeoverMode = (ArtnetServer.EAutomaticTakeoverMode)(automaticTakeoverMode.SelectedValue as LocalizedEnum<ArtnetServer.EAutomaticTakeoverMode>);
            });
        }

        private void NbUniversesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs a)
        {
            // Ignored before first population; afterwards it resets the pager to its first page
            // and then pushes the view model's group size to the server.
            if (!m_hasBeenPopulated) return;
            Dispatcher.BeginInvoke(() =>
            {
                universesPages.SelectedIndex = 0;

                m_outputManager.ArtnetOutputServer.NbUniversesPerGroup = this.ViewModel.NbUniversesPerGroup;
            });
        }

        private void IPTextBox_GotFocus(object sender, RoutedEventArgs a)
        {
            ((sender as FrameworkElement)?.DataContext as UniversesConfigViewModel.UniverseConfigViewModel)?.setHasFocus(true);
        }

        private void IPTextBox_LostFocus(object sender, RoutedEventArgs a)
        {
            // If the sender has no universe row as its DataContext, focus is cleared on every
            // universe row instead of a single one.
            var universeConfigVM = ((sender as FrameworkElement)?.DataContext as UniversesConfigViewModel.UniverseConfigViewModel);
            universeConfigVM?.setHasFocus(false);
            if (universeConfigVM == null)
            {
                foreach (var univConfigVM in this.ViewModel.UniverseOutputConfig)
                {
                    univConfigVM.setHasFocus(false);
                }
            }
        }


        private void DisplayModeBox_SelectionChanged(object sender, SelectionChangedEventArgs a)
        {
            if (m_isRefreshing) return;
            // The chained assignment sets the main view's preference and the view model from the
            // box's index in one step, then marks the document modified.
            this.ViewModel.DisplayHexadecimal = m_mainView.DisplayArtnetHexadecimal = IsHexadecimalDisplayModeSelected;
            m_mainView.HasBeenModified = true;
        }


        private void refreshDisplayModeBox()
        {
            // Index 0 means decimal and 1 means hexadecimal, the same mapping
            // IsHexadecimalDisplayModeSelected reads back.
            this.displayModeBox.SelectedIndex = m_mainView.DisplayArtnetHexadecimal ? 1 : 0;
        }


        private bool IsHexadecimalDisplayModeSelected
        {
            get { return this.displayModeBox.SelectedIndex == 1; }
        }


        private void sendPartialFrames_IsCheckedChanged(object sender, RoutedEventArgs a)
        {
            if (m_isRefreshing) return;
            // SendPartialFrames is stored on the Art-Net server itself, while the unicast and
            // ArtSync switches are stored on the output manager.
            m_outputManager.ArtnetOutputServer.SendPartialFrames = sendPartialFrames.IsOn;
            m_mainView.HasBeenModified = true;
        }

        private void AutomaticUnicast_Toggled(object sender, RoutedEventArgs a)
        {
            if (m_isRefreshing) return;
            m_outputManager.ArtNetAutomaticUnicast = automaticUnicast.IsOn;
            m_mainView.HasBeenModified = true;
        }


        private void SendArtSync_IsCheckedChanged(object sender, RoutedEventArgs a)
        {
            if (m_isRefreshing) return;
            m_outputManager.SendArtSync = sendArtSync.IsOn;
            m_mainView.HasBeenModified = true;
            // Reads the property back after setting it; only when ArtSync ends up off is the user
            // shown an informational warning.
            if (m_outputManager.SendArtSync == false)
            {
                m_mainView.EventHandler.onInfo(Localizer.T("ArtSync disabled" , "ArtSync disabled") , Localizer.T("Overriding the Artsync information may lead to flickering/nonlinear playback with other systems" , "Overriding the Artsync information may lead to flickering/nonlinear playback with other systems"));
            }
        }


        private void m_refreshTimer_Tick(object sender, EventArgs a)
        {
            // DataContext is null before init creates the view model, so an early tick does
            // nothing.
            if (ViewModel == null) return;

            foreach (var universeConfigVM in ViewModel.UniverseOutputConfig)
            {
                // Each row's Universe value indexes the Art-Net buffer collection; a row is shown
                // active when its buffer is in use.
                var buffer = m_outputManager.universeBuffersFor(EDMXUniverseType.ArtNet)[universeConfigVM.Universe];
                universeConfigVM.IsActive = buffer.IsInUse;
            }
            ViewModel.refreshStatus();

            var server = m_outputManager.ArtnetOutputServer;
            // The status panel is visible and refreshed only while the server reports errors or
            // warnings, and collapsed otherwise.
            if (server.Status.HasErrors || server.Status.HasWarnings)
            {
                statusControl.Visibility = Visibility.Visible;
                (statusControl.DataContext as StatusMonitorViewModel).refresh();
            }
            else
            {
                statusControl.Visibility = Visibility.Collapsed;
            }

            // The label is updated here only in backup mode; for the other modes the mode-changed
            // handler sets it to N/A.
            if (m_outputManager.AutomaticTakeoverMode == ArtnetServer.EAutomaticTakeoverMode.backup)
            {
                automaticTakeoverStatus.Content = m_outputManager.IsAutomaticTakeoverBackupActive ? Localizer.T("Backup Active","Backup Active") : Localizer.T("Primary Active" , "Primary Active") ;
            }
        }

        private UniversesConfigViewModel ViewModel
        {
            // Null until createViewModel sets the DataContext in init.
            get
            {
                return this.DataContext as UniversesConfigViewModel;
            }
        }


        /// <summary>
        /// Must be called once before use. The network selector is set up before the view model,
        /// then each model event is subscribed and its handler called once, so the controls start
        /// with the current values.
        /// </summary>
        public void init(OutputManager outputManager, IMainView mainView)
        {
            m_outputManager = outputManager;
            m_mainView = mainView;

            initNetworkSelector(networkControl, m_outputManager.ArtnetOutputServer);

            createViewModel();

            // The status view model is given the server status, a check that always returns true,
            // and a check that reports whether the server's output is active.
            statusControl.DataContext = new StatusMonitorViewModel(outputManager.ArtnetOutputServer.Status
                                                                   , () => { return true; }
                ,
                                                                   () =>
                                                                   {
                                                                       return
                                                                           outputManager.ArtnetOutputServer.
                                                                               IsOutputActive;
                                                                   });

            ArtnetOutputServer_SendPartialFramesChanged(m_outputManager.ArtnetOutputServer);
            networkControl.AdapterChange += this.networkControl_AdapterChange;
            m_outputManager.ArtnetOutputServer.SendPartialFramesChanged +=
                this.ArtnetOutputServer_SendPartialFramesChanged;

            m_outputManager.SendArtSyncChanged += this.OutputManager_SendArtSyncChanged;
            OutputManager_SendArtSyncChanged(m_outputManager);
            m_outputManager.ArtNetAutomaticUnicastChanged += this.OutputManager_ArtNetAutomaticUnicastChanged;
            OutputManager_ArtNetAutomaticUnicastChanged(m_outputManager);
            m_outputManager.AutomaticTakeoverModeChanged += this.M_outputManager_AutomaticTakeoverModeChanged;
            // Set without the m_isRefreshing guard, so the takeover selection handler runs and
            // writes the selected mode back to the output manager.
            automaticTakeoverMode.SelectedItem = new LocalizedEnum<ArtnetServer.EAutomaticTakeoverMode>(m_outputManager.AutomaticTakeoverMode) ;

            this.refreshDisplayModeBox();
            // Subscribed only after the box is set from the stored preference, so that initial
            // selection does not mark the document modified.
            this.displayModeBox.SelectionChanged += DisplayModeBox_SelectionChanged;

        }

        private void createViewModel()
        {
            // The universe view model wraps the Art-Net universe configuration and starts with the
            // main view's hexadecimal preference.
            this.DataContext = new UniversesConfigViewModel(m_outputManager.universesConfigFor(EDMXUniverseType.ArtNet), "Artnet", 0, 0,
                m_mainView.DisplayArtnetHexadecimal);
        }

        private void ArtnetOutputServer_SendPartialFramesChanged(ArtnetServer server)
        {
            // Model events are passed through UiDispatch before the switch is set, and the guard
            // keeps the switch's Toggled handler from writing the value straight back.
            ELM.Model.Threading.UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                m_isRefreshing = true;
                sendPartialFrames.IsOn = m_outputManager.ArtnetOutputServer.SendPartialFrames;
                m_isRefreshing = false;
            });
        }

        private void M_outputManager_AutomaticTakeoverModeChanged(object sender , ArtnetServer.EAutomaticTakeoverMode mode)
        {
            ELM.Model.Threading.UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                m_isRefreshing = true;
                automaticTakeoverMode.SelectedValue = new LocalizedEnum<ArtnetServer.EAutomaticTakeoverMode>(mode);
                // Modes other than backup have no live primary/backup state to show, so the label
                // is fixed to N/A here.
                if (mode != ArtnetServer.EAutomaticTakeoverMode.backup)
                {
                    automaticTakeoverStatus.Content = Localizer.T("N/A" , "N/A") ;   
                }
                m_isRefreshing = false;
            });
        }

        private void OutputManager_ArtNetAutomaticUnicastChanged(OutputManager manager)
        {
            ELM.Model.Threading.UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                m_isRefreshing = true;
                automaticUnicast.IsOn = m_outputManager.ArtNetAutomaticUnicast;
                m_isRefreshing = false;
            });
        }

        private void OutputManager_SendArtSyncChanged(OutputManager manager)
        {
            ELM.Model.Threading.UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                m_isRefreshing = true;
                sendArtSync.IsOn = m_outputManager.SendArtSync;
                m_isRefreshing = false;
            });
        }

        private void networkControl_AdapterChange(ELM.Model.NetworkAdapter adapter)
        {
            // Adapter choices from the selector go to the Art-Net manager, which applies them to
            // the output server.
            m_outputManager.ArtnetManager.setOutputServerNetworkAdapter(adapter);
        }
        
        private void initNetworkSelector(NetworkSelectorControl control, ArtnetServer server)
        {
            // Copies the server's preferred MAC and IP, port and current adapter into the selector
            // before init hands it the network manager.
            control.PreferredMAC = server.PreferredNetworkAdapterMAC;
            control.PreferredIP = server.PreferredNetworkAdapterIP;
            control.DefaultPort = ArtnetServer.DEFAULT_ARTNET_PORT;
            control.Port = server.Port;
            control.Adapter = server.CurNetworkAdapter;

            control.init(m_outputManager.NetworkManager);
        }

        private void onAdaptersChanged(List<ELM.Model.NetworkAdapter> adapters)
        {
            // The adapter list is applied through the dispatcher, and any exception from updating
            // the NIC list is discarded.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try { this.ViewModel?.setAvailableNics(adapters); }
                catch { }
            }));
        }

        private void onNicSelectionChanged()
        {
            try
            {
                // Restarts the Art-Net server on the current adapter list, then refreshes
                // discovery; a failure is only logged as a warning, so the calling visibility
                // handler still completes.
                m_outputManager?.ArtnetOutputServer?.start(m_outputManager.NetworkManager.NetworkAdapters);
                m_outputManager?.refreshDiscovery();
            }
            catch (Exception ex)
            {
                ELM.Model.Diagnostics.Log.Warn("Error when starting Artnet server : " + ex.GetType().Name + " detail : " + ex.Message);
            }
        }
    }
}
