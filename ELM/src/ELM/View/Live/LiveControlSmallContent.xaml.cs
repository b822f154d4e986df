/*
 * Compact live panel bound to a LiveViewModel. On load and on each DataContext change it
 * subscribes to the main view's UI timer and, for 3D stages with a VoxelView, hosts an interactive
 * VoxelVolumeView. Each timer tick refreshes the stage and its output preview while the control is
 * visible. Clicking the header makes the stage current, or for a 3D stage selects the enclosing
 * tab instead. Dispose unsubscribes and cleans up the volume view.
 */
using ELM.View.Stage;
using ELM.View.Utils;
using ELM.ViewModel.Live;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ELM.View.Live
{
    /// <summary>
    /// Interaction logic for LiveControlSmallContent.xaml
    /// </summary>
    public partial class LiveControlSmallContent : UserControl, IDisposable
    {
        /// <summary>
        /// Set after the first subscription; hookTick then never subscribes again, even for a later
        /// DataContext, until Dispose clears it.
        /// </summary>
        bool m_tickHooked;
        VoxelVolumeView m_voxel3D;
        public LiveControlSmallContent()
        {
            InitializeComponent();
            Loaded += (a, b) =>
            {
                hookTick();
                buildVoxelView();
            };
            DataContextChanged += (a, b) =>
            {
                hookTick();
                // The old view must be removed and cleaned up first, because buildVoxelView
                // returns early while m_voxel3D is non-null.
                if (m_voxel3D != null)
                {
                    voxelHost.Children.Remove(m_voxel3D);
                    m_voxel3D.Cleanup();
                    m_voxel3D = null;
                }
                buildVoxelView();
            };
        }

        LiveViewModel ViewModel => DataContext as LiveViewModel;

        void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs a)
        {
            var vm = ViewModel;
            if (vm?.Stage == null) return;

            if (vm.Stage.Is3D)
            {
                // Switch to the 3D tab where this voxel lives.
                var tab = ViewUtils.GetParent(this, d => d is TabItem) as TabItem;
                if (tab != null) tab.IsSelected = true;
                return;
            }

            // Non-3D stages become the main view's current stage; 3D stages are handled above by
            // tab selection only.
            vm.Stage.MainView.CurStage = vm.Stage;
        }

        void buildVoxelView()
        {
            var vm = ViewModel;
            // Builds at most once per DataContext. Stages that are not 3D, or have no VoxelView, get
            // no volume view.
            if (m_voxel3D != null || vm?.Stage == null || !vm.Stage.Is3D || vm.Stage.VoxelView == null) return;
            m_voxel3D = new VoxelVolumeView(
                vm.Stage.VoxelView,
                vm.Stage.VoxelView.Console,
                interactive: true);
            voxelHost.Children.Add(m_voxel3D);
        }

        void hookTick()
        {
            var vm = ViewModel;
            if (vm?.Stage?.MainView == null || m_tickHooked) return;
            vm.Stage.MainView.UITimerFired += Tick;
            m_tickHooked = true;
        }

        void Tick(object sender, EventArgs a)
        {
            // Skips the refresh work while the panel is hidden, though the subscription stays in
            // place.
            if (!IsVisible) return;
            var vm = ViewModel;
            if (vm?.Stage == null) return;
            vm.Stage.refresh();
            vm.Stage.refreshOutputPreview(vm.Stage.Model.ExtraLayers);
        }

        public void Dispose()
        {
            try
            {
                // Unsubscribes from the main view of the current DataContext; any exception is
                // swallowed so the volume view is still cleaned up.
                if (m_tickHooked && ViewModel?.Stage?.MainView != null)
                    ViewModel.Stage.MainView.UITimerFired -= Tick;
            }
            catch { }
            m_tickHooked = false;

            m_voxel3D?.Cleanup();
            m_voxel3D = null;
        }
    }
}
