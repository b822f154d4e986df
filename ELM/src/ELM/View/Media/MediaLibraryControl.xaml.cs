/*
 * Runs the media library panel: a list of slot items bound to a MediaManager's slots, with toolbar
 * and per-slot actions that fill, replace, duplicate, clear, rename, update and transcode media.
 * The constructor wires the buttons, the visibility handler, the refresh timer and drag sorting,
 * but init must supply the manager and main view before the control is shown, because most
 * handlers and the first-show list population read them. Remove, insert, consolidate and transcode
 * run on a worker thread or task while a modal WorkProgressForm blocks the handler. A shared
 * WorkProgress object carries percent, cancellation and warnings back, and the warnings are then
 * shown in a WarningsWindow. Source pickers turn the user's choice into a source path or source
 * object and set it on the slot.
 */
#pragma warning disable URI0001, URI0002 // Disallow Insecure HTTP Protocol & HTTPS Required

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using System.Data;
using System.IO;
using ELM.Model;
using ELM.Model.Media;
using ELM.Model.Media.Anim;
using WPF.JoshSmith.ServiceProviders.UI;
using System.Collections.Generic;
using ELM.Model.Media.GLSL;
using ELM.Model.Media.Library;
using System.Threading;
using System.Threading.Tasks;
using Drawing = System.Drawing;

namespace ELM.View.Media
{
    /// <summary>
    /// Interaction logic for MediaLibraryControl.xaml
    /// </summary>
    public partial class MediaLibraryControl : UserControl
    {
        #region Fields
        /// <summary>
        /// Makes the slot ListView's items sortable by dragging; the drop is forwarded to the
        /// manager as a slot swap in m_dragMgr_ProcessDrop.
        /// </summary>
        private WPF.JoshSmith.ServiceProviders.UI.ListViewDragDropManager<SlotContainerControl> m_dragMgr;

        MediaManager m_manager = null;        // Manages playout (file opening or dll loading, etc.)
        /// <summary>
        /// Main view used for error and info reporting and confirmation dialogs; null until init
        /// runs, like m_manager.
        /// </summary>
        IMainView    m_view = null;
        /// <summary>
        /// A Windows Forms timer raises Tick on the thread that created it, so the refresh handler
        /// can touch slot controls directly; it runs only while the control is visible.
        /// </summary>
        System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();
        #endregion

        #region Fields getters/setters
        /// <summary>
        /// Set by init, so it refers to the most recently initialized instance rather than the last
        /// constructed one.
        /// </summary>
        public static MediaLibraryControl Current { get; private set; }
        #endregion

        /// <summary>
        /// In XAML designer, create instance which with a null manager
        /// </summary>
        public MediaLibraryControl()
        {
            // The named buttons and slotList come from the XAML, so InitializeComponent has to run
            // before any of them are wired.
            InitializeComponent();

            batchAddBtn.Click += batchAddBtn_Click;
            clearAllBtn.Click += clearAllBtn_Click;
            insertAtBtn.Click += InsertAtBtn_Click;
            removeAtBtn.Click += RemoveAtBtn_Click;
            // The audio button is a toggle and reports Toggled rather than Click; its handler
            // reads IsOn to decide the muted state.
            playAudioBtn.Toggled += PlayAudioBtn_Click;
            consolidateAllBtn.Click += ConsolidateAllBtn_Click;
            transcodeBatchBtn.Click += TranscodeBatchBtn_Click;

            this.IsVisibleChanged += MediaLibraryControl_IsVisibleChanged;
            // Interval is in milliseconds, so slot values are refreshed once per second while the
            // panel is visible.
            m_refreshTimer.Interval = 1000;
            this.m_refreshTimer.Tick += new System.EventHandler(this.m_refreshTimer_Tick);

            // The drag manager attaches to slotList here, but a drop only takes effect through
            // ProcessDrop, which needs m_manager and therefore a prior init.
            this.m_dragMgr = new ListViewDragDropManager<SlotContainerControl>(this.slotList);
            this.m_dragMgr.ShowDragAdorner = true;
            this.m_dragMgr.DragAdornerOpacity = 0.7;
            this.m_dragMgr.ProcessDrop += m_dragMgr_ProcessDrop;
        }

