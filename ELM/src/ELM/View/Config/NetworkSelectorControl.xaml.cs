/*
 * Lets the user pick a network adapter and a port, and reports changes through PortChange and
 * AdapterChange. init binds the adapter manager and fills the combo box; later adapter list
 * changes rebuild it on the UI thread, choosing the adapter with findSuitableFromList from the
 * preferred MAC and IP. Choosing an item by hand overwrites those preferences, while selections
 * made by code are fenced by m_suspendAdapterUpdate so they leave them alone. Setting Adapter
 * compares the new value with the current one, and a real change is broadcast after a delay of 200
 * ms, or 5 s for an address change on the same connected adapter, with a busy indicator shown
 * meanwhile.
 */
using ELM.Model;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;

namespace ELM.View.Config
{
    /// <summary>
    /// Interaction logic for NetworkSelectorControl.xaml
    /// </summary>
    public partial class NetworkSelectorControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Preferences seeded by the caller through PreferredMAC and PreferredIP and replaced when
        /// the user picks an item.
        /// </summary>
        private string m_preferredMAC = "";
        private string m_preferredIP = "";
        /// <summary>
        /// When true, the manager's AnyAdapter is listed first.
        /// </summary>
        private bool m_allowTheAnyAdapter = false;

        /// <summary>
        /// True only inside updateSelectedItem, so the SelectionChanged it causes does not count as
        /// a user choice.
        /// </summary>
        private bool m_suspendAdapterUpdate;

        private NetworkAdapter m_curAdapter;

        // hold off broadcasting adapter change immediately to avoid rapid traffic
        // while user typing in a value
        private SnappyFiltering.DeferredAction m_deferredAdapterChangedAction;

        public NetworkSelectorControl()
        {
            InitializeComponent();

            // Ports are whole numbers from 1 to 65535.
            portBox.MinValue = 1;
            portBox.MaxValue = 65535;
            portBox.DecimalPlaces = 0;

            // Both labels stay collapsed until DefaultPort is set or BroadcastAddressVisible is
            // turned on.
            defaultLabel.Visibility = System.Windows.Visibility.Collapsed;
            broadcastAddressLabel.Visibility = Visibility.Collapsed;

            portBox.ValueChanged += portBox_ValueChanged;
            networkInterfaceBox.SelectionChanged += networkInterfaceBox_SelectionChanged;

            m_deferredAdapterChangedAction = SnappyFiltering.DeferredAction.Create(delegate
                {
                    fireAdapterChanged();
                });
        }

        public event PortChangeHandler PortChange;

        public event AdapterChangeHandler AdapterChange;

        NetworkAdapterManager m_manager;

        /// <summary>
        /// Must be called before the control is used, since updateNetworkAdapter reads m_manager.
        /// </summary>
        public void init(NetworkAdapterManager manager)
        {
            m_manager= manager;

            m_manager.AdaptersChange += m_manager_AdaptersChange;
            updateNetworkAdapter();
        }

