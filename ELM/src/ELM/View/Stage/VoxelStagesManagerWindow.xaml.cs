namespace ELM.View.Stage
{
    using System.Windows;
    using System.Windows.Controls;
    using ELM.ViewModel;
    using ELM.ViewModel.Stage;
    using ELM.Model.Voxel;

    public partial class VoxelStagesManagerWindow: MahApps.Metro.Controls.MetroWindow
    {
        // ================================================================
        // ------------------------ Fields --------------------------------
        // ================================================================
        private readonly MainViewModel m_vm;
        private readonly IMainView     m_mainView;
        // ================================================================

        public VoxelStagesManagerWindow(MainViewModel vm, IMainView mainView)
        {
            InitializeComponent();
            m_vm       = vm;
            m_mainView = mainView;
            DataContext = vm;
            newBtn.Click += newBtn_Click;
            closeBtn.Click += (_, _) => Close();

            // this is needed as when closing via tray while manager is lingering (hidden) we are deactivated
            // and if we click on tray quickly we show the main window while keeping focus on the manager
            // which is uncomfortable - so we force to show it when the window closes.
            Closing += VoxelStagesManagerWindow_Closing;
        }

        private void VoxelStagesManagerWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only an active manager is shown to hand focus back; when it was already deactivated
            // (hidden or closed from the tray) the main window keeps whatever state it had.
            if (!IsActive)
            {
                return;
            }

            m_mainView?.MainWindow?.Focus();
        }

        // the button Tag is bound to the VoxelStageViewModel - per the card pattern.
        private static VoxelStageViewModel? tagVm(object sender)
            => (sender as FrameworkElement)?.Tag as VoxelStageViewModel;

        private void newBtn_Click(object sender, RoutedEventArgs e)
        {
            // Both are set in the constructor, so this guards only against null arguments passed
            // in.
            if (m_vm is null || m_mainView is null) { return; }

            var dlg = new NewVoxelStageDialog(m_mainView) { Owner = this };
            if (dlg.ShowDialog() != true) { return; }

            // Build runs under the console's evaluate lock. As with the workspace's New button, a
            // DMXFullException here is reported to the user and no stage is registered.
            VoxelStage stage;
            try
            {
                stage = dlg.Result!.build(m_mainView.Console.EvaluateLock);
            }
            catch (ELM.Model.DMXPatcher.DMXFullException ex)
            {
                m_mainView.EventHandler.onError(Localizer.errorTitle("New Voxel Stage", "New voxel stage error"),
                                                Localizer.T("voxel-dmx has run out of DMX space so you cannot add a new voxel stage.",
                                                            "voxel-dmx has run out of DMX space so you cannot add a new voxel stage.")
                                                + System.Environment.NewLine + ex.Message);
                return;
            }

            // Registering adds the stage to VoxelStages, which the workspace view watches to
            // rebuild its tabs.
            m_vm.registerVoxelStage(stage);
        }

        private void monitor_Click(object sender, RoutedEventArgs e)
        {
            var vm = tagVm(sender); if (vm is null) { return; }
            // Each click opens a further monitor; several may be open for the same stage. Owner
            // ties their lifetime and z-order to the manager.
            var win = new VoxelMonitorWindow(vm, m_mainView?.Console) { Owner = this };
            win.Show();
        }

        private void edit_Click(object sender, RoutedEventArgs e)
        {
            var vm = tagVm(sender); if (vm is null) { return; }
            // The dialog mutates the model in place, so we just mark the workspace dirty.
            var dlg = new EditVoxelArrangementDialog(vm.Model) { Owner = this };
            // Only an accepted dialog marks the workspace dirty, because edits are written
            // straight into the model.
            if (dlg.ShowDialog() == true && m_mainView != null)
            {
                m_mainView.HasBeenModified = true;
            }
        }

        private void delete_Click(object sender, RoutedEventArgs e)
        {
            var vm = tagVm(sender); if (vm is null || m_vm is null) { return; }
            // Deletion needs an explicit Yes; closing the box or choosing No keeps the stage.
            if (MessageBox.Show(this,
                    $"Delete the voxel stage \"{vm.Name}\" and its {vm.FixtureCount} fixture(s)?",
                    Localizer.T("Confirm deletion", "Confirm deletion"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            // Deletion goes by model, and the resulting collection change makes the workspace
            // rebuild its tabs.
            m_vm.deleteVoxelStage(vm.Model);
        }
    }
}
