/*
 * Provides the Art-Net output settings panel. It offers a decimal or hexadecimal display choice
 * shared with the main view, check boxes for partial frames and ArtSync, and a button that opens
 * the node list window. `m_isRefreshing` separates code-driven control updates from user edits, so
 * only user edits write to the model and mark the main view as modified. As in the ACN panel, a
 * one-second timer refreshes the universe active flags and the status monitor while the panel is
 * visible, and universe rows are created lazily. `init` must run before the panel is shown or any
 * button is clicked.
 */
using GalaSoft.MvvmLight.Threading;
using TalmeZa.Model;
using TalmeZa.Model.Artnet;
using TalmeZa.Model.Output;
using TalmeZa.View.Utils;
using TalmeZa.ViewModel;
using TalmeZa.ViewModel.Config;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TalmeZa.View.Config
{
    /// <summary>
    /// Interaction logic for ArtnetConfigControl.xaml
    /// </summary>
    public partial class ArtnetConfigControl : UserControl
    {
        /// <summary>
        /// True while code is setting controls from the model. The change handlers then return
        /// early instead of echoing the value back and flagging a modification.
        /// </summary>
        private bool m_isRefreshing;
        private OutputManager m_outputManager;
        private IMainView m_mainView;
        private System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();

        public ArtnetConfigControl()
        {
            InitializeComponent();

            // The handlers are attached here but read `m_outputManager` and `m_mainView`, which
            // only `init` sets.
            showNodes.Click += new RoutedEventHandler(showNodes_Click);
            sendPartialFrames.IsCheckedChanged += sendPartialFrames_IsCheckedChanged;
            sendArtSync.IsCheckedChanged += SendArtSync_IsCheckedChanged;

            m_refreshTimer.Interval = 1000;
            m_refreshTimer.Tick += new EventHandler(m_refreshTimer_Tick);
            IsVisibleChanged += ArtnetConfigControl_IsVisibleChanged;
        }

        /// <summary>
        /// Each click opens a new non-modal window on the current server and universe
        /// configuration.
        /// </summary>
        void showNodes_Click(object sender, RoutedEventArgs e)
        {
            var win = new ArtnetNodesWindow(m_outputManager.ArtnetOutputServer, m_outputManager.ArtnetOutputConfig, m_mainView);
            win.Show();
        }

        void ArtnetConfigControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                m_refreshTimer_Tick(null, null);
                m_refreshTimer.Start();
                // The main view's hexadecimal setting may have changed while the panel was hidden.
                // Here the box and the view model are brought back in line with it, with
                // `m_isRefreshing` set so that the box's SelectionChanged is ignored.
                if (m_mainView.DisplayArtnetHexadecimal != ViewModel.DisplayHexadecimal)
                {
                    m_isRefreshing = true;
                    refreshDisplayModeBox();
                    ViewModel.DisplayHexadecimal = m_mainView.DisplayArtnetHexadecimal;
                    m_isRefreshing = false;
                }
                // Rows are built once, after the view model has filled its universe list.
                if (listBox.Items.Count == 0)
                {
                    ViewModel.populateUniverses();
                    populateUniverses();
                }
            }
            else
            {
                m_refreshTimer.Stop();
            }
        }

        void DisplayModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_isRefreshing)
                return;

            // The chained assignment stores the user's choice in both the main view and the view
            // model.
            ViewModel.DisplayHexadecimal = m_mainView.DisplayArtnetHexadecimal = IsHexadecimalDisplayModeSelected;

            m_mainView.HasBeenModified = true;
        }

        void refreshDisplayModeBox()
        {
            // Index 1 means hexadecimal and index 0 means decimal.
            // `IsHexadecimalDisplayModeSelected` reads the same mapping back.
            displayModeBox.SelectedIndex = m_mainView.DisplayArtnetHexadecimal ? 1 : 0;
        }

        bool IsHexadecimalDisplayModeSelected
        {
            get
            {
                return displayModeBox.SelectedIndex == 1;
            }
        }

        void sendPartialFrames_IsCheckedChanged(object sender, EventArgs e)
        {
            if (m_isRefreshing)
                return;

            m_outputManager.ArtnetOutputServer.SendPartialFrames = sendPartialFrames.IsChecked.Value;

            m_mainView.HasBeenModified = true;
        }
        void SendArtSync_IsCheckedChanged(object sender, EventArgs e)
        {
            if (m_isRefreshing)
                return;

            m_outputManager.SendArtSync = sendArtSync.IsChecked.Value;

            m_mainView.HasBeenModified = true;
            // The message appears only when ArtSync is switched off, not when it is turned on.
            if (!m_outputManager.SendArtSync) {
                m_mainView.EventHandler.onInfo("ArtSync Off", "The lights may not respond for a few seconds, until they switch the sync mode off.");
            }
        }

        void m_refreshTimer_Tick(object sender, EventArgs e)
        {
            if (ViewModel == null)
                return;
            var universeConfigs = ViewModel.UniverseOutputConfig;
            var server = m_outputManager.ArtnetOutputServer;

            foreach (var conf in universeConfigs)
            {
                conf.IsActive = server.isOutputUniverseActive(conf.Universe);
            }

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

        private UniversesConfigViewModel ViewModel { get { return DataContext as UniversesConfigViewModel; } }

        /// <summary>
        /// Sets up the panel. The order of steps matters, because the later steps read the fields
        /// and the DataContext set by the earlier ones.
        /// </summary>
        public void init(OutputManager outputManager, IMainView mainView)
        {
            m_mainView = mainView;
            m_outputManager = outputManager;

            initNetworkSelector(this.networkControl, m_outputManager.ArtnetOutputServer);

            createViewModel();

            statusControl.DataContext = new StatusMonitorViewModel("", outputManager.ArtnetOutputServer.Status, () => { return outputManager.ArtnetOutputServer.IsOutputActive; }, "", "");

            // These handlers are called directly to load the current check box states before
            // subscribing. On the UI thread, `CheckBeginInvokeOnUI` runs them at once, under the
            // `m_isRefreshing` guard.
            ArtnetOutputServer_SendPartialFramesChanged(m_outputManager.ArtnetOutputServer);
            OutputManager_SendArtSyncChanged(m_outputManager);
            networkControl.AdapterChange += new NetworkSelectorControl.AdapterChangeHandler(networkControl_AdapterChange);
            m_outputManager.ArtnetOutputServer.SendPartialFramesChanged += new ArtnetServer.SendPartialFramesChangedHandler(ArtnetOutputServer_SendPartialFramesChanged);
            m_outputManager.SendArtSyncChanged += OutputManager_SendArtSyncChanged;

            // The box is set before SelectionChanged is attached, so the initial selection is not
            // taken as a user edit.
            refreshDisplayModeBox();

            displayModeBox.SelectionChanged += new SelectionChangedEventHandler(DisplayModeBox_SelectionChanged);
        }

        private void createViewModel()
        {
            // Only `init` calls this. The hex flag comes from the main view so the first rows use
            // the current display mode.
            DataContext = new UniversesConfigViewModel(m_outputManager.ArtnetOutputConfig, "broadcast", 0, 0, m_mainView.DisplayArtnetHexadecimal);
        }

        /// <summary>
        /// Adds the first 256 rows, then 128 per click, keeping the load-more button last. See the
        /// ACN panel for a traced example.
        /// </summary>
        private void populateUniverses()
        {
            Button button = null;
            if (listBox.Items.Count > 0)
            {
                button = listBox.Items[listBox.Items.Count - 1] as Button;
                listBox.Items.RemoveAt(listBox.Items.Count - 1);
            }
            int numToAdd = listBox.Items.Count == 0 ? 256 : 128;
            int maxValue = listBox.Items.Count + numToAdd;
            for (int i = listBox.Items.Count; i < maxValue; ++i)
            {
                var universeConfig = ViewModel.UniverseOutputConfig[i];
                listBox.Items.Add(new ArtnetUniverseControl { DataContext = universeConfig });
            }
            if (listBox.Items.Count < ViewModel.UniverseOutputConfig.Count) {
                if (button == null)
                {
                    button = new Button { Content = "Show more universes", Margin = new Thickness(5) };
                    button.Click += LoadMoreButton_Click;
                }

                listBox.Items.Add(button);
            }
        }

        void LoadMoreButton_Click(object sender, RoutedEventArgs e)
        {
            populateUniverses();
        }

        /// <summary>
        /// The model may raise these events off the UI thread. Both handlers set the check box on
        /// the dispatcher with `m_isRefreshing` set, so the change is not written back.
        /// </summary>
        void ArtnetOutputServer_SendPartialFramesChanged(ArtnetServer server)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                m_isRefreshing = true;
                sendPartialFrames.IsChecked = m_outputManager.ArtnetOutputServer.SendPartialFrames;
                m_isRefreshing = false;
            });
        }

        void OutputManager_SendArtSyncChanged(OutputManager manager)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                m_isRefreshing = true;
                sendArtSync.IsChecked = m_outputManager.SendArtSync;
                m_isRefreshing = false;
            });
        }

        private void networkControl_AdapterChange(TalmeZa.Model.NetworkAdapter adapter)
        {
            m_outputManager.ArtnetNetworkAdapter = adapter;
        }

        private void initNetworkSelector(NetworkSelectorControl control, TalmeZa.Model.Artnet.ArtnetServer server)
        {
            control.PreferredMAC = server.PreferredNetworkAdapterMAC;
            control.PreferredIP = server.PreferredNetworkAdapterIP;
            // 6454 is the standard UDP port for Art-Net.
            control.DefaultPort = 6454;
            control.Port = server.Port;
            control.Adapter = server.CurNetworkAdapter;
            control.init(m_outputManager.NetworkManager);
        }
    }
}
