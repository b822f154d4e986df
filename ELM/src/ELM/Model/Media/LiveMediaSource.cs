/*
 * Wraps one live video input, either a DirectShow capture device or a network stream opened
 * through LibVLC, described by a path string made of a prefix plus a small XML fragment. The
 * constructor parses that fragment, moves its flip flags into the transform configuration and
 * keeps the rest so FilePath can rebuild it. play() starts a connect: a generation is claimed from
 * the connect gate under m_streamLock, then the device is opened on a background thread, which
 * installs the opened source only if its generation still owns the gate and otherwise disposes it
 * off-thread. Frames arrive through OnVlcFrame, which copies them into the single shared
 * m_bitmapData output and raises its change event while playing. disconnect resets the gate, then
 * detaches and disposes any installed source on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using System.Drawing;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Windows.Media;
using LibVLCSharp.Shared;
using ELM.Model.Media.DirectShow;
using ELM.Model.Media.Vlc;
using ELM.View;

namespace ELM.Model.Media
{
    /// <summary>
    /// Wrapper class for live media sources (capture devices and streams from IP cameras).
    /// </summary>
    public sealed class LiveMediaSource : MediaSource, IDisposable
    {
        /// <summary>
        /// Both specific prefixes begin with LIVE_PREFIX, giving paths such as
        /// "live:capture:&lt;media .../&gt;". parsePathXml strips the two longer prefixes before
        /// parsing, and FilePath puts the matching one back.
        /// </summary>
        public static string LIVE_PREFIX = "live:";
        public static string IPCAMERA_PREFIX = LIVE_PREFIX + "ipcamera:";
        public static string CAPTURE_PREFIX = LIVE_PREFIX + "capture:";

        /// <summary>
        /// Create with media from Path, apply Config, and assign Name
        /// </summary>
        public LiveMediaSource(string path, string name, XmlNode config)
        {
            // Any failure here, such as text that is not XML or a missing media element, is stored
            // in Status instead of being thrown. If it happens before the placeholder frame is
            // created, Output stays null.
            try
            {
                m_path = path;
                m_name = name;
                // The kind is chosen by substring. A path containing the capture prefix is a
                // capture device. Anything else starts as streamMJPEG, and connectVlcStream later
                // refines that from the "type" attribute.
                m_subType = path.Contains(CAPTURE_PREFIX, StringComparison.Ordinal) ? MediaSourceSubType.capture : MediaSourceSubType.streamMJPEG;

                m_bitmapTransformSource = new BitmapTransformSource(config, false);

                // This must run before FlipX and FlipY are read, because it sets them. It also
                // stores m_configDoc, which connect and FilePath depend on.
                parsePathXml(path);

                // The flags only switch the toggles on. A false flag leaves whatever value the
                // configuration already holds.
                if (FlipX) m_bitmapTransformSource.Configuration.Toggle1.Value = true;
                if (FlipY) m_bitmapTransformSource.Configuration.Toggle2.Value = true;

                // The 10x10 24bpp placeholder keeps Output non-null before the first frame.
                // OnVlcFrame later overwrites its bitmap and pointer in place, so consumers keep
                // holding the same object.
                if (m_bitmapData == null)
                {
                    m_bitmapData = new BitmapData(new System.Drawing.Bitmap(10, 10, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                    {
                        IsYInverted = true
                    }; //empty frame
                }
            }
            catch (Exception e)
            {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ERROR, "Error loading live media: " + name, e);
            }
        }

        // MARK: Configuration

        public XmlNode ConfigurationData { get { return m_bitmapTransformSource?.ConfigurationData; } }

        /// <summary>
        /// Null when the constructor failed before the transform source was created.
        /// </summary>
        public BitmapTransform Transform { get { return m_bitmapTransformSource?.Transform; } }

        public RemotelyControllable RemotelyControllable { get { return m_bitmapTransformSource?.RemotelyControllable; } }

        // MARK: - Configuration

        /// <summary>
        /// See if this media source can be configured by the user with a dialog window.
        /// </summary>
        public Boolean CanConfigure
        {
            // Computed on first read and cached in the two volatile flags. computeCanConfigure
            // returns false, so this property reports false.
            get { if (!m_canConfigureHasBeenComputed) { m_cachedCanConfigure = computeCanConfigure(); m_canConfigureHasBeenComputed = true; } return m_cachedCanConfigure; }
        }
        private volatile Boolean m_cachedCanConfigure;
        private volatile Boolean m_canConfigureHasBeenComputed;
        private Boolean computeCanConfigure()
        {
            return false;
        }

        /// <summary>
        /// Call this function to display the configuration dialog, load the data from it (if any), and apply the
        /// configuration data to the implementing media source.
        /// </summary>
        public void configure()
        {
            //nothing to do.
        }

        /// <summary>
        /// Create an Xml fragment describing an IP camera to connect to.
        /// </summary>
        public static string PathForIPCamera(string url, IPCameraStreamType type)
        {
            // Produces a single element of the form <media url="..." type="n"/>. The enum is
            // written as its integer, so jpeg becomes 0 and mjpeg becomes 1; connectVlcStream
            // casts it back.
            XmlNode root = XmlHelpers.createChild(new XmlDocument(), "media");
            XmlHelpers.setAttribute(root, "url", url);
            XmlHelpers.setAttribute(root, "type", (int) type);
            return IPCAMERA_PREFIX + root.OuterXml;
        }

        /// <summary>
        /// Create an Xml fragment describing a capture device to connect to.
        /// </summary>
        public static string PathForCaptureDevice(VideoCaptureDevice device, out string name)
        {
            // The device moniker is stored as a child element, while the resolution settings are
            // attributes. Without a resolution, width and height are written as -1, which
            // openCaptureDevice later turns into 0.
            XmlNode root = XmlHelpers.createChild(new XmlDocument(), "media");
            XmlHelpers.setChildValue(root, "device", device.Source);
            if (device.VideoResolution != null)
            {
                XmlHelpers.setAttribute(root, "width", device.VideoResolution.FrameSize.Width);
                XmlHelpers.setAttribute(root, "height", device.VideoResolution.FrameSize.Height);
                XmlHelpers.setAttribute(root, "fps", device.VideoResolution.AverageFrameRate);
                XmlHelpers.setAttribute(root, "bitCount", device.VideoResolution.BitCount);
                XmlHelpers.setAttribute(root, "subType", device.VideoResolution.SubTypeGuid.ToString());
            }
            else
            {
                XmlHelpers.setAttribute(root, "width", -1);
                XmlHelpers.setAttribute(root, "height", -1);
            }
            if (device.CrossbarVideoInput != null)
            {
                XmlHelpers.setAttribute(root, "videoInput", device.CrossbarVideoInput.Index);
            }
            // The out name is the device's friendly name, found by matching the moniker against
            // the enumerated video input devices.
            name = findDeviceNameFromMoniker(device.Source);
            return CAPTURE_PREFIX + root.OuterXml;
        }
        private static string findDeviceNameFromMoniker(string moniker)
        {
            // "Unknown device" is returned when no device matches or when enumeration throws.
            string friendlyname = "Unknown device";
            try
            {
                // look up the video input devices to find the one with this moniker.
                FilterInfoCollection filters = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                foreach (FilterInfo filter in filters)
                {
                    if (filter.MonikerString == moniker)
                    {
                        friendlyname = filter.Name;
                        break;
                    }
                }
            }
            catch { }
            return friendlyname;
        }

        // MARK: Private

        private XmlNode getMainConfigNode(XmlDocument doc)
        {
            return XmlHelpers.getMandatoryChild(doc, "media");
        }

        private String m_path;
        private String m_name;


        /// <summary>
        /// Parsed path xml, suitable for saving back out to a project file
        /// </summary>
        private XmlDocument m_configDoc;

        /// <summary>
        /// Name given at construction
        /// </summary>
        public String Name { get { return m_name; } }

        /// <summary>
        /// The path is rebuilt from m_configDoc, whose flip attributes were deleted during parsing,
        /// so flips are not carried in this string. The prefix follows the current subtype: capture
        /// gives CAPTURE_PREFIX, and both stream kinds give IPCAMERA_PREFIX. The raw path is
        /// returned when parsing never stored a document.
        /// </summary>
        public string FilePath
        {
            get
            {
                if (m_configDoc != null)
                {
                    string extraPrefix = IPCAMERA_PREFIX;
                    if (m_subType == MediaSourceSubType.capture)
                    {
                        extraPrefix = CAPTURE_PREFIX;
                    }
                    return extraPrefix + m_configDoc.OuterXml;
                }
                return m_path;
            }
        }

        public MediaSourceType Type { get { return MediaSourceType.live; } }

        private MediaSourceSubType m_subType;
        public MediaSourceSubType SubType { get { return m_subType; } }
        public SubsystemStatus Status { get { return m_status; } }
        private SubsystemStatus m_status = new SubsystemStatus();

        /// <summary>
        /// Written on worker threads as well as the caller's thread. Every error path shown sets it
        /// to true.
        /// </summary>
        private volatile Boolean m_isErrorRecoverable;
        /// <summary>
        /// Whether or not the current error of the media source can be recovered from
        /// </summary>
        public Boolean IsErrorRecoverable { get { return m_isErrorRecoverable; } }

        /// <summary>
        /// Both prefixes are removed wherever they occur, so "live:ipcamera:&lt;media url=...
        /// type="1"/&gt;" parses as just the media element. A path carrying only "live:" is not
        /// valid XML, so InnerXml throws and the constructor records the error. The flip attributes
        /// are read and then deleted.
        /// </summary>
        private XmlNode parsePathXml(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.InnerXml = path.Replace(IPCAMERA_PREFIX, "").Replace(CAPTURE_PREFIX, "");
            XmlNode node = XmlHelpers.getMandatoryChild(doc, "media");
            FlipX = XmlHelpers.getOptionalAttributeAsBool(node, "flip-horizontal", false);
            FlipY = XmlHelpers.getOptionalAttributeAsBool(node, "flip-vertical", false);

            XmlHelpers.deleteAttribute(node, "flip-horizontal");
            XmlHelpers.deleteAttribute(node, "flip-vertical");

            m_configDoc = doc;
            return node;
        }

        // MARK: MediaSource

        public event MediaSourceThumbnailChangeHandler ThumbnailChange;
        public BitmapSource Thumbnail {  get { return null; } }

        public event MediaSourceDimensionsChangeHandler DimensionsChange;
        /// <summary>
        /// Stays 0x0 until the first frame sets m_width and m_height.
        /// </summary>
        public System.Drawing.Size Dimensions { get { return new System.Drawing.Size(m_width, m_height); } }

        public event MediaSourceRestartedHandler Restarted;

        public event EventHandler ConfigurationChanged;

        public int DurationMs { get { return 0; } } //live: no time range
        public int PositionMs { get { return 0; } } //live: no time position

        public double PlayActivation { get; set; }
        public bool HasAudio { get { return false; } }
        public bool AudioMuted { get; set; }

        public double RequestedPlayRate
        {
            get { return 1.0; }
            set { /* LMS no-op */ }
        }
        public double EffectivePlayRate { get { return RequestedPlayRate; } }
        public void syncTimeWith(MediaSource other) { /* LMS no-op */ }

        /// <summary>
        /// Request the connection of this camera media source. The connection is staged on a worker thread;
        /// calling again while connecting only checks whether the attempt is stuck.
        /// </summary>
        public void play()
        {
            // The play flag and the transform evaluation happen before the gate checks, so they
            // apply even when no connect starts. While a connect is pending, a call only tests
            // whether it is stuck. A failed attempt is not retried here.
            m_isPlaying = true;
            m_bitmapTransformSource?.evaluate();
            if (m_gate.State == CaptureConnectGate.EState.connecting) { abandonConnectIfStuck(); return; }
            if (m_gate.State == CaptureConnectGate.EState.failed) return;

            // The unlocked null check is cheap. The check is repeated under the lock together with
            // CanBeginConnect, so a concurrent caller sees the gate already claimed. connect runs
            // while m_streamLock is held; the lock is reentrant, so the nested locks in disconnect
            // and beginConnect do not block.
            if (m_captureSource == null && m_vlcStream == null)
            {
                lock (m_streamLock)
                {
                    if (m_gate.CanBeginConnect) { if (m_captureSource == null && m_vlcStream == null) connect(); }
                }
            }
        }

        /// <summary>
        /// Only playback is paused. The connection stays open, and frames keep updating Output
        /// without raising the change event until play is called again.
        /// </summary>
        public void restart() { m_isPlaying = false; m_bitmapTransformSource?.evaluate(); }

        /// <summary>
        /// A busy gate also triggers disconnect, so its reset invalidates a worker that is still
        /// opening the device.
        /// </summary>
        public void stop()
        {
            m_isPlaying = false;
            if (m_captureSource != null || m_vlcStream != null || m_gate.IsBusy)
                disconnect();
        }

        /// <summary>
        /// If the staged connect gate says this source hung past its threshold, abandon the gate generation
        /// (a late result discards itself) and report an error. A normal in-progress connection and a finished
        /// source do nothing.
        /// </summary>
        private void abandonConnectIfStuck()
        {
            // An unlocked pre-check comes first. abandonIfStuck then checks again under the lock
            // with a fresh tick, so a connect that finished in between is left alone. The
            // threshold is the 30000 ms given to the gate.
            if (!m_gate.isStuck(Environment.TickCount64)) return;

            lock (m_streamLock) { if (!m_gate.abandonIfStuck(Environment.TickCount64)) return; m_isErrorRecoverable = true; }
            Diagnostics.Log.Error("Capture device \"" + Name + "\" connect still pending after " + 30L.ToString() + " ms; abandoning so playback continues (a late result will be discarded)");
            m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ERROR, "Connecting timed out: " + Name,
                Localizer.T("ELM.media.device.timeout.toast", "The capture device did not open in time. Playback continues; you can retry."));
        }
        
        /// <summary>
        /// Reports false whenever Status has errors, even if play was requested.
        /// </summary>
        public Boolean IsPlaying { get { return m_isPlaying && !Status.HasErrors; } }

        public BitmapData Output { get { return m_bitmapData; } }

        /// <summary>
        /// The requested size is ignored, and the one shared output is always returned.
        /// </summary>
        public BitmapData acquireOutput(int width, int height)
        {
            return Output;
        }

        public void releaseNotNeededOutputs(List<System.Drawing.Size> remainingOutputSizes)
        {
            // no-op
        }

        private Boolean m_isFirstFrame = true;
        /// <summary>
        /// Starts true, so frames raise data changes even before play is first called.
        /// </summary>
        private Boolean m_isPlaying = true;
        private BitmapData m_bitmapData;
        private int m_width;
        private int m_height;

        /// <summary>
        /// Times are compared in milliseconds from Environment.TickCount64, with a 30000 ms stuck
        /// threshold.
        /// </summary>
        private readonly CaptureConnectGate m_gate = new CaptureConnectGate(30000L);
        /// <summary>
        /// Guards gate transitions and the installation and removal of m_captureSource and
        /// m_vlcStream. OnVlcFrame and OnVlcError read those fields without it.
        /// </summary>
        private object m_streamLock = new object();
        private DirectShowCaptureFrameSource m_captureSource;

        private VlcStreamFrameSource m_vlcStream;
        
        // MARK: IDisposable

        /// <summary>
        /// Relinquish a media handle's resources.
        /// </summary>
        public void Dispose()
        {
            // Exceptions from disconnect are swallowed. Status is cleared afterwards, so a
            // disposed source shows no error.
            try
            {
                disconnect();
            }
            catch { } //not much we can do now
            m_status.clear();
        }

        public enum IPCameraStreamType
        {
            jpeg, mjpeg
        }
        private BitmapTransformSource m_bitmapTransformSource;

        private Boolean FlipX { get; set; }
        private Boolean FlipY { get; set; }

        /// <summary>
        /// Relies on m_configDoc, which is set only when parsing succeeded in the constructor.
        /// </summary>
        private void connect()
        {
            if (m_subType == MediaSourceSubType.capture)
            {
                connectCaptureDevice(getMainConfigNode(m_configDoc));
            }
            else
            {
                connectVlcStream(getMainConfigNode(m_configDoc));
            }
        }

        /// <summary>
        /// The device is opened on a worker (staged connect). The generation and connecting state are claimed synchronously
        /// under the gate, so a result that arrives after a reset or a new begun connect discards cleanly; the worker only
        /// installs the opened device if this attempt still owns the gate.
        /// </summary>
        private void connectCaptureDevice(XmlNode node)
        {
            // disconnect must come before beginConnect. Its gate reset invalidates worker results,
            // so resetting after the claim would discard this new attempt.
            disconnect();

            string moniker = XmlHelpers.getMandatoryChildAsString(node, "device");
            // The -1 width and height written by PathForCaptureDevice pass through here. A missing
            // fps or videoInput becomes -1, and a missing bitCount becomes 0; each is treated as
            // "default" or "none" below.
            int width = XmlHelpers.getMandatoryAttributeAsInt(node, "width");
            int height = XmlHelpers.getMandatoryAttributeAsInt(node, "height");
            int fps = XmlHelpers.getOptionalAttributeAsInt(node, "fps", -1);
            int videoInput = XmlHelpers.getOptionalAttributeAsInt(node, "videoInput", -1);
            // An empty or unparsable value gives Guid.Empty, which the log reports as
            // "subtype=default".
            Guid subType = parseSubType(XmlHelpers.getOptionalAttributeAsString(node, "subType", ""));
            int bitCount = XmlHelpers.getOptionalAttributeAsInt(node, "bitCount", 0);

            long generation;
            // m_isFirstFrame is reset so the new connection's first frame sets the dimensions
            // again.
            lock (m_streamLock) { generation = m_gate.beginConnect(Environment.TickCount64); m_isFirstFrame = true; m_isErrorRecoverable = true; }

            Diagnostics.Log.Info("Connect begin dev=\"" + Name + "\" resolution="
                + width + "x" + height + " fps=" + (fps > 0 ? fps.ToString() : "default")
                + (subType != Guid.Empty ? " subtype=" + MediaSubTypeNames.NameOf(subType) + " bits=" + bitCount : " subtype=default")
                + (videoInput >= 0 ? " crossbarInput=" + videoInput : "") + " moniker=" + moniker);
            // Only plain values are captured, so the worker never touches the XML node.
            runDeviceWorker("Device connect " + Name, () => openCaptureDevice(generation, moniker, width, height, fps, videoInput, subType, bitCount));
        }

        internal static Guid parseSubType(string a)
        {
            return Guid.TryParse(a, out Guid g) ? g : Guid.Empty;
        }

        /// <summary>
        /// Runs on a worker thread. Stages the source (not installed, so the UI can never
        /// stop/dispose it) then hands it to the gate. Failure or a lost claim disposes the staged source off the UI thread.
        /// </summary>
        private void openCaptureDevice(long generation, string moniker, int width, int height, int fps, int videoInput, Guid subType, int bitCount)
        {
            // The source stays local to this worker until completeSuccess, so disconnect can never
            // reach a half-opened device. It is null if the constructor itself threw.
            DirectShowCaptureFrameSource source = null;
            try
            {
                source = new DirectShowCaptureFrameSource(
                    moniker,
                    width > 0 ? width : 0,
                    height > 0 ? height : 0,
                    fps > 0 ? fps : 0,
                    videoInput,
                    subType,
                    bitCount > 0 ? bitCount : 0,
                    Name);
                // The limiter in effect when the worker runs is applied before the device starts.
                source.setFrameRateLimiter(m_frameRateLimiter);
                source.Open();
                source.Play();
            }
            catch (Exception e)
            {
                disposeCaptureSourceAsync(source);
                // The failure is reported only if this generation still owns the gate. A result
                // after a reset or a newer connect returns quietly.
                lock (m_streamLock) { if (!m_gate.completeFailure(generation)) return; m_isErrorRecoverable = true; }
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ERROR, "Capture device error: " + Name, Localizer.T("ELM.media.device.open.failed.toast", "No frames from device."));
                Diagnostics.Log.Error("Error opening " + Name + ": " + e.Message);
                return;
            }

            bool installed;
            lock (m_streamLock)
            {
                // Handlers are attached under the lock and only after winning the claim, so a
                // discarded source never delivers frames or errors here.
                installed = m_gate.completeSuccess(generation);
                if (installed)
                {
                    source.DimensionsChanged += OnVlcDimensionsChanged;
                    source.ErrorRaised += OnVlcError;
                    source.Output.DataChange += OnVlcFrame;
                    m_captureSource = source;
                }
            }

            if (!installed)
            {
                Diagnostics.Log.Info("Connect end dev=\"" + Name + "\" generation discarded (reset or never connected)");
                disposeCaptureSourceAsync(source);
            }
        }

        /// <summary>
        /// Stop and Dispose each have their own try, so a failing Stop still leads to Dispose. Both
        /// run on a separate thread, so the caller does not wait for device teardown.
        /// </summary>
        private static void disposeCaptureSourceAsync(DirectShowCaptureFrameSource source)
        {
            if (source == null) return;
            runDeviceWorker("Device dispose", () =>
            {
                try { source.Stop(); } catch { }
                try { source.Dispose(); } catch { }
            });
        }

        private static void disposeStreamSourceAsync(VlcStreamFrameSource source)
        {
            if (source == null) return;
            runDeviceWorker("Device dispose", () =>
            {
                try { source.Stop(); } catch { }
                try { source.Dispose(); } catch { }
            });
        }

        /// <summary>
        /// Background threads do not keep the process alive. A failure is logged under the thread
        /// name instead of propagating.
        /// </summary>
        private static void runDeviceWorker(string name, Action work)
        {
            Thread thread = new Thread(() =>
            {
                try { work(); }
                catch (Exception e) { Diagnostics.Log.Error(name + " failed: " + e.Message); }
            })
            { IsBackground = true, Name = "ELM " + name };
            thread.Start();
        }

        private void connectVlcStream(XmlNode node)
        {
            disconnect();

            LibVLC libVLC = VlcEngine.Shared;

            // Without LibVLC no generation is claimed, and the gate stays as disconnect left it.
            if (libVLC == null)
            {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ERROR, "LibVLC not installed: " + Name,
                    Localizer.T("ELM.media.device.libvlc.missing.message", "Could not find local libvlc folder."));
                return;
            }

            string url = XmlHelpers.getMandatoryAttributeAsString(node, "url");
            // The stored integer is read as a double and cast. For example, 0 gives jpeg and
            // streamJPEG, while 1 gives mjpeg and streamMJPEG.
            IPCameraStreamType type = (IPCameraStreamType) XmlHelpers.getMandatoryAttributeAsDouble(node, "type");
            m_subType = type == IPCameraStreamType.jpeg ? MediaSourceSubType.streamJPEG : MediaSourceSubType.streamMJPEG;

            long generation;
            // Same claim as for capture devices, done after the stream type is known.
            lock (m_streamLock) { generation = m_gate.beginConnect(Environment.TickCount64); m_isFirstFrame = true; m_isErrorRecoverable = true; }

            Diagnostics.Log.Info("Connect begin kind=" + m_subType + " url=" + url);
            runDeviceWorker("Stream connect " + Name, () => openVlcStream(generation, libVLC, url));
        }

        private void openVlcStream(long generation, LibVLC libVLC, string url)
        {
            VlcStreamFrameSource source = null;
            try
            {
                source = new VlcStreamFrameSource(libVLC, url, null, null, 300);
                source.setFrameRateLimiter(m_frameRateLimiter);
                source.Open();
                source.Play();
            }
            catch (Exception e)
            {
                disposeStreamSourceAsync(source);
                // Same generation check as the capture path: a stale failure reports nothing.
                lock (m_streamLock) { if (!m_gate.completeFailure(generation)) return; m_isErrorRecoverable = true; }
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ERROR, "Capture device error: " + Name, "No frames from device.");
                Diagnostics.Log.Error("Error opening " + Name + ": " + e.Message);
                return;
            }

            bool installed;
            lock (m_streamLock)
            {
                installed = m_gate.completeSuccess(generation);
                if (installed)
                {
                    source.DimensionsChanged += OnVlcDimensionsChanged;
                    source.ErrorRaised += OnVlcError;
                    source.Output.DataChange += OnVlcFrame;
                    m_vlcStream = source;
                }
            }

            if (!installed)
            {
                Diagnostics.Log.Info("Connect end dev=\"" + Name + "\" generation discarded (reset or never connected)");
                disposeStreamSourceAsync(source);
            }
        }

        /// <summary>
        /// Handles frames from both source kinds, on the source's own thread. For example, with
        /// m_width and m_height at 0, a first 1280x720 frame stores that size and raises
        /// DimensionsChange. A later 640x480 frame sets an error and is dropped. After a reconnect,
        /// m_isFirstFrame is true again, so a new size is accepted once.
        /// </summary>
        private void OnVlcFrame(BitmapData a)
        {
            var vlcBitmap = a.Bitmap;
            if (vlcBitmap == null) return;

            // Confirm bitmap data sent from the capture or stream source
            if (a != m_captureSource?.Output && a != m_vlcStream?.Output) return;

            Boolean hasDimensionsChanged = vlcBitmap.Width != m_width || vlcBitmap.Height != m_height;
            if (m_isFirstFrame)
            {
                // Save initial size
                m_width = vlcBitmap.Width;
                m_height = vlcBitmap.Height;
                m_isFirstFrame = false;
                // Allow user interface to receive new size
                if (hasDimensionsChanged) DimensionsChange?.Invoke(this);
            }
            else
            {
                if(hasDimensionsChanged)
                {
                    // Only allow the same dimensions after the first frame
                    // since we already told the user interface about the original dimension
                    // and they allocated some buffers.
                    m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ERROR, "Frame dimension changed: check resolution", "");
                    return;
                }
            }

            // The reference and pointer are copied into the shared output instead of replacing it.
            // Clearing the status after a good frame also removes an earlier dimension error, so
            // IsPlaying can become true again.
            m_bitmapData.Bitmap = vlcBitmap;
            m_bitmapData.BitmapDataPtr = a.BitmapDataPtr;
            m_bitmapData.IsYInverted = a.IsYInverted;
            m_status.clear();
            
            if(m_isPlaying) m_bitmapData.fireDataChange();
        }

        private void OnVlcDimensionsChanged(object sender, EventArgs a)
        {
            //We will not recover from this: a resolution change is an error
        }
        private void OnVlcError(object sender, string message)
        {
            // Errors from sources that are no longer installed are ignored.
            if (sender != m_captureSource && sender != m_vlcStream) return;

            m_isErrorRecoverable = true;
            m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ERROR, "Capture device error: " + Name, message);
        }

        private void disconnect()
        {
            // The gate is reset first, under the same lock used by completeSuccess, so a worker
            // finishing at the same moment loses its claim. Handlers are removed before disposal
            // so the old source cannot deliver late frames. Disposal happens off-thread, so the
            // lock is held only briefly.
            lock (m_streamLock)
            {
                // Invalidate any worker result. The source (if any) disposes off-thread.
                m_gate.reset();
                if (m_captureSource != null)
                {
                    DirectShowCaptureFrameSource source = m_captureSource;
                    m_captureSource = null;
                    try
                    {
                        source.Output.DataChange -= OnVlcFrame;
                        source.DimensionsChanged -= OnVlcDimensionsChanged;
                        source.ErrorRaised -= OnVlcError;
                    }
                    catch { }
                    disposeCaptureSourceAsync(source);
                    Status.clearWarning();
                }

                if (m_vlcStream != null)
                {
                    VlcStreamFrameSource source = m_vlcStream;
                    m_vlcStream = null;
                    try
                    {
                        source.Output.DataChange -= OnVlcFrame;
                        source.DimensionsChanged -= OnVlcDimensionsChanged;
                        source.ErrorRaised -= OnVlcError;
                    }
                    catch { }
                    disposeStreamSourceAsync(source);
                    Status.clearWarning();
                }
            }
        }

        private FrameRateLimiter m_frameRateLimiter;
        /// <summary>
        /// The limiter is stored for future connects and also passed to any source already
        /// installed.
        /// </summary>
        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
            m_frameRateLimiter = limiter;
            m_captureSource?.setFrameRateLimiter(limiter);
            m_vlcStream?.setFrameRateLimiter(limiter);
        }
    }
}
