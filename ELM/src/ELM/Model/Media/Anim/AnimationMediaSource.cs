namespace ELM.Model.Media.Anim;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Xml;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

public sealed class AnimationMediaSource : MediaSource, IDisposable
    {
    /// <summary>
    /// Per-output render state: target size, brushes, bitmap, graphics and animation instance, plus
    /// timing values that play copies in before each render call.
    /// </summary>
    public class Settings : IDisposable
        {
        /// <summary>
        /// For live outputs this is the source's own configuration object; thumbnails get a copy
        /// made in createSettings.
        /// </summary>
        public Configuration configuration;
        public int width;
        public int height;
        public SolidBrush brush;
        public SolidBrush backBrush = new SolidBrush(Color.Black);
        public double playRate;
        public int fps;
        public bool hasResetted;
        public double deltaSeconds;
        public double totalSeconds;
        public Bitmap bitmap;
        public Graphics graphics;
        public Animation animation;
        public BitmapData data;

        /// <summary>
        /// width and height must be set before this call. SourceCopy makes drawing replace pixels,
        /// alpha included, instead of blending them. The bitmap is also wrapped in a BitmapData
        /// that subscribers observe.
        /// </summary>
        public void createBitmap()
            {
            bitmap = new Bitmap(width, height, PixelFormat.Format32bppPArgb);

            graphics = Graphics.FromImage(bitmap);
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            graphics.CompositingQuality = CompositingQuality.HighSpeed;
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;

            data = new BitmapData(bitmap);
            }

        /// <summary>
        /// Disposes the referenced configuration first, so configuration must be set. The graphics
        /// null check covers Settings that never called createBitmap, such as the one built in
        /// create.
        /// </summary>
        public void Dispose()
            {
            configuration.Dispose();
            if (graphics != null)
                {
                graphics.Dispose();
                bitmap.Dispose();
                graphics = null;
                }
            }
        }



    /// <summary>
    /// Built by configureFromString, shared with every live output and with RemotelyControllable,
    /// and watched for thumbnail-relevant changes.
    /// </summary>
    Configuration m_configuration;

    /// <summary>
    /// Member names are written to the XML type attribute and used as thumbnail resource file
    /// names, so renaming one changes stored paths and image lookup. invalid is the fallback value
    /// when the attribute does not parse.
    /// </summary>
    public enum EAnimation
        {
        plain, colorChange, colorScroll, strobe, hline, vline, hvlines, circle, hollowCircle, rectangle, hollowRectangle, triangle, pie, pulse,
        flash2, flash4,  rotatingLine, movingRainbow, bouncingSquares, raindrops, snake, fireworks, noise, invalid
        }
    EAnimation m_animationType = EAnimation.circle;

    // For when media type was changed but configuration still valid
    string m_originalPath;

    public event MediaSourceThumbnailChangeHandler ThumbnailChange;
    public event MediaSourceDimensionsChangeHandler DimensionsChange;
    public event MediaSourceRestartedHandler Restarted;
    public event EventHandler ConfigurationChanged;

    /// <summary>
    /// configureFromString strips this prefix by length before parsing the remainder as XML.
    /// </summary>
    public static string ANIMATION_PREFIX = "animation://";

    SubsystemStatus m_status = new SubsystemStatus();
    /// <summary>
    /// The list is copy-on-write: writers build a new list and swap the reference under the lock,
    /// while play reads the current reference without locking.
    /// </summary>
    List<Settings> m_outputSettings = new List<Settings>();
    object m_outputSettingsLock = new object();

    bool m_isPlaying;
    FrameRateLimiter m_frameLimiter;

    public AnimationMediaSource(string path, string name)
        {
        m_originalPath = path;
        configureFromString(path, name);
        }

    /// <summary>
    /// Starts wrapping the shared 1x1 placeholder and is later pointed at the first real output's
    /// bitmap; null means loading failed.
    /// </summary>
    BitmapData m_firstData;
    /// <summary>
    /// Normalized position within one animation period, from 0 to 1.
    /// </summary>
    double m_renderTime;
    int m_renderTick;
    double m_totalSeconds;
    /// <summary>
    /// Set on load, on a new output, on restart and on stop; play consumes it by zeroing the
    /// clocks, and syncTimeWith clears it after copying another clock.
    /// </summary>
    bool m_resetTimePending;

    public BitmapTransform Transform => null;
    public RemotelyControllable RemotelyControllable { get; private set; }

    /// <summary>
    /// Builds an XML node with the type attribute, the saved configuration and an optional remote
    /// child, then prefixes its OuterXml. A null configuration is saved as a plain new
    /// Configuration, without animation-specific initialization.
    /// </summary>
    public static string pathForSettings(EAnimation animation, Configuration configuration, RemotelyControllable remote)
        {
        configuration ??= new Configuration();

        var node = new XmlDocument().createChild(Constants.ANIMATION_NODE_NAME);
        node.setAttribute(Constants.ANIMATION_TYPE_ATTR_NAME, animation.ToString());

        // Save in it
        configuration.save(node);
        remote?.save(node.createChild(Constants.REMOTE_NODE_NAME));

        string path = ANIMATION_PREFIX + node.OuterXml;
        return path;
        }

    public XmlNode ConfigurationData => null;
    BitmapSource m_thumbnail;

    static readonly Bitmap m_defaultBitmap = new Bitmap(1, 1, PixelFormat.Format32bppPArgb);

    /// <summary>
    /// Order matters here. Speed and time offset are enabled before initConfiguration so the
    /// animation can switch them off. saveAsDefault runs before load, so the defaults are the
    /// animation's initial values and the XML overrides them. Any exception, such as a missing node
    /// or attribute, ends in the catch block.
    /// </summary>
    void configureFromString(string path, string name)
        {
        try
            {
            m_firstData = new BitmapData(m_defaultBitmap);

            // A path shorter than the prefix makes Substring throw, which the catch below turns
            // into an error status.
            path = path.Substring(ANIMATION_PREFIX.Length);
            XmlDocument document = new();
            document.InnerXml = path;

            var node = document.getMandatoryChild(Constants.ANIMATION_NODE_NAME);
            m_animationType = node.getMandatoryAttributeAsEnum(Constants.ANIMATION_TYPE_ATTR_NAME, EAnimation.invalid);
            if (m_animationType == EAnimation.invalid)
                {
                throw new Exception("Unknown animation type '" + name + "' for configuration file '" + node.OuterXml);
                }

            Animation animation = animationFromType(m_animationType);
            m_configuration = new Configuration();
            m_configuration.Speed.IsEnabled = true;
            m_configuration.TimeOffset.IsEnabled = true;
            // The offset range is the period in seconds, e.g. 5000 ms gives a maximum of 5.0.
            m_configuration.TimeOffset.Max = (double)m_animationTimeMs / 1000.0;
            animation.initConfiguration(m_configuration);
            // A time offset only applies while speed is available, so it is disabled together with
            // speed.
            if (!m_configuration.Speed.IsEnabled)
                {
                m_configuration.TimeOffset.IsEnabled = false;
                }
            m_configuration.saveAsDefault();
            m_configuration.load(node);

            // Only the option groups marked as affecting the thumbnail get a listener, so changing
            // them redraws the thumbnail.
            updateThumbnail();
            if (m_configuration.NbItems.IsEnabled && m_configuration.NbItems.NeedToUpdateThumbnail)
                {
                m_configuration.NbItems.PropertyChanged += ConfigThumbnail_PropertyChanged;
                }
            if (m_configuration.Shape.IsEnabled && m_configuration.Shape.NeedToUpdateThumbnail)
                {
                m_configuration.Shape.PropertyChanged += ConfigThumbnail_PropertyChanged;
                }
            if (m_configuration.Colors.IsEnabled && m_configuration.Colors.NeedToUpdateThumbnail)
                {
                m_configuration.Colors.PropertyChanged += ConfigThumbnail_PropertyChanged;
                }
            if (m_configuration.Direction.IsEnabled && m_configuration.Direction.NeedToUpdateThumbnail)
                {
                m_configuration.Direction.PropertyChanged += ConfigThumbnail_PropertyChanged;
                }

            // Created after load so it wraps the loaded values; its own saved state is applied
            // only if the node has a remote child.
            RemotelyControllable = new(m_configuration);
            var remote = node.getOptionalChild(Constants.REMOTE_NODE_NAME);
            if (remote != null)
                {
                RemotelyControllable.load(remote);
                }

            m_resetTimePending = true;
            m_status.clear(); // in case of reusing an error
            }
        catch (Exception e)
            {
            // Null output data marks the failure, and FilePath then returns the original string
            // unchanged.
            m_firstData = null;
            m_status.Error = new(SubsystemStatus.EventClass.fileFailure, ELM.View.Localizer.T("animation-loading-error", "Animation loading error"), e);
            }
        }

    private void ConfigThumbnail_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        updateThumbnail();
        }

    void updateThumbnail()
        {
        m_thumbnail = thumbnailFor(animationFromType(m_animationType), m_configuration);
        ThumbnailChange?.Invoke(this);
        }

    /// <summary>
    /// A null configuration gets the animation's defaults. A custom thumbnail is rendered at
    /// 256x256 with time 0 and tick 0 on a copied configuration, so the live one is untouched;
    /// otherwise a stock resource image is used. The first-color tint is applied afterwards in both
    /// cases.
    /// </summary>
    public static BitmapSource thumbnailFor(Animation animation, Configuration configuration)
        {
        if (configuration == null)
            {
            configuration = new();
            animation.initConfiguration(configuration);
            }

        BitmapSource thumbnail = null;
        if (needCustomThumbnail(configuration))
            {
            using var settings = createSettings(animation.Type, 256, 256, configuration, true);
            animation.render(0, 0, settings);

            thumbnail = BitmapHelpers.convertToBitmapSource(settings.bitmap, settings.bitmap.Width);
            }
        else
            {
            thumbnail = animationImageFromType(animation.Type);
            }

        if (configuration.ApplyFirstColorToThumbnail)
            {
            BitmapHelpers.applyColorFilter(ref thumbnail, configuration.Colors.ValueAt(0).GDIColor);
            }
        return thumbnail;
        }

    /// <summary>
    /// Colors force a custom render only when the thumbnail is not already tinted with the first
    /// color.
    /// </summary>
    static bool needCustomThumbnail(Configuration config)
        {
        if (config.NbItems.IsEnabled && config.NbItems.NeedToUpdateThumbnail) return true;
        if (config.Colors.IsEnabled && config.Colors.NeedToUpdateThumbnail && !config.ApplyFirstColorToThumbnail) return true;
        if (config.Direction.IsEnabled && config.Direction.NeedToUpdateThumbnail) return true;
        if (config.Shape.IsEnabled && config.Shape.NeedToUpdateThumbnail) return true;
        return false;
        }

    /// <summary>
    /// Returns a fresh instance on every call; Name and updateThumbnail create short-lived ones.
    /// All enum members are handled, so the throw is reached only by a value outside the enum.
    /// </summary>
    public static Animation animationFromType(EAnimation type)
        {
        switch (type)
            {
            case EAnimation.plain:
                return new PlainAnimation();
            case EAnimation.colorChange:
                return new ColorChangeAnimation();
            case EAnimation.colorScroll:
                return new ColorScrollAnimation();
            case EAnimation.hline:
                return new HorizontalLineAnimation();
            case EAnimation.vline:
                return new VerticalLineAnimation();
            case EAnimation.hvlines:
                return new HVLinesAnimation();
            case EAnimation.circle:
                return new CircleAnimation();
            case EAnimation.triangle:
                return new TriangleAnimation();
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
            case EAnimation.strobe:
                return new StrobeAnimation();
            case EAnimation.rotatingLine:
                return new RotatingLineAnimation();
            case EAnimation.hollowCircle:
                return new HollowCircleAnimation();
            case EAnimation.hollowRectangle:
                return new HollowRectangleAnimation();
            case EAnimation.bouncingSquares:
                return new BouncingThingsAnimation();
            case EAnimation.raindrops:
                return new RaindropsAnimation();
            case EAnimation.movingRainbow:
                return new MovingRainbowAnimation();
            case EAnimation.snake:
                return new SnakeAnimation();
            case EAnimation.fireworks:
                return new FireworksAnimation();
            case EAnimation.noise:
                return new NoiseAnimation();
            case EAnimation.invalid:
                return new InvalidAnimation();
            }
        throw new Exception("Unsupported animation type: " + type.ToString());
        }

    /// <summary>
    /// The resource name is the enum member name plus ".jpg".
    /// </summary>
    static BitmapSource animationImageFromType(EAnimation type)
        {
        return Constants.loadFromResource("Graphics/Animations/" + type.ToString() + ".jpg");
        }

    public string Name => ELM.View.Media.AnimationMediaSourceSelectionWindow.ViewModel.AnimationViewModel.localizedName(animationFromType(m_animationType));
    /// <summary>
    /// After a successful load, the path is rebuilt from the current configuration and remote
    /// state.
    /// </summary>
    public string FilePath
        {
        get {
            if (m_firstData == null) return m_originalPath;
            return pathForSettings(m_animationType, m_configuration, RemotelyControllable);
            }
        }
    public MediaSourceType Type => MediaSourceType.animation;
    public MediaSourceSubType SubType => MediaSourceSubType.file;
    public SubsystemStatus Status => m_status;
    public bool IsErrorRecoverable => false;
    public BitmapSource Thumbnail => m_thumbnail;

    public Size Dimensions => new Size(0, 0);
    public int DurationMs => m_animationTimeMs;
    public bool CanConfigure => false;
    
    public void configure()
        {
        }

    /// <summary>
    /// Builds the default path for a type from the animation's initial configuration; the Settings
    /// here never creates a bitmap.
    /// </summary>
    public static string create(EAnimation animation)
        {
        var settings = new Settings();
        settings.animation = animationFromType(animation);
        settings.configuration = new Configuration();
        settings.animation.initConfiguration(settings.configuration);
        return pathForSettings(animation, settings.configuration, null);
        }

    public double PlayActivation { get; set; }

    public bool HasAudio => false;
    public bool AudioMuted { get; set; }

    double m_playRate = 1.0;
    public double RequestedPlayRate { get => m_playRate; set => m_playRate = value; }
    /// <summary>
    /// Requested rate times configured speed, e.g. 1.0 × 2 gives 2.0.
    /// </summary>
    public double EffectivePlayRate => m_playRate * effectiveSpeed;
    double effectiveSpeed => m_configuration.Speed.effective(1);
    double effectiveTimeOffset => m_configuration.TimeOffset.effective(0);

    int m_animationTimeMs = 5000;
    /// <summary>
    /// Reports 0 while a reset is pending; otherwise the period fraction in milliseconds, e.g. 0.25
    /// × 5000 = 1250.
    /// </summary>
    public int PositionMs => m_resetTimePending ? 0 : (int)(m_renderTime * m_animationTimeMs);

    /// <summary>
    /// Copies the clocks only from a source of the same animation type and clears the pending
    /// reset, so the next play continues from the copied time instead of zeroing it.
    /// </summary>
    public void syncTimeWith(MediaSource other)
        {
        if (other is AnimationMediaSource animation)
            {
            if (animation.m_animationType == m_animationType)
                {
                m_renderTime = animation.m_renderTime;
                m_renderTick = animation.m_renderTick;
                m_totalSeconds = animation.m_totalSeconds;
                m_resetTimePending = false;
                }
            }
        }

    /// <summary>
    /// Requires setFrameRateLimiter and a successful load, since the frame limiter and
    /// RemotelyControllable are used here. Per frame, deltaSeconds = playRate / fps, e.g. 1 / 50 =
    /// 0.02 s, which adds 0.02 / 5000 × 1000 = 0.004 to the render time, giving about 250 frames
    /// per period.
    /// </summary>
    public void play()
        {
        var settingsToRender = m_outputSettings;
        bool hasResetted = false;

        if (m_resetTimePending)
            {
            m_renderTime = 0;
            m_renderTick = 0;
            m_totalSeconds = 0;
            m_resetTimePending = false;
            hasResetted = true;
            }
        var playRate = EffectivePlayRate;

        double deltaSeconds = 1.0 / m_frameLimiter.MaxFrameRate * playRate;
        // A clock that reached 1 on the previous call wraps to 0 here and raises Restarted without
        // advancing, so the end frame is rendered once before the wrap.
        if (m_renderTime >= 1.0)
            {
            m_renderTime = 0;
            Restarted?.Invoke(this);
            }
        else
            {
            // When stopped with a positive offset, or when speed is zero, the clock is pinned to
            // the offset; e.g. 2.5 s / 5000 × 1000 = 0.5.
            if ((!m_isPlaying && effectiveTimeOffset > 0) || effectiveSpeed == 0) // Always set time offset when paused
                {
                m_renderTime = effectiveTimeOffset / m_animationTimeMs * 1000;
                }
            else // Animate!
                {
                m_renderTime += deltaSeconds / m_animationTimeMs * 1000.0;
                }
            // The clamp makes the last frame land exactly on 1, which the next call then wraps.
            if (m_renderTime > 1.0)
                {
                m_renderTime = 1;
                }
            }
        // Set after the time step, so only the first frame after a stop or restart uses the offset
        // branch.
        m_isPlaying = true;

        RemotelyControllable.evaluate();

        // Unlike the render time, total seconds never wraps; it goes back to zero only through a
        // pending reset.
        m_totalSeconds += deltaSeconds;
        // Outputs without subscribers are skipped, but the tick still advances for every call.
        foreach (var settings in settingsToRender)
            {
            if (settings.data.HasDataSubscribers)
                {
                settings.fps = m_frameLimiter.MaxFrameRate;
                settings.playRate = playRate;
                settings.deltaSeconds = deltaSeconds;
                settings.totalSeconds = m_totalSeconds;
                settings.hasResetted = hasResetted;
                settings.animation.render(m_renderTime, m_renderTick, settings);
                settings.data.fireDataChange();
                }
            }
        m_renderTick++;
        }

    /// <summary>
    /// Same as stop, but also evaluates remote control so its values take effect before the next
    /// frame.
    /// </summary>
    public void restart()
        {
        m_isPlaying = false;
        m_resetTimePending = true;

        RemotelyControllable.evaluate();
        }

    public void stop()
        {
        m_isPlaying = false;
        m_resetTimePending = true;
        }

    public bool IsPlaying => m_isPlaying;

    public void setFrameRateLimiter(FrameRateLimiter limiter) => m_frameLimiter = limiter;

    public  BitmapData Output => m_firstData;

    /// <summary>
    /// Sizes are restrained first, so different requests can share one output. The first output
    /// adopts the existing m_firstData and points it at its bitmap, so Output keeps the same
    /// object. Adding an output schedules a reset, so all outputs restart in step.
    /// </summary>
    public BitmapData acquireOutput(int width, int height)
        {
        // Size
        computeOutputSize(ref width, ref height);

        // Do we already have this output?
        var settings = m_outputSettings.FirstOrDefault(a => a.width == width && a.height == height);
        if (settings == null)
            {
            // Create a new output
            var newSettings = createSettings(m_animationType, width, height, m_configuration);
                settings = newSettings;

                if (m_outputSettings.Count == 0)
                    {
                    newSettings.data = m_firstData;
                    m_firstData.Bitmap = newSettings.bitmap;
                    }

                List<Settings> tmp = new List<Settings>(m_outputSettings);
                tmp.Add(newSettings);
                lock (m_outputSettingsLock)
                    {
                    m_outputSettings = tmp;
                    }
            m_resetTimePending = true;
            }
        return settings.data;
        }

    /// <summary>
    /// An output is dropped only when it has no subscribers and its size is not among the requested
    /// sizes after the same restraint acquireOutput uses. If it carried m_firstData and other
    /// outputs remain, m_firstData moves to the first remaining one.
    /// </summary>
    public void releaseNotNeededOutputs(List<Size> remainingOutputSizes)
        {
        var settingsToCheck = m_outputSettings;

        if (!settingsToCheck.Any()) return;

        var remainingOutputSizesAfterRestrainSize = remainingOutputSizes.Select(a =>
            {
            var width = a.Width;
            var height = a.Height;
            computeOutputSize(ref width, ref height);
            return new Size(width, height);
            }).Distinct().ToList();
        foreach (var settings in settingsToCheck)
            {
            if (!settings.data.HasDataSubscribers)
                {
                Size size = new Size(settings.width, settings.height);
                if (!remainingOutputSizesAfterRestrainSize.Contains(size))
                    {
                    lock (m_outputSettingsLock)
                        {
                        var tmp = m_outputSettings.ToList();
                        tmp.Remove(settings);
                        m_outputSettings = tmp;

                        settings.Dispose();
                        if (settings.data == m_firstData && m_outputSettings.Any())
                            {
                            // Needs a new one !
                            m_firstData = m_outputSettings.First().data;
                            }
                        }
                    }
                }
            }
        }

    /// <summary>
    /// NoWidth or NoHeight collapse that side to 1, e.g. 1920x1080 with NoHeight becomes 1920x1,
    /// before the size is limited by MaxWidthOrHeight.
    /// </summary>
    void computeOutputSize(ref int width, ref int height)
        {
        width = m_configuration.NoWidth ? 1 : width;
        height = m_configuration.NoHeight ? 1 : height;

        Constants.restrainSize(ref width, ref height, m_configuration.MaxWidthOrHeight);
        }

    /// <summary>
    /// With copyConfiguration, the configuration is duplicated by saving it into a throwaway XML
    /// node and loading it into a new instance.
    /// </summary>
    static Settings createSettings(EAnimation animationType, int width, int height, Configuration configuration, bool copyConfiguration = false)
        {
        if (copyConfiguration)
            {
            var node = new XmlDocument().createChild("bogus");
            configuration.save(node);
            configuration = new Configuration();
            configuration.load(node);
            }

        var settings = new Settings();
        settings.configuration = configuration;
        settings.width = width;
        settings.height = height;
        settings.animation = animationFromType(animationType);
        settings.brush = new SolidBrush(Color.White);
        settings.createBitmap();
        return settings;
        }

    /// <summary>
    /// Iterates a copy of the output list, disposes each output, then the remote control, and
    /// clears the status.
    /// </summary>
    public void Dispose()
        {
        foreach (var s in new List<AnimationMediaSource.Settings>(m_outputSettings))
            {
            s.Dispose();
            }
        RemotelyControllable?.Dispose();
        m_status.clear();
        }

    internal EAnimation AnimationType => m_animationType;
    }
