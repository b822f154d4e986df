/*
 * Captures a screen rectangle on a background thread at a capped frame rate, shrinks each frame to
 * a 60×60 bitmap and turns the analyser's nine region colors into a 3×3 output bitmap of smoothed,
 * adjusted colors. A settings string (PREFIX plus an XML element holding position, size and fps)
 * is parsed by configureFromString, which allocates the result bitmap and starts the thread
 * through restartCapture. play, stop and restart toggle the worker signal's CanWork, which the
 * capture loop waits on. Each analyze pass writes the nine pixels and then fires m_data's change,
 * so readers of Output see a complete frame. Per-region crossfaders keep their values across
 * frames, which gives the smoothing.
 */
using ELM.Model.Media.Anim;
using ELM.Model.Output;
using ELM.View;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Xml;


namespace ELM.Model.Media
{
    public sealed class ColorAnalyzerMediaSource : MediaSource, IDisposable
    {
        /// <summary>
        /// Side length of the square bitmap every frame is downscaled to before analysis;
        /// analyseMainColor uses the same size.
        /// </summary>
        private const int ANALYZER_SOURCE_SIZE = 60;

        /// <summary>
        /// One fader per region, indexed like curIdx in analyze (0 to 8, with 4 as the centre);
        /// they keep their current value between frames, so each new target fades in from the
        /// previous output.
        /// </summary>
        private ColorCrossfader[] m_colorFaders;
        private NumericCrossfader[] m_intensityFaders;
        /// <summary>
        /// As used in analyze: Size2 scales saturation, Size3 shifts luminance, Size4 and Size5 are
        /// the color and intensity crossfade times in seconds, and Toggle1 fills the centre pixel
        /// with the overall color.
        /// </summary>
        private Anim.Configuration m_configuration; // Applies to all regions, for simplicity

        private SubsystemStatus m_status;
        private bool m_isPlaying;

        private FrameRateLimiter m_frameRateLimiter;
        private string m_name;
        private string m_originalPath; // Only for FilePath getter
        /// <summary>
        /// Holds one pixel per region; m_data wraps it and is what Output and acquireOutput return.
        /// </summary>
        private Bitmap m_resultBitmap;
        private BitmapData m_data;
        /// <summary>
        /// Each capture thread loops on the signal instance it was started with; restartCapture
        /// ends that one and creates a fresh one for the next thread.
        /// </summary>
        private Constants.WorkerSignal m_signal;
        private Thread m_captureThread;
        private bool m_isErrorRecoverable;
        /// <summary>
        /// configureFromString removes exactly PREFIX.Length characters from the front of the path
        /// before parsing the XML.
        /// </summary>
        public static string PREFIX = Program.T(50246);

        /// <summary>
        /// Capture rectangle in screen coordinates plus the requested frame rate; the loop reads
        /// position and fps again on every frame, but the size only when a thread starts.
        /// </summary>
        private int m_x, m_y, m_width, m_height, m_fps;

