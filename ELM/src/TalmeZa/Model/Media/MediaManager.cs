/*
 * Owns a fixed set of 99 media slots, the DirectShow event handlers they share and an optional
 * OpenGL context. It also handles project persistence and bulk slot moves. The constructor spreads
 * the slots across ceil(99 / MAX_PLAYERS) event handlers and loads default sources into the first
 * slots. save and load write and read file sources as paths relative to BaseDir, so BaseDir must
 * be set to an absolute directory before either is called. evaluate forwards to every slot and
 * creates the GL context on its first call; stop clears all slots and then ends the handler
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;

namespace TalmeZa.Model.Media
{
    public class MediaManager
    {
        #region Private members

        private object m_lockObject;
        private string m_baseDir;
        private List<MediaSlot> m_slots = new List<MediaSlot>();
        private MediaEventHandler[] m_eventHandlers;
        private SubsystemStatus m_status = new SubsystemStatus();
        private BriroRex.GLContext m_glContext;
        private SubsystemStatus m_glStatus = new SubsystemStatus();
        private bool m_audioMuted = true;

        #endregion

        #region Constructor
        public MediaManager(object lockObject, FrameRateLimiter frameRateLimiter)
        {
            m_lockObject = lockObject;
            m_glStatus = new SubsystemStatus();
            m_glStatus.Parent = m_status;

            // 99 slots at 62 players per handler gives ceil(1.597) = 2 handlers.
            m_eventHandlers = new MediaEventHandler[(int)Math.Ceiling((double)99 /
                (double)MediaEventHandler.MAX_PLAYERS)];
            for (var i = 0; i < m_eventHandlers.Length; i++)
            {
                m_eventHandlers[i] = new MediaEventHandler();
            }
            try
            {
                // If this fails, only a warning is recorded; m_glContext stays null and evaluate
                // skips creating it.
                m_glContext = new BriroRex.GLContext();
            }
            catch (Exception e)
            {
                m_glStatus.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.WARNING, "OpenGL not available. Cannot find GLContext.", e);
            }

            for (var i = 0; i < 99; i++)
            {
                // Integer division assigns slots 0–61 to handler 0 and slots 62–98 to handler 1,
                // which keeps each handler within its wait-handle limit.
                var handler = m_eventHandlers[i / MediaEventHandler.MAX_PLAYERS];
                var media = new MediaSlot(i, lockObject, handler, this, frameRateLimiter);
                media.Status.Parent = m_status;
                m_slots.Add(media);
            }

            try
            {
                // Slots 0 to 3 get a text source and three animations. An exception stops at the
                // failing slot and leaves the slots after it empty.
                getSlot(0).setSourceFromPath(TextMediaSource.create("Welcome in ELM!", "Segoe UI"), "");
                getSlot(1).setSourceFromPath(Anim.AnimationMediaSource.create(Anim.AnimationMediaSource.EAnimation.circle), "");
                getSlot(2).setSourceFromPath(Anim.AnimationMediaSource.create(Anim.AnimationMediaSource.EAnimation.hline), "");
                getSlot(3).setSourceFromPath(Anim.AnimationMediaSource.create(Anim.AnimationMediaSource.EAnimation.vline), "");
            }
            catch { }
        }
        #endregion

        #region Public properties

        
        public string BaseDir
        {
            get
            {
                return m_baseDir;
            }
            set
            {
                m_baseDir = value;
                // The trailing separator makes a Uri built from this a directory base, so relative
                // paths resolve inside it. For example, "C:\proj" becomes "C:\proj\", and
                // "C:\proj\clips\a.mp4" is then saved as "clips/a.mp4".
                if (!m_baseDir.EndsWith("/") && !m_baseDir.EndsWith("\\"))
                {
                    m_baseDir += "\\";
                }
            }
        }

        
        public void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "audioMuted", AudioMuted);
            var medias = XmlHelpers.createChild(node, "slots");
            var baseDir = new Uri(BaseDir);

            foreach (var m in m_slots)
            {
                // Empty slots are not written, so load leaves them empty after clearSlots.
                if (m.Source == null) continue;
                try
                {
                    saveSlot(XmlHelpers.createChild(medias, "slot"), m, baseDir);
                }
                catch (Exception e)
                {
                    // Any failure in one slot aborts the whole save, and the slot id is added to
                    // the message.
                    throw new Exception("Error saving media #" + m.Id, e);
                }
            }
        }

        private void saveSlot(XmlNode node, MediaSlot slot, Uri projectDir)
        {
            XmlHelpers.setAttribute(node, "id", slot.Id);
            XmlHelpers.setAttribute(node, "name", slot.Source.Name);
            var source = XmlHelpers.createChild(node, "source");

            if (slot.Source.Type == MediaSourceType.live ||
                slot.Source.Type == MediaSourceType.text ||
                slot.Source.Type == MediaSourceType.animation ||
                slot.Source.Type == MediaSourceType.spout ||
                slot.Source.Type == MediaSourceType.ndi)
            {
                // store as this to be able to load it
                XmlHelpers.setAttribute(source, "relativePath", slot.Source.FilePath);
            }
            else
            {
                try
                {
                    var sourceFile = new Uri(slot.Source.FilePath);
                    // MakeRelativeUri escapes characters such as spaces, and they are unescaped
                    // again before storing. For example, "clips/my%20clip.mp4" is stored as
                    // "clips/my clip.mp4".
                    var relative = projectDir.MakeRelativeUri(sourceFile);
                    XmlHelpers.setAttribute(source, "relativePath", Uri.UnescapeDataString(relative.ToString()));
                }
                catch (UriFormatException e)
                {
                    // Only URI format errors are rewrapped here; other exceptions reach save's
                    // wrapper unchanged.
                    throw new Exception("The path contains invalid characters: " + slot.Source.FilePath + ". Try saving your media under another name.", e);
                }
            }

            // The type is stored as the enum's integer value, which loadSlot compares against the
            // same enum.
            XmlHelpers.setAttribute(source, "type", (int)slot.Source.Type);
        }

        
        public void load(XmlNode node, WorkProgress progress)
        {
            if (progress.IsCancelled) return;

            // A missing attribute loads as muted, which matches the manager's initial state.
            AudioMuted = XmlHelpers.getOptionalAttributeAsBool(node, "audioMuted", true);

            var medias = XmlHelpers.getMandatoryChild(node, "slots");
            var baseDir = new Uri(BaseDir);

            progress.SubTitle = "Preparing media...";
            // All slots are emptied first, so any slot absent from the file ends up empty.
            clearSlots();

            // Progress counts every child node, slot or not. The warning number i + 1 is therefore
            // the child's position, not the slot id.
            var completed = (double)medias.ChildNodes.Count;
            var i = 0.0;
            foreach (XmlNode n in medias.ChildNodes)
            {
                // Cancelling returns with the slots loaded so far and the rest empty.
                if (progress.IsCancelled) return;
                if (n.Name == "slot")
                {
                    try
                    {
                        loadSlot(n, baseDir, progress);
                    }
                    catch (Exception ex)
                    {
                        progress.logWarning(String.Format("Error loading media #{0}: {1}", i + 1, Constants.formatException(ex, " > ") + ". Stack: " + Constants.formatStackTrace(ex, " > ")));
                    }
                }
                i++;
                progress.Percent = (int)(i / completed * 100);
            }
        }

        private void loadSlot(XmlNode node, Uri projectDir, WorkProgress progress)
        {
            var i = XmlHelpers.getMandatoryAttributeAsInt(node, "id");
            // Ids outside 0..NbSlots-1 are rejected here instead of being mapped to slot 0 by
            // getSlot.
            if (i < 0 || i >= m_slots.Count)
                throw new Exception("Bad slot's id: " + i);

            var source = XmlHelpers.getMandatoryChild(node, "source");
            var path = XmlHelpers.getMandatoryAttributeAsString(source, "relativePath");
            var type = XmlHelpers.getMandatoryAttributeAsInt(source, "type");
            var name = "";
            string filePath = "";

            try
            {
                if (type == (int)MediaSourceType.live ||
                    type == (int)MediaSourceType.text ||
                    type == (int)MediaSourceType.animation ||
                    type == (int)MediaSourceType.spout ||
                    type == (int)MediaSourceType.ndi)
                {
                    filePath = path;
                    name = filePath;
                }
                else
                {
                    // Resolving against the directory base turns the stored relative path back
                    // into an absolute one, and LocalPath gives its file-system form.
                    var sourceFile = new Uri(projectDir, path);
                    filePath = sourceFile.LocalPath;
                    name = Path.GetFileName(filePath);
                }
            }
            catch (Exception e)
            {
                // A path that cannot be resolved skips only this slot, with a warning. Errors
                // while creating the source are rethrown instead, and load logs them.
                progress.logWarning("Ignoring media with path: " + path + ". Error: " + Constants.formatException(e, " > "));
                return;
            }
            try
            {
                // A saved name overrides the derived one. Without it, a prefixed source is named
                // by its path and a file by its file name.
                name = XmlHelpers.getOptionalAttributeAsString(node, "name", name);
                progress.SubTitle = "Loading media " + name + "...";
                getSlot(i).setSourceFromPath(filePath, name);
            }
            catch (Exception e)
            {
                throw new Exception("Error setting media's source from path: " + filePath,  e);
            }
        }

        public SubsystemStatus Status
        {
            get
            {
                return m_status;
            }
        }

        public delegate void AudioMutedChangedHandler(MediaManager manager);
        public event AudioMutedChangedHandler AudioMutedChanged;

        public bool AudioMuted
        {
            get
            {
                return m_audioMuted;
            }
            set
            {
                // Only a real change pushes the flag to every current source and raises
                // AudioMutedChanged. Sources attached later take the flag in MediaSlot.setSource.
                if (m_audioMuted == value) return;
                m_audioMuted = value;
                foreach (var slot in m_slots)
                {
                    var source = slot.Source;
                    if (source == null) continue;
                    source.AudioMuted = m_audioMuted;
                }
                if (AudioMutedChanged != null)
                {
                    AudioMutedChanged(this);
                }
            }
        }


        #endregion

        #region Media access
        public int NbSlots
        {
            get { return m_slots.Count; }
        }

        public List<MediaSlot> Slots
        {
            // Returns the live list, not a copy.
            get { return m_slots; }
        }

        public MediaSlot getSlot(int index)
        {
            // Out-of-range indexes map to slot 0 instead of throwing. For example, getSlot(-1) and
            // getSlot(99) both return slot 0.
            if (index < 0 || index >= m_slots.Count)
            {
                index = 0;
            }
            return m_slots[index];
        }
        #endregion

        #region Public methods
        
        private bool m_isFirstEvaluate = true;
        public void evaluate()
        {
            // The GL context is created on the first evaluate call, not in the constructor. A
            // failure records a warning and is not retried, because the flag is cleared either
            // way.
            if (m_isFirstEvaluate)
            {
                if (m_glContext != null)
                {
                    try
                    {
                        m_glContext.Create();
                    }
                    catch (Exception e)
                    {
                        m_glStatus.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.WARNING, "OpenGL not available", e);
                    }
                }
                m_isFirstEvaluate = false;
            }
            foreach (MediaSlot media in m_slots)
            {
                media.evaluate();
            }
        }

        public void stop()
        {
            // Sources are released before the handler threads are ended.
            clearSlots();
            foreach (MediaEventHandler handler in m_eventHandlers)
            {
                handler.stop();
            }
        }

        /// <summary>
        /// Shifts sources up one slot, from the last slot down to index + 1, so slot index ends up
        /// empty and the last slot's previous source is released. Sources are recreated from their
        /// path and name rather than moved as objects.
        /// </summary>
        public void insertEmptySourceAt(int index, WorkProgress progress)
        {
            try
            {
                double max = NbSlots - index - 2;
                var count = 1;
                for (var i = NbSlots - 1; i > index; --i)
                {
                    if (progress.IsCancelled) break;
                    var fromSlot = getSlot(i - 1);
                    var toSlot = getSlot(i);
                    if (fromSlot.Source != null)
                    {
                        // Path and name are read before clearing, because assigning null releases
                        // and disposes the old source.
                        var path = fromSlot.Source.FilePath;
                        var name = fromSlot.Source.Name;
                        fromSlot.Source = null;
                        toSlot.setSourceFromPath(path, name);
                    }
                    else if (toSlot.Source != null)
                    {
                        // An empty source slot makes its target empty too, so gaps keep their
                        // place in the shift.
                        toSlot.Source = null;
                    }
                    count++;
                    progress.Percent = (int)(count / max * 100);
                }
            }
            catch (Exception e)
            {
                // Any failure stops the shift where it is and leaves slots partly moved;
                // progress.end runs in every case.
                progress.logWarning(e.Message);
            }
            finally
            {
                progress.end();
            }
        }

        /// <summary>
        /// Shifts sources down one slot from index onwards. The source at index is released and
        /// replaced, and the last slot ends up empty.
        /// </summary>
        public void removeSourceAt(int index, WorkProgress progress)
        {
            try
            {
                double max = NbSlots - index - 2;
                var count = 1;
                for (var i = index; i < NbSlots - 1; ++i)
                {
                    if (progress.IsCancelled) break;
                    var fromSlot = getSlot(i + 1);
                    var toSlot = getSlot(i);
                    if (fromSlot.Source != null)
                    {
                        var path = fromSlot.Source.FilePath;
                        var name = fromSlot.Source.Name;
                        fromSlot.Source = null;
                        toSlot.setSourceFromPath(path, name);
                    }
                    else if (toSlot.Source != null)
                    {
                        toSlot.Source = null;
                    }
                    count++;
                    progress.Percent = (int)(count / max * 100);
                }
            }
            catch (Exception e)
            {
                progress.logWarning(e.Message);
            }
            finally
            {
                progress.end();
            }
        }

        #endregion

        #region Private methods
        public void clearSlots()
        {
            foreach (var slot in m_slots)
            {
                try
                {
                    // Each slot is cleared on its own, so an exception from one slot's release
                    // does not stop the rest from being cleared.
                    slot.Source = null;
                }
                catch { }
            }
        }
        #endregion
    }
}
