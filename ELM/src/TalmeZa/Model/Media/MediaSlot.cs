/*
 * Holds the current media source of one numbered slot and creates it from a path whose prefix or
 * extension picks the source type. It shares per-size outputs among consumers by reference count.
 * Users call indicateInUse each pass; evaluate then plays, restarts or stops the source from the
 * highest speed and activation reported since the previous evaluate. evaluate also periodically
 * recreates a source with a recoverable error. Replacing the source releases the old one under the
 * lock shared with the manager, then raises SourceChange so that watchers and outputs rebind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;

namespace TalmeZa.Model.Media
{
    public class MediaSlot
    {
        #region Private members
        private MediaSource m_source;
        private int m_id;
        private int m_inUseCounter;
        /// <summary>
        /// These hold the maxima over all indicateInUse calls since the last evaluate and are reset
        /// to zero at its end.
        /// </summary>
        private double m_maxSpeedForThoseWhoUses;
        private double m_maxActivationForThoseWhoUses;

        private object m_lockObject;
        private MediaEventHandler m_eventHandler;
        private MediaManager m_manager;
        private FrameRateLimiter m_frameRateLimiter;
        private Dictionary<string, MediaSlotOutputInfo> m_outputs = new Dictionary<string, MediaSlotOutputInfo>();
        /// <summary>
        /// Set on every new source and every retry. A recoverable error is retried only once more
        /// than 10 s have passed since then.
        /// </summary>
        private DateTime m_lastErrorRecoverTime = DateTime.MinValue;

        private SubsystemStatus m_status = new SubsystemStatus();
        #endregion

        #region Constructor
        public MediaSlot(int id, object lockObject, MediaEventHandler eventHandler, MediaManager manager, FrameRateLimiter frameRateLimiter)
        {
            m_lockObject = lockObject;
            m_id = id;
            m_eventHandler = eventHandler;
            m_manager = manager;
            m_frameRateLimiter = frameRateLimiter;
        }
        #endregion

        #region Public properties
        public int Id
        {
            get
            {
                return m_id;
            }
        }

        public SubsystemStatus Status
        {
            get
            {
                return m_status;
            }
        }
        #endregion

        #region Source management
        public enum ESourceChangeReason
        {
            updated,
            errorRetry
        };

        public delegate void SourceChangeHandler(MediaSlot slot, ESourceChangeReason reason);
        public event SourceChangeHandler SourceChange;


        public MediaSource Source
        {
            get
            {
                return m_source;
            }
            set
            {
                setSource(value, ESourceChangeReason.updated);
            }
        }

        /// <summary>
        /// Assigning the instance already held releases it before storing it again, so callers pass
        /// a new source each time.
        /// </summary>
        private void setSource(MediaSource source, ESourceChangeReason reason)
        {
            try
            {
                lock (m_lockObject)
                {
                    if (m_source != null)
                    {
                        releaseSource(m_source);
                    }
                    m_source = source;
                    if (m_source != null)
                    {
                        // A new source reports to this slot's status and takes the manager's
                        // current mute flag.
                        m_source.Status.Parent = m_status;
                        m_source.AudioMuted = m_manager.AudioMuted;
                        m_source.setFrameRateLimiter(m_frameRateLimiter);
                        m_lastErrorRecoverTime = DateTime.Now;
                    }
                }

                // SourceChange is raised outside the lock, after the swap.
                if (SourceChange != null)
                {
                    try
                    {
                        SourceChange(this, reason);
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Media SourceChange error", e);
                    }
                }

                m_status.clearError();
            }
            catch (Exception e)
            {
                // On success the slot's error was cleared above. Any failure, including one from a
                // handler, is recorded as a warning and rethrown wrapped.
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.WARNING, "Error setting the source", e);
                throw new Exception("Error setting media slot's source", e);
            }
        }

        public void setSourceFromPath(string path, string name, ESourceChangeReason reason = ESourceChangeReason.updated)
        {
            MediaSource source = null;
            // Prefixes are tested in this order and the first match wins. A path that has no
            // prefix and no image extension becomes a video that reports through this slot's event
            // handler.
            if (isPathALiveSource(path))
            {
                source = new LiveMediaSource(path, name);
            }
            else if (isPathNDISource(path))
            {
                source = new NDIMediaSource(path);
            }
            else if (isPathATextSource(path))
            {
                source = new TextMediaSource(path, name);
            }
            else if (isPathAnimSource(path))
            {
                source = new Anim.AnimationMediaSource(path, name);
            }
            else if (isPathASpoutSource(path))
            {
                source = new SpoutMediaSource(path);
            }
            else if (isPathAnImage(path))
            {
                source = new ImageMediaSource(path);
            }
            else
            {
                source = new VideoMediaSource(path, m_eventHandler);
            }
            setSource(source, reason);
        }
        #endregion

        #region Output management
        private class MediaSlotOutputInfo
        {
            public int references;
            public MediaSlotOutput output;
        }

        public MediaSlotOutput acquireOutput(int width, int height)
        {
            lock (m_outputs)
            {
                // There is one output per distinct size. For example, two consumers asking for
                // 1920x1080 get the same instance, with references at 2.
                var key = keyForOutput(width, height);
                MediaSlotOutputInfo info;
                if (m_outputs.ContainsKey(key))
                {
                    info = m_outputs[key];
                }
                else
                {
                    var output = new MediaSlotOutput(this, width, height);
                    info = new MediaSlotOutputInfo();
                    info.references = 0;
                    info.output = output;
                    m_outputs[key] = info;
                }
                info.references++;
                return info.output; 
            }
        }

        public void releaseOutput(MediaSlotOutput output)
        {
            lock (m_outputs)
            {
                var key = keyForOutput(output.Width, output.Height);
                // The output must come from acquireOutput and still be held; the dictionary
                // indexer throws for a size with no entry.
                var info = m_outputs[key];
                if (info != null)
                {
                    info.references--;
                    // The last release disposes the output and removes its entry, so the next
                    // acquire of that size builds a new one.
                    if (info.references <= 0)
                    {
                        info.output.Dispose();
                        m_outputs.Remove(key);
                    }
                }
            }
        }
        #endregion

        #region Evaluation
        public void indicateInUse(double activation, double speed)
        {
            m_inUseCounter++;
            // Keeps the largest value; for example, calls with speeds 1.0 and 0.5 leave 1.0.
            m_maxSpeedForThoseWhoUses = speed > m_maxSpeedForThoseWhoUses ? speed : m_maxSpeedForThoseWhoUses;
            m_maxActivationForThoseWhoUses = activation > m_maxActivationForThoseWhoUses ? activation : m_maxActivationForThoseWhoUses;
        }

        public void evaluate()
        {
            // The field is read once, so all branches act on the same source.
            var source = m_source;
            if (source != null)
            {
                if (!source.Status.HasErrors)
                {
                    if (m_inUseCounter > 0)
                    {
                        source.PlayRate = m_maxSpeedForThoseWhoUses;
                        source.PlayActivation = m_maxActivationForThoseWhoUses;
                        source.play();
                    }
                    else if (m_outputs.Count > 0)
                    {
                        source.restart();
                    }
                    else
                    {
                        source.stop();
                    }
                }
                else if (source.IsErrorRecoverable)
                {
                    if ((DateTime.Now - m_lastErrorRecoverTime).TotalSeconds > 10)
                    {
                        m_lastErrorRecoverTime = DateTime.Now;
                        // Recreates the source from its own path and name, which releases the
                        // failed source and raises SourceChange with errorRetry.
                        setSourceFromPath(source.FilePath, source.Name, ESourceChangeReason.errorRetry);
                    }
                }
                else
                {
                    source.stop();
                }
            }
            // These are cleared on every call, so use must be indicated again before the next
            // evaluate, or the source falls back to restart or stop.
            m_maxSpeedForThoseWhoUses = 0;
            m_maxActivationForThoseWhoUses = 0;
            m_inUseCounter = 0;
        }

        private void releaseSource(MediaSource source)
        {
            if (source != null)
            {
                if (source.Type == MediaSourceType.video)
                {
                    // Captured for the pool task. Exceptions there are swallowed, and the slot
                    // continues without waiting for the task.
                    var oldSource = source;
                    // Video media may hang while stopping and releasing
                    Task.Run(() => {
                        try
                        {
                            oldSource.stop();
                            oldSource.Dispose();
                        }
                        catch { }
                    });
                }
                else
                {
                    source.stop();
                    source.Dispose();
                }
            }
        }
        #endregion

        #region Utilities
        private string keyForOutput(int width, int height)
        {
            return string.Format("{0}x{1}", width, height);
        }

        private bool isPathAnImage(string path)
        {
            var ext = Path.GetExtension(path).ToLower().Replace(".", "");
            // The part after '|' is split at ';', and "*." and spaces are stripped from each
            // entry. For example, "photo.JPEG" gives the extension "jpeg", which is in the list; a
            // path with no extension gives "", which is not.
            var availableExtensions = "Images (*.bmp, *.jpg, *.png, *.gif, *.tiff)|*.bmp;*.jpg;*.jpeg; *.jpe; *.jif; *.jfif; *.jfi;*.png;*.gif;*.tiff;*.tif".Split('|').Last().Split(';').Select(f => f.Replace("*.", "").Trim().ToLower()).ToList();
            return availableExtensions.Contains(ext);
        }

        private bool isPathALiveSource(string path)
        {
            return path.StartsWith(LiveMediaSource.LIVE_PREFIX);
        }

        private bool isPathNDISource(string path)
        {
            return path.StartsWith("@ndi");
        }

        private bool isPathATextSource(string path)
        {
            return path.StartsWith(TextMediaSource.TEXT_PREFIX);
        }

        private bool isPathAnimSource(string path)
        {
            return path.StartsWith(Anim.AnimationMediaSource.ANIMATION_PREFIX);
        }

        private bool isPathASpoutSource(string path)
        {
            return path.StartsWith("@spout");
        }

        #endregion
    }
}
