/*
 * Presents the nodes an Art-Net server has found as an observable list for binding, each wrapped
 * in an ArtnetNodeViewModel that formats its name, address, subnet status and subscribed
 * universes. The constructor seeds the list from the server's current nodes and then listens for
 * detection and change events. Every edit to the list is marshalled to the UI thread through
 * DispatcherHelper, so it never changes from a network thread. Cleanup undoes the event
 * subscriptions and the input-consumer registration made in the constructor, and should run once
 * the view is closed.
 */
using GalaSoft.MvvmLight.Threading;
using TalmeZa.Model.Artnet;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TalmeZa.ViewModel.Config
{
    public class ArtnetNodesViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Wraps one server node for display; the hexadecimal flag and the adapter are fixed when
        /// it is built, so changing either one means building new items.
        /// </summary>
        public class ArtnetNodeViewModel : GalaSoft.MvvmLight.ViewModelBase
        {
            bool m_displayHexadecimal;
            private ArtnetServer.ArtnetServerNode m_node;
            private Model.NetworkAdapter m_serverAdapter;

            public ArtnetNodeViewModel(ArtnetServer.ArtnetServerNode node, bool displayHexadecimal, Model.NetworkAdapter serverAdapter)
            {
                m_node = node;
                m_displayHexadecimal = displayHexadecimal;
                m_serverAdapter = serverAdapter;
            }

            public String Name
            {
                get
                {
                    return String.Format("{0} ({1}) - {2}", m_node.longName, m_node.shortName, m_node.report);
                }
            }
            public String IP
            {
                get
                {
                    return m_node.ip;
                }
            }

            public String IPStr
            {
                get
                {
                    return m_node.ip + (InvalidIP ? " (different network)" : "");
                }
            }

            /// <summary>
            /// Re-evaluated on each read against the server adapter's subnet, so IPStr and IPBrush
            /// follow it without any cached state.
            /// </summary>
            public bool InvalidIP
            {
                get
                {
                    return !m_serverAdapter.isIpSameSubnet(IP);
                }
            }

            public Brush IPBrush
            {
                get
                {
                    if (InvalidIP)
                    {
                        // When the resource lookup fails, FindResource throws; it doesn't return
                        // null.
                        return Application.Current.FindResource("UniverseStatusErrorBrush") as Brush;
                    }
                    return null;
                }
            }

            public String Subscriptions
            {
                get
                {
                    // A universe of 26 shows as "01A" in hexadecimal and as "026" in decimal, and
                    // the entries are joined with ", " in the node's list order.
                    String format = m_displayHexadecimal ? "{0:X3}" : "{0:000}";
                    return String.Join(", ", m_node.SubscribedUniverses.Select(u => String.Format(format, u)));
                }
            }

            public long SubscriptionsOrder
            {
                get
                {
                    // The first subscribed universe serves as a sort key, and a node with no
                    // subscriptions gets Int64.MaxValue so it sorts after every subscribed node in
                    // ascending order.
                    List<int> sub = m_node.SubscribedUniverses;
                    if (sub.Count > 0)
                    {
                        return sub.First();
                    }
                    return Int64.MaxValue;
                }
            }

            /// <summary>
            /// Called when the server reports a change to a node that is already listed, so
            /// bindings re-read the values computed from the node; the result is true on the only
            /// path.
            /// </summary>
            public bool onUpdated()
            {
                RaisePropertyChanged("Name");
                RaisePropertyChanged("IP");
                RaisePropertyChanged("IPStr");
                RaisePropertyChanged("IPBrush");
                RaisePropertyChanged("Subscriptions");
                return true;
            }

            public ArtnetServer.ArtnetServerNode Model
            {
                get
                {
                    return m_node;
                }
            }
        }

        private bool m_displayHexadecimal;
        private ArtnetServer m_server;

        private ObservableCollection<ArtnetNodeViewModel> m_nodes = new ObservableCollection<ArtnetNodeViewModel>();

        public ArtnetNodesViewModel(ArtnetServer server, bool displayHexadecimal)
        {
            m_server = server;
            m_displayHexadecimal = displayHexadecimal;
            // Each seeded node goes through addNode, so it is queued on the UI thread like nodes
            // found later.
            foreach (ArtnetServer.ArtnetServerNode node in server.ServerNodes)
            {
                addNode(node);
            }
            m_server.ArtnetNodeChange += m_server_ArtnetNodeChange;
            m_server.ArtnetNodeDetected += m_server_ArtnetNodeDetected;
            // Paired with unregisterInputConsumer in Cleanup.
            m_server.registerInputConsumer(this);
        }

        public override void Cleanup()
        {
            m_server.unregisterInputConsumer(this);
            m_server.ArtnetNodeChange -= m_server_ArtnetNodeChange;
            m_server.ArtnetNodeDetected -= m_server_ArtnetNodeDetected;
            base.Cleanup();
        }

        public bool NodesDetected
        {
            get
            {
                return m_nodes.Count > 0;
            }
        }

        public void refreshNodes()
        {
            m_server.refreshServerNodes();
        }

        public ObservableCollection<ArtnetNodeViewModel> Nodes
        {
            get
            {
                return m_nodes;
            }
        }

        private void addNode(ArtnetServer.ArtnetServerNode node)
        {
            // Runs at once on the UI thread, or queues otherwise; NodesDetected is raised only
            // after the item is in the list, so the count it reads is current.
            DispatcherHelper.CheckBeginInvokeOnUI(
            () =>
            {
                ArtnetNodeViewModel item = new ArtnetNodeViewModel(node, m_displayHexadecimal, m_server.CurNetworkAdapter);
                m_nodes.Add(item);
                RaisePropertyChanged("NodesDetected");
            });
        }

        private void m_server_ArtnetNodeDetected(ArtnetServer.ArtnetServerNode node)
        {
            addNode(node);
        }

        private void m_server_ArtnetNodeChange(ArtnetServer.ArtnetServerNode node)
        {
            // A connected node already listed is refreshed; an unlisted one is added. The lookup
            // runs on the UI thread, after any add already queued there.
            if (node.isConnected)
            {
                DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
                {
                    ArtnetNodeViewModel item = m_nodes.FirstOrDefault(n => n.Model == node);
                    if (item != null)
                    {
                        item.onUpdated();
                        return;
                    }
                    addNode(node);
                });
            }
            else
            {
                DispatcherHelper.CheckBeginInvokeOnUI(
                delegate ()
                                        {
                                            // For a node that isn't listed, FirstOrDefault yields
                                            // null and Remove just returns false, so a disconnect
                                            // for an unknown node does nothing.
                                            m_nodes.Remove(m_nodes.FirstOrDefault(n => n.Model == node));
                                            RaisePropertyChanged("NodesDetected");
                                        });
            }
        }
    }
}
