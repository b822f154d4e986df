using System;
using System.Diagnostics;
using System.Drawing;
using LibVLCSharp.Shared;

namespace ELM.Model.Media.Vlc
{
    /// <summary>
    /// <see cref="IVideoFrameSource"/> that decodes a network <c>LibVLC</c> media resource
    /// into its own <see cref="BitmapData"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Each decoded frame is forwarded to <see cref="Output"/> and its data-change event raised,
    /// so an embedded preview control can repaint. The shared decode callbacks live in
    /// <see cref="VlcFrameRenderer"/>.
    /// </para>
    /// <para>
    /// This uses LibVLC's own video callbacks (<c>SetVideoFormatCallbacks</c>) to receive frames.
    /// </para>
    /// </remarks>
    public sealed class VlcStreamFrameSource: IVideoFrameSource, IDisposable
    {
        /// <summary>
        /// libvlc instance this source creates media from.  Owned by the caller.
        /// </summary>
        private readonly LibVLC                   m_libVLC;

        /// <summary>
        /// Decodes LibVLC's video callbacks into the shared buffer; owns the LibVLC video format negotiation — see <see cref="VlcFrameRenderer"/>.
        /// </summary>
        private readonly VlcFrameRenderer         m_renderer;

        private readonly string                   m_mrl;
        private readonly string                   m_user;
        private readonly string                   m_password;
        private readonly int                      m_networkCachingMs;
        private readonly BitmapData               m_output;
        private FrameRateLimiter                  m_frameRateLimiter;
        private Stopwatch                         m_frameClock = new Stopwatch();

        /// <summary><c>null</c> until the first <see cref="Open"/>.</summary>
        private LibVLCSharp.Shared.Media          m_media;

        /// <summary>
        /// Set after <see cref="Open"/> has built the media + player
        /// </summary>
        private bool                              m_opened;

        /// <summary>
        /// Set once <see cref="Play"/> has been called; cleared by
        /// <see cref="Stop"/>/<see cref="Pause"/>/<see cref="Dispose"/> — controls whether
        /// decoded frames are allowed to reach <see cref="Output"/>.
        /// </summary>
        private bool                              m_playing;

        private bool m_disposed;
        public Size Dimensions => m_renderer.Dimensions;

        /// <summary>
        /// Latest decoded frame.
        /// </summary>
        /// <remarks>
        /// The <see cref="BitmapData"/> object itself stays at a stable reference for the
        /// life of the source, so consumers subscribe to its data-change event once;
        /// every frame swaps its <see cref="BitmapData.Bitmap"/>/<see cref="BitmapData.BitmapDataPtr"/>
        /// and calls <see cref="BitmapData.fireDataChange"/>.
        /// </remarks>
        public BitmapData Output => m_output;

        /// <summary>
        /// Always <c>false</c> — this source presents video only (no audio path).
        /// </summary>
        public bool HasAudio => false;
        public bool IsPlaying => m_playing;
        public event EventHandler DimensionsChanged;
        public event EventHandler Opened;
        public event EventHandler Ended;
        public event EventHandler<string> ErrorRaised;

        /// <param name="libVLC">
        /// Owned by the caller — <see cref="Dispose"/> only releases the
        /// media created here.
        /// </param>
        /// <param name="mrl">Stream URL.</param>
        /// <param name="user">Optional HTTP user name applied as a LibVLC media option.</param>
        /// <param name="password">Optional HTTP password applied as a LibVLC media option.</param>
        /// <param name="networkCachingMs">LibVLC network caching in milliseconds.</param>
        public VlcStreamFrameSource(LibVLC libVLC, string mrl, string user = null, string password = null, int networkCachingMs = 300)
        {
            m_libVLC           = libVLC ?? throw new ArgumentNullException(nameof(libVLC));

            if (String.IsNullOrWhiteSpace(mrl))
            {
                throw new ArgumentException("Stream address must not be empty.", nameof(mrl));
            }

            // Surrounding whitespace is trimmed, since LibVLC would read it as part of the
            // location.
            m_mrl              = mrl.Trim();
            m_user             = user;
            m_password         = password;
            m_networkCachingMs = networkCachingMs;

            m_renderer         = new VlcFrameRenderer(m_libVLC);
            m_output           = new BitmapData(new System.Drawing.Bitmap(10, 10, System.Drawing.Imaging.PixelFormat.Format32bppRgb))
            {
                IsYInverted = false
            };

            m_renderer.DimensionsChanged += OnRendererDimensionsChanged;
            m_renderer.Output.DataChange += OnRendererFrame;
        }

        /// <summary>
        /// Builds the LibVLC media, applies the per-stream options and prepares the LibVLC media
        /// player.  Playback is initiated by <see cref="Play"/>.
        /// </summary>
        public void Open()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException(nameof(VlcStreamFrameSource));
            }

            if (m_opened)
            {
                return;
            }

            // Created only once; a second Open returns early because of m_opened.
            m_media = new LibVLCSharp.Shared.Media(m_libVLC, m_mrl, FromType.FromLocation);

