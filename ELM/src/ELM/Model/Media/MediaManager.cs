/*
 * Owns a fixed set of MAX_MEDIAS media slots and the services they share. Each slot is bound to
 * one MediaEventHandler, reports to the shared status, and receives the global mute flag. Slot
 * contents are written to and read from XML; file paths are stored relative to BaseDir, while the
 * listed non-file source types are stored verbatim. Moving content between slots reads a source's
 * path, name, thumbnail and configuration, clears the slot and recreates the source elsewhere
 * through setSourceFromPath. Batch loading and thumbnail creation run on worker threads that
 * report through WorkProgress, and consolidate copies media into one folder and repoints the
 * slots.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;
using System.Threading;
using ELM.Model.Media.GLSL;
using ELM.Model.Media.Anim;
using ELM.View;

namespace ELM.Model.Media
{
    public class MediaManager
    {
        /// <summary>
        /// Number of slots the constructor creates; slot ids run from 0 to 254.
        /// </summary>
        public const int MAX_MEDIAS = 255;

        #region Audio muted

        public delegate void AudioMutedChangedHandler(MediaManager manager);
        public event AudioMutedChangedHandler AudioMutedChanged;

        public bool AudioMuted
        {
            get => m_audioMuted;
            // The early return means AudioMutedChanged fires only on an actual change, and the new
            // value is pushed to every slot that currently has a source.
            set
            {
                if (m_audioMuted == value)
                    return;

                m_audioMuted = value;

                foreach (MediaSlot slot in m_slots)
                {
                    MediaSource? source = slot.Source;
                    if (source != null)
                        source.AudioMuted = m_audioMuted;
                }

                AudioMutedChanged?.Invoke(this);
            }
        }

        #endregion

        private String m_baseDir;
        private List<MediaSlot> m_slots = new List<MediaSlot>();
        private SubsystemStatus m_status = new SubsystemStatus();
        private MediaEventHandler[] m_eventHandlers;
        /// <summary>
        /// Starts muted, and load also falls back to muted when the attribute is absent.
        /// </summary>
        private bool m_audioMuted = true;
        private ELM.Model.Audio.AudioInput m_audioInput;
        private DateTimeManager m_dateTimeManager;

        public MediaManager(object lockObject, FrameRateLimiter frameRateLimiter, DateTimeManager dateTimeManager, ELM.Model.Audio.AudioInput audioInput)
        {
            m_dateTimeManager = dateTimeManager;
            m_audioInput = audioInput;

            // 255 slots at 62 players per handler gives Ceiling(4.11) = 5 handlers.
            m_eventHandlers = new MediaEventHandler[(int)Math.Ceiling(255.0 / MediaEventHandler.MAX_PLAYERS)];
            for (int i = 0; i < m_eventHandlers.Length; i++)
            {
                m_eventHandlers[i] = new MediaEventHandler();
            }

            for (int i = 0; i < MAX_MEDIAS; i++)
            {
                // Integer division groups consecutive slots: 0–61 use handler 0, 62–123 use
                // handler 1, and so on, with handler 4 getting 248–254, so no handler goes past 62
                // players.
                MediaEventHandler mediaEventHandler = m_eventHandlers[i / MediaEventHandler.MAX_PLAYERS];
                MediaSlot slot = new MediaSlot(i, lockObject, mediaEventHandler, this, frameRateLimiter);
                slot.Status.Parent = m_status;
                m_slots.Add(slot);
            }

        }

        public void onSomeOutputSizesRemoved(List<Size> remainingSizes)
        {
            foreach (MediaSlot slot in m_slots)
            {
                slot.Source?.releaseNotNeededOutputs(remainingSizes);
            }

            // Runs after every slot has released its outputs, so renderers freed by those calls
            // are included.
            GLSLMediaSource.Settings.disposeUnassignedRenderers();
        }

        public void loadDefaultMedia()
        {
            try
            {
                // Fills slots 0 to 12 with built-in sources, each create call supplying the value
                // used as the slot's path; an exception in any slot silently skips all later ones.
                getSlot(0).setSourceFromPath(TextMediaSource.create(Localizer.T("welcome_tile", "PLEASE WAIT"), "#FF0000"), "", null, MediaSlot.ESourceChangeReason.updated, null);

                getSlot(1).setSourceFromPath(AnimationMediaSource.create(AnimationMediaSource.EAnimation.circle), "", null, MediaSlot.ESourceChangeReason.updated, null);
                getSlot(2).setSourceFromPath(AnimationMediaSource.create(AnimationMediaSource.EAnimation.hline), "", null, MediaSlot.ESourceChangeReason.updated, null);
                getSlot(3).setSourceFromPath(AnimationMediaSource.create(AnimationMediaSource.EAnimation.vline), "", null, MediaSlot.ESourceChangeReason.updated, null);
                getSlot(4).setSourceFromPath(AnimationMediaSource.create(AnimationMediaSource.EAnimation.plain), "", null, MediaSlot.ESourceChangeReason.updated, null);
                getSlot(5).setSourceFromPath(GLSLMediaSource.create(Constants.SHADERS_ABERRATION, false), "", null, MediaSlot.ESourceChangeReason.updated, null);
                getSlot(6).setSourceFromPath(GLSLMediaSource.create(Constants.SHADERS_GRID, false), "", null, MediaSlot.ESourceChangeReason.updated, null);
                getSlot(7).setSourceFromPath(GLSLMediaSource.create(Constants.SHADERS_BIG_X, false), "", null, MediaSlot.ESourceChangeReason.updated, null);
                getSlot(8).setSourceFromPath(GLSLMediaSource.create(Constants.SHADERS_PIX_CROSS, false), "", null, MediaSlot.ESourceChangeReason.updated, null);
                getSlot(9).setSourceFromPath(GLSLMediaSource.create(Constants.SHADERS_RED_CROSS, false), "", null, MediaSlot.ESourceChangeReason.updated, null);
                getSlot(10).setSourceFromPath(GLSLMediaSource.create(Constants.SHADERS_RED_GRID, false), "", null, MediaSlot.ESourceChangeReason.updated, null);
                getSlot(11).setSourceFromPath(GLSLMediaSource.create(Constants.SHADERS_WHITE_LINES, false), "", null, MediaSlot.ESourceChangeReason.updated, null);
                getSlot(12).setSourceFromPath(GLSLMediaSource.create(Constants.SHADERS_WHEEL, false), "", null, MediaSlot.ESourceChangeReason.updated, null);
            }
            catch (Exception)
            {
                // Disregarded
            }
        }
        public DateTimeManager DateTimeManager => m_dateTimeManager;
        public ELM.Model.Audio.AudioInput AudioInput => m_audioInput;

        public String BaseDir
        {
            get => m_baseDir;
            set
            {
                m_baseDir = value;
                // Uri.MakeRelativeUri treats a last segment without a trailing slash as a file.
                // With base "C:/show", media "C:/show/a.mp4" becomes "show/a.mp4"; with "C:/show/"
                // it becomes "a.mp4". A null value throws here.
                if (!m_baseDir.EndsWith("\\", System.StringComparison.Ordinal) && !m_baseDir.EndsWith(@"/", System.StringComparison.Ordinal))
                    m_baseDir = m_baseDir + "/";
            }
        }

        public void save(XmlNode? node)
        {
            XmlHelpers.setAttribute(node, "AudioMuted", AudioMuted);
            XmlNode slotsNode = XmlHelpers.createChild(node, "Slots");
            // BaseDir must already be set to an absolute path, because new Uri throws otherwise.
            Uri baseDirUri = new Uri(BaseDir);
            foreach (MediaSlot slot in m_slots)
            {
                // Empty slots write no element, so after load runs clearSlots they stay empty.
                if (slot.Source != null)
                {
                    try
                    {
                        saveSlot(XmlHelpers.createChild(slotsNode, "Slot"), slot, baseDirUri);
                    }
                    catch (Exception ex)
                    {
                        // A failure in any slot aborts the whole save, and the message carries
                        // that slot's id.
                        throw new Exception("Error saving sticker at slot " + slot.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), ex);
                    }
                }
            }
        }

        private void saveSlot(XmlNode? node, MediaSlot slot, Uri baseDirUri)
        {
            XmlHelpers.setAttribute(node, "Id", slot.Id);
            XmlHelpers.setAttribute(node, "Name", slot.Source.Name);
            if (slot.CustomThumbnailPath != null)
            {
                XmlHelpers.setAttribute(node, "ThumbnailPath", computeRelativePath(slot.CustomThumbnailPath, baseDirUri));
            }
            XmlNode sourceNode = XmlHelpers.createChild(node, "Source");
            // These types are stored verbatim, without relative conversion; loadSlot tests the
            // same list, so the two lists must change together.
            if (slot.Source.Type == MediaSourceType.live || slot.Source.Type == MediaSourceType.text || slot.Source.Type == MediaSourceType.animation || slot.Source.Type == MediaSourceType.spout || slot.Source.Type == MediaSourceType.glsl || slot.Source.Type == MediaSourceType.ndi || slot.Source.Type == MediaSourceType.dmxMap)
            {
                XmlHelpers.setAttribute(sourceNode, "Path", slot.Source.FilePath);
            }
            else
            {
                try
                {
                    XmlHelpers.setAttribute(sourceNode, "Path", computeRelativePath(slot.Source.FilePath, baseDirUri));
                }
                catch (System.UriFormatException e)
                {
                    throw new Exception("Error saving media '" + slot.Source.FilePath + "'. Maybe it contains special characters.", e);
                }
            }
            XmlHelpers.setAttribute(sourceNode, "Type", (int)slot.Source.Type);
            // The configuration XML is copied as text under a Configuration element, and loadSlot
            // reads back only its first child.
            XmlNode confNode = slot.Source.ConfigurationData;
            if (confNode != null)
            {
                XmlHelpers.createChild(sourceNode, "Configuration").InnerXml = confNode.OuterXml;
            }
        }

        private String computeRelativePath(String path, Uri baseDirUri)
        {
            Uri filenameUri = new Uri(path);
            // MakeRelativeUri escapes characters such as spaces, so unescaping turns
            // "my%20clip.mp4" back into "my clip.mp4" before it is stored.
            return Uri.UnescapeDataString(baseDirUri.MakeRelativeUri(filenameUri).ToString());
        }

        private String computeAbsolutePath(String path, Uri baseDirUri)
        {
            // LocalPath keeps the drive letter and share host, and a relative path from another
            // share or drive resolves against BaseDir only.
            Uri filenameUri = new Uri(baseDirUri, path);
            return filenameUri.LocalPath;
        }

        public bool IsLoading
        {
            get;
            private set;
        }

        public void load(XmlNode node, WorkProgress progress)
        {
            // The finally block resets IsLoading, including on the early returns after a cancel.
            IsLoading = true;
            try
            {
                if (progress.IsCancelled)
                    return;

                AudioMuted = XmlHelpers.getOptionalAttributeAsBool(node, "AudioMuted", true);
                XmlNode slotsNode = XmlHelpers.getMandatoryChild(node, "Slots");
                Uri baseDirUri = new Uri(BaseDir);
                progress.SubTitle = Localizer.T("loading_stickers", "Loading stickers");
                // Every slot is emptied before reading, so a cancelled load keeps only the slots
                // read up to that point.
                clearSlots();
                int i = slotsNode.ChildNodes.Count;
                int j = 0;
                foreach (XmlNode subNode in slotsNode.ChildNodes)
                {
                    if (progress.IsCancelled)
                        return;

                    // Non-Slot nodes are skipped but still counted in j, so Percent reaches 100 at
                    // the last node; with zero nodes the loop never divides by i.
                    if (subNode.Name == "Slot")
                    {
                        try
                        {
                            loadSlot(subNode, baseDirUri, progress);
                        }
                        catch (Exception ex)
                        {
                            // A failing slot becomes a warning numbered by its 1-based node
                            // position, and loading continues with the next node.
                            progress.logWarning(string.Format(System.Globalization.CultureInfo.InvariantCulture, 
                                "Loading slot {0}\r\n{1}", j + 1, Constants.formatException(ex) + " caused an exception :\r\n" + Constants.formatStackTrace(ex)));
                        }
                    }
                    j++;
                    progress.Percent = (int)((double)j / (double)i * 100.0);
                }
            }
            finally
            {
                IsLoading = false;
            }

            return;
        }

        private void loadSlot(XmlNode node, Uri baseDirUri, WorkProgress progress)
        {
            int slotId = XmlHelpers.getMandatoryAttributeAsInt(node, "Id");
            // Ids outside 0 to 254 throw, and load turns that into a warning.
            if (slotId < 0 || slotId >= m_slots.Count)
                throw new Exception("Invalid sticker Id " + slotId.ToString());

            XmlNode sourceNode = XmlHelpers.getMandatoryChild(node, "Source");
            String path = XmlHelpers.getMandatoryAttributeAsString( sourceNode, "Path");
            int type = XmlHelpers.getMandatoryAttributeAsInt(sourceNode, "Type");

            String filePath = "";
            String slotName = "";
            try
            {
                if (type == (int)MediaSourceType.live || type == (int)MediaSourceType.text || type == (int)MediaSourceType.animation || type == (int)MediaSourceType.spout || type == (int)MediaSourceType.glsl || type == (int)MediaSourceType.ndi || type == (int)MediaSourceType.dmxMap)
                {
                    filePath = path;
                    slotName = filePath;
                }
                else
                {
                    // A stored relative path is resolved against BaseDir, and the default name is
                    // the file name, so "clips/a.mp4" gives "a.mp4"; for the verbatim types the
                    // whole stored path is the name.
                    filePath = computeAbsolutePath(path, baseDirUri);
                    slotName = System.IO.Path.GetFileName(filePath);
                }
            }
            catch (Exception ex)
            {
                progress.logWarning("Invalid path: " + path + " caused :\r\n" + Constants.formatException(ex));
                // An invalid path logs a warning and leaves the slot empty instead of throwing.
                return;
            }

            try
            {
                // A saved Name attribute overrides the default derived above.
                slotName = XmlHelpers.getOptionalAttributeAsString(node, "Name", slotName);
                XmlNode? confNode = XmlHelpers.getOptionalChild(sourceNode, "Configuration");
                if (confNode != null)
                    confNode = confNode.ChildNodes.Count > 0 ? confNode.ChildNodes[0] : null;

                progress.SubTitle = slotName + ": loading media...";

                MediaSlot slot = getSlot(slotId);
                string? customThumbnailPath = null;
                String? customThumbnailPathOpt = XmlHelpers.getOptionalAttributeAsString(node, "ThumbnailPath", null);
                if (customThumbnailPathOpt != null)
                {
                    // The thumbnail path is made absolute and then normalized, so it is kept
                    // uppercased and without trailing separators.
                    customThumbnailPath = normalizePath(computeAbsolutePath(customThumbnailPathOpt, baseDirUri));
                }
                slot.setSourceFromPath(filePath, slotName, confNode, MediaSlot.ESourceChangeReason.updated, customThumbnailPath);
            }
            catch (Exception ex)
            {
                // Any later failure is rethrown with the media path, and load logs it as a slot
                // warning.
                throw new Exception("Invalid media path: " + filePath, ex);
            }
        }

        public SubsystemStatus Status => m_status;

        public int NbSlots => m_slots.Count;

        public List<MediaSlot> Slots => m_slots;

        public MediaSlot getSlot(int index)
        {
            // An out-of-range index falls back to slot 0 instead of throwing; getSlotOrNull
            // reports such indices as null.
            if (index < 0 || index >= m_slots.Count)
                index = 0;
            return m_slots[index];
        }

        public MediaSlot? getSlotOrNull(int index)
        {
            if (index < 0 || index >= m_slots.Count)
                return null;
            return m_slots[index];
        }

        public MediaSlot? getNextEmptySlot(int fromIndex)
        {
            // With a negative fromIndex, the first iterations test slot 0 through getSlot's
            // fallback.
            for (int i = fromIndex; i < NbSlots; i++)
            {
                if (getSlot(i).Source == null)
                    return getSlot(i);
            }
            return null;
        }

        public void evaluate()
        {
            foreach (MediaSlot slot in m_slots)
                slot.evaluate();
        }

        public void stop()
        {
            // Slots are emptied before the event handler threads are stopped.
            clearSlots();
            foreach (MediaEventHandler handler in m_eventHandlers)
            {
                handler.stop();
            }
        }

        public void swapSlots(int i1, int i2)
        {
            MediaSlot source = getSlot(i1);
            string? path1 = source.Source?.FilePath;
            string? name1 = source.Source?.Name;
            string? thumbnailPath1 = source.CustomThumbnailPath;
            XmlNode? confData1 = source.Source?.ConfigurationData;
            MediaSlot destination = getSlot(i2);
            string? path2 = destination.Source?.FilePath;
            string? name2 = destination.Source?.Name;
            string? thumbnailPath2 = destination.CustomThumbnailPath;
            XmlNode? confData2 = destination.Source?.ConfigurationData;

            // All four values of both slots are read before either slot changes, so the second
            // call still receives the destination's original source.
            source.Source = null;
            destination.setSourceFromPath(path1, name1, confData1, MediaSlot.ESourceChangeReason.updated, thumbnailPath1);
            source.setSourceFromPath(path2, name2, confData2, MediaSlot.ESourceChangeReason.updated, thumbnailPath2);
        }

        public void insertEmptySourceAt(int index, WorkProgress progress)
        {
            try
            {
                double n = (double)(NbSlots - index - 2);
                int count = 1;
                // Walks from the last slot down to index + 1, moving each source up one place. The
                // last slot's source is replaced by its neighbour's, and slot index ends empty. An
                // empty slot clears the one above it, so gaps move up too.
                for (int i = (int)(NbSlots - 1); i > index; i--)
                {
                    if (progress.IsCancelled)
                        break;

                    MediaSlot slotFrom = getSlot(i - 1);
                    MediaSlot slotTo = getSlot(i);
                    if (slotFrom.Source != null)
                    {
                        string path = slotFrom.Source.FilePath;
                        string name = slotFrom.Source.Name;
                        string? thumbnailPath = slotFrom.CustomThumbnailPath;
                        XmlNode? confData = slotFrom.Source.ConfigurationData;

                        slotFrom.Source = null;
                        slotTo.setSourceFromPath(path, name, confData, MediaSlot.ESourceChangeReason.updated, thumbnailPath);
                    }
                    else if (slotTo.Source != null)
                    {
                        slotTo.Source = null;
                    }

                    count++;
                    progress.Percent = (int)(count / n * 100);
                }
            }
            catch (Exception ex)
            {
                // An exception stops the shift where it happened; only its message is logged, and
                // progress.end still runs.
                progress.logWarning(ex.Message);
            }
            finally
            {
                progress.end();
            }
        }

        public void removeSourceAt(int index, WorkProgress progress)
        {
            try
            {
                double n = (double)(NbSlots - index - 2);
                int count = 1;
                // Walks upward from index, pulling each next source down one place; the source at
                // index is replaced and the last slot ends empty.
                for (int i = index; i < NbSlots - 1; i++)
                {
                    if (progress.IsCancelled)
                        break;

                    MediaSlot slotFrom = getSlot(i + 1);
                    MediaSlot slotTo = getSlot(i);
                    if (slotFrom.Source != null)
                    {
                        string path = slotFrom.Source.FilePath;
                        string name = slotFrom.Source.Name;
                        string? thumbnailPath = slotFrom.CustomThumbnailPath;
                        XmlNode? confData = slotFrom.Source.ConfigurationData;

                        slotFrom.Source = null;
                        slotTo.setSourceFromPath(path, name, confData, MediaSlot.ESourceChangeReason.updated, thumbnailPath);
                    }
                    else if (slotTo.Source != null)
                    {
                        slotTo.Source = null;
                    }

                    count++;
                    progress.Percent = (int)(count / n * 100);

                }
            }
            catch (Exception ex)
            {
                progress.logWarning(ex.Message);
            }
            finally
            {
                progress.end();
            }
        }

        public void clearSlots()
        {
            foreach (MediaSlot slot in m_slots)
            {
                try
                {
                    // An error while clearing one slot is ignored, so the remaining slots are
                    // still cleared.
                    slot.Source = null;
                }
                catch
                {
                }
            }
        }

        public void consolidate(string destDir, WorkProgress progress, out int nbMediaConsolidated)
        {
            if (!System.IO.Directory.Exists(destDir))
                System.IO.Directory.CreateDirectory(destDir);

            string normalizedDestDir = normalizePath(destDir);
            List<MediaSlot> firstMediaSlots = new List<MediaSlot>();
            foreach (MediaSlot slot in m_slots)
            {
                // Candidates are slots whose FilePath is an existing file outside destDir.
                // Directories are compared after normalizePath, so case and trailing separators do
                // not matter.
                if (slot.Source != null && System.IO.File.Exists(slot.Source.FilePath)
                    && normalizePath(System.IO.Path.GetDirectoryName(slot.Source.FilePath)) != normalizedDestDir)
                    firstMediaSlots.Add(slot);
            }

            int counter = 0;
            foreach (MediaSlot slot in firstMediaSlots)
            {
                if (progress.IsCancelled)
                    break;

                string sourcePath = slot.Source.FilePath;
                progress.SubTitle = sourcePath + " consolidating...";
                progress.setPercent((int)(counter / (double)firstMediaSlots.Count * 100.0));
                try
                {
                    // copy the thumbnail
                    string? thumbnailDestPath = null;
                    // The custom thumbnail is copied first so the reloaded slot can point at the
                    // copy; a slot without one passes null.
                    if (slot.CustomThumbnailPath != null)
                    {
                        string destPath = System.IO.Path.Combine(destDir, System.IO.Path.GetFileName(slot.CustomThumbnailPath));
                        if (System.IO.File.Exists(destPath))
                        {
                            destPath = ViewConstants.findUniqueFileName(destDir, System.IO.Path.GetFileNameWithoutExtension(slot.CustomThumbnailPath), System.IO.Path.GetExtension(slot.CustomThumbnailPath).TrimStart('.'));
                        }
                        System.IO.File.Copy(slot.CustomThumbnailPath, destPath);
                        thumbnailDestPath = destPath;
                    }

                    string destPath2 = System.IO.Path.Combine(destDir, System.IO.Path.GetFileName(sourcePath));
                    // On a name clash in destDir, findUniqueFileName supplies a free name instead
                    // of overwriting the existing file.
                    if (System.IO.File.Exists(destPath2))
                    {
                        destPath2 = ViewConstants.findUniqueFileName(destDir, System.IO.Path.GetFileNameWithoutExtension(sourcePath), System.IO.Path.GetExtension(sourcePath).TrimStart('.'));
                    }
                    System.IO.File.Copy(slot.Source.FilePath, destPath2);
                    // Reloads the slot from the copy, keeping its name and configuration.
                    slot.setSourceFromPath(destPath2, slot.Source.Name, slot.Source.ConfigurationData, MediaSlot.ESourceChangeReason.updated, thumbnailDestPath);
                }
                catch (Exception ex)
                {
                    // A failed copy is logged and the next slot is tried; a thumbnail already
                    // copied stays in destDir.
                    progress.logWarning("Cannot consolidate " + slot.Source.FilePath + " caused an exception: " + ex.Message);
                }

                counter++;
            }
            // Reports the number of selected slots, including ones that failed or were not reached
            // after a cancel.
            nbMediaConsolidated = firstMediaSlots.Count;
        }

        public static String normalizePath(String path)
        {
            // new Uri needs an absolute path. LocalPath yields a local path, GetFullPath resolves
            // segments such as "..", and uppercasing makes comparisons case-insensitive, so
            // "c:\Media\" becomes "C:\MEDIA".
            return System.IO.Path.GetFullPath(new Uri(path).LocalPath)
                                  .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                                  .ToUpperInvariant();
        }

        public String browseForMediaFile(String title)
        {
            return ViewConstants.browseForFile(title, "", Constants.OPEN_FILE_FILTERS);
        }

        public void selectMultipleMediaFiles(int fromSlotId, ELM.View.IMainView view)
        {
            try
            {
                string[]? paths = ViewConstants.browseForFiles("", Constants.OPEN_FILE_FILTERS);

                // A null result ends the method without loading anything.
                if (paths == null)
                    return;

                WorkProgress progress = new WorkProgress();
                // Only a selection of more than one file gets a progress dialog. ShowDialog keeps
                // the calling thread in the dialog while the worker runs; for a single file the
                // caller joins the worker instead.
                ELM.View.WorkProgressForm? openFileProgressForm = paths.Length > 1 ? new ELM.View.WorkProgressForm(progress) : null;
                Thread workThread = new Thread(() => batchAddThread(fromSlotId, paths, progress, view));
                workThread.Start();
                if (openFileProgressForm != null)
                {
                    openFileProgressForm.ShowDialog();
                }
                else
                {
                    workThread.Join();
                }

                // Warnings are shown only when the load was not cancelled.
                if (progress.Warnings.Count > 0 && !progress.IsCancelled)
                {
                    ELM.View.WarningsWindow warningsWindow = new ELM.View.WarningsWindow("Warnings during stickers loading", progress.Warnings);
                    warningsWindow.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                view.EventHandler.onError(Localizer.errorTitle("Unable to load stickers", "Unable to load stickers"), ex);
            }
        }

        private void batchAddThread(int fromSlotId, string[] files, WorkProgress progress, ELM.View.IMainView view)
        {
            try
            {
                int count = 0;
                // Each file goes into the next empty slot from fromSlotId upward, occupied slots
                // are skipped, and the loop ends when either the files or the slots run out.
                for (int i = fromSlotId; i < NbSlots && count < files.Length; i++)
                {
                    // A cancel returns without the no-room message, but the finally block still
                    // ends progress.
                    if (progress.IsCancelled)
                        return;

                    MediaSlot slot = getSlot(i);
                    if (slot.Source == null)
                    {
                        progress.SubTitle = files[count] + " : loading sticker...";
                        progress.Percent = (int)((double)count / (double)files.Length * 100.0);
                        try
                        {
                            // The full path is also used as the slot name.
                            slot.setSourceFromPath(files[count], files[count], null, MediaSlot.ESourceChangeReason.updated, null);
                        }
                        catch (Exception ex)
                        {
                            progress.logWarning(Localizer.T("unable_to_load", "Unable to load") + " " + files[count] + ": " + ex.Message);
                        }
                        // count advances even when loading failed, so a failed file is not retried
                        // in a later slot.
                        count++;
                    }
                }
                int missing = files.Length - count;
                if (missing > 0)
                    view.EventHandler.onInfo(Localizer.T("sticker_no_room", "There was no room for all the selected stickers, did not load them all."), "");
            }
            catch (Exception ex)
            {
                view.EventHandler.onError(ELM.View.Localizer.errorTitle("Unable to load stickers", "Unable to load stickers"), ex);
            }
            finally
            {
                progress.end();
            }
        }

        class ThumbnailCreationInfo
        {
            public MediaSlot slot;
            public WorkProgress progress;
        }

        /// <summary>
        /// Also serves as its own lock; the head item stays in the queue while its thumbnail is
        /// being made.
        /// </summary>
        private Queue<ThumbnailCreationInfo> m_thumbnailQueue = new Queue<ThumbnailCreationInfo>();

        public void createThumbnailAsync(MediaSlot slot, WorkProgress progress)
        {
            lock (m_thumbnailQueue)
            {
                ThumbnailCreationInfo info = new ThumbnailCreationInfo { slot = slot, progress = progress };
                m_thumbnailQueue.Enqueue(info);
                // A count of 1 means the queue was empty and no worker is running. A running
                // worker keeps its current item queued, so Count stays at least 1 and no second
                // thread starts.
                if (m_thumbnailQueue.Count == 1)
                {
                    Thread t = new Thread(() => createThumbnailsInQueue());
                    t.Name = "Thumbnail creator";
                    t.IsBackground = true;
                    t.Start();
                }
            }
        }

        private void createThumbnailsInQueue()
        {
            bool done = false;
            while (!done)
            {
                ThumbnailCreationInfo info;
                // Peek rather than Dequeue keeps the item in the queue during createThumbnail,
                // which blocks a second worker from starting.
                lock (m_thumbnailQueue)
                    info = m_thumbnailQueue.Count > 0 ? m_thumbnailQueue.Peek() : null;

                if (info != null)
                {
                    createThumbnail(info);
                    lock (m_thumbnailQueue)
                    {
                        // Dequeue and the empty check share one lock, so an item enqueued after
                        // the queue empties sees Count 1 and starts a new worker instead of being
                        // missed.
                        m_thumbnailQueue.Dequeue();
                        done = m_thumbnailQueue.Count == 0;
                    }
                }
                else
                {
                    done = true;
                }
            }
        }

        private void createThumbnail(ThumbnailCreationInfo info)
        {
            MediaSlot slot = info.slot;
            WorkProgress progress = info.progress;
            try
            {
                // A cancelled request is skipped but still has its progress ended, and errors
                // become warnings so the worker moves on to the next item.
                if (progress.IsCancelled)
                    return;

                slot.loadThumbnail(progress);
            }
            catch (Exception ex)
            {
                progress.logWarning(ex.Message);
            }
            finally
            {
                progress.end();
            }
        }
        
    }
}
