using System;
using System.Threading;
using LibVLCSharp.Shared;
using NAudio.Wave;
using ELM.Model.Diagnostics;

namespace ELM.Model.Media.Vlc
{
    /// <summary>
    /// VLC-backed implementation of IVideoFrameSource for file-based video (mp4, avi,
    /// wmv, mov, and anything else VLC can decode).
    ///
    /// Lifecycle: constructed inert; Open() builds the Media
    /// and wires the surface/events; Play()/Pause()/Stop() drive the
    /// underlying MediaPlayer; Dispose() tears everything down.
    ///
    /// Audio: when a VlcAudioTap is attached before playback, VLC pushes decoded PCM
    /// into it, which feeds a downstream decoder. Attached lazily via
    /// AttachAudioTap; if never attached, the source
    /// is silent.
    /// </summary>
    public sealed class VlcFileFrameSource : IVideoFrameSource
    {
        /// <summary>
        /// Shared engine passed in by the caller; this class never disposes it.
        /// </summary>
        private readonly LibVLC m_libVLC;
        private readonly string m_path;
        private readonly VlcFrameRenderer m_renderer;

        private LibVLCSharp.Shared.Media m_media;
        private bool m_opened;
        private bool m_disposed;
        private VlcAudioTap m_audioTap;
        private bool m_audioMuted;
        private bool m_playing;
        // libVLC media length in ms, 0 when not yet known.
        private long m_durationMs;
        // When non-zero, the source starts from this position on play, and on
        // loops. Stored in ms.
        private int m_startPositionMs;
        // Requested playback rate, 1.0 being the file's natural rate.
        private double m_playRate = 1.0;
        // Last value actually passed to SetRate. IVideoFrameSource.PlayRate may
        // be written with the same value every render tick; without this
        // dedupe, VLC rebuilds its pipeline on every call and visibly
        // pulses. NaN means "no rate applied yet" (first call after playback begins).
        private double m_appliedRate = double.NaN;

        // 0.01 scale below which we treat a written rate as zero (fully paused)
        // to not send too small a value to VLC since it can
        // cause video glitches.
        private const double MinNonZeroRate = 0.01;
        // Guard margin (in ms) between the last frame we will ever decode and the
        // duration VLC reports, so a seek computed right at the tail of a
        // clip resolves to a paintable position instead of an invalid one
        // causing glitches.
        private const int SeekGuardMs = 100;
        // How long to wait for libVLC to open the input and parse the
        // demuxer (i.e. for Parse to return) before falling back to the
        // lazily-discovered values. Bounds how long Open() can block on
        // a bad/missing file.
        private const int ParseTimeoutMs = 5000;


        /// <summary>
        /// Serialises the player commands, the loop restart on the thread pool and Dispose; the
        /// mute methods and the PositionMs getter do not take it.
        /// </summary>
        private readonly object m_sync = new object();
        public VlcFileFrameSource(LibVLC libVLC, string path)
        {
            m_libVLC = libVLC ?? throw new ArgumentNullException(nameof(libVLC));
            m_path = path ?? throw new ArgumentNullException(nameof(path));

            m_renderer = new VlcFrameRenderer(m_libVLC);
            // forward the DimensionsChanged event from the renderer
            m_renderer.DimensionsChanged += (a, b) => {
                DimensionsChanged?.Invoke(this, EventArgs.Empty);
            }; 
            // listen for the videos EOF event.
            MediaPlayer.EndReached += OnEndReached;
            MediaPlayer.EncounteredError += OnEncounteredError;
        }
        private MediaPlayer MediaPlayer { get { return m_renderer.MediaPlayer; } }
        public bool IsPlaying { get { return m_playing; } }