        public bool PortVisible
        {
            get { return portGrid.Visibility == Visibility.Visible; }
            // Hidden, unlike Collapsed, keeps the layout space of the hidden part.
            set { portGrid.Visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }

        public bool AdapterLabelVisible
        {
            get { return adapterLabel.Visibility == Visibility.Visible; }
            set { adapterLabel.Visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }

        public bool BroadcastAddressVisible
        {
            get { return broadcastAddressLabel.Visibility == Visibility.Visible; }
            set { broadcastAddressLabel.Visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }

        /// <summary>
        /// Write-only; setting it also reveals the default label.
        /// </summary>
        public int DefaultPort
        {
            set
            {
                defaultLabel.Visibility = Visibility.Visible;
                String defaultPort = Localizer.T("Port", "Default: {0}", value);
                defaultLabel.Content = defaultPort;
                defaultLabel.ToolTip = defaultPort;
            }
        }

        public int Port
        {
            get { return (int)portBox.Value; }
            // PortChange is raised on every set, including user edits routed here by
            // portBox_ValueChanged.
            set
            {
                portBox.Value = value;

                if (PortChange != null)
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
                // A null adapter is ignored and the current one kept.
                if (value == null)
                {
                    return;
                }

                // Same MAC with unchanged addresses and connection state only reselects the item,
                // e.g. reapplying the same adapter after a list rebuild raises no AdapterChange.
                bool adapterMatch = m_curAdapter?.mac == value.mac;
                bool addressChanged = adapterMatch ? ((m_curAdapter.ip != value.ip) || (m_curAdapter.broadcastIp != value.broadcastIp)) : false;
                // With no current adapter this compares null with a bool, so the first adapter set
                // always counts as a change.
                bool connectivityChanged = m_curAdapter?.connected != value.connected;

                if (adapterMatch && (!addressChanged) && (!connectivityChanged))
                {
                    // no major change
                    updateSelectedItem(value);
                    return;
                }

                m_curAdapter = value;

                // While the preferred adapter is connected its current IP becomes the preferred
                // IP, so later rebuilds follow the new address.
                if (m_curAdapter.mac == m_preferredMAC)
                {
                    if (m_curAdapter.connected)
                    {
                        m_preferredIP = m_curAdapter.ip;
                    }
                }

                updateSelectedItem(value);

                // user changed address, wait a little longer before trigger nodes to refresh
                // in case user is still busy changing values
                int deferFor = (addressChanged && (!connectivityChanged)) ? 5000 : 200;

                // The busy indicator is cleared in fireAdapterChanged once the delay ends.
                adapterRefreshing.IsActive = true;
                m_deferredAdapterChangedAction.Defer(TimeSpan.FromMilliseconds(deferFor));
            }
        }

        private void fireAdapterChanged()
        {
            adapterRefreshing.IsActive = false;
            if (AdapterChange != null)
            {
                // Reports m_curAdapter as it is when the action fires, so the latest adapter is
                // sent even if it changed during the delay.
                AdapterChange(m_curAdapter);
            }
        }

        private void updateSelectedItem(NetworkAdapter adapter)
        {
            // The flag wraps only the selection change, so other SelectionChanged events still
            // count as user choices.
            this.m_suspendAdapterUpdate = true;
            networkInterfaceBox.SelectedItem = adapter;
            broadcastAddressLabel.Content = Localizer.T("Broadcast", "Broadcast: {0}", adapter.broadcastIp);
            this.m_suspendAdapterUpdate = false;
        }

        public String PreferredMAC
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

        public String PreferredIP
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

        // NOTE: always happen on UI thread
        private void updateNetworkAdapter()
        {
            // if we refresh, the selection change event will trigger and
            // ultimately trigger another roundcyle of updates
            adapterRefreshing.IsActive = false;

            // Clearing the items can raise SelectionChanged with no selection, which the null
            // check in the handler ignores.
            networkInterfaceBox.Items.Clear();

            List<NetworkAdapter> adapters = m_manager.NetworkAdapters;
            if (AllowTheAnyAdapter)
            {
                adapters.Insert(0, m_manager.AnyAdapter);
            }

            // Picks from the list using the preferred MAC and IP.
            NetworkAdapter selectedAdapter = ELM.Model.NetworkAdapter.findSuitableFromList(adapters, m_preferredMAC, m_preferredIP);

            // Adds the chosen adapter when it is not already listed, so the combo box can always
            // show it.
            if (! adapters.Contains(selectedAdapter))
            {
                adapters.Add(selectedAdapter);
            }

            foreach (ELM.Model.NetworkAdapter adapter in adapters)
            {
                networkInterfaceBox.Items.Add(adapter);
            }

            // Goes through the Adapter setter, which selects the item and decides whether a change
            // event is deferred.
            Adapter = selectedAdapter;
        }

        private void m_manager_AdaptersChange(List<NetworkAdapter> adapters)
        {
            // Rebuilding edits the combo box, so it is posted to the dispatcher rather than run on
            // the event's thread.
            this.Dispatcher.BeginInvoke((MethodInvoker)delegate
                {
                    updateNetworkAdapter();
                },
                null);
        }

        private void networkInterfaceBox_SelectionChanged(object sender, SelectionChangedEventArgs a)
        {
            ELM.Model.NetworkAdapter networkAdapter = networkInterfaceBox.SelectedItem as ELM.Model.NetworkAdapter;
            if (networkAdapter != null)
            {
                // Only a user selection updates the preferences; selections made by
                // updateSelectedItem leave them alone.
                if (! m_suspendAdapterUpdate)
                {
                    m_preferredMAC = networkAdapter.mac;
                    m_preferredIP = networkAdapter.ip;
                }
                Adapter = networkAdapter;
            }
        }

        private void portBox_ValueChanged(NumericEntryControl control)
        {
            // Routes user edits through Port so PortChange is raised.
            this.Port = (int)portBox.Value;
        }

        public delegate void PortChangeHandler(int port);
        public delegate void AdapterChangeHandler(NetworkAdapter adapter);
    }
}
