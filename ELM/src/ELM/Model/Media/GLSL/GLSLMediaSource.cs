/*
 * Turns a "GLSL:"-prefixed XML string into a configured shader media source, then renders it into
 * one or more sized bitmap outputs on each play() call. configureFromString reads the shader
 * source from the built-in set or the "GLSL Shaders" data folder, builds an ISF-driven
 * Anim.Configuration, and applies saved XML, legacy attributes and remote bindings. FilePath
 * serializes it back through pathForSettings. Each output size gets one Settings object, and all
 * of them share the configuration. Settings draws from a static pool of ShadersRenderer instances
 * shared by every source. play() advances one render clock (free-running, offset-pinned or
 * tempo-synced) and pushes its time, tick and audio snapshot into every output that has
 * subscribers. Static helpers cache per-shader metadata by file stamp and build tinted thumbnails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using ELM.Model.Audio;
using ELM.Model.Diagnostics;
using ELM.Model.Media.Anim;
using ELM.Model.Media.GLSL.Isf;
using ELM.Model.Sequences;
using ELM.View;
using System.Diagnostics;

namespace ELM.Model.Media.GLSL
{
    public class GLSLMediaSource : MediaSource, IDisposable
    {
        /// <summary>
        /// Number of volume slices that the slice overload of acquireOutput requests; 1 or less
        /// makes that overload return the plain single output.
        /// </summary>
        public int VolumeSliceCount { get; set; } = 1;

        public const string AUDIO_MARKER = ".audio";

        /// <summary>
        /// Cache stamp for built-in shaders; -1 can never equal a file's last-write ticks or the 0
        /// used for missing or unreadable files.
        /// </summary>
        private const long BUILTIN_STAMP = -1L;

        private const string thumbnailExtension = ".png";

        /// <summary>
        /// Metadata parsed from one shader's ISF header and source; it keeps defaults (empty arrays
        /// and strings, not volume) when no source or header is found.
        /// </summary>
        private sealed class ShaderMeta
        {
            public string[] Categories = Array.Empty<string>();
            public string Credit = string.Empty;
            public string Description = string.Empty;
            public bool IsVolume;
            /// <summary>
            /// Built-in sentinel, file last-write ticks, or 0; a cached entry is reused only while
            /// this still matches the current stamp.
            /// </summary>
            public long Stamp;
        }

        /// <summary>
        /// Parsed-once categories/credit/description/isVolume per shader, keyed by display name (built-in name or file name). Invalidated when the source content changes: built-ins via a sentinel stamp (they can't change at runtime), file shaders via the file's last-write time.
        /// </summary>
        private static readonly Dictionary<string, ShaderMeta> s_shaderMetaCache = new Dictionary<string, ShaderMeta>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards only the dictionary lookups and stores; parsing runs outside the lock, so two
        /// threads may parse the same shader and the later store wins.
        /// </summary>
        private static readonly object s_shaderMetaLock = new object();

        private Anim.Configuration m_configuration;
        private bool m_isVolume;
        private bool m_isThreeD;

        public static string GLSL_PREFIX = "GLSL:";
        private string m_originalPath;
        private string m_dataDir;
        private AudioInput m_audioInput;

        private DateTimeManager m_dateTimeManager;
        private string m_shaderPath;
        private SubsystemStatus m_status = new SubsystemStatus();
        private bool m_isPlaying = false;
        private FrameRateLimiter m_frameLimiter;
        /// <summary>
        /// Replaced with a new list on every add or remove instead of being changed in place, so
        /// play() and other readers can iterate a snapshot without taking m_outputSettingsLock.
        /// </summary>
        private List<Settings> m_outputSettings = new List<Settings>();
        /// <summary>
        /// A 1x1 placeholder until the first output is acquired, after which it is that output's
        /// buffer. It is set to null when loading fails, which makes FilePath fall back to the
        /// original string and Output return null.
        /// </summary>
        private BitmapData m_firstData;
        private object m_outputSettingsLock = new object();
        private double m_playRate = 1.0;
        /// <summary>
        /// Seconds per tempo cycle as declared by the shader source. It stays 1.0 for audio-driven
        /// shaders and is the base that TempoSyncDivider multiplies.
        /// </summary>
        private double m_tempoPeriod = 1.0;
        private double m_renderTimeSeconds;
        private int m_renderTick;
        private Stopwatch m_renderStopWatch = new Stopwatch();
        private long m_lastRenderElapsedMs;
        /// <summary>
        /// Starts true so the first play() zeroes the clock; loading, stop, restart and adding an
        /// output set it again.
        /// </summary>
        private bool m_resetTimePending = true;

        private BitmapSource m_thumbnail;

        public GLSLMediaSource(string path, DateTimeManager dateTimeManager, AudioInput audioInput)
        {
            // Kept so that Name and FilePath can still report the exact input string when parsing
            // fails.
            m_originalPath = path;
            m_dateTimeManager = dateTimeManager;
            m_audioInput = audioInput;
            configureFromString(path);
        }

        public XmlNode ConfigurationData => null;

        public BitmapTransform Transform => null;

        /// <summary>
        /// Built-in names merged with every *.glsl file name found on disk, compared
        /// case-insensitively, so a disk file named like a built-in appears only once.
        /// </summary>
        public static IEnumerable<string> enumerateBuiltInShaders()
        {
            var written = new HashSet<string>(BuiltInShaders.Names, StringComparer.OrdinalIgnoreCase);
            var directory = Path.Combine(SystemInfo.getDataDirectory(), "GLSL Shaders");
            if (Directory.Exists(directory))
            {
                foreach (var filePath in Directory.EnumerateFiles(directory, "*.glsl"))
                {
                    written.Add(Path.GetFileName(filePath));
                }
            }
            return written;
        }

        /// <summary>
        /// Thumbnails sit beside the shader name with ".png" appended, e.g. "foo.glsl" gives
        /// "foo.glsl.png".
        /// </summary>
        public static string thumbnailPath(string shaderPath)
        {
            return shaderPath + thumbnailExtension;
        }

        /// <summary>
        /// Builds a localization key from the bare file name. For example "my shader.glsl" gives
        /// key "Shader_my_shader" and falls back to the capitalized "my shader" when no translation
        /// exists.
        /// </summary>
        public static string shaderNameFromPath(string path)
        {
            var originalName = Path.GetFileNameWithoutExtension(path).Replace(thumbnailExtension, "");
            var resourceKey = "Shader_" + originalName.ToLowerInvariant().Replace(" ", "_");
            var fallback = Constants.capitalize(originalName);
            return Localizer.T(resourceKey, fallback);
        }

        /// <summary>
        /// These four lookups return neutral values for a null or empty name without touching the
        /// cache; otherwise they read the stamped metadata entry.
        /// </summary>
        public static string[] categoriesForShader(string shaderName)
        {
            if (string.IsNullOrEmpty(shaderName)) return Array.Empty<string>();
            return shaderMeta(shaderName).Categories;
        }

        public static bool shaderIsVolume(string shaderName)
        {
            if (string.IsNullOrEmpty(shaderName)) return false;
            return shaderMeta(shaderName).IsVolume;
        }

        public static string creditForShader(string shaderName)
        {
            if (string.IsNullOrEmpty(shaderName)) return string.Empty;
            return shaderMeta(shaderName).Credit;
        }

        public static string descriptionForShader(string shaderName)
        {
            if (string.IsNullOrEmpty(shaderName)) return string.Empty;
            return shaderMeta(shaderName).Description;
        }

        /// <summary>
        /// Resolves a stamp before checking the cache: -1 for built-ins, otherwise the file's UTC
        /// last-write ticks, or 0 when the file is absent or the stat throws. A file is read only
        /// when its stamp is positive, so missing files cache an empty entry under stamp 0 until
        /// the file appears and its stamp changes.
        /// </summary>
        private static ShaderMeta shaderMeta(string shaderFileName)
        {
            string source = BuiltInShaders.GetSource(shaderFileName);
            long stamp; string path = null;
            if (source != null)
            {
                stamp = BUILTIN_STAMP;
            }
            else
            {
                path = Path.Combine(SystemInfo.getDataDirectory(), "GLSL Shaders", shaderFileName);
                try { stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0L; } catch { stamp = 0L; }
            }
            lock (s_shaderMetaLock)
            {
                if (s_shaderMetaCache.TryGetValue(shaderFileName, out ShaderMeta cached) && cached.Stamp == stamp) return cached;
            }
            var meta = new ShaderMeta { Stamp = stamp };
            if (source == null && path != null && stamp > 0L)
            {
                try { source = File.ReadAllText(path); } catch { source = null; }
            }
            if (source != null)
            {
                // Categories, credit and description come only from a valid ISF header, but the
                // volumetric check runs on any source that was found.
                if (IsfShaderParser.TryGetHeader(source, out IsfParameters isf))
                {
                    meta.Categories = isf.CATEGORIES ?? Array.Empty<string>();
                    meta.Credit = isf.CREDIT ?? string.Empty;
                    meta.Description = isf.DESCRIPTION ?? string.Empty;
                }
                meta.IsVolume = ShaderScene.IsVolumetric(source);
            }
            lock (s_shaderMetaLock) { s_shaderMetaCache[shaderFileName] = meta; }
            return meta;
        }

        /// <summary>
        /// Produces the string that configureFromString parses: "GLSL:" followed by a Shader
        /// element carrying the name attribute, the saved configuration and an optional Remote
        /// child. A null configuration serializes as default values.
        /// </summary>
        public static string pathForSettings(string shaderFileName, Anim.Configuration configuration, RemotelyControllable remote)
        {
            if (configuration == null) configuration = new Anim.Configuration();
            var node = XmlHelpers.createChild(new XmlDocument(), "Shader");
            XmlHelpers.setAttribute(node, "name", shaderFileName);
            configuration.save(node);
            remote?.save(XmlHelpers.createChild(node, "Remote"));
            return GLSL_PREFIX + node.OuterXml;
        }

        public RemotelyControllable RemotelyControllable { get; private set; }

        /// <summary>
        /// 1x1 placeholder image shared by every BitmapData created before a renderer fills it with
        /// real frames.
        /// </summary>
        private static readonly System.Drawing.Bitmap m_defaultBitmap = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

        /// <summary>
        /// Any failure in the steps below, such as a missing source, malformed XML or no Shader
        /// element, is caught at the end and recorded as a loading error instead of being thrown to
        /// the caller.
        /// </summary>
        private void configureFromString(string fullPath)
        {
            try
            {
                m_firstData = new BitmapData(m_defaultBitmap) { IsYInverted = true };
                {
                    // Assumes the string starts with GLSL_PREFIX and removes exactly that many
                    // characters before the remainder is parsed as XML.
                    fullPath = fullPath.Substring(GLSL_PREFIX.Length);
                    var node = XmlHelpers.getMandatoryChild(new XmlDocument() { InnerXml = fullPath }, "Shader");
                    m_shaderPath = XmlHelpers.getMandatoryAttributeAsString(node, "name");
                    var shaderPath = Path.Combine(SystemInfo.getDataDirectory(), "GLSL Shaders\\" + m_shaderPath);

                    // A name in the built-in set always takes the embedded source; only names
                    // outside that set are read from the data folder.
                    var isBuiltIn = BuiltInShaders.Contains(m_shaderPath);
                    var source = isBuiltIn
                        ? BuiltInShaders.GetSource(m_shaderPath)
                        : File.Exists(shaderPath) ? File.ReadAllText(shaderPath) : null;

                    if (source == null)
                    {
                        throw new Exception(Localizer.T("Log_ShaderSourceNotFoundFmt", "Shader Source not found for '{0}'", m_shaderPath));
                    }
                    if (!isBuiltIn)
                    {
                        Log.Warn($"Using file {m_shaderPath} from {shaderPath} - Glsl File. Be aware that this shader can override a built in shader if built in exits with same name");
                    }

                    // The ISF header decides which typed parameters exist; a header that fails to
                    // parse still passes through the factory with whatever TryGetHeader produced.
                    m_configuration = new Anim.Configuration();
                    IsfShaderParser.TryGetHeader(source, out var isfParameters);
                    var isfUniforms = IsfParameterFactory.Build(isfParameters);
                    m_configuration.IsfParams.Clear();
                    foreach (var p in isfUniforms)
                    {
                        m_configuration.IsfParams.Add(p);
                    }
                    Log.Info($"Loaded shader '{m_shaderPath}' ({(isBuiltIn ? "built-in" : "file")}) with {isfUniforms.Count} declared inputs");

                    m_configuration.Size3 = new Anim.Configuration.DoubleProperty() { DisplayName = new LocalizedString("Pinch", "Pinch"), Min = -10, Max = 10, Value = 0 };
                    m_configuration.Size4 = new Anim.Configuration.DoubleProperty() { DisplayName = new LocalizedString("Age", "Age"), Min = -1, Max = 1, Value = 0 };
                    m_configuration.Size5 = new Anim.Configuration.DoubleProperty() { DisplayName = new LocalizedString("Warp", "Warp"), Min = -1, Max = 1, Value = 0 };
                    m_configuration.Size6 = new Anim.Configuration.DoubleProperty() { DisplayName = new LocalizedString("Twist", "Twist"), Min = -180, Max = 180, Value = 0 };
                    m_configuration.Size7 = new Anim.Configuration.DoubleProperty() { DisplayName = new LocalizedString("Rotate", "Rotate"), Min = 0, Max = 360, Value = 0 };
                    m_configuration.TileX.IsEnabled = true;
                    m_configuration.TileY.IsEnabled = true;
                    m_configuration.ColorMode.IsEnabled = true;
                    m_configuration.MaxWidthOrHeight = 8000;
                    m_configuration.Colors.IsEnabled = true;
                    m_configuration.Colors.NeedToUpdateThumbnail = true;
                    m_configuration.Colors.MinCount = 1;
                    m_configuration.Colors.MaxCount = 1;
                    m_configuration.Colors.DisplayName = new LocalizedString("Filter", "Filter");
                    m_configuration.Colors.Values = [new Anim.Configuration.AnimationColor(Colors.White)];
                    // The Rotate slider is enabled only when the source declares a base hue. Its
                    // value converts that hue from radians to degrees, e.g. π/2 gives 90, and
                    // becomes the slider's default.
                    var baseHue = ShaderScene.ParseBaseHueRad(source);
                    m_configuration.Size7.IsEnabled = baseHue.HasValue;
                    if (baseHue.HasValue)
                    {
                        m_configuration.Size7.Value = baseHue.Value / (2.0 * Math.PI) * 360;
                        m_configuration.Size7.DefaultValue = m_configuration.Size7.Value;
                    }

                    m_isVolume = ShaderScene.UsesVolume(source);
                    m_isThreeD = ShaderScene.Is3D(source);

                    // Speed, time offset and tempo sync are only offered for shaders that do not
                    // read audio; audio shaders keep m_tempoPeriod at 1.0.
                    if (!ShaderScene.UsesAudio(source))
                    {
                        m_configuration.Speed = new Anim.Configuration.DoubleProperty() { DisplayName = new LocalizedString("Speed", "Speed"), Min = -20, Max = 20, DefaultValue = 1 };
                        m_configuration.TimeOffset.IsEnabled = true;
                        m_configuration.TimeOffset.Max = 60;
                        m_configuration.TempoSync.IsEnabled = true;
                        m_configuration.TempoSyncDivider.IsEnabled = true;
                        m_tempoPeriod = ShaderScene.TempoPeriod(source);
                    }

                    // Defaults are captured after the shader-specific setup but before the saved
                    // XML is loaded, so they reflect this shader and not the user's stored values.
                    m_configuration.saveAsDefault();
                    // Translate legacy attribute values in the saved XML onto the ISF params before load() runs.
                    applyLegacyAttrTranslation(node);
                    m_configuration.load(node);
                    // Runs after load() because load is what fills LegacyTempoDivider, and
                    // m_tempoPeriod is already known at this point.
                    migrateLegacyTempoDivider();

                    // Color mode or filter changes re-tint the thumbnail; the explicit
                    // loadThumbnail call afterwards makes the first thumbnail match the loaded
                    // values.
                    m_configuration.ColorMode.PropertyChanged += ColorMode_PropertyChanged;
                    m_configuration.Colors.PropertyChanged += Colors_PropertyChanged;
                    loadThumbnail(thumbnailPath(m_shaderPath));

                    // Remote bindings wrap the fully loaded configuration, and any saved Remote
                    // child is applied on top of it.
                    RemotelyControllable = new RemotelyControllable(m_configuration);

                    var remotelyNode = XmlHelpers.getOptionalChild(node, "Remote");
                    if (remotelyNode != null)
                    {
                        RemotelyControllable.load(remotelyNode);
                    }
                    m_resetTimePending = true;
                }
                m_status.clear();
            }
            catch (Exception e)
            {
                m_firstData = null;
                // The display name falls back to the raw input when the failure happened before
                // the name attribute was read.
                var shaderName = m_shaderPath != null ? shaderNameFromPath(m_shaderPath) : m_originalPath;
                Log.Error("GLSL: Error (loading gsl) '" + shaderName + "'", e);
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.loading, Localizer.T("Loading", "Loading", shaderName), e);
            }
        }

        /// <summary>
        /// For each legacy attribute present on the node, its value is parsed with invariant
        /// culture as int or double to match the target ISF parameter's type. Attributes that are
        /// missing, name no existing parameter, or fail to parse are skipped.
        /// </summary>
        private void applyLegacyAttrTranslation(XmlNode node)
        {
            foreach (var map in IsfLegacySlotMap.AttrToIsfName)
            {
                var attr = node.Attributes?[map.Key];
                if (attr == null) continue;
                var p = findIsfParam(map.Value);
                if (p == null) continue;
                if (p is IsfIntParameter ip && int.TryParse(attr.Value, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out int iv))
                {
                    ip.Property.Value = iv;
                }
                else if (p is IsfFloatParameter fp && double.TryParse(attr.Value, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out double dv))
                {
                    fp.Property.Value = dv;
                }
            }
        }

        /// <summary>
        /// Linear, case-sensitive search that returns the first parameter with that name, or null.
        /// </summary>
        private IIsfParameter findIsfParam(string name)
        {
            foreach (var p in m_configuration.IsfParams)
            {
                if (p.Name == name) return p;
            }
            return null;
        }

        /// <summary>
        /// Only changes to the filter colour values matter here; other property notifications are
        /// ignored.
        /// </summary>
        private void Colors_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value") return;
            loadThumbnail(thumbnailPath(m_shaderPath));
        }

        private void ColorMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            loadThumbnail(thumbnailPath(m_shaderPath));
        }

        /// <summary>
        /// Rebuilds the thumbnail from the current color mode and the first filter colour, then
        /// notifies listeners even when the result is null.
        /// </summary>
        private void loadThumbnail(string path)
        {
            m_thumbnail = thumbnail(path, m_configuration?.ColorMode.Value ?? Anim.Configuration.EColorMode.normal, m_configuration.Colors.ValueAt(0).GDIColor);
            ThumbnailChange?.Invoke(this);
        }

        /// <summary>
        /// Built-ins are keyed by the shader file name without the thumbnail extension, e.g.
        /// ".../foo.glsl.png" is looked up as "foo.glsl". Otherwise the full file name is read from
        /// the "glsl" folder under the data directory, giving null when that file is absent.
        /// </summary>
        internal static byte[] resolveThumbnailBytes(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // path is "<builtin>/thumbnails/<shader>.glsl<ext>" but built-ins are keyed by the bare file name; strip and then try disk.
            var fileName = Path.GetFileName(path);
            if (fileName.EndsWith(thumbnailExtension, StringComparison.OrdinalIgnoreCase))
            {
                fileName = fileName.Substring(0, fileName.Length - thumbnailExtension.Length);
            }
            var builtIn = BuiltInShaders.GetThumbnail(fileName);
            if (builtIn != null) return builtIn;
            var filePath = Path.Combine(SystemInfo.getDataDirectory(), "glsl\\" + Path.GetFileName(path));
            return File.Exists(filePath) ? File.ReadAllBytes(filePath) : null;
        }

        /// <summary>
        /// Returns null when no bytes are found or when any decoding step throws. The image is
        /// decoded at size 256.
        /// </summary>
        public static BitmapSource thumbnail(string path, Anim.Configuration.EColorMode colorMode, System.Drawing.Color colorFilter)
        {
            var bytes = resolveThumbnailBytes(path);
            if (bytes == null) return null;
            BitmapSource source = null;
            try
            {
                // Grayscale mode converts to gray, and every other non-normal mode inverts the
                // colours; the filter colour is applied afterwards in all cases.
                if (colorMode != Anim.Configuration.EColorMode.normal)
                {
                    using (var bitmap = BitmapHelpers.fromBytes(bytes, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                    {
                        if (bitmap == null) return null;
                        var modified = colorMode == Anim.Configuration.EColorMode.grayscale 
                            ? BitmapHelpers.bitmapGrayscale(bitmap) 
                            : BitmapHelpers.bitmapInvertColors(bitmap);
                        source = BitmapHelpers.convertToBitmapSource(modified, 256);
                        modified.Dispose();
                    }
                }
                else
                {
                    source = BitmapHelpers.bitmapSourceFromBytes(bytes, 256);
                }

                BitmapHelpers.applyColorFilter(ref source, colorFilter);
                return source;
            }
            catch
            {
                return null;
            }
        }

        public string Name
        {
            get
            {
                return m_shaderPath != null ? shaderNameFromPath(m_shaderPath) : m_originalPath;
            }
        }

        public string FilePath
        {
            get
            {
                // After a failed load the original string is returned unchanged; otherwise the
                // current settings are re-serialized so that saved projects capture live edits.
                if (m_firstData == null) return m_originalPath;
                return pathForSettings(Path.GetFileName(m_shaderPath), m_configuration, RemotelyControllable);
            }
        }

        public MediaSourceType Type
        {
            get
            {
                return MediaSourceType.glsl;
            }
        }

        public MediaSourceSubType SubType
        {
            get
            {
                return MediaSourceSubType.file;
            }
        }

        public SubsystemStatus Status
        {
            get
            {
                return m_status;
            }
        }

        public bool IsErrorRecoverable => false; // GLSL errors are unrecoverable (bad shader source)

        public BitmapSource Thumbnail
        {
            get
            {
                return m_thumbnail;
            }
        }

        public System.Drawing.Size Dimensions => new System.Drawing.Size(0, 0);

        public int DurationMs => 0;

        public bool CanConfigure
        {
            get
            {
                return false;
            }
        }

        public void configure()
        {
        }

        /// <summary>
        /// Builds a default settings string for a shader file name, optionally with grayscale color
        /// mode enabled and selected; the Settings object only carries the configuration here.
        /// </summary>
        public static string create(string shaderFileName, bool grayscale = false)
        {
            var settings = new Settings() { configuration = new Anim.Configuration() };
            if (grayscale)
            {
                settings.configuration.ColorMode.IsEnabled = true;
                settings.configuration.ColorMode.Value = Anim.Configuration.EColorMode.grayscale;
            }
            return pathForSettings(shaderFileName, settings.configuration, null);
        }

        public double PlayActivation { get; set; }

        public bool HasAudio => false;       // GLSL sources never carry embedded audio
        public bool AudioMuted { get; set; } // no-op: nothing to mute, but the engine still references it uniformly

        public double RequestedPlayRate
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

        /// <summary>
        /// The requested rate scaled by the Speed property, which ConfigurationNeutrals.effective
        /// resolves with 1.0 as its neutral value.
        /// </summary>
        public double EffectivePlayRate => m_playRate * effectiveSpeed;

        private double effectiveSpeed => Anim.ConfigurationNeutrals.effective(m_configuration.Speed, 1.0);

        private double effectiveTimeOffset => Anim.ConfigurationNeutrals.effective(m_configuration.TimeOffset, 0.0);

        /// <summary>
        /// Reports 0 while a reset is pending, otherwise the current render time truncated to an
        /// integer.
        /// </summary>
        public int PositionMs => m_resetTimePending ? 0 : (int)m_renderTimeSeconds;

        /// <summary>Takes over the render time and tick of <paramref name="other"/> when it renders the same shader.</summary>
        public void syncTimeWith(MediaSource other)
        {
            // Only applies when the other source renders the same shader file. Clearing the
            // pending reset makes the next play() continue from the copied time instead of zero.
            if (other is GLSLMediaSource g && g.m_shaderPath == m_shaderPath)
            {
                m_renderTimeSeconds = g.m_renderTimeSeconds; m_renderTick = g.m_renderTick; m_resetTimePending = false;
                m_renderStopWatch.Restart(); m_lastRenderElapsedMs = g.m_lastRenderElapsedMs;
            }
        }

        /// <summary>
        /// Folds tempo-synced time into the largest whole number of periods that fits in 12000
        /// seconds. With period 7, window = 1714 and cycle = 11998, so 12005 wraps to 7 and -3
        /// wraps to 11995. A period above 12000 gives window 0 and a 12000 cycle. Non-finite time
        /// gives 0, and a non-finite or non-positive period is treated as 1.
        /// </summary>
        internal static double wrapTempoTime(double time, double tempoPeriodSeconds)
        {
            if (!double.IsFinite(time)) return 0;
            double period = double.IsFinite(tempoPeriodSeconds) && tempoPeriodSeconds > 0 ? tempoPeriodSeconds : 1.0;
            double window = Math.Floor(12000.0 / period);
            double cycle = window >= 1 ? window * period : 12000.0;
            double wrapped = time - Math.Floor(time / cycle) * cycle;
            // Guards against floating-point rounding that could leave the result equal to the
            // cycle or slightly negative.
            return wrapped >= 0 && wrapped < cycle ? wrapped : 0;
        }

        /// <summary>
        /// Advances the clock by one frame and renders each output that has subscribers.
        /// setFrameRateLimiter must have been called first, because MaxFrameRate is read on every
        /// call.
        /// </summary>
        public void play()
        {
            // Works on a snapshot of the list, so outputs added or removed during this frame do
            // not disturb the loop.
            var outputSettings = m_outputSettings;
            if (m_resetTimePending)
            {
                m_renderTimeSeconds = 0;
                m_renderTick = 0;
                m_resetTimePending = false;
                m_renderStopWatch.Restart();
                m_lastRenderElapsedMs = 0;
            }
            double playRate = EffectivePlayRate;
            // One frame's worth of time at the limiter's rate; e.g. 60 fps with requested rate 1
            // and speed 2 gives 1/60 × 2 ≈ 0.0333 seconds.
            double deltaSeconds = 1.0 / m_frameLimiter.MaxFrameRate * playRate;
            // In tempo-sync mode the time is derived from the master tempo's phase over divider ×
            // shader period plus the offset, and is not accumulated from deltaSeconds.
            if (m_configuration.TempoSync.IsEnabled && m_configuration.TempoSync.Value)
            {
                double shaderPeriodSeconds = m_configuration.TempoSyncDivider.Value * m_tempoPeriod;
                double masterPhase = MasterTempo.Instance.PhaseSeconds(shaderPeriodSeconds);
                m_renderTimeSeconds = wrapTempoTime(masterPhase + effectiveTimeOffset, m_tempoPeriod);
            }
            else if (m_isPlaying == false && effectiveTimeOffset > 0 || effectiveSpeed == 0)
            {
                m_renderTimeSeconds = effectiveTimeOffset;
            }
            else
            {
                m_renderTimeSeconds += deltaSeconds;
            }
            m_isPlaying = true;
            // Time beyond ±15000 seconds restarts at 0 to keep the value bounded.
            if (m_renderTimeSeconds > 15000.0) m_renderTimeSeconds = 0;
            else if (m_renderTimeSeconds < -15000.0) m_renderTimeSeconds = 0;
            m_lastRenderElapsedMs = m_renderStopWatch.ElapsedMilliseconds;
            try
            {
                RemotelyControllable.evaluate();
                foreach (var settings in outputSettings)
                {
                    // Outputs with no subscribers on the main buffer or any slice release their GL
                    // renderer instead of rendering.
                    if (settings.data.HasDataSubscribers || settings.HasAnySliceSubscribers())
                    {
                        settings.playRate = playRate;
                        settings.deltaSeconds = deltaSeconds;
                        settings.time = m_renderTimeSeconds;
                        settings.tick = m_renderTick;
                        settings.realTimeMs = m_renderStopWatch.ElapsedMilliseconds;
                        settings.targetFPS = m_frameLimiter.MaxFrameRate;
                        settings.AudioSnapshot = m_audioInput?.Snapshot;
                        settings.render();
                    }
                    else
                    {
                        settings.restart();
                    }
                }
            }
            catch (Exception e)
            {
                // A render failure is recorded on the status; the tick still advances below.
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.loading, "Rendering", e);
            }
            m_renderTick++;
        }

        /// <summary>
        /// Releases every output's renderer and schedules a clock reset, after evaluating remote
        /// bindings once.
        /// </summary>
        public void restart()
        {
            m_isPlaying = false;
            m_resetTimePending = true;
            RemotelyControllable.evaluate();
            foreach (var settings in m_outputSettings)
            {
                settings.restart();
            }
        }

        /// <summary>
        /// Like restart but without remote evaluation; each output releases its renderer so the
        /// pooled instance can be reused.
        /// </summary>
        public void stop()
        {
            m_isPlaying = false;
            m_resetTimePending = true;
            foreach (var settings in m_outputSettings)
            {
                settings.notInUsed();
            }
        }

        public bool IsPlaying => m_isPlaying;

        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
            m_frameLimiter = limiter;
        }

        public BitmapData Output
        {
            get
            {
                return m_firstData;
            }
        }

        /// <summary>
        /// Normalizes the requested size first, so different raw requests that restrain to the same
        /// size share one Settings. A new output is published by swapping in a copied list and
        /// schedules a clock reset so all outputs restart in step.
        /// </summary>
        public BitmapData acquireOutput(int width, int height)
        {
            computeOutputSize(ref width, ref height);
            var output = m_outputSettings.FirstOrDefault(it => it.width == width && it.height == height);
            if (output == null)
            {
                var val = createSettings(width, height);
                output = val;
                if (m_outputSettings.Count == 0)
                {
                    val.data = m_firstData; // make sure m_firstData which is used by Output property is same like first data in output
                }
                var newSettings = new List<Settings>(m_outputSettings);
                newSettings.Add(val);
                lock (m_outputSettingsLock)
                {
                    m_outputSettings = newSettings;
                }
                m_resetTimePending = true;
            }
            return output.data;
        }

        public bool IsVolume => m_isVolume;
        public bool IsThreeD => m_isThreeD;
        public bool SupportsSliceOutput => true;

        /// <summary>
        /// A negative index or a slice count of 1 or less falls back to the plain output. An index
        /// past the end clamps to the last slice, e.g. index 9 with 4 slices returns slice 3.
        /// </summary>
        public BitmapData acquireOutput(int width, int height, int sliceIndex)
        {
            if (sliceIndex < 0 || VolumeSliceCount <= 1)
            {
                return acquireOutput(width, height);
            }
            var slices = acquireVolumeOutputs(width, height, VolumeSliceCount);
            int index = sliceIndex < slices.Length ? sliceIndex : slices.Length - 1;
            return slices[index];
        }

        /// <summary>
        /// Finds or creates the sized output as acquireOutput does, then sets its slice count (at
        /// least 1) and returns its slice buffers, which are null when the count is 1.
        /// </summary>
        public BitmapData[] acquireVolumeOutputs(int width, int height, int sliceCount)
        {
            computeOutputSize(ref width, ref height);
            var output = m_outputSettings.FirstOrDefault(it => it.width == width && it.height == height);
            if (output == null)
            {
                output = createSettings(width, height);
                if (m_outputSettings.Count == 0)
                {
                    output.data = m_firstData;
                }
                var newSettings = new List<Settings>(m_outputSettings) { output };
                lock (m_outputSettingsLock)
                {
                    m_outputSettings = newSettings;
                }
                m_resetTimePending = true;
            }
            // Changing the count on an existing output makes ensureSliceData allocate a fresh set
            // of buffers.
            output.SliceCount = Math.Max(1, sliceCount);
            output.ensureSliceData();
            return output.sliceData;
        }

        /// <summary>
        /// The caller's sizes are passed through the same normalization as acquisition, so raw
        /// sizes can be given. An output is disposed only if neither its main buffer nor any slice
        /// has subscribers and its normalized size is not among those to keep.
        /// </summary>
        public void releaseNotNeededOutputs(List<System.Drawing.Size> remainingOutputSizes)
        {
            var outputSettings = m_outputSettings;
            if (!outputSettings.Any()) return;
            var normalizedOutputSizes = remainingOutputSizes.Select(a => {
                int w = a.Width, h = a.Height;
                computeOutputSize(ref w, ref h);
                return new System.Drawing.Size(w, h);
            }).Distinct().ToList();
            foreach (var settings in outputSettings)
            {
                if (!settings.data.HasDataSubscribers && !settings.HasAnySliceSubscribers())
                {
                    var mySize = new System.Drawing.Size(settings.width, settings.height);
                    if (!normalizedOutputSizes.Contains(mySize))
                    {
                        lock (m_outputSettingsLock)
                        {
                            var newSettings = m_outputSettings.ToList();
                            newSettings.Remove(settings);
                            m_outputSettings = newSettings;
                            settings.Dispose();
                            // If the removed output held m_firstData, Output is repointed to the
                            // first remaining output; when none remain it keeps its current value.
                            if (settings.data == m_firstData && m_outputSettings.Any())
                            {
                                m_firstData = m_outputSettings.First().data;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// NoWidth or NoHeight collapses that dimension to 1, and the result is restrained to
        /// MaxWidthOrHeight (8000 after loading) and 480000 pixels by
        /// Constants.restrainSizeAndPixels.
        /// </summary>
        private void computeOutputSize(ref int width, ref int height)
        {
            width = m_configuration.NoWidth ? 1 : width;
            height = m_configuration.NoHeight ? 1 : height;
            Constants.restrainSizeAndPixels(ref width, ref height, m_configuration.MaxWidthOrHeight, 480000);
        }

        /// <summary>
        /// Every output shares this source's configuration object, and its status is parented to
        /// the source status.
        /// </summary>
        private Settings createSettings(int width, int height)
        {
            return new Settings
            {
                configuration = m_configuration,
                dateTimeManager = m_dateTimeManager,
                width = width,
                height = height,
                shaderPath = m_shaderPath,
                status = { Parent = Status }
            };
        }

        public event MediaSourceThumbnailChangeHandler ThumbnailChange;
        public event MediaSourceDimensionsChangeHandler DimensionsChange;
        public event MediaSourceRestartedHandler Restarted;
        public event EventHandler ConfigurationChanged;

        /// <summary>
        /// Iterates over a copy of the output list, so the disposal loop works on a fixed snapshot.
        /// </summary>
        public void Dispose()
        {
            m_configuration?.Dispose();
            RemotelyControllable?.Dispose();
            foreach (var settings in new List<Settings>(m_outputSettings))
            {
                settings.Dispose();
            }
            m_status.clear();
        }

        internal string ShaderFileName => m_shaderPath;

        internal IReadOnlyList<GLSLMediaSource.Settings> OutputSettings => m_outputSettings;

        /// <summary>
        /// Moves an old tempo divider onto the rate-based TempoSyncDivider and always clears the
        /// legacy value so that it is not migrated again.
        /// </summary>
        private void migrateLegacyTempoDivider()
        {
            double? legacyDivider = m_configuration.LegacyTempoDivider;
            m_configuration.LegacyTempoDivider = null;
            if (!legacyDivider.HasValue) return;
            var divider = m_configuration.TempoSyncDivider;
            divider.Value = LegacyDividerToRate(legacyDivider.Value, m_tempoPeriod, divider.Min, divider.Max, divider.Value);
        }

        /// <summary>
        /// Divides by the shader's tempo period and clamps to the slider range, e.g. divider 2 with
        /// period 4 gives 0.5. A non-positive divider or period keeps the fallback.
        /// </summary>
        internal static double LegacyDividerToRate(double legacyDivider, double tempoPeriod, double min, double max, double fallback)
        {
            if (legacyDivider <= 0 || tempoPeriod <= 0) return fallback;
            return Math.Min(Math.Max(legacyDivider / tempoPeriod, min), max);
        }

        /// <summary>
        /// One rendered output at a fixed size, holding the per-frame inputs a renderer reads and
        /// the buffers it fills. Its renderer is borrowed from a pool shared by all Settings
        /// instances.
        /// </summary>
        public class Settings : IDisposable
        {
            public Configuration configuration;
            /// <summary>
            /// The idle pool and the list of all created renderers are static; both are guarded by
            /// locking on m_unassignedRenderers.
            /// </summary>
            private static List<ShadersRenderer> m_unassignedRenderers = new List<ShadersRenderer>();
            private static List<ShadersRenderer> m_allRenderers = new List<ShadersRenderer>();
            public DateTimeManager dateTimeManager;
            public BitmapData data = new BitmapData(m_defaultBitmap) { IsYInverted = true };

            /// <summary>Number of independent 2D output buffers (volume slices); 1 means no slice buffers.</summary>
            public int SliceCount = 1;
            public int height;
            public double time;
            public int tick;
            public double playRate;
            public double deltaSeconds;
            public long realTimeMs;
            public int targetFPS;
            public SubsystemStatus status = new SubsystemStatus();
            public string shaderPath;
            public int width;
            private ShadersRenderer m_renderer;
            public ShaderAudioSnapshot AudioSnapshot { get; set; }
            /// <summary>Per-slice output buffers, populated only when SliceCount > 1. Length == SliceCount.</summary>
            public BitmapData[] sliceData;

            /// <summary>
            /// Keeps sliceData null for a count of 1 or less, and reallocates only when the length
            /// differs, so unchanged counts keep their existing buffers and subscribers.
            /// </summary>
            public void ensureSliceData()
            {
                int n = Math.Max(1, SliceCount);
                if (n <= 1)
                {
                    sliceData = null;
                    return;
                }
                if (sliceData == null || sliceData.Length != n)
                {
                    sliceData = new BitmapData[n];
                    for (int i = 0; i < n; i++)
                    {
                        sliceData[i] = new BitmapData(m_defaultBitmap) { IsYInverted = true };
                    }
                }
            }

            public bool HasAnySliceSubscribers()
            {
                if (sliceData == null) return false;
                for (int i = 0; i < sliceData.Length; i++)
                {
                    if (sliceData[i].HasDataSubscribers) return true;
                }
                return false;
            }

            /// <summary>
            /// Reuses an idle renderer of exactly this size when one exists; otherwise creates one
            /// and registers it in the all-renderers list.
            /// </summary>
            private ShadersRenderer acquireRenderer(int width, int height)
            {
                lock (m_unassignedRenderers)
                {
                    var obj = m_unassignedRenderers.FirstOrDefault(it => it.Width == width && it.Height == height);
                    if (obj != null)
                    {
                        m_unassignedRenderers.Remove(obj);
                        return obj;
                    }
                    obj = new ShadersRenderer(width, height);
                    m_allRenderers.Add(obj);
                    return obj;
                }
            }

            /// <summary>
            /// The Contains check keeps a renderer from being pooled twice when it is released more
            /// than once.
            /// </summary>
            private void releaseRenderer(ShadersRenderer value)
            {
                if (value == null) return;
                lock (m_unassignedRenderers)
                {
                    if (!m_unassignedRenderers.Contains(value))
                    {
                        m_unassignedRenderers.Add(value);
                    }
                }
            }

            /// <summary>
            /// Asks every renderer of this size, idle or in use, to drop this shader path if no
            /// other output uses it.
            /// </summary>
            private void disposeShader(string path, int width, int height)
            {
                lock (m_unassignedRenderers)
                {
                    foreach (var renderer in m_allRenderers)
                    {
                        if (renderer.Width == width && renderer.Height == height)
                        {
                            renderer.disposeShaderIfNotInUsed(path);
                        }
                    }
                }
            }

            /// <summary>
            /// Disposes all idle renderers and removes them from both lists, leaving renderers that
            /// are in use untouched.
            /// </summary>
            public static void disposeUnassignedRenderers()
            {
                lock (m_unassignedRenderers)
                {
                    foreach (var s in m_unassignedRenderers)
                    {
                        s.Dispose();
                    }
                    m_allRenderers = m_allRenderers.Except(m_unassignedRenderers).ToList();
                    m_unassignedRenderers.Clear();
                }
            }

            internal bool UsesGl => m_renderer != null;

            /// <summary>
            /// The renderer is acquired and bound to this Settings on first render, and it stays
            /// bound until releaseGlRenderer returns it to the pool.
            /// </summary>
            public void render()
            {
                if (m_renderer == null)
                {
                    m_renderer = acquireRenderer(width, height);
                    m_renderer.setShader(this);
                }
                m_renderer.render();
            }

            /// <summary>
            /// Unbinds this Settings before pooling the renderer so that the next borrower does not
            /// render stale data, then clears the render warning.
            /// </summary>
            private void releaseGlRenderer()
            {
                if (m_renderer == null) return;
                m_renderer.setShader(null);
                releaseRenderer(m_renderer);
                m_renderer = null;
                status.clearWarning();
            }

            public void restart()
            {
                notInUsed();
            }

            public void notInUsed()
            {
                releaseGlRenderer();
            }

            /// <summary>
            /// Returns the renderer first, then lets same-size renderers drop the shader, and
            /// finally defers clearing of the status.
            /// </summary>
            public void Dispose()
            {
                notInUsed();
                disposeShader(shaderPath, width, height);
                status.deferredClear();
            }
        }
    }
}
