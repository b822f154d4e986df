/*
 * Shows a project's stages in a tool window as a list the user can filter and reorder by dragging,
 * and offers commands to create, duplicate, resize, paste over, delete, copy and export stages.
 * The constructor binds the list to a CollectionViewSource over the view model's Stages and makes
 * the selection follow the main view's current stage through CurStageChanged. It also hooks the
 * buttons and a drag-drop manager, and the handlers work on a snapshot of the selected rows. Bulk
 * work runs through executeNowOrInThread with a WorkProgress callback, and per-stage view state is
 * saved to XML beforehand and reloaded into the resulting view models afterwards. Row controls
 * carry their StageViewModel in Tag, and updateAllSelected copies a change made on one row to the
 * other selected rows.
 */
using ELM.Command.Stage;
using ELM.Model;
using static ELM.Model.StageMerger;
using ELM.View.Utils;
using static ELM.View.ViewConstants;
using ELM.ViewModel.Stage;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml;
using WPF.JoshSmith.ServiceProviders.UI;

namespace ELM.View.Stage
{
    /// <summary>
    /// Interaction logic for StagesManagerWindow.xaml
    /// </summary>
    public partial class StagesManagerWindow : MetroWindow
    {
        /// <summary>
        /// Set while updateAllSelected writes into the other selected rows, so any handler
        /// re-entered by those writes returns at once instead of propagating again.
        /// </summary>
        bool m_isUpdatingValues = false;
        ELM.View.ViewConstants.ToolWindowHelper m_toolWindow;
        IMainView m_view;
        StagesViewModel m_viewModel;
        ListViewDragDropManager<StageViewModel> m_dragMgr = null;
        /// <summary>
        /// Static, so it is shared by every instance: it is restored in the constructor and saved
        /// on Closed, and a window opened later reuses the last saved position.
        /// </summary>
        private static WindowPosition m_lastWindowPosition = new WindowPosition();


        public StagesManagerWindow(StagesViewModel viewModel, IMainView view)
        {
            InitializeComponent();
            // Disposed in the Closing handler.
            m_toolWindow = new(view, this);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;
            m_lastWindowPosition.restore(this);
            m_view = view;
            // Called once directly before subscribing, so the current stage is selected as soon as
            // the window opens and not only after the next change.
            view_CurStageChanged(m_view, m_view.CurStage);
            m_view.CurStageChanged += view_CurStageChanged;

            DataContext = m_viewModel = viewModel;
            // Wrapping the collection gives a CollectionView whose Filter applyFilters can set.
            // stages.Items then lists only the visible stages, which the drag-drop index mapping
            // and invert-selection rely on.
            var col = new CollectionViewSource();
            col.Source = viewModel.Stages;
            stages.ItemsSource = col.View;
            stages.MouseDoubleClick += Stages_MouseDoubleClick;
            stages.SelectionChanged += Stages_SelectionChanged;

            filterBox.FilterChanged += FilterBox_FilterChanged;
            newBtn.Click += NewBtn_Click;
            closeBtn.Click += CloseBtn_Click;
            pasteBtn.Click += PasteBtn_Click;
            deleteBtn.Click += DeleteBtn_Click;
            resizeBtn.Click += ResizeBtn_Click;
            Closed += StagesManagerWindow_Closed;

            m_dragMgr = new ListViewDragDropManager<StageViewModel>(stages);
            m_dragMgr.ShowDragAdorner = true;
            m_dragMgr.DragAdornerOpacity = 0.7;
            m_dragMgr.ProcessDrop += m_dragMgr_ProcessDrop;
            Closing += StagesManagerWindow_Closing;
            // Queued on the dispatcher, so focusing runs after the constructor has returned rather
            // than during construction.
            Dispatcher.BeginInvoke(new Action(() => { stages.Focus(); }));
        }

        private void FilterBox_FilterChanged(FilterBox box, string[] filters)
        {
            applyFilters();
        }

        /// <summary>
        /// Assigning Filter makes the view evaluate every item again with isStageVisible, so each
        /// change of the filter terms refreshes the visible list.
        /// </summary>
        void applyFilters()
        {
            (stages.Items as CollectionView).Filter = isStageVisible;
        }

