/*
 * Captures a screen rectangle into a shared bitmap on a background thread, paced to a frame-rate
 * cap, and exposes it as a live media source. The rectangle and frame rate come from a prefixed
 * XML path, and FilePath rebuilds that path from the current settings so the two round-trip. play,
 * restart and stop only switch the worker signal's CanWork flag. The thread keeps the bitmap it
 * allocated at start, so a size change needs a new thread. Capture failures go into the status,
 * which turns IsPlaying false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Threading;

namespace ELM.Model.Media
{
    public class ScreenCaptureMediaSource : MediaSource, IDisposable
    {
        public static string PREFIX = "screenCapture:";
        /// <summary>
        /// A failure while parsing the path or starting capture is stored as a media load error
        /// instead of propagating, so the object exists but reports the error.
        /// </summary>
        public ScreenCaptureMediaSource(string path, XmlNode config)
        {
            try
            {
                m_path = path;
                m_name = "Screen " + path;
                createFromString(path);
                m_bitmapTransformSource = new BitmapTransformSource(config, false);
            }
            catch (Exception ex)
            {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.mediaLoadError, "Failed to create screen capture.", ex);
            }
        }
        private SubsystemStatus m_status = new SubsystemStatus();

        public XmlNode ConfigurationData { get { return m_bitmapTransformSource?.ConfigurationData; } }
        public BitmapTransform Transform { get { return m_bitmapTransformSource?.Transform; } }
        public RemotelyControllable RemotelyControllable { get { return m_bitmapTransformSource?.RemotelyControllable; } }
        private bool m_isPlaying = true;
        private FrameRateLimiter m_frameRateLimiter = null;
        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
            m_frameRateLimiter = limiter;
        }

        private bool m_isErrorRecoverable = false;
        private void restartCapture(bool doRestart = false)
        {
            // The old thread is ended and joined for up to 5 seconds before a fresh signal is
            // made, so the next thread does not share the ended signal; on the first call there is
            // no thread yet and the initial signal is used.
            if (m_captureThread != null)
            {
                m_signal?.end();
                m_captureThread.Join(5000);
                m_signal = new Constants.WorkerSignal();
            }
            // DimensionsChange is raised only for the size change requested by configure, not for
            // the first start.
            if (doRestart)
                DimensionsChange?.Invoke(this);
            m_captureThread = new Thread(() => captureThread(m_signal)) { IsBackground = true, Name = "GDI Capture" };
            m_captureThread.Start();
        }
        private string m_path = null;
        public bool CanConfigure { get { return true; } }
        public void configure()
        {
            var config = new View.Media.ScreenCaptureConfigWindow(new Rectangle(m_x, m_y, m_width, m_height))
            {
                FPS = m_fps,
            };
            bool shouldUpdate = config.ShowDialog().Value;
            if (!shouldUpdate)
                return;
            // The capture loop reads m_fps, m_x and m_y on every frame, so a new rate or position
            // takes effect without a restart; only a new width or height needs a new bitmap and
            // thread.
            m_fps = config.FPS;

            Rectangle newPosition = config.DPIIndependentPos;
            m_x = newPosition.X;
            m_y = newPosition.Y;
            if (m_width != newPosition.Width || m_height != newPosition.Height)
            {
                m_width = newPosition.Width;
                m_height = newPosition.Height;
                restartCapture(doRestart:true);
            }
        }

        /// <summary>
        /// Writes the rectangle and rate as five attributes of a config element after PREFIX;
        /// createFromString strips PREFIX and reads the same mandatory attribute names, so both
        /// sides must match.
        /// </summary>
        public static string PathForSettings(Rectangle position, int fps)
        {
            var xmlNode = XmlHelpers.createChild(new XmlDocument(), "config");
            XmlHelpers.setAttribute(xmlNode, "x", position.X);
            XmlHelpers.setAttribute(xmlNode, "y", position.Y);
            XmlHelpers.setAttribute(xmlNode, "width", position.Width);
            XmlHelpers.setAttribute(xmlNode, "height", position.Height);
            XmlHelpers.setAttribute(xmlNode, "fps", fps);
            return PREFIX + xmlNode.OuterXml;
        }

        private string m_name = null;
        public string Name { get { return m_name; } }

        public string FilePath
        {
            get
            {
                return PathForSettings(new Rectangle(m_x, m_y, m_width, m_height), m_fps);
            }
        }

        public MediaSourceType Type { get { return MediaSourceType.live; } }
        public MediaSourceSubType SubType { get { return MediaSourceSubType.screenCapture; } }
        public SubsystemStatus Status { get { return m_status; } }

        public event MediaSourceRestartedHandler Restarted;
        public event EventHandler ConfigurationChanged;
        public double PlayActivation { get; set; }
        public bool HasAudio { get { return false; } }
        public bool AudioMuted { get; set; }
        public bool IsErrorRecoverable { get { return m_isErrorRecoverable; } }

        public event MediaSourceThumbnailChangeHandler ThumbnailChange;
        public System.Windows.Media.Imaging.BitmapSource Thumbnail { get { return null; } }
        public event MediaSourceDimensionsChangeHandler DimensionsChange;
        public System.Drawing.Size Dimensions { get { return new System.Drawing.Size(m_width, m_height); } }
        public int DurationMs { get { return 0; } }
        public int PositionMs { get { return 0; } }

        public double RequestedPlayRate { get { return 1.0; } set { } }
        public double EffectivePlayRate { get { return RequestedPlayRate; } }
        /// <summary>
        /// The requested size is ignored: every caller gets the same BitmapData, which holds the
        /// capture at its native size.
        /// </summary>
        public BitmapData acquireOutput(int width, int height)
        {
            return Output;
        }
        public void releaseNotNeededOutputs(List<Size> remainingOutputSizes)
        {
        }

        public void syncTimeWith(MediaSource other)
        {
        }

        public void play()
        {
            m_isPlaying = true;
            m_bitmapTransformSource?.evaluate();
            m_signal.CanWork = true;
        }
        /// <summary>
        /// Unlike stop, this also evaluates the transform source, but capture stays paused until
        /// play is called.
        /// </summary>
        public void restart()
        {
            m_isPlaying = false;
            m_bitmapTransformSource?.evaluate();
            m_signal.CanWork = false;
        }
        public void stop()
        {
            m_isPlaying = false;
            m_signal.CanWork = false;
        }

        public bool IsPlaying { get { return m_isPlaying && !m_status.HasErrors; } }
        public BitmapData Output { get { return m_bitmapData; } }
        /// <summary>
        /// Exceptions from ending the signal are swallowed so the status is always cleared.
        /// </summary>
        public void Dispose()
        {
            try
            {
                m_signal?.end();
            } catch { }
            m_status.clear();
        }

        private void createFromString(string capture)
        {
            // The path must begin with PREFIX; the remainder is parsed as an XML document holding
            // a config element.
            capture = capture.Substring(PREFIX.Length);

            var configNode = XmlHelpers.getMandatoryChild(new XmlDocument { InnerXml = capture }, "config");
            m_x = XmlHelpers.getMandatoryAttributeAsInt(configNode, "x");
            m_y = XmlHelpers.getMandatoryAttributeAsInt(configNode, "y");
            m_width = XmlHelpers.getMandatoryAttributeAsInt(configNode, "width");
            m_height = XmlHelpers.getMandatoryAttributeAsInt(configNode, "height");
            m_fps = XmlHelpers.getMandatoryAttributeAsInt(configNode, "fps");
            // This 1×1 bitmap must exist before restartCapture, because the new thread assigns its
            // capture bitmap into this object.
            m_bitmapData = new BitmapData(new Bitmap(1, 1));

            restartCapture();
        }

        private BitmapData m_bitmapData = null;
        private int m_x = 0;
        private int m_y = 0;
        private int m_width = 0;
        private int m_height = 0;
        private int m_fps = 0;

        Thread m_captureThread = null;
        BitmapTransformSource m_bitmapTransformSource = null;
        private Constants.WorkerSignal m_signal = new Constants.WorkerSignal();

        private void captureThread(Constants.WorkerSignal signal)
        {
            Bitmap bmp = null;
            Graphics g = null;
            // Errors count as recoverable only after this run of the thread has copied at least
            // one frame.
            m_isErrorRecoverable = false;
            try
            {
                bmp = new Bitmap(m_width, m_height, PixelFormat.Format24bppRgb);
                g = Graphics.FromImage(bmp);
                m_bitmapData.Bitmap = bmp;

                Stopwatch caputreTimer = new Stopwatch();
                while (signal.wait())
                {
                    caputreTimer.Restart();
                    int frameDurationMS = 100;
                    // The rate is the lower of the limiter's maximum (40 without a limiter) and
                    // the configured fps; a result of 0 makes the division below throw, and the
                    // catch records that as a capture error.
                    var maxFps = Math.Min(m_frameRateLimiter?.MaxFrameRate ?? 40, m_fps);

                    frameDurationMS = (1000 / maxFps);
                    g.CopyFromScreen(m_x, m_y, 0, 0, new Size(bmp.Width, bmp.Height));
                    m_isErrorRecoverable = true;

                    m_bitmapData.fireDataChange();

                    caputreTimer.Stop();
                    // The time spent capturing is taken from the frame budget: at 30 fps the
                    // budget is 1000/30 = 33 ms, and an 8 ms capture leaves a 25 ms sleep; a
                    // capture longer than the budget skips the sleep.
                    frameDurationMS -= (int)caputreTimer.ElapsedMilliseconds;
                    if (frameDurationMS > 0)
                    {
                        Thread.Sleep(frameDurationMS);
                    }
                }
                // The status is cleared when the loop ends normally; an error recorded below is kept.
                m_status.clear();
            }
            catch (Exception ex)
            {
                // Recording the error makes IsPlaying false, and IsErrorRecoverable shows whether
                // capture had worked before the failure.
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.mediaLoadError, "Failed to capture screen", ex);
            }
            finally
            {
                g?.Dispose();
                // Consumers get a placeholder before the capture bitmap is disposed.
                m_bitmapData.Bitmap = new Bitmap(1, 1);
                bmp?.Dispose();
            }
        }
    }
}