        /// <summary>
        /// The faders are created before configureFromString because that call starts the capture
        /// thread, and every frame it captures goes through analyze and the fader arrays.
        /// </summary>
        public ColorAnalyzerMediaSource(string path, System.Xml.XmlNode config)
        {
            m_status = new SubsystemStatus();
            m_name = Program.T(47167);
            m_signal = new Constants.WorkerSignal();
            m_originalPath = path;

            // Configuration

            m_configuration = new Anim.Configuration();
            m_configuration.Size2 = new Anim.Configuration.DoubleProperty() { DisplayName = new LocalizedString(Program.T(42476), Program.T(42927)), Min = -10, Max = 10, DefaultValue = 0 };
            m_configuration.Size3 = new Anim.Configuration.DoubleProperty() { DisplayName = new LocalizedString(Program.T(37416), Program.T(37374)), Min = -10, Max = 10, DefaultValue = 0 };
            m_configuration.Size4 = new Anim.Configuration.DoubleProperty() { DisplayName = new LocalizedString(Program.T(37824), Program.T(37286)), Min = 0, Max = 5, DefaultValue = 0.2 };
            m_configuration.Size5 = new Anim.Configuration.DoubleProperty() { DisplayName = new LocalizedString(Program.T(49560), Program.T(36388)), Min = 0, Max = 5, DefaultValue = 0.5 };
            m_configuration.Toggle1 = new Anim.Configuration.BoolProperty() { DisplayName = new LocalizedString(Program.T(50562), Program.T(36346)), Value = true };

            // Recording defaults before load keeps the hard-coded values as defaults rather than
            // the loaded ones.
            m_configuration.saveAsDefault();

            if (config != null)
                m_configuration.load(config);

            // Built from the configuration after it was loaded, so remote control acts on the
            // loaded values.
            RemotelyControllable = new RemotelyControllable(m_configuration);
            if (config != null)
            {
                XmlNode remotelyControllable = config.getOptionalChild(Program.T(36373));
                if (remotelyControllable != null)
                    RemotelyControllable.load(remotelyControllable);
            }

            // Crossfaders

            m_colorFaders = new ColorCrossfader[9];
            m_intensityFaders = new NumericCrossfader[9];
            for (int i = 0; i < m_colorFaders.Length; i++)
            {
                m_colorFaders[i] = new ColorCrossfader();
                m_intensityFaders[i] = new NumericCrossfader();
            }

            // Configuration

            configureFromString(path);
        }

        /// <summary>
        /// Dispose does not release the result bitmap; the finalizer is the only place it is freed.
        /// </summary>
        ~ColorAnalyzerMediaSource()
        {
            if (m_resultBitmap != null)
                m_resultBitmap.Dispose();
        }

        /// <summary>
        /// Writes position, size and fps as attributes of a single XML element and puts PREFIX in
        /// front; FilePath uses it to persist the current settings.
        /// </summary>
        public static string PathForSettings(Rectangle position, int fps)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode data = doc.createChild(Program.T(47902));
            data.setAttribute(Program.T(50134), position.X);
            data.setAttribute(Program.T(44595), position.Y);
            data.setAttribute(Program.T(41205), position.Width);
            data.setAttribute(Program.T(39392), position.Height);
            data.setAttribute(Program.T(45974), fps);

            return PREFIX + data.OuterXml;
        }

        // MediaSource

        public string Name { get { return m_name; } }
        /// <summary>
        /// Once configureFromString has run, the path is rebuilt from the current fields, so
        /// changes made in configure() are saved; otherwise the path the source was created with is
        /// returned.
        /// </summary>
        public string FilePath
        {
            // Persistence/save
            get
            {
                if (m_resultBitmap != null)
                    return PathForSettings(new Rectangle(m_x, m_y, m_width, m_height), m_fps);
                else
                    return m_originalPath;
            }
        }
        /// <summary>
        /// Builds a new document on each call: configuration attributes on the root plus a child
        /// element for the remote-control settings, matching what the constructor loads.
        /// </summary>
        public XmlNode ConfigurationData
        {
            // Persistence/save
            get
            {
                XmlDocument doc = new XmlDocument();
                XmlNode thiz = doc.createChild(Program.T(47672));

                m_configuration.save(thiz);

                XmlNode remotelyControllable = thiz.createChild(Program.T(49383));
                RemotelyControllable.save(remotelyControllable);

                return thiz;
            }
        }
        public BitmapTransform Transform { get { return null; } }
        public RemotelyControllable RemotelyControllable { get; private set; }

