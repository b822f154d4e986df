/*
 * Plays a video file through a VLC frame source and exposes its frames, duration, position and
 * status as a MediaSource. The constructor opens the file and attaches event handlers. When the
 * file has audio, it routes the audio into an AudioGrabber tap. Any failure is stored in Status
 * instead of thrown, so members cope with a missing source. play, restart and stop turn the
 * transform configuration (time offset and speed) into a start position, seeks and a play rate.
 * Dispose detaches the handlers before releasing the source and the audio.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Media;
using System.Xml;
using System.Runtime;
using ELM.Model.Media.Vlc;
using ELM.View;

namespace ELM.Model.Media
{
    public sealed class VideoMediaSource : MediaSource, IDisposable
    {
        private BitmapTransformSource m_bitmapTransformSource;
        private string m_path;
        private VlcFileFrameSource m_source;
        private AudioGrabber m_audioGrabber;
        /// <summary>
        /// Last mute state pushed to the grabber and the tap. Null means none has been applied yet,
        /// and play() acts only when AudioMuted differs from it.
        /// </summary>
        private bool? m_lastAudioMuted;
        /// <summary>
        /// Set only by errors raised during processing, so IsErrorRecoverable stays false for
        /// errors stored by the constructor.
        /// </summary>
        private bool m_isErrorRecoverable;
        private BitmapSource m_thumbnail;
        private double m_playActivation = 1.0;
        private double m_playRate = 1.0;
        /// <summary>
        /// Time offset last seeked to while playing at speed 0. stop and restart set it to -1, so
        /// the next such play() treats the offset as changed.
        /// </summary>
        private double m_lastTimeOffset = -1;
        private SubsystemStatus m_status = new SubsystemStatus();
        private WorkProgress m_thumbnailProgress = new WorkProgress();

        public VideoMediaSource(string path,
                                   MediaEventHandler eventHandler,
                                   XmlNode config)
        {
            m_path = path;

            // Every exception below is caught at the end and stored as m_status.Error. m_source is
            // then either null or, if a later check failed, already opened; Dispose releases it in
            // either case.
            try
            {
                // Created before anything that can fail on the file, so a non-null m_source always
                // has a transform source behind it.
                m_bitmapTransformSource = new BitmapTransformSource(config, true);

                if (!File.Exists(path))
                {
                    throw new IOException(Localizer.T(
                        "Video file '{0}' does not exist.",
                        "Die Videodatei '{0}' existiert nicht.", path));
                }

                var libvlc = Vlc.VlcEngine.Shared;
                if (libvlc == null)
                    throw new Exception(Localizer.T(
                        "VLC is not installed or is an unsupported version.",
                        "VLC ist nicht installiert oder wird nicht unterstützt."));
                Diagnostics.Log.Info($"Opening video source '{System.IO.Path.GetFileName(path)}' (VLC frame source).");

                m_source = new VlcFileFrameSource(libvlc, path);
                // detach with named handlers on dispose so a restarted/offline source can release it
                m_source.Ended          += m_source_Ended;
                m_source.ErrorRaised    += m_source_ErrorRaised;
                m_source.DimensionsChanged += m_source_DimensionsChanged;
                m_source.Open();

                // A zero duration counts as a broken file. The opened source stays assigned until
                // Dispose.
                if (m_source.DurationMs == 0)
                    throw new Exception(Localizer.T(
                        "File seems to be broken or empty.",
                        "Datei scheint beschädigt oder leer zu sein."));

                // the video track may have no usable audio, or naudio fail to initialise it (if any)
                if (m_source.HasAudio)
                {
                    try
                    {
                        m_audioGrabber = new AudioGrabber(AudioGrabber.DefaultVlcFormat);
                        // tap straight into the frame source; the tap is attached before playback starts
                        m_source.AttachAudioTap(m_audioGrabber.BufferedWaveProvider,
                                                m_audioGrabber.onAudioTapError);
                        // Audio grabber errors roll up into this source's Status.
                        m_audioGrabber.Status.Parent = Status;
                    }
                    catch (Exception ex)
                    {
                        // Rethrown so the outer catch records it. The whole file then counts as
                        // failed to load, rather than playing without sound.
                        throw new Exception("Failed to initialize audio playback.", ex);
                    }
                }

                // Caps the configurable start offset at the file length in seconds. For example,
                // 90500 ms gives 90.5.
                m_bitmapTransformSource.Configuration.TimeOffset.Max = (double)m_source.DurationMs / 1000;
            }
            catch (Exception ex)
            {
                Diagnostics.Log.Error($"Video source init failed: {System.IO.Path.GetFileName(path ?? "")}", ex);
                m_status.Error = new SubsystemStatus.Event(
                    SubsystemStatus.EventClass.error,
                    "Loading file " + Path.GetFileName(path), ex);
            }
        }

        public XmlNode ConfigurationData
        {
            get { return m_bitmapTransformSource?.ConfigurationData; }
        }

        public BitmapTransform Transform
        {
            get { return m_bitmapTransformSource?.Transform; }
        }

        public RemotelyControllable RemotelyControllable
        {
            get { return m_bitmapTransformSource?.RemotelyControllable; }
        }

        public event MediaSourceThumbnailChangeHandler ThumbnailChange;
        public event MediaSourceDimensionsChangeHandler DimensionsChange;
        public event MediaSourceRestartedHandler Restarted;
        public event EventHandler ConfigurationChanged;

        public static bool validateVideoWidth(int width,
                                              out int correctedWidthLow,
                                              out int correctedWidthHigh)
        {
            correctedWidthLow = correctedWidthHigh = width;
            // width*3 is a multiple of 4 exactly when width is. For 641 the function returns false
            // with 640 and 644. A width such as 640 returns true, with both outputs equal to it.
            if ((width * 3) % 4 != 0)
            {
                correctedWidthLow = findCloserWidthForStrideMultipleOf4(width, -1);
                correctedWidthHigh = findCloserWidthForStrideMultipleOf4(width, 1);
                return false;
            }
            return true;
        }

        // Stride is multiple of 4byte i.e. 32bit.
        // Stride = ((BitCount(width * bitsPerPixel) + 31) / 32) * 4;
        // For 24bit color as in our case, minimum stride without any padding is ((width * 24) + 31 ) / 32 * 4 = widthPixels * 3
        // To get rid of any padding bytes, width*3 must be a multiple of 4
        private static int findCloserWidthForStrideMultipleOf4(int a, int direction)
        {
            // Starts one step away, so the input itself is never returned. At most four steps are
            // taken, because one of any four consecutive widths is a multiple of 4.
            int newWidth = a + direction;
            while ((newWidth * 3) % 4 != 0)
                newWidth += direction;

            return newWidth;
        }

        // Event handlers (promoted from lambdas for detach on restart/dispose).
        private void m_source_Ended(object sender, EventArgs a) { Restarted?.Invoke(this); m_audioGrabber?.OnSeeking(); }
        private void m_source_ErrorRaised(object sender, string message)
        {
            m_isErrorRecoverable = true;
            Diagnostics.Log.Error($"Video source error in '{Name}': {message}");
            m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.error,
                "Processing " + Name, message);
        }
        private void m_source_DimensionsChanged(object sender, EventArgs a) { DimensionsChange?.Invoke(this); }

        public string Name
        {
            get { return Path.GetFileName(m_path); }
        }

        public string FilePath
        {
            get { return m_path; }
        }

        public MediaSourceType Type
        {
            get { return MediaSourceType.video; }
        }

        public MediaSourceSubType SubType
        {
            get { return MediaSourceSubType.file; }
        }

        public bool CanConfigure
        {
            get { return false; }
        }

        public void configure()
        {
        }

        public Size Dimensions
        {
            get
            {
                // A source that never opened reports zero size instead of throwing.
                if (m_source == null)
                    return new Size(0, 0);

                return m_source.Dimensions;
            }
        }

        public int DurationMs
        {
            get
            {
                // Without a source the duration is 0.
                if (m_source == null)
                    return 0;

                return m_source.DurationMs;
            }
        }

        public SubsystemStatus Status
        {
            get { return m_status; }
        }

        public bool IsErrorRecoverable
        {
            get
            {
                // No source means the file never opened, which is not recoverable. The source's
                // own error decides first. Otherwise only an audio error that the grabber itself
                // calls recoverable counts, and with no errors at all the result is false.
                if (m_source == null)
                    return false;

                if (m_status.HasErrors)
                    return m_isErrorRecoverable;

                return m_audioGrabber?.Status.HasErrors == true && m_audioGrabber.IsErrorRecoverable;
            }
        }

        public bool HasAudio
        {
            get { return m_audioGrabber != null; }
        }

        public BitmapSource Thumbnail
        {
            get { return m_thumbnail; }
        }

        public double PlayActivation
        {
            get { return m_playActivation; }
            set
            {
                m_playActivation = value;
                // Play activation also serves as the audio grabber's volume.
                if (m_audioGrabber != null)
                    m_audioGrabber.Volume = value;
            }
        }

        public bool AudioMuted { get; set; }

        public double RequestedPlayRate
        {
            get { return m_playRate; }
            set { m_playRate = value; }
        }

        public double EffectivePlayRate
        {
            get
            {
                // This is the rate VLC is actually using. Without a source it falls back to the
                // computed ideal rate.
                return m_source?.PlayRate ?? IdealEffectivePlayRate;
            }
        }

        private double IdealEffectivePlayRate
        {
            get
            {
                // Multiplies the requested rate by the configured speed. For example, 2.0 and 0.5
                // give 1.0.
                return m_playRate * m_bitmapTransformSource.Configuration.Speed.Value;
            }
        }

        public int PositionMs
        {
            get
            {
                // Reads as 0 whenever the source is not playing, not as the last known position.
                if (m_source == null || !m_source.IsPlaying)
                    return 0;

                return (int)m_source.PositionMs;
            }
            set
            {
                if (m_source == null)
                    return;

                m_audioGrabber?.OnSeeking();
                m_source.PositionMs = value;
            }
        }

        public void syncTimeWith(MediaSource other)
        {
            // Follows only another video source on the same file, matched by ordinal path.
            // Anything else is ignored.
            if (!(other is VideoMediaSource vother) || vother.m_path != m_path)
                return;
            PositionMs = vother.PositionMs;
        }

        public void play()
        {
            // Evaluated before the null check, so configuration values are refreshed even when
            // there is no source.
            m_bitmapTransformSource?.evaluate();

            if (m_source == null)
                return;

            if (!IsPlaying)
            {
                // Not yet playing, so playback starts from the configured offset. For example,
                // TimeOffset 12.5 s gives StartPositionMs 12500.
                m_source.StartPositionMs = (int)(m_bitmapTransformSource.Configuration.TimeOffset.Value * 1000);
            }
            else if (m_bitmapTransformSource.Configuration.Speed.Value == 0)
            {
                // Playing at speed 0, so a changed offset is applied as a seek. m_lastTimeOffset
                // keeps repeated calls with the same offset from seeking again.
                if (m_lastTimeOffset != m_bitmapTransformSource.Configuration.TimeOffset.Value)
                {
                    m_source.StartPositionMs = 0;
                    PositionMs = (int)(m_bitmapTransformSource.Configuration.TimeOffset.Value * 1000);
                    m_lastTimeOffset = m_bitmapTransformSource.Configuration.TimeOffset.Value;
                }
            }
            else
            {
                // Playing at a normal speed. Clearing the start position makes a later restart()
                // rewind to 0 rather than to the offset.
                m_source.StartPositionMs = 0;
            }

            // m_lastAudioMuted starts null and is reset by stop() and restart(), so the first play()
            // after either always applies the mute state.
            if (m_lastAudioMuted != AudioMuted)
            {
                m_lastAudioMuted = AudioMuted;
                if (AudioMuted)
                {
                    m_audioGrabber?.stop();
                    m_source.MuteAudioTap();
                }
                else
                {
                    m_audioGrabber?.play();
                    m_source.UnmuteAudioTap();
                }
            }

            // Read before Play(), so only the change from not playing to playing is logged.
            bool wasPlaying = m_source.IsPlaying;
            m_source.Play();
            if (!wasPlaying)
                Diagnostics.Log.Info($"Started video playback '{Name}' (from {m_source.StartPositionMs} ms).");

            // The rate is reapplied on every call, so speed or requested-rate changes take effect
            // while playing. The grabber is held at rate 1 whatever the video rate is.
            double rate = IdealEffectivePlayRate;

            m_source.PlayRate = rate;

            if (m_audioGrabber != null)
                m_audioGrabber.PlayRate = 1;
        }

        public void restart()
        {
            m_bitmapTransformSource?.evaluate();

            m_lastTimeOffset = -1;

            if (m_source == null)
                return;

            // Only a playing source is rewound. It is paused at StartPositionMs, and the mute
            // state is cleared so the next play() reapplies it.
            if (m_source.IsPlaying)
            {
                Diagnostics.Log.Debug($"VideoMediaSource.restart '{Name}'.");
                m_source.Pause();
                m_source.PositionMs = m_source.StartPositionMs;
                m_audioGrabber?.pause();
                m_lastAudioMuted = null;
            }
        }

        public void stop()
        {
            m_lastTimeOffset = -1;

            if (m_source == null)
                return;

            Diagnostics.Log.Debug($"VideoMediaSource.stop '{Name}'.");
            m_source.Stop();

            m_audioGrabber?.stop();
            m_lastAudioMuted = null;
        }

        public bool IsPlaying
        {
            get
            {
                if (m_source == null)
                    return false;

                return m_source.IsPlaying;
            }
        }

        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
        }

        /// <summary>
        /// Frames are read straight from the source's BitmapData, or null without a source.
        /// </summary>
        public BitmapData Output
        {
            get { return m_source?.Output; }
        }

        public BitmapData acquireOutput(int width,
                                              int height)
        {
            // Width and height are ignored. Every caller gets the one output the source decodes
            // into.
            return Output;
        }

        public void releaseNotNeededOutputs(List<Size> remainingOutputSizes)
        {
        }

        /// <summary>
        /// Repeated calls skip members already set to null. The status is cleared last, so a
        /// disposed source reports no errors.
        /// </summary>
        public void Dispose()
        {
            if (m_source != null)
            {
                Diagnostics.Log.Debug($"Disposing video source '{Name}'.");
                // detach first so a concurrent VLC callback doesn't invoke handlers on a torn-down source
                try
                {
                    m_source.Ended               -= m_source_Ended;
                    m_source.ErrorRaised         -= m_source_ErrorRaised;
                    m_source.DimensionsChanged   -= m_source_DimensionsChanged;
                }
                catch { /* best-effort detach */ }
                m_source.Stop();
                m_source.Dispose();
                m_source = null;
            }

            m_thumbnailProgress.IsCancelled = true;

            if (m_audioGrabber != null)
            {
                m_audioGrabber.Dispose();
                m_audioGrabber = null;
            }

            m_thumbnail = null;
            m_status.clear();
        }

        public void loadThumbnail(WorkProgress progress)
        {
            string imagePath;
            var transcoder = new VideoTranscoder();
            // Also yields the path of the thumbnail image. The image is created from the video
            // only when needed, and loading runs in either case.
            if (transcoder.needToCreateVideoThumbnail(m_path, out imagePath))
            {
                transcoder.createThumbnail(m_path, progress);
            }
            loadThumbnail(imagePath);
        }

        private void loadThumbnail(string path)
        {
            // A missing file or a decode error leaves the previous thumbnail in place and raises
            // no event.
            if (File.Exists(path))
            {
                try
                {
                    // Decoded at most 256 pixels wide. ThumbnailChange fires only after a
                    // successful decode.
                    m_thumbnail = BitmapHelpers.bitmapSourceFromFile(path, 256 /*desiredMaxWidth*/);

                    if (ThumbnailChange != null)
                        ThumbnailChange(this);
                }
                catch
                {
                }
            }
        }
    }
}
