/*
 * Lists the Art-Net nodes found by an ArtnetServer and lets the user copy the universes they
 * subscribe to into the shared universe output configuration. init stores the main view and the
 * UniverseOutputConfig array, sets an ArtnetNodesViewModel as DataContext and runs a first
 * refresh. Both button handlers rely on that state, so init has to run before either button is
 * clicked. Assigning writes IP values straight into the shared array and marks the main view as
 * modified.
 */
using ELM.Model.Artnet;
using ELM.Model.Output;
using ELM.ViewModel;
using ELM.ViewModel.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static ELM.Model.Artnet.ArtnetServer;

namespace ELM.View.Config {
    public partial class ArtnetNodesControl : UserControl {
        private IMainView m_mainView;

        public ArtnetNodesControl() {
            InitializeComponent();

            refreshBtn.Click += refreshBtn_Click;
            assignBtn.Click += assignBtn_Click;
        }

        private void assignBtn_Click(object sender, RoutedEventArgs a) {
            if (ViewModel.Nodes.Count == 0) {
                return;
            }
            var selectedNodes = nodes.SelectedItems.Count > 0 ? nodes.SelectedItems.OfType<ArtnetNodesViewModel.ArtnetNodeViewModel>() : ViewModel.Nodes;

            List<KeyValuePair<string, int>> selections = selectedNodes.Select(j => j.Model.SubscribedUniverses.Select(k => new KeyValuePair<string, int>(j.IP, k))).SelectMany(l => l).OrderBy(m => m.Value).ToList();

            if (selections.Count == 0) {
                m_mainView.EventHandler.onInfo(Localizer.T("ArtnetNodes.SelectAtLeastANode", "Select at least a node with a universe"), Localizer.T("ArtnetNodes.AssignNodeUniverseEmpty", "The selected nodes have no universe to assign"));
                return;
            }

            string unicastIp = Localizer.T("ArtnetNodes.Unicast", "Unicast");
            foreach (var pair in selections) {
                string ip = pair.Key;
                int universe = pair.Value;
                // A universe wanted by more than one pair, or announced from the broadcast
                // address, cannot be tied to one node address, so it falls back to the Unicast
                // label.
                if (selections.Count(t => t.Value == universe) > 1 || ip == System.Net.IPAddress.Broadcast.ToString()) {
                    ip = unicastIp;
                }
                // Universe numbers beyond the configured array are skipped. The Unicast label is
                // written only when the universe already has a non-empty ComputedIP, and a node
                // address only when it differs from ComputedIP.
                if (universe < m_universeOutputConfig.Length) {
                    if (ip == unicastIp) {
                        if (m_universeOutputConfig[universe].ComputedIP != "") {
                            m_universeOutputConfig[universe].IP = ip;
                        }
                    }
                    else if (m_universeOutputConfig[universe].ComputedIP != ip) {
                        m_universeOutputConfig[universe].IP = ip;
                    }
                }
            }
            m_mainView.HasBeenModified = true;
            m_mainView.EventHandler.onInfo(Localizer.T("ArtnetNodes.SelectionAssigned", "Selection assigned to the node"), "");
        }


        OutputManager.UniverseOutputConfig[] m_universeOutputConfig;
        public void init(ArtnetServer server, OutputManager.UniverseOutputConfig[] universeOutputConfig, IMainView mainView) {
            m_mainView = mainView;
            m_universeOutputConfig = universeOutputConfig;

            DataContext = new ArtnetNodesViewModel(server, mainView.DisplayArtnetHexadecimal);
            nodes.Items.IsLiveFiltering = true;
            nodes.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("IP", System.ComponentModel.ListSortDirection.Ascending));
            nodes.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Manufacturer", System.ComponentModel.ListSortDirection.Ascending));
            nodes.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));

            refreshBtn_Click(this, null);
        }

        public void cleanup() {
            ViewModel?.Cleanup();
        }

        /// <summary>
        /// Refresh errors go to the main view's error handler instead of escaping the click handler
        /// or init.
        /// </summary>
        private void refreshBtn_Click(object sender, RoutedEventArgs a) {
            try {
                ViewModel.refreshNodes();
            }
            catch (Exception ex) {
                m_mainView.EventHandler.onError(Localizer.errorTitle("ArtnetNodes.RefreshingNodeList", "Refreshing the node list"), ex);
            }
        }

        private ArtnetNodesViewModel ViewModel {
            get { return DataContext as ArtnetNodesViewModel; }
        }
    }
}