        /// <summary>
        /// Malformed XML or a missing attribute throws out of the constructor before the result
        /// bitmap is created or any thread starts.
        /// </summary>
        private void configureFromString(string a)
        {
            a = a.Substring(PREFIX.Length);

            XmlDocument doc = new XmlDocument();
            doc.InnerXml = a;

            XmlNode data = doc.getMandatoryChild(Program.T(47635));
            m_x = data.getMandatoryAttributeAsInt(Program.T(39489));
            m_y = data.getMandatoryAttributeAsInt(Program.T(36474));
            m_width = data.getMandatoryAttributeAsInt(Program.T(38613));
            m_height = data.getMandatoryAttributeAsInt(Program.T(40200));
            m_fps = data.getMandatoryAttributeAsInt(Program.T(40886));

            // Three by three, one pixel per analysed region; analyze fills it bottom row first.
            m_resultBitmap = new Bitmap(3, 3, PixelFormat.Format24bppRgb);
            m_data = new BitmapData(m_resultBitmap);

            restartCapture();
        }
        public MediaSourceType Type { get { return MediaSourceType.live; } }
        public MediaSourceSubType SubType { get { return MediaSourceSubType.colorAnalyser; } }
        public SubsystemStatus Status { get { return m_status; } }
        public bool IsErrorRecoverable { get { return m_isErrorRecoverable; } }
        public BitmapSource Thumbnail { get { return null; } }
        public Size Dimensions { get { return new Size(m_width, m_height); } }
        public int DurationMs { get { return 0; } }
        public bool CanConfigure { get { return true; } }
        /// <summary>
        /// A position or fps change takes effect on the next frame without a restart. A size change
        /// restarts capture, because the capture bitmap is allocated once at thread start. Example:
        /// moving from (100,100) to (200,100) keeps the thread; widening from 320 to 640 restarts
        /// it.
        /// </summary>
        public void configure()
        {
            Rectangle r = new Rectangle(m_x, m_y, m_width, m_height);
            View.Media.ScreenCaptureConfigWindow dlg = new View.Media.ScreenCaptureConfigWindow(r);
            dlg.FPS = m_fps;

            if (dlg.ShowDialog().Value == true)
            {
                m_fps = dlg.FPS;

                r = dlg.DPIIndependentPos;
                m_x = r.X; m_y = r.Y;
                if (m_width != r.Width || m_height != r.Height)
                {
                    m_width = r.Width; m_height = r.Height;
                    restartCapture(true);
                }
            }
        }
        /// <summary>
        /// Join gives up after 5 seconds whether or not the old loop has exited. DimensionsChange
        /// is raised before the new thread starts.
        /// </summary>
        private void restartCapture(bool notifyDimensionsChanged = false)
        {
            if (m_captureThread != null)
            {
                m_signal.end();
                m_captureThread.Join(5000);
                m_signal = new Constants.WorkerSignal();
            }

            if (notifyDimensionsChanged)
                DimensionsChange?.Invoke(this);

            // Background, so the thread does not keep the process alive on exit.
            m_captureThread = new Thread(() => { captureThread(m_signal); }) { IsBackground = true, Name = Program.T(52035) };
            m_captureThread.Start();
        }

        /// <summary>
        /// A one-shot version of the capture pipeline for any BitmapSource: downscale to 60×60,
        /// convert, evaluate, and return only the overall color.
        /// </summary>
        public static Constants.HSL analyseMainColor(BitmapSource source)
        {
            using (Bitmap bitmap = BitmapHelpers.convertToBitmap(source))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            // Scale for correct average color.
            using (Bitmap resized = new Bitmap(ANALYZER_SOURCE_SIZE, ANALYZER_SOURCE_SIZE, PixelFormat.Format24bppRgb))
            {
                BitmapData resizedData = new BitmapData(resized);
                using (Graphics resizedGraphics = Graphics.FromImage(resized))
                {
                    // Nearest neighbour with a half-pixel offset takes one source pixel per target
                    // pixel; a 600×600 source is sampled at every tenth pixel in each direction.
                    resizedGraphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                    resizedGraphics.PixelOffsetMode = PixelOffsetMode.Half;

                    resizedGraphics.DrawImage(bitmap, 
                        new Rectangle(0, 0, resized.Width, resized.Height), 
                        new Rectangle(0, 0, bitmap.Width, bitmap.Height), 
                        GraphicsUnit.Pixel);
                }

                using (BitmapHSIConverter resizedHSI = new BitmapHSIConverter(
                    resizedData, false, ANALYZER_SOURCE_SIZE, ANALYZER_SOURCE_SIZE))
                using (BitmapColorAnalyser analyser = new BitmapColorAnalyser(resizedHSI))
                {
                    // The analyser reads the converter's data, so convert has to run before
                    // evaluate.
                    resizedHSI.convert();
                    analyser.evaluate();

                    return analyser.OverallColor;
                }
            }
        }