            if (!String.IsNullOrEmpty(m_user))
            {
                // Credentials are passed as LibVLC media options, which only HTTP access reads.
                m_media.AddOption(":http-user=" + m_user);
            }

            if (!String.IsNullOrEmpty(m_password))
            {
                m_media.AddOption(":http-pwd=" + m_password);
            }

            m_media.AddOption(":network-caching=" + m_networkCachingMs.ToString());

            // Register the libvlc frame-buffer callbacks before MediaPlayer.Play.  No size is
            // passed: network streams can change their resolution mid-play, so the format
            // choice is deferred to LibVLC's runtime format callback.
            m_renderer.SetupCallbacks();
            WirePlayerEvents();
            m_opened = true;
            Opened?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Starts playback.
        /// </summary>
        public void Play()
        {
            if (m_disposed)
            {
                return;
            }

            if (!m_opened)
            {
                Open();
            }

            if (m_media == null)
            {
                return;
            }

            // Restarting the clock on play lets the first frame after a pause be checked against a
            // fresh interval.
            m_frameClock.Restart();
            m_playing = true;
            // m_playing is set before Play so that the first decoded frame passes the gate.
            m_renderer.MediaPlayer.Play(m_media);
        }

        public void Pause()
        {
            if (m_disposed)
            {
                return;
            }

            m_playing = false;
            try
            {
                m_renderer.MediaPlayer.SetPause(true);
            }
            catch
            {
            }
        }

        public void Stop()
        {
            if (m_disposed)
            {
                return;
            }

            m_playing = false;
            try
            {
                m_renderer.MediaPlayer.Stop();
            }
            catch
            {
            }
        }

        public int DurationMs => 0;
        public int PositionMs {
            get { return 0; }
            set { }
        }
        public double PlayRate {
            get { return 1d; }
            set { }
        }

        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
            m_frameRateLimiter = limiter;
        }

        private int MinMsBetweenFrames()
        {
            if (m_frameRateLimiter == null || m_frameRateLimiter.MaxFrameRate <= 0)
            {
                return 0;
            }

            // Allows a third of a frame period, but never more than 10 ms: at 30 fps, 1000 / 90 =
            // 11 and Min gives 10; at 60 fps, 1000 / 180 = 5.
            return Math.Min(10, 1000 / (m_frameRateLimiter.MaxFrameRate * 3));
        }

        /// <summary>
        /// Forwards the renderer's decoded frame to <see cref="Output"/>,
        /// applying the play gate and the frame-rate limiter.
        /// </summary>
        private void OnRendererFrame(BitmapData data)
        {
            // Frames keep decoding while paused or stopped; the gate stops them reaching Output
            // here.
            if (m_disposed || !m_playing)
            {
                return;
            }

            var msPerFrame = MinMsBetweenFrames();
            // Frames that arrive sooner than the minimum gap are dropped rather than queued.
            if (msPerFrame > 0 && m_frameClock.IsRunning && m_frameClock.ElapsedMilliseconds < msPerFrame)
            {
                return;
            }

            m_frameClock.Restart();

            // Shares the renderer's Bitmap and pointer without copying; they are valid only during
            // this call, because the renderer disposes the Bitmap after raising the event.
            m_output.Bitmap       = data.Bitmap;
            m_output.BitmapDataPtr = data.BitmapDataPtr;
            // Intentionally NOT overwriting m_output.IsMirrored / m_output.IsYInverted with the
            // renderer's values; those flags are left to the consumers that configure them.
            m_output.fireDataChange();
        }

        private void OnRendererDimensionsChanged(object sender, EventArgs e)
        {
            DimensionsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void WirePlayerEvents()
        {
            var player = m_renderer.MediaPlayer;
            player.EncounteredError += OnEncounteredError;
            player.EndReached       += OnEndReached;
        }

        private void UnwirePlayerEvents()
        {
            var player = m_renderer.MediaPlayer;
            player.EncounteredError -= OnEncounteredError;
            player.EndReached       -= OnEndReached;
        }

        /// <summary>
        /// Forwards LibVLC's encountered-error signal out through <see cref="ErrorRaised"/> — no
        /// remedy is attempted.
        /// </summary>
        private void OnEncounteredError(object sender, EventArgs e) => ErrorRaised?.Invoke(this, "LibVLC media player reported an error");

        private void OnEndReached(object sender, EventArgs e) => Ended?.Invoke(this, EventArgs.Empty);

        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
            m_playing = false;
            try
            {
                // Unhooked first, so no frame can reach m_output while the player is being torn
                // down.
                m_renderer.Output.DataChange -= OnRendererFrame;
            }
            catch
            {
            }
            try
            {
                m_renderer.DimensionsChanged -= OnRendererDimensionsChanged;
            }
            catch
            {
            }
            try
            {
                UnwirePlayerEvents();
            }
            catch
            {
            }

            // Dispose the renderer before the media.
            try
            {
                // Stops and frees the player and its buffer before the media it was playing is
                // disposed.
                m_renderer.Dispose();
            }
            catch
            {
            }

            try
            {
                m_media?.Dispose();
            }
            catch
            {
            }

            m_media = null;
        }
    }
}
