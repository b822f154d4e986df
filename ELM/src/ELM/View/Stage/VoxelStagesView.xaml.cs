/*
 * Shows one tab per voxel stage of the MainViewModel set as DataContext, or a welcome area when
 * there are none. Tabs are thrown away and rebuilt on every collection change, DataContext change
 * and Loaded event. A rebuild cleans up the old workspace views and keeps the selected stage where
 * it can. The toolbar and welcome buttons for New and Import open dialogs and register the
 * resulting stage, then select its tab. They do nothing unless the hosting window is an IMainView.
 * Manage keeps at most one manager window open.
 */
namespace ELM.View.Stage
{
    using System.Windows;
    using System.Windows.Controls;
    using ELM.ViewModel;
    using ELM.ViewModel.Stage;
    using ELM.Model.Voxel;

    public partial class VoxelStagesView: System.Windows.Controls.UserControl
    {
        // ================================================================
        // ------------------------ Fields --------------------------------
        // ================================================================
        private MainViewModel? m_vm;
        /// <summary>
        /// Holds the open manager window, or null. Its Closed handler clears it, so the next Manage
        /// click creates a new one.
        /// </summary>
        private VoxelStagesManagerWindow? m_manager;
        // ================================================================

        public VoxelStagesView()
        {
            InitializeComponent();
            newVoxelStageBtn.Click      += newVoxelStageBtn_Click;
            welcomeNewBtn.Click         += newVoxelStageBtn_Click;
            importBtn.Click             += importBtn_Click;
            welcomeImportBtn.Click      += importBtn_Click;
            manageVoxelBtn.Click        += manageVoxelBtn_Click;
            DataContextChanged          += onDataContextChanged;
            // console() works through the hosting window, and Window.GetWindow returns null before
            // the control is placed in a window. Rebuilding on Loaded gives the workspace views a
            // console once one can be found.
            Loaded                      += (_, _) => rebuildTabs();
        }

        private void onDataContextChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            // This unhooks the previous view model, so a replaced one can no longer trigger
            // rebuilds here.
            if (m_vm != null)
            {
                m_vm.VoxelStages.CollectionChanged -= onVoxelStagesChanged;
            }
            // A DataContext that is not a MainViewModel gives null, which leaves no tabs and shows
            // the welcome area.
            m_vm = DataContext as MainViewModel;
            if (m_vm != null)
            {
                m_vm.VoxelStages.CollectionChanged += onVoxelStagesChanged;
            }
            rebuildTabs();
        }

