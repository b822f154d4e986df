/*
 * Keeps a live list of the Art-Net nodes the server reports, with one row per node, for binding in
 * a config view. On construction the outer model subscribes to the server's detection event and
 * registers itself as an input consumer, and Cleanup detaches both. Each detection is handed to
 * UiDispatch, matched to an existing row by node Key, and then updates that row, adds a new one,
 * or removes it when the node reports as disconnected. Each row wraps the latest node snapshot and
 * derives its display strings from it on every read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ELM.Model.Artnet;
using ELM.Model.Devices.DeviceManager;
using ELM.Model.Threading;

namespace ELM.ViewModel.Config;

public class ArtnetNodesViewModel : ObservableObject
{
    /// <summary>
    /// Every display property is computed from m_node on read, so the view refreshes only when
    /// onUpdated swaps in a new snapshot and raises change events.
    /// </summary>
    public class ArtnetNodeViewModel : ObservableObject
    {
        private bool m_displayHexadecimal;
        private ArtnetServer.ArtnetServerNode m_node;
        private ELM.Model.NetworkAdapter m_serverAdapter;

        public ArtnetNodeViewModel(ArtnetServer.ArtnetServerNode node, bool displayHexadecimal, ELM.Model.NetworkAdapter serverAdapter)
        {
            m_node = node;
            m_displayHexadecimal = displayHexadecimal;
            m_serverAdapter = serverAdapter;
        }

        /// <summary>
        /// The shipped ESTA table, read once for all rows.
        /// </summary>
        private static readonly Lazy<IReadOnlyDictionary<ushort, string>> s_estaManufacturers =
            new(() => DeviceProfileCatalog.LoadEmbedded().EstaManufacturers);

        public string Manufacturer => ManufacturerName(m_node.estaCode, s_estaManufacturers.Value);

        /// <summary>
        /// Names an ESTA code through the table; a code the table lacks shows in hex, e.g. "0x7FF0".
        /// </summary>
        internal static string ManufacturerName(ushort estaCode, IReadOnlyDictionary<ushort, string> manufacturers)
        {
            return manufacturers.TryGetValue(estaCode, out string? name) && !string.IsNullOrEmpty(name)
                ? name
                : string.Format(CultureInfo.InvariantCulture, "0x{0:X4}", estaCode);
        }

        public string Name => string.Format(CultureInfo.CurrentCulture, "Name: \"{0}\", Short: \"{1}\", spec/firmware: \"{2}\"", m_node.longName, m_node.shortName, m_node.report);
        public string IP => m_node.ip;
        public string IPStr => m_node.ip + (InvalidIP ? " -invalid-" : "");

        /// <summary>
        /// The subnet check uses the adapter object captured when the row was created.
        /// </summary>
        public bool InvalidIP => !m_serverAdapter.isIpSameSubnet(IP);
        public Brush? IPBrush
        {
            get
            {
                // A valid address gives null, so the view's default brush applies; FindResource
                // throws if no InvalidValueBrush resource exists.
                return InvalidIP ? Application.Current.FindResource("InvalidValueBrush") as Brush : default;
            }
        }

        public string Subscriptions
        {
            get
            {
                // Universes 1 and 26 join as "1, 1A" with hex display and as "1, 26" without it.
                string format = m_displayHexadecimal ? "{0:X}" : "{0}";
                return string.Join(", ", m_node.SubscribedUniverses.Select(a => string.Format(CultureInfo.CurrentCulture, format, a)));
            }
        }

        public long SubscriptionsOrder
        {
            get
            {
                var subscriptions = m_node.SubscribedUniverses;
                // The key is the first subscribed universe, or long.MaxValue when there is none,
                // so in ascending order nodes without subscriptions come after every subscribed
                // one.
                return subscriptions.Count > 0 ? subscriptions.First() : long.MaxValue;
            }
        }

        /// <summary>
        /// Replaces the snapshot and notifies the bound display properties; the result is always
        /// true.
        /// </summary>
        public bool onUpdated(ArtnetServer.ArtnetServerNode node)
        {
            m_node = node;
            OnPropertyChanged(nameof(IP));
            OnPropertyChanged(nameof(IPStr));
            OnPropertyChanged(nameof(IPBrush));
            OnPropertyChanged(nameof(Manufacturer));
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Subscriptions));
            return true;
        }

        public ArtnetServer.ArtnetServerNode Model => m_node;
    }

    private bool m_displayHexadecimal;
    private ArtnetServer m_server;
    private ObservableCollection<ArtnetNodeViewModel> m_nodes = new ObservableCollection<ArtnetNodeViewModel>();

    public ArtnetNodesViewModel(ArtnetServer server, bool displayHexadecimal)
    {
        m_server = server;
        m_displayHexadecimal = displayHexadecimal;
        // Both hookups keep a reference to this object from the server until Cleanup removes them.
        m_server.ArtnetNodeDetected += m_server_ArtnetNodeDetected;
        m_server.registerInputConsumer(this);
    }


    public void Cleanup()
    {
        m_server.unregisterInputConsumer(this);
        m_server.ArtnetNodeDetected -= m_server_ArtnetNodeDetected;
    }

    public bool NodesDetected => m_nodes.Count > 0;

    public void refreshNodes()
    {
        // Rows are emptied before the server is asked to refresh; they return only as detection
        // events arrive through the handler below.
        m_nodes.Clear();
        m_server.refreshServerNodes();
    }

    public ObservableCollection<ArtnetNodeViewModel> Nodes { get => m_nodes; }

    private void m_server_ArtnetNodeDetected(ArtnetServer.ArtnetServerNode node)
    {
        UiDispatch.CheckBeginInvokeOnUI(delegate
        {
            // Matching by Key means a node reported again updates its row instead of adding a
            // duplicate.
            var viewModel = m_nodes.FirstOrDefault(a => (a.Model.Key == node.Key));
            if (node.isConnected)
            {
                if (viewModel is not null)
                {
                    viewModel.onUpdated(node);
                }
                else
                {
                    addNode(node);
                }
            }
            else
            {
                // For a node with no row, viewModel is null and Remove just returns false;
                // NodesDetected is raised either way.
                m_nodes.Remove(viewModel);
                OnPropertyChanged(nameof(NodesDetected));

            }
        });
    }
    
    private void addNode(ArtnetServer.ArtnetServerNode node)
    {
        // The row takes the server's adapter as it is at this moment for its subnet check.
        ArtnetNodeViewModel viewModel = new ArtnetNodeViewModel(node, m_displayHexadecimal, m_server.CurNetworkAdapter);
        m_nodes.Add(viewModel);
        OnPropertyChanged(nameof(NodesDetected));
    }

}
