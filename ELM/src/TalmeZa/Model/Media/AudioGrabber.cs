/*
 * Receives decoded PCM audio buffers through the ISampleGrabberCB callback and plays them on a
 * shared-mode WASAPI output with adjustable volume and playback rate. Each BufferCB call copies
 * the unmanaged data into a reusable array and appends it to a 300 ms BufferedWaveProvider. The
 * player pulls samples from that buffer through a volume stage and then the nested varispeed
 * stage, which time-stretches with SoundTouch when the rate is not 1. The m_isPlaying flag,
 * written by play, stop and the stop event, decides whether BufferCB keeps incoming buffers at
 * all. Errors from the setters, play, stop, OnSeeking and the stop event go to Status and set
 * IsErrorRecoverable instead of being thrown.
 */
using DirectShowLib;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SoundTouch;
using System;
using System.Runtime.InteropServices;

namespace TalmeZa.Model.Media
{
    public sealed class AudioGrabber : ISampleGrabberCB, IDisposable
    {
        #region Audio Variable Speed

        /// <summary>
        /// Last stage before the player: at rate 0 it outputs silence, at rate 1 it passes source
        /// samples through, and at any other rate it feeds source blocks into SoundTouch and
        /// returns the stretched output.
        /// </summary>
        class VarispeedSampleProvider : ISampleProvider, IDisposable
        {
            private readonly ISampleProvider sourceProvider;
            private readonly SoundTouch<float, double> soundTouch;
            private float requestedPlaybackRate;
            /// <summary>
            /// Rate last applied inside Read; comparing it with the requested rate detects a switch
            /// from pass-through to stretching, which needs SoundTouch to be cleared first.
            /// </summary>
            private float soundTouchPlayBackRate;
            /// <summary>
            /// Set by Reposition and consumed at the start of the next Read, so the clear happens
            /// inside Read and not in the caller of Reposition.
            /// </summary>
            private bool repositionRequested;
            private readonly float[] sourceReadBuffer;
            private readonly float[] soundTouchReadBuffer; // big enough to read out all samples
            private readonly int channelCount;

            /// <summary>
            /// Buffer sizes follow the source format: 35 ms at 44100 Hz stereo gives 44100 * 35 /
            /// 1000 = 1543 frames, so 3086 floats, and a stretch buffer ten times that size of
            /// 30860 floats.
            /// </summary>
            public VarispeedSampleProvider(ISampleProvider sourceProvider, int readDurationMilliseconds)
            {
                requestedPlaybackRate = 1.0f;
                soundTouchPlayBackRate = 1.0f;
                TransposerBase<float>.SetAlgoritm(0);
                soundTouch = new SoundTouch<float, double>();
                this.sourceProvider = sourceProvider;
                // WaveFormat forwards to sourceProvider, so this line and the channel count must
                // come after sourceProvider is assigned.
                soundTouch.SetSampleRate(this.WaveFormat.SampleRate);
                this.channelCount = this.WaveFormat.Channels;
                soundTouch.SetChannels(channelCount);
                // read the requested duration at a time
                sourceReadBuffer = new float[(WaveFormat.SampleRate * readDurationMilliseconds) / 1000 * channelCount];
                // allow up to 10x stretch, need a huge buffer
                soundTouchReadBuffer = new float[sourceReadBuffer.Length * 10];
            }

