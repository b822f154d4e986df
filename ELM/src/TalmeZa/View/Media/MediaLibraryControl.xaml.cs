/*
 * Hosts the media library panel, which lists every slot of a MediaManager and lets the user
 * batch-add files, clear all slots, insert or remove a slot with offsetting, toggle audio and
 * transcode a video slot. init must run first, since every button handler goes through the manager
 * and main view it stores. The long jobs run on a worker thread that reports into a shared
 * WorkProgress while a modal WorkProgressForm shows it, and warnings are listed afterwards unless
 * the job was cancelled. A one-second timer refreshes each slot row, but only while the panel is
 * visible.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using TalmeZa.Model.Props;
using TalmeZa.Model.Props.Templates;
using TalmeZa.Model.Props.Assemblies;
using TalmeZa.Model.Media;
using TalmeZa.Model;

namespace TalmeZa.View.Media
{
    /// <summary>
    /// Interaction logic for MediaLibraryControl.xaml
    /// </summary>
    public partial class MediaLibraryControl : System.Windows.Controls.UserControl
    {
        private MediaManager           m_manager;
        private IMainView              m_view;
        /// <summary>
        /// WinForms timer, so Tick is raised on the thread that owns the message loop and can touch
        /// the slot rows directly; it is started and stopped by the visibility handler, not here.
        /// </summary>
        private System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();

        public MediaLibraryControl()
        {
            InitializeComponent();
            batchAddBtn.Click       += new RoutedEventHandler(batchAddBtn_Click);
            clearAllBtn.Click       += new RoutedEventHandler(clearAllBtn_Click);
            insertAtBtn.Click       += new RoutedEventHandler(this.InsertAtBtn_Click);
            removeAtBtn.Click       += new RoutedEventHandler(this.RemoveAtBtn_Click);
            playAudioBtn.Click      += new EventHandler<RoutedEventArgs>(this.PlayAudioBtn_Click);
            IsVisibleChanged        += new DependencyPropertyChangedEventHandler(this.MediaLibraryControl_IsVisibleChanged);

            m_refreshTimer.Interval = 1000;
            m_refreshTimer.Tick     += new EventHandler(m_refreshTimer_Tick);
        }

        #region Callbacks
        //---------------------------------------------------------------------
        private void PlayAudioBtn_Click(object sender, RoutedEventArgs e)
        {
            // A checked button means audio plays, so the muted flag is its inverse;
            // IsChecked.Value assumes the toggle never holds the indeterminate null state.
            m_manager.AudioMuted    = !playAudioBtn.IsChecked.Value;
            MainView.HasBeenModified = true;
        }

        private void RemoveAtBtn_Click(object sender, RoutedEventArgs e)
        {
            OffsetMediaWindow offsetWindow = new OffsetMediaWindow();
            offsetWindow.Title      = "Remove and Offset Media At";
            if (!offsetWindow.ShowDialog().Value) return;

            WorkProgress progress   = new WorkProgress();
            WorkProgressForm progressForm = new WorkProgressForm(progress);
            progress.Title          = "Offseting Media...";
            Thread t                = new Thread(() =>
                {
                    // The dialog's slot number is shown 1-based, so 1 is subtracted to get the
                    // manager's 0-based index; slot number 3 removes index 2.
                    m_manager.removeSourceAt(offsetWindow.MediaSlotId-1, progress);
                });
            t.Start();
            // ShowDialog keeps the UI thread in a modal loop while the worker runs, so the
            // warnings below are read only once the form has closed.
            progressForm.ShowDialog();
            // Warnings are dropped when the user cancelled, since a partial run would otherwise be
            // reported as errors.
            if (progress.Warnings.Count > 0 && !progress.IsCancelled)
            {
                WarningsWindow frm  = new WarningsWindow("Error removing media source", progress.Warnings);
                frm.ShowDialog();
            }
        }

        private void InsertAtBtn_Click(object sender, RoutedEventArgs e)
        {
            OffsetMediaWindow offsetWindow = new OffsetMediaWindow();
            offsetWindow.Title      = "Insert and Offset Media At";
            if (!offsetWindow.ShowDialog().Value) return;

            WorkProgress progress   = new WorkProgress();
            WorkProgressForm progressForm = new WorkProgressForm(progress);
            progress.Title          = "Offseting Media...";
            Thread t                = new Thread(() =>
                {
                    // Same 1-based to 0-based conversion as the remove path; slot number 1 inserts
                    // at index 0.
                    this.m_manager.insertEmptySourceAt(offsetWindow.MediaSlotId-1, progress);
                });
            t.Start();
            progressForm.ShowDialog();
            if (progress.Warnings.Count > 0 && !progress.IsCancelled)
            {
                WarningsWindow frm  = new WarningsWindow("Error inserting empty media source", progress.Warnings);
                frm.ShowDialog();
            }
        }

        private async void clearAllBtn_Click(object sender, RoutedEventArgs e)
        {
            // The await lets the confirmation be shown without blocking the UI thread; answering
            // anything but Clear leaves the slots untouched.
            if (!await MainView.showConfirmMessage("Clear All Media", "Do you really want to clear all media?", "Clear")) return;

            try
            {
                m_manager.clearSlots();
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError("Error clearing media", ex);
            }
        }

        private void batchAddBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog openFileDlg  = new OpenFileDialog();
                openFileDlg.AddExtension    = true;
                openFileDlg.Multiselect     = true;
                // Each filter is a description and a semicolon-separated pattern list joined by
                // pipes; the first entry is the default and merges the video and image patterns.
                openFileDlg.Filter          = 
                    "All (*.mov, *.wmv, *.mpg, *.mp4, *.avi, *.mkv, *.webm, *.ogv, *.ogg, *.mp2, *.mpeg, *.bmp, *.jpg, *.png, *.gif, *.tiff)|*.bmp;*.jpg; *.jpeg; *.jpe; *.jif; *.jfif; *.jfi;*.png;*.gif;*.tiff;*.tif;*.mov;*.wmv;*.mp4;*.avi; *.mkv; *.webm; *.ogv; *.ogg; *.mp2; *.mpeg" +
                    "|Videos (*.mov, *.wmv, *.mpg, *.mp4, *.avi, *.mkv, *.webm, *.ogv, *.ogg, *.mp2, *.mpeg)|*.mov;*.wmv;*.mp4;*.avi; *.mkv; *.webm; *.ogv; *.ogg; *.mp2; *.mpeg" +
                    "|Images (*.bmp, *.jpg, *.png, *.gif, *.tiff)|*.bmp;*.jpg;*.jpeg; *.jpe; *.jif; *.jfif; *.jfi;*.png;*.gif;*.tiff;*.tif";
                openFileDlg.Title           = "Select Multiple Media Files";
                openFileDlg.SupportMultiDottedExtensions = true;
                if (openFileDlg.ShowDialog() != DialogResult.OK) return;

                WorkProgress progress   = new WorkProgress();
                WorkProgressForm progressForm = new WorkProgressForm(progress);
                Thread t                =   new Thread(() =>
                    {
                        // FileNames is read on the worker thread, after the dialog has closed, and
                        // holds every selected path in dialog order.
                        this.batchAddThread(openFileDlg.FileNames, progress);
                    });
                t.Start();
                progressForm.ShowDialog();
                if (progress.Warnings.Count > 0 && !progress.IsCancelled)
                {
                    WarningsWindow frm  = new WarningsWindow("Some media cannot be used", progress.Warnings);
                    frm.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError("Error selecting media files", ex);
            }
        }

        /// <summary>
        /// Runs on the worker thread and fills only empty slots, in slot order, with the files in
        /// the order given. The slot index advances on every pass, but the file index advances only
        /// when an empty slot is met, so with slot 0 filled and slots 1, 3 and 4 empty, three files
        /// go to slots 1, 3 and 4. The loop stops when the files or the slots run out, so files
        /// beyond the last empty slot are not added.
        /// </summary>
        private void batchAddThread(string[] files, WorkProgress progress)
        {
            try
            {
                for (int fileIndex=0, slotIndex=0; fileIndex < files.Length && slotIndex < this.m_manager.NbSlots; slotIndex++)
                {
                    // Checked once per slot, so a cancel takes effect before the next slot is
                    // examined; the finally block still ends the progress.
                    if (progress.IsCancelled) return;
                    MediaSlot slot  = m_manager.getSlot(slotIndex);
                    if (slot.Source == null)
                    {
                        progress.SubTitle   = "Opening " + files[fileIndex] + "...";
                        // Progress is the share of files already handled; with 4 files, opening
                        // the second reports 1/4, or 25 percent.
                        progress.Percent    = (int)(((double)fileIndex / (double)files.Length) * 100.0);
                        try
                        {
                            slot.setSourceFromPath(files[fileIndex], files[fileIndex], MediaSlot.ESourceChangeReason.updated);
                        }
                        catch (Exception e)
                        {
                            // A file that fails to open is logged as a warning and still counted
                            // as handled, so the batch moves on to the next file and the next
                            // slot.
                            progress.logWarning("Unable to open file " + files[fileIndex] + ". " + e.Message);
                        }
                        ++fileIndex;
                    }
                }
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError("Error opening media", ex);
            }
            finally
            {
                // Called on every exit path, including cancel and error, so the progress form can
                // finish.
                progress.end();
            }
        }

        #endregion

        #region Methods
        //---------------------------------------------------------------------
        public void                     setFocus()
        {
            // Deferred through the dispatcher so focus is set after the current layout and
            // visibility change has been processed.
            Dispatcher.BeginInvoke(new Action(() => System.Windows.Input.Keyboard.Focus(slotList)));
        }

        public void                     init(IMainView view, MediaManager manager)
        {
            m_manager                   = manager;
            // Subscribed so the audio toggle follows mute changes made anywhere, not only by this
            // panel's button.
            m_manager.AudioMutedChanged += manager_AudioMutedChanged;
            m_view                      = view;
            foreach(MediaSlot it in manager.Slots)
            {
                // One row per slot, in manager order; the refresh timer later casts every item
                // back to SlotContainerControl.
                slotList.Items.Add(new SlotContainerControl(it, this, m_view));
            }
        }

        private void manager_AudioMutedChanged(MediaManager manager)
        {
            // The manager may raise the event off the UI thread, so the call is re-queued on the
            // dispatcher and only the UI-thread pass updates the button.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.manager_AudioMutedChanged(manager);
                }));
                return;
            }
            playAudioBtn.IsChecked = !manager.AudioMuted;
        }

        public MediaManager             MediaManager
        { 
            get { return m_manager; } 
        }

        public IMainView                MainView
        { 
            get { return m_view; } 
        }
        
        public void                     transcodeVideo(MediaSlot slot)
        {
            // Only video slots can be transcoded; empty slots and other source types return
            // without showing a dialog.
            if (slot.Source == null || slot.Source.Type != MediaSourceType.video) return;             
            // The suggested output sits beside the source with the same base name and an .avi
            // extension, made unique against files already there.
            string destPath             = ViewConstants.findUniqueFileName(System.IO.Path.GetDirectoryName(slot.Source.FilePath), System.IO.Path.GetFileNameWithoutExtension(slot.Source.FilePath), ".avi");

            TranscodeWindow  dlg        = new TranscodeWindow();
            // Fallback size for the dialog when the source reports a width of 0; otherwise the
            // source's own width and height are offered.
            int              sourceWidth= 256, sourceHeight=100;
            if (slot.Source != null)
            {
                var dimensions = slot.Source.Dimensions;
                if (slot.Source.Dimensions.Width != 0)
                {
                    sourceWidth             = slot.Source.Dimensions.Width;
                    sourceHeight            = slot.Source.Dimensions.Height;
                }
            }
            dlg.DestPath                = destPath;
            dlg.VideoWidth              = sourceWidth;
            dlg.VideoHeight             = sourceHeight;
            if (!dlg.ShowDialog().Value) return;

            destPath                    = dlg.DestPath;
            if (File.Exists(destPath))
            {
                try
                {
                    // Opening the existing file for append is a probe only: if another process
                    // holds it, the open throws and the transcode is refused before it starts.
                    using (File.Open(destPath, FileMode.Append)) {}
                }
                catch
                {
                    m_view.EventHandler.onWarning("Video File Locked", "Can't overwrite the specified video file. It may already be in use.");
                    return;
                }
            }

            WorkProgress progress       = new WorkProgress();
            WorkProgressForm frm        = new WorkProgressForm(progress);
            VideoTranscoder transcoder  = new VideoTranscoder();
            // A height of -1 is passed when the dialog's auto-height is chosen; otherwise the
            // entered height is used.
            transcoder.transcode(slot.Source.FilePath, destPath, dlg.VideoWidth, (dlg.AutoHeight? -1:dlg.VideoHeight), dlg.Contrast, dlg.Brightness, dlg.RemoveAudio, progress);
            frm.ShowDialog();
            // Any warning means the slot keeps its original source; it is swapped for the new file
            // only on a clean, uncancelled run that produced the output file.
            if (progress.Warnings.Count > 0)
            {
                WarningsWindow warningFrm   = new WarningsWindow("Transcoding Problems", progress.Warnings);
                warningFrm.ShowDialog();
            }
            else if (!progress.IsCancelled)
            {
                if (File.Exists(destPath))
                    slot.setSourceFromPath(destPath,"",MediaSlot.ESourceChangeReason.updated);
            }
        }

        #endregion

        private void m_refreshTimer_Tick(object sender, EventArgs e)
        {
            foreach (var it in slotList.Items)
            {
                ((SlotContainerControl)it).refreshValues();
            }
        }

        private void MediaLibraryControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                setFocus();
                // One immediate refresh so the rows are current on showing, without waiting a full
                // second for the first tick.
                m_refreshTimer_Tick(null, null);
                m_refreshTimer.Start();
            }
            else
            {
                m_refreshTimer.Stop();
            }
        }
    }
}
