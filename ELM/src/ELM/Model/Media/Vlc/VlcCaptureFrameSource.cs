using System;
using System.Linq;
using System.Drawing;
using System.Diagnostics;
using LibVLCSharp.Shared;
using ELM.Model.Diagnostics;

namespace ELM.Model.Media.Vlc
{
    /// <summary>
    /// VLC-backed implementation of IVideoFrameSource for capture devices
    /// (webcams via dshow://).
    ///
    /// </summary>
    public sealed class VlcCaptureFrameSource : IVideoFrameSource
    {
        /// <summary>
        /// One shared engine is passed in by the caller and never disposed by this source; only the
        /// renderer and media built from it are released.
        /// </summary>
        private readonly LibVLC m_libVLC;
        private readonly VlcFrameRenderer m_renderer;
        private readonly string m_friendlyName;
        private readonly int m_requestedWidth;
        private readonly int m_requestedHeight;
        private readonly int m_requestedFps;
        private readonly int m_liveCachingMs;
        private readonly int m_videoInputIndex;
        /// <summary>
        /// Placeholder until the first frame arrives; afterwards it holds the renderer's bitmap and
        /// pointer rather than a copy, so readers see the renderer's memory.
        /// </summary>
        private readonly BitmapData m_output;

        private FrameRateLimiter m_frameRateLimiter;
        private LibVLCSharp.Shared.Media m_media;
        private bool m_opened;
        private bool m_playing;
        private bool m_disposed;
        /// <summary>
        /// Measures time since the last forwarded frame; Play restarts it so the first frame after
        /// a start is timed from that moment.
        /// </summary>
        private readonly Stopwatch m_frameClock = new Stopwatch();
        /// <summary>
        /// A width, height or fps of zero or less leaves that capture setting to the device;
        /// liveCachingMs is always passed through, even when zero.
        /// </summary>
        public VlcCaptureFrameSource(LibVLC libVLC, string friendlyName, int width = 0,
                                     int height = 0, int fps = 0, int liveCachingMs = 100, int videoInputIndex = -1)
        {
            m_libVLC = libVLC ?? throw new ArgumentNullException(nameof(libVLC));
            if (string.IsNullOrWhiteSpace(friendlyName))
                throw new ArgumentException("A capture device friendly name is required.", nameof(friendlyName));

            m_friendlyName = friendlyName;
            m_requestedWidth = width;
            m_requestedHeight = height;
            m_requestedFps = fps;
            m_liveCachingMs = liveCachingMs;
            m_videoInputIndex = videoInputIndex;

            m_renderer = new VlcFrameRenderer(m_libVLC);

            // A viable default buffer, sized for placeholders
            m_output = new BitmapData(new Bitmap(10, 10, System.Drawing.Imaging.PixelFormat.Format32bppRgb))
            {
                IsYInverted = false
            };

            // Both subscriptions are made here once and removed only in Dispose, so repeated
            // Open/Play calls never double-subscribe.
            m_renderer.DimensionsChanged += OnRendererDimensionsChanged;
            m_renderer.Output.DataChange += OnRendererFrame;
        }

        public Size Dimensions => m_renderer.Dimensions;

        public BitmapData Output => m_output;

        // Live capture never carries click audio, so this does not vary over the
        // life of the source.
        public bool HasAudio => false;

        public bool IsPlaying => m_playing;

        public event EventHandler DimensionsChanged;
        public event EventHandler Opened;
        public event EventHandler Ended;
        public event EventHandler<string> ErrorRaised;
        public void Open()
        {
            // Open throws once disposed, while Play, Pause and Stop return quietly instead.
            if (m_disposed)
                throw new ObjectDisposedException(nameof(VlcCaptureFrameSource));
            if (m_opened)
                return;

            // "dshow://" selects the DirectShow access module. Everything else is
            // carried in :option flags against that same module.
            m_media = new LibVLCSharp.Shared.Media(m_libVLC, "dshow://", FromType.FromLocation);

            // :dshow-vdev selects the capture device by friendly name.
            m_media.AddOption(":dshow-vdev=" + m_friendlyName);

            // We never want an HWND output window; we route frames ourselves.
            m_media.AddOption(":no-video-title-show");

            // Optional capture-format negotiation with the device.
            if (m_requestedWidth > 0 && m_requestedHeight > 0)
                m_media.AddOption(":dshow-size=" + m_requestedWidth + "x" + m_requestedHeight);
            // Passed only when positive, so the default fps of 0 leaves the device's own rate in
            // place.
            if (m_requestedFps > 0)
                m_media.AddOption(":dshow-fps=" + m_requestedFps);
            // -1 means "no value to pick; use the device default". Only a
            // real index is forwarded to VLC.
            if (m_videoInputIndex >= 0)
                m_media.AddOption(":dshow-video-input=" + m_videoInputIndex);

            // Low-latency caching for live input; without this, VLC
            // buffers generously and the live signal lags badly.
            m_media.AddOption(":live-caching=" + m_liveCachingMs);

            // Capture is continuous, so frame size is known as soon as the video
            // track parses at Play time; no prior-known geometry is needed.
            m_renderer.SetupCallbacks(0, 0);

            // Player events are wired only on the first successful Open, since m_opened blocks a
            // second pass.
            WirePlayerEvents();
            m_opened = true;

            // Raised outside any lock and before playback starts; a handler may call Play without
            // re-entering Open.
            Opened?.Invoke(this, EventArgs.Empty);
        }
        public void Play()
        {
            if (m_disposed)
                return;

            // Lazy open on first play.
            if (!m_opened)
                Open();

            // Guards against an Open that threw partway and left no media behind.
            if (m_media == null)
                return;

            m_frameClock.Restart();
            m_playing = true;
            // The media is handed to Play on every call, so Play after Stop reconnects to the
            // device rather than reusing a released one.
            m_renderer.MediaPlayer.Play(m_media);
        }