            /// <summary>
            /// Writes up to count interleaved floats at offset and returns how many were written;
            /// it returns less than count only through the break, once the source has ended and
            /// SoundTouch has nothing left.
            /// </summary>
            public int Read(float[] buffer, int offset, int count)
            {
                // Read takes the rate once, so a PlaybackRate set during this call applies only
                // from the next Read.
                float rate = requestedPlaybackRate; // take a copy
                // The source is not read here, so its buffered samples are not consumed while the
                // rate is 0.
                if (rate == 0f)
                {
                    // Not timestretching this part at all.
                    // playback rate 0 means sound stopped. Attempt to use SoundTouch increases float precision error re stopped playback.
                    for (int i = 0; i < count; i++)
                    {
                        buffer[offset++] = 0f;
                    }

                    return count;
                }

                if (repositionRequested)
                {
                    soundTouch.Clear();
                    repositionRequested = false;
                }

                // Once set, the rest of this call reads the source directly into the output and
                // also primes SoundTouch with the same samples, so output does not stall while the
                // stretcher fills.
                bool isSourceOnlyMode = false;
                // Counts floats, not frames, written into the output so far.
                int outIndex = 0;
                // Set when the source returned nothing and SoundTouch was flushed, meaning only
                // its remaining output is left.
                bool done = false;

                while (outIndex < count)
                {
                    int required = count - outIndex;

                    if (rate == 1.0f || isSourceOnlyMode)
                    {
                        // In source-only mode this stores the stretch rate, which keeps the switch
                        // test below from firing again on the next Read.
                        soundTouchPlayBackRate = rate;
                        // no need for stretching.
                        // special casing for rate == 1.0f
                        int read = sourceProvider.Read(buffer, offset + outIndex, required);
                        // SoundTouch counts frames, so floats are divided by the channel count:
                        // 3086 stereo floats are 1543 frames.
                        if (isSourceOnlyMode)
                        {
                            // Add source to SoundTouch
                            soundTouch.PutSamples(buffer, read / channelCount);
                        }
                        outIndex += read;
                    }
                    else
                    {
                        // attempt to use SoundTouch algorithm to provide enough stretched sound data for playback.

                        // Switching from source to SoundTouch update : Need to clear SoundTouch's buffer to avoid mixing 2 streams.
                        if ((soundTouchPlayBackRate != rate) && (soundTouchPlayBackRate == 1.0f))
                        {
                            // Clear SoundTouch data.
                            soundTouch.Clear();

                            // Reset rate and get on-going.
                            soundTouch.SetRate(rate);
                            // From here to the end of this call, output plays at normal speed
                            // while SoundTouch fills; the next Read then takes its data from
                            // SoundTouch.
                            isSourceOnlyMode = true; // In case source seems insufficient.
                            continue; // to the loop
                        }

                        // Switching between two stretch rates keeps SoundTouch's buffered data and
                        // only updates its rate.
                        if (soundTouchPlayBackRate != rate)
                        {
                            soundTouchPlayBackRate = rate;
                            soundTouch.SetRate(soundTouchPlayBackRate);
                        }

                        // The source is read only when SoundTouch is empty, one full
                        // sourceReadBuffer block at a time.
                        if (soundTouch.AvailableSamples == 0)
                        { // no data in SoundTouch, need source data.
                          // read more data into stretcher
                            int sourceSamplesRead = sourceProvider.Read(sourceReadBuffer, 0, sourceReadBuffer.Length);

                            if (sourceSamplesRead > 0)
                            {
                                // If there is still source data to process, add that to SoundTouch
                                soundTouch.PutSamples(sourceReadBuffer, sourceSamplesRead / channelCount);
                            }
                            else
                            {
                                // If source reader ended, SoundTouch has to drain...
                                done = true;
                                // also need flush, when no new source comes into SoundTouch, otherwise there always would be some buffered left which we would never receive.
                                soundTouch.Flush();
                            }
                        }

                        // The request is converted to frames and the result back to floats: 1000
                        // stereo floats ask for 500 frames and give at most 1000 floats.
                        int soundTouchResult = soundTouch.ReceiveSamples(soundTouchReadBuffer, required / channelCount) * channelCount;
                        for (int i = 0; i < soundTouchResult; i++)
                        {
                            buffer[offset + outIndex++] = soundTouchReadBuffer[i];
                        }

                        // The loop ends early only when the source has ended and the flushed
                        // SoundTouch yields nothing more.
                        if ((soundTouchResult == 0) && done)
                        {
                            break;
                        }
                    }
                }

                return outIndex;
            }

