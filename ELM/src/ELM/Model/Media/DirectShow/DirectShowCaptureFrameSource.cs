/*
 * Opens a DirectShow video capture device from a moniker display name and republishes its frames
 * through one BitmapData output. Open builds a graph from the capture source through a sample
 * grabber set to RGB32 and into a null renderer. Before connecting, it can route a crossbar input
 * and commit a ranked capability format, then reads the negotiated geometry and installs the
 * grabber callback. Play runs the graph, and each grabbed frame is dropped while not playing or
 * when it arrives inside a gap set by the rate limiter; otherwise it is handed to Output and
 * Output's change event fires. A background thread polls graph events to report abort, completion
 * and device loss, and Dispose stops that thread before it stops and releases the graph.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using DirectShowLib;
using ELM.Model.Diagnostics;
using ELM.Model.Media.Vlc;
namespace ELM.Model.Media.DirectShow
{
    /// <summary>
    /// Live capture has no timeline, so DurationMs and PositionMs report 0, PlayRate reports 1.0,
    /// their setters do nothing and HasAudio is always false.
    /// </summary>
    public sealed class DirectShowCaptureFrameSource : IVideoFrameSource, IDisposable
    {
        /// <summary>
        /// Mode passed to ISampleGrabber.SetCallback; in DirectShow, 1 selects the BufferCB
        /// callback, which receives a buffer rather than a sample object.
        /// </summary>
        private const int CallbackBufferCB = 1;
        /// <summary>
        /// HRESULT that pumpGraphEvents compares GetEvent's result against, so a timed-out wait
        /// counts as "no event yet" and the loop keeps polling.
        /// </summary>
        private const int TimeoutHr = unchecked((int)0x80004004);
        private readonly string m_moniker;
        private readonly int m_requestedWidth;
        private readonly int m_requestedHeight;
        private readonly int m_requestedFps;
        /// <summary>
        /// Negative means crossbar routing is left alone; zero or more is the crossbar input to
        /// route before the format is set.
        /// </summary>
        private readonly int m_videoInputIndex;
        /// <summary>
        /// Guid.Empty and a bit count of 0 mean no preference; both are passed unchanged to
        /// CaptureFormatChooser.rank and explainChoice.
        /// </summary>
        private readonly Guid m_requestedSubType;
        private readonly int m_requestedBitCount;
        private readonly string m_logTag;
        private IFilterGraph2 m_graph;
        private ICaptureGraphBuilder2 m_builder;
        private IBaseFilter m_source;
        private IBaseFilter m_grabberFilter;
        private IBaseFilter m_nullRenderer;
        private ISampleGrabber m_sampleGrabber;
        private IMediaControl m_mediaControl;
        private IMediaEventEx m_mediaEvent;
        private BitmapGrabber m_grabber;
        /// <summary>
        /// The one BitmapData consumers hold; onGrabberFrame replaces its Bitmap and data pointer
        /// on every passed frame instead of replacing the object.
        /// </summary>
        private readonly BitmapData m_output;
        /// <summary>
        /// Restarted on Play and on each passed frame, so its elapsed time is the gap since the
        /// last frame handed on.
        /// </summary>
        private readonly Stopwatch m_frameClock = new Stopwatch();
        private Size m_dimensions = Size.Empty;
        /// <summary>
        /// Only MaxFrameRate is read, through MinMsBetweenFrames, on every frame; null turns
        /// throttling off.
        /// </summary>
        private FrameRateLimiter m_frameRateLimiter;
        /// <summary>
        /// Opened at the first delivered frame; the rate is measured over the span it times.
        /// </summary>
        private readonly Stopwatch m_deliveryClock = new Stopwatch();
        private const long RateSampleMs = 5000;
        private long m_deliveredFrames;
        /// <summary>
        /// Set atomically by Interlocked.Exchange so only one callback writes the rate log line;
        /// m_rateReported below is the cheap volatile check that returns early afterwards.
        /// </summary>
        private int m_rateReportedFlag;
        private volatile bool m_rateReported;
        private Thread m_eventThread;
        /// <summary>
        /// Set only by Dispose; the pump sees it between GetEvent waits, so within about 250 ms.
        /// </summary>
        private volatile bool m_stopEventThread;
        private bool m_opened;
        private bool m_playing;
        private bool m_disposed;
        public event EventHandler DimensionsChanged;
        public event EventHandler Opened;
        public event EventHandler Ended;
        public event EventHandler<string> ErrorRaised;
        /// <summary>
        /// A width or height of 0 or less keeps the device's default format, and an fps of 0 or
        /// less leaves the frame interval untouched.
        /// </summary>
        public DirectShowCaptureFrameSource(
            string monikerString,
            int width = 0,
            int height = 0,
            int fps = 0,
            int videoInputIndex = -1,
            Guid subType = default(Guid),
            int bitCount = 0,
            string logTag = null)
        {
            if (string.IsNullOrWhiteSpace(monikerString))
            {
                throw new ArgumentException("moniker display name required", nameof(monikerString));
            }

            m_moniker = monikerString;
            m_requestedWidth = width;
            m_requestedHeight = height;
            m_requestedFps = fps;
            m_videoInputIndex = videoInputIndex;
            m_requestedSubType = subType;
            m_requestedBitCount = bitCount;
            m_logTag = string.IsNullOrWhiteSpace(logTag) ? "Media/DirectShow graph" : "Media/DirectShow graph [" + logTag + "]";

            // Seed bitmap, so Output has a usable Bitmap before the first frame; Dispose later
            // disposes whichever bitmap Output then holds.
            Bitmap seed = new Bitmap(10, 10, PixelFormat.Format32bppRgb);
            // Provisional; readNegotiatedFormat replaces it using the sign of the connected
            // height.
            m_output = new BitmapData(seed) { IsYInverted = true };
        }

        public Size Dimensions
        {
            get { return m_dimensions; }
        }

        public BitmapData Output
        {
            get { return m_output; }
        }

        public bool HasAudio
        {
            get { return false; }
        }

        public bool IsPlaying
        {
            get { return m_playing; }
        }

        /// <summary>
        /// Idempotent once opened. Opened and DimensionsChanged are raised synchronously on the
        /// caller's thread, and only after the graph is built, so handlers can read Dimensions.
        /// </summary>
        public void Open()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException("DirectShowCaptureFrameSource");
            }
            if (m_opened)
            {
                return;
            }

            // On any failure, the half-built graph is released and m_opened stays false, so a
            // later Open or Play rebuilds from scratch.
            try
            {
                buildGraph();
            }
            catch
            {
                releaseGraph();
                throw;
            }

            m_opened = true;

            if (Opened != null)
            {
                Opened(this, EventArgs.Empty);
            }
            if (DimensionsChanged != null)
            {
                DimensionsChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Opens lazily. Only a negative HRESULT from Run counts as failure, so a success code
        /// meaning the state change is still in progress is accepted.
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
            if (m_mediaControl == null)
            {
                return;
            }

            // The clock restarts here so the limiter gap for the first frame is measured from the
            // start of playback.
            m_frameClock.Restart();
            // Set before Run, so frames the grabber delivers while the graph is starting are not
            // dropped by onGrabberFrame.
            m_playing = true;
            int hr = m_mediaControl.Run();
            if (hr < 0)
            {
                m_playing = false;
                throw new ApplicationException("DirectShow IMediaControl.Run failed (" + hrText(hr) + ")");
            }
        }

        public void Pause()
        {
            if (m_disposed)
            {
                return;
            }
            // Cleared before the COM call, so frames stop reaching Output even if Pause throws;
            // the throw is swallowed.
            m_playing = false;
            try
            {
                if (m_mediaControl != null)
                {
                    m_mediaControl.Pause();
                }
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
            // As in Pause, frames stop reaching Output first; any exception from the graph's Stop
            // is swallowed.
            m_playing = false;
            try
            {
                if (m_mediaControl != null)
                {
                    m_mediaControl.Stop();
                }
            }
            catch
            {
            }
        }

        public int DurationMs
        {
            get { return 0; }
        }

        public int PositionMs
        {
            get { return 0; }
            set { }
        }

        public double PlayRate
        {
            get { return 1.0; }
            set { }
        }

        /// <summary>
        /// The limiter may be replaced at any time; the next frame uses it.
        /// </summary>
        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
            m_frameRateLimiter = limiter;
        }

        /// <summary>
        /// Assemble a capture graph for the device moniker, ending in a sample grabber whose per-sample callback delivers each frame into a null renderer chain
        /// </summary>
        private void buildGraph()
        {
            m_graph = (IFilterGraph2)new FilterGraph();
            m_builder = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();

            check(m_builder.SetFiltergraph(m_graph), "SetFiltergraph");

            // bindSourceFilter returns null on every failure, and this turns that null into an
            // exception, so Open releases the graph.
            m_source = bindSourceFilter(m_moniker) ?? throw new ApplicationException("no DirectShow device could be bound to the moniker");
            check(m_graph.AddFilter(m_source, "capture source"), "add capture source");
            // The crossbar is routed before the format is committed and before the pins connect.
            if (m_videoInputIndex >= 0)
            {
                routeCrossbar(m_builder, m_source, m_videoInputIndex);
            }

            // The format has to be committed on the unconnected capture pin; after RenderStream
            // the pins are connected in whatever format was negotiated.
            applyRequestedFormat();

            m_sampleGrabber = (ISampleGrabber)new SampleGrabber();
            m_grabberFilter = (IBaseFilter)m_sampleGrabber;
            // The grabber's RGB32 media type is set before it joins the graph, so the connection
            // has to reach RGB32; readNegotiatedFormat rejects anything but 32 bpp.
            configureSampleGrabber(m_sampleGrabber);
            check(m_graph.AddFilter(m_grabberFilter, "bitmap grabber"), "add grabber");

            m_nullRenderer = (IBaseFilter)new NullRenderer();
            check(m_graph.AddFilter(m_nullRenderer, "null renderer"), "add renderer");

            check(
                m_builder.RenderStream(
                    PinCategory.Capture,
                    MediaType.Video,
                    m_source,
                    m_grabberFilter,
                    m_nullRenderer),
                "render capture -> grabber -> renderer");

            // Only after RenderStream does the grabber have a connected media type to read.
            readNegotiatedFormat();

            m_mediaControl = (IMediaControl)m_graph;
            // Read with "as", so a graph without IMediaEventEx gets no event pump instead of an
            // exception.
            m_mediaEvent = m_graph as IMediaEventEx;
            startEventPump();
        }

        /// <summary>
        /// Commit the capture pin to the operator's resolution / frame rate before transport, via IAMStreamConfig
        /// </summary>
        private void applyRequestedFormat()
        {
            // With no requested geometry, the device default is kept and the capability table is
            // never read.
            if (m_requestedWidth <= 0 || m_requestedHeight <= 0)
            {
                return;
            }

            object configObj = null;
            try
            {
                Guid iid = typeof(IAMStreamConfig).GUID;
                // Any non-zero result, not only a failure, leaves the device format as it is.
                if (m_builder.FindInterface(
                        PinCategory.Capture,
                        MediaType.Video,
                        m_source,
                        iid,
                        out configObj) != 0)
                {
                    return;
                }

                IAMStreamConfig config = configObj as IAMStreamConfig;
                if (config == null)
                {
                    return;
                }

                if (!setFormat(config))
                {
                    Log.Warn(
                        m_logTag
                        + ": requested format "
                        + m_requestedWidth.ToString()
                        + "x"
                        + m_requestedHeight.ToString()
                        + (m_requestedFps > 0 ? "@" + m_requestedFps.ToString() : "")
                        + " not settable (exactly, or at all) - keeping the device default");
                }
            }
            finally
            {
                // Releases the COM reference FindInterface handed out, on every path, including a
                // failed setFormat.
                if (configObj != null)
                {
                    Marshal.ReleaseComObject(configObj);
                }
            }
        }

        /// <summary>
        /// Choose and commit a stream capability that satisfies the requested geometry, walking the table in preference order. Reading the whole table and choosing up
        /// front (instead of just committing the first capability whose size matches) is what makes the SubType, bit-count and max-frame-rate criteria meaningful.
        /// </summary>
        private bool setFormat(IAMStreamConfig a)
        {
            int targetWidth = m_requestedWidth;
            int targetHeight = m_requestedHeight;
            int targetFps = m_requestedFps;
            Guid preferredSubType = m_requestedSubType;
            int preferredBitCount = m_requestedBitCount;

            int count;
            int capSize;
            // capSize is the size of one capability structure; a single buffer of that size is
            // reused for every GetStreamCaps call below.
            if (a.GetNumberOfCapabilities(out count, out capSize) != 0 || count <= 0)
            {
                return false;
            }

            IntPtr capBuffer = Marshal.AllocHGlobal(capSize);
            try
            {
                List<CaptureFormatChooser.Candidate> table = readCapabilityTable(a, count, capBuffer);
                Log.Info(m_logTag + ": capability table " + table.Count.ToString() + " entries / " + CaptureFormatChooser.distinctFormatCount(table) + " distinct formats");
                foreach (string line in CaptureFormatChooser.describeTable(table))
                {
                    Log.Info(line);
                }

                // Preference order comes from CaptureFormatChooser.rank; an empty list is treated
                // as no capability reaching the requested size.
                IReadOnlyList<CaptureFormatChooser.Candidate> ranked = CaptureFormatChooser.rank(table, targetWidth, targetHeight, targetFps, preferredSubType, preferredBitCount);
                if (ranked.Count == 0)
                {
                    Log.Warn(m_logTag + ": no device capability reaches " + targetWidth.ToString() + "x" + targetHeight.ToString());
                    return false;
                }

                string reason = CaptureFormatChooser.explainChoice(ranked[0], preferredSubType, preferredBitCount);
                // Warns only when a subtype was asked for and the top choice has a different one.
                if (preferredSubType != Guid.Empty && ranked[0].SubType != preferredSubType)
                {
                    Log.Warn(m_logTag + ": " + reason + " - no advertised format is " + MediaSubTypeNames.NameOf(preferredSubType) + "; chosen " + describe(ranked[0]));
                }

                // Tries each ranked choice in turn until the device accepts one. The media type is
                // fetched again by its original index, because the table holds only summary fields
                // and the earlier media types were already freed.
                for (int rankIndex = 0; rankIndex < ranked.Count; rankIndex++)
                {
                    CaptureFormatChooser.Candidate pick = ranked[rankIndex];
                    AMMediaType mediaType = null;
                    try
                    {
                        if (a.GetStreamCaps(pick.Index, out mediaType, capBuffer) != 0 || mediaType == null)
                        {
                            continue;
                        }
                        // The requested frame interval is written into this media type before
                        // SetFormat, so the device is asked for both size and rate together.
                        applyFrameRate(mediaType, targetFps);
                        int hr = a.SetFormat(mediaType);
                        // Only exactly 0 counts as accepted; any other result moves on to the next
                        // choice.
                        if (hr == 0)
                        {
                            Log.Info(m_logTag + ": format set to " + describe(pick) + (targetFps > 0 ? " @" + targetFps.ToString() + "fps" : "") + " (" + (rankIndex == 0 ? reason : "fell back to the next choice") + ")");
                            return true;
                        }
                        Log.Warn(m_logTag + ": device refused " + describe(pick) + " (" + hrText(hr) + "), trying the next preference");
                    }
                    finally
                    {
                        // Frees the media type on every iteration, including the successful
                        // return.
                        if (mediaType != null)
                        {
                            DsUtils.FreeAMMediaType(mediaType);
                        }
                    }
                }

                Log.Warn(m_logTag + ": device refused all " + ranked.Count.ToString() + " formats reaching " + targetWidth.ToString() + "x" + targetHeight.ToString());
            }
            finally
            {
                Marshal.FreeHGlobal(capBuffer);
            }
            return false;
        }

        /// <summary>
        /// Read the device's full advertised capability table - every entry, not a truncated sample
        /// </summary>
        private static List<CaptureFormatChooser.Candidate> readCapabilityTable(IAMStreamConfig a, int count, IntPtr b)
        {
            // Entries that cannot be read or that are not VideoInfo/VideoInfo2 are skipped, so
            // list positions can differ from device indices; each Candidate keeps its device Index
            // for the later GetStreamCaps.
            List<CaptureFormatChooser.Candidate> table = new List<CaptureFormatChooser.Candidate>(count);
            for (int i = 0; i < count; i++)
            {
                AMMediaType mediaType = null;
                try
                {
                    if (a.GetStreamCaps(i, out mediaType, b) != 0 || mediaType == null)
                    {
                        continue;
                    }

                    CaptureFormatChooser.Candidate candidate = candidateFrom(i, mediaType, b);
                    if (candidate != null)
                    {
                        table.Add(candidate);
                    }
                }
                finally
                {
                    if (mediaType != null)
                    {
                        DsUtils.FreeAMMediaType(mediaType);
                    }
                }
            }
            return table;
        }

        /// <summary>
        /// b must hold the capability structure filled by the GetStreamCaps call for this same
        /// index; readCapabilityTable calls this right after that call.
        /// </summary>
        private static CaptureFormatChooser.Candidate candidateFrom(int index, AMMediaType a, IntPtr b)
        {
            if (a.formatPtr == IntPtr.Zero)
            {
                return null;
            }

            int width;
            int height;
            int bitCount;
            if (a.formatType == FormatType.VideoInfo)
            {
                VideoInfoHeader c = (VideoInfoHeader)Marshal.PtrToStructure(a.formatPtr, typeof(VideoInfoHeader));
                width = c.BmiHeader.Width;
                // A negative height marks a top-down image; only the magnitude matters for
                // ranking.
                height = Math.Abs(c.BmiHeader.Height);
                bitCount = c.BmiHeader.BitCount;
            }
            else if (a.formatType == FormatType.VideoInfo2)
            {
                VideoInfoHeader2 c = (VideoInfoHeader2)Marshal.PtrToStructure(a.formatPtr, typeof(VideoInfoHeader2));
                width = c.BmiHeader.Width;
                height = Math.Abs(c.BmiHeader.Height);
                bitCount = c.BmiHeader.BitCount;
            }
            else
            {
                return null;
            }

            VideoStreamConfigCaps caps = (VideoStreamConfigCaps)Marshal.PtrToStructure(b, typeof(VideoStreamConfigCaps));
            // MinFrameInterval is in 100 ns units, so 333333 gives 10000000 / 333333 = 30 fps; an
            // interval of 0 gives MaxFps 0 rather than dividing by zero.
            int maxFps = caps.MinFrameInterval > 0 ? (int)(10000000L / caps.MinFrameInterval) : 0;
            return new CaptureFormatChooser.Candidate
            {
                Index = index,
                Width = width,
                Height = height,
                BitCount = bitCount,
                SubType = a.subType,
                MaxFps = maxFps,
            };
        }

        private static string describe(CaptureFormatChooser.Candidate a)
        {
            return a.Width.ToString() + "x" + a.Height.ToString() + " "
                   + a.BitCount.ToString() + "bpp "
                   + a.MaxFps.ToString() + "fps "
                   + MediaSubTypeNames.NameOf(a.SubType);
        }

        /// <summary>
        /// Write the requested frame rate into the media type's frame interval so the device drives at that cadence
        /// </summary>
        private static void applyFrameRate(AMMediaType a, int fps)
        {
            if (fps <= 0 || a.formatPtr == IntPtr.Zero)
            {
                return;
            }

            // Integer division in 100 ns units: 30 fps gives 333333, and 60 fps gives 166666.
            long frameInterval = 10000000L / fps;
            if (a.formatType == FormatType.VideoInfo)
            {
                VideoInfoHeader b = (VideoInfoHeader)Marshal.PtrToStructure(a.formatPtr, typeof(VideoInfoHeader));
                b.AvgTimePerFrame = frameInterval;
                // Writes the edited header back over the media type's own format block, so the
                // SetFormat that follows sees the new interval.
                Marshal.StructureToPtr(b, a.formatPtr, false);
                return;
            }
            if (a.formatType == FormatType.VideoInfo2)
            {
                VideoInfoHeader2 b = (VideoInfoHeader2)Marshal.PtrToStructure(a.formatPtr, typeof(VideoInfoHeader2));
                b.AvgTimePerFrame = frameInterval;
                Marshal.StructureToPtr(b, a.formatPtr, false);
            }
        }

        /// <summary>
        /// Only major type, subtype and format type are set, with no format block, so the grabber
        /// accepts any RGB32 video size. One-shot off keeps frames flowing, and buffering off means
        /// frames come only through the callback.
        /// </summary>
        private static void configureSampleGrabber(ISampleGrabber a)
        {
            AMMediaType mt = new AMMediaType();
            mt.majorType = MediaType.Video;
            mt.subType = MediaSubType.RGB32;
            mt.formatType = FormatType.VideoInfo;

            try
            {
                a.SetMediaType(mt);
            }
            finally
            {
                DsUtils.FreeAMMediaType(mt);
            }

            a.SetOneShot(false);
            a.SetBufferSamples(false);
        }

        /// <summary>
        /// Must run after RenderStream. It fixes Dimensions and orientation, then creates the
        /// grabber and installs the callback, so no frame reaches Output before the size is known.
        /// </summary>
        private void readNegotiatedFormat()
        {
            AMMediaType mediaType = new AMMediaType();
            try
            {
                check(m_sampleGrabber.GetConnectedMediaType(mediaType), "read connected format");
                if (mediaType.formatPtr == IntPtr.Zero)
                {
                    throw new ApplicationException("connected format block is empty");
                }

                BitmapInfoHeader bi;
                // Any format type other than VideoInfo or VideoInfo2 throws, which makes Open
                // fail.
                if (mediaType.formatType == FormatType.VideoInfo)
                {
                    VideoInfoHeader vih = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
                    bi = vih.BmiHeader;
                }
                else if (mediaType.formatType == FormatType.VideoInfo2)
                {
                    VideoInfoHeader2 vih = (VideoInfoHeader2)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader2));
                    bi = vih.BmiHeader;
                }
                else
                {
                    throw new ApplicationException("connected format is not video-info based");
                }

                int width = bi.Width;
                int height = Math.Abs(bi.Height);
                if (width <= 0 || height <= 0)
                {
                    throw new ApplicationException("connected format reports an empty raster");
                }
                if (bi.BitCount != 32)
                {
                    throw new ApplicationException(
                        "connected format is "
                        + bi.BitCount.ToString() + " bpp; the 32 bpp transform was rejected");
                }

                // In the bitmap header convention, a positive height means the rows are stored
                // bottom-up, so the image is Y-inverted; a negative height means top-down.
                m_output.IsYInverted = bi.Height > 0;
                m_dimensions = new Size(width, height);
                // A size mismatch only logs a warning; Dimensions and the grabber use the size the
                // device actually delivers.
                if (m_requestedWidth > 0 && m_requestedHeight > 0
                    && (width != m_requestedWidth || height != m_requestedHeight))
                {
                    Log.Warn(
                        m_logTag + ": device delivers "
                        + width.ToString() + "x" + height.ToString()
                        + " though " + m_requestedWidth.ToString() + "x" + m_requestedHeight.ToString()
                        + " was requested - the cue surface keeps its own geometry");
                }
                else
                {
                    Log.Info(
                        m_logTag + ": connected " + width.ToString() + "x"
                        + height.ToString() + " " + bi.BitCount.ToString()
                        + "bpp inverted=" + (bi.Height > 0).ToString());
                }

                // The grabber is sized to the negotiated raster. Its DataChange event drives
                // onGrabberFrame, and it is attached to the sample grabber in BufferCB mode.
                m_grabber = new BitmapGrabber(width, height, PixelFormat.Format32bppRgb);
                m_grabber.Output.DataChange += onGrabberFrame;
                check(
                    m_sampleGrabber.SetCallback(m_grabber, CallbackBufferCB),
                    "install sample callback");
            }
            finally
            {
                DsUtils.FreeAMMediaType(mediaType);
            }
        }

        /// <summary>
        /// Route the bound tuner crossbar to the wanted video input
        /// </summary>
        private static void routeCrossbar(ICaptureGraphBuilder2 a, IBaseFilter source, int b)
        {
            // Best effort: no crossbar upstream, unreadable pin counts, an input index beyond the
            // range, or any exception leaves the routing unchanged, with no error.
            object crossbarObj = null;
            try
            {
                Guid iid = typeof(IAMCrossbar).GUID;
                if (a.FindInterface(
                        FindDirection.UpstreamOnly,
                        null,
                        source,
                        iid,
                        out crossbarObj) != 0)
                {
                    return;
                }

                IAMCrossbar crossbar = crossbarObj as IAMCrossbar;
                if (crossbar == null)
                {
                    return;
                }

                int outputs;
                int inputs;
                if (crossbar.get_PinCounts(out outputs, out inputs) != 0)
                {
                    return;
                }

                if (b >= inputs)
                {
                    return;
                }

                // Routes the wanted input to the first video output pin that accepts it, then
                // stops; pins whose info cannot be read, or whose route is refused, are skipped.
                for (int out_ = 0; out_ < outputs; out_++)
                {
                    PhysicalConnectorType type;
                    int related;
                    if (crossbar.get_CrossbarPinInfo(false, out_, out related, out type) != 0)
                    {
                        continue;
                    }

                    // video pin types live below 4096, audio ones above
                    if ((int)type >= 4096)
                    {
                        continue;
                    }

                    if (crossbar.CanRoute(out_, b) != 0)
                    {
                        continue;
                    }

                    if (crossbar.Route(out_, b) == 0)
                    {
                        return;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (crossbarObj != null)
                {
                    Marshal.ReleaseComObject(crossbarObj);
                }
            }
        }

        /// <summary>
        /// Parses the display name into a moniker and binds it to a filter. Any failure returns
        /// null, and the bind context and moniker are released on every path; the returned filter
        /// belongs to the caller.
        /// </summary>
        private static IBaseFilter bindSourceFilter(string a)
        {
            IBindCtx bindCtx = null;
            IMoniker moniker = null;
            try
            {
                if (DsInterop.CreateBindCtx(0, out bindCtx) != 0 || bindCtx == null)
                {
                    return null;
                }

                int eaten;
                if (DsInterop.MkParseDisplayName(bindCtx, a, out eaten, out moniker) != 0 || moniker == null)
                {
                    return null;
                }

                Guid iid = typeof(IBaseFilter).GUID;
                object filter;
                // The HRESULT is not checked; a failed bind shows up as a null filter or as an
                // exception caught below, and both return null.
                moniker.BindToObject(bindCtx, null, ref iid, out filter);
                return filter as IBaseFilter;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (moniker != null)
                {
                    Marshal.ReleaseComObject(moniker);
                }
                if (bindCtx != null)
                {
                    Marshal.ReleaseComObject(bindCtx);
                }
            }
        }

        /// <summary>
        /// Reached through the grabber's DataChange event, on whatever thread raises it.
        /// </summary>
        private void onGrabberFrame(BitmapData a)
        {
            if (m_disposed || !m_playing)
            {
                return;
            }

            // Counted before the throttle, so the measured rate is what the device delivers, not
            // what passes the limiter.
            reportDeliveredRateOnce();

            int minGap = MinMsBetweenFrames(m_frameRateLimiter);
            // The clock is not running before the first Play. Example: a 30 fps limiter gives a 10
            // ms gap, so a frame 6 ms after the last one passed is dropped.
            if (minGap > 0 && m_frameClock.IsRunning && m_frameClock.ElapsedMilliseconds < minGap)
            {
                return;
            }

            m_frameClock.Restart();
            // Points Output at the grabber's current bitmap and data pointer; the pixels are not
            // copied here.
            m_output.Bitmap = a.Bitmap;
            m_output.BitmapDataPtr = a.BitmapDataPtr;
            m_output.fireDataChange();
        }

        /// <summary>
        /// Measure and log the actual delivery rate exactly once per source: count sample callbacks from the first to the (latched) sample mark and time the span. A source
        /// that self-paces well below its commanded frame rate (a driver refreshing only on content change, for one) is otherwise invisible: the cap above simply passes it
        /// through on its own terms, which is right, but a log line proving "asked 255 fps, got 52" is the difference between a tuning problem and working as designed.
        /// </summary>
        private void reportDeliveredRateOnce()
        {
            // After the line is logged, this volatile check keeps the per-frame cost to one read.
            if (m_rateReported)
            {
                return;
            }

            // Interlocked, because callbacks may overlap; the first callback only starts the
            // clock.
            long n = Interlocked.Increment(ref m_deliveredFrames);
            if (n == 1)
            {
                // first delivered frame: the span opens here, so the rate is the steady-state cadence between this frame and the sample mark below
                m_deliveryClock.Restart();
                return;
            }
            if (m_deliveryClock.ElapsedMilliseconds < RateSampleMs)
            {
                return;
            }
            // If two callbacks pass the 5 s mark together, only the one that flips the flag first
            // logs.
            if (Interlocked.Exchange(ref m_rateReportedFlag, 1) != 0)
            {
                return;
            }
            m_rateReported = true;

            double seconds = m_deliveryClock.Elapsed.TotalSeconds;
            // The first frame opens the span, so n - 1 intervals are counted; 261 callbacks over
            // 5.0 s give 260 / 5.0 = 52.0 fps.
            double rate = seconds > 0 ? (n - 1) / seconds : 0.0;
            string line = m_logTag + ": measured " + rate.ToString("F1")
                                    + " fps delivered over the first 5 s at "
                                    + m_dimensions.Width.ToString() + "x" + m_dimensions.Height.ToString();
            // Warns below 70% of the commanded rate; at 60 fps commanded, that means below 42 fps
            // measured.
            if (m_requestedFps > 0 && rate < m_requestedFps * 0.7)
            {
                Log.Warn(line + " (commanded " + m_requestedFps.ToString() + " fps - the device self-paces below the request; the rate-limit cap passes that rate through, not above it)");
            }
            else
            {
                Log.Info(line + (m_requestedFps > 0 ? " (commanded " + m_requestedFps.ToString() + " fps)" : "") + " - under the Glass In Phase cap");
            }
        }

        /// <summary>
        /// The smallest spacing between passed frames, in whole ms: a third of the limiter's frame period, never more than 10 ms; 0 when no limiter caps the rate.
        /// </summary>
        internal static int MinMsBetweenFrames(FrameRateLimiter a)
        {
            // Integer division: a MaxFrameRate of 30 gives 1000/90 = 11, capped to 10; 60 gives 5;
            // 255 gives 1; above 333 it gives 0, which turns throttling off.
            if (a == null || a.MaxFrameRate <= 0)
            {
                return 0;
            }
            return Math.Min(10, 1000 / (a.MaxFrameRate * 3));
        }

        /// <summary>
        /// A background thread, so it does not keep the process alive; it is started only when the
        /// graph exposes IMediaEventEx.
        /// </summary>
        private void startEventPump()
        {
            if (m_mediaEvent == null)
            {
                return;
            }

            m_eventThread = new Thread(pumpGraphEvents);
            m_eventThread.IsBackground = true;
            m_eventThread.Name = "DSCaptureEventPump";
            m_eventThread.Start();
        }

        /// <summary>
        /// Each wait lasts at most 250 ms, so the stop flag is checked at least that often. The
        /// field is copied into a local on each loop because Dispose can null it. A thrown GetEvent
        /// or any failure other than the timeout ends the loop, and ErrorRaised and Ended are
        /// raised on this thread.
        /// </summary>
        private void pumpGraphEvents()
        {
            while (!m_stopEventThread)
            {
                IMediaEventEx me = m_mediaEvent;
                if (me == null)
                {
                    return;
                }

                EventCode code;
                IntPtr p1;
                IntPtr p2;
                int hr;
                try
                {
                    hr = me.GetEvent(out code, out p1, out p2, 250);
                }
                catch
                {
                    break;
                }

                if (hr == TimeoutHr)
                {
                    continue;
                }
                if (hr != 0)
                {
                    Log.Warn(m_logTag + ": IMediaEventEx.GetEvent " + hrText(hr));
                    break;
                }

                try
                {
                    switch (code)
                    {
                        case EventCode.ErrorAbort:
                            m_playing = false;
                            EventHandler<string> err = ErrorRaised;
                            if (err != null)
                            {
                                // For an abort event, p1 carries the failing HRESULT.
                                err(this, "DirectShow graph aborted (" + hrText((int)p1.ToInt64()) + ")");
                            }
                            break;
                        case EventCode.Complete:
                            m_playing = false;
                            if (Ended != null)
                            {
                                Ended(this, EventArgs.Empty);
                            }
                            break;
                        case EventCode.DeviceLost:
                            // For a device-lost event, a second parameter of zero means the device
                            // was removed; any other value is ignored here.
                            if (p2 == IntPtr.Zero)
                            {
                                m_playing = false;
                                EventHandler<string> err2 = ErrorRaised;
                                if (err2 != null)
                                {
                                    err2(this, "capture device unplugged");
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(m_logTag + ": graph event " + code.ToString() + " handler failed: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        // The parameters of every retrieved event are freed, even when a handler
                        // threw.
                        me.FreeEventParams(code, p1, p2);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Order matters: stop the event pump, stop the graph, detach the callback, dispose the
        /// grabber and the last frame, then release the COM graph only if the pump has exited.
        /// </summary>
        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
            m_playing = false;

            m_stopEventThread = true;
            bool pumpStopped = true;
            Thread pump = m_eventThread;
            // Skips the join when Dispose runs on the pump thread itself, for example from an
            // ErrorRaised handler, because a thread cannot wait for itself to exit.
            if (pump != null && !ReferenceEquals(pump, Thread.CurrentThread))
            {
                try
                {
                    // Join returns false if the pump is still running after 500 ms; that decides
                    // below whether the graph is released.
                    pumpStopped = pump.Join(500);
                }
                catch
                {
                    pumpStopped = false;
                }
            }
            m_eventThread = null;

            try
            {
                if (m_mediaControl != null)
                {
                    m_mediaControl.Stop();
                }
            }
            catch
            {
            }

            try
            {
                if (m_sampleGrabber != null)
                {
                    // Detaching the callback stops the graph from calling into the grabber that is
                    // disposed next.
                    m_sampleGrabber.SetCallback(null, 0);
                }
            }
            catch
            {
            }

            if (m_grabber != null)
            {
                try
                {
                    m_grabber.Output.DataChange -= onGrabberFrame;
                }
                catch
                {
                }
                try
                {
                    m_grabber.Dispose();
                }
                catch
                {
                }
                m_grabber = null;
            }

            try
            {
                // Disposes whichever bitmap Output holds now: the seed bitmap or the last frame
                // handed on.
                Image frame = m_output.Bitmap;
                if (frame != null)
                {
                    frame.Dispose();
                }
            }
            catch
            {
            }

            if (pumpStopped)
            {
                releaseGraph();
            }
            else
            {
                // the pump is still inside IMediaEventEx.GetEvent on the graph (it exits within 250 ms once its in-flight call returns, but it holds a strong reference to the
                // graph for that window): releasing from under it risks an access violation on the RCW. leak the few COM references instead - bounded; only drop the
                // managed fields so any frame access after Dispose fails cleanly
                Log.Warn(m_logTag + ": event pump did not exit within 500 ms; leaving the graph's COM references to process exit rather than racing a live RCW");
                m_nullRenderer = null;
                m_grabberFilter = null;
                m_sampleGrabber = null;
                m_source = null;
                m_builder = null;
                m_mediaControl = null;
                m_mediaEvent = null;
                m_graph = null;
            }
        }

        /// <summary>
        /// m_sampleGrabber, m_mediaControl and m_mediaEvent were obtained by casting
        /// m_grabberFilter and m_graph, so they share those wrappers; they are only nulled, and the
        /// wrappers are released once through the fields they came from.
        /// </summary>
        private void releaseGraph()
        {
            release(ref m_nullRenderer);
            release(ref m_grabberFilter);
            m_sampleGrabber = null;
            release(ref m_source);
            release(ref m_builder);
            m_mediaControl = null;
            m_mediaEvent = null;
            release(ref m_graph);
        }

        /// <summary>
        /// Objects that are not COM wrappers are only cleared; release errors are swallowed, and
        /// the field is always nulled through the ref.
        /// </summary>
        private static void release<T>(ref T a) where T : class
        {
            if (a == null)
            {
                return;
            }
            try
            {
                if (Marshal.IsComObject(a))
                {
                    Marshal.ReleaseComObject(a);
                }
            }
            catch
            {
            }
            a = null;
        }

        /// <summary>
        /// Only negative HRESULTs, the failure codes, throw; success codes other than zero pass.
        /// </summary>
        private static void check(int a, string what)
        {
            if (a < 0)
            {
                throw new ApplicationException("DirectShow " + what + " failed (" + hrText(a) + ")");
            }
        }

        /// <summary>
        /// Prints the HRESULT as eight uppercase hex digits of its bit pattern, so -2147467260
        /// prints as 0x80004004.
        /// </summary>
        private static string hrText(int a)
        {
            return "0x" + a.ToString("X8", CultureInfo.InvariantCulture);
        }
    }
}
