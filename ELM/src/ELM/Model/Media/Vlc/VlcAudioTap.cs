using System;
using System.Globalization;
using System.Runtime.InteropServices;
using ELM.Model.Diagnostics;
using LibVLCSharp.Shared;
using NAudio.Wave;

namespace ELM.Model.Media.Vlc;

/// <summary>
/// Routes VLC's decoded PCM into an NAudio BufferedWaveProvider.
/// The callbacks fire on a VLC worker thread.
/// </summary>
public sealed class VlcAudioTap : IDisposable
{
    private readonly MediaPlayer m_mediaPlayer;
    private readonly BufferedWaveProvider m_bufferedWaveProvider;

    private readonly int m_channels;
    private readonly int m_bytesPerFrame;

    // Keep delegates alive for the lifetime of the instance; garbage
    // collection can otherwise collect callbacks marshaled into native code.
    private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCAudioPlayCb m_playCb;
    private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCAudioPauseCb m_pauseCb;
    private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCAudioResumeCb m_resumeCb;
    private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCAudioFlushCb m_flushCb;
    private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCAudioDrainCb m_drainCb;

    // Scratch buffer for PCM copied out of libVLC's memory.
    private byte[]? m_buffer;

    // Tap pause state: while false, incoming PCM is not buffered.
    private volatile bool m_isPlaying;

    private const int HealthIntervalMs = 5000;
    private const int StarvingMs = 60;
    private const double PinnedFraction = 0.9;

    // The buffer health is not checked while the buffer fills after a start.
    private const int SettleMs = 3000;

    private long m_startedTick;
    private long m_lastHealthTick;

    private bool m_disposed;

    private const string FormatS16N = "S16N";
    private const int BytesPerSample = sizeof(short);

    public MediaPlayer MediaPlayer => this.m_mediaPlayer;

    public Action<string, Exception>? OnError { get; set; }

    // NAudio's BufferedWaveProvider is not thread-safe and the libVLC callbacks
    // run on libVLC threads: every interaction with m_bufferedWaveProvider goes
    // through m_bufferLock.
    private readonly object m_bufferLock = new object();

