/*
 * Renders built-in procedural animations as a media source. A path string made of ANIMATION_PREFIX
 * plus a small XML node names the animation type. Each output size requested through acquireOutput
 * gets its own Settings, which holds a 24-bit bitmap, a Graphics and a fresh Animation instance.
 * Each play call advances a shared normalized time from 0 to 1 over m_animationTimeMs, scaled by
 * the play rate and the frame limiter's rate, then has every output's animation redraw and
 * notifies its BitmapData. The output list is replaced as a whole and never edited in place, so
 * play can iterate a snapshot; setFrameRateLimiter must be called before play.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml;
using TalmeZa.View.Media;

namespace TalmeZa.Model.Media.Anim
{
    public sealed class AnimationMediaSource : MediaSource, IDisposable
    {
        /// <summary>
        /// Member names are written as text into path strings with ToString and read back with
        /// Enum.Parse, and they also form the Anim/&lt;name&gt;.png thumbnail resource name, so
        /// renaming a member breaks both.
        /// </summary>
        public enum EAnimation
        {
            plain, strobe, hline, vline, hvlines, circle, hollowCircle, rectangle, hollowRectangle, triangle, pie, pulse, flash2, flash4, rotatingLine
        }
        /// <summary>
        /// Per-output render state handed to Animation.render; width and height must be set before
        /// createBitmap, and data is the object consumers of the source receive.
        /// </summary>
        public sealed class Settings : IDisposable
        {
            public int width;
            public int height;
            /// <summary>
            /// Foreground color for the shapes; createSettings sets it to white, while backBrush
            /// defaults to black.
            /// </summary>
            public SolidBrush brush;
            public SolidBrush backBrush = new SolidBrush(Color.Black);
            /// <summary>
            /// Copied from the source's rate on every play frame, so tick-counting animations can
            /// scale their timing.
            /// </summary>
            public double playRate;

            public Bitmap bitmap;
            public Graphics graphics;
            public void createBitmap()
            {
                bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                graphics = Graphics.FromImage(bitmap);
                graphics.TextRenderingHint = TextRenderingHint.SingleBitPerPixel;
                graphics.CompositingQuality = CompositingQuality.HighSpeed;
                // SourceCopy makes fills replace pixels instead of blending, so each frame's
                // shapes fully overwrite what the previous frame drew.
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                graphics.PixelOffsetMode = PixelOffsetMode.Half;
            
                // A new wrapper is made here; callers that must keep an existing BitmapData
                // replace data afterwards and point it at this bitmap.
                data = new BitmapData(bitmap);
            }
            public Animation animation;
            public BitmapData data;

            public void Dispose()
            {
                // graphics doubles as the disposed flag: it is null after the first call, so a
                // second Dispose does nothing.
                if (graphics != null)
                {
                    graphics.Dispose();
                    bitmap.Dispose();
                    graphics = null;
                }
            }
        }
        /// <summary>
        /// Builds the string that configureFromString parses back: the prefix followed by the outer
        /// XML of a "node" element whose "animation" attribute holds the enum name. Only
        /// settings.animation is read, so a Settings without a bitmap is enough.
        /// </summary>
        public static string PathForSettings(Settings settings)
        {
            XmlDocument doc = new XmlDocument();
            var xml = XmlHelpers.createChild(doc, "node");
            XmlHelpers.setAttribute(xml, "animation", settings.animation.Type.ToString());

            return ANIMATION_PREFIX + xml.OuterXml;
        }
        public static string ANIMATION_PREFIX = "@animation";
        private bool m_isPlaying;
        private FrameRateLimiter m_frameLimiter;
        private SubsystemStatus m_status = new SubsystemStatus();
        private List<Settings> m_outputSettings = new List<Settings>();
        private object m_outputSettingsLock = new object();
        /// <summary>
        /// Stable BitmapData returned by Output; before any output is acquired it wraps a 10x10
        /// placeholder, and the first acquired size takes it over.
        /// </summary>
        private BitmapData m_firstData;
        private EAnimation m_animationType = EAnimation.circle;
        private string m_path;
        /// <summary>
        /// Normalized position in the loop, from 0 to 1, passed to render as pos.
        /// </summary>
        private double m_renderTime;
        private double m_playRate = 1d;
        private int m_animationTimeMs = 5000;
        /// <summary>
        /// Frame counter passed to render; it is zeroed only on a pending reset, not when the loop
        /// wraps.
        /// </summary>
        private int m_renderTick;
        private BitmapSource m_thumbnail;
        /// <summary>
        /// Set by stop, restart, reconfiguration and new outputs; the next play zeroes time and
        /// tick before it renders.
        /// </summary>
        private bool m_resetTimePending;

        public AnimationMediaSource(string path, string name)
        {
            m_firstData = new BitmapData(new Bitmap(10, 10, PixelFormat.Format24bppRgb));
            configureFromString(path);
        }
        /// <summary>
        /// The prefix is cut off by length without being checked. Any failure (a short string, bad
        /// XML, a missing attribute or an unknown name) lands in the catch and is reported through
        /// m_status, and the outputs stay as they were. m_path is stored before parsing, so
        /// FilePath returns the string even when it is rejected.
        /// </summary>
        private void configureFromString(string str)
        {
            m_path = str;
            try
            {
                str = str.Substring(ANIMATION_PREFIX.Length);
                XmlDocument doc = new XmlDocument();
                doc.InnerXml = str;
                var xml = XmlHelpers.getMandatoryChild(doc, "node");
                m_animationType = (EAnimation) Enum.Parse(typeof (EAnimation), XmlHelpers.getMandatoryAttributeAsString(xml, "animation"));
                m_thumbnail = animationImageFromType(m_animationType);
                if (ThumbnailChange != null)
                {
                    ThumbnailChange(this);
                }
               
                // Every open output is rebuilt at the same size with the new animation. Each keeps
                // its existing BitmapData object, which is re-pointed at the new bitmap, so
                // holders of acquireOutput or Output results keep receiving frames.
                List<Settings> outSettings = new List<Settings>();
                lock (m_outputSettingsLock)
                {
                    foreach (Settings o in m_outputSettings)
                    {//recreate open settings
                        Settings settings = createSettings(o.width, o.height);

                        settings.data = o.data;
                        settings.data.Bitmap = settings.bitmap;
                        outSettings.Add(settings);
                    }
                    // Swapped whole, so a play already iterating the old list finishes on it
                    // undisturbed.
                    m_outputSettings = outSettings;
                }
                m_resetTimePending = true;
                m_status.clear();
            }
            catch (Exception e)
            {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.ContentError, "Error configuring animation", e);
            }
        }

        /// <summary>
        /// Each output gets its own Animation instance, so per-instance state such as first-render
        /// or strobe flags is never shared between sizes.
        /// </summary>
        private Settings createSettings(int width, int height)
        {
            Settings settings = new Settings
            {
                width = width,
                height = height,
                animation = animationFromType(m_animationType),
                brush = new SolidBrush(System.Drawing.Color.White)};
            settings.createBitmap();
            return settings;
        }
        
        /// <summary>
        /// Maps each enum member to a new instance; the throw is reached only for values outside
        /// the enum, such as a cast integer with no name.
        /// </summary>
        public static Animation animationFromType(EAnimation type)
        {
            switch (type)
            {
                case EAnimation.plain:
                    return new PlainAnimation();
                case EAnimation.strobe:
                    return new StrobeAnimation();
                case EAnimation.hline:
                    return new HorizontalLineAnimation();
                case EAnimation.vline:
                    return new VerticalLineAnimation();
                case EAnimation.hvlines:
                    return new HVLinesAnimation();
                case EAnimation.circle:
                    return new CircleAnimation();
                case EAnimation.rectangle:
                    return new RectangleAnimation();
                case EAnimation.pie:
                    return new PieAnimation();
                case EAnimation.pulse:
                    return new PulseAnimation();
                case EAnimation.flash2:
                    return new Flash2Animation();
                case EAnimation.flash4:
                    return new Flash4Animation();
                case EAnimation.rotatingLine:
                    return new RotatingLineAnimation();
                case EAnimation.triangle:
                    return new TriangleAnimation();
                case EAnimation.hollowCircle:
                    return new HollowCircleAnimation();
                case EAnimation.hollowRectangle:
                    return new HollowRectangleAnimation();
            }
            throw new Exception("Unknown animation type " + type.ToString());
        }
        /// <summary>
        /// For example, circle loads the resource "Anim/circle.png".
        /// </summary>
        public static BitmapSource animationImageFromType(EAnimation type)
        {
            return Constants.loadFromResource("Anim/" + type.ToString() + ".png");
        }

        public string Name
        {
            // A throwaway instance is created on each call just to read its display name.
            get { return animationFromType(m_animationType).PrettyName; }
        }

        public string FilePath
        {
            get { return m_path; }
        }

        public MediaSourceType Type
        {
            get { return MediaSourceType.animation; }
        }

        public MediaSourceSubType SubType
        {
            get { return MediaSourceSubType.file; }
        }

        public SubsystemStatus Status
        {
            get { return m_status; }
        }

        public bool IsErrorRecoverable
        {
            get { return false; }
        }

        public BitmapSource Thumbnail
        {
            get { return m_thumbnail; }
        }

        public System.Drawing.Size Dimensions
        {
            // Reports no native size; outputs take whatever size acquireOutput is asked for.
            get { return new System.Drawing.Size(0, 0); }
        }

        public int DurationMs
        {
            get { return m_animationTimeMs; }
        }

        public bool CanConfigue
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Opens the dialog preselected on the current type; a cancelled dialog yields null and
        /// leaves the source unchanged.
        /// </summary>
        public void configure()
        {
            string path = configure(m_animationType);
            if (path != null)
            {
                configureFromString(path);
            }
        }
        public static string create(EAnimation animation)
        {
            // The Settings here carries only an animation, which is all PathForSettings reads.
            return PathForSettings(new Settings { animation = animationFromType(animation) });
        }
        public static string configure(EAnimation animation)
        {
            AnimationMediaSourceConfigWindow window = new AnimationMediaSourceConfigWindow();
            window.Result.select(animation);
            if (!window.ShowDialog().Value)
            {
                return null;
            }
            return create(window.Result.Animation.Model.Type);
        }
        public double PlayActivation { get; set; }

        public bool HasAudio
        {
            get { return false; }
        }

        public bool AudioMuted { get; set; }

        public double PlayRate
        {
            get
            {
                return m_playRate;
            }
            set
            {
                m_playRate = value;
            }
        }

        public int PositionMs
        {
            get
            {
                // With the default 5000 ms, a render time of 0.5 gives 2500. While a reset is
                // pending, 0 is reported even though m_renderTime still holds the old value.
                return m_resetTimePending ? 0 : (int)(m_renderTime * m_animationTimeMs);
            }
        }

        public void play()
        {
            m_isPlaying = true;
            // The reference is read once; acquireOutput and configureFromString replace the list
            // rather than modify it, so this snapshot stays valid for the loop.
            List<Settings> outputSettings = m_outputSettings;
            if (m_resetTimePending)
            {
                m_renderTime = 0;
                m_renderTick = 0;
                m_resetTimePending = false;
            }
            // The clamp below makes time sit at exactly 1 for one frame. The following call then
            // renders pos 0 and raises Restarted instead of advancing.
            if (m_renderTime == 1)
            {
                m_renderTime = 0;
                if (Restarted != null)
                {
                    Restarted.Invoke(this);
                }
            }
            else
            {
                // Step = frame period × play rate ÷ loop length in seconds. Example: MaxFrameRate
                // 50, rate 1 and 5000 ms give 0.02 × 1 / 5000 × 1000 = 0.004 per call, which is
                // 250 calls per loop; rate 2 makes it 125. After a reset, the first frame
                // therefore renders at one step, not at 0.
                m_renderTime += ((1.0 / m_frameLimiter.MaxFrameRate) * m_playRate / (double) m_animationTimeMs) * (double)1000;
                if (m_renderTime > 1)
                {
                    m_renderTime = 1;
                }
            }
            foreach (Settings s in outputSettings)
            {
                s.playRate = m_playRate;
                s.animation.render(m_renderTime, m_renderTick, s);
                // Raised only after this output is drawn, so listeners see the finished frame.
                s.data.fireDataChange();
            }
            m_renderTick++;
        }

        public void restart()
        {
            // Both restart and stop only set flags; the time is zeroed on the next play.
            m_isPlaying = false;
            m_resetTimePending = true;
        }

        public void stop()
        {
            m_isPlaying = false;
            m_resetTimePending = true;
        }

        public bool IsPlaying
        {
            get { return m_isPlaying; }
        }

        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
            m_frameLimiter = limiter;
        }

        public BitmapData Output
        {
            get { return m_firstData; }
        }

        /// <summary>
        /// The size is first limited through Constants.restrainSize with 1280, and lookup uses the
        /// limited size, so requests that limit to the same size share one Settings. The first
        /// output ever created adopts m_firstData, which ties Output to that size. Adding an output
        /// resets the time so all outputs stay in phase.
        /// </summary>
        public BitmapData acquireOutput(int width, int height)
        {
            Constants.restrainSize(ref width, ref height, 1280);
            Settings settings =  m_outputSettings.FirstOrDefault(s => s.width == width && s.height == height);
            if(settings == null)
            {
                settings = createSettings(width, height);

                if (m_outputSettings.Count == 0)
                {
                    settings.data = m_firstData;
                    m_firstData.Bitmap = settings.bitmap;
                }
                // Copy-on-write: a new list is built and swapped in, so a concurrent play keeps
                // its old snapshot.
                List<Settings> list = new List<Settings>(m_outputSettings);
                list.Add(settings);
                lock (m_outputSettingsLock)
                {
                    m_outputSettings = list;
                }
                m_resetTimePending = true;
            }
            return settings.data;
        }

        public void releaseOutput(int width, int height)
        {

        }
        public event MediaSourceThumbnailChangeHandler ThumbnailChange;
        public event MediaSourceDimensionsChangeHandler DimensionsChange;
        public event MediaSourceRestartedHandler Restarted;

        /// <summary>
        /// Disposes each output's bitmap and graphics, including the bitmap that m_firstData was
        /// pointed at by the first acquire.
        /// </summary>
        public void Dispose()
        {
            List<Settings> outputSettings = new List<Settings>(m_outputSettings);
            foreach (Settings settings in outputSettings)
            {
                settings.Dispose();
            }

            m_status.clear();
        }
    }
}