        // Property that does not vary with play.
        public BitmapData Output
        {
            get { return m_renderer.Output; }
        }
        public System.Drawing.Size Dimensions
        {
            get { return m_renderer.Dimensions; }
        }
        /// <summary>
        /// Reads the parsed track list, so it is false before Open and when the parse did not
        /// finish in time.
        /// </summary>
        public bool HasAudio
        {
            get
            {
                LibVLCSharp.Shared.Media media = m_media;
                if (media == null)
                    return false;

                MediaTrack[] tracks = media.Tracks;
                if (tracks == null)
                    return false;

                for (int i = 0; i < tracks.Length; i++)
                {
                    if (tracks[i].TrackType == TrackType.Audio)
                        return true;
                }
                return false;
            }
        }
        public event EventHandler DimensionsChanged;
        public event EventHandler Opened;
        public event EventHandler Ended;
        public event EventHandler<string> ErrorRaised;
        public void Open()
        {
            lock (m_sync)
            {
                if (m_disposed || m_opened)
                    return;

                // Brings up the Media object from the file path.
                m_media = new LibVLCSharp.Shared.Media(m_libVLC, m_path, FromType.FromPath);

                try
                {
                    // Synchronously parse the timing and track info.
                    // Add a timeout to ensure we don't freeze if there is a user error like a bad file.
                    m_media.Parse(MediaParseOptions.ParseLocal, ParseTimeoutMs).Wait(ParseTimeoutMs + 2000);
                }
                catch
                {
                    // Rather have fallback then no videos
                }

                // Can still be 0 or less after a failed parse; DurationMs then falls back to
                // MediaPlayer.Length.
                long durationMs = m_media.Duration;
                if (durationMs > 0)
                {
                    // store the duration.
                    m_durationMs = durationMs;
                }

                // Discover the size of the video from the now-parsed track info, so the surface can be
                // sized to match.
                bool hasSize = tryGetVideoTrackSize(out int width, out int height);
                    

                if (hasSize)
                    m_renderer.SetupCallbacks(width, height);
                else
                    // Fallback so callbacks exist even without a concrete size.
                    m_renderer.SetupCallbacks(0, 0);
                    
                // Only assigned here, so Play resumes the same media instead of reopening the
                // file.
                MediaPlayer.Media = m_media;
                // The player is new to this media, so no rate counts as applied yet.
                invalidateAppliedRate();
                m_opened = true;
            }

            // Raised outside the lock so a handler can call back into this source without
            // blocking.
            Opened?.Invoke(this, EventArgs.Empty);
        }
        public void AttachAudioTap(BufferedWaveProvider buffer, Action<string, Exception> onError)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));

            lock (m_sync)
            {
                // Only one tap is ever attached, and only between Open and Dispose; later calls
                // are ignored.
                if (m_disposed || !m_opened || m_audioTap != null)
                    return;

                m_audioTap = new VlcAudioTap(MediaPlayer, buffer) { OnError = onError };
                m_audioTap.SetupCallbacks();
            }
        }
        // Lets the Clicker mute the click audio while frames keep flowing.
        public void MuteAudioTap()
        {
            // The flag is stored even with no tap attached, so a tap attached later stays silent
            // until unmuted.
            m_audioMuted = true;
            m_audioTap?.Stop();
        }
        public void UnmuteAudioTap()
        {
            m_audioMuted = false;
            m_audioTap?.Start();
        }
        public void Play()
        {
            lock (m_sync)
            {
                if (m_disposed || !m_opened)
                    return;

                // if user has paused and clicked play again, we want it to just continue to avoid restarting the video in this case.
                bool justStarted = !m_playing;
                m_playing = true;

                // if we are just starting playback and we are not muted, start the audio tap.
                if (!m_audioMuted && justStarted)
                    m_audioTap?.Start();

                MediaPlayer.Play();

                // The start position is applied only on a fresh start, never on a resume.
                if (justStarted && m_startPositionMs > 0)
                    seekTo(m_startPositionMs);

                // SetRate is applied AFTER Play(), not before: calling SetRate on a stopped/opening
                // MediaPlayer silently leaves it at normal speed (1.0x).
                if (justStarted)
                    applyRate(m_playRate);
            }
        }
        public void Pause()
        {
            lock (m_sync)
            {
                if (m_disposed || !m_opened)
                    return;

                // m_playing stays true, so PositionMs keeps reporting the paused time.
                if (MediaPlayer.IsPlaying)
                    MediaPlayer.SetPause(true);
            }
        }
        public void Stop()
        {
            lock (m_sync)
            {
                if (m_disposed || !m_opened)
                    return;

                // Cleared so the next Play counts as a fresh start, with the start seek and the
                // rate applied again.
                m_playing = false;

                m_audioTap?.Stop();
                MediaPlayer.Stop();

                // after a Stop(), VLC drops the applied rate, silently degrading the
                // instance to Normal speed. Force the next applyRate call to re-apply.
                invalidateAppliedRate();
            }
        }

        public int DurationMs
        {
            get
            {
                // Cached after the first positive value; casting to int limits the result to about
                // 24.8 days.
                if (m_durationMs > 0)
                    return (int)m_durationMs;

                long length = MediaPlayer.Length;
                if (length > 0)
                {
                    m_durationMs = length;
                    return (int)length;
                }

                return 0;
            }
        }
        public int PositionMs
        {
            get
            {
                // avoid edge cases from leftover play ticks
                if (m_disposed || !m_playing)
                    return 0;

                // A time of 0 or less, meaning unknown or not started, is reported as 0.
                long time = MediaPlayer.Time;
                if (time <= 0)
                    return 0;

                return (int)time;
            }
            set
            {
                // seekTo caps the position at the duration.
                lock (m_sync)
                {
                    if (m_disposed || !m_opened)
                        return;

                    seekTo(value);
                }
            }
        }
        public double PlayRate
        {
            get { return m_playRate; }
            set
            {
                // Snap near-zero (but non-zero) values to fully paused.
                double normalized = value;
                // This also catches negative values and NaN is left unchanged; 0.005 becomes 0
                // (paused) and 25 becomes 10.
                if (normalized < MinNonZeroRate)
                    normalized = 0.0;
                else if (normalized > 10.0)
                    // VLC can refuse rates beyond about 10x
                    normalized = 10.0;

                lock (m_sync)
                {
                    // An unchanged value returns here, so per-tick writes of the same rate never
                    // reach VLC.
                    if (m_playRate == normalized)
                        return;

                    m_playRate = normalized;

                    // Apply the rate once the media is open.
                    if (!m_disposed && m_opened)
                        applyRate(normalized);
                }
            }
        }
        public int StartPositionMs
        {
            get { return m_startPositionMs; }
            set
            {
                int seek = value;
                // Before the duration is known, dur is 0 or less and only the negative clamp
                // applies; with a 10,000 ms clip, 9,950 becomes 9,900.
                int dur = DurationMs - SeekGuardMs;
                // No negative values
                if (seek < 0)
                    seek = 0;
                // Since dur can be not present (if video not openned yet) then we update it at time of playback.
                if(dur > 0)
                    if (seek > dur)
                        seek = dur;
                m_startPositionMs = seek;
            }
        }
        // Finds the size of the first video track with a real size.
        private bool tryGetVideoTrackSize(out int width, out int height)
        {
            width = 0;
            height = 0;

            LibVLCSharp.Shared.Media media = m_media;
            if (media == null)
                return false;

            MediaTrack[] tracks;
            try
            {
                tracks = media.Tracks;
            }
            catch
            {
                return false;
            }

            if (tracks == null)
                return false;

            // This scans the list for the video track and grabs its size. This is only discovered
            // after the parse, which is why we wait for that to complete. Tracks without a size are skipped.
            foreach (MediaTrack e in tracks)
            {
                MediaTrack track = e;
                if (track.TrackType != TrackType.Video)
                    continue;

                VideoTrack video = track.Data.Video;
                int w = (int)video.Width;
                int h = (int)video.Height;
                if (w <= 0 || h <= 0)
                    continue;

                width = w;
                height = h;
                return true;
            }

            return false;
        }

        // Clamps the position and hands it to the player.
        private void seekTo(int pos)
        {
            int maxDur = DurationMs;
            int seek = pos;

            // Top it at the duration to avoid freezes and to adhere to timeline.
            if (maxDur > 0 && seek >= maxDur - SeekGuardMs)
                seek = Math.Max(maxDur - SeekGuardMs, 0);

            // Runs after the tail clamp, so a start position beyond it wins over that clamp.
            if (seek < m_startPositionMs)
                // Never seek before the start position.
                seek = m_startPositionMs;

            try
            {
                // Lets the audio tap reset its pipeline around the seek.
                m_audioTap?.OnSeeking();
                MediaPlayer.Time = seek;
            }
            catch
            {
                // A failed seek is ignored.
            }
        }
        private void invalidateAppliedRate()
        {
            m_appliedRate = double.NaN;
        }
        private void applyRate(double rate)
        {
            try
            {
                // A rate of 0 pauses playback and is never passed to SetRate.
                if (rate <= 0.0)
                {
                    // 0x: pause rather than setting a zero/invalid rate.
                    // relies on the fact that pause
                    // keeps the last decoded frame on screen and freezes the clock.
                    if (MediaPlayer.IsPlaying)
                        MediaPlayer.SetPause(true);

                    // A later non-zero write must not dedupe against a 0 we never set.
                    invalidateAppliedRate();
                    return;
                }

                // Resumes a paused player, including one paused by an earlier 0 rate, before the
                // rate is compared.
                if (MediaPlayer.CanPause && !MediaPlayer.IsPlaying && MediaPlayer.Media != null)
                    MediaPlayer.SetPause(false);

                // Equals is used so NaN (no rate applied) never matches, which forces the first
                // SetRate.
                if (m_appliedRate.Equals(rate))
                    return;

                MediaPlayer.SetRate((float)rate);
                m_appliedRate = rate;
            }
            catch
            {
                // some protections for VLC's instability in this area.
            }
        }
        private void OnEndReached(object sender, EventArgs e)
        {
            // Ended is raised on the VLC callback thread before the restart is queued; the loop
            // always happens, whatever the subscribers do.
            Ended?.Invoke(this, EventArgs.Empty);

            // Restart the media for the loop on a thread-pool thread: issuing player calls
            // synchronously from VLC's own event callback can stall libvlc.
            ThreadPool.QueueUserWorkItem(state =>
            {
                lock (m_sync)
                {
                    if (m_disposed || !m_opened)
                        return;

                    try
                    {
                        if (!m_audioMuted)
                            m_audioTap?.Start();
                        // set existing media back to start and resume.
                        MediaPlayer.Media = m_media;
                        invalidateAppliedRate();
                        MediaPlayer.Play();
                        // Restore controlled rate immediately after restart.
                        applyRate(m_playRate);
                        // Seek to the start position when one is set.
                        if (m_startPositionMs > 0)
                            seekTo(m_startPositionMs);
                        // Apply once more to ensure the rate change sticks.
                        applyRate(m_playRate);

                    }
                    catch
                    {
                        // A failed loop restart is ignored.
                    }
                }
            });
        }
        private void OnEncounteredError(object sender, EventArgs e)
        {
            ErrorRaised?.Invoke(this, "VLC encountered a playback error.");
        }
        public void Dispose()
        {
            lock (m_sync)
            {
                if (m_disposed)
                    return;

                // Set under the lock so a queued loop restart or a concurrent Play sees it and
                // backs out; the rest of the teardown runs outside the lock.
                m_disposed = true;
            }

            // Unhook before tearing the player down.
            try
            {
                // Unhooked first so no new loop restart is queued while the player is being torn
                // down.
                MediaPlayer.EndReached -= OnEndReached;
                MediaPlayer.EncounteredError -= OnEncounteredError;
            }
            catch { }

            try
            {
                m_audioTap?.Stop();
                m_audioTap?.Dispose();
            }
            catch { }
            finally
            {
                m_audioTap = null;
            }

            // Disposing the renderer tears down its MediaPlayer and with it the VLC-owned
            // decode surface, which is why it is cleaned up as part of disposal rather
            // than left to the GC.
            try { m_renderer.Dispose(); } catch { }

            // The media is disposed after the renderer, once no player can still be using it.
            try { m_media?.Dispose(); } catch { }
            finally { m_media = null; }
        }
    }
}
