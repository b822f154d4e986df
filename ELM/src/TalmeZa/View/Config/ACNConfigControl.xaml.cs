/*
 * Provides the ACN (sACN) output settings panel. `init` binds it to the output manager's ACN
 * server, sets a `UniversesConfigViewModel` as its DataContext and keeps the first-universe box
 * and the server's offset in step in both directions. While the panel is visible, a one-second
 * timer copies each universe's active flag from the server and shows the status monitor only when
 * the server reports errors or warnings. Universe rows are built the first time the panel becomes
 * visible: 256 rows at first, then 128 more for each click on a trailing button. `init` must run
 * before the panel is shown, because the visibility handler uses the view model.
 */
using GalaSoft.MvvmLight.Threading;
using TalmeZa.Common;
using TalmeZa.Model;
using TalmeZa.Model.ACN;
using TalmeZa.Model.Output;
using TalmeZa.View.Utils;
using TalmeZa.ViewModel.Config;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TalmeZa.View.Config
{
    /// <summary>
    /// Interaction logic for ACNConfigControl.xaml
    /// </summary>
    public partial class ACNConfigControl : UserControl
    {
        private TalmeZa.Model.Output.OutputManager m_outputManager;
        /// <summary>
        /// A Windows Forms timer raises Tick on the thread that started it, so the tick handler can
        /// update WPF controls directly.
        /// </summary>
        private System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();

        public ACNConfigControl()
        {
            InitializeComponent();

            m_refreshTimer.Interval = 1000;
            m_refreshTimer.Tick += new EventHandler(m_refreshTimer_Tick);
            IsVisibleChanged += Control_IsVisibleChanged;
        }

        public void init(OutputManager outputManager)
        {
            m_outputManager = outputManager;

            initNetworkSelector(this.networkControl, m_outputManager.ACNServer);

            this.DataContext = new UniversesConfigViewModel(m_outputManager.ACNOutputConfig, "multicast", m_outputManager.ACNServer.OutputUniverseOffset, 1, false);

            // The box shows the zero-based offset plus one, so an offset of 0 reads as universe 1;
            // `firstOutUniverse_ValueChanged` subtracts the one again.
            firstOutUniverse.Value = m_outputManager.ACNServer.OutputUniverseOffset + 1;

            statusControl.DataContext = new StatusMonitorViewModel("", m_outputManager.ACNServer.Status, () => { return m_outputManager.ACNServer.IsOutputActive; }, "", "");

            networkControl.AdapterChange += new NetworkSelectorControl.AdapterChangeHandler(networkControl_AdapterChange);

            firstOutUniverse.ValueChanged +=new NumericEntryControl.ValueChangedHandler(firstOutUniverse_ValueChanged);
            // The server event keeps the box current when the offset changes outside this panel.
            outputManager.ACNServer.OutputUniverseOffsetChange += new Model.ACN.ACNServer.OutputUniverseOffsetChangeHandler(ACNServer_OutputUniverseOffsetChange);
        }

        /// <summary>
        /// The server may raise this event off the UI thread; `CheckBeginInvokeOnUI` runs the
        /// lambda immediately on the UI thread, or queues it to the dispatcher otherwise.
        /// </summary>
        void ACNServer_OutputUniverseOffsetChange(ACNServer server, int offset)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() => {
                // The displayed number is the raw offset plus the server's
                // `FirstUniverseDisplayOffset`.
                firstOutUniverse.Value = offset + m_outputManager.ACNServer.FirstUniverseDisplayOffset;
            });
        }

        void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                // Ticks once at once so the active flags and status are current when the panel
                // appears, rather than a second later.
                m_refreshTimer_Tick(null, null);
                m_refreshTimer.Start();
                // The rows are built only once. The view model fills its universe list first,
                // because `populateUniverses` indexes into that list.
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

        /// <summary>
        /// Appends the next batch of rows. For example, the first call starts empty and adds
        /// universes 0 to 255, plus a "Show more" button if there are more configs. A later click
        /// removes that button (257 items become 256), adds entries 256 to 383, and re-adds the
        /// same button if configs still remain.
        /// </summary>
        private void populateUniverses()
        {
            Button button = null;
            if (listBox.Items.Count > 0)
            {
                // The trailing item is the load-more button. It is taken out so new rows go before
                // it, and it is reused instead of creating and subscribing a second one.
                button = listBox.Items[listBox.Items.Count - 1] as Button;
                listBox.Items.RemoveAt(listBox.Items.Count - 1);
            }
            int numToAdd = listBox.Items.Count == 0 ? 256 : 128;
            int maxValue = listBox.Items.Count + numToAdd;
            for (int i = listBox.Items.Count; i < maxValue; ++i)
            {
                var universeConfig = ViewModel.UniverseOutputConfig[i];
                listBox.Items.Add(new ACNUniverseControl { DataContext = universeConfig });
            }
            if (listBox.Items.Count < ViewModel.UniverseOutputConfig.Count)
            {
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

        void m_refreshTimer_Tick(object sender, EventArgs e)
        {
            // DataContext stays null until `init` runs, so ticks before then do nothing.
            if (ViewModel == null)
                return;
            var universeConfigs = ViewModel.UniverseOutputConfig;
            var server = m_outputManager.ACNServer;

            foreach (var conf in universeConfigs)
            {
                // The server is queried for every configured universe on each tick, not only for
                // the rows already shown.
                conf.IsActive = server.isOutputUniverseActive(conf.Universe);
            }

            // The status monitor only takes space when there is something to report; the view
            // model refreshes only while it is shown.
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

        /// <summary>
        /// Reads the view model back from DataContext. It is null until `init` has run.
        /// </summary>
        private UniversesConfigViewModel ViewModel { get { return DataContext as UniversesConfigViewModel; } }

        private void firstOutUniverse_ValueChanged(NumericEntryControl control)
        {
            // The box is one-based, so the value 1 becomes offset 0. The offset goes to both the
            // server and the view model, so the output and the listed universe numbers agree.
            var offset = (int)control.Value - 1;
            m_outputManager.ACNServer.OutputUniverseOffset = offset;
            this.ViewModel.UniverseOffset = offset;
        }

        private void networkControl_AdapterChange(TalmeZa.Model.NetworkAdapter adapter)
        {
            // Forwards the user's adapter choice to the output manager, which owns the ACN adapter
            // setting.
            m_outputManager.ACNNetworkAdapter = adapter;
        }

        /// <summary>
        /// Copies the server's preferred MAC and IP and its current adapter into the selector, then
        /// hands it the network manager.
        /// </summary>
        private void initNetworkSelector(NetworkSelectorControl control, TalmeZa.Model.ACN.ACNServer server)
        {
            control.PreferredMAC = server.PreferredNetworkAdapterMAC;
            control.PreferredIP = server.PreferredNetworkAdapterIP;
            control.Adapter = server.CurNetworkAdapter;
            control.init(m_outputManager.NetworkManager);
        }
    }
}