        private void onVoxelStagesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs a)
        {
            rebuildTabs();
        }

        /// <summary>
        /// Returns null when the control is not hosted in an IMainView window.
        /// </summary>
        private Model.Console? console()
        {
            return (Window.GetWindow(this) as IMainView)?.Console;
        }

        // a tab per voxel stage, header bound to the VM name - the standard workspace pattern.
        private void rebuildTabs()
        {
            // The selected stage is noted before Clear drops every tab, so the same stage can be
            // selected again after the rebuild.
            var keep = (voxelTabControl.SelectedItem as TabItem)?.DataContext as VoxelStageViewModel;

            // stop the live VolumeView before its stage's tab is rebuilt
            foreach (object item in voxelTabControl.Items)
            {
                (((TabItem)item).Content as VoxelStageWorkspaceView)?.Cleanup();
            }

            voxelTabControl.Items.Clear();
            if (m_vm != null)
            {
                Model.Console? shaderConsole = console();
                foreach (VoxelStageViewModel stage in m_vm.VoxelStages)
                {
                    // All tabs share the one console looked up above.
                    var tab = new TabItem { DataContext = stage, Content = new VoxelStageWorkspaceView(stage, shaderConsole) };
                    // The header is bound to Name, so renaming a stage updates its tab without a
                    // rebuild.
                    tab.SetBinding(HeaderedContentControl.HeaderProperty,
                                   new System.Windows.Data.Binding("Name") { Source = stage });
                    voxelTabControl.Items.Add(tab);
                }
                if (keep != null)
                {
                    selectByVm(keep);
                }

                // This applies when no tab ended up selected, for example because the remembered
                // stage was deleted. The first tab is selected then.
                if (voxelTabControl.SelectedIndex < 0 && voxelTabControl.Items.Count > 0)
                {
                    voxelTabControl.SelectedIndex = 0;
                }
            }
            // This also runs when m_vm is null, so the welcome area appears.
            updateEmptyState();
        }

        private void updateEmptyState()
        {
            bool any = voxelTabControl.Items.Count > 0;
            tabsArea.Visibility = any ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            welcomeArea.Visibility = any ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        private void selectByVm(VoxelStageViewModel stage)
        {
            foreach (TabItem tab in voxelTabControl.Items)
            {
                if (!ReferenceEquals(tab.DataContext, stage))
                {
                    continue;
                }
                voxelTabControl.SelectedItem = tab; return;
            }
        }

        /// <summary>
        /// Tabs are matched by model reference, because the creating code holds only the
        /// VoxelStage. If no tab wraps it, the selection stays as it was.
        /// </summary>
        private void selectByModel(VoxelStage? stage)
        {
            foreach (TabItem tab in voxelTabControl.Items)
            {
                if (!ReferenceEquals((tab.DataContext as VoxelStageViewModel)?.Model, stage))
                {
                    continue;
                }
                voxelTabControl.SelectedItem = tab; return;
            }
        }

        private void newVoxelStageBtn_Click(object sender, RoutedEventArgs a)
        {
            Window? win = Window.GetWindow(this);
            // Without an IMainView host there is no console or error handler, so the click is
            // ignored.
            if (m_vm is null || win is not IMainView mainView) { return; }

            var dlg = new NewVoxelStageDialog(mainView) { Owner = win };
            if (dlg.ShowDialog() != true) { return; }
            
            VoxelStage stage;
            try
            {
                // The stage is built under the console's evaluate lock. A DMXFullException is
                // shown to the user through the error handler, and no stage is registered.
                stage = dlg.Result!.build(mainView.Console.EvaluateLock);
            }
            catch (ELM.Model.DMXPatcher.DMXFullException ex)
            {
                mainView.EventHandler.onError(Localizer.errorTitle("New Voxel Stage", "New voxel stage error"), 
                                                Localizer.T("voxel-dmx has run out of DMX space so you cannot add a new voxel stage.",
                                                            "voxel-dmx has run out of DMX space so you cannot add a new voxel stage.")
                                                + System.Environment.NewLine + ex.Message);
                return;
            }

            m_vm.registerVoxelStage(stage);
            selectByModel(stage);
        }

        private void importBtn_Click(object sender, RoutedEventArgs a)
        {
            Window? win = Window.GetWindow(this);
            if (m_vm is null || win is not IMainView mainView) { return; }
            var dlg = new ImportVoxelCsvDialog(mainView, m_vm) { Owner = win };
            if (dlg.ShowDialog() != true) { return; }
            var res = dlg.Result!;
            var stage = m_vm.importVoxelStageFromCsv(res.Result, res.Name, res.Axis,
                                                      res.SliceCount, res.IsSliceCountPinned);
            // A null result means the import produced no stage, so the selection is left alone.
            if (stage != null)
            {
                selectByModel(stage);
            }
        }

        private void manageVoxelBtn_Click(object sender, RoutedEventArgs a)
        {
            Window? win = Window.GetWindow(this);
            if (m_vm is null || win is not IMainView mainView) { return; }
            // singleton — if it's already open, just focus it (e.g. user clicked Manage Voxel twice).
            if (m_manager != null)
            {
                // A second Manage click only focuses the existing manager window instead of
                // opening another.
                ViewConstants.makeSureWindowIsFocused(m_manager);
                return;
            }

            m_manager = new VoxelStagesManagerWindow(m_vm, mainView) { Owner = win };
            m_manager.Closed += (_, _) => m_manager = null;
            m_manager.Show();
        }
    }
}
