/*
 * Hosts one tab per stage, drawn from a CompositeCollection of the main view's stages followed by
 * optional voxel stages, and keeps tab selection and the main view's current stage in step both
 * ways. init must run first. Until then, the visibility and locale handlers return early, and the
 * stage events are not subscribed. The stage and visibility handlers act only while the control is
 * visible. A non-3D tab selection becomes CurStage, while 3D tabs are selected without touching
 * CurStage. When only one stage is visible, its LiveViewModel is also given to the two
 * single-stage live controls.
 */
using ELM.View.Utils;
using ELM.ViewModel.Stage;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace ELM.View.Live
{
    /// <summary>
    /// Interaction logic for OverallLiveControl.xaml
    /// </summary>
    public partial class OverallLiveControl : UserControl
    {
        IMainView m_mainView;
        ObservableCollection<StageViewModel> m_voxelStages;
        public OverallLiveControl()
        {
            InitializeComponent();
            tabControl.SelectionChanged += tabControl_SelectionChanged;
            IsVisibleChanged += OverallLiveControl_IsVisibleChanged;
            onlyLiveControl.setFullScreenMode();
            Localizer.Instance.LocaleChanged += Instance_LocaleChanged;
        }

        private void Instance_LocaleChanged(object sender, string e)
        {
            if (m_mainView == null || tabControl.SelectedItem == null)
                return;
            // Clearing to null before reassigning makes the later assignment a real change, so
            // DataContextChanged fires even when the same view model is set again.
            if (m_mainView.StagesViewModel.HasOnlyOneStageVisible)
            {
                onlyLiveControl.DataContext = onlyLiveControlMedium.DataContext = null;
                updateOnlyOneStageViewModel();
            }
            else
            {
                // With the selection cleared, updateSelectedStage picks the current stage, or the
                // first visible one, afresh.
                tabControl.SelectedItem = null;
                updateSelectedStage();
            }
        }

        public void init(IMainView mainView, ObservableCollection<StageViewModel> voxelStages = null)
        {
            m_mainView = mainView;
            m_voxelStages = voxelStages;
            m_mainView.CurStageChanged += M_mainView_CurStageChanged;
            m_mainView.StagesViewModel.HasOnlyOneStageChanged += StagesViewModel_HasOnlyOneStageChanged;
            m_mainView.StagesViewModel.StagesVisibilityChanged += StagesViewModel_StagesVisibilityChanged;
            var composite = new CompositeCollection();
            // Regular stages come first and voxel stages after them, so the fallback order below
            // matches the tab order.
            composite.Add(new CollectionContainer { Collection = m_mainView.StagesViewModel.Stages });
            if (m_voxelStages != null)
                composite.Add(new CollectionContainer { Collection = m_voxelStages });
            tabControl.ItemsSource = composite;
        }

        private void StagesViewModel_StagesVisibilityChanged(object sender, EventArgs e)
        {
            if (IsVisible)
            {
                updateSelectedStage();
            }
        }

        private void StagesViewModel_HasOnlyOneStageChanged(object sender, EventArgs e)
        {
            if (IsVisible)
            {
                updateOnlyOneStageViewModel();
            }
        }

        private void M_mainView_CurStageChanged(object sender, StageViewModel e)
        {
            if (!IsVisible)
            {
                return;
            }
            var cur = m_mainView.CurStage;
            // Only a visible current stage is mirrored into the tabs, and the reference check
            // skips reselecting a tab that is already selected.
            if (cur != null && !cur.IsHidden && !Object.ReferenceEquals(tabControl.SelectedItem, cur))
            {
                tabControl.SelectedItem = cur;
                tabControl.scrollToSelectedTabHeader();
            }

            // We only need to change the StageViewModel if we are in the context of the overall live control
            updateSelectedStage();
        }

        void updateOnlyOneStageViewModel()
        {
            var oneStage = m_mainView.StagesViewModel.Stages.FirstOrDefault(a => !a.IsHidden);
            object liveViewModel = null;
            if (m_mainView.StagesViewModel.HasOnlyOneStageVisible)
            {
                // When more than one stage is visible, both single-stage controls get a null
                // DataContext.
                liveViewModel = oneStage?.LiveViewModel;
            }
            onlyLiveControl.DataContext = liveViewModel;
            onlyLiveControlMedium.DataContext = liveViewModel;
        }

        void OverallLiveControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (m_mainView == null)
                return;
            if (IsVisible)
            {
                updateSelectedStage();
            }
        }

        void updateSelectedStage()
        {
            // A selected 3D tab is kept as is, and the single-stage controls are not updated.
            if ((tabControl.SelectedItem as StageViewModel)?.Is3D == true)
                return;

            var selected = tabControl.SelectedItem as StageViewModel;
            var cur = m_mainView.CurStage;
            bool selectedHidden = selected?.IsHidden ?? false;
            // Because && binds tighter than ||, this reselects when nothing is selected, when the
            // selection is hidden, or when a different visible current stage exists. Example: A is
            // selected and the visible current stage is B, so B is selected.
            if (selected == null || selectedHidden || cur != null && selected != cur && !cur.IsHidden)
            {
                var first = cur;
                // A hidden selection ignores the current stage and falls back to the first visible
                // regular stage, then to the first voxel stage. For example, with all regular
                // stages hidden and voxel stages [V], V is selected.
                if (first == null || selectedHidden)
                {
                    first = m_mainView.StagesViewModel.Stages.FirstOrDefault(a => !a.IsHidden);
                    if (first == null && m_voxelStages != null && m_voxelStages.Count > 0)
                        first = m_voxelStages[0];
                }
                tabControl.SelectedItem = first;
                tabControl.scrollToSelectedTabHeader();
            }
            if (m_mainView.StagesViewModel.HasOnlyOneStageVisible)
            {
                updateOnlyOneStageViewModel();
            }
        }

        void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsVisible)
            {
                var selected = tabControl.SelectedItem as StageViewModel;
                // A null or 3D selection leaves CurStage unchanged, and changes made while hidden
                // are not pushed to the main view.
                if (selected != null && !selected.Is3D)
                    m_mainView.CurStage = selected;
            }
        }
    }
}