        #region Method to handle a slot drag sort
        /// <summary>
        /// Passes the dragged item's old and new list positions to the manager's swap; any
        /// exception from the manager is shown as an error dialog instead of escaping the drag
        /// handling.
        /// </summary>
        private void m_dragMgr_ProcessDrop(object sender, ProcessDropEventArgs<SlotContainerControl> e)
        {
            try
            {
                m_manager.swapSlots(e.OldIndex, e.NewIndex);
            }
            catch(Exception ex)
            {
                m_view.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.UserDialog.title),
                    ex);
            }
        }
        #endregion

        #region Handler for "Play Audio" button click
        private void PlayAudioBtn_Click(object sender, RoutedEventArgs e)
        {
            // The button is on when audio should play, so muted is its inverse; e.g. switching it
            // off sets AudioMuted to true.
            m_manager.AudioMuted = !playAudioBtn.IsOn;
            // Any change of mute state counts as an unsaved project modification.
            MainView.HasBeenModified = true;
        }
        #endregion

        #region Handler for "Remove" button click
        /// <summary>
        /// Asks for a slot number, then removes that slot's source on a worker thread while the
        /// progress form is shown modally.
        /// </summary>
        private void RemoveAtBtn_Click(object sender, RoutedEventArgs e)
        {
            var offsetWindow = new OffsetMediaWindow();
            offsetWindow.Title = Localizer.T(Localizer.D.MediaLibraryControl.MediaOffsetDialog.remove);
            // Cancelling the offset dialog leaves the library untouched.
            if(offsetWindow.ShowDialog().Value == false) return;

            WorkProgress progress = new WorkProgress();
            var dlg = new WorkProgressForm(progress);

            progress.Title = Localizer.T(Localizer.D.MediaLibraryControl.WorkProgressDialog.title);
            Thread thread = new Thread(() =>
            {
                // The dialog's slot number is passed one lower to the manager; e.g. entering 1
                // removes at position 0.
                m_manager.removeSourceAt(offsetWindow.MediaSlotId-1, progress);
            });

            thread.Start();

            // ShowDialog blocks this handler until the progress form closes, so the warnings below
            // are read only after that.
            dlg.ShowDialog();

            // Warnings are shown only for a run that was not cancelled; a cancelled run ends
            // silently.
            if(progress.Warnings.Count > 0 && !progress.IsCancelled)
            {
                var warnings = new WarningsWindow(Localizer.T(Localizer.D.MediaLibraryControl.MediaWarningsDialog.title), progress.Warnings);
                warnings.ShowDialog();
            }
        }
        #endregion

        #region Handler for "Insert(At)" button click
        /// <summary>
        /// Inserts an empty source at a chosen slot, first asking for confirmation when the list is
        /// already full.
        /// </summary>
        private async void InsertAtBtn_Click(object sender, RoutedEventArgs e)
        {
            var offsetWindow = new OffsetMediaWindow();
            offsetWindow.Title = Localizer.T(Localizer.D.MediaLibraryControl.MediaOffsetDialog.title);
            if(offsetWindow.ShowDialog().Value == false) return;

            // A source in the last slot means the list has no free tail slot, and the user has to
            // confirm before the insert goes ahead.
            if(m_manager.getSlot(m_manager.NbSlots-1).Source != null)
            {
                var result = await MainView.showConfirmMessage(
                    Localizer.T(Localizer.D.MediaLibraryControl.SlotListFullPopup.insertQuestion),
                    Localizer.T(Localizer.D.MediaLibraryControl.SlotListFullPopup.title),
                    Localizer.T(Localizer.D.MediaLibraryControl.SlotListFullPopup.insertButton),
                    Localizer.T(Localizer.D.MediaLibraryControl.SlotListFullPopup.cancelButton));
                if(!result) return;
            }

            WorkProgress progress = new WorkProgress();
            var dlg = new WorkProgressForm(progress);

            progress.Title = Localizer.T(Localizer.D.MediaLibraryControl.WorkProgressDialog.title);
            Thread thread = new Thread(() =>
            {
                // Same one-lower conversion as in remove: the user's slot number N becomes
                // position N-1.
                m_manager.insertEmptySourceAt(offsetWindow.MediaSlotId-1, progress);
            });

            thread.Start();

            dlg.ShowDialog();

            if(progress.Warnings.Count > 0 && !progress.IsCancelled)
            {
                var warnings = new WarningsWindow(Localizer.T(Localizer.D.MediaLibraryControl.MediaWarningsDialog.title), progress.Warnings);
                warnings.ShowDialog();
            }
        }
        #endregion

        #region Handler for "Clear All" button click.
        /// <summary>
        /// Empties every slot after a yes/no confirmation; a failure while clearing is reported as
        /// an error rather than thrown.
        /// </summary>
        private async void clearAllBtn_Click(object sender, RoutedEventArgs e)
        {
            var result = await MainView.showConfirmMessage(
                    Localizer.T(Localizer.D.MediaLibraryControl.ClearAllPopup.question),
                    Localizer.T(Localizer.D.MediaLibraryControl.ClearAllPopup.title),
                    Localizer.T(Localizer.D.MediaLibraryControl.ClearAllPopup.yesButton),
                    Localizer.T(Localizer.D.MediaLibraryControl.ClearAllPopup.noButton)
                );
            if(!result) return;

            try
            {
                m_manager.clearSlots();
            }
            catch(Exception ex)
            {
                m_view.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.ClearAllPopup.error),
                    ex);
            }
        }
        #endregion

        #region Handler for "Multiple Files" button click.
        void batchAddBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the multi-file picker starting at the first slot, so files fill slots from
            // position 0 onward.
            m_manager.selectMultipleMediaFiles(0, m_view);
        }
        #endregion

        #region Handler for "Consoliate All" button click
        /// <summary>
        /// Worker body for consolidation: it runs on its own thread and reports its own errors,
        /// because the click handler's catch cannot see exceptions thrown there.
        /// </summary>
        void consolidateThread(string path, WorkProgress progress)
        {
            try
            {
                progress.Title = Localizer.T(Localizer.D.MediaLibraryControl.ConsolidateInProgressDialog.title);
                int resolved;
                // The resolved count comes back through the out parameter but nothing here uses
                // it.
                m_manager.consolidate(path, progress, out resolved);
            }
            catch(Exception ex)
            {
                m_view.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.ConsolidateConfirmDialog.errorTitle),
                    ex);
            }
            finally
            {
                // In finally, so the progress object is ended even when consolidate throws.
                progress.end();
            }
        }

        /// <summary>
        /// Confirms, asks for a target folder (starting at the manager's base directory), then
        /// consolidates on a worker thread behind a modal progress form.
        /// </summary>
        private async void ConsolidateAllBtn_Click(object sender, RoutedEventArgs e)
        {
            var result = await MainView.showConfirmMessage(
                Localizer.T(Localizer.D.MediaLibraryControl.ConsolidateConfirmDialog.question),
                Localizer.T(Localizer.D.MediaLibraryControl.ConsolidateConfirmDialog.title),
                Localizer.T(Localizer.D.MediaLibraryControl.ConsolidateConfirmDialog.yesButton),
                Localizer.T(Localizer.D.MediaLibraryControl.ConsolidateConfirmDialog.noButton)
                );
            if(!result) return;

            try
            {
                System.Windows.Forms.FolderBrowserDialog openFileDlg = new System.Windows.Forms.FolderBrowserDialog();
                openFileDlg.SelectedPath = m_manager.BaseDir;

                if(openFileDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    WorkProgress progress = new WorkProgress();
                    var dlg = new WorkProgressForm(progress);

                    Thread thread = new Thread(() =>
                    {
                        // The chosen path is read from the dialog inside the lambda, after the
                        // folder dialog has already closed with OK.
                        consolidateThread(openFileDlg.SelectedPath, progress);
                    });

                    thread.Start();

                    dlg.ShowDialog();

                    if(progress.Warnings.Count > 0 && !progress.IsCancelled)
                    {
                        var warnings = new WarningsWindow(Localizer.T(Localizer.D.MediaLibraryControl.ConsolidateFinishedWarningDialog.title), progress.Warnings);
                        warnings.ShowDialog();
                    }
                }
            }
            catch(Exception ex)
            {
                m_view.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.ConsolidateConfirmDialog.errorTitle),
                    ex);
            }
        }
        #endregion

        #region Focus management
        /// <summary>
        /// Queues the focus change on the dispatcher instead of setting it at once, so it happens
        /// after the current event (such as a visibility change) has finished.
        /// </summary>
        public void setFocus()
        {
            // Focus to media list boxen.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Keyboard.Focus(slotList);
            }));
        }
        #endregion

        /// <summary>
        /// This method is called with an actual manager.
        /// </summary>
        /// <param name="manager"></param>
        public void init(IMainView view, MediaManager manager)
        {
            // Wires the manager before any other use; the mute handler keeps the play button in
            // step with mute changes made outside this control.
            m_manager = manager;
            m_manager.AudioMutedChanged += manager_AudioMutedChanged;

            m_view = view;
            MediaLibraryControl.Current = this;

            // Every slot gets a monitor factory, so a slot asking for a monitor receives a
            // MediaVideoMonitor owned by the main window.
            foreach(var slot in manager.Slots)
            {
                slot.MonitorRequested += Slot_MonitorRequested;
            }
        }

        /// <summary>
        /// Factory for the slot's MonitorRequested event: builds the monitor for that slot and
        /// parents it to the main window.
        /// </summary>
        MediaVideoMonitor Slot_MonitorRequested(MediaSlot slot)
        {
            return new MediaVideoMonitor(slot, MainView)
            {
                Owner = MainView.MainWindow
            };
        }

        /// <summary>
        /// May be raised from any thread; if called off the UI thread, it re-queues itself on the
        /// dispatcher and returns, so the button is only touched on the UI thread.
        /// </summary>
        void manager_AudioMutedChanged(MediaManager manager)
        {
            //Read back muted status, update UI.
            if(!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    manager_AudioMutedChanged(manager);
                }));
                return;
            }

            // Inverse of PlayAudioBtn_Click: muted means the button shows off.
            playAudioBtn.IsOn = !manager.AudioMuted;
        }

        #region Add Media to a single slot (file, camera and Spout)

        /// <summary>
        /// Duplicate media of given slot (regardless of content)
        /// to next empty slot.
        /// </summary>
        /// <param name="slot"></param>
        public void duplicateSlot(MediaSlot slot)
        {
            // Copies the slot's source into a free slot, searching first from the slot's own id
            // and then again from 0 so that earlier gaps can also be used.
            int slotIndex = slot.Id;
            var newSlot = MediaManager.getNextEmptySlot(slotIndex);

            if(newSlot == null)
            {
                newSlot = MediaManager.getNextEmptySlot(0);
            }

            // Both searches found nothing, meaning no slot is empty; the user is informed and
            // nothing is copied.
            if(newSlot == null)
            {
                MainView.EventHandler.onInfo(
                    Localizer.T(Localizer.D.MediaLibraryControl.UserDialog.duplicate),
                    Localizer.T(Localizer.D.MediaLibraryControl.UserDialog.duplicateWarning));
                return;
            }

            newSlot.copySourceFrom(slot);
            // Scrolls the list so the copy is visible; the slot id is used as the item index.
            scrollToSlot(newSlot.Id);
        }

        /// <summary>
        /// Static so callers without a control instance can clear a slot; if the slot is referenced
        /// anywhere, the user must confirm, and the message names who uses it.
        /// </summary>
        public static async Task clearSlot(IMainView view, MediaSlot slot)
        {
            if(MediaLibraryControl.isSlotInUse(view, slot, out var byWho))
            {
                var result = await view.showConfirmMessage(
                    Localizer.T(Localizer.D.MediaLibraryControl.clearSlotResult.inUse),
                    Localizer.T(Localizer.D.MediaLibraryControl.clearSlotResult.title),
                    Localizer.T(Localizer.D.MediaLibraryControl.clearSlotResult.inUseQuestion) + byWho + Localizer.T(Localizer.D.MediaLibraryControl.clearSlotResult.inUseQuestion2),
                    Localizer.T(Localizer.D.MediaLibraryControl.clearSlotResult.yesButton));
                if(!result) return;
            }

            // Setting Source to null is what empties the slot; this runs directly when the slot is
            // unused.
            slot.Source = null;
        }

        /// <summary>
        /// Checks in a fixed order (sequence steps, then stages, then composite layers of other
        /// slots) and returns at the first kind that uses the slot, with byWho describing only that
        /// kind.
        /// </summary>
        public static bool isSlotInUse(IMainView view, MediaSlot slot, out string byWho)
        {
            int slotId = slot.Id;
            byWho = "";

            // Collects every sequence in any group with at least one step that uses this media id;
            // the count decides the pluralized text.
            var allSequences = view.Console.SequenceManager.Groups
                .SelectMany(g => g.StagesSequences.Sequences.Where(s => s.Steps.Any(step => step.usesMediaId(slotId))))
                .ToArray();

            if(allSequences.Any())
            {
                // The localized noun is pluralized and prefixed by the count; e.g. three sequences
                // give a three-count phrase.
                byWho = ViewConstants.pluralizeAndPrepend(Localizer.T(Localizer.D.MediaLibraryControl.clearSlotResult.sequenceStep), allSequences.Length);
                return true;
            }

            // Stages count when their list of all used media ids contains the slot id, which can
            // include uses beyond the two media zones.
            var allStages = view.StagesViewModel.Stages
                .Where(a => a.Model.AllUsedMediaIds().Contains(slotId))
                .ToArray();

            if(allStages.Any())
            {
                var firstStage = allStages.First();
                // Only the first matching stage is named; if it uses the slot outside zone 1 and
                // 2, a usage-only note is appended. E.g. slot 4 in zone 1 of the first of two
                // stages gives the two-stage text, that stage's name and no note.
                bool is1or2 = firstStage.Model.MediaZone1.MediaId == slotId || firstStage.Model.MediaZone2.MediaId == slotId;
                byWho = ViewConstants.pluralizeAndPrepend(Localizer.T(Localizer.D.MediaLibraryControl.clearSlotResult.stage), allStages.Length)
                    + Localizer.T(Localizer.D.MediaLibraryControl.clearSlotResult.inStage)
                    + firstStage.Name
                    + Localizer.T(Localizer.D.MediaLibraryControl.clearSlotResult.inStageSuffix)
                    + (is1or2 ? "" : " " + Localizer.T(Localizer.D.MediaLibraryControl.clearSlotResult.usageOnly));
                return true;
            }

            // Other slots whose composite source has a layer pointing at this slot id; the slot
            // itself is excluded by the id check.
            var layers = view.Console.MediaManager.Slots
                .Where(a => a.Id != slotId
                    && a.Source is CompositeMediaSource b
                    && b.Layers.Any(l => l.SlotId == slotId))
                .ToArray();

            if(layers.Any())
            {
                byWho = ViewConstants.pluralizeAndPrepend(Localizer.T(Localizer.D.MediaLibraryControl.clearSlotResult.compositeLayer), layers.Length);
                return true;
            }

            return false;
        }

        /// <summary>
        /// User clicked on the context menu item to rename the file for the specified media slot.
        /// </summary>
        /// <param name="slotToRename"></param>
        public void renameMediaFile(MediaSlot slotToRename)
        {
            // Empty slots have no file to rename, so the action does nothing.
            if(slotToRename.Source == null) return;

            try
            {
                var oldPath = slotToRename.Source.FilePath;

                string extension = Path.GetExtension(oldPath);
                string filename = Path.GetFileNameWithoutExtension(oldPath);
                string directory = Path.GetDirectoryName(oldPath);

                var renameDlg = new RenameGridWindow();
                // Limits the new base name to 255 characters; the original extension is kept and
                // appended after the dialog.
                renameDlg.setMaxTextLenght(255);
                renameDlg.Text = filename;
                renameDlg.Title = Localizer.T(Localizer.D.MediaLibraryControl.renameMediaDialog.title);
                if(renameDlg.ShowDialog().Value == false) return;

                var newPath = Path.Combine(directory, renameDlg.Text + extension);
                // An existing target stops the rename by throwing a localized exception, which the
                // catch below shows as an error.
                if(File.Exists(newPath))
                {
                    throw new Exception(Localizer.T(Localizer.D.MediaLibraryControl.renameMediaDialog.fileExists));
                }

                // The file is copied rather than moved, so every slot can be repointed to the new
                // path before the old file goes away.
                File.Copy(oldPath, newPath);

                foreach(var curSlot in MainView.Console.MediaManager.Slots)
                {
                    // Every slot with exactly the same path string is repointed, keeping its
                    // configuration and custom thumbnail, with the new name as its display name.
                    if(curSlot.Source?.FilePath == oldPath)
                    {
                        curSlot.setSourceFromPath(newPath, renameDlg.Text, curSlot.Source.ConfigurationData, MediaSlot.ESourceChangeReason.updated, curSlot.CustomThumbnailPath);
                    }
                }

                // Separate task here because we don't want to block on that operation. File locking is flaky on Windows.
                Task.Run(() =>
                {
                    try
                    {
                        // Waits three seconds before deleting the old copy on a background task; a
                        // failed delete is ignored and leaves the old file on disk.
                        Thread.Sleep(3000);
                        File.Delete(oldPath);
                    }
                    catch { }
                });
            }
            catch(Exception ex)
            {
                // Reports any failure from dialog, copy or repointing under the rename error
                // title.
                MainView.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.renameMediaDialog.errorTitle),
                    ex);
                return;
            }
        }

        /// <summary>
        /// User clicked on the context menu item to update the file for the specified media slot.
        /// </summary>
        /// <param name="slotToUpdate"></param>
        public async void updateMediaFile(MediaSlot slotToUpdate)
        {
            // Points a slot, or every slot sharing its file, at a new file picked by the user;
            // empty slots are ignored.
            if(slotToUpdate.Source == null) return;
            try
            {
                // Paths are normalized on both sides of the comparison so that different spellings
                // of the same file still match.
                string oldPath = MediaManager.normalizePath(slotToUpdate.Source.FilePath);
                var newPath = MainView.Console.MediaManager.browseForMediaFile(
                    Localizer.T(Localizer.D.MediaLibraryControl.updateMediaDialog.title));
                if(newPath == null) return;

                // Matches slots of the same source type whose normalized path equals the old one;
                // the slot being updated always matches itself.
                var sameAsMs = MainView.Console.MediaManager.Slots
                .Where(a => a.Source?.Type == slotToUpdate.Source?.Type && MediaManager.normalizePath(a.Source.FilePath) == oldPath)
                .ToArray();

                bool updateAll = false;
                // More than one match means other slots share the file, so the user chooses
                // between updating all and updating only this one.
                if(sameAsMs.Length > 1)
                {
                    var result = await MainView.showConfirmMessageWithCancel(
                    Localizer.T(Localizer.D.MediaLibraryControl.updateMultipleMediaDialog.title),
                    Localizer.T(Localizer.D.MediaLibraryControl.updateMultipleMediaDialog.question).Replace("{x}", sameAsMs.Length.ToString()).Replace("\\n", "\n"),
                    Localizer.T(Localizer.D.MediaLibraryControl.updateMultipleMediaDialog.yesButton),
                    Localizer.T(Localizer.D.MediaLibraryControl.updateMultipleMediaDialog.noButton),
                    Localizer.T(Localizer.D.MediaLibraryControl.updateMultipleMediaDialog.cancelButton));
                    // A null answer is Cancel and aborts; true updates all matches, false only the
                    // clicked slot.
                    if(!result.HasValue) return;
                    updateAll = result.Value;
                }

                foreach(var slot in updateAll ? sameAsMs : new MediaSlot[] { slotToUpdate })
                {
                    // Keeps each slot's configuration and custom thumbnail and passes an empty
                    // name for the new file.
                    slot.setSourceFromPath(newPath, "", slot.Source.ConfigurationData, MediaSlot.ESourceChangeReason.updated, slot.CustomThumbnailPath);
                }
            }
            catch(Exception ex)
            {
                MainView.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.updateMediaDialog.errorTitle),
                    ex);
                return;
            }
        }

        /// <summary>
        /// Decides whether the replace action is offered: most live sources, except screen capture
        /// and colour analyser, plus Spout, NDI, animation and GLSL; empty slots and other types
        /// return false.
        /// </summary>
        public bool canReplaceMedia(MediaSlot slot)
        {
            switch(slot.Source?.Type)
            {
                case MediaSourceType.live:
                    return !(slot.Source.SubType == MediaSourceSubType.screenCapture ||
                        slot.Source.SubType == MediaSourceSubType.colorAnalyser);
                case MediaSourceType.spout:
                case MediaSourceType.ndi:
                case MediaSourceType.animation:
                case MediaSourceType.glsl:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Reopens the picker that matches the slot's current source type; live sources other than
        /// capture and the two stream kinds return without doing anything.
        /// </summary>
        public void replaceMedia(MediaSlot slot)
        {
            switch(slot.Source)
            {
                case LiveMediaSource live:
                    switch(live.SubType)
                    {
                        default: return;
                        case MediaSourceSubType.capture:
                            selectCaptureDevice(slot);
                            return;
                        case MediaSourceSubType.streamMJPEG:
                            selectNetworkCamera(slot, LiveMediaSource.IPCameraStreamType.mjpeg);
                            return;
                        case MediaSourceSubType.streamJPEG:
                            selectNetworkCamera(slot, LiveMediaSource.IPCameraStreamType.jpeg);
                            return;
                    }

                case SpoutMediaSource spout:
                    selectSpout(slot);
                    return;

                case NDIMediaSource ndi:
                    selectNDI(slot);
                    return;

                // Shader and basic animation sources share one picker, which can produce either
                // kind of source.
                case GLSLMediaSource _:
                case AnimationMediaSource _:
                    selectOneAnimation(slot);
                    return;

                default:return;
            }
        }

        /// <summary>
        /// Opens a dialog that lets the user choose a capture device (camera or decklink) and replaces current one.
        /// </summary>
        /// <param name="slot"></param>
        public void selectCaptureDevice(MediaSlot slot)
        {
            try
            {
                var captureDeviceWindow = new LiveVideoCaptureDevicesWindow();
                if(captureDeviceWindow.ShowDialog().Value == false) return;
                if(captureDeviceWindow.VideoDevice == null) return;

                // The new capture source keeps the old source's configuration data when the slot
                // had one; the device's display name comes back through the out parameter.
                LiveMediaSource source = new(
                    LiveMediaSource.PathForCaptureDevice(captureDeviceWindow.VideoDevice, out string name),
                    name,
                    slot.Source?.ConfigurationData
                );
                slot.Source = source;
            }
            catch(Exception ex)
            {
                MainView.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.DecklinkSelectedPopup.title),
                    ex);
            }
        }

        /// <summary>
        /// Replaces the slot's effect with a single choice from the effect picker, keeping the old
        /// source's remote-control setting in the new path.
        /// </summary>
        private void selectOneAnimation(MediaSlot slot)
        {
            try
            {
                var dialog = new AnimationMediaSourceSelectionWindow(false, false);
                if(dialog.ShowDialog().Value == false) return;

                string path = "";

                // On the basic panel, only the first selected animation is used; a null path means
                // no source is created and the slot keeps its current source.
                if(dialog.SelectedEffectPanel == AnimationMediaSourceSelectionWindow.EEffectType.basic)
                {
                    if(dialog.Result.SelectedAnimations().Any())
                    {
                        path = AnimationMediaSource.pathForSettings(
                            dialog.Result.SelectedAnimations().First().Model.Type,
                            null,
                            slot.Source?.RemotelyControllable);
                        if(path != null)
                        {
                            AnimationMediaSource source = new(path, "");
                            slot.Source = source;
                        }
                    }
                }
                else
                {
                    AnimationMediaSourceSelectionWindow.ViewModel.ShaderAnimationViewModel anim = null;
                    // On the audio panel only audio-reactive shaders count; on any other panel the
                    // first selected shader is taken.
                    if(dialog.SelectedEffectPanel == AnimationMediaSourceSelectionWindow.EEffectType.audio)
                    {
                        var audioAnims = dialog.Result
                            .SelectedComplexAnimations()
                            .Where(fx => fx.IsAudioReactive);
                        if(audioAnims.Any())
                        {
                            anim = audioAnims.First();
                        }
                    }
                    else
                    {
                        if(dialog.Result.SelectedComplexAnimations().Any())
                        {
                            anim = dialog.Result.SelectedComplexAnimations().First();
                        }
                    }

                    if(anim != null)
                    {
                        // The shader is identified by file name alone, not by its full path.
                        path = GLSLMediaSource.pathForSettings(
                            Path.GetFileName(anim.Path),
                            null,
                            slot.Source?.RemotelyControllable);
                        if(path != null)
                        {
                            GLSLMediaSource source = new(path,
                                MainView.Console.DateTimeManager,
                                MainView.Console.AudioInput);
                            slot.Source = source;
                        }

                        // Warns once if an audio-reactive shader was chosen while the audio input
                        // is not connected.
                        if(anim.IsAudioReactive && !m_manager.AudioInput.IsConnected)
                        {
                            m_view.EventHandler.onInfo(
                                Localizer.T(Localizer.D.MediaLibraryControl.effectAudio.title),
                                Localizer.T(Localizer.D.MediaLibraryControl.effectAudio.message));
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                MainView.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.effectError.title),
                    ex);
            }
        }

        /// <summary>
        /// Two-stage add: the picker yields a media type code, and only a code of zero or above
        /// opens that type's own dialog.
        /// </summary>
        public void addMediaTo(MediaSlot slot)
        {
            if(slot == null) return;
            int selectedItem = selectMedia(slot);
            if(selectedItem >= 0)
                launchMediaType(selectedItem, slot);
        }

        /// <summary>
        /// Maps a media type code to its selection dialog; a code with no case does nothing. Every
        /// dialog error is caught here and shown under one title.
        /// </summary>
        public void launchMediaType(int tag, MediaSlot slot)
        {
            if(slot == null) return;
            try
            {
                switch(tag)
                {
                    case 0:     // Multiple files

                        // Multiple files are placed starting at this slot's id instead of at slot
                        // 0 as in the toolbar batch add.
                        MediaManager.selectMultipleMediaFiles(slot.Id, MainView);
                        break;

                    case 1:     // Camera or Decklink

                        selectCaptureDevice(slot);
                        break;

                    case 2:     // MJPG IP Camera

                        selectNetworkCamera(slot, LiveMediaSource.IPCameraStreamType.mjpeg);
                        break;

                    case 3:     // JPEG IP Camera

                        selectNetworkCamera(slot, LiveMediaSource.IPCameraStreamType.jpeg);
                        break;

                    case 4:     // Text

                        // The text configure dialog returns a path only when the user confirms;
                        // any other result leaves the slot as it was.
                        if(TextMediaSource.configure("", Localizer.T(Localizer.D.MediaLibraryControl.MediaTypePopup.Text.defaultText)) is string p)
                        {
                            slot.setSourceFromPath(p, "", null, MediaSlot.ESourceChangeReason.updated, null);
                        }
                        break;

                    case 5:     // Effects (animation+shader)

                        selectAnimations(slot);
                        break;

                    // Code 11 is out of numeric order but is the same effect picker, restricted to
                    // 3D entries.
                    case 11:    // 3D Effects (animation+shader)

                        selectAnimations(slot, only3D:true);
                        break;

                    case 6:

                        selectSpout(slot);
                        break;

                    case 7:

                        selectNDI(slot);
                        break;

                    case 8:

                        selectDMXMap(slot);
                        break;

                    case 9:

                        selectScreenCapture(slot);
                        break;

                    case 10:

                        selectColorAnalyzer(slot);
                        break;
                }
            }
            catch(Exception ex)
            {
                MainView.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.MediaTypePopup.errorTitle),
                    ex);
            }
        }

        /// <summary>
        /// Launches the first media type selector pop-up
        /// </summary>
        /// <param name="fromSlot"></param>
        public int selectMedia(MediaSlot fromSlot)
        {
            #region Build and open the launcher window.
            try
            {
                var w = new MediaPickerWindow();
                if(!w.ShowDialog().GetValueOrDefault()) return -1;
                // A launcher entry starts a second dialog for that media type; otherwise the
                // picker returned effects, which are applied here. The catalog's tags are not the
                // media type codes: they are translated here, and a tile whose source the program
                // lacks opens nothing.
                if(w.LauncherEntry != null)
                {
                    // E.g. a launcher tag of 10 returns 7, which launchMediaType sends to the NDI
                    // picker; a tag of 5 returns -1 and nothing opens.
                    return w.LauncherEntry.LauncherTag switch { 0 => 0, 1 => 1, 10 => 7, _ => -1 };
                }

                // Effects are applied directly and -1 is returned, so addMediaTo does not open a
                // second dialog.
                applyEffectSelection(fromSlot, w.SelectedEffects, w.Grayscale);
            }
            catch(Exception ex)
            {
                m_view.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.MediaTypePopup.selectTitle),
                    ex);
            }

            // Reached on cancel, after effects were applied, or after an error, and in every case
            // means nothing more to launch.
            return -1;
            #endregion
        }

        public void selectAnimations(MediaSlot fromSlot, bool only3D = false)
        {
            try
            {
                // In 3D mode any entry flagged 3D is kept whatever its kind; otherwise only
                // shaders and basic animations are listed.
                var catalog = MediaCatalog.build().Where(a => only3D ? a.Is3D
                    : (a.Kind == MediaEntryKind.Shader || a.Kind == MediaEntryKind.BasicAnimation))
                    .ToList();
                var w = new MediaPickerWindow(catalog);
                if(!w.ShowDialog().GetValueOrDefault()) return;

                applyEffectSelection(fromSlot, w.SelectedEffects, w.Grayscale);
            }
            catch(Exception ex)
            {
                m_view.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.effectError.selectTitle),
                    ex);
            }
        }

        /// <summary>
        /// Places each chosen effect in its own empty slot, chained so each search starts from the
        /// slot filled last; a null or empty list does nothing.
        /// </summary>
        private void applyEffectSelection(MediaSlot fromSlot,
            IReadOnlyList<MediaCatalogEntry> effects, bool grayscale)
        {
            if(effects == null || effects.Count == 0) return;

            int slotId = fromSlot.Id;
            bool hadAudio = false;
            foreach(var entry in effects)
            {
                // An entry is either one of the catalog's procedural effects (a
                // basic animation) or a shader drawn from the library/custom dir.
                string path = entry.Kind == MediaEntryKind.BasicAnimation
                    ? AnimationMediaSource.create(entry.AnimationType)
                    : GLSLMediaSource.create(Path.GetFileName(entry.Id), grayscale);
                // Entries that yield no path are skipped without using up a slot.
                if(path == null) continue;

                // Each combined effect goes on its own slot, in order, after the
                // slot that opened the dialog.
                var destination = m_manager.getNextEmptySlot(slotId);
                if(destination == null)
                {
                    m_view.EventHandler.onInfo(
                        Localizer.T(Localizer.D.MediaLibraryControl.effectNoSlot.title),
                        Localizer.T(Localizer.D.MediaLibraryControl.effectNoSlot.message));
                    // Running out of slots stops the loop after one info message; effects already
                    // placed stay in their slots.
                    break;
                }

                destination.setSourceFromPath(path, "", null, MediaSlot.ESourceChangeReason.updated, null);
                slotId = destination.Id;
                // Audio reactivity is only collected here so the warning below is shown once, not
                // for each effect.
                hadAudio |= entry.IsAudioReactive;
            }

            if(hadAudio && !m_manager.AudioInput.IsConnected)
            {
                m_view.EventHandler.onInfo(
                    Localizer.T(Localizer.D.MediaLibraryControl.effectAudio.title),
                    Localizer.T(Localizer.D.MediaLibraryControl.effectAudio.message));
            }
        }

        public void selectSpout(MediaSlot slot)
        {
            try
            {
                var setup = new SpoutMediaSourceConfigWindow();
                if(!setup.ShowDialog().GetValueOrDefault()) return;

                // The source path is built from the chosen sender's name, and the old
                // configuration is carried over.
                string path = SpoutMediaSource.PathForSettings(setup.Result.Sender.Name);

                slot.Source = new SpoutMediaSource(path, slot.Source?.ConfigurationData);
            }
            catch(Exception ex)
            {
                MainView.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.spoutPopup.title),
                    ex);
            }
        }

        public void selectNDI(MediaSlot slot)
        {
            try
            {
                var setup = new NDIMediaSourceConfigWindow(MainView);
                if(!setup.ShowDialog().GetValueOrDefault()) return;

                // Same pattern as Spout: the path comes from the NDI sender name, and the previous
                // configuration is kept.
                string path = NDIMediaSource.PathForSender(setup.Result.Sender.Name);

                slot.Source = new NDIMediaSource(path, slot.Source?.ConfigurationData);
            }
            catch(Exception ex)
            {
                MainView.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.ndiPopup.title),
                    ex);
            }
        }

        public void selectNetworkCamera(MediaSlot slot, LiveMediaSource.IPCameraStreamType type)
        {
            try
            {
                var ipAddressDialog = new RenameGridWindow();
                // Prefills the text box with a sample stream location for the user to edit; the
                // confirmed text becomes both the camera path input and the source name.
                ipAddressDialog.Text = "http://10.10.10.100/mjpg/video.mjpg";
                ipAddressDialog.Title = Localizer.T(Localizer.D.MediaLibraryControl.IPCameraInputDialog.title);
                if(!ipAddressDialog.ShowDialog().GetValueOrDefault()) return;

                LiveMediaSource source = new(
                    LiveMediaSource.PathForIPCamera(ipAddressDialog.Text, type),
                    ipAddressDialog.Text,
                    slot.Source?.ConfigurationData
                );
                slot.Source = source;
            }
            catch(Exception ex)
            {
                MainView.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.IPCameraInputDialog.errorTitle),
                    ex);
            }
        }

        public void selectScreenCapture(MediaSlot slot)
        {
            try
            {
                // The dialog starts from the primary screen's bounds at 25 frames per second; the
                // source is created without configuration data.
                var setup = new ScreenCaptureConfigWindow(System.Windows.Forms.Screen.PrimaryScreen.Bounds)
                {
                    FPS = 25
                };

                if(!setup.ShowDialog().GetValueOrDefault()) return;

                slot.Source = new ScreenCaptureMediaSource(
                    ScreenCaptureMediaSource.PathForSettings(setup.DPIIndependentPos, setup.FPS), null);
            }
            catch(Exception ex)
            {
                m_view.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.DisplayCaptureSelectedPopup.title),
                    ex);
            }
        }

        public void selectColorAnalyzer(MediaSlot slot)
        {
            try
            {
                // Uses the same screen-region dialog and path format as screen capture, but
                // creates a colour analyser source from it.
                var setup = new ScreenCaptureConfigWindow(System.Windows.Forms.Screen.PrimaryScreen.Bounds)
                {
                    FPS = 25
                };

                if(!setup.ShowDialog().GetValueOrDefault()) return;

                slot.Source = new ColorAnalyzerMediaSource(
                    ScreenCaptureMediaSource.PathForSettings(setup.DPIIndependentPos, setup.FPS), null);
            }
            catch(Exception ex)
            {
                m_view.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.ColorAnalyzerSelectedPopup.title),
                    ex);
            }
        }

        public void selectDMXMap(MediaSlot slot)
        {
            try
            {
                var setup = new DMXMapMediaSourceConfigWindow();
                if(!setup.ShowDialog().GetValueOrDefault()) return;

                // The dialog's address is shifted down by one before it goes into the path; e.g.
                // an address of 1 is stored as 0.
                slot.Source = new DMXMapMediaSource(
                    DMXMapMediaSource.pathForSettings(
                        setup.Result.Width,
                        setup.Result.Height,
                        setup.Result.UniverseOffset,
                        setup.Result.Address - 1,
                        setup.Result.MapType),
                    null);
            }
            catch(Exception ex)
            {
                m_view.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.DMXMapSelectedPopup.title),
                    ex);
            }
        }

        #endregion

        #region Getters
        /// <summary>
        /// Exposes the manager given to init; null before init.
        /// </summary>
        public MediaManager MediaManager
        {
            get { return m_manager; }
        }
        public IMainView MainView
        {
            get { return m_view; }
        }
        #endregion

        #region Handlers for Transcode feature
        /// <summary>
        /// Lets the user pick several transcodable video slots, transcodes each distinct file once
        /// on a background task, then repoints the selected slots to the results.
        /// </summary>
        private void TranscodeBatchBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only video sources that the slot control says can be transcoded are offered; if
                // there are none, an info message is shown instead of the selector.
                var videoSlots = m_manager.Slots
                    .Where(u => u.Source?.Type == MediaSourceType.video &&
                                VideoSlotControl.canTranscode(u.Source))
                    .ToList();

                if(!videoSlots.Any())
                {
                    m_view.EventHandler.onInfo(
                        Localizer.T(Localizer.D.MediaLibraryControl.BatchTranscodePopup.title),
                        Localizer.T(Localizer.D.MediaLibraryControl.BatchTranscodePopup.noMedia));
                    return;
                }

                // Pop up a window that lets the user choose any video source.
                var selectDlg = new MediaSelectorWindow(m_manager, videoSlots, allowMultipleSelections: true);
                selectDlg.Title = Localizer.T(Localizer.D.MediaLibraryControl.BatchTranscodePopup.selectTitle);
                selectDlg.ShowClearButton = false;
                if(!selectDlg.ShowDialog().Value) return;
                var selectedSlots = new List<MediaSlot>();
                foreach(var selectedId in selectDlg.SelectedSlotIds)
                {
                    // Selected ids are turned back into slot objects from the manager.
                    selectedSlots.Add(m_manager.getSlot(selectedId));
                }

                if(!selectedSlots.Any()) return;
                int initialVideoWidth = 256;
                int initialVideoHeight = 100;

                // Get video source properties of first media source to use for next dialog window and transcode dest.
                var firstSource = selectedSlots.First();
                // The first selected slot seeds the dialog; a zero width means unknown dimensions,
                // so the 256 by 100 default stays.
                if(firstSource.Source != null)
                {
                    if(firstSource.Source.Dimensions.Width != 0)
                    {
                        initialVideoWidth = firstSource.Source.Dimensions.Width;
                        initialVideoHeight = firstSource.Source.Dimensions.Height;
                    }
                }

                // Open dialog to get transcoding options.
                var transcodeDlg = new TranscodeWindow();
                // The output directory defaults to the first source's folder; the dialog asks for
                // a directory, not a file.
                transcodeDlg.DestPath = Path.GetDirectoryName(firstSource.Source.FilePath);
                transcodeDlg.VideoWidth = initialVideoWidth;
                transcodeDlg.VideoHeight = initialVideoHeight;
                transcodeDlg.IsDestPathADirectory = true;

                if(!transcodeDlg.ShowDialog().Value) return;

                var destDir = transcodeDlg.DestPath;
                // Slots sharing one file are transcoded once; e.g. three slots on two files give
                // two transcodes.
                var distinctVideos = selectedSlots
                    .Select(v => MediaManager.normalizePath(v.Source.FilePath))
                    .Distinct()
                    .ToList();

                var transcodedPaths = new List<string>();
                var progress = new WorkProgress();
                var dlg = new WorkProgressForm(progress);

                var transcodeOptions = new VideoTranscoder.TranscodeOptions()
                {
                    Width = transcodeDlg.AutoWidth ? -1 : transcodeDlg.VideoWidth,
                    Height = transcodeDlg.AutoHeight ? -1 : transcodeDlg.VideoHeight,
                    Contrast = transcodeDlg.Contrast,
                    Brightness = transcodeDlg.Brightness,
                    Grayscale = transcodeDlg.Grayscale,
                    RemoveAudio = transcodeDlg.RemoveAudio,
                    InterpolateFPS = transcodeDlg.InterpolateFPS
                };

                var task = Task.Run(() =>
                {
                    int i = 0;

                    foreach(var videoPath in distinctVideos)
                    {
                        try
                        {
                            if(progress.IsCancelled) break;
                            // Overall percent before each file; e.g. the third of four files (i =
                            // 2) starts at 50.
                            progress.Percent = (int)((double)i / distinctVideos.Count * 100);

                            // Sub work progress for per video progress. Allow pretending transcodes are all the same size.
                            var subProgress = new WorkProgress()
                            {
                                Parent = progress,
                                ParentOffset = progress.Percent,
                                ParentScale = 1.0 / distinctVideos.Count
                            };
                            string destPath = ViewConstants.findUniqueFileName(destDir,
                                Path.GetFileNameWithoutExtension(videoPath) + "_" + Localizer.T(Localizer.D.MediaLibraryControl.BatchTranscodePopup.transcodedSuffix), VideoTranscoder.OutputExtension);
                            // The destination is recorded before transcoding, so index i here
                            // lines up with index i of distinctVideos even when that file fails.
                            transcodedPaths.Add(destPath);

                            var transcoder = new VideoTranscoder();
                            // One options object is reused and only its per-file fields change;
                            // this is possible because each transcode is joined before the next
                            // starts.
                            transcodeOptions.VideoPath = videoPath;
                            transcodeOptions.DestPath = destPath;
                            transcodeOptions.Progress = subProgress;
                            // Join blocks the background task until this file is done, so files
                            // are transcoded one after another.
                            transcoder.transcode(transcodeOptions).Join();
                        }
                        catch(Exception ex)
                        {
                            // A failed file becomes a warning and the loop goes on with the next
                            // one.
                            progress.logWarning(ex.Message);
                        }

                        ++i;
                    }

                    // Ends the overall progress after the last file or after a cancel.
                    progress.end();
                });

                // Now show progress
                dlg.ShowDialog();

                if(!progress.IsCancelled)
                {
                    // Slots are repointed only when every file got a destination, which fails when
                    // a cancel broke the loop early.
                    if(transcodedPaths.Count == distinctVideos.Count)
                    {
                        // Set media sources for existing media to transcoded param.
                        for(int i = 0; i < transcodedPaths.Count; ++i)
                        {
                            var originalPath = MediaManager.normalizePath(distinctVideos[i]);
                            var transcodedPath = transcodedPaths[i];

                            // A missing or empty output file leaves the slots for that original
                            // unchanged.
                            if(File.Exists(transcodedPath) && new FileInfo(transcodedPath).Length > 0)
                            {
                                // Every selected slot whose normalized path matches the original
                                // is switched to the result, keeping its name and configuration.
                                foreach(var srcToReplace in selectedSlots.Where(s => MediaManager.normalizePath(s.Source.FilePath) == originalPath))
                                {
                                    srcToReplace.setSourceFromPath(
                                        transcodedPath,
                                        name: srcToReplace.Source.Name, config: srcToReplace.Source.ConfigurationData,
                                        reason: MediaSlot.ESourceChangeReason.updated);
                                }
                            }
                        }
                    }

                    // Show warnings if there are any, even if not all encodes finished.
                    if(progress.Warnings.Any())
                    {
                        var warnings = new WarningsWindow(Localizer.T(Localizer.D.MediaLibraryControl.BatchTranscodePopup.progressTitle), progress.Warnings);
                        warnings.ShowDialog();
                    }
                }
            }
            catch(Exception ex)
            {
                m_view.EventHandler.onError(
                    Localizer.T(Localizer.D.MediaLibraryControl.BatchTranscodePopup.errorTitle),
                    ex);
            }
        }

        /// <summary>
        /// Transcodes one video slot to a file chosen by the user and switches the slot to it only
        /// after a clean, uncancelled run.
        /// </summary>
        public void transcodeVideo(MediaSlot slot)
        {
            if(slot.Source == null || slot.Source.Type != MediaSourceType.video) return;

            string originalFilename = Path.GetFileNameWithoutExtension(slot.Source.FilePath);
            // Case-insensitive check: a name already containing the transcoded marker gets no
            // extra text, otherwise the localized text is appended.
            if(originalFilename.IndexOf(Localizer.T(Localizer.D.MediaLibraryControl.VideoTranscodeOptionsPopup.transcodedPostfix), StringComparison.InvariantCultureIgnoreCase) == -1)
            {
                originalFilename += Localizer.T(Localizer.D.MediaLibraryControl.VideoTranscodeOptionsPopup.videoTranscodePrefix);
            }

            // Get default destination path and find an unused file of this name in output dir.
            var destPath = ViewConstants.findUniqueFileName(Path.GetDirectoryName(slot.Source.FilePath),
                originalFilename, VideoTranscoder.OutputExtension);

            var dlg = new TranscodeWindow();

            // Get video source properties to use in initial values and transcode dest.
            int initialVideoWidth = 256;
            int initialVideoHeight = 100;
            if(slot.Source != null)
            {
                if(slot.Source.Dimensions.Width != 0)
                {
                    initialVideoWidth = slot.Source.Dimensions.Width;
                    initialVideoHeight = slot.Source.Dimensions.Height;
                }
            }

            dlg.DestPath = destPath;
            dlg.VideoWidth = initialVideoWidth;
            dlg.VideoHeight = initialVideoHeight;

            // Cancelling the options dialog aborts before any file is touched.
            if(dlg.ShowDialog().Value == false) return;
            destPath = dlg.DestPath;

            // If the user picked an existing file, make sure it isn't locked.
            if(File.Exists(destPath))
            {
                try
                {
                    // Opening in append mode and closing right away only checks that the chosen
                    // file can be written; it leaves the content unchanged.
                    using(FileStream fs = File.Open(destPath, FileMode.Append)) { }
                }
                catch
                {
                    // A locked destination ends the operation with a warning before any transcode
                    // starts.
                    m_view.EventHandler.onWarning(
                        Localizer.T(Localizer.D.MediaLibraryControl.VideoTranscodeOptionsPopup.fileLocked), "");

                    return;
                }
            }

            var progress = new WorkProgress();
            var progressDlg = new WorkProgressForm(progress);
            var transcoder = new VideoTranscoder();

            // Start transcode.
            transcoder.transcode(new VideoTranscoder.TranscodeOptions()
            {
                VideoPath = slot.Source.FilePath,
                DestPath = destPath,
                Width = dlg.AutoWidth ? -1 : dlg.VideoWidth,
                Height = dlg.AutoHeight ? -1 : dlg.VideoHeight,
                Contrast = dlg.Contrast,
                Brightness = dlg.Brightness,
                Grayscale = dlg.Grayscale,
                RemoveAudio = dlg.RemoveAudio,
                InterpolateFPS = dlg.InterpolateFPS,
                Progress = progress
            });

            // Wait for it to finish
            progressDlg.ShowDialog();

            // Use transcoded file if transcode worked.
            if(progress.Warnings.Any())
            {
                var warnings = new WarningsWindow(Localizer.T(Localizer.D.MediaLibraryControl.VideoTranscodeFinishedPopup.title), progress.Warnings);
                warnings.ShowDialog();
            }
            else
            {
                // The slot is repointed only if the run was not cancelled and the output file
                // exists, keeping its name and configuration.
                if(!progress.IsCancelled && File.Exists(destPath))
                {
                    slot.setSourceFromPath(
                        destPath,
                        name: slot.Source.Name, config: slot.Source.ConfigurationData,
                        reason: MediaSlot.ESourceChangeReason.updated);
                }
            }
        }
        #endregion

        /// <summary>
        /// Called by the timer once a second and once directly on show; every item in the list
        /// refreshes its own values.
        /// </summary>
        private void m_refreshTimer_Tick(object sender, EventArgs e)
        {
            foreach(SlotContainerControl scc in this.slotList.Items)
            {
                scc.refreshValues();
            }
        }

        /// <summary>
        /// Takes a position in slotList, which is filled in the order of the manager's Slots.
        /// </summary>
        public void scrollToSlot(int index)
        {
            slotList.ScrollIntoView(slotList.Items[index]);
        }

        private void MediaLibraryControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if(IsVisible)
            {
                // Populate UI, then update with a single call.
                if(this.slotList.Items.Count == 0)
                {
                    // Items are created only on the first show; later shows reuse them, so the
                    // list keeps the slot objects it was built from.
                    foreach(var slot in m_manager.Slots)
                    {
                        slotList.Items.Add(new SlotContainerControl(slot, this, m_view));
                    }
                }

                setFocus();
                // Refreshes at once so values are current on show instead of a second later.
                m_refreshTimer_Tick(null, null);
                m_refreshTimer.Start();
            }
            else
            {
                // Hidden panels do no refresh work.
                m_refreshTimer.Stop();
            }
        }
    }
}