        public void Pause()
        {
            if (m_disposed)
                return;

            // Cleared before the VLC call so frames delivered during the pause are dropped even if
            // SetPause throws.
            m_playing = false;

            // OnRendererFrame ignores frames arriving while paused, so pausing stops
            // new frames from reaching the output buffer, leaving the last one on screen.
            // A capture device cannot seek, so VLC's SetPause here just halts frame
            // delivery.
            try
            {
                m_renderer.MediaPlayer.SetPause(true);
            }
            catch
            {
                // A benign VLC error here is not worth tearing the source down over.
            }
        }
        public void Stop()
        {
            if (m_disposed)
                return;

            // Cleared first so late frames arriving while VLC stops are ignored by
            // OnRendererFrame.
            m_playing = false;

            // Stop releases the device handle so it can be handed to a different
            // source afterward without a "device in use" collision.
            try
            {
                m_renderer.MediaPlayer.Stop();
            }
            catch
            {
                // A benign VLC error on stop is ignored.
            }
        }

        // Live capture is unbounded (it runs until the source is stopped); duration
        // and scrubbing have no meaning for it. 0 stands for "unknown duration" /
        // "no meaningful position".
        public int DurationMs => 0;

        public int PositionMs
        {
            // Always 0 because there is no timeline to report.
            get => 0;
            set
            {
                // Intentionally a no-op: a live capture device cannot be seeked.
            }
        }

        // Live, real-time input has no notion of play rate. 1.0 is reported as a
        // neutral "normal speed" value and the setter is a no-op.
        public double PlayRate
        {
            get => 1.0;
            set
            {
                // Intentionally a no-op.
            }
        }
        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
            m_frameRateLimiter = limiter;
        }
        /// <summary>
        /// Returns 0, meaning no throttle, when no limiter is set or its maximum frame rate is 0 or
        /// less.
        /// </summary>
        private int MinMsBetweenFrames()
        {
            if (m_frameRateLimiter == null || m_frameRateLimiter.MaxFrameRate <= 0)
                return 0;

            // The gap is a third of the limiter's frame period, capped at 10 ms, so device jitter
            // does not drop frames that arrive on time.
            return Math.Min(10, 1000 / (m_frameRateLimiter.MaxFrameRate * 3));
        }
        private void OnRendererFrame(BitmapData renderer)
        {
            if (m_disposed || !m_playing)
                return;

            int throttleMs = MinMsBetweenFrames();
            // A frame arriving sooner than the interval is dropped, not queued, so the last
            // forwarded frame stays in the output.
            if (throttleMs > 0 && m_frameClock.IsRunning && m_frameClock.ElapsedMilliseconds < throttleMs)
                return;

            // The clock restarts only on frames that are forwarded, so the interval is measured
            // between frames that were actually shown.
            m_frameClock.Restart();

            // Aliased, not copied: m_output shares the renderer's frame image.
            m_output.Bitmap = renderer.Bitmap;
            m_output.BitmapDataPtr = renderer.BitmapDataPtr;
            // Subscribers are notified on whatever thread the renderer raised its frame event on.
            m_output.fireDataChange();
        }

        private void OnRendererDimensionsChanged(object sender, EventArgs e)
        {
            DimensionsChanged?.Invoke(this, EventArgs.Empty);
        }
        private void WirePlayerEvents()
        {
            MediaPlayer player = m_renderer.MediaPlayer;
            player.EncounteredError += OnEncounteredError;
            player.EndReached += OnEndReached;
        }

        private void UnwirePlayerEvents()
        {
            MediaPlayer player = m_renderer.MediaPlayer;
            player.EncounteredError -= OnEncounteredError;
            player.EndReached -= OnEndReached;
        }

        private void OnEncounteredError(object sender, EventArgs e)
        {
            // Only the device name is reported; VLC gives no further error detail through this
            // event.
            ErrorRaised?.Invoke(this, "VLC encountered an error capturing '" + m_friendlyName + "'.");
        }
        private void OnEndReached(object sender, EventArgs e)
        {
            // A capture device only "ends" if the device drops or the source loses it;
            // surface it for transition handling rather than looping.
            Ended?.Invoke(this, EventArgs.Empty);
        }
        public void Dispose()
        {
            if (m_disposed)
                return;
            // Set first so frame callbacks still in flight during teardown return early.
            m_disposed = true;
            m_playing = false;

            // Each step is isolated so a failure in one does not stop the rest of the cleanup.
            try { m_renderer.Output.DataChange -= OnRendererFrame; } catch { }
            try { m_renderer.DimensionsChanged -= OnRendererDimensionsChanged; } catch { }
            try { UnwirePlayerEvents(); } catch { }

            // Disposing the renderer tears down its MediaPlayer.
            try { m_renderer.Dispose(); } catch { }

            // The media is disposed after the renderer so the player no longer references it.
            try { m_media?.Dispose(); } catch { }
            m_media = null;
        }
    }
}