    public VlcAudioTap(MediaPlayer mediaPlayer, BufferedWaveProvider bufferedWaveProvider)
    {
        if (mediaPlayer == null)
        {
            throw new ArgumentNullException(nameof(mediaPlayer));
        }
        m_mediaPlayer = mediaPlayer;
        this.m_bufferedWaveProvider = bufferedWaveProvider ?? throw new ArgumentNullException(nameof(bufferedWaveProvider));

        // The provider's format decides everything VLC is asked for; 16-bit mono or stereo is
        // required.
        WaveFormat format = this.m_bufferedWaveProvider.WaveFormat;
        // "S16N" is signed 16-bit PCM, so the provider must be 16-bit.
        if (format.BitsPerSample != 16)
        {
            throw new Exception(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "VLC audio tap: only 16-bit PCM is supported (provider reports {0} bits per sample)",
                    format.BitsPerSample));
        }
        if ((format.Channels == 0) || (format.Channels > 2))
        {
            throw new Exception(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "VLC audio tap: only mono and stereo are supported (provider reports {0} channels)",
                    format.Channels));
        }
        this.m_channels = format.Channels;
        // One frame is one sample per channel; for stereo that is 4 bytes.
        this.m_bytesPerFrame = this.m_channels * BytesPerSample;

        m_playCb = OnPlay;
        m_pauseCb = OnPause;
        m_resumeCb = OnResume;
        m_flushCb = OnFlush;
        m_drainCb = OnDrain;
    }

    /// <summary>
    /// Sets the S16N output format of the provider and installs the audio callbacks on the player.
    /// </summary>
    public void SetupCallbacks()
    {
        var format = m_bufferedWaveProvider.WaveFormat;

        // VLC must deliver the same rate and channel count as the provider, or AddSamples would
        // misinterpret the bytes.
        m_mediaPlayer.SetAudioFormat(
                FormatS16N,
                (uint)format.SampleRate,
                (uint)m_channels);

        m_mediaPlayer.SetAudioCallbacks(
                m_playCb,
                m_pauseCb,
                m_resumeCb,
                m_flushCb,
                m_drainCb);
    }

    public void Start()
    {
        // A repeated Start returns early, so it neither clears the buffer nor resets the settle
        // timer.
        if (m_isPlaying)
        {
            return;
        }

        // Stale samples must never play after a (re)start.
        lock (m_bufferLock)
        {
            m_bufferedWaveProvider.ClearBuffer();
        }

        m_isPlaying = true;
        m_startedTick = Environment.TickCount64;
        // Zero makes the first health check after the settle period run right away.
        m_lastHealthTick = 0;
    }

    // After this returns, incoming PCM is no longer buffered.
    public void Stop()
    {
        m_isPlaying = false;
    }

    // Drops the buffered PCM, so stale pre-seek audio is not played at the new position.
    public void OnSeeking()
    {
        try
        {
            lock (m_bufferLock)
            {
                m_bufferedWaveProvider.ClearBuffer();
            }
        }
        catch (Exception ex)
        {
            OnError?.Invoke("Error during the prebuffering of the audio.", ex);
        }
    }

    private void OnPlay(nint data, nint samples, uint count, long pts)
    {
        // While stopped or paused, PCM is dropped rather than queued.
        if (!m_isPlaying)
        {
            return;
        }

        if ((samples == IntPtr.Zero) || (count == 0))
        {
            return;
        }

        // checked throws OverflowException on huge counts instead of wrapping; the catch below
        // reports that through OnError.
        int bytes = checked((int)count * m_bytesPerFrame);
        if (bytes <= 0)
        {
            return;
        }

        try
        {
            // The scratch buffer only grows, so steady playback does not allocate.
            if (this.m_buffer == null || this.m_buffer.Length < bytes)
            {
                this.m_buffer = new byte[bytes];
            }

            // Copy the PCM out of libVLC's memory; nothing may outlive the callback.
            Marshal.Copy(samples, this.m_buffer, 0, Math.Min(this.m_buffer.Length, bytes));

            lock (m_bufferLock)
            {
                m_bufferedWaveProvider.AddSamples(this.m_buffer, 0, bytes);
            }

            checkBufferHealth();
        }
        catch (Exception ex)
        {
            OnError?.Invoke("AddSamples fails.", ex);
        }
    }

    private void checkBufferHealth()
    {
        long now = Environment.TickCount64;
        // No warnings during the first 3 s, while the buffer fills.
        if (now - m_startedTick < SettleMs)
        {
            return;
        }

        // At most one health check every 5 s.
        if (now - m_lastHealthTick < HealthIntervalMs)
        {
            return;
        }

        m_lastHealthTick = now;

        TimeSpan buffered;
        TimeSpan configured;

        lock (m_bufferLock)
        {
            buffered = m_bufferedWaveProvider.BufferedDuration;
            configured = m_bufferedWaveProvider.BufferDuration;
        }

        if (buffered.TotalMilliseconds < StarvingMs)
        {
            Log.Warn(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "audio buffer starving: {0:F0} ms buffered of {1:F0} ms configured",
                    buffered.TotalMilliseconds,
                    configured.TotalMilliseconds));
            return;
        }

        // A buffer pinned near its ceiling means the device is consuming slower than
        // PCM arrives.
        if ((configured > TimeSpan.Zero)
            && (buffered.TotalMilliseconds > (configured.TotalMilliseconds * PinnedFraction)))
        {
            Log.Warn(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "audio buffer riding its ceiling: {0:F0} ms buffered of {1:F0} ms configured",
                    buffered.TotalMilliseconds,
                    configured.TotalMilliseconds));
        }
    }

    private void OnPause(nint data, long pts)
    {
        m_isPlaying = false;
    }

    private void OnResume(nint data, long pts)
    {
        // Resume re-enables buffering without clearing, unlike Start.
        m_isPlaying = true;
    }

    private void OnFlush(nint data, long pts)
    {
        try
        {
            lock (m_bufferLock)
            {
                m_bufferedWaveProvider.ClearBuffer();
            }
        }
        catch (Exception ex)
        {
            OnError?.Invoke("Error in the OnFlush method.", ex);
        }
    }

    private void OnDrain(nint data)
    {
    }

    public void Dispose()
    {
        if (m_disposed)
        {
            return;
        }

        // The callbacks stay installed on the player; setting the flag only stops further
        // buffering.
        m_disposed = true;

        m_isPlaying = false;
    }
}
