/*
 * Plays a media file through a DirectShow filter graph that decodes it but never displays or
 * sounds it. The source's video pin feeds an RGB24 sample grabber ending in a null renderer, and
 * an optional audio pin feeds a PCM grabber the same way, so callers receive decoded frames and
 * audio through grabber callbacks. The constructor builds the graph, installs a custom
 * ReferenceClock and registers the graph's event handle with a shared MediaEventHandler, which
 * calls back into handleDXEvent and handleDXErrorEvent. Start, Pause, Stop, Rewind and seeking
 * bracket graph calls with clock interrupts and record failures in the SubsystemStatus instead of
 * throwing. Dispose moves the state to Exiting, unregisters and releases the COM objects.
 */
using DirectShowLib;
using TalmeZa.MVVM;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeZa.Model.Media
{
    /// <summary>
    /// The class to play media with DirectShow
    /// </summary>
    public sealed class DxPlay : DXEventHandler, IDisposable
    {
        /// <summary>
        /// Exiting is set only by CloseInterfaces and never left, so after disposal Start, Pause,
        /// Stop and Rewind all return without touching the graph.
        /// </summary>
        public enum GraphState
        {
            Stopped,
            Paused,
            Running,
            Exiting
        }

        #region Interfaces

        private string m_sFileName;         // The video file name

        private IFilterGraph2 m_FilterGraph;     // The filter graph manager
        /// <summary>
        /// Obtained by casting m_FilterGraph in SetupGraph, so these share its COM object;
        /// CloseInterfaces releases m_FilterGraph and the grabbers but only clears m_mediaCtrl.
        /// </summary>
        private IMediaControl m_mediaCtrl = null; // Media control
        private IMediaEvent m_mediaEvent = null; // Media event interface
        private IMediaPosition m_mediaPosition = null; // Media position interface

        /// <summary>
        /// Always set once construction succeeds, so SetGrabberCallback can be called on any
        /// constructed player.
        /// </summary>
        private ISampleGrabber m_sampGrabber; // The Sample Grabber filter
        /// <summary>
        /// Stays null when the source has no output pin named "audio"; m_waveFormat is then null
        /// too, which callers can test through WaveFormat.
        /// </summary>
        private ISampleGrabber m_audioSampGrabber; // The Audio Sample Grabber filter
        #endregion

        #region Media Props

        private int m_videoWidth; // Video width
        private int m_videoHeight; // Video height
        /// <summary>
        /// Bytes per row, derived in SaveSizeInfo as ImageSize divided by height.
        /// </summary>
        private int m_stride; // Video stride
        private int m_ImageSize; // Image size
        /// <summary>
        /// Converted from the graph's 100-nanosecond units; the PositionMs setter uses it to clamp
        /// seeks.
        /// </summary>
        private int m_durationMs; // Duration (ms)

        private MediaEventHandler m_eventHandler; // DirectShow event handler
        /// <summary>
        /// Written under the lock but read without it by the state checks, IsPlaying and
        /// StartAsync, which can run on other threads, hence volatile.
        /// </summary>
        private volatile GraphState m_State;

        /// <summary>
        /// Replaced by setNewClock during SetupGraph, so the instance created here is not the one
        /// the graph uses.
        /// </summary>
        private ReferenceClock m_clock = new ReferenceClock();
        /// <summary>
        /// Kept so that setNewClock can hand the same limiter to a newly created clock.
        /// </summary>
        private FrameRateLimiter m_frameRateLimiter;

        private double m_playRate = 1;
        /// <summary>
        /// Keeps StartAsync from queuing a second start while one is still pending on the thread
        /// pool.
        /// </summary>
        private volatile bool m_isStarting;
        /// <summary>
        /// Reflects only the most recent error event passed to handleDXErrorEvent.
        /// </summary>
        private bool m_isErrorRecoverable;

        #endregion

        /// <summary>
        /// Playback errors land here as events rather than propagating to callers.
        /// </summary>
        private SubsystemStatus m_status = new SubsystemStatus();

        /// <summary>
        /// A second call finds the state already Exiting and the COM fields already null.
        /// </summary>
        public void Dispose()
        {
            CloseInterfaces();
            m_status.clear();
        }

        /// <summary>
        /// The class to play media with DirectShow
        /// </summary>
        /// <param name="FileName">video file to play</param>
        public DxPlay(String FileName, MediaEventHandler eventHandler)
        {
            // Any failure disposes the partly built graph and unregisters nothing that was not
            // added, then rethrows, so no half-constructed player is returned.
            try
            {
                if (!System.IO.File.Exists(FileName))
                {
                    throw new Exception("Video file not found " + FileName);
                }
                m_sFileName = FileName;
                SetupGraph(FileName); // Render the file

                IntPtr ptr;
                // The Win32 handle the graph signals when events are queued; it is handed to
                // eventHandler together with the IMediaEvent interface.
                validateDShowHR(m_mediaEvent.GetEventHandle(out ptr), "Error getting the event handle");

                eventHandler.addPlayer(this, m_mediaEvent, ptr);
                // Assigned only after addPlayer succeeds, so CloseInterfaces calls removePlayer
                // only for a player that was registered.
                m_eventHandler = eventHandler;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public GraphState State
        {
            get { return m_State; }
        }
        public SubsystemStatus Status
        {
            get { return m_status; }
        }

        /// <summary>
        /// Stored as well as pushed to the current clock so a clock created later by setNewClock
        /// gets the same limiter.
        /// </summary>
        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
            m_frameRateLimiter = limiter;
            if (m_clock != null)
            {
                m_clock.setFrameRateLimiter(limiter);
            }
        }

        public string FileName
        {
            get { return m_sFileName; }
        }

        public int DurationMs
        {
            get { return m_durationMs; }
        }

        public bool IsPlaying
        {
            get { return m_State == GraphState.Running; }
        }

        public void Start()
        {
            // Runs only from Stopped or Paused; Running and Exiting fall through. State and clock
            // change only after Run succeeds; a failure leaves State unchanged and records the
            // error.
            if (m_State == GraphState.Stopped || m_State == GraphState.Paused)
            {
                lock (this)
                {
                    try
                    {
                        DsError.ThrowExceptionForHR(m_mediaCtrl.Run());
                        m_clock.unInterrupt();
                        m_State = GraphState.Running;
                    }
                    catch (Exception e)
                    {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error starting video", e);
                    }
                }
            }
        }

        public void StartAsync()
        {
            // Start runs on a thread pool thread so Run does not block the caller; the flag is
            // cleared once Start returns, whether or not it succeeded, because Start catches its
            // own errors.
            if (!IsPlaying && !m_isStarting)
            {
                m_isStarting = true;
                Task.Run(() => { Start(); m_isStarting = false; });
            }
        }

        public void Pause()
        {
            if (m_State == GraphState.Running)
            {
                lock (this)
                {
                    try
                    {
                        // The clock is interrupted while the graph changes state and resumed
                        // afterwards; State becomes Paused only if Pause succeeded.
                        m_clock.interrupt();
                        DsError.ThrowExceptionForHR(m_mediaCtrl.Pause());
                        m_clock.unInterrupt();
                        m_State = GraphState.Paused;
                    }
                    catch (Exception e)
                    {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error pausing video", e);
                    }
                }
            }
        }

        /// <summary>
        /// Stops playback
        /// </summary>
        public void Stop()
        {
            if (m_State == GraphState.Running || m_State == GraphState.Paused)
            {
                lock (this)
                {
                    try
                    {
                        m_clock.interrupt();
                        DsError.ThrowExceptionForHR(m_mediaCtrl.Stop());
                        // A stop away from the start also seeks back to zero through Rewind, which
                        // raises Rewinded.
                        if (PositionMs > 0)
                        {
                            Rewind();
                        }
                        m_State = GraphState.Stopped;
                    }
                    catch (Exception e)
                    {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error stopping video", e);
                    }
                }
            }
        }

        /// <summary>
        /// Pauses the graph, seeks to zero and, when play is true, runs it again; State is not
        /// changed here.
        /// </summary>
        public void Rewind(bool play = false)
        {
            if (State == GraphState.Exiting)
            {
                return;
            }

            try
            {
                m_clock.interrupt();
                DsError.ThrowExceptionForHR(m_mediaCtrl.Pause());
                int hr = m_mediaPosition.put_CurrentPosition(0);
                // The clock is resumed before the seek HRESULT is checked, so a failed seek still
                // leaves it running.
                m_clock.unInterrupt();
                DsError.ThrowExceptionForHR(hr);
                if (play)
                {
                    DsError.ThrowExceptionForHR(m_mediaCtrl.Run());
                }
                // Raised only after every graph call above succeeded; handlers run on the calling
                // thread, which for looping is the thread that delivered the completion event.
                if (Rewinded != null)
                {
                    Rewinded(this);
                }
            }
            catch (Exception e)
            {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error rewinding video", e);
            }
        }

        public event RewindedHandler Rewinded;

        public delegate void RewindedHandler(DxPlay player);

        public int PositionMs
        {
            get
            {
                try
                {
                    // Find out where we are
                    double d;
                    if (m_mediaPosition.get_CurrentPosition(out d) != 0)
                    {
                        return 0;
                    }
                    else
                    {
                        // Seconds are scaled to milliseconds and truncated, so 12.3456 s reads as
                        // 12345; any failing HRESULT or exception reads as 0.
                        return (int)(d * 1000);
                    }
                }
                catch (Exception)
                {
                    return 0;
                }
            }
            set
            {
                try
                {
                    // Seeks stop at least one second before the end: with DurationMs 5000, a
                    // request for 4500 becomes 4000, and for a file shorter than one second every
                    // request becomes 0. Failures are ignored.
                    if (value >= DurationMs - 1000)
                    {
                        value = Math.Max(DurationMs - 1000, 0);
                    }
                    m_clock.interrupt();
                    m_mediaPosition.put_CurrentPosition(value / 1000.0);
                    m_clock.unInterrupt();
                }
                catch (Exception)
                {
                }
            }
        }

        public double PlayRate
        {
            get { return m_playRate; }
            set
            {
                // Values below 0.01 become 0 and values above MaxPlayRate become 10, so 0.005
                // gives 0 and 12 gives 10. The rate goes only to the clock; the graph's own rate
                // is not set.
                if (value < 0.01)
                {
                    value = 0;
                }
                else if (value > MaxPlayRate)
                {
                    value = MaxPlayRate;
                }
                // An unchanged rate returns before the clock is touched.
                if (m_playRate == value)
                {
                    return;
                }

                m_clock.PlayRate = value;
                m_playRate = value;
            }
        }

        public double MaxPlayRate
        {
            get { return 10.0; }
        }

        #region DX Event Handler
        public void handleDXEvent(EventCode ec)
        {
            // End of stream rewinds and runs again, so playback loops.
            if (ec == EventCode.Complete)
            {
                Rewind(true);
            }
        }

        public void handleDXErrorEvent(EventCode ec)
        {
            String msg = "The playback has stopped (" + ec.ToString() + ").";
            m_isErrorRecoverable = true;
            // The listed codes count as recoverable and any other code as unrecoverable; either
            // way the message is recorded in Status.
            switch (ec)
            {
                case EventCode.ErrorAbort:
                case EventCode.StErrStopped:
                case EventCode.StErrStPlaying:
                case EventCode.ErrorStPlaying:
                case EventCode.PleaseReOpen:
                case EventCode.ErrorAbortEx:
                case EventCode.StreamBufferReadFailure:
                    break;
                default:
                    m_isErrorRecoverable = false;
                    break;
            }
            Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error playing video " + System.IO.Path.GetFileName(FileName), msg);
        }

        public bool IsErrorRecoverable
        {
            get { return m_isErrorRecoverable; }
        }

        #endregion

        public WaveFormatEx WaveFormat
        {
            get { return m_waveFormat; }
        }

        #region Properties

        public int VideoWidth
        {
            get { return m_videoWidth; }
        }

        public int VideoHeight
        {
            get { return m_videoHeight; }
        }

        public void SetGrabberCallback(ISampleGrabberCB callback)
        {
            // The value 1 selects the callback's BufferCB method, which receives each sample's
            // data buffer.
            m_sampGrabber.SetCallback(callback, 1);
        }

        public void SetAudioGrabberCallback(ISampleGrabberCB callback)
        {
            m_audioSampGrabber.SetCallback(callback, 1);
        }

        #endregion

        #region Private methods

        private WaveFormatEx m_waveFormat;

        private void SetupGraph(String FileName)
        {
            // Order matters: clock, video grabber, source, video connection and renderer, size
            // readout, then the optional audio chain and the duration check.
            m_FilterGraph = new FilterGraph() as IFilterGraph2; // Create the filter graph

            if (m_FilterGraph == null)
            {
                throw new Exception("Unable to create the FilterGraph object");
            }

            m_mediaEvent = m_FilterGraph as IMediaEvent;
            m_mediaCtrl = m_FilterGraph as IMediaControl;
            m_mediaPosition = m_FilterGraph as IMediaPosition;

            setNewClock();

            m_sampGrabber = new SampleGrabber() as ISampleGrabber; // Create the sample grabber filter
            IBaseFilter sampGrFilter = m_sampGrabber as IBaseFilter;

            ConfigureSampleGrabber(m_sampGrabber);

            validateDShowHR(m_FilterGraph.AddFilter(sampGrFilter, "Grabber"), "Error adding the grabber");

            IBaseFilter source;
            validateDShowHR(m_FilterGraph.AddSourceFilter(FileName, "Source", out source), "Video format not supported. You may need to install a codec.");

            // The source pin is matched by the name "video" ignoring case; Connect lets the graph
            // insert whatever decoders are needed to reach RGB24.
            validateDShowHR(m_FilterGraph.Connect(getOutputPin(source, "video"), getInputPin(sampGrFilter)), "Video format not supported. You may need to install a codec.");

            // The null renderer gives the grabber's output a sink so the stream flows without any
            // display.
            IBaseFilter nullR = new NullRenderer() as IBaseFilter;
            validateDShowHR(m_FilterGraph.AddFilter(nullR, "nullVideoRenderer"), "Error adding the null video renderer");
            validateDShowHR(m_FilterGraph.Connect(getOutputPin(sampGrFilter, ""), getInputPin(nullR)), "Error connecting the grabber and the null renderer");

            // Read only after connecting, since the connected media type exists only then.
            SaveSizeInfo(m_sampGrabber); // Getting sample grabber info

            // The audio chain is built only when the source exposes an output pin named "audio".
            IPin outputPin = getOutputPin(source, "audio");
            if (outputPin != null)
            {
                m_audioSampGrabber = new SampleGrabber() as ISampleGrabber; // Create the sample grabber filter
                IBaseFilter sampAudioGrFilter = m_audioSampGrabber as IBaseFilter;

                ConfigureAudioSampleGrabber(m_audioSampGrabber);

                validateDShowHR(m_FilterGraph.AddFilter(sampAudioGrFilter, "AudioGrabber"), "Error adding the audio grabber");

                validateDShowHR(m_FilterGraph.Connect(outputPin, getInputPin(sampAudioGrFilter)), "Audio format not supported. You may need to install a codec.");

                IBaseFilter nullRA = new NullRenderer() as IBaseFilter;
                validateDShowHR(m_FilterGraph.AddFilter(nullRA, "nullAudioRenderer"), "Error adding the null audio renderer");
                validateDShowHR(m_FilterGraph.Connect(getOutputPin(sampAudioGrFilter, ""), getInputPin(nullRA)), "Error connecting the audio grabber and the null renderer");

                SaveWaveFormat(m_audioSampGrabber); // Getting sample grabber info
            }

            // Retrieve the media duration
            long longDuration;
            (m_FilterGraph as IMediaSeeking).GetDuration(out longDuration);
            // Durations come in 100-nanosecond units: 50,000,000 gives 5000 ms. A zero result
            // throws, and the constructor's catch disposes the graph.
            m_durationMs = (int)(longDuration / 10000);

            if (m_durationMs == 0)
                throw new Exception("Looks like an image. Please convert your file to a supported image format.");
        }

        /// <summary>
        /// A success HRESULT passes through; a failure is rethrown with the given message and the
        /// HRESULT exception as the inner exception.
        /// </summary>
        private void validateDShowHR(int hr, string msg)
        {
            try
            {
                DsError.ThrowExceptionForHR(hr);
            }
            catch (Exception e)
            {
                throw new Exception(msg, e);
            }
        }

        private void setNewClock()
{
            // The graph is given the new clock as its sync source, and an already set limiter is
            // passed on.
            m_clock = new ReferenceClock();
            int hr = (m_FilterGraph as IMediaFilter).SetSyncSource((IReferenceClock)m_clock);
            validateDShowHR(hr, "Error setting the clock");
            if (m_frameRateLimiter != null)
            {
                m_clock.setFrameRateLimiter(m_frameRateLimiter);
            }
        }

        /// <summary>
        /// get the input pin of a filter
        /// </summary>
        /// <param name="filt"></param>
        /// <returns></returns>
        private IPin getInputPin(IBaseFilter filt)
        {
            // Returns the first input pin in enumeration order, or null for a null filter or when
            // enumeration ends without an input pin.
            IEnumPins pEnum;
            IPin[] pins = new IPin[1];
            IntPtr f = new IntPtr();

            if (filt == null) return null;

            if (filt.EnumPins(out pEnum) == 0)
            {
                pEnum.Reset();
                while (pEnum.Next(1, pins, f) == 0 && getPinInfo(pins[0]).dir != PinDirection.Input) { ; }

                if (getPinInfo(pins[0]).dir != PinDirection.Input)
                    return null;
            }
            return pins[0];
        }

        /// <summary>
        /// get the output pin of a filter
        /// </summary>
        /// <param name="filt"></param>
        /// <returns></returns>
        private IPin getOutputPin(IBaseFilter filt, string name = "")
        {
            // An empty name accepts any output pin; otherwise the pin name must match ignoring
            // case. Returns null when nothing matches.
            IEnumPins pEnum;
            IPin[] pins = new IPin[1];
            IntPtr f = new IntPtr();

            if (filt == null) return null;

            if (filt.EnumPins(out pEnum) == 0)
            {
                pEnum.Reset();
                bool found = false;

                while (pEnum.Next(1, pins, f) == 0)
                {
                    PinInfo pInfo = getPinInfo(pins[0]);
                    if (pInfo.dir == PinDirection.Output && (name == string.Empty || string.Compare(name, pInfo.name, true) == 0)) { found = true; break; }
                }

                if (!found)
                    return null;
            }
            return pins[0];
        }

        /// <summary>
        /// get the pin information of a pin
        /// </summary>
        /// <param name="pin"></param>
        /// <returns></returns>
        private PinInfo getPinInfo(IPin pin)
        {
            // A null pin yields a default PinInfo instead of throwing.
            PinInfo info = new PinInfo();
            if (pin != null)
                pin.QueryPinInfo(out info);
            return info;
        }

        /// <summary>
        /// configure the sample grabber
        /// </summary>
        /// <param name="sampGrabber"></param>
        private void ConfigureSampleGrabber(ISampleGrabber sampGrabber)
        {
            // Only major type, subtype and format type are set, so the connection must deliver
            // uncompressed RGB24 with a VideoInfo header.
            AMMediaType media = new AMMediaType();
            media.majorType = MediaType.Video;
            media.subType = MediaSubType.RGB24;
            media.formatType = FormatType.VideoInfo;
            int hr = sampGrabber.SetMediaType(media);
            validateDShowHR(hr, "Error configuring the grabber");
            DsUtils.FreeAMMediaType(media);
            media = null;

            // Configure the samplegrabber for sample callback
            validateDShowHR(sampGrabber.SetBufferSamples(false), "Error setting the grabber buffer sample config");
            sampGrabber.SetOneShot(false);
        }

        /// <summary>
        /// configure the audio sample grabber
        /// </summary>
        /// <param name="sampGrabber"></param>
        private void ConfigureAudioSampleGrabber(ISampleGrabber sampGrabber)
        {
            // Requests PCM audio described by a WAVEFORMATEX block.
            AMMediaType media = new AMMediaType();
            media.majorType = MediaType.Audio;
            media.subType = MediaSubType.PCM;
            media.formatType = FormatType.WaveEx;
            int hr = sampGrabber.SetMediaType(media);
            validateDShowHR(hr, "Error configuring the audio grabber");
            DsUtils.FreeAMMediaType(media);
            media = null;

            // Configure the samplegrabber for sample callback
            validateDShowHR(sampGrabber.SetBufferSamples(false), "Error setting the audio Bgrabber buffer sample config");
            sampGrabber.SetOneShot(false);
        }

        private void SaveSizeInfo(ISampleGrabber sampGrabber)
        {
            int hr = 0;
            AMMediaType media = new AMMediaType();
            int count = 0;
            bool success = false;

            // Retries up to four times, 50 ms apart, before the last HRESULT becomes an exception.
            while (count < 4)
            {
                hr = sampGrabber.GetConnectedMediaType(media);
                if (hr != 0)
                {
                    Thread.Sleep(50);
                    count++;
                }
                else
                {
                    success = true;
                    break;
                }
            }
            if (!success)
                validateDShowHR(hr, "Error retrieving the grabber media");

            try
            {
                // Only a VideoInfo format block is accepted; anything else throws before
                // marshalling.
                if ((media.formatType != FormatType.VideoInfo) || (media.formatPtr == IntPtr.Zero))
                    throw new NotSupportedException("Unknown Grabber Media Format");

                // Grab the size info
                VideoInfoHeader videoInfoHeader = new VideoInfoHeader();
                Marshal.PtrToStructure(media.formatPtr, videoInfoHeader);
                m_videoWidth = videoInfoHeader.BmiHeader.Width;
                m_videoHeight = videoInfoHeader.BmiHeader.Height;
                // For 640x480 RGB24 with ImageSize 921600 this gives stride 1920, which is 640
                // pixels times 3 bytes.
                m_stride = videoInfoHeader.BmiHeader.ImageSize / m_videoHeight;
                m_ImageSize = videoInfoHeader.BmiHeader.ImageSize;
            }
            finally
            {
                // Freed in finally so the format block is released even when the format is
                // rejected.
                DsUtils.FreeAMMediaType(media);
                media = null;
            }
        }

        private void SaveWaveFormat(ISampleGrabber sampGrabber)
        {
            int hr = 0;
            AMMediaType media = new AMMediaType();
            int count = 0;
            bool success = false;

            while (count < 4)
            {
                hr = sampGrabber.GetConnectedMediaType(media);
                if (hr != 0)
                {
                    Thread.Sleep(50);
                    count++;
                }
                else
                {
                    success = true;
                    break;
                }
            }
            if (!success)
                validateDShowHR(hr, "Error retrieving the audio");

            try
            {
                if ((media.formatType != FormatType.WaveEx) || (media.formatPtr == IntPtr.Zero))
                    throw new NotSupportedException("Unknown audio Format");

                // Grab the size info
                WaveFormatEx waveFormat = new WaveFormatEx();
                Marshal.PtrToStructure(media.formatPtr, waveFormat);

                // Only the stored description changes: for 16-bit audio at 48000 Hz, nBlockAlign
                // becomes 2*16/8 = 4 and nAvgBytesPerSec 4*48000 = 192000, while the grabber's
                // connected type stays as it was.
                if (waveFormat.nChannels == 6)
                {
                    waveFormat.nChannels = 2; // downmix from 6 to 2, it's ok
                    waveFormat.nBlockAlign = (short)(waveFormat.nChannels * waveFormat.wBitsPerSample / 8);
                    waveFormat.nAvgBytesPerSec = waveFormat.nBlockAlign * waveFormat.nSamplesPerSec;
                }

                m_waveFormat = waveFormat;
            }
            finally
            {
                DsUtils.FreeAMMediaType(media);
                media = null;
            }
        }

        // Shut down filter graph, release interfaces, etc..
        private void CloseInterfaces()
        {
            try
            {
                // Takes the same lock as Start, Pause and Stop, so teardown does not interleave
                // with those graph calls.
                lock (this)
                {
                    // Stops the clock if paused
                    if (m_clock != null)
                    {
                        m_clock.interrupt();
                    }
                    // Unregistering from the event handler happens once, on the first move to
                    // Exiting.
                    if (m_State != GraphState.Exiting)
                    {
                        m_State = GraphState.Exiting;
                        if (m_eventHandler != null)
                        {
                            m_eventHandler.removePlayer(this);
                            m_eventHandler = null;
                        }
                    }
                    // Stop the graph
                    if (m_mediaCtrl != null)
                    {
                        // The Stop result is ignored, and any exception during teardown is
                        // swallowed by the outer catch.
                        m_mediaCtrl.Stop();
                        m_mediaCtrl = null;
                    }

                    if (m_sampGrabber != null)
                    {
                        Marshal.ReleaseComObject(m_sampGrabber);
                        m_sampGrabber = null;
                    }
                    if (m_audioSampGrabber != null)
                    {
                        Marshal.ReleaseComObject(m_audioSampGrabber);
                        m_audioSampGrabber = null;
                    }

                    // Release DirectShow interfaces
                    if (m_FilterGraph != null)
                    {
                        // The graph is released after its grabbers.
                        Marshal.ReleaseComObject(m_FilterGraph);
                        m_FilterGraph = null;
                    }
                }
            }
            catch { }
        }
        #endregion
    }
}
