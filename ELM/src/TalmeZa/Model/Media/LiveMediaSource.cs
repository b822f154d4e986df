/*
 * Wraps a live video feed, either a local capture device or a networked JPEG/MJPEG camera, as a
 * media source whose whole configuration travels in its path string: a prefix followed by a
 * serialized XML "node" element. The static PathFor methods build such paths, and the constructor
 * parses one back into an XML document that later builds the actual stream object. play connects
 * under a lock, and stop and Dispose disconnect under the same lock. Frames arrive on the stream's
 * event and are written into one shared BitmapData, where they are flipped as requested and
 * announced to listeners. Errors from parsing, the stream or a size change are recorded in the
 * status, and IsPlaying reports false while any are present.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Xml;
using AForge.Video.DirectShow;

namespace TalmeZa.Model.Media
{
    public sealed class LiveMediaSource : MediaSource, IDisposable, FlipableMedia
    {
        /// <summary>
        /// Both other prefixes begin with this one, so a live path can be recognised by it alone.
        /// </summary>
        public static string LIVE_PREFIX = "@live";
        public static string IPCAMERA_PREFIX = LIVE_PREFIX + "_ipcamera";
        public static string CAPTURE_PREFIX = LIVE_PREFIX + "_capture";

        /// <summary>
        /// Stored in paths as its integer value, so jpeg is 0 and mjpeg is 1.
        /// </summary>
        public enum IPCameraStreamType { jpeg, mjpeg };

        /// <summary>
        /// Cache for CanConfigue; the flag below marks whether it holds a real answer, so the
        /// device probe runs at most once.
        /// </summary>
        private bool m_cachedCanConfigure = false;
        private bool m_canConfigureHasBeenComputed = false;
        /// <summary>
        /// Stays false until a frame has been received successfully.
        /// </summary>
        private bool m_isErrorRecoverable = false;
        private SubsystemStatus m_status = new SubsystemStatus();
        private string m_path;
        private string m_name = null;
        /// <summary>
        /// Parsed configuration with the prefix removed; it feeds stream creation, and FilePath
        /// writes back into it.
        /// </summary>
        private XmlDocument m_configDoc = null;
        private AForge.Video.IVideoSource m_stream = null;
        /// <summary>
        /// Guards swapping m_stream between the caller's thread and connect/disconnect.
        /// </summary>
        private object m_streamLock = new object();
        /// <summary>
        /// One instance is kept for the object's lifetime and handed to every consumer; each new
        /// frame replaces only its Bitmap.
        /// </summary>
        private BitmapData m_bitmapData = null;
        private bool m_isFirstFrame = true;
        /// <summary>
        /// Zero until the first frame, so that frame always counts as a size change.
        /// </summary>
        private int m_width = 0;
        private int m_height = 0;
        /// <summary>
        /// Provisional; createFromIPCamera narrows it to the JPEG or MJPEG kind when a stream is
        /// built.
        /// </summary>
        private MediaSourceSubType m_subType = MediaSourceSubType.capture;
        private bool m_isPlaying = true;
        private FrameRateLimiter m_frameRateLimiter = null;


        /// <summary>
        /// Any failure here, such as malformed XML or a missing node element, is recorded in the
        /// status instead of thrown.
        /// </summary>
        public LiveMediaSource(string path, string name)
        {
            try
            {
                m_path = path;
                m_name = name;
                // Any path without the capture prefix is treated as an IP camera until its type
                // attribute is read.
                m_subType = path.Contains(CAPTURE_PREFIX) ? MediaSourceSubType.capture : MediaSourceSubType.streamMJPEG;
                XmlNode node = this.parsePathXml(path);
                if(m_bitmapData == null)
                {
                    // set a default output until the first frame arrives
                    m_bitmapData = new BitmapData(new Bitmap(10, 10, System.Drawing.Imaging.PixelFormat.Format24bppRgb));
                    m_bitmapData.IsYInverted = true;
                }
            }
            catch (Exception e)
            {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.VideoProvider, "Error with live media source " + name, e);
            }
        }

        /// <summary>
        /// Computed lazily on first access and never recomputed.
        /// </summary>
        public bool CanConfigue 
        {
            get
            {
                if (!m_canConfigureHasBeenComputed)
                {
                    m_cachedCanConfigure = computeCanConfigure();
                    m_canConfigureHasBeenComputed = true;
                }
                return m_cachedCanConfigure;
            }
        }

        private bool computeCanConfigure()
        {
            // Only capture devices can have a property page.
            if(this.SubType != MediaSourceSubType.capture)
            {
                return false;
            }

            try
            {
                // Reuses the live stream if one is connected; otherwise it builds a device from
                // the saved configuration only to ask the question. Any failure counts as not
                // configurable.
                VideoCaptureDevice captureDevice = (m_stream ?? this.createFromXmlNode(this.getMainConfigNode(m_configDoc))) as VideoCaptureDevice;
                return (captureDevice != null) ? captureDevice.SupportPropertyPage : false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing for sources that cannot be configured, and swallows any exception from
        /// showing the dialog.
        /// </summary>
        public void configure()
        {
            if (!CanConfigue) return;

            try
            {
                VideoCaptureDevice captureDevice = (m_stream ?? this.createFromXmlNode(this.getMainConfigNode(m_configDoc))) as VideoCaptureDevice;
                if (captureDevice != null)
                {
                    // IntPtr.Zero passes no parent window handle to the dialog.
                    captureDevice.DisplayPropertyPage(IntPtr.Zero);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// For an mjpeg camera the result is the IP camera prefix followed by a node element
        /// carrying the url and type="1".
        /// </summary>
        public static string PathForIPCamera(string url, IPCameraStreamType type)
        {
            XmlNode node = XmlHelpers.createChild(new XmlDocument(), "node");

            XmlHelpers.setAttribute(node, "url", url);
            XmlHelpers.setAttribute(node, "type", (int)type);

            return IPCAMERA_PREFIX + node.OuterXml;

        }

        /// <summary>
        /// Records the moniker as a child element, the current frame size (or 320×200 when the
        /// device has no resolution set), and the crossbar input index when there is one. It also
        /// returns the device's display name through name.
        /// </summary>
        public static string PathForCaptureDevice(VideoCaptureDevice device, out string name)
        {
            XmlNode node = XmlHelpers.createChild(new XmlDocument(), "node");

            XmlHelpers.setChildValue(node, "moniker", device.Source);
            if (device.VideoResolution != null)
            {
                XmlHelpers.setAttribute(node, "width", device.VideoResolution.FrameSize.Width);
                XmlHelpers.setAttribute(node, "height", device.VideoResolution.FrameSize.Height);
            }
            else
            {
                XmlHelpers.setAttribute(node, "width", 320);
                XmlHelpers.setAttribute(node, "height", 200);
            }
            if (device.CrossbarVideoInput != null)
            {
                XmlHelpers.setAttribute(node, "videoInput", device.CrossbarVideoInput.Index);
            }


            // Falls back to "Unknown" when no installed video input device has this moniker.
            name = findDeviceNameFromMoniker(device.Source);

            return CAPTURE_PREFIX + node.OuterXml;
        }

        #region media source stuff
        public string Name
        {
            get { return m_name; }
        }

        /// <summary>
        /// When the configuration parsed, the current flip settings are written into the stored
        /// document, so the returned path recreates them. If parsing failed, the original path is
        /// returned unchanged.
        /// </summary>
        public string FilePath
        {
            get { 
                if(m_configDoc != null) 
                {
                    // The prefix is chosen from the subtype rather than copied from the original
                    // path, because parsePathXml removed it.
                    string prefix = IPCAMERA_PREFIX;
                    if(this.SubType == MediaSourceSubType.capture) {
                        prefix = CAPTURE_PREFIX;
                    }

                    XmlNode node = XmlHelpers.getMandatoryChild(m_configDoc, "node");
                    XmlHelpers.setAttribute(node, "flipX", this.FlipX);
                    XmlHelpers.setAttribute(node, "flipY", this.FlipY);
                    return prefix + m_configDoc.OuterXml; 
                }
                return m_path; 
            }
        }

        public MediaSourceType Type
        {
            get { return MediaSourceType.live; }
        }

        public MediaSourceSubType SubType
        {
            get { return m_subType; }
        }

        public SubsystemStatus Status
        {
            get { return m_status; }
        }

        public bool IsErrorRecoverable
        {
            get { return m_isErrorRecoverable; }
        }

        #endregion
        #region Thumbnails & dimensions
        public event MediaSourceThumbnailChangeHandler ThumbnailChange;

        public System.Windows.Media.Imaging.BitmapSource Thumbnail
        {
            get
            {
                // Capture devices fall through to the default webcam image.
                string imagePath = "webcam.png";
                switch (this.SubType)
                {
                    case MediaSourceSubType.streamMJPEG:
                        imagePath = "ipcamera.png";
                        break;
                    case MediaSourceSubType.streamJPEG:
                        imagePath = "ipcamera_yellow.png";
                        break;
                }
                return Constants.loadFromResource(imagePath);
            }
        }

        public event MediaSourceDimensionsChangeHandler DimensionsChange;

        public Size Dimensions
        {
            get { return new Size(m_width, m_height); }
        }
        #endregion
        #region playback stuff

        public event MediaSourceRestartedHandler Restarted;

        /// <summary>
        /// Live feeds have no duration or position, so both report zero.
        /// </summary>
        public int DurationMs
        {
            get { return 0; }
        }

        public int PositionMs
        {
            get { return 0; }
        }

        public double PlayActivation
        {
            get;
            set;
        }

        public bool HasAudio
        {
            get { return false; }
        }

        public bool AudioMuted
        {
            get;
            set;
        }

        /// <summary>
        /// Live feeds play at real time; assigned values are ignored.
        /// </summary>
        public double PlayRate
        {
            get
            {
                return 1.0;
            }
            set
            {
            }
        }

        /// <summary>
        /// The second null check inside the lock keeps concurrent callers from connecting twice.
        /// connect and disconnect take the same lock again, and C# locks are reentrant, so this
        /// does not block.
        /// </summary>
        public void play()
        {
            m_isPlaying = true;
            if (m_stream == null)
            {
                lock (m_streamLock)
                {
                    if (m_stream == null)
                    {
                        this.connect();
                    }
                }
            }
        }

        /// <summary>
        /// Only clears the playing flag; the stream stays connected, so frames keep updating the
        /// bitmap without flipping or notification.
        /// </summary>
        public void restart()
        {
            m_isPlaying = false;
        }

        public void stop()
        {
            m_isPlaying = false;
            if (m_stream != null)
            {
                this.disconnect();
            }
        }

        /// <summary>
        /// A recorded error, such as a frame size change, makes the source report not playing even
        /// while connected.
        /// </summary>
        public bool IsPlaying
        {
            get { return m_isPlaying && !m_status.HasErrors; }
        }

        public BitmapData Output
        {
            get { return m_bitmapData; }
        }

        /// <summary>
        /// The requested size is ignored; every caller shares the same BitmapData at the feed's
        /// native size, and releasing it has nothing to undo.
        /// </summary>
        public BitmapData acquireOutput(int width, int height)
        {
            return this.Output;
        }

        public void releaseOutput(int width, int height)
        {
        }

        #endregion
        #region Disposable interface

        public void Dispose()
        {
            // Stops the stream before clearing the status, so a late error event cannot be
            // recorded after the clear.
            this.disconnect();
            m_status.clear();
        }
        #endregion
 
        private static string findDeviceNameFromMoniker(string moniker)
        {
            string value = "Unknown";

            try
            {
                // Enumerates installed DirectShow video input devices and matches them by moniker
                // string; any enumeration failure leaves the default name.
                FilterInfoCollection videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                foreach (FilterInfo device in videoDevices)
                {
                    if (device.MonikerString == moniker)
                    {
                        value = device.Name;
                        break;
                    }
                }
            }
            catch
            {
            }
            return value;
        }

        private AForge.Video.IVideoSource createFromXmlNode(XmlNode node)
        {
            if (this.SubType == MediaSourceSubType.capture)
            {
                return createFromCaptureDevice(node);
            }
            else
            {
                return createFromIPCamera(node);
            }
        }

        private XmlNode getMainConfigNode(XmlDocument doc)
        {
            return XmlHelpers.getMandatoryChild(doc, "node");
        }

        private AForge.Video.IVideoSource createFromIPCamera(XmlNode node)
        {
            string url = XmlHelpers.getMandatoryAttributeAsString(node, "url");
            // The type attribute is read as a double and truncated to an int before the enum cast,
            // so "1" selects mjpeg. Any value other than 0 or 1 throws.
            IPCameraStreamType type = (IPCameraStreamType)(int)XmlHelpers.getMandatoryAttributeAsDouble(node, "type");
            AForge.Video.IVideoSource stream;
            if (type == IPCameraStreamType.jpeg)
            {
                stream = new AForge.Video.JPEGStream(url);
                m_subType = MediaSourceSubType.streamJPEG;
            }
            else if (type == IPCameraStreamType.mjpeg)
            {
                stream = new AForge.Video.MJPEGStream(url);
                m_subType = MediaSourceSubType.streamMJPEG;
            }
            else
            {
                throw new Exception("Invalid camera stream type");
            }
            return stream;
        }

        /// <summary>
        /// The moniker, width and height must be present; videoInput defaults to -1, meaning no
        /// crossbar input is chosen.
        /// </summary>
        private AForge.Video.IVideoSource createFromCaptureDevice(XmlNode node)
        {
            string moniker = XmlHelpers.getMandatoryChildAsString(node, "moniker");
            int width = XmlHelpers.getMandatoryAttributeAsInt(node, "width");
            int height = XmlHelpers.getMandatoryAttributeAsInt(node, "height");
            int videoInput = XmlHelpers.getOptionalAttributeAsInt(node, "videoInput", -1);

            VideoCaptureDevice stream = new VideoCaptureDevice(moniker);
            // An exact width and height match is required. With no match the resolution is set to
            // null.
            stream.VideoResolution = findVideoCapabilitiesWithResolution(stream.VideoCapabilities, width, height);

            if(videoInput != -1)
            {
                // The input index is applied only when the device actually offers that many
                // crossbar inputs.
                if (stream.AvailableCrossbarVideoInputs.Length > videoInput )
                {
                    stream.CrossbarVideoInput = stream.AvailableCrossbarVideoInputs[videoInput];
                }
            }

            m_subType = MediaSourceSubType.capture;

            return stream;
        }

        /// <summary>
        /// Both prefixes are removed before parsing, so the document holds just the node element.
        /// Flip settings default to false when absent.
        /// </summary>
        private XmlNode parsePathXml(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.InnerXml = path.Replace(IPCAMERA_PREFIX, "").Replace(CAPTURE_PREFIX, "");
            XmlNode node = XmlHelpers.getMandatoryChild(doc, "node");

            this.FlipX = XmlHelpers.getOptionalAttributeAsBool(node, "flipX", false);
            this.FlipY = XmlHelpers.getOptionalAttributeAsBool(node, "flipY", false);
            m_configDoc = doc;

            return node;
        }

        /// <summary>
        /// Returns the first capability whose frame size matches exactly, or null when none
        /// matches.
        /// </summary>
        private VideoCapabilities findVideoCapabilitiesWithResolution(VideoCapabilities[] capabilities, int width, int height)
        {
            foreach (VideoCapabilities capa in capabilities)
            {
                if (capa.FrameSize.Width == width && capa.FrameSize.Height == height)
                {
                    return capa;
                }
            }
            return null;
        }

        #region streaming control
        private void connect()
        {
            // A new stream object is built from the saved configuration on every connect.
            AForge.Video.IVideoSource stream = createFromXmlNode(getMainConfigNode(m_configDoc));
            connect(stream);
        }

        private void connect(AForge.Video.IVideoSource stream)
        {
            // Any previous stream is released first, so only one set of event handlers is ever
            // attached.
            this.disconnect();

            lock (m_streamLock)
            {
                m_stream = stream;
                // Handlers are attached and the first-frame flag is reset before Start, so the
                // first frame is measured as a new size.
                m_stream.NewFrame += new AForge.Video.NewFrameEventHandler(m_stream_NewFrame);
                m_stream.VideoSourceError += new AForge.Video.VideoSourceErrorEventHandler(m_stream_VideoSourceError);
                m_isFirstFrame = true;
                m_stream.Start();
            }
        }

        private void disconnect()
        {
            lock (m_streamLock)
            {
                if (m_stream != null)
                {
                    try
                    {
                        // Handlers are detached before the stop signal so that frames or errors
                        // still in flight are no longer delivered here. Failures while stopping
                        // are ignored, and the reference is cleared either way.
                        m_stream.NewFrame -= m_stream_NewFrame;
                        m_stream.VideoSourceError -= m_stream_VideoSourceError;
                        m_stream.SignalToStop();
                    }
                    catch 
                    {
                    }
                    m_stream = null;
                }
            }
        }

        private void m_stream_VideoSourceError(object sender, AForge.Video.VideoSourceErrorEventArgs eventArgs)
        {
            // Errors are recorded only while a stream is attached.
            if(m_stream != null)
            {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.VideoProvider, "Error with live media source " + this.Name, eventArgs.Description);
            }
        }

        public bool FlipX { get; set; }
        public bool FlipY {get;set;}

        private void m_stream_NewFrame(object sender, AForge.Video.NewFrameEventArgs eventArgs)
        {
            // On the first frame after connect this is true whenever the size differs from the
            // last known one; on the very first connect that is 0×0.
            bool dimensionsChank = eventArgs.Frame.Width != m_width || eventArgs.Frame.Height != m_height;
            if (m_isFirstFrame)
            {
                m_width = eventArgs.Frame.Width;
                m_height = eventArgs.Frame.Height;
                m_isFirstFrame = false;
                // Listeners hear about a size change only on the first frame after connect.
                if (dimensionsChank && DimensionsChange != null)
                {
                    DimensionsChange(this);
                }
            }
            else
            {
                if (dimensionsChank)
                {
                    // A later size change records an error and drops the frame. The error makes
                    // IsPlaying false until a subsequent normal frame clears it.
                    m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.VideoProvider, "Frame Dimensions Changed", "We need to restart the video capture.");
                    return;
                }

                // Integer division of 1000 by the limiter's maximum rate plus 10; a maximum of 30
                // gives 1000 / 40 = 25 ms. Without a limiter the minimum gap is 0. Only capture
                // devices accept this setting.
                int overridenLimit = m_frameRateLimiter != null ? 1000 / ( m_frameRateLimiter.MaxFrameRate + 10) : 0;
                VideoCaptureDevice captureDevice = m_stream as VideoCaptureDevice;
                if (captureDevice != null)
                {
                    captureDevice.MinTimeMsBetweenFrame = overridenLimit;
                }
            }

            m_bitmapData.Bitmap = eventArgs.Frame;
            // A normal frame clears any earlier error and marks errors as recoverable from then
            // on.
            m_status.clearError();
            m_isErrorRecoverable = true;


            if (m_isPlaying)
            {
                // Flipping happens in place on the frame. Flipping both axes equals a 180°
                // rotation, and a vertical flip alone is done as a 180° rotation plus a horizontal
                // flip.
                if (FlipX && !FlipY)
                {
                    m_bitmapData.Bitmap.RotateFlip(RotateFlipType.RotateNoneFlipX);
                }
                else if (FlipX && FlipY)
                {
                    m_bitmapData.Bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
                }
                else if (!FlipX && FlipY)
                {
                    m_bitmapData.Bitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
                }

                // Listeners are notified only while playing.
                m_bitmapData.fireDataChange();
            }
        }

        /// <summary>
        /// Read again on each frame after the first, so a new limiter takes effect on the next
        /// frame.
        /// </summary>
        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
            m_frameRateLimiter = limiter;
        }
        #endregion
    }
}