            public WaveFormat WaveFormat
            {
                get { return sourceProvider.WaveFormat; }
            }

            /// <summary>
            /// The setter only stores the value; Read picks it up on its next call.
            /// </summary>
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

            /// <summary>
            /// The outer class calls this on play and on seeking.
            /// </summary>
            public void Reposition()
            {
                repositionRequested = true;
            }
        }

        #endregion

        /// <summary>
        /// Cached so the setter can skip values that did not change.
        /// </summary>
        private double m_playRate = 1.0;
        private double m_volume = 1.0;

        /// <summary>
        /// Volatile because it is read in BufferCB and written from the control methods and the
        /// stop event, which may run on different threads.
        /// </summary>
        private volatile bool m_isPlaying = false;
        /// <summary>
        /// Set by every recorded control or stop-event failure and never cleared in this class.
        /// </summary>
        private bool m_isErrorRecoverable = false;

        /// <summary>
        /// Transfer array reused by BufferCB; it only grows, to the largest buffer length seen.
        /// </summary>
        private byte[] m_buffer;
        private BufferedWaveProvider m_bufferedWaveProvider;
        private VolumeSampleProvider m_volumeProvider;
        private VarispeedSampleProvider m_variSpeedProvider;
        private WasapiOut m_player;

        private SubsystemStatus m_status = new SubsystemStatus();

        /// <summary>
        /// Throws for channel counts other than 1 or 2, then builds the chain: buffered bytes,
        /// float samples, volume, varispeed, WASAPI output, each stage reading from the one before.
        /// </summary>
        public AudioGrabber(WaveFormatEx formatEx)
        {
            // Validate format.
            if (formatEx.nChannels == 0 || formatEx.nChannels > 2)
            {
                throw new Exception(string.Format("Audio format not supported. The number of channels is {0} but must be 1 or 2.", formatEx.nChannels));
            }

            // Makes the audio output chain.
            WaveFormat format = WaveFormat.CreateCustomFormat(WaveFormatEncoding.Pcm, formatEx.nSamplesPerSec, formatEx.nChannels, (int)formatEx.nAvgBytesPerSec, formatEx.nBlockAlign, formatEx.wBitsPerSample);
            // With DiscardOnBufferOverflow set, data beyond 300 ms is dropped instead of making
            // AddSamples fail when the grabber delivers faster than playback consumes.
            m_bufferedWaveProvider = new BufferedWaveProvider(format) { DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromMilliseconds(300) };
            m_volumeProvider = new VolumeSampleProvider(m_bufferedWaveProvider.ToSampleProvider());
            m_variSpeedProvider = new VarispeedSampleProvider(m_volumeProvider, 35);
            m_player = new WasapiOut(AudioClientShareMode.Shared, useEventSync: true, latency: 70);
            m_player.PlaybackStopped += player_PlaybackStopped;
            m_player.Init(m_variSpeedProvider);
        }

        public double PlayRate
        {
            get
            {
                return m_playRate;
            }
            set
            {
                // The cached rate is updated before the provider call, so it keeps the new value
                // even when that call fails.
                if( m_playRate == value )
                {
                    return;
                }
                m_playRate = value;
                try
                {
                    m_variSpeedProvider.PlaybackRate = (float)value;
                }
                catch( Exception e )
                {
                    m_isErrorRecoverable = true;
                    this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.AudioError, "Error setting audio play rate", e);                
                }
            }
        }

