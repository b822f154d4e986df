/*
 * Receives raw PCM buffers from a DirectShow sample grabber callback and plays them through a
 * WASAPI shared-mode output with volume and speed control. Audio flows from BufferCB into a
 * BufferedWaveProvider, is converted to float samples, scaled by a VolumeSampleProvider and passed
 * through the nested VarispeedSampleProvider, which WasapiOut pulls from. The m_isPlaying flag
 * gates the callback, so samples arriving while stopped are dropped rather than queued. Failures
 * in the playback controls are recorded as cosmetic errors in Status and mark the error
 * recoverable instead of throwing.
 */
using DirectShowLib;
using NAudio.CoreAudioApi;
using NAudio.Wave.SampleProviders;
using NAudio.Wave;
using SoundTouch;
using System.Globalization;
using System.Runtime.InteropServices;

namespace ELM.Model.Media;


/// <summary>
/// Receives audio and controls audio playing
/// </summary>
public sealed class AudioGrabber : ISampleGrabberCB, IDisposable
{
    /// <summary>
    /// Volatile because BufferCB reads it on the grabber's calling thread while play, stop and the
    /// PlaybackStopped handler write it.
    /// </summary>
    private volatile bool m_isPlaying;
    private bool m_isErrorRecoverable;
    /// <summary>
    /// Reused copy buffer for BufferCB; it grows to the largest buffer seen and never shrinks.
    /// </summary>
    private byte[]? m_buffer;
    private BufferedWaveProvider m_bufferedWaveProvider = null!;
    private VolumeSampleProvider m_volumeProvider = null!;
    private VarispeedSampleProvider m_variSpeedProvider = null!;
    private WasapiOut m_player = null!;
    private double m_playRate = 1;
    private double m_volume = 1;
    private SubsystemStatus m_status = new SubsystemStatus();


    /// <summary>
    /// 44.1 kHz, 16-bit, stereo PCM.
    /// </summary>
    public static WaveFormat DefaultVlcFormat
    {
        get
        {
            return new WaveFormat(44100, 16, 2);
        }
    }


    //------------------------------
    //  External control
    //------------------------------


    public AudioGrabber(WaveFormat format)
    {
        // Only mono and stereo are accepted; the varispeed stage sizes its buffers and converts
        // between floats and frames using the channel count.
        if (format.Channels == 0 || format.Channels > 2)
            throw new Exception(String.Format(CultureInfo.InvariantCulture, "$$$UNSUPPORTED AUDIO CHANNEL COUNT: {0}", format.Channels));

        initChain(format);
	}


	public AudioGrabber(WaveFormatEx formatEx)
    {
        if (formatEx.nChannels == 0 || formatEx.nChannels > 2)
            throw new Exception(String.Format(CultureInfo.InvariantCulture, "$$$UNSUPPORTED AUDIO CHANNEL COUNT: {0}", formatEx.nChannels));

        // Rebuilds the DirectShow format block as an NAudio PCM format, keeping its rate, channel
        // count, byte rate, block alignment and bit depth.
        var format = WaveFormat.CreateCustomFormat(WaveFormatEncoding.Pcm, formatEx.nSamplesPerSec, formatEx.nChannels, formatEx.nAvgBytesPerSec, formatEx.nBlockAlign, formatEx.wBitsPerSample);

        initChain(format);
	}


    private void initChain(WaveFormat format)
	{
        m_bufferedWaveProvider = new BufferedWaveProvider(format);
		// With discarding on, bytes that do not fit in the 5 second buffer are dropped instead of
		// raising an error from AddSamples in BufferCB.
		m_bufferedWaveProvider.DiscardOnBufferOverflow = true;
		m_bufferedWaveProvider.BufferDuration = TimeSpan.FromMilliseconds(5000);

		m_volumeProvider = new VolumeSampleProvider(m_bufferedWaveProvider.ToSampleProvider());

		// 35 ms source chunks, e.g. 44100 Hz stereo gives 44100 x 35 / 1000 = 1543 frames, 3086 floats
		// per chunk.
		m_variSpeedProvider = new VarispeedSampleProvider(m_volumeProvider, 35);

		// initialize playing environment
		m_player = new WasapiOut(AudioClientShareMode.Shared, true, 70);
		m_player.PlaybackStopped += player_PlaybackStopped;
		m_player.Init(m_variSpeedProvider);
	}


