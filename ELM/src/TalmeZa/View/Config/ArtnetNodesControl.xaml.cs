/*
 * Lists discovered Art-Net nodes through an `ArtnetNodesViewModel`, sorted by subscription order,
 * then by name, then by IP. The assign button turns the universes that nodes subscribe to into
 * per-universe target IPs in the shared universe output configuration list. A universe claimed by
 * one node gets that node's IP, and one claimed by several nodes, or by the loopback address, gets
 * "broadcast". `init` must run before any click, and `cleanup` releases the view model.
 */
using TalmeZa.Model;
using TalmeZa.Model.Artnet;
using TalmeZa.Model.Output;
using TalmeZa.ViewModel.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace TalmeZa.View.Config
{
    /// <summary>
    /// Interaction logic for ArtnetNodesControl.xaml
    /// </summary>
    public partial class ArtnetNodesControl : UserControl
    {
        private IMainView m_mainView;
        /// <summary>
        /// This is the same list the output configuration uses, so edits here change the live
        /// universe settings.
        /// </summary>
        private List<OutputManager.UniverseOutputConfig> m_universeOutputConfig;
        public ArtnetNodesControl()
        {
            InitializeComponent();

            refreshBtn.Click += refreshBtn_Click;
            assignBtn.Click += new RoutedEventHandler(assignBtn_Click);
        }

        private void assignBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.Nodes.Count == 0)
                return;

            var list =
                (nodes.SelectedItems.Count > 0 ? nodes.SelectedItems.OfType<ArtnetNodesViewModel.ArtnetNodeViewModel>() : ViewModel.Nodes)
                .Select(n => n.Model.SubscribedUniverses.Select(u => new KeyValuePair<string, int>(n.IP, u))).SelectMany(o => o).OrderBy(o => o.Value).ToList();

            if (list.Count == 0)
            {
                m_mainView.EventHandler.onInfo("No Nodes Are Subscribed", "You'll need to enter the IP addresses manually in the universe boxes.");
                return;
            }

            string broadcastIP = "broadcast";
            foreach (var o in list)
            {
                string IP = o.Key;
                int universe = o.Value;
                if (list.Count(lo => lo.Value == universe) > 1 || IP == "127.0.0.1")
                {
                    IP = broadcastIP;
                }
                // Universe numbers beyond the configured list are skipped.
                if (universe < m_universeOutputConfig.Count)
                {
                    if (IP == broadcastIP)
                    {
                        if (m_universeOutputConfig[universe].ComputedIP != "")
                        {
                            m_universeOutputConfig[universe].IP = IP;
                        }
                    }
                    else
                    {
                        // The IP is written only when it differs from the entry's computed IP, so
                        // entries that already resolve to it stay unchanged.
                        if (m_universeOutputConfig[universe].ComputedIP != IP)
                        {
                            m_universeOutputConfig[universe].IP = IP;
                        }
                    }
                }
            }
            // The main view is marked as modified after any assignment pass, even if no entry
            // changed.
            m_mainView.HasBeenModified = true;
            m_mainView.EventHandler.onInfo("Unicast Configured", "");
        }

        public void init(Model.Artnet.ArtnetServer server, List<OutputManager.UniverseOutputConfig> universeOutputConfig, IMainView mainView)
        {
            m_mainView = mainView;
            m_universeOutputConfig = universeOutputConfig;
            DataContext = new ArtnetNodesViewModel(server, mainView.DisplayArtnetHexadecimal);
            nodes.Items.IsLiveFiltering = true;
            // Nodes are sorted by `SubscriptionsOrder` first, with `Name` and then `IP` breaking
            // ties.
            nodes.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("SubscriptionsOrder", System.ComponentModel.ListSortDirection.Ascending));
            nodes.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));
            nodes.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("IP", System.ComponentModel.ListSortDirection.Ascending));
        }

        public void cleanup()
        {
            // Does nothing when `init` has not yet set a view model.
            if (ViewModel != null)
                ViewModel.Cleanup();
        }

        private void refreshBtn_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.refreshNodes();
        }

        private ArtnetNodesViewModel ViewModel { get { return DataContext as ArtnetNodesViewModel; } }

    }
}
