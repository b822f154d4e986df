/*
 * Binds the sentry workspace's inventory, detail, sentry and queue views to the matching parts of
 * the main view model's SentryWorkspace. It also opens the poll settings dialog for the
 * inventory's configuration store. init must run before the monitoring button can find its view
 * model.
 */
using ELM.View.Devices;
using ELM.ViewModel;
using ELM.ViewModel.Sentry;
using System.Windows;
using System.Windows.Controls;

namespace ELM.View.Sentry;

public partial class SentryWorkspaceControl : UserControl
{
    public SentryWorkspaceControl()
    {
        InitializeComponent();
    }

    public void init(MainViewModel? vm)
    {
        // With no main view model, the controls keep their inherited DataContext.
        if (vm == null) return;

        var sentryVm = vm.SentryWorkspace;
        DataContext = sentryVm;
        inventoryControl.DataContext = sentryVm.Inventory;
        detailControl.DataContext = sentryVm.Detail;
        sentryControl.DataContext = sentryVm.Sentry;
        // The inventory's and the detail's context menus run the workspace's quick actions; they
        // find this view model in their control's Tag.
        inventoryControl.Tag = sentryVm;
        detailControl.Tag = sentryVm;

        // The queue panel is bound only when the workspace has a queue.
        if (sentryVm.Queue != null)
            queuePanel.DataContext = sentryVm.Queue;
    }

    private void setUpMonitoring_Click(object sender, RoutedEventArgs e)
    {
        var invVm = (DataContext as SentryWorkspaceViewModel)?.Inventory;
        // The button does nothing until init has run and the inventory has a poll configuration
        // store.
        if (invVm?.PollConfigStore == null) return;

        // The dialog is modal and owned by the window that contains this control.
        var window = new RdmPollSettingsWindow(invVm.PollConfigStore) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }
}
