/*
 * Lets the user pick a network adapter and a port, and reports choices through the AdapterChange
 * and PortChange events. init hooks the NetworkAdapterManager and fills the combo box from its
 * adapter list, selecting the best match for the preferred MAC and IP; later list changes from the
 * manager rebuild it on the UI thread. The Adapter setter is the only place m_curAdapter is
 * assigned: it syncs the combo box under a suspend flag so programmatic selection does not
 * overwrite the user's preferences, then raises AdapterChange through a DeferredAction while a
 * refreshing indicator is shown. PreferredMAC, PreferredIP and AllowTheAnyAdapter must be set
 * before init, which reads them at once.
 */
using TalmeZa.Model;
using SnappyFiltering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace TalmeZa.View.Config
{
    /// <summary>
    /// Logique d'interaction pour NetworkSelectorControl.xaml
    /// </summary>
    public partial class NetworkSelectorControl : UserControl
    {
        /// <summary>
        /// Preferences that updateNetworkAdapter uses to choose an adapter; both change when the
        /// user picks an entry, and the IP also follows the current adapter when its MAC matches
        /// and it is connected.
        /// </summary>
        private string m_preferredMAC = "";
        private string m_preferredIP = "";
        private bool m_allowTheAnyAdapter;
        /// <summary>
        /// True only while updateSelectedItem sets the selection, so the SelectionChanged handler
        /// leaves the preferred MAC and IP untouched for programmatic changes.
        /// </summary>
        private bool m_suspendAdapterUpdate;
        private NetworkAdapter m_curAdapter;

        /// <summary>
        /// Runs fireAdapterChanged after the delay passed to Defer in the Adapter setter; that call
        /// also clears the refreshing indicator.
        /// </summary>
        private DeferredAction m_deferredAdapterChangedAction;

        public NetworkSelectorControl()
        {
            InitializeComponent();

            // Port range 1 to 65535 (0xFFFF), whole numbers only.
            portBox.MinValue = 1;
            portBox.MaxValue = 0xFFFF;
            portBox.DecimalPlaces = 0;
            defaultLabel.Visibility = System.Windows.Visibility.Hidden;
            broadcastAddressLabel.Visibility = System.Windows.Visibility.Hidden;
            portBox.ValueChanged += portBox_ValueChanged;

            networkInterfaceBox.SelectionChanged += networkInterfaceBox_SelectionChanged;

            m_deferredAdapterChangedAction = DeferredAction.Create(() => { fireAdapterChanged(); });
        }

        public delegate void PortChangeHandler(int port);
        public event PortChangeHandler PortChange;

        public delegate void AdapterChangeHandler(NetworkAdapter adapter);
        public event AdapterChangeHandler AdapterChange;

        private NetworkAdapterManager m_manager;
        /// <summary>
        /// Subscribes to adapter list changes and fills the list immediately, so the preferences
        /// must already be set; calling it twice subscribes the handler twice.
        /// </summary>
        public void init(NetworkAdapterManager manager)
        {
            m_manager = manager;
            m_manager.AdaptersChange += m_manager_AdaptersChange;
            updateNetworkAdapter();
        }

        public bool PortVisible
        {
            get
            {
                return portGrid.Visibility == System.Windows.Visibility.Visible;
            }

            set
            {
                portGrid.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }

        public bool AdapterLabelVisible
        {
            get
            {
                return adapterLabel.Visibility == System.Windows.Visibility.Visible;
            }

            set
            {
                adapterLabel.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }

        public bool BroadcastAddressVisible
        {
            get
            {
                return broadcastAddressLabel.Visibility == System.Windows.Visibility.Visible;
            }

            set
            {
                broadcastAddressLabel.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Write-only: setting it reveals the hidden label with text such as "default is 6454".
        /// </summary>
        public int DefaultPort
        {
            set
            {
                defaultLabel.Visibility = System.Windows.Visibility.Visible;
                String str = "default is " + value.ToString();
                defaultLabel.Content = str;
                defaultLabel.ToolTip = str;
            }
        }

        public int Port
        {
            get
            {
                return (int)portBox.Value;
            }

            // PortChange is raised on every set, including each value change coming from portBox.
            set
            {
                portBox.Value = value;
                if (PortChange!=null)
                {
                    PortChange(value);
                }
            }
        }

        public NetworkAdapter Adapter
        {
            get
            {
                return m_curAdapter;
            }

            set
            {
                // Null is ignored and the current adapter is kept.
                if (value == null)
                {
                    return;
                }

                // sameMAC is true when the MAC matches the current adapter; sameIP is true only
                // when the MAC matches but the IP or broadcast address differs; sameConnected is
                // true when the connected state differs, or when there is no current adapter yet.
                var sameMAC = m_curAdapter?.mac == value.mac;
                var sameIP = sameMAC && (m_curAdapter.ip != value.ip || m_curAdapter.broadcastIp != value.broadcastIp);
                var sameConnected = m_curAdapter?.connected != value.connected;
                // Same MAC, same addresses and same connected state: only the selection and
                // broadcast label are refreshed and no AdapterChange is scheduled.
                if (sameMAC && !sameIP && !sameConnected)
                {
                    updateSelectedItem(value);
                    return;
                }

                m_curAdapter = value;
                // Remembers the live IP of the preferred adapter so later rebuilds of the list can
                // match it.
                if(m_curAdapter.mac == m_preferredMAC && m_curAdapter.connected)
                {
                    m_preferredIP = m_curAdapter.ip;
                }

                updateSelectedItem(value);
                // Example: same MAC with a new IP and an unchanged connected state waits 5000 ms;
                // a different MAC, or a change of connected state, waits 200 ms.
                var delayMsec = ((sameIP && !sameConnected) ? 5000 : 200);
                adapterRefreshing.IsActive = true;
                m_deferredAdapterChangedAction.Defer(TimeSpan.FromMilliseconds(delayMsec));

            }
        }

        /// <summary>
        /// Reports m_curAdapter as it stands when the action runs, not the value that was passed
        /// when the delay was requested.
        /// </summary>
        void fireAdapterChanged()
        {
            adapterRefreshing.IsActive = false;
            AdapterChange?.Invoke(m_curAdapter);
        }

        /// <summary>
        /// Selecting the item raises SelectionChanged, which sets Adapter again; that nested set
        /// finds the same MAC, addresses and connected state and returns early.
        /// </summary>
        private void updateSelectedItem(NetworkAdapter adapter)
        {
            m_suspendAdapterUpdate = true;
            networkInterfaceBox.SelectedItem = adapter;
            broadcastAddressLabel.Content = "broadcast to "+adapter.broadcastIp;
            m_suspendAdapterUpdate = false;
        }

        public string PreferredMAC
        {
            get
            {
                return m_preferredMAC;
            }

            set
            {
                m_preferredMAC = value;
            }
        }

        public string PreferredIP
        {
            get
            {
                return m_preferredIP;
            }

            set
            {
                m_preferredIP = value;
            }
        }

        public bool AllowTheAnyAdapter
        {
            get
            {
                return m_allowTheAnyAdapter;
            }

            set
            {
                m_allowTheAnyAdapter = value;
            }
        }

        void updateNetworkAdapter()
        {
            // Rebuilds the combo box from scratch each time.
            adapterRefreshing.IsActive = false;
            networkInterfaceBox.Items.Clear();

            var adapters = m_manager.NetworkAdapters;
            // The any-adapter entry goes first when allowed; it is inserted into the list returned
            // by NetworkAdapters.
            if(AllowTheAnyAdapter)
            {
                adapters.Insert(0, m_manager.AnyAdapter);
            }
            var adapter = NetworkAdapter.findSuitableFromList(adapters, m_preferredMAC, m_preferredIP);
            // A chosen adapter absent from the list is appended so it can still be selected.
            if(!adapters.Contains(adapter))
            {
                adapters.Add(adapter);
            }

            foreach (var a in adapters)
            {
                networkInterfaceBox.Items.Add(a);
            }

            // Going through the setter selects the entry and schedules AdapterChange.
            Adapter = adapter;
        }



        private void m_manager_AdaptersChange(List<NetworkAdapter> adapters)
        {
            // BeginInvoke queues the rebuild on the control's dispatcher thread, which owns the
            // combo box; the passed list is ignored and the manager is read again.
            Dispatcher.BeginInvoke((System.Windows.Forms.MethodInvoker)delegate ()
            {
                updateNetworkAdapter();
            });
        }

        private void networkInterfaceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            NetworkAdapter adapter = networkInterfaceBox.SelectedItem as NetworkAdapter;
            if(adapter!=null)
            {
                // Only a user selection updates the preferences; programmatic ones are flagged by
                // updateSelectedItem.
                if(!m_suspendAdapterUpdate)
                {
                    m_preferredMAC = adapter.mac;
                    m_preferredIP = adapter.ip;
                }
                Adapter = adapter;
            }
        }

        private void portBox_ValueChanged(NumericEntryControl control)
        {
            // Forwards through the Port setter so PortChange is raised.
            Port = (int)portBox.Value;
        }
    }
}