        public double Volume
        {
            get
            {
                return m_volume;
            }
            set
            {
                // Same as PlayRate: equal values are skipped and the cached volume is kept even if
                // setting the provider fails.
                if (m_volume == value)
                {
                    return;
                }
                m_volume = value;
                try
                {
                    m_volumeProvider.Volume = (float)value;
                }
                catch (Exception e)
                {
                    m_isErrorRecoverable = true;
                    this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.AudioError, "Error setting audio volume", e);
                }
            }
        }

        public void play()
        {
            try
            {
                // Only when not already playing are stale buffered audio and stretcher state
                // dropped, so playback starts from samples queued after this point.
                if (m_player.PlaybackState != PlaybackState.Playing)
                {
                    m_bufferedWaveProvider.ClearBuffer();    // Clear previous state.
                    m_variSpeedProvider.Reposition();   // SoundTouch uses some upfront internal buffering, so we have to flush that when we seek.

                    m_player.Play();
                    // Set after Play starts, so BufferCB begins queuing samples only once the
                    // output runs.
                    m_isPlaying = true;
                }
            }
            catch (Exception e)
            {
                m_isPlaying = false;
                m_isErrorRecoverable = true;
                this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.AudioError, "Error playing audio", e);
            }
        }
        /// <summary>
        /// Pause does the same as stop; the next play then clears the buffer, so no buffered audio
        /// carries over.
        /// </summary>
        public void pause()
        {
            stop();
        }
        public void stop()
        {
            try
            {
                if (m_player.PlaybackState != PlaybackState.Stopped)
                {
                    m_player.Stop();
                }
            }
            catch (Exception e)
            {
                m_isErrorRecoverable = true;
                this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.AudioError, "Error stopping audio", e);
            }
            // Cleared even when Stop threw, so BufferCB stops queuing samples either way.
            m_isPlaying = false;
        }
        /// <summary>
        /// Drops audio queued before the seek and has the stretcher clear on its next Read; the
        /// playback state is not changed.
        /// </summary>
        public void OnSeeking()
        {
            try
            {
                m_bufferedWaveProvider.ClearBuffer();
                m_variSpeedProvider.Reposition();           // SoundTouch uses some upfront internal buffering, so we have to flush that when we seek.
            }
            catch (Exception e)
            {
                m_isErrorRecoverable = true;
                this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.AudioError, "Error seeking audio", e);
            }
        }

        /// <summary>
        /// Errors while disposing the player are ignored, then the status is cleared.
        /// </summary>
        public void Dispose()
        {
            try
            {
                m_player?.Dispose();
            }
            catch { }
            m_status.clear();
        }


        #region ISampleGrabberCB implementation.

        /// <summary>
        /// Data is taken only through BufferCB; this callback does nothing.
        /// </summary>
        public int SampleCB(double sampleTime, IMediaSample s)
        {
           return 0;
        }

        /// <summary>
        /// While not playing, incoming buffers are dropped; it returns 0 whatever happens.
        /// </summary>
        public int BufferCB(double sampleTime, IntPtr buffer, int bufferLen)
        {
            if(!m_isPlaying)
            {
                return 0;
            }
            try
            {
                if (m_buffer == null || m_buffer.Length < bufferLen)
                {
                    m_buffer = new byte[bufferLen];
                }
                // After the resize above m_buffer holds at least bufferLen bytes, so exactly
                // bufferLen bytes are copied.
                System.Runtime.InteropServices.Marshal.Copy(buffer, m_buffer, 0, Math.Min(m_buffer.Length, bufferLen));
                m_bufferedWaveProvider.AddSamples(m_buffer, 0, bufferLen);
            }
            catch( Exception e)
            {
                // Errors here go to Status but do not set IsErrorRecoverable.
                this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.AudioError, "Audio grabber error", e);
            }

            return 0;
        }

        #endregion

        public SubsystemStatus Status
        {
            get
            {
                return m_status;
            }
        }

        private void player_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            if( e.Exception != null )
            {
                m_isErrorRecoverable = true;

                // One specific HResult gets a fixed disconnect message without exception details;
                // any other exception is attached to the status.
                if ( e.Exception.HResult == -2004287484)
                {
                    this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.AudioError, "Audio client disconnected", "");
                }
                else
                {
                    this.Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.AudioError, "Audio stopped", e.Exception);
                }
            }
            // A late stop event must not clear the flag of a playback restarted since.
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
    }
}
