/*
 * Manages the list of stage groups (sequences): a list view bound to the sequence manager view
 * model supports creating, deleting, reordering by drag and drop, choosing stages and bulk
 * selection. Two tool windows, the sequence recorder and the group performer, are each kept as a
 * single instance that is refocused rather than reopened, and whose property is cleared when it
 * closes. `init` must run before the control is shown, because the visibility handler and most
 * button handlers use the main view it stores. While visible, the control refreshes group status
 * on every UI timer tick of the main view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ELM.View.Stage;
using ELM.View.Utils;
using WPF.JoshSmith.ServiceProviders.UI;

namespace ELM.View.Sequences
{
    /// <summary>
    /// Interaction logic for PerformControl.xaml
    /// </summary>
    public partial class PerformControl : UserControl
    {
        /// <summary>
        /// Re-entrancy guard. It is true only while `updateAllSelected` copies values to the other
        /// selected rows.
        /// </summary>
        private bool m_isUpdatingValues;

        private IMainView m_view;
        private ViewModel.Sequences.SequenceManagerViewModel m_viewModel;
        /// <summary>
        /// Handles drag and drop reordering of the `groups` list view. It is created in the
        /// constructor, but drops use `m_viewModel`, which is only set by `init`.
        /// </summary>
        private WPF.JoshSmith.ServiceProviders.UI.ListViewDragDropManager<ELM.ViewModel.Sequences.StagesGroupViewModel> m_dragMgr;
        private ViewModel.Sequences.SequencesRecorderViewModel m_recorderViewModel;
        private static ViewConstants.WindowPosition m_lastWindowPosition = new ViewConstants.WindowPosition();

        public PerformControl()
        {
            InitializeComponent();

            m_dragMgr = new WPF.JoshSmith.ServiceProviders.UI.ListViewDragDropManager<ELM.ViewModel.Sequences.StagesGroupViewModel>(this.groups);
            m_dragMgr.ShowDragAdorner = true;
            m_dragMgr.DragAdornerOpacity = 0.7;
            m_dragMgr.ProcessDrop += new EventHandler<ProcessDropEventArgs<ViewModel.Sequences.StagesGroupViewModel>>(m_dragMgr_ProcessDrop);

            this.IsVisibleChanged += PerformControl_IsVisibleChanged;

            this.editSequencesBtn.Click += EditSequencesBtn_Click;
            this.performBtn.Click += PerformBtn_Click;
        }
        #region init
        /// <summary>
        /// Must be called once, before the control becomes visible; calling it again would attach
        /// the double-click, new and delete handlers a second time.
        /// </summary>
        public void init(ViewModel.Sequences.SequenceManagerViewModel viewModel, ViewModel.Sequences.SequencesRecorderViewModel recorderViewModel, IMainView view)
        {
            m_view = view;
            // The same view model serves as the binding source for the XAML and as the target of
            // the handlers below.
            DataContext = m_viewModel = viewModel;
            m_recorderViewModel = recorderViewModel;
            this.groups.MouseDoubleClick += Groups_MouseDoubleClick;
            this.newBtn.Click += NewBtn_Click;
            this.deleteBtn.Click += DeleteBtn_Click;
        }
        #endregion

        #region Performer
        private void PerformBtn_Click(object sender, RoutedEventArgs e)
        {
            showPerformer();
        }
        #endregion

        #region Editor

        private void EditSequencesBtn_Click(object sender, RoutedEventArgs e)
        {
            showSequenceEditor();
        }


        public SequencesRecorderWindow SequencesRecorderWindow { get; private set; }
        /// <summary>
        /// Live mode is switched on even when the recorder window is already open. Only one
        /// recorder window exists at a time; a later call just brings it to the front.
        /// </summary>
        public void showSequenceEditor()
        {
            m_view.IsInLiveMode = true;
            if (SequencesRecorderWindow != null)
            {
                ViewConstants.makeSureWindowIsFocused(SequencesRecorderWindow);
                return;
            }
            SequencesRecorderWindow = new SequencesRecorderWindow(m_recorderViewModel);
            SequencesRecorderWindow.Closed += SequencesRecorderWindow_Closed;
            SequencesRecorderWindow.Show();
        }

        private void SequencesRecorderWindow_Closed(object sender, EventArgs e)
        {
            // Unhooking and clearing the property lets the next `showSequenceEditor` call build a
            // fresh window.
            SequencesRecorderWindow.Closed -= SequencesRecorderWindow_Closed;
            SequencesRecorderWindow = null;
        }
        #endregion

        #region performer
        public StagesGroupPerformerWindow StagesGroupPerformerWindow { get; set; }
        /// <summary>
        /// Keeps a single instance in the same way as the recorder window, but leaves the live mode
        /// flag unchanged.
        /// </summary>
        public void showPerformer()
        {
            if (StagesGroupPerformerWindow != null)
            {
                ViewConstants.makeSureWindowIsFocused(StagesGroupPerformerWindow);
                return;
            }

            StagesGroupPerformerWindow = new StagesGroupPerformerWindow(m_viewModel);
            StagesGroupPerformerWindow.Closed += StagesGroupPerformerWindow_Closed;
            StagesGroupPerformerWindow.Show();
        }

        private void StagesGroupPerformerWindow_Closed(object sender, EventArgs e)
        {
            StagesGroupPerformerWindow.Closed -= StagesGroupPerformerWindow_Closed;
            StagesGroupPerformerWindow = null;
        }

        #endregion

        private void PerformControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // Focus is queued on the dispatcher so it runs after the visibility change has
                // been processed. Each show adds one timer subscription, and each hide removes it,
                // so the two stay balanced.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.groups.Focus();
                }));
                m_view.UITimerFired += M_view_UITimerFired;
            }
            else
            {
                m_view.UITimerFired -= M_view_UITimerFired;
            }
        }

        private void M_view_UITimerFired(object sender, EventArgs e)
        {
            m_viewModel?.refreshGroupStatus();
        }

        private void NewBtn_Click(object sender, RoutedEventArgs e)
        {
            var wnd = new RenameGridWindow();
            wnd.setMaxTextLenght(255);
            wnd.Title = Localizer.T("SequenceTitleForEditingUITitle", "Create new Sequence");
            wnd.Owner = m_view.MainWindow;
            // Proposes a default name that does not clash with existing group names; the out value
            // is discarded.
            wnd.Text = ViewConstants.findUniqueItemNameIfDuplicated(Localizer.T("SequenceTitleForEditing", "New Sequence"), m_viewModel.Groups.Select(h => h.Name), out _);
            var result = wnd.ShowDialog();
            // Cancelling the name dialog returns before any group is created.
            if (result != true) return;
            try
            {
                var newItem = m_viewModel.createGroup();
                newItem.Name = wnd.Text;
                // If stage selection fails or is cancelled, the group that was just created is
                // removed again, so no empty group is left behind.
                if (!selectStagesForGroup(newItem))
                {
                    m_viewModel.deleteGroup(newItem); // undo create
                }
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle("errorCreate", "Could not create new sequence"), ex);
            }
        }

        /// <summary>
        /// Returns true only when the group has been given at least one stage. It offers the
        /// console's sequenceable stages that no other group uses. Every offered stage is
        /// preselected if the group has no stages yet; otherwise only the group's current stages
        /// are preselected. For example, with stages A, B and C, another group owning B, and an
        /// empty group, the dialog shows A and C, both checked.
        /// </summary>
        public bool selectStagesForGroup(ELM.ViewModel.Sequences.StagesGroupViewModel group)
        {
            try
            {
                var usedStages = m_viewModel.Groups.Where(h => h != group).SelectMany(a => a.Model.Stages).ToArray();
                var sequencableStages = m_view.Console.sequenceableStages();

                var displayableStages = sequencableStages.Where(h => !usedStages.Contains(h)).Select(a => new ImportStagesWindow.StageImportViewModel()
                {
                    Id = a.ID,
                    Name = a.Name,
                    IsSelected = group.Model.Stages.Count == 0 || group.Model.Stages.Contains(a)
                }).ToList();
                if (displayableStages.Count == 0)
                {
                    m_view.EventHandler.onInfo(Localizer.T("NoStages", "No stages available"), "");
                    return false;
                }
                var window = new ImportStagesWindow(displayableStages);
                window.Owner = m_view.MainWindow;

                var result = window.ShowDialog();
                if (result != true) return false;
                var selectedIds = window.SelectedIds;
                if (!selectedIds.Any())
                {
                    m_view.EventHandler.onInfo(Localizer.T("noStageSelected", "No stages selected"), "");
                    return false;
                }
                // The new list is rebuilt from the console's stage objects in console order,
                // matched by ID, rather than in the order the dialog returned them.
                group.Model.Stages = sequencableStages.Where(h => selectedIds.Contains(h.ID)).ToList();
                return true;
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle("errorSelectingStages", "Could not select stages"), ex);
                return false;
            }
        }
        private void Groups_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Ignores double-clicks that do not land inside a list item, such as those on empty
            // space or the scroll bar.
            if (!ViewUtils.AnyParent(e.OriginalSource as DependencyObject, b => b is ListViewItem)) return;
            var item = this.groups.SelectedItem;
        }

        private async void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            if (this.groups.SelectedItems.Count == 0) return;
            if (!await m_view.showConfirmMessage("Delete Sequence?", "Do you really want to delete the selected sequence?", Localizer.T("ToSave"), Localizer.T("Discard"))) return;
            try
            {
                // `ToList` takes a snapshot, so deleting groups does not change the collection
                // while it is being iterated.
                foreach (var item in this.groups.SelectedItems.Cast<ViewModel.Sequences.StagesGroupViewModel>().ToList())
                {
                    m_viewModel.deleteGroup(item);
                }
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle("errorDelete", "Could not delete selected sequences"), ex);
            }
        }

        /// <summary>
        /// Translates the drag manager's indices into "move after predecessor"; a null predecessor
        /// means the front of the list. Dragging up from 3 to 1 gives predecessor `Groups[0]`, and
        /// dragging up to 0 gives null. Dragging down from 1 to 3 gives `Groups[3]`: once the moved
        /// item is removed, that item sits at index 2, so the moved item lands at index 3.
        /// </summary>
        private void m_dragMgr_ProcessDrop(object sender, ProcessDropEventArgs<ViewModel.Sequences.StagesGroupViewModel> e)
        {
            ViewModel.Sequences.StagesGroupViewModel predecessor;
            if (e.NewIndex < e.OldIndex) // dragging up
            {
                predecessor = e.NewIndex > 0 ? m_viewModel.Groups[e.NewIndex - 1] : null;
            }
            else //dragging down
            {
                predecessor = m_viewModel.Groups[e.NewIndex];
            }
            m_viewModel.moveGroupAfter(m_viewModel.Groups[e.OldIndex], predecessor);
        }

        private void selectStages_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries that row's group view model in its `Tag`.
            var viewModel = (sender as FrameworkElement).Tag as ViewModel.Sequences.StagesGroupViewModel;
            selectStagesForGroup(viewModel);
        }


        #region commands


        private void SaveExecuted(object sender, RoutedEventArgs e)
        {
            m_view.save();
        }

        /// <summary>
        /// Copies a change made on one row to every other selected row through `update(source,
        /// target)`, but only when the edited row is itself selected. The flag stops the change
        /// events raised by those copies from starting another round of copying.
        /// </summary>
        private void updateAllSelected(object sender, Action<ELM.ViewModel.Sequences.StagesGroupViewModel, ELM.ViewModel.Sequences.StagesGroupViewModel> update)
        {
            if (this.m_isUpdatingValues) return; // prevent endless loop
            ELM.ViewModel.Sequences.StagesGroupViewModel viewModel = (sender as FrameworkElement).Tag as ELM.ViewModel.Sequences.StagesGroupViewModel;
            if (!this.groups.SelectedItems.Contains(viewModel)) return;
            this.m_isUpdatingValues = true;
            foreach (var item in this.groups.SelectedItems.Cast<ViewModel.Sequences.StagesGroupViewModel>())
            {
                if (viewModel != item)
                {
                    update(viewModel, item);
                }
            }
            this.m_isUpdatingValues = false;
        }

        private void InvertSelectionExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The complement is computed into a new list before `Clear`, because it is derived
            // from `SelectedItems`.
            var selectedItems = new List<ViewModel.Sequences.StagesGroupViewModel>(this.groups.Items.Cast<ViewModel.Sequences.StagesGroupViewModel>().Except(this.groups.SelectedItems.Cast<ViewModel.Sequences.StagesGroupViewModel>()));
            this.groups.SelectedItems.Clear();
            foreach (var item in selectedItems)
                this.groups.SelectedItems.Add(item);
            e.Handled = true;
        }

        private void InvertSelectionCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = this.groups.Items.Count > 0;
            e.Handled = true;
        }

        private void DeselectAllExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // An index of -1 clears the whole selection of the multi-select list.
            this.groups.SelectedIndex = -1;
            e.Handled = true;
        }

        private void DeselectAllCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = this.groups.SelectedItems.Count > 0;
            e.Handled = true;
        }

        private void SelectAllExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            this.groups.SelectAll();
            e.Handled = true;
        }
        private void SelectAllCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = this.groups.Items.Count > 0;
            e.Handled = true;
        }
        private void SaveExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            m_view.save();
        }
        #endregion
    }
}