        /// <summary>
        /// A stage stays visible only if its name contains every filter term. With no terms every
        /// stage passes; for example, the terms "front" and "led" match "Front LED wall" but not
        /// "Front wall".
        /// </summary>
        bool isStageVisible(object item)
        {
            StageViewModel stage = item as StageViewModel;

            foreach (string filter in filterBox.Filters)
            {
                if (!isStageContainFilter(stage, filter))
                    return false;
            }
            return true;
        }

        bool isStageContainFilter(StageViewModel stage, string filter)
        {
            // The match is ordinal and ignores case. IndexOf returns 0 for an empty term, so an
            // empty term matches every name.
            return stage.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) != -1;
        }
        private void Stages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Resize and delete need at least one selected row. Paste also needs clipboard data in
            // the "Stage" format, and this is checked only when the selection changes.
            resizeBtn.IsEnabled = deleteBtn.IsEnabled = stages.SelectedItems.Count > 0;
            pasteBtn.IsEnabled = (stages.SelectedItems.Count > 0) && Clipboard.ContainsData("Stage");
        }

        /// <summary>
        /// Removes the CurStageChanged subscription so the main view no longer calls back into this
        /// closed window. If this window had focus, focus goes back to the main window.
        /// </summary>
        private void StagesManagerWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            m_toolWindow.Dispose();

            if (m_view is not null)
            {
                m_view.CurStageChanged -= view_CurStageChanged;

                if (IsActive)
                {
                    m_view.MainWindow.Focus();
                }
            }
        }

        /// <summary>
        /// The selection update is queued on this window's dispatcher. When it runs it reads
        /// m_view.CurStage rather than the event argument e.
        /// </summary>
        private void view_CurStageChanged(object sender, StageViewModel e)
        {

            Dispatcher.BeginInvoke(new Action(() =>
            {
                stages.SelectedItem = m_view.CurStage;
                stages.ScrollIntoView(stages.SelectedItem);
            }));
        }

        /// <summary>
        /// Lets other code open the new-stage dialog as if the New button had been clicked;
        /// NewBtn_Click never reads its event arguments, so null is passed.
        /// </summary>
        public void newStage()
        {
            NewBtn_Click(this, null);
        }

        private void NewBtn_Click(object sender, RoutedEventArgs e)
        {
            NewStageWindow window = new(m_viewModel);
            window.Owner = this;
            window.Title = Localizer.T("IGN_IGN_DUPLICATE_STAGE", "New Stage");
            window.BorderThickness = new Thickness(1);

            // With a current stage, the dialog copies its size and offers its name made unique
            // against all existing stage names. Otherwise it proposes a default name and 1280 by
            // 720.
            if (m_view.CurStage is not null)
            {
                StageViewModel curStage = m_view.CurStage;

                window.StageName = curStage.Name.findUniqueItemName(m_viewModel.Stages.Select(i => i.Name), out _);
                window.StageWidth = curStage.Width;
                window.StageHeight = curStage.Height;
            }
            else
            {
                window.StageName = Localizer.T("IGN_IGN_STAGE", "Stage");
                window.StageWidth = 1280;
                window.StageHeight = 720;
            }

            // Show window
            bool? result = window.ShowDialog();

            // Only an explicit false cancels; a null dialog result still goes on to create the
            // stage.
            if (result == false)
            {
                return;
            }

            // Add the new stage to the stages collection
            try
            {
                // Creation and addStage are inside the try, so a failure is reported through
                // onError instead of escaping the click handler.
                ELM.Model.Stage stage = new(window.StageWidth, window.StageHeight);
                stage.Name = window.StageName;

                m_viewModel.addStage(stage);
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle("STERR_IGN_ERROR_WHEN_CREATING_STAGE", "creating a stage"), ex);
            }
        }

        private void StagesManagerWindow_Closed(object sender, EventArgs e)
        {
            m_lastWindowPosition.save(this);
        }

        private void Stages_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click that did not land inside a ListViewItem, for example on empty list
            // space, is ignored, so the previously selected row is not made current by accident.
            if (!(e.OriginalSource as DependencyObject).AnyParent(c => c is ListViewItem))
                return;
            StageViewModel stage = stages.SelectedItem as StageViewModel;

            // Select the stage when user double click on it
            if ((stage is not null) && (m_view.CurStage != stage))
            {
                m_view.CurStage = stage;
            }
        }

        /// <summary>
        /// The dialog is prefilled with the size of the first selected stage, and the chosen size
        /// and scale mode are then applied to every selected stage.
        /// </summary>
        private void ResizeBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.stages.SelectedItems.Count == 0)
                    return;

                StageViewModel curStage = this.stages.SelectedItems[0] as StageViewModel;

                ResizeGridWindow window = new();
                window.BorderThickness = new Thickness(1);
                window.Owner = this;

                window.Title = Localizer.T("STERR_IGN_ERROR_WHEN_RESIZING_STAGE", "Resize stage");
                window.GridWidth = curStage.Width;
                window.GridHeight = curStage.Height;

                if (!window.ShowDialog().Value)
                    return;
                // The local named stages hides the list control, which is why the control is
                // reached as this.stages here. The selection is copied into a list before any work
                // starts.
                List<StageViewModel> stages = this.stages.SelectedItems.Cast<StageViewModel>().ToList();
                int stageWidth = window.GridWidth;
                int stageHeight = window.GridHeight;
                LocalizedEnum<ELM.Model.Stage.EScaleMode> scaleMode = window.ScaleMode;

                // The current stage is remembered by position, so after resizing whichever stage
                // sits at the same index in Stages is made current again.
                int selectedStageIndex = m_viewModel.Stages.IndexOf(m_view.CurStage);
                List<(StageViewModel,ELM.Model.Stage)> resizedStages = new();
                // Percent is set before each stage, so it reports the stages already done: with 4
                // stages it shows 0, 25, 50 and 75. Cancelling stops before the next stage, and
                // the stages already resized stay in resizedStages.
                void progressExec(WorkProgress progress)
                {

                    int i = 0;

                    foreach (StageViewModel stage in stages)
                    {
                        if (progress.IsCancelled)
                            return;
                        progress.SubTitle = stage.Name + "...";
                        progress.Percent = (int)((double)i / stages.Count * 100);

                        ELM.Model.Stage resizedStage = m_viewModel.resizeStage(stage, stageWidth, stageHeight, (ELM.Model.Stage.EScaleMode)scaleMode);
                        resizedStages.Add((stage, resizedStage));

                        i++;
                    }
                }
                (stages.Count > 1).executeNowOrInThread(progressExec);

                // For each pair, the view state of the old view model is saved into a fresh XML
                // node and loaded into the view model in Stages whose model ID matches the resized
                // model. A pair with no match is skipped.
                foreach (var resizedStage in resizedStages)
                {
                    XmlNode xml = new System.Xml.XmlDocument().createChild("resizedStage");

                    resizedStage.Item1.saveView(xml, true);
                    StageViewModel resizedViewModel = m_viewModel.Stages.FirstOrDefault(vm => vm.Model.ID == resizedStage.Item2.ID);
                    resizedViewModel?.loadView(xml);
                }

                // Guards both -1 (no current stage before resizing) and a Stages list that is now
                // shorter than the remembered index.
                if (selectedStageIndex != -1  && m_viewModel.Stages.Count > selectedStageIndex)
                {
                    var stageToSelect = m_viewModel.Stages[selectedStageIndex];
                    if (stageToSelect is not null)
                        m_view.CurStage = stageToSelect;
                }
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle("STERR_IGN_ERROR_WHEN_RESIZING_STAGE", "resizing stage(s)"), ex);
            }
        }

        /// <summary>
        /// Nothing happens unless the clipboard holds stage data and at least one row is selected.
        /// After that the user must confirm, because the paste cannot be undone.
        /// </summary>
        async private void PasteBtn_Click(object sender, RoutedEventArgs e)
        {
            // Get the stage XML from the clipboard
            string xml = m_viewModel.getStageCopiedData();

            // No stage in the clipboard
            if (xml is null)
                return;

            if (stages.SelectedItems.Count == 0)
                return;

            if (!await showConfirmMessage(Localizer.T("IGN_IGN_PASTE_STAGE(S)", "Paste stage(s)"), Localizer.T("IGN_IGN_THIS_WILL_REPLACE_SELECTED_STAGE(S)_WITHOUT_BEING_REVERTIBLE.", "This will replace the selected stage(s) with the copied stage, without being revertible. Are you sure?"), Localizer.T("IGN_IGN_PASTE", "Paste")))
                return;

            try
            {
                // Snapshot of the selection taken after the confirmation, so the paste works on
                // the rows selected at that moment.
                List<StageViewModel> stagesToUpdate = stages.SelectedItems.Cast<StageViewModel>().ToList();

                // pasteStage gets the WorkProgress object. The completion message is shown only
                // when executeNowOrInThread returns true.
                void progressExec(WorkProgress progress)
                {
                    m_viewModel.pasteStage(xml, stagesToUpdate, progress);
                }

                // If we have selected more than one stage, execute paste in a thread
                if ((stagesToUpdate.Count > 1).executeNowOrInThread(progressExec))
                    m_view.EventHandler.onInfo(Localizer.doneTitle("STERR_IGN_ERROR_WHEN_PASTING_STAGE(S)", "pasting stage(s)"), "");
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle("STERR_IGN_ERROR_WHEN_PASTING_STAGE(S)", "pasting stage(s)"), ex);
            }
        }

        /// <summary>
        /// Shows a Metro dialog with an affirmative button labelled okText and a localized Cancel
        /// button, with focus on the affirmative button. Returns true only when that button was
        /// chosen.
        /// </summary>
        async public Task<bool> showConfirmMessage(string title, string question, string okText)
        {
            MetroDialogSettings options = new()
            {
                AffirmativeButtonText = okText,
                NegativeButtonText = Localizer.T("IGN_IGN_CANCEL", "Cancel"),
                DefaultButtonFocus = MessageDialogResult.Affirmative
            };

            return MessageDialogResult.Affirmative == await DialogManager.ShowMessageAsync(this, title, question, MessageDialogStyle.AffirmativeAndNegative, options);
        }

        /// <summary>
        /// Asks for confirmation first because deletion cannot be undone, then passes a list copy
        /// of the selected rows to deleteStages.
        /// </summary>
        async private void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            if (stages.SelectedItems.Count == 0)
                return;

            if (!await showConfirmMessage(Localizer.T("IGN_IGN_DELETE_STAGE(S)", "Delete stage(s)"), Localizer.T("IGN_IGN_THIS_WILL_DELETE_SELECTED_STAGE_(S)_WITHOUT_BEING_REVERTIBLE.", "This will delete the selected stage(s) without being revertible. Are you sure?"), Localizer.T("IGN_IGN_DELETE", "Delete")))
                return;

            try
            {
                List<StageViewModel> stages = this.stages.SelectedItems.Cast<StageViewModel>().ToList();
                m_viewModel.deleteStages(stages);
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle("STERR_IGN_ERROR_WHEN_DELETING_STAGE", "deleting stage(s)"), ex);
            }
        }

        /// <summary>
        /// The drag manager reports indices in the visible (filtered) list, and they are turned
        /// back into stages. Moving up, the anchor is the row before the drop index, or null at
        /// index 0. Moving down, the anchor is the row now at the drop index. Example: with
        /// A,B,C,D, dragging D from 3 to 1 anchors on A, and dragging A from 0 to 2 anchors on C.
        /// Equal indices take the else branch and pass the dragged stage as its own anchor.
        /// </summary>
        private void m_dragMgr_ProcessDrop(object sender, ProcessDropEventArgs<StageViewModel> e)
        {
            StageViewModel after;

            // Need to handle case when we drop it again the stage
            if (e.NewIndex < e.OldIndex)
            {
                after = (e.NewIndex > 0) ? getVisibleStageAtIndex(e.NewIndex - 1) : null;
            }
            else
            {
                after = getVisibleStageAtIndex(e.NewIndex);
            }

            m_viewModel.moveStageAfter(getVisibleStageAtIndex(e.OldIndex), after);
        }

        /// <summary>
        /// Out-of-range indices give null instead of throwing. The index counts visible rows in
        /// stages.Items, not positions in the view model's Stages.
        /// </summary>
        StageViewModel getVisibleStageAtIndex(int index)
        {
            if (index < 0)
                return null;

            if (index >= stages.Items.Count)
                return null;

            return stages.Items[index] as StageViewModel;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Not subscribed in the constructor. Like the other row handlers, it takes the row's stage
        /// from the sender's Tag.
        /// </summary>
        private void monitor_Click(object sender, RoutedEventArgs e)
        {
            var stage = ((sender as FrameworkElement).Tag as StageViewModel);

            stage.openMonitor();
        }

        private void DVI_Click(object sender, RoutedEventArgs e)
        {
            StageViewModel stage = (sender as FrameworkElement).Tag as StageViewModel;
            m_view.OpenBigLivePreview(stage);
        }
        /// <summary>
        /// Reports success or failure through the main view's event handler instead of letting an
        /// exception escape.
        /// </summary>
        private void copy(StageViewModel stage)
        {
            try
            {
                m_viewModel.copyStageToClipboard(stage);
                m_view.EventHandler.onInfo(Localizer.T("STR_IGN_THE_STAGE_HAS_BEEN_COPIED_TO_THE_CLIPBOARD", "The stage has been copied to the clipboard"), "");
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle("STR_IGN_ERROR_WHEN_COPYING_THE_STAGE", "copy stage"), ex);
            }
        }

        /// <summary>
        /// Builds a new context menu on each click. Every item's handler captures this row's stage,
        /// and the menu opens at the clicked button.
        /// </summary>
        private void moreOptions_click(object sender, RoutedEventArgs e)
        {
            StageViewModel stage = ((sender as Button).Tag as StageViewModel);

            ContextMenu contextMenu = new ContextMenu();

            MenuItem duplicateBtn = new();
            duplicateBtn.Header = Localizer.T("STR_IGN_DUPLICATE_THE_STAGE", "Duplicate stage");
            duplicateBtn.ToolTip = Localizer.T("HINT_IGN_CREATE_A_COPY_OF_THIS_STAGE_THAT_CAN_BE_USED_FOR_ANOTHER_SCREEN_FOR_EXAMPLE.", "Create a copy of this stage, that can be used for another screen for example.");
            duplicateBtn.Click += (_, _) => duplicate(stage);
            contextMenu.Items.Add(duplicateBtn);

            MenuItem copyBtn = new();
            copyBtn.Header = Localizer.T("STR_IGN_COPY_THE_STAGE", "Copy stage");
            copyBtn.ToolTip = Localizer.T("HINT_IGN_COPY_THE_STAGE_INTO_THE_CLIPBOARD", "Copy the stage into the clipboard");
            copyBtn.Click += (_, _) => copy(stage);
            contextMenu.Items.Add(copyBtn);

            MenuItem ledMapBtn = new();
            ledMapBtn.Header = Localizer.T("STR_IGN_EXPORT_LED_MAPPING", "Export LED mapping");
            ledMapBtn.ToolTip = Localizer.T("STR_IGN_EXPORT_STAGE_STRIPS_TO_CSV_FILE", "Export stage strips to CSV file");
            ledMapBtn.Click += (_, _) => exportLEDImageBtn(stage);
            contextMenu.Items.Add(ledMapBtn);

            MenuItem stripsCsvBtn = new();
            stripsCsvBtn.Header = Localizer.T("STR_IGN_EXPORT_STRIPS_CSV", "Export LED CSV");
            stripsCsvBtn.ToolTip = Localizer.T("STR_IGN_SAVE_CSV_AS_SPECIFIED_IN_PROPERTIES.", "Save a CSV like specified in Properties.");
            stripsCsvBtn.Click += (_, _) => exportLEDCsv(stage);
            contextMenu.Items.Add(stripsCsvBtn);

            contextMenu.PlacementTarget = sender as Button;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// The dialog starts from the source stage's merge mode, size and a unique name, and also
        /// shows the duplicate options.
        /// </summary>
        private void duplicate(StageViewModel stage)
        {
            try
            {
                NewStageWindow window = new(m_viewModel);
                window.BorderThickness = new Thickness(1);
                window.Owner = this;
                window.Title = Localizer.T("STR_IGN_DUPLICATE_STAGE", "Duplicate stage") + ": " + stage.Name;
                window.ShowDuplicateOptions = true;
                window.MergeMode = stage.MergeMode;
                window.StageWidth = stage.Width;
                window.StageHeight = stage.Height;
                window.StageName = stage.Name.findUniqueItemName(m_viewModel.Stages.Select(i => i.Name), out _);

                if (!window.ShowDialog().Value)
                    return;

                int nbDuplicates = window.NbDuplicates;
                int width = window.StageWidth;
                int height = window.StageHeight;
                int? universeOffset = window.DuplicateUniverseOffset;
                LocalizedEnum<EMergeMode> mergeMode = window.MergeMode;
                LocalizedEnum<ELM.Model.Stage.EScaleMode> scaleMode = window.ScaleMode;
                string baseName = window.StageName;

                // The source's view state is saved once, before any copy is made, and loaded into
                // each new stage's view model after the loop.
                XmlNode xml = new System.Xml.XmlDocument().createChild("duplicatedStage");
                stage.saveView(xml, false);

                List<ELM.Model.Stage> newStages = new();
                void progressExec(WorkProgress progress)
                {
                    progress.SubTitle = stage.Name + "...";

                    // Each pass resizes the source model into a new Stage. The name is checked
                    // against the current Stages, which already include the copies added in
                    // earlier passes. Cancelling breaks out early, and the copies already added
                    // are kept.
                    for (int i = 0; i < nbDuplicates; i++)
                    {
                        if (progress.IsCancelled)
                            break;
                        progress.Percent = (int)((double)i / nbDuplicates * 100);

                        ELM.Model.Stage duplicatedStage = ELM.Model.Stage.resize(stage.Model, width, height, (ELM.Model.Stage.EScaleMode)scaleMode);
                        duplicatedStage.Name = baseName.findUniqueItemNameIfDuplicated(m_viewModel.Stages.Select(vm => vm.Name), out _);
                        duplicatedStage.MergeMode = (EMergeMode)mergeMode;
                        // Copies are created with NDI output switched off.
                        duplicatedStage.SendOutputViaNDI = false;

                        // Copy number i+1 has its fixtures shifted by offset times (i+1): with an
                        // offset of 2 and three copies, the start universes rise by 2, 4 and 6.
                        if (universeOffset.HasValue)
                        {
                            foreach (StripFixture fixture in duplicatedStage.Fixtures)
                            {
                                fixture.DMXStartUniverse += universeOffset.Value * (i + 1);
                            }
                        }

                        m_viewModel.addStage(duplicatedStage);
                        newStages.Add(duplicatedStage);
                    }
                }
                (nbDuplicates > 1).executeNowOrInThread(progressExec);

                foreach (ELM.Model.Stage duplicatedStage in newStages)
                {
                    m_viewModel.Stages.FirstOrDefault(vm => vm.Model.ID == duplicatedStage.ID)?.loadView(xml);
                }
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle("STR_IGN_ERROR_WHEN_DUPLICATING_THE_STAGE", "duplicating the stage"), ex);
            }
        }

        private void exportLEDImageBtn(StageViewModel stage)
        {
            stage.exportLEDImage();
        }

        private void exportLEDCsv(StageViewModel stage)
        {
            // Evaluation licences cannot export the CSV; the user gets an important-info message
            // and no file is asked for.
            if (m_view.LicenceManager.Licence.Type == ELM.Model.Licence.Licence.LicenceType.Evaluation)
            {
                m_view.EventHandler.onImportantInfo(Localizer.T("STR_IGN_EXPORT_STRIPS_CSV", "Export LED CSV"), Localizer.T("STR_IGN_YOUR_VERSION_OF_ELM_PREVENTS_YOU_FROM_EXPORTING_THE_LED_STRIPS_CSV_FILE.", "Your version of ELM prevents you from exporting the LED strips CSV file. Please buy a licence."));
                return;
            }

            // A stage with no LEDs ends the export before the file dialog opens.
            if (stage.Model.NbLeds == 0)
            {
                m_view.EventHandler.onInfo(Localizer.T("STR_IGN_NO_FIXTURE_IN_STAGE", "No fixture in stage"), "");
                return;
            }

            try
            {
                // Suggested name prefix: the project file name without its extension plus an
                // underscore, for example "show_" for a project file "show.elm". The prefix is
                // empty when there is no project path.
                string path = m_view.Console.SystemInfo.ProjectPath != "" ? Path.GetFileNameWithoutExtension(m_view.Console.SystemInfo.ProjectPath) + "_" : "";
                string? file = ViewConstants.browseForFileSave(Localizer.T("STR_IGN_EXPORT_LED_STRIPS_MAPPING", "Export LED strips mapping"), "", "LED Mapping (*.csv)|*.csv", path);
                // A null result from the file dialog ends the export without an error.
                if (file is null)
                    return;
                ExportStripsCsvCommand csvCmd = new(m_view, file, new[] { stage });
                csvCmd.execute();
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle("STR_IGN_ERROR_WHEN_EXPORTING_THE_LED_STRIPS.", "exporting LED strips."), ex);
            }
        }

        private void SaveExecuted(object sender, RoutedEventArgs e)
        {
            m_view.save();
        }
        /// <summary>
        /// Lists every merge mode in a context menu. Choosing one sets it on this row's stage and
        /// then copies it to the other selected rows. mode is declared inside the loop, so each
        /// handler captures its own value.
        /// </summary>
        private void MergeMode_Click(object sender, RoutedEventArgs e)
        {
            var stage = ((sender as Button).Tag as StageViewModel);

            ContextMenu contextMenu = new ContextMenu();
            var modes = StageViewModel.MergeModes;
            for (int i = 0; i < modes.Length;++i)
            {
                LocalizedEnum<EMergeMode> mode = modes[i];
                MenuItem duplicateBtn = new();
                duplicateBtn.Header = mode.ToString();
                duplicateBtn.Tag = mode;
                duplicateBtn.Click += (_, _) =>
                {
                    stage.MergeMode = mode;
                    updateAllSelected(sender, (source, target) => target.MergeMode = mode);
                };
                contextMenu.Items.Add(duplicateBtn);
            }
            contextMenu.PlacementTarget = sender as Button;
            contextMenu.IsOpen = true;
        }
        /// <summary>
        /// Copies this row's new testing-mode state to every other selected row.
        /// </summary>
        private void testingBox_Click(object sender, RoutedEventArgs e)
        {
            updateAllSelected(sender, (stage, target) => target.IsInTestingMode = stage.IsInTestingMode);
        }
        /// <summary>
        /// Copies this row's NDI output setting to every other selected row.
        /// </summary>
        private void ndiBox_Click(object sender, RoutedEventArgs e)
        {
            updateAllSelected(sender, (stage, target) => target.SendOutputViaNDI = stage.SendOutputViaNDI);
        }
        /// <summary>
        /// Copies this row's merge mode to every other selected row.
        /// </summary>
        private void mergeModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            updateAllSelected(sender, (stage, target) => target.MergeMode = stage.MergeMode);
        }

        /// <summary>
        /// Applies update only when the row that raised the event is part of the selection.
        /// Otherwise only that row keeps its change. The row itself is skipped, because update
        /// reads from it.
        /// </summary>
        void updateAllSelected(object sender, Action<StageViewModel, StageViewModel> update)
        {
            if (m_isUpdatingValues)
                return;

            StageViewModel stage = (sender as FrameworkElement).Tag as StageViewModel;

            if (!stages.SelectedItems.Contains(stage))
                return;

            m_isUpdatingValues = true;

            var stagesSelected = stages.SelectedItems.Cast<StageViewModel>();
            foreach (var stageSelected in stagesSelected)
            {
                if (stage != stageSelected)
                {
                    update(stage, stageSelected);
                }
            }

            m_isUpdatingValues = false;
        }

        private void InvertSelectionExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The complement is computed over the visible rows only. It is copied into a list
            // before Clear because Except is lazy and would otherwise read SelectedItems after it
            // has been emptied.
            var newSelectedItems = new List<StageViewModel>(stages.Items.Cast<StageViewModel>().Except(stages.SelectedItems.Cast<StageViewModel>()));
            stages.SelectedItems.Clear();
            foreach (var item in newSelectedItems)
            {
                stages.SelectedItems.Add(item);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Inverting needs at least one visible row.
        /// </summary>
        private void InvertSelectionCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = stages.Items.Count > 0;
            e.Handled = true;
        }

        private void DeselectAllExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // An index of -1 clears the whole selection.
            stages.SelectedIndex = -1;
            e.Handled = true;
        }

        /// <summary>
        /// Deselecting is enabled only when something is selected.
        /// </summary>
        private void DeselectAllCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = stages.SelectedItems.Count > 0;
            e.Handled = true;
        }

        private void SelectAllExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            stages.SelectAll();
            e.Handled = true;
        }

        /// <summary>
        /// Select-all is enabled only when the list shows at least one row.
        /// </summary>
        private void SelectAllCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = stages.Items.Count > 0;
            e.Handled = true;
        }
    }
}
