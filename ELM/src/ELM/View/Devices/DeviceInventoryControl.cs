using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ELM.Model.Devices;
using ELM.ViewModel.Devices;

namespace ELM.View.Devices
{
    /// <summary>
    /// Device inventory panel: discovery/poll toolbar, per-gateway device
    /// lists and the flat device list.
    /// </summary>
    public partial class DeviceInventoryControl : UserControl
    {
        /// <summary>
        /// The gateway ListView the user most recently selected a row in. The
        /// companion gateway list is deselected, and
        /// <see cref="m_syncingGatewaySelection"/> guards the bounce from feeding
        /// its own SelectedIndex=-1 back in and clearing the real selection.
        /// </summary>
        private ListView m_activeGatewayList;
        /// <summary>
        /// Set only around the programmatic deselect of the peer gateway list; while true, that
        /// list's SelectionChanged returns at once so the -1 bounce never reaches the ViewModel.
        /// </summary>
        private bool m_syncingGatewaySelection;

        public DeviceInventoryControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Wired to both the toolbar Discover button and the bottom Discover Devices button, so
        /// both paths share the availability check and the confirmation prompt.
        /// </summary>
        private async void forceDiscover_Click(object sender, RoutedEventArgs a)
        {
            DeviceInventoryViewModel vm = DataContext as DeviceInventoryViewModel;
            if (vm == null || !vm.IsForceDiscoverAvailable)
                return;

            string title = Localizer.T("device_manager_device_discover_060");
            string prompt = Localizer.T("device_manager_confirm_force_discover_069b");

            // Prefer the host window's confirm dialog. Falls back to a plain
            // MessageBox if there's no host window — never silently proceed
            // without showing the user a confirmation prompt.
            bool ok;
            IMainView mainView = Window.GetWindow(this) as IMainView;
            if (mainView != null)
            {
                // ConfigureAwait(true) resumes on the UI thread, which ForceDiscover and the rest
                // of the handler rely on after the dialog closes.
                ok = await mainView.showConfirmMessage(
                    LCID.T_CONFIRM_MESSAGE_BOX,
                    title,
                    prompt,
                    Localizer.T("common_ok")).ConfigureAwait(true);
            }
            else
            {
                ok = MessageBox.Show(
                    Window.GetWindow(this),
                    prompt,
                    title,
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Question) == MessageBoxResult.OK;
            }
            // A cancelled prompt on either path (host dialog or MessageBox) leaves discovery
            // untouched.
            if (!ok)
                return;

            vm.ForceDiscover();
        }

        /// <summary>
        /// Opens the per-rig RDM polling configuration.
        /// </summary>
        private void pollSettings_Click(object sender, RoutedEventArgs a)
        {
            DeviceInventoryViewModel vm = DataContext as DeviceInventoryViewModel;
            if (vm == null || vm.PollConfigStore == null)
                return;

            // Modal and owned by the hosting window so it centres on it and blocks the panel until
            // OK or Cancel.
            Window dlg = new RdmPollSettingsWindow(vm.PollConfigStore);
            dlg.Owner = Window.GetWindow(this);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Right-click row selection. Without this, the right-clicked row isn't
        /// always the selected row at the moment the context menu opens, which
        /// means menu commands resolve `PlacementTarget.SelectedItem` to the
        /// *previous* selection — silently running the wrong command against
        /// the wrong row.
        ///
        /// <para>
        /// If the right-clicked row is part of an existing multi-selection,
        /// leave the selection alone — otherwise right-clicking to expand a
        /// menu would collapse a multi-checkbox set down to a single row.
        /// </para>
        /// </summary>
        private void deviceList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs a)
        {
            ListViewItem item = findAncestor<ListViewItem>(a.OriginalSource as DependencyObject);
            if (item == null)
                return;
            // Only an unselected row replaces the selection; a right-click inside an existing
            // multi-selection keeps it intact.
            if (!item.IsSelected)
            {
                deviceList.SelectedItems.Clear();
                item.IsSelected = true;
            }
        }

        /// <summary>Clears the peer gateway list and publishes the newly selected device.</summary>
        private void gatewayDeviceList_SelectionChanged(object sender, SelectionChangedEventArgs a)
        {
            if (m_syncingGatewaySelection)
                return;

            DeviceInventoryViewModel vm = DataContext as DeviceInventoryViewModel;
            if (vm == null)
                return;

            // Takes the first Device among the added items; a change that only removes items
            // leaves the shared selection as it was.
            Device selected = null;
            foreach (object o in a.AddedItems)
            {
                Device d = o as Device;
                if (d != null)
                {
                    selected = d;
                    break;
                }
            }
            if (selected == null)
                return;

            ListView list = sender as ListView;
            // Each gateway gets its own ListView from the ItemsControl template, so selecting in
            // one list has to clear whichever list held the previous selection.
            if (m_activeGatewayList != null && m_activeGatewayList != list)
            {
                m_syncingGatewaySelection = true;
                try
                {
                    // The finally block resets the guard even if the deselect throws, so later
                    // selections are not ignored forever.
                    m_activeGatewayList.SelectedIndex = -1;
                }
                finally
                {
                    m_syncingGatewaySelection = false;
                }
            }

            m_activeGatewayList = list;
            // Drive the detail view by a shared selection in the ViewModel.
            vm.SelectedDevice = selected;
        }

        /// <summary>Publishes the inventory list's selection into the shared VM.</summary>
        private void deviceList_SelectionChanged(object sender, SelectionChangedEventArgs a)
        {
            DeviceInventoryViewModel vm = DataContext as DeviceInventoryViewModel;
            if (vm == null)
                return;
            // A null or non-Device selection publishes null, clearing the shared selection.
            vm.SelectedDevice = (sender as ListView)?.SelectedItem as Device;
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element, such as a text block inside a row, to
        /// the nearest T; returns null when none exists.
        /// </summary>
        private static T findAncestor<T>(DependencyObject from) where T : DependencyObject
        {
            while (from != null && !(from is T))
                from = VisualTreeHelper.GetParent(from);
            return from as T;
        }
    }
}
