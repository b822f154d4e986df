/*
 * Drives a tool window for recording step sequences. It turns buttons, keyboard shortcuts,
 * drag-and-drop reordering and right-click menus on the sequence and step lists into calls on the
 * SequencesRecorderViewModel held in DataContext, and scrolls or selects list rows when the view
 * model raises its events. The window grows or shrinks with the sequence expander: it opens to a
 * remembered height when expanded and is pinned to its layout height when collapsed. Static fields
 * carry the expanded height, column widths and window position from one closed window to the next
 * one opened.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ELM.Model.Media;
using ELM.ViewModel.Sequences;
using WPF.JoshSmith.ServiceProviders.UI;
using static ELM.View.ViewConstants;
using static ELM.View.Utils.ViewUtils;

namespace ELM.View.Sequences
{
    /// <summary>
    /// Interaction logic for SequencesRecorderWindow.xaml
    /// </summary>

    public partial class SequencesRecorderWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Static so that a newly opened window starts at the height the last one was expanded to;
        /// updated on collapse and on close while the grid is shown.
        /// </summary>
        static double m_expendedHeight = 500;
        /// <summary>
        /// Captured from the layout height in the constructor before any resizing, and then used as
        /// the fixed height when collapsed and as the minimum height when expanded.
        /// </summary>
        static double m_collapsedHeight = 0;
        /// <summary>
        /// Both widths stay null until the first window closes and are always saved together, so
        /// the constructor checks only one of them before restoring both.
        /// </summary>
        static GridLength? m_stepsDetailsColumnWidth = null;
        static GridLength? m_sequenceDetailsColumnWidth = null;

        /// <summary>
        /// Media slot ids picked in the find dialog, kept so that each later "find next" click
        /// searches for the same set.
        /// </summary>
        IReadOnlyCollection<int> m_mediaIdsToFind;
        /// <summary>
        /// Shared by all instances: saved on closing and restored in the constructor, so the window
        /// reopens where it was.
        /// </summary>
        static WindowPosition    m_position = new WindowPosition();
        ToolWindowHelper         m_toolWindow;


        ListViewDragDropManager<StagesSequenceViewModel> m_sequenceDragMgr;
        ListViewDragDropManager<StagesSnapshotViewModel> m_snapshotDragMgr;


        public SequencesRecorderWindow(SequencesRecorderViewModel viewModel)
        {
            InitializeComponent();

            // Created with the main view and this window, and disposed when the window closes.
            m_toolWindow = new (viewModel.MainView, this);

            // Set before anything reads the ViewModel property, which just casts DataContext.
            DataContext = viewModel;

            // Read here, before Loaded or the expander handlers change Height, so it holds the
            // compact layout height.
            m_collapsedHeight = Height;

            WindowStartupLocation = WindowStartupLocation.Manual;
            Owner = Application.Current.MainWindow;

            addStepBtn   .Click += AddStepBtn_Click;
            insertStepBtn.Click += InsertStepBtn_Click;
            updateStepBtn.Click += UpdateStepBtn_Click;
            deleteStepBtn.Click += DeleteStepBtn_Click;
            undoBtn      .Click += UndoBtn_Click;
            redoBtn      .Click += RedoBtn_Click;

            selectFindMediaBtn.Click += SelectFindMediaBtn_Click;
            findNextStepMediaBtn.Click += FindNextStepMediaBtn_Click;
            exitFindMediaBtn.Click += ExitFindMediaBtn_Click;

            Closing += SequencesRecorderWindow_Closing;
            IsVisibleChanged += SequencesRecorderWindow_IsVisibleChanged;

            this.StateChanged += SequencesRecorderWindow_StateChanged;

            //         Drag&Drop sequences
            m_sequenceDragMgr                = new (sequenceList);
            // The sequence list drags without an adorner and the step list shows one.
            m_sequenceDragMgr.ShowDragAdorner = false;
            m_sequenceDragMgr.ProcessDrop += m_sequenceDragMgr_ProcessDrop;


            //          Drag&Drop steps
            m_snapshotDragMgr                 = new (stepList);

            m_snapshotDragMgr.ShowDragAdorner = true;
            m_snapshotDragMgr.ProcessDrop += m_snapshotDragMgrDragMgr_ProcessDrop;

            stepList.SelectionChanged += StepList_SelectionChanged;
            stepList.MouseDoubleClick += StepList_MouseDoubleClick;

            stepList.PreviewMouseRightButtonUp += StepList_PreviewMouseRightButtonUp;


            // Restored after the handlers are wired and before Loaded, so the saved position
            // applies when the window first appears.
            m_position.restore(this);

            if (m_sequenceDetailsColumnWidth != null)
            {
                sequenceDetailsColumn.Width = m_sequenceDetailsColumnWidth.Value;
                stepDetailsColumn    .Width = m_stepsDetailsColumnWidth   .Value;
            }
           

            // These two subscriptions are removed in the Closing handler.
            viewModel.CurSequenceIdChanged += ViewModel_CurSequenceIdChanged;
            viewModel.MakeSureStepIsVisibleRequested += ViewModel_MakeSureStepIsVisibleRequested;


            // Every new window starts out of find-media mode, even if a previous window left the
            // flag set.
            this.ViewModel.IsInFindMediaMode = false;

            // The rest of the setup waits for Loaded because it changes Height and scrolls lists.
            this.Loaded += SequencesRecorderWindow_Loaded;
        }

        /// <summary>
        /// The item of the list row the event came from, or null for a click outside any row.
        /// </summary>
        static T getDataGridItemUnderMouse<T>(RoutedEventArgs a) where T : class
        {
            // Starts at the element that was actually hit and walks up the visual tree until it
            // reaches a row container, so a click on text or a border inside a row still resolves
            // to that row's item.
            var source = a.OriginalSource as DependencyObject;
            var row = source is ListBoxItem or DataGridRow ? source : GetParent(source, d => d is ListBoxItem or DataGridRow);
            return (row as FrameworkElement)?.DataContext as T;
        }

        void StepList_MouseDoubleClick(object sender, MouseButtonEventArgs a)
        {
            var viewModel = getDataGridItemUnderMouse<StagesSnapshotViewModel>(a);
            if (viewModel != null)
            {
                // The step's Id plus one is the CurStepId: a row with Id 0 gives CurStepId 1.
                // Selection changes use the same offset.
                ViewModel.CurStepId = viewModel.Id+1;
            }
        }
        void StepList_SelectionChanged(object sender, SelectionChangedEventArgs a)
        {
            //Dealing with none existant ViewModels
            if (ViewModel == null || ViewModel.CurSequence == null)
            {
                return;
            }

            // Mirrors the list's multi-selection into the step view models: every flag is cleared
            // first, then only the rows still selected are set again.
            foreach (var step in ViewModel.CurSequence.Steps)
            {
                step.IsSelected = false;
            }
            foreach (var item in stepList.SelectedItems)
            {
                var step = (StagesSnapshotViewModel)item;
                step.IsSelected = true;
            }

            // Only a single selection moves the current step. With several rows selected,
            // CurStepId keeps its last value.
            if (stepList.SelectedItems.Count == 1)
            {
                if (stepList.SelectedItem is StagesSnapshotViewModel selectedStep)
                {
                    ViewModel.CurStepId = selectedStep.Id+1;
                }
            }
        }
        void SequencesRecorderWindow_Loaded(object sender, RoutedEventArgs a)
        {
            // Hooked after load rather than in the constructor, so expander changes raised before
            // the window is loaded do not resize it.
            sequenceExpander.Expanded  += SequenceExpander_Expanded;
            sequenceExpander.Collapsed += SequenceExpander_Collapsed;

            // Called directly so that when the window opens, the current sequence and step are
            // scrolled into view and the step is selected.
            ViewModel_CurSequenceIdChanged(null, 0);


            // Grid shown: open at the remembered expanded height, but allow shrinking down to the
            // collapsed height. Grid hidden: pin min and max to the current height so the user
            // cannot resize it.
            if (ViewModel.IsSequenceGridVisible)
            {
                Height    = m_expendedHeight;
                MinHeight = m_collapsedHeight;
            }
            else
            {
                MinHeight = MaxHeight = Height;
            }
        }

        /// <summary>
        /// Shortcuts need Ctrl and Space held together, for example Ctrl+Space+A to add a step.
        /// Each edit runs only while its button is enabled, so the keyboard follows the same rules
        /// as the buttons.
        /// </summary>
        public void HandleKeyDown(KeyEventArgs e)
        {
            // ModifierKeys is a flags value, so the mask is zero exactly when Ctrl is not among
            // the held modifiers.
            if ((Keyboard.Modifiers & ModifierKeys.Control) <= 0)
            {
                return;
            }

            if (Keyboard.IsKeyDown(Key.Space))
            {
                if (e.Key == Key.A)
                {
                    if (addStepBtn.IsEnabled)
                    {
                        ViewModel.addStep();
                        runConfirmAnimation(addStepBtn);
                    }
                }
                else if (e.Key == Key.I)
                {
                    if (insertStepBtn.IsEnabled)
                    {
                        ViewModel.insertStep();
                        runConfirmAnimation(insertStepBtn);
                    }
                }
                else if (e.Key == Key.U)
                {
                    if (updateStepBtn.IsEnabled)
                    {
                        ViewModel.updateStep();
                        runConfirmAnimation(updateStepBtn);
                    }
                }
                else if (e.Key == Key.D)
                {
                    if (deleteStepBtn.IsEnabled)
                    {
                        ViewModel.deleteStep();
                        runConfirmAnimation(deleteStepBtn);
                    }
                }
                else if (e.Key == Key.E)
                {
                        // E and T move focus to the sequence box and the step box.
                        sequenceBox.setFocus();
                }
                else if (e.Key == Key.T)
                {
                        stepBox.setFocus();
                }


                // When this method is called from this window's preview handler, Ctrl+Z and Ctrl+Y
                // have already been handled there, so only other callers reach these two branches.
                if (e.Key == Key.Z)
                {
                    ViewModel.undo();
                }
                else if (e.Key == Key.Y)
                {
                    ViewModel.redo();
                }
                // Marked handled whenever Space is held, even if the key matched no shortcut.
                e.Handled = true;
            }
        }
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Ctrl+Z, Ctrl+Y and Ctrl+R are dealt with here, and every other Ctrl combination goes
            // on to HandleKeyDown. The base call still runs in all cases.
            if ((Keyboard.Modifiers & ModifierKeys.Control) > 0)
            {
                if (e.Key == Key.Z)
                {
                    ViewModel.undo();

                    e.Handled = true;
                }
                else if (e.Key == Key.Y)
                {
                    ViewModel.redo();

                    e.Handled = true;
                }
                else if (e.Key == Key.R)
                {
                    // The colour handler ignores its arguments, so passing nulls just opens the
                    // picker for the current sequence.
                    SequenceColorBtn_Click(null, null);
                    e.Handled = true;
                }
                else
                {
                    HandleKeyDown(e);
                }
            }

            base.OnPreviewKeyDown(e);
        }

        void ViewModel_CurSequenceIdChanged(object sender, int a)
        {
            // Nothing is scrolled if no sequence is current. If there is a sequence but no current
            // step, only the sequence list is scrolled.
            if (ViewModel.CurSequence != null)
             {
                 sequenceList.ScrollIntoView(ViewModel.CurSequence);
                if (ViewModel.CurStep != null)
                {
                    stepList.ScrollIntoView(ViewModel.CurStep);
                    stepList.SelectedItem = ViewModel.CurStep;
                }
             }
        }
        void ViewModel_MakeSureStepIsVisibleRequested(object sender, int a)
        {
            // Index guard: a must lie within the current sequence's step count. With no current
            // sequence, the comparison against null is false, so nothing is scrolled.
            if (a >= 0 && a < ViewModel.CurSequence?.Steps.Count)
            {
                var viewModel = ViewModel.CurSequence?.Steps[a];
                stepList.ScrollIntoView(viewModel);
            }
        }

        void SequenceExpander_Expanded(object sender, RoutedEventArgs a)
        {
            // The window is restored first, because a maximized window keeps its screen size and
            // the new Height would not show.
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }

            // Lifts the fixed-height lock set on collapse, so the window can be resized between
            // the collapsed height and any larger height.
            MinHeight = m_collapsedHeight;
             MaxHeight = double.PositiveInfinity;
            Height    = m_expendedHeight;

            if (ViewModel.CurSequence != null)
            {
                sequenceList.ScrollIntoView(ViewModel.CurSequence);
            }
        }
        void SequenceExpander_Collapsed(object sender, RoutedEventArgs a)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }

            // The height is saved before the window shrinks, so that the next expand returns to
            // it.
            m_expendedHeight = Height;

            Height = m_collapsedHeight;

            // Setting min and max to the collapsed height stops the user from resizing a collapsed
            // window.
            MinHeight = MaxHeight = Height;
        }
        void m_sequenceDragMgr_ProcessDrop(object sender, ProcessDropEventArgs<StagesSequenceViewModel> a)
        {
            try
            {
                // The dragged sequence and the one at the drop index change places through
                // swapSequence, rather than the items in between being shifted.
                var source = ViewModel.Group.Sequences[a.OldIndex];
                var dest   = ViewModel.Group.Sequences[a.NewIndex];

                ViewModel.swapSequence(source, dest);

            }
            catch (Exception ) {  }
        }
        void m_snapshotDragMgrDragMgr_ProcessDrop(object sender, ProcessDropEventArgs<StagesSnapshotViewModel> a)
        {
            
            var curSequenceViewModel = ViewModel.CurSequence;
            if (curSequenceViewModel == null) { return; }

            StagesSnapshotViewModel destStepViewModel = null;
            // The moved step is placed after the step computed here. Moving up uses the step just
            // before NewIndex, or null at index 0. Moving down uses the step at NewIndex. Example
            // with [A,B,C,D]: dragging D from 3 to 1 targets A, giving [A,D,B,C]; dragging A from
            // 0 to 2 targets C, giving [B,C,A,D].
            if (a.NewIndex < a.OldIndex) 
                 destStepViewModel = 0 < a.NewIndex ? curSequenceViewModel.Steps[a.NewIndex-1] : null;
            else destStepViewModel =                  curSequenceViewModel.Steps[a.NewIndex];
            
            ViewModel.moveStepAfter(curSequenceViewModel.Steps[a.OldIndex], destStepViewModel);
        }

        void SequencesRecorderWindow_StateChanged(object sender, EventArgs a)
        {
            // Together with the visibility handler, this keeps the flag false while the window is
            // minimized or hidden and true otherwise.
            ViewModel.IsRecorderVisible = WindowState != WindowState.Minimized;
        }
        void SequencesRecorderWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            ViewModel.IsRecorderVisible = IsVisible;
        }

        void UndoBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.undo();
        }
        void RedoBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.redo();
        }

        void changeSequenceBtn_Click(object sender, MouseButtonEventArgs a)
        {
            // Each sequence button carries its sequence view model in Tag. Its model Id plus one
            // becomes CurSequenceId.
            var viewModel = (sender as FrameworkElement).Tag as StagesSequenceViewModel;

            ViewModel.CurSequenceId = viewModel.Model.Id+1;
        }
        void showContextMenuSequenceBtn_Click(object sender, MouseButtonEventArgs a)
        {
            var viewModel = (sender as FrameworkElement).Tag as StagesSequenceViewModel;
            // The menu is rebuilt on each click, so the enabled state of paste and create is read
            // at the moment the menu opens, and each delegate captures the sequence clicked.
            ContextMenu menu = new ();
            MenuItem menuItem = null;
            menuItem = new ();
            menuItem.Header = Localizer.T("Copy"); 
            menuItem.Click += delegate { ViewModel.copySequenceToClipboard(viewModel); runConfirmAnimation(sender as FrameworkElement); };
            menu.Items.Add(menuItem);

            menuItem = new ();
            menuItem.Header = Localizer.T("Paste and replace");
            menuItem.Click += delegate {
                                            ViewModel.pasteSequence (viewModel);
                                            runConfirmAnimation(sender as FrameworkElement);
                                       };
            menuItem.IsEnabled = ViewModel.canPasteSequence();
            menu.Items.Add(menuItem);

            menuItem = new ();
            menuItem.Header = Localizer.T("Clear");
            menuItem.Click += delegate { ViewModel.clearSequence(viewModel);
                                            runConfirmAnimation(sender as FrameworkElement);
                                       };
            menu.Items.Add(menuItem);

            menu.Items.Add(new Separator());

            menuItem = new ();
            menuItem.Header = Localizer.T("Create sequence from media snapshot");
            menuItem.Click += delegate { ViewModel.createSequencesFromMedia(viewModel); };
            // Only an empty sequence can be filled from the media snapshot.
            menuItem.IsEnabled = viewModel.IsEmpty;
            menu.Items.Add(menuItem);

            menu.PlacementTarget = sender as FrameworkElement;
            menu.IsOpen          = true;
        }

        void SelectFindMediaBtn_Click(object sender, RoutedEventArgs a)
        {
            var win = new Media.MediaSelectorWindow(
                    ViewModel.MainView.Console.MediaManager,
                    ViewModel.MainView.Console.MediaManager.Slots,
                    true)
            {
                Title = Localizer.T("Look for Steps using Media"),
                ShowClearButton = false
            };

            // If the dialog is cancelled, the previous search and mode are left untouched.
            if (!win.ShowDialog().Value)
            {
                return;
            }

            m_mediaIdsToFind = win.SelectedSlotIds.ToArray();

            // The window enters find mode even when nothing matches. IsFindMediaModeEmpty records
            // that case, and the first match is selected only when results exist.
            ViewModel.IsInFindMediaMode = true;

            var results = ViewModel.findStepsUsingMedia(m_mediaIdsToFind);

            ViewModel.IsFindMediaModeEmpty = !results.Any();

            if (results.Any())
            {
                ViewModel.selectNextStepUsingMedia(m_mediaIdsToFind);
            }
        }
        void ExitFindMediaBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.IsInFindMediaMode = false;
        }
        void FindNextStepMediaBtn_Click(object sender, RoutedEventArgs a)
        {
            // Searches again with the ids kept from the last dialog.
            ViewModel.selectNextStepUsingMedia(m_mediaIdsToFind);
        }
        void StepList_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs a)
        {
            //Only show the context menu if the mouse isn't already captured by another control
            //I.e. don't show the context menu if the mouse button is held down
            if (Mouse.Captured != null) { return; }


            // Handled so the list does not go on to process the release itself. The menu targets
            // the row under the mouse, or the selected step when the click was below the rows.
            // With neither, no menu appears.
            a.Handled = true;
            var viewModel = getDataGridItemUnderMouse<StagesSnapshotViewModel>(a) ?? stepList.SelectedItem as StagesSnapshotViewModel;
            if (viewModel == null) { return; }


            ContextMenu menu = new ();
            MenuItem menuItem = null;
            menuItem = new ();
            menuItem.Header = Localizer.T("Copy");
            // Copy and delete act on the current selection, while paste and insert use the clicked
            // step as their position.
            menuItem.Click += delegate { ViewModel.copySelectedStepsToClipboard(); };
            menu.Items.Add(menuItem);

            menuItem = new ();
            menuItem.Header = Localizer.T("Paste");
            menuItem.Click += delegate
            {
                // The selection is cleared and then replaced by the steps that pasteStepAt
                // returns, so the pasted steps end up selected.
                stepList.SelectedIndex = -1;
                foreach (var step in ViewModel.pasteStepAt(viewModel))
                {
                    stepList.SelectedItems.Add(step);
                }
            };

            menuItem.IsEnabled = ViewModel.canPasteStep();

            menu.Items.Add(menuItem);

            menuItem = new ();
            menuItem.Header = Localizer.T("Delete");
            menuItem.Click += delegate { ViewModel.deleteSelectedSteps(); };
            menu.Items.Add(menuItem);

            menu.Items.Add(new Separator());

            menuItem = new ();
            menuItem.Header = Localizer.T("Insert steps from media snapshot");
            menuItem.Click += delegate { ViewModel.insertStepsFromMedia(viewModel); };
            menu.Items.Add(menuItem);

            menu.PlacementTarget = sender as FrameworkElement;
            menu.IsOpen = true;
        }
        void SequencesRecorderWindow_Closing(object sender, CancelEventArgs a)
        {
            // Runs first, then the layout is stored in the statics so the next window opened
            // reuses it.
            m_toolWindow.Dispose();

            m_position.save(this);
            m_sequenceDetailsColumnWidth = sequenceDetailsColumn.Width;
            m_stepsDetailsColumnWidth    = stepDetailsColumn   .Width;

            ViewModel.IsRecorderVisible = false;

            if (IsActive)
            {
                // Focus goes back to the main window only if this window had it, so closing does
                // not steal focus from another window.
                Application.Current.MainWindow.Focus();
            }

            // Saved only while expanded, so the fixed collapsed height is never stored as the
            // expanded height.
            if (ViewModel.IsSequenceGridVisible)
            {
                m_expendedHeight = Height;
            }

            // These handlers are unhooked; the view model outlives the window, so keeping them
            // would leak this window and scroll disposed lists.
            ViewModel.CurSequenceIdChanged -= ViewModel_CurSequenceIdChanged;
            ViewModel.MakeSureStepIsVisibleRequested -= ViewModel_MakeSureStepIsVisibleRequested;
        }
        void DeleteStepBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.deleteStep();
            runConfirmAnimation(deleteStepBtn);
        }
        void UpdateStepBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.updateStep();
            runConfirmAnimation(updateStepBtn);
        }
        void InsertStepBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.insertStep();
            runConfirmAnimation(insertStepBtn);
        }
        void AddStepBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.addStep();
            runConfirmAnimation(addStepBtn);
        }
        /// <summary>
        /// SnapshotAndReplace takes over from any running instance on the same button, so quick
        /// repeated actions restart the flash instead of stacking it.
        /// </summary>
        void runConfirmAnimation(FrameworkElement btnControl)
        {
            (Resources["confirmAnimationSB"] as Storyboard).Begin(btnControl, HandoffBehavior.SnapshotAndReplace);
        }

        void SaveExecuted(object sender, ExecutedRoutedEventArgs a)
        {
            ViewModel.MainView.save();
        }

        void changeColorFilterOverrideBtn_Click(object sender, RoutedEventArgs a)
        {
            // The picker is not modal, and the override changes only when the user accepts a
            // colour.
            var viewModel = (sender as FrameworkElement).Tag as StagesSnapshotViewModel;
            var window = new ColorPickerWindow { Color = viewModel.ColorFilterOverride };
            window.Accepted += delegate (Color color) { viewModel.ColorFilterOverride = color; };
            window.Show();
        }
        void changeMixEffectOverrideBtn_Click(object sender, RoutedEventArgs a)
        {
            var viewModel = (sender as FrameworkElement).Tag as StagesSnapshotViewModel;
            ContextMenu menu = new ();
            // The choices come from the mix effects of the group's first stage. Each item's
            // delegate captures its own fx from the loop.
            foreach (var fx in ViewModel.Group.Model.Stages.First().MixEffects)
            {
                MenuItem menuItem = new();
                menuItem.Header = fx.ToString();
                menuItem.Tag    = fx;
                menuItem.Click += delegate { viewModel.MixEffectOverride = fx.Id; };

                menu.Items.Add(menuItem);
            }
            menu.PlacementTarget = sender as Button;
            menu.IsOpen = true;
        }
        void changeMixEffectPositionTransformOverrideBtn_Click(object sender, RoutedEventArgs a)
        {
            var viewModel = (sender as FrameworkElement).Tag as StagesSnapshotViewModel;
            ContextMenu menu = new();
            // One menu item for each ETransform value from 0 through 7. The transform is declared
            // inside the loop, so each delegate keeps its own value.
            for (var i = 0; i < 8; i++)
            {
                LocalizedEnum<PositionTransformer.ETransform> transform = new LocalizedEnum<PositionTransformer.ETransform>((PositionTransformer.ETransform)i);

                MenuItem menuItem = new();
                menuItem.Header = transform.ToString();
                menuItem.Tag    = transform;
                menuItem.Click += delegate { viewModel.MixEffectPositionTransformOverride = transform; };

                menu.Items.Add(menuItem);
            }
            menu.PlacementTarget = sender as Button;
            menu.IsOpen = true;
        }

        void selectStagesFilter_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.Group == null)
            {
                return;
            }

            try
            {

            // The dialog rows are pre-checked from the current filter. An empty filter checks
            // every stage; otherwise only the stages already in the filter are checked.
            var importViewModels = ViewModel.Group.Model.Stages
                                            .Select(h=>new ELM.View.Stage.ImportStagesWindow.StageImportViewModel()
                                            {
                                            Id   = h.ID,
                                            Name = h.Name,

                                            IsSelected = ViewModel.Group.StagesFilter.Any()
                                                         ? ViewModel.Group.StagesFilter.Contains(h)
                                                         : true
                                            }).ToList();

            if (!importViewModels.Any())
            {
                ViewModel.MainView.EventHandler.onInfo(Localizer.T("No stages found"), "");
                return;
            }   

            ELM.View.Stage.ImportStagesWindow win = new(importViewModels);
            win.Owner = this;
            if (!win.ShowDialog().Value)
            {
                return;
            }

            var selectedIds = win.SelectedIds;

            // An empty selection is reported and leaves the existing filter in place.
            if (!selectedIds.Any())
            {
                ViewModel.MainView.EventHandler.onInfo(Localizer.T("No stages selected"), "");
                return;
            }

            // The filter is rebuilt from the group's stages in model order, keeping those whose ID
            // was chosen.
            ViewModel.Group.StagesFilter = ViewModel.Group.Model.Stages.Where(h=>selectedIds.Contains(h.ID)).ToList();


            // Cleared even when the user chose every stage.
            ViewModel.IsFilterIncludeAllStages = false;

            }
            catch (Exception x)
            {
                // Any failure while building the list, in the dialog or while applying the filter
                // is reported here rather than passed on.
                ViewModel.MainView.EventHandler.onError(Localizer.errorTitle("Failed to select filter!", "Failed to select filter!"), x);
            }
        }

        void SequenceColorBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.CurSequence == null)
            {
                return;
            }

            // With no colour set, the picker starts at white. CanRemove lets the user clear the
            // colour, which sets it back to null.
            var window = new ColorPickerWindow
            {
                Color      = ViewModel.CurSequence.Model.Color ?? Colors.White,
                CanRemove  = true
            };
            // The delegates read CurSequence when the picker fires, not when it was opened, so
            // they change whichever sequence is current at that moment.
            window.Removed  +=delegate { ViewModel.CurSequence.Model.Color = null;                                 };
            window.Accepted +=delegate(Color color) { ViewModel.CurSequence.Model.Color = color;                   };
            window.Show();
        }

        
        SequencesRecorderViewModel ViewModel
        {
            // Returns null if DataContext holds some other type.
            get { return DataContext as SequencesRecorderViewModel; }
        }
    }
}