        /// <summary>
        /// The buffers are sized from m_width and m_height once, at thread start. Each iteration
        /// captures the screen, downscales the frame, signals the new data, analyses it and sleeps
        /// for whatever is left of the frame budget. Any exception ends the thread with an error
        /// status. m_isErrorRecoverable becomes true only after a first frame completes.
        /// </summary>
        private void captureThread(Constants.WorkerSignal signal)
        {
            Bitmap screenCapture = null;
            Bitmap sourceBitmap = null;
            Graphics graphics = null, graphics2 = null;

            BitmapHSIConverter sourceHSI = null;
            BitmapColorAnalyser sourceAnalyser = null;

            m_isErrorRecoverable = false;
            bool failed = false;
            try
            {
                // Matches the configured capture size, which is why configure restarts the thread
                // when the size changes.
                screenCapture = new Bitmap(m_width, m_height, PixelFormat.Format32bppPArgb);
                graphics = Graphics.FromImage(screenCapture);

                sourceBitmap = new Bitmap(ANALYZER_SOURCE_SIZE, ANALYZER_SOURCE_SIZE, PixelFormat.Format24bppRgb);
                BitmapData sourceData = new BitmapData(sourceBitmap);
                graphics2 = Graphics.FromImage(sourceBitmap);
                graphics2.InterpolationMode = InterpolationMode.NearestNeighbor;
                graphics2.PixelOffsetMode = PixelOffsetMode.Half;

                sourceHSI = new BitmapHSIConverter(sourceData, false /* doesn't need original */, ANALYZER_SOURCE_SIZE, ANALYZER_SOURCE_SIZE);
                sourceAnalyser = new BitmapColorAnalyser(sourceHSI);

                Stopwatch stopwatch = new Stopwatch();
                while (signal.wait())
                {
                    // Given framerate
                    stopwatch.Restart();
                    // This initial value is always replaced on the next line; the loop targets
                    // the configured frame rate, capped by the limiter's rate or by 40 fps without one.
                    int sleepTime = 100;

                    // Example: with a limiter at 30 and fps 60 the cap is 30, giving 33 ms; with
                    // no limiter and fps 60 it is 40, giving 25 ms.
                    int maxFps = Math.Min(m_frameRateLimiter?.MaxFrameRate ?? 40, m_fps);
                    // A MaxFrameRate or fps of 0 would throw here, which ends the thread through the
                    // catch below.
                    sleepTime = 1000 / maxFps;

                    // Capture & store

                    graphics.CopyFromScreen(m_x, m_y, 0, 0, new Size(screenCapture.Width, screenCapture.Height));

                    // Resize first before applying color effects - since it's only
                    // for caluclating the average colors, the final quality doesn't
                    // really matter as much as for other source types (like the desktop)

                    graphics2.DrawImage(screenCapture, 
                        new Rectangle(0, 0, sourceBitmap.Width, sourceBitmap.Height),
                        new Rectangle(0, 0, screenCapture.Width, screenCapture.Height),
                        GraphicsUnit.Pixel);

                    // The bitmap is reassigned and the change fired before analyze, so the region
                    // colors come from this frame's pixels.
                    sourceData.Bitmap = sourceBitmap;
                    sourceData.fireDataChange();

                    // Analyze

                    analyze(sourceAnalyser);
                    // Set only after a full frame succeeds, so a failure on the very first frame
                    // stays marked as not recoverable.
                    m_isErrorRecoverable = true;

                    stopwatch.Stop();
                    // Example: a 25 ms budget with 8 ms of work sleeps 17 ms; if the work took
                    // longer than the budget, the next frame starts at once.
                    sleepTime -= (int)stopwatch.ElapsedMilliseconds;
                    if (sleepTime > 0)
                        Thread.Sleep(sleepTime);
                }
            }
            catch (Exception ex)
            {
                failed = true;
                // Leaving the loop through this path stops capture until restartCapture runs
                // again.
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.CaptureDeviceFailed, Program.T(38987), ex);
            }
            finally
            {
                // The analyser is released before the converter it was built on, and both go
                // before the bitmaps they read.
                if (sourceAnalyser != null) sourceAnalyser.Dispose();
                if (sourceHSI != null) sourceHSI.Dispose();
                if (graphics != null) graphics.Dispose();
                if (graphics2 != null) graphics2.Dispose();
                if (sourceBitmap != null) sourceBitmap.Dispose();
                if (screenCapture != null) screenCapture.Dispose();

                // Status is cleared when the loop ends normally; an error that the catch block
                // just set is kept.
                if (!failed)
                    m_status.clear();
            }
        }

        /// <summary>
        /// Example: Size4 0.2 gives a 200 ms color fade, and Size3 in -10..10 divided by 20 gives a
        /// luminance shift of -0.5..0.5. The loop runs y from 2 down to 0 and x from 0 to 2, so
        /// region 0 lands at (0,2), region 2 at (2,2), region 4 at (1,1) and region 8 at (2,0).
        /// </summary>
        private void analyze(BitmapColorAnalyser analyser)
        {
            int crossfadeMs = (int)(m_configuration.Size4.Value * 1000);
            int crossfadeMsI = (int)(m_configuration.Size5.Value * 1000);

            float intensityShift = (float)(m_configuration.Size3.Value / 20);

            float saturate = (float)(1 / Constants.zoomToScale(m_configuration.Size2.Value));

            bool centralRegion = m_configuration.Toggle1.Value;

            int curIdx = 0;
            for (int y = 2; y >= 0; y--)
                for (int x = 0; x < 3; x++)
                {
                    // With Toggle1 on, region 4's own color is skipped and the centre pixel is
                    // filled from OverallColor after the loop.
                    if (centralRegion && curIdx == 4)
                    {
                        // Leave out the center region but don't shift other
                        // regions from their position.
                        curIdx++;
                    }
                    else
                    {
                        m_colorFaders[curIdx].CrossfadeMs = crossfadeMs;
                        m_intensityFaders[curIdx].CrossfadeMs = crossfadeMsI;
                        m_resultBitmap.SetPixel(x, y, computeColor(analyser.getRegionColor(curIdx), intensityShift, saturate, m_colorFaders[curIdx], m_intensityFaders[curIdx]));
                        curIdx++;
                    }
                }

            if (centralRegion)
            {
                m_colorFaders[4].CrossfadeMs = crossfadeMs;
                m_intensityFaders[4].CrossfadeMs = crossfadeMsI;
                m_resultBitmap.SetPixel(1, 1, computeColor(analyser.OverallColor, intensityShift, saturate, m_colorFaders[4], m_intensityFaders[4]));
            }

            // Fired once, after all nine pixels are written, so listeners never see a half-updated
            // frame.
            m_data.fireDataChange();
        }

        /// <summary>
        /// Luminance and RGB color are faded separately, with their own durations. The faded color
        /// then goes back to HSL so the shift and scale apply after smoothing. Example: faded
        /// luminance 0.6 with Size3 5 (shift 0.25) gives 0.85, and saturation 0.8 times a scale of
        /// 1.5 clamps to 1.
        /// </summary>
        private Color computeColor(Constants.HSL color, float intensityShift, float saturate, ColorCrossfader colorFader, NumericCrossfader intensityFader)
        {
            // Smooth the intensity separately from the color.

            intensityFader.crossfade(intensityFader.CurValue, color.Luminance, false);
            // Each call restarts the fade from the fader's present value toward this frame's
            // luminance, so the output approaches the target over successive frames.
            color.Luminance = (float)intensityFader.evaluate();

            Constants.RGB result = default(Constants.RGB);
            ColorHelpers.HSL2RGB(color, ref result);

            // The color fade likewise restarts each frame from the color shown last.
            colorFader.crossfade(colorFader.CurColor, System.Windows.Media.Color.FromRgb(result.R, result.G, result.B));
            System.Windows.Media.Color faded = colorFader.evaluate();

            float hue, saturation, luminance;
            ColorHelpers.RGB2HSL(faded.R, faded.G, faded.B, out hue, out saturation, out luminance);
            color.Hue = hue;
            color.Saturation = saturation;
            color.Luminance = luminance;

            // Apply intensity/saturation adjustments after cross-fading and clamp them.

            color.Luminance = (float)Constants.restrainValue(color.Luminance + intensityShift, 0, 1);
            color.Saturation = (float)Constants.restrainValue(color.Saturation * saturate, 0, 1);

            ColorHelpers.HSL2RGB(color, ref result);
            return Color.FromArgb(result.R, result.G, result.B);
        }

        public double PlayActivation { get; set; }
        public bool HasAudio { get { return false; } }
        public bool AudioMuted { get; set; }
        /// <summary>
        /// The play rate is fixed at 1, and the setter ignores any value.
        /// </summary>
        public double RequestedPlayRate { get { return 1; } set { } }
        public double EffectivePlayRate { get { return RequestedPlayRate; } }
        public int PositionMs { get { return 0; } }

        public void syncTimeWith(MediaSource other)
        {
            // Nothing
        }

        /// <summary>
        /// CanWork lets signal.wait return so the capture loop proceeds; the thread itself keeps
        /// running across play and stop.
        /// </summary>
        public void play()
        {
            m_isPlaying = true;
            m_signal.CanWork = true;

            RemotelyControllable.evaluate();
        }
        /// <summary>
        /// Pauses like stop but also re-evaluates remote control; the capture thread is not
        /// restarted.
        /// </summary>
        public void restart()
        {
            m_isPlaying = false;
            m_signal.CanWork = false;

            RemotelyControllable.evaluate();
        }
        public void stop()
        {
            m_isPlaying = false;
            m_signal.CanWork = false;
        }

        public bool IsPlaying { get { return m_isPlaying; } }

        /// <summary>
        /// The loop reads the limiter on every frame; with null, the cap falls back to 40 fps.
        /// </summary>
        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
            m_frameRateLimiter = limiter;
        }
        public BitmapData Output { get { return m_data; } }
        /// <summary>
        /// Ignores the requested size and always returns the single 3×3 output.
        /// </summary>
        public BitmapData acquireOutput(int width, int height) { return m_data; }
        public void releaseNotNeededOutputs(List<Size> remainingOutputSizes) { /* Nothing */ }
        public event MediaSourceThumbnailChangeHandler ThumbnailChange;
        public event MediaSourceDimensionsChangeHandler DimensionsChange;
        public event MediaSourceRestartedHandler Restarted;
        public event EventHandler ConfigurationChanged;

        /// <summary>
        /// Ending the signal makes the capture loop exit on its next wait; Dispose does not wait
        /// for the thread.
        /// </summary>
        public void Dispose()
        {
            if (m_configuration != null) m_configuration.Dispose();
            if (RemotelyControllable != null) RemotelyControllable.Dispose();
            if (m_signal != null) m_signal.end();

            m_status.clear();
        }
    }
}