	/// <summary>
	/// Gets and sets the play rate of this. Affects the speed of audio playback.
	/// </summary>
	public double PlayRate
    {
        get
        {
            return m_playRate;
        }
        set
        {
            if (m_playRate == value) return;
            m_playRate = value;

			try
			{
				// The varispeed stage reads this value at the start of its next Read, so a change
				// applies from the next output buffer.
				m_variSpeedProvider.PlaybackRate = (float)value;
			}
			catch (Exception ex)
			{
				m_isErrorRecoverable = true;
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.cosmetic, "$$$INVALID AUDIO PLAYBACK RATE", ex);
			}
		}
    }


    /// <summary>
    /// Sets the output volume rate (0.0-1.0). Affects only this particular instance.
    /// </summary>
    public double Volume
    {
        get
        {
            return m_volume;
        }
        set
        {
            if (m_volume == value) return;
            m_volume = value;

			try
			{
				// VolumeSampleProvider multiplies each float sample, so 0.5 halves the amplitude.
				m_volumeProvider.Volume = (float)value;
			}
			catch (Exception ex)
			{
				m_isErrorRecoverable = true;
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.cosmetic, "$$$INVALID AUDIO VOLUME", ex);
			}
		}
    }



    /// <summary>
    /// Start playing the audio.
    /// </summary>
    public void play()
    {
        try
        {
            // Any state other than Playing, including Paused, first discards queued audio and asks
            // SoundTouch to clear, so playback resumes with fresh samples rather than stale ones.
            if (m_player.PlaybackState != PlaybackState.Playing)
            {
                m_bufferedWaveProvider.ClearBuffer();
                m_variSpeedProvider.Reposition();
				m_player.Play();
				// Set only after Play succeeds, so BufferCB keeps dropping samples if starting
				// fails.
				m_isPlaying = true;
			}
		}
        catch (Exception ex)
        {
            m_isPlaying = false;
			m_isErrorRecoverable = true;
			Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.cosmetic, "$$$FAILED STARTING AUDIO PLAYBACK", ex);
		}
    }


    /// <summary>
    /// Pause the audio playing.
    /// </summary>
    public void pause()
    {
        // Pause is a full stop; the next play() discards buffered audio as for a fresh start.
        stop();
    }


    /// <summary>
    /// Stop the audio playing.
    /// </summary>
    public void stop()
    {
        try
        {
			if (m_player.PlaybackState != PlaybackState.Stopped)
			{
				m_player.Stop();
			}
		}
        catch (Exception ex)
        {
			m_isErrorRecoverable = true;
			Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.cosmetic, "$$$FAILED STOPPING AUDIO PLAYBACK", ex);
		}

		// Cleared even when Stop throws, so BufferCB stops queuing samples either way.
		m_isPlaying = false;
	}


    /// <summary>
    /// Called when video position has changed.
    /// </summary>
    public void OnSeeking()
    {
        try
        {
			// SoundTouch is only flagged for clearing here; the clear itself happens on the audio
			// thread at the next Read.
			m_bufferedWaveProvider.ClearBuffer();
			m_variSpeedProvider.Reposition();
		}
        catch (Exception ex)
        {
			m_isErrorRecoverable = true;
			Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.cosmetic, "$$$FAILED SEEKING AUDIO PLAYBACK", ex);
		}
    }

    /// <summary>
    /// Release this.
    /// </summary>
    public void Dispose()
    {
		try
		{
			if (m_player != null)
                m_player.Dispose();
        }
        catch {}
		m_status.clear();
    }


    #region ISampleGrabberCB Members


	/// <summary>
	/// Unused path; audio is taken from BufferCB, and 0 reports success to DirectShow.
	/// </summary>
	public int SampleCB(double sampleTime, IMediaSample s)
    {
        return 0;
    }


    /// <summary>
    /// Copies the native buffer into managed memory and queues it; the result is always 0, and a
    /// failure here sets a cosmetic error without marking it recoverable.
    /// </summary>
    public int BufferCB(double sampleTime, nint buffer, int bufferLen)
    {
        if (!m_isPlaying)
            return 0;
        
        try
        {
            if (m_buffer == null || m_buffer.Length < bufferLen)
                m_buffer = new byte[bufferLen];

			Marshal.Copy(buffer, m_buffer, 0, Math.Min(m_buffer.Length, bufferLen));

			m_bufferedWaveProvider.AddSamples(m_buffer, 0, bufferLen);
        }
        catch (Exception ex)
        {
			Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.cosmetic, "$$$FAILED PROCESSING AUDIO DATA", ex);
		}

		return 0;
    }


    #endregion



    public BufferedWaveProvider? BufferedWaveProvider
    {
        get
        {
			return m_bufferedWaveProvider;
		}
    }


    /// <summary>
    /// Lets an external audio tap report its failures through this instance's Status, marked
    /// recoverable.
    /// </summary>
    public void onAudioTapError(string message, Exception e)
    {
		m_isErrorRecoverable = true;
		Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.cosmetic, message, e);
	}


    public SubsystemStatus Status
    {
        get
        {
            return m_status;
        }
    }


    /// <summary>
    /// Raised by WasapiOut when playback ends; an exception in the arguments means the output
    /// failed rather than a requested stop.
    /// </summary>
    private void player_PlaybackStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception != null)
        {
            m_isErrorRecoverable = true;
            if (e.Exception.HResult == unchecked((int)0x88890004)) // audio device invalidated
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.cosmetic, ELM.View.Localizer.T("$$$AUDIO DEVICE LOST", "$$$AUDIO DEVICE LOST"), "");
            else
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.cosmetic, ELM.View.Localizer.T("$$$AUDIO PLAYBACK STOPPED", "$$$AUDIO PLAYBACK STOPPED"), e.Exception);
        }

        // A stop clears the playing flag unless playback was restarted since. A device loss leaves
        // the player in the playing state, so it always clears the flag.
        if (e.Exception != null || m_player.PlaybackState == PlaybackState.Stopped)
            m_isPlaying = false;
    }


    public bool IsErrorRecoverable
    {
        get
        {
            return m_isErrorRecoverable;
        }
    }



    //-----------------------------------------
    //  Internals
    //-----------------------------------------



	class VarispeedSampleProvider : ISampleProvider, IDisposable
	{
		/// <summary>
		/// Speed stage between the volume stage and WasapiOut: at rate 1 it passes samples straight
		/// through, at rate 0 it outputs silence, and at other rates it feeds 35 ms source chunks
		/// into SoundTouch and returns its processed output.
		/// </summary>
		private readonly ISampleProvider sourceProvider;
		private readonly SoundTouch.SoundTouch<float, double> soundTouch = new();  // <Sample type (just "float" supported now), type for playback rate>
		private readonly float[] sourceReadBuffer;
		private readonly float[] soundTouchReadBuffer;
		private readonly int channelCount;

		private float requestedPlaybackRate = 1;
		private float soundTouchPlayBackRate = 1;
		bool repositionRequested;

		/// <summary>
		/// Runs once for the type, so the linear transposer applies to every instance.
		/// </summary>
		static VarispeedSampleProvider() => TransposerBase<float>.SetAlgoritm(TransposerBase<float>.EnumAlgorithm.Linear);


		public VarispeedSampleProvider(ISampleProvider sourceProvider, int pitchMs)
		{
			this.sourceProvider = sourceProvider;
			soundTouch.SetSampleRate(sourceProvider.WaveFormat.SampleRate);
			channelCount = sourceProvider.WaveFormat.Channels;
			soundTouch.SetChannels(channelCount);
			// The long cast keeps rate times milliseconds from overflowing int before the
			// division; 48000 Hz mono with 35 ms gives 1680 floats.
			sourceReadBuffer = new float[(long)sourceProvider.WaveFormat.SampleRate * pitchMs / 1000 * channelCount];
			soundTouchReadBuffer = new float[sourceReadBuffer.Length * 10];
		}


		public int Read(float[] buffer, int offset, int count)
		{
			var playbackRate = requestedPlaybackRate;
			// Rate zero returns silence for the whole request without reading the source, so
			// queued audio stays in the buffer.
			if (playbackRate == 0)
			{
				// zero playback -> feed zeros
				for (var i = 0; i < count; ++i)
					buffer[offset++] = 0;

				return count;
			}

			// reposition
			if (repositionRequested)
			{
				soundTouch.Clear();
				repositionRequested = false;
			}

			// do work
			var receiveMode = false;
			var outputSampleCount = 0;
			bool maybeLastRound = false;
			// Loops until the request is filled; only the end-of-source case below can return
			// fewer samples.
			while (outputSampleCount < count)
			{
				var readTodoCount = count - outputSampleCount;
				// In the call where the rate leaves 1.0, output stays pass-through for the rest of
				// the request while the same samples are also put into SoundTouch, so it already
				// holds input when the next call starts reading from it.
				if (playbackRate == 1 || receiveMode)
				{
					// Recording the rate here makes the next call take the final branch without
					// another Clear.
					soundTouchPlayBackRate = playbackRate;

					// pass through
					var sourceReadCount = sourceProvider.Read(buffer, offset + outputSampleCount, readTodoCount);
					if (receiveMode)
						soundTouch.PutSamples(buffer, sourceReadCount / channelCount);
					outputSampleCount += sourceReadCount;
				}
				else if (soundTouchPlayBackRate != playbackRate && soundTouchPlayBackRate == 1)
				{
					// playback rate changed from being 1.0f: clear and flush soundtouch and feed source data to it
					soundTouch.Clear();
					soundTouch.SetRate(playbackRate);
					receiveMode = true;
				}
				else
				{
					if (soundTouchPlayBackRate != playbackRate)
					{
						// playback rate changed (or first iteration): update playback rate
						soundTouchPlayBackRate = playbackRate;
						soundTouch.SetRate(soundTouchPlayBackRate);
					}

					// One 35 ms source chunk is pushed per iteration, and only when SoundTouch has
					// nothing left to hand out.
					if (soundTouch.AvailableSamples == 0)
					{
						// read source samples to be able to provide output
						var sourceReadCount = sourceProvider.Read(sourceReadBuffer, 0, sourceReadBuffer.Length);
						if (sourceReadCount > 0)
						{
							soundTouch.PutSamples(sourceReadBuffer, sourceReadCount / channelCount);
						}
						else
						{	// end of source
							maybeLastRound = true;
							soundTouch.Flush();
						}
					}

					// SoundTouch is ready for pushing output. Read some samples from it.
					var soundTouchOutSampleCount = soundTouch.ReceiveSamples(soundTouchReadBuffer, readTodoCount / channelCount) * channelCount;
					for (var i = 0; i < soundTouchOutSampleCount; ++i)
						buffer[offset + outputSampleCount++] = soundTouchReadBuffer[i];

					// After a flush, a round that yields nothing ends the call with fewer than
					// count samples.
					if (soundTouchOutSampleCount == 0 && maybeLastRound)
						break; // end
				}
			}

			return outputSampleCount;
		}

		public WaveFormat WaveFormat
		{
			get
			{
				return sourceProvider.WaveFormat;
			}
		}


        public float PlaybackRate
		{
			get
			{
				return requestedPlaybackRate;
			}
			set
			{
				if (requestedPlaybackRate != value)
				{
					requestedPlaybackRate = value;
				}
			}
		}

        public void Dispose()
		{

		}


        public void Reposition()
		{
			repositionRequested = true;
		}
	}
}
