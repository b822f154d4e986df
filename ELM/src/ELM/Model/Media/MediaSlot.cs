/*
 * Holds one media source at a time and lets consumers share sized outputs of it. setSourceFromPath
 * turns a path into a concrete source, checking prefixes first and file extensions last. setSource
 * swaps that source in under the shared lock, releases the old one and then raises SourceChange,
 * which each MediaSlotOutput uses to rebuild its own output. Outputs are reference-counted per
 * size and slice key. Each cycle, users call indicateInUse and then evaluate applies the largest
 * requested speed and activation, or retries a failed source with a growing delay. A custom
 * thumbnail file, when set, takes precedence over the source's own thumbnail.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ELM.View;
using ELM.Model.Media.Anim;
using ELM.Model.Diagnostics;
using ELM.Model.Media.GLSL;
using System.Drawing;
using System.Xml;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Drawing.Imaging;
using ELM.View.Media;

namespace ELM.Model.Media
{
    public class MediaSlot
    {
        /// <summary>
        /// The one monitor window for this slot; showMonitor reuses it while it is open, and
        /// Monitor_Closed sets it back to null.
        /// </summary>
        private ELM.View.Media.MediaVideoMonitor m_openedMonitor = null;

        /// <summary>
        /// errorRetry rebuilds the same source after a failure; unlike updated, it keeps the custom
        /// thumbnail, skips thumbnail generation and sends no telemetry.
        /// </summary>
        public enum ESourceChangeReason { updated, errorRetry }

        public delegate ELM.View.Media.MediaVideoMonitor MonitorRequestedHandler(MediaSlot slot);
        public event MonitorRequestedHandler MonitorRequested;
        public void showMonitor()
        {
            // A second request focuses the open window instead of creating another.
            if (m_openedMonitor != null) { ViewConstants.makeSureWindowIsFocused(m_openedMonitor); return; }

            // The window comes from the MonitorRequested subscriber; with several subscribers, the
            // last one's return value is used.
            MediaVideoMonitor newWindow = MonitorRequested?.Invoke(this);
            m_openedMonitor = newWindow;
            // Without this handler the field would keep pointing at a closed window, and later
            // calls would only try to focus it.
            m_openedMonitor.Closed += Monitor_Closed;
            m_openedMonitor.Show();
        }


        private void Monitor_Closed(object sender, EventArgs e)
        {
            // Detach before clearing so the closed window no longer references this slot.
            m_openedMonitor.Closed -= Monitor_Closed;
            m_openedMonitor = null;
        }


        public delegate void SourceChangeHandler(MediaSlot slot, ESourceChangeReason reason);


        // Events declarations
        public event SourceChangeHandler SourceChange;

        /// <summary>
        /// lockObject is supplied by the caller and guards the source swap in setSource, so slots
        /// built with the same object swap their sources one at a time.
        /// </summary>
        public MediaSlot(int id, object lockObject, MediaEventHandler eventHandler, MediaManager manager, FrameRateLimiter frameRateLimiter)
        {
            m_lockObject = lockObject;
            m_id = id;
            m_eventHandler = eventHandler;
            m_manager = manager;
            m_frameRateLimiter = frameRateLimiter;
        }

        public int Id { get { return m_id;  } }

        public SubsystemStatus Status { get { return m_status; } }

       
        public MediaSource Source {
            set {
                // Assigning through the property counts as a user update, so any custom thumbnail
                // is dropped.
                setSource(value, ESourceChangeReason.updated);
             }
            get { return m_source;  }
        }

        /// <summary>
        /// Does the swap under m_lockObject, then raises SourceChange, clears the error and sends
        /// telemetry outside the lock. Any failure marks the slot status fatal and is rethrown
        /// wrapped.
        /// </summary>
        private void setSource(MediaSource source, ESourceChangeReason reason, string customBitmapPath = null)
        {
            try { 
            lock(m_lockObject)
                {

             

                    if (m_source != null)
                    { 
                        releaseSource(m_source);
                        // A retry, or a new custom path, keeps the user's thumbnail; only a plain
                        // update without a custom path clears it.
                        if (reason == ESourceChangeReason.updated && customBitmapPath == null)
                        {
                            m_customThumbnail = null;
                            m_customThumbnailPath = null;
                        }
                    }
                    m_source = source;
                    if (m_source != null)
                    {
                  
                        // Links the source's status under the slot's status.
                        m_source.Status.Parent = m_status;
                        // releaseSource removes this handler again when the source is replaced.
                        m_source.ThumbnailChange += M_source_ThumbnailChange;
                        m_source.AudioMuted = m_manager.AudioMuted;
                        m_source.setFrameRateLimiter(m_frameRateLimiter);
                        // Restarts the retry clock, so evaluate waits a full delay from now before
                        // retrying this source.
                        m_lastErrorRecoverTime = DateTime.Now;
                        if (reason != ESourceChangeReason.errorRetry)
                        {
                            // With loadNow false this only stores the path; loadThumbnail later
                            // reads it through CustomThumbnailPath.
                            if (customBitmapPath != null)
                                updateCustomBitmap(customBitmapPath, false);
                            // A fresh progress object for the new source; releaseSource has
                            // already marked the previous one as cancelled.
                            m_thumbnailProgress = new WorkProgress();
                            m_manager.createThumbnailAsync(this, m_thumbnailProgress);
                        }
                    }
                }
                // Raised outside the lock; handlers such as MediaSlotOutput's read Source again to
                // get the new output.
                if (SourceChange != null)
                {
                    try
                    {
                        SourceChange.Invoke(this, reason);
                    } catch (Exception exception)
                    {
                        throw new Exception(Log.T("sending the slot source changed event"), exception);
                    }
                }
                // Reached only after the swap and the event succeed, so an earlier error from a
                // failed swap is cleared.
                m_status.clearError();

                // Telemetry is limited to user updates with a source while the manager is not
                // loading; with a null manager the test still passes. Tracking errors are ignored.
                if (reason == ESourceChangeReason.updated && source != null && !(m_manager?.IsLoading == true))
                {
                    try
                    {
                        var props = new Dictionary<string, object>
                        {
                            ["type"] = source.Type.ToString().ToLowerInvariant(),
                        };
                        // Either name may be null, and only non-null values are added.
                        var (effName, effType) = ELM.Model.Diagnostics.Analytics.EffectTelemetry.Describe(source);
                        if (effName != null) props["effect_name"] = effName;
                        if (effType != null) props["effect_type"] = effType;
                        ELM.Model.Diagnostics.Analytics.Analytics.Track("SlotChange", props);
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                // Record the failure on the slot before rethrowing, so the status shows it even if
                // the caller handles the exception.
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.fatal, Log.T("Setting the source for a slot"), e);
                throw new Exception(Log.T("cue video source in the video subsystem"), e);
            }
        }

        private void M_source_ThumbnailChange(MediaSource source)
        {
            // Reports the slot's Thumbnail, not the source's, so a custom image still wins.
            ThumbnailChange?.Invoke(this, Thumbnail);
        }


        public string CustomThumbnailPath { get { return m_customThumbnailPath; } }

        /// <summary>
        /// With a path, loads it immediately, and a missing file throws to the caller. With null,
        /// clears the custom image and falls back to the source thumbnail. ThumbnailChange fires
        /// only when loadNow is true.
        /// </summary>
        public void updateCustomBitmap(string path, Boolean loadNow = true)
        {
            m_customThumbnailPath = path;
            if (loadNow) {
                if (path != null)
                {
                    m_customThumbnail = loadCustomThumbnail(m_customThumbnailPath);
            
                }
                else
                {
                    m_customThumbnail = null;
                    // Generation is requested only when the source has no thumbnail of its own to
                    // fall back to.
                    if (Source != null && Source.Thumbnail == null)
                    {
                        m_thumbnailProgress = new WorkProgress();
                        m_manager.createThumbnailAsync(this, m_thumbnailProgress);
                    }
                }
                // Signal image updated
                ThumbnailChange?.Invoke(this, Thumbnail);
            }
  

        }
        // Events declarations
        public event EventHandler<BitmapSource> ThumbnailChange;

        /// <summary>
        /// Replaces the image without touching CustomThumbnailPath, so a later loadThumbnail may
        /// reload it from that path.
        /// </summary>
        public void setCustomThumbnail(BitmapSource bitmap)
        {
            m_customThumbnail = bitmap;
            ThumbnailChange?.Invoke(this, Thumbnail);
        }
        public BitmapSource Thumbnail
        {
            // The custom image takes precedence; with no source and no custom image this is null.
            get { return m_customThumbnail ?? Source?.Thumbnail; }
        }

        /// <summary>
        /// Tries the custom file first; if that is unset or fails, asks the source to load its own
        /// thumbnail. Only image and video sources are handled here.
        /// </summary>
        public void loadThumbnail(WorkProgress progress)
        {
            var source = Source;
            if (source != null)
            {
                if (CustomThumbnailPath != null)
                {
                    try
                    {
                        // Any load error is swallowed and the source thumbnail is used instead.
                        m_customThumbnail = loadCustomThumbnail(CustomThumbnailPath);
                        ThumbnailChange?.Invoke(this, Thumbnail);
                    }
                    catch
                    {
                        // Clear the stored bitmap so we fall through to the source.
                        m_customThumbnail = null;
                    }
                }
                if (m_customThumbnail == null) 
                {
                    // Other source types get no thumbnail from this method.
                    if (source is ImageMediaSource)
                    {
                        (source as ImageMediaSource).loadThumbnail(progress);
                    }
                    else if (source is VideoMediaSource)
                    {
                        (source as VideoMediaSource).loadThumbnail(progress);
                    }
                }

            }
        }


        /// <summary>
        /// Loads the file as 24-bit RGB, resizes it within a limit of 256 and converts it for WPF.
        /// Both bitmaps are disposed on success or failure.
        /// </summary>
        private BitmapSource loadCustomThumbnail(String path)
        {
            Bitmap originalBitmap = null; 
            try
            {
                // A missing file becomes a localized error naming the path.
                if (!System.IO.File.Exists(path))
                {
                    throw new Exception(Localizer.T("The file '%@' is not available", path));
                }
                else
                {
                    originalBitmap = BitmapHelpers.fromFile(path, PixelFormat.Format24bppRgb);
                }
            
                // The resize and the conversion both use these restrained dimensions.
                var restrainedSize = BitmapHelpers.restrainSize(originalBitmap.Width, originalBitmap.Height, 256);
                using (var resized = BitmapHelpers.resize(originalBitmap, restrainedSize.Width, restrainedSize.Height))
                {
                    return BitmapHelpers.convertToBitmapSource(resized, restrainedSize.Width);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Disposed even when resizing or conversion throws.
                if (originalBitmap != null) originalBitmap.Dispose();
            }
        }





        /// <summary>
        /// Builds a new source from the other slot's path, name and configuration rather than
        /// sharing its instance, and carries over its custom thumbnail path.
        /// </summary>
        public void copySourceFrom(MediaSlot slot)
        {
            setSourceFromPath(slot.Source.FilePath, slot.Source.Name, slot.Source.ConfigurationData, ESourceChangeReason.updated, slot.CustomThumbnailPath);
        }
        public void setSourceFromPath(String path, String name, XmlNode config = null, ESourceChangeReason reason = ESourceChangeReason.updated, String customBitmapPath = null)
        {
            // An empty or null path clears the slot; any other path always produces a source.
            switch (path)
            {
                case "":
                case null:
                    setSource(null, reason, customBitmapPath);
                    break;
                default:
                    MediaSource source = null;
                    // Prefixed pseudo-paths are tested before file extensions, so they are never
                    // treated as files. Anything that matches nothing becomes a VideoMediaSource.
                    if (isPathALiveSource(path)) source = new LiveMediaSource(path, name, config);
                    else if (isPathAScreenCaptureSource(path)) source = new ScreenCaptureMediaSource(path, config);
                    else if (isPathAColorAnalyzerSource(path)) source = new ColorAnalyzerMediaSource(path, config);
                    else if (isPathNDISource(path)) source = new NDIMediaSource(path, config);
                    else if (isPathATextSource(path)) source = new TextMediaSource(path, name);
                    else if (isPathAnimSource(path)) source = new AnimationMediaSource(path, name);
                    else if (isPathASpoutSource(path)) source = new SpoutMediaSource(path, config);
                    else if (isPathADMXMapSource(path)) source = new DMXMapMediaSource(path, config);
                    else if (isPathAGLSLSource(path)) source = new GLSLMediaSource(path, m_manager.DateTimeManager, m_manager.AudioInput);
                    else if (isPathACompositeSource(path)) source = new CompositeMediaSource(path, m_manager);
                    else if (isPathAGifImage(path))
                        try
                        {
                            // A .gif that is not animated raises NotAnimatedGifException and is
                            // opened as a still image.
                            source = new AnimatedGifMediaSource(path, config); // Try both animated and not
                        }
                        catch (AnimatedGifMediaSource.NotAnimatedGifException)
                        {
                            source = new ImageMediaSource(path, config); // Not gif .. try image source
                        }
                    else if (isPathAnImage(path)) source = new ImageMediaSource(path, config); 
                    else source = new VideoMediaSource(path, m_eventHandler, config);
                    

                    // customBitmapPath is passed on so that copySourceFrom keeps the copied slot's
                    // thumbnail.
                    setSource(source, reason, customBitmapPath);
                    break;
            }
        }

        private Boolean isPathAGifImage(String path)
        {
            // Case-insensitive, so "a.GIF" matches.
            return Path.GetExtension(path).ToLowerInvariant() == ".gif";
        }
        
        private Boolean isPathAnImage(String path)
        {
            var extension = Path.GetExtension(path).ToLowerInvariant().Replace(".","", StringComparison.Ordinal);
            // Only the part after the '|' of the image filter is used. Entries are trimmed, so the
            // spaces after some semicolons do no harm.
            var imageExtensions = Constants.OPEN_IMAGE_FILTER.Split('|').Last().Split(';').Select(f => f.Replace("*.", "", StringComparison.Ordinal).Trim().ToLowerInvariant());
            // For a filter ending in "|*.png; *.jpg", the list is png and jpg, so "photo.PNG"
            // gives "png" and matches.
            return imageExtensions.ToList().Contains(extension);
        }

        private Boolean isPathALiveSource(String path)
        {
            // Prefix checks are ordinal and case-sensitive.
            return path.StartsWith(LiveMediaSource.LIVE_PREFIX, StringComparison.Ordinal);
        }

        private Boolean isPathAScreenCaptureSource(String path)
        {
            return path.StartsWith(ScreenCaptureMediaSource.PREFIX, StringComparison.Ordinal);
        }

        private Boolean isPathAColorAnalyzerSource(String path)
        {
            return path.StartsWith(ColorAnalyzerMediaSource.PREFIX, StringComparison.Ordinal);
        }

        private Boolean isPathNDISource(String path)
        {
            return path.StartsWith(NDIMediaSource.NDI_PREFIX, StringComparison.Ordinal);
        }

        private Boolean isPathATextSource(String path)
        {
            return path.StartsWith(TextMediaSource.TEXT_PREFIX, StringComparison.Ordinal);
        }

        private Boolean isPathAnimSource(String path)
        {
            return path.StartsWith(AnimationMediaSource.ANIMATION_PREFIX, StringComparison.Ordinal);
        }

        private Boolean isPathASpoutSource(String path)
        {
            return path.StartsWith(SpoutMediaSource.SPOUT_PREFIX, StringComparison.Ordinal);
        }

        private Boolean isPathADMXMapSource(String path)
        {
            return path.StartsWith(DMXMapMediaSource.DMXMAP_PREFIX, StringComparison.Ordinal);
        }

        private Boolean isPathAGLSLSource(String path)
        {
            return path.StartsWith(GLSLMediaSource.GLSL_PREFIX, StringComparison.Ordinal);
        }

        private Boolean isPathACompositeSource(String path)
        {
            return path.StartsWith(CompositeMediaSource.COMPOSITE_PREFIX, StringComparison.Ordinal);
        }

        public MediaSlotOutput acquireOutput(int width, int height)
        {
            // -1 means no slice: one plain output of the given size.
            return acquireOutput(width, height, -1);
        }

        /// <summary>
        /// Equal requests share one MediaSlotOutput. Two calls for 640x480 return the same instance
        /// with a reference count of 2. Each call needs a matching releaseOutput.
        /// </summary>
        public MediaSlotOutput acquireOutput(int width, int height, int sliceIndex)
        {
            if (sliceIndex >= 0)
            {
                // The slice is dropped before the key is built, so slice requests to a source
                // without slice support share the plain WxH output.
                if (!(m_source?.SupportsSliceOutput ?? false))
                    sliceIndex = -1; 
            }

            // m_outputs has its own lock, separate from the source-swap lock.
            lock(m_outputs)
            {
                var key = keyForOutput(width, height, sliceIndex);
                MediaSlotOutputInfo outputInfo;
                if (m_outputs.ContainsKey(key))
                {
                    outputInfo = m_outputs[key];
                } else
                {
                    MediaSlotOutput newOutput = new MediaSlotOutput(this, width, height, sliceIndex);
                    outputInfo = new MediaSlotOutputInfo();
                    outputInfo.references = 0;
                    outputInfo.output = newOutput;
                    m_outputs[key] = outputInfo;
                }
                outputInfo.references++;
                return outputInfo.output;
            }
        }

        public void releaseOutput(MediaSlotOutput output)
        {
            lock(m_outputs)
            {
                // The key is rebuilt from the output's own values, which hold the
                // already-downgraded slice index, so it matches the key used at acquisition.
                var key = keyForOutput(output.Width, output.Height, output.SliceIndex);
                var outputInfo = m_outputs[key];
                if (outputInfo != null)
                {
                    outputInfo.references--;
                    // The last release disposes the output, which detaches it from SourceChange,
                    // and removes the entry.
                    if (outputInfo.references <= 0)
                    {
                        outputInfo.output.Dispose();
                        m_outputs.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a shared output with the number of holders that have not released it yet.
        /// </summary>
        class MediaSlotOutputInfo
        {
            public int references;
            public MediaSlotOutput output;
        }

        /// <summary>
        /// Called by each user before evaluate in a cycle, and keeps the largest values. Users
        /// asking for (activation 0.5, speed 1.0) and (1.0, 0.5) yield activation 1.0 and speed
        /// 1.0.
        /// </summary>
        public void indicateInUse(double activation, double speed)
        {
            m_inUseCounter++;
            m_maxSpeedForThoseWhoUses = speed > m_maxSpeedForThoseWhoUses ? speed : m_maxSpeedForThoseWhoUses;
            m_maxActivationForThoseWhoUses = activation > m_maxActivationForThoseWhoUses ? activation : m_maxActivationForThoseWhoUses;
        }

        /// <summary>
        /// Runs once per cycle on a snapshot of the source. A healthy source plays, restarts or
        /// stops by demand. A recoverable error rebuilds the source after the backoff delay. Any
        /// other error stops it.
        /// </summary>
        public void evaluate()
        {
            var source = m_source;
            if (source != null)
            {
 
                if (!source.Status.HasErrors)
                {
                    // Healthy: clear the retry streak once we've been running
                    // error-free for longer than the maximum backoff, so a
                    // source that ran for a while before failing doesn't
                    // inherit a stale streak on its next failure.
                    if (m_healthySinceTime == DateTime.MinValue) m_healthySinceTime = DateTime.Now;
                    // After 120 healthy seconds the retry streak resets, and the next failure
                    // waits only 10 seconds.
                    if ((DateTime.Now - m_healthySinceTime).TotalSeconds > MaxRetryDelaySeconds)
                        m_consecutiveErrorRetries = 0;
                    // At least one user this cycle: play with the largest requested rate and
                    // activation.
                    if (m_inUseCounter > 0)
                    {
                        source.RequestedPlayRate = m_maxSpeedForThoseWhoUses;
                        source.PlayActivation = m_maxActivationForThoseWhoUses;
                        source.play();
                    }
                    else
                    {

                        // Unused but still holding outputs: the source is restarted; with no
                        // outputs it is stopped.
                        if (m_outputs.Count > 0)
                        {
                            source.restart();
                        }
                        else
                        {
                            source.stop();
                        }

                    }
                } else if (source.IsErrorRecoverable)
                {
                    TimeSpan secondsSinceLastError = DateTime.Now - m_lastErrorRecoverTime;
                    // Any error ends the healthy run, so the streak reset has to start timing
                    // again.
                    m_healthySinceTime = DateTime.MinValue;
                    // With a streak of 2, the next retry waits 40 seconds after the previous
                    // attempt.
                    if (secondsSinceLastError.TotalSeconds > this.retryDelaySeconds())
                    {
                        m_lastErrorRecoverTime = DateTime.Now;
                        m_consecutiveErrorRetries++;
                        // Rebuilds from the same path as errorRetry; setSource also resets
                        // m_lastErrorRecoverTime.
                        setSourceFromPath(source.FilePath, source.Name, source.ConfigurationData, ESourceChangeReason.errorRetry);
                    }
                } else
                {
                    // A non-recoverable error is never retried; the source stays stopped until a
                    // new source is set.
                    source.stop();
                }

            }

            // Reset every cycle, so a user that stops calling indicateInUse no longer affects
            // playback.
            m_maxSpeedForThoseWhoUses = 0;
            m_maxActivationForThoseWhoUses = 0;
            m_inUseCounter = 0;
        }

        /// <summary>
        /// Detaches the old source and stops and disposes it. Video files do this on a background
        /// task that ignores errors; other types do it synchronously.
        /// </summary>
        private void releaseSource(MediaSource source)
        {
            if (source != null)
            {
                source.ThumbnailChange -= M_source_ThumbnailChange;
                if (source.Type == MediaSourceType.video && source.SubType == MediaSourceSubType.file)
                {
                    // The task captures this local, so the caller may already hold the new source
                    // while the old one is shutting down.
                    MediaSource oldSource = source;
                    Task.Run(() =>
                    {
                        // Run stop and Dispose in a separate thread to avoid UI blocking
                        try
                        {
                            oldSource.stop();
                            oldSource.Dispose();
                        }
                        catch
                        {
                        }
                    });
                } else
                {
                    source.stop();
                    source.Dispose();
                }

            }
            // Cancels thumbnail work started for the old source; this runs even when source is
            // null.
            m_thumbnailProgress.IsCancelled = true;
        }

        /// <summary>
        /// 640x480 with no slice gives "640x480"; with slice 2 it gives "640x480::2". Invariant
        /// culture keeps the digits stable across locales.
        /// </summary>
        private string keyForOutput(int width, int height, int sliceIndex = -1)
        {
            if (sliceIndex >= 0) {
                return string.Format(CultureInfo.InvariantCulture, "{0}x{1}::{2}", width, height, sliceIndex );
            }
            return string.Format(CultureInfo.InvariantCulture, "{0}x{1}", width, height);
        }
        /// <summary>
        /// Shared outputs by size and slice key, guarded by lock(m_outputs).
        /// </summary>
        private Dictionary<string, MediaSlotOutputInfo> m_outputs = new Dictionary<string, MediaSlotOutputInfo>();
        private int m_id;
        /// <summary>
        /// Number of indicateInUse calls since the last evaluate.
        /// </summary>
        private int m_inUseCounter = 0;

        // Error-retry streak. Consecutive failed recovery attempts double the
        // wait before the next one (MinRetryDelaySeconds .. MaxRetryDelaySeconds)
        // so a slot that keeps failing to load doesn't churn out retries
        // every few seconds forever. The streak resets once the source has
        // stayed healthy for longer than MaxRetryDelaySeconds.
        private int m_consecutiveErrorRetries = 0;
        /// <summary>
        /// Time of the last source swap or retry, used by evaluate to space out retries.
        /// </summary>
        private DateTime m_lastErrorRecoverTime = DateTime.MinValue;
        /// <summary>
        /// MinValue means no healthy run is being timed; the first healthy evaluate starts it.
        /// </summary>
        private DateTime m_healthySinceTime = DateTime.MinValue;
        internal const double MinRetryDelaySeconds = 10;
        internal const double MaxRetryDelaySeconds = 120;

        /// <summary>
        /// Doubles the delay from 10 seconds and caps it at 120: 0 gives 10, 1 gives 20, 2 gives
        /// 40, 3 gives 80 and 4 gives 120. The shift is capped at 8.
        /// </summary>
        internal static double retryDelaySeconds(int consecutiveRetries)
        {
            if (consecutiveRetries <= 0) return MinRetryDelaySeconds;
            return Math.Min(MinRetryDelaySeconds * (1 << Math.Min(consecutiveRetries, 8)), MaxRetryDelaySeconds);
        }

        private double retryDelaySeconds()
        {
            return retryDelaySeconds(m_consecutiveErrorRetries);
        }

        /// <summary>
        /// Maxima collected by indicateInUse and cleared at the end of evaluate.
        /// </summary>
        private double m_maxSpeedForThoseWhoUses = 0;
        private double m_maxActivationForThoseWhoUses = 0;

        private object m_lockObject;
        private MediaEventHandler m_eventHandler;
        private MediaManager m_manager;
        private FrameRateLimiter m_frameRateLimiter;
    

        /// <summary>
        /// Starts non-null so releaseSource can cancel it before any thumbnail work has begun.
        /// </summary>
        private WorkProgress m_thumbnailProgress = new WorkProgress();
        private String m_customThumbnailPath;
        /// <summary>
        /// Overrides the source thumbnail while non-null; cleared on user updates without a custom
        /// path.
        /// </summary>
        private BitmapSource m_customThumbnail;
        private MediaSource m_source;
        /// <summary>
        /// The slot's status; each attached source's status is parented to it.
        /// </summary>
        private SubsystemStatus m_status = new SubsystemStatus();


    }
}
