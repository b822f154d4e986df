/*
 * Renders a configurable text string, scrolling or still, into one 24-bit bitmap per requested
 * output size, which other parts of the program subscribe to. The source is stored as a path
 * string: a fixed prefix followed by settings XML. configureFromString turns that string into an
 * animation configuration, and pathForSettings writes it back. acquireOutput and
 * releaseNotNeededOutputs keep a list of TextSettings, one per size, which is replaced as a whole
 * under a lock rather than edited in place. play then asks each subscribed output to draw one
 * frame, and a 150-pixel thumbnail is redrawn whenever the text, font or color changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml;
using ELM.Model.Media.Anim;
using ELM.View;

namespace ELM.Model.Media
{
    public sealed class TextMediaSource : MediaSource, IDisposable
    {
        /// <summary>
        /// Holds the error set when the settings string cannot be parsed; it is cleared after a
        /// successful load and on Dispose.
        /// </summary>
        private SubsystemStatus m_status = new SubsystemStatus();
        public static string TEXT_PREFIX = "anim:svg|";

        public TextMediaSource(string path, string name)
        {
            m_originalPath = path;
            // A 10x10 placeholder, so Output returns a usable object before any output size has
            // been acquired; the first acquireOutput later points it at a real bitmap.
            m_firstData = new BitmapData(new Bitmap(10, 10, PixelFormat.Format24bppRgb));

            configureFromString(path);
        }

        /// <summary>
        /// Inverse of configureFromString: the configuration is saved into a "settings" element,
        /// remote settings go into an optional "Remote" child, and the element's XML is appended to
        /// TEXT_PREFIX.
        /// </summary>
        private static string pathForSettings(Configuration configuration, RemotelyControllable remote)
        {
            XmlDocument doc  = new XmlDocument();
            XmlNode node     = XmlHelpers.createChild(doc, "settings");

            configuration?.save(node);

            remote?.save(XmlHelpers.createChild(node, "Remote"));

            return TEXT_PREFIX + node.OuterXml;
        }

        public XmlNode ConfigurationData { get { return null; } }
        public BitmapTransform Transform { get { return null; } }
        public RemotelyControllable RemotelyControllable { get; private set; }

        private string       m_originalPath;
        private string       m_path;
        private bool         m_configured;

        private void configureFromString(string value)
        {
            m_path       = value;

            try
            {
                // The prefix is dropped by length alone and its content is not checked. A string
                // shorter than the prefix throws here and lands in the catch below.
                value        = value.Substring(TEXT_PREFIX.Length);

                XmlDocument doc     = new XmlDocument();
                doc.InnerXml        = value;

                // A missing "settings" element fails the whole load; m_configured then stays
                // false, and FilePath keeps returning the path as given.
                XmlNode root        = doc.getMandatoryChild("settings");

                m_configuration = new Configuration();
                m_configuration.Size2     = new Configuration.DoubleProperty(){DisplayName = new LocalizedString("Stretch"),     Min = 1, Max = 15, Value = 8};
                m_configuration.Size3     = new Configuration.DoubleProperty(){DisplayName = new LocalizedString("Squeeze"),     Min = 1, Max = 15, Value = 8};
                m_configuration.Size4     = new Configuration.DoubleProperty(){DisplayName = new LocalizedString("Offset Right"), Min = -1, Max = 1, Value = 0};
                m_configuration.Size5     = new Configuration.DoubleProperty(){DisplayName = new LocalizedString("Offset Down"),  Min = -1, Max = 1, Value = 0};
                m_configuration.Direction = new Configuration.ChoiceProperty<Configuration.EDirection>()
                                            {
                                                DisplayName = new LocalizedString("Direction"),
                                                Value       = Configuration.EDirection.left,
                                                Values      = new Configuration.EDirection[]
                                                              {
                                                                  Configuration.EDirection.none,
                                                                  Configuration.EDirection.left,
                                                                  Configuration.EDirection.right,
                                                                  Configuration.EDirection.up,
                                                                  Configuration.EDirection.down
                                                              }.ToLocalized()
                                            };
                m_configuration.Rotation.IsEnabled = true;
                m_configuration.Text.IsEnabled     = true;
                m_configuration.FontFamily.IsEnabled = true;
                m_configuration.Colors.IsEnabled        = true;
                m_configuration.Colors.NeedToUpdateThumbnail = true;
                m_configuration.Colors.MinCount         = 1;
                m_configuration.Colors.MaxCount         = 1;
                m_configuration.Colors.DisplayName      = new LocalizedString("Color");
                m_configuration.Colors.Values = new Configuration.AnimationColor[]
                                                {
                                                    new Configuration.AnimationColor(System.Windows.Media.Colors.White)
                                                };
                m_configuration.ApplyFirstColorToThumbnail = true;
                m_configuration.Speed.IsEnabled = true;
                // The defaults are recorded before load, so whatever the stored XML leaves out
                // keeps the values set above.
                m_configuration.saveAsDefault();
                m_configuration.load(root);
                m_configuration.Colors.PropertyChanged += Colors_PropertyChanged;
                m_configuration.Text.PropertyChanged += Text_PropertyChanged;
                m_configuration.FontFamily.PropertyChanged += FontFamily_PropertyChanged;

                // Outputs that already exist get fresh bitmaps but keep their BitmapData objects,
                // so subscribers stay attached and only the bitmap behind the data changes.
                var newOutputSettings = new List<TextSettings>();
                lock (m_outputSettingsLock)
                {
                    foreach (var settings in m_outputSettings)
                    {
                        var newSettings = createSettings(settings.width, settings.height, m_configuration.Text.Value, m_configuration.FontFamily.Value);
                        newSettings.data   = settings.data;
                        newSettings.data.Bitmap = newSettings.bitmap;
                        newOutputSettings.Add(newSettings);
                    }
                    m_outputSettings = newOutputSettings;
                }
                updateThumbnail();

                // Built after the configuration is complete, since it wraps that configuration;
                // remote settings are applied only when a "Remote" child exists.
                RemotelyControllable = new RemotelyControllable(m_configuration);

                XmlNode remoteNode   = root.getOptionalChild("Remote");
                if (remoteNode != null)
                {
                    RemotelyControllable.load(remoteNode);
                }

                m_configured = true;
                m_status.clear();
            }
            catch (Exception e)
            {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.sourceCreationFailed, "Failed to create text", e);
            }
        }

        /// <summary>
        /// The white brush is replaced by the frame color on each render, and no font is created
        /// yet: render builds one on its first call.
        /// </summary>
        private TextSettings createSettings(int width, int height, string text, string fontFamily)
        {
            var settings = new TextSettings(){width = width, height = height, brush = new SolidBrush(Color.White)};
            settings.createBitmap();
            return settings;
        }

        /// <summary>
        /// Per-size render state: the bitmap, the Graphics drawing into it, the cached font and
        /// measured text size, and the scroll position, which persists between frames.
        /// </summary>
        public sealed class TextSettings : IDisposable
        {
            public int width, height;
            /// <summary>
            /// Typographic format, so MeasureString returns tight bounds and the centering math
            /// below is not thrown off by extra padding.
            /// </summary>
            private StringFormat format = StringFormat.GenericTypographic;
            private string text;
            private Font font;
            public Configuration configuration;
            public SolidBrush brush;
            private double scrollOffset;

            public Bitmap bitmap;
            private Graphics graphics;
            private SizeF textSize;

            public BitmapData data;

            public void createBitmap()
            {
                bitmap   = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                graphics = Graphics.FromImage(bitmap);
                // Single-bit-per-pixel text has no antialiasing, so glyph edges stay pure color on
                // the black background.
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixel;
                data     = new BitmapData(bitmap);
            }

            /// <summary>
            /// Changes the pixel font size one step at a time until the measured text height is
            /// close to the bitmap height. For example, with height 100 and a 100 px font measuring
            /// 115 px, incr is -1. The size then drops 99, 98, and so on, until the height is
            /// within 2 px of 100 or first falls below 100. The font from the crossing step is
            /// kept, so a growing font may end slightly taller than the bitmap.
            /// </summary>
            private void adjustFontSize()
            {
                var fontSize = font.Size;
                textSize = graphics.MeasureString(text, font, new PointF(), format);
                var incr = textSize.Height > height ? -1 : 1;
                var fontFamily = font.FontFamily;

                // The height > 1 guard stops the loop when the measurement collapses, since no
                // step would then move it toward the target.
                while (Math.Abs(textSize.Height - height) > 2 && textSize.Height > 1)
                {
                    fontSize += incr;
                    font?.Dispose();
                    font      = new Font(fontFamily, fontSize, GraphicsUnit.Pixel);
                    textSize = graphics.MeasureString(text, font, new PointF(), format);
                    if ((incr > 0 && textSize.Height > height) || (incr < 0 && textSize.Height < height))
                    {
                        break;
                    }
                }
            }

            public void render(string requestedText, string requestedFontFamily, System.Drawing.Color color, double speed, bool restartRequested)
            {
                // Remeasuring is costly, so the font is rebuilt and fitted only when the text or
                // family changes. The starting size equals the bitmap height in pixels.
                if (text != requestedText || font == null || font.FontFamily.Name != requestedFontFamily)
                {
                    text        = requestedText;
                    font?.Dispose();
                    font        = new Font(requestedFontFamily, height, GraphicsUnit.Pixel);
                    adjustFontSize();
                }

                // Each pair of factors comes from one property value passed with opposite signs:
                // Stretch (Size2) yields sX and sY, and Squeeze (Size3) yields xR and xS.
                var sX = Constants.zoomToScale(0.5 * -Constants.scale(configuration.Size2.Value, configuration.Size2.Min, configuration.Size2.Max, -10, 10));
                var sY = Constants.zoomToScale(0.5 *  Constants.scale(configuration.Size2.Value, configuration.Size2.Min, configuration.Size2.Max, -10, 10));
                var xR = Constants.zoomToScale(0.5 * -Constants.scale(configuration.Size3.Value, configuration.Size3.Min, configuration.Size3.Max, -10, 10));
                var xS = Constants.zoomToScale(0.5 *  Constants.scale(configuration.Size3.Value, configuration.Size3.Min, configuration.Size3.Max, -10, 10));

                graphics.Clear(Color.Black);
                // Transforms are rebuilt every frame. Without the reset, the appended matrices
                // would pile up from one frame to the next.
                graphics.ResetTransform();

                float x = 0;
                float y = 0;
                if (configuration.Direction.Value == Configuration.EDirection.left || configuration.Direction.Value == Configuration.EDirection.right)
                {
                    // speed is the per-frame fraction from play. At rate 1 and 50 fps it is 0.02,
                    // so the offset grows by 4 * sY per frame.
                    scrollOffset += 200 * sY * speed;
                    // The offset wraps once the text has travelled its own width plus the scaled
                    // frame width, so it fully leaves before re-entering. A restart request also
                    // resets it.
                    if (scrollOffset >= textSize.Width + width * sY || restartRequested)
                    {
                        scrollOffset = 0;
                    }

                    y = height / 2 - textSize.Height / 2f;
                    if (configuration.Direction.Value == Configuration.EDirection.left)
                    {
                        // Leftward text starts at the scaled right edge and moves left; rightward
                        // text starts one text width left of the origin and moves right.
                        x        = (float)(width * sY - scrollOffset);
                    }
                    else
                    {
                        x        = (float)(scrollOffset - textSize.Width);
                    }

                    // Size4 and Size5 lie in -1..1 and shift the text by up to half the text size
                    // plus half the scaled frame size. Because each transform is appended, the
                    // later scales also act on this shift.
                    graphics.TranslateTransform((float)(configuration.Size4.Value * (textSize.Width / 2 + sY * width / 2)), (float)(configuration.Size5.Value * (textSize.Height / 2 + xS * height / 2)), System.Drawing.Drawing2D.MatrixOrder.Append);
                    // The horizontal scale is applied about the origin, while the vertical scale
                    // below is applied about the bitmap center by translating there and back.
                    graphics.ScaleTransform((float)sX, 1, System.Drawing.Drawing2D.MatrixOrder.Append);
                    graphics.TranslateTransform(width / -2f, height / -2f, System.Drawing.Drawing2D.MatrixOrder.Append);
                    graphics.ScaleTransform(1, (float)xR, System.Drawing.Drawing2D.MatrixOrder.Append);
                    graphics.TranslateTransform(width / 2f, height / 2f, System.Drawing.Drawing2D.MatrixOrder.Append);
                }
                else if (configuration.Direction.Value == Configuration.EDirection.up || configuration.Direction.Value == Configuration.EDirection.down)
                {
                    scrollOffset += 200 * xS * speed;

                    x = width / 2 - textSize.Width / 2;
                    if (configuration.Direction.Value == Configuration.EDirection.up)
                    {
                        // Up and down use the same wrap distance: the text height plus the scaled
                        // frame height.
                        if (scrollOffset >= textSize.Height + height * xS || restartRequested)
                        {
                            scrollOffset = 0;
                        }

                        y = (float)(height * xS - scrollOffset);
                    }
                    else
                    {
                        if (scrollOffset >= textSize.Height + height * xS || restartRequested)
                        {
                            scrollOffset = 0;
                        }

                        y = (float)(scrollOffset - textSize.Height);
                    }

                    graphics.TranslateTransform((float)(configuration.Size4.Value * (textSize.Width / 2 + sY * width / 2)), (float)(configuration.Size5.Value * (textSize.Height / 2 + xS * height / 2)), System.Drawing.Drawing2D.MatrixOrder.Append);
                    // The roles swap from the horizontal case: vertical scaling about the origin,
                    // horizontal scaling about the center.
                    graphics.ScaleTransform(1, (float)xR, System.Drawing.Drawing2D.MatrixOrder.Append);
                    graphics.TranslateTransform(width / -2f, height / -2f, System.Drawing.Drawing2D.MatrixOrder.Append);
                    graphics.ScaleTransform((float)sX, 1, System.Drawing.Drawing2D.MatrixOrder.Append);

                    graphics.TranslateTransform(width / 2f, height / 2f, System.Drawing.Drawing2D.MatrixOrder.Append);
                }
                else
                {
                    // With no direction, the text is centered, and both scales act about the
                    // bitmap center.
                    x = width / 2 - textSize.Width / 2;
                    y = height / 2 - textSize.Height / 2;

                    graphics.TranslateTransform((float)(configuration.Size4.Value * (textSize.Width / 2 + sY * width / 2)), (float)(configuration.Size5.Value * (textSize.Height / 2 + xS * height / 2)), System.Drawing.Drawing2D.MatrixOrder.Append);

                    graphics.TranslateTransform(width / -2f, height / -2f, System.Drawing.Drawing2D.MatrixOrder.Append);
                    graphics.ScaleTransform((float)sX, (float)xR, System.Drawing.Drawing2D.MatrixOrder.Append);
                    graphics.TranslateTransform(width / 2f, height / 2f, System.Drawing.Drawing2D.MatrixOrder.Append);
                }

                // Rotation is appended last, so it turns the already scaled and offset text about
                // the bitmap center.
                if (configuration.Rotation.IsEnabled && configuration.Rotation.Value != 0)
                {
                    graphics.TranslateTransform(width / -2f, height / -2f, System.Drawing.Drawing2D.MatrixOrder.Append);
                    graphics.RotateTransform((float)configuration.Rotation.Value, System.Drawing.Drawing2D.MatrixOrder.Append);
                    graphics.TranslateTransform(width / 2f, height / 2f, System.Drawing.Drawing2D.MatrixOrder.Append);
                }

                brush.Color = color;
                graphics.DrawString(text, font, brush, new PointF(x, y), format);

                // Tells subscribers of this output's BitmapData that a new frame is in the bitmap.
                data.fireDataChange();
            }

            public void Dispose()
            {
                // The graphics object is disposed only together with the bitmap. Setting bitmap to
                // null stops a second Dispose from reaching them again.
                if (bitmap != null)
                {
                    graphics.Dispose();
                    bitmap.Dispose();
                    bitmap    = null;
                }
                font?.Dispose();
                brush?.Dispose();
            }
        };

        private void Colors_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes to color values refresh the thumbnail; other property notifications
            // from the color list are ignored.
            if (e.PropertyName != "ValueAt")
            {
                return;
            }

            updateThumbnail();
        }

        private void FontFamily_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            updateThumbnail();
        }

        private void Text_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            updateThumbnail();
        }

        /// <summary>
        /// Produces a settings path holding only text and font family, with no remote section;
        /// every other value takes its default when the path is loaded.
        /// </summary>
        public static string create(string text, string fontFamily)
        {
            Configuration configuration = new Configuration();
            configuration.Text.IsEnabled = true;
            configuration.FontFamily.IsEnabled = true;
            configuration.Text.Value = text;
            configuration.FontFamily.Value = fontFamily;
            return pathForSettings(configuration, null);
        }

        public static string configure(string text, string fontFamily)
        {
            var win = new View.Media.TextMediaSourceConfigWindow(new Configuration());
            win.Result.Configuration.Text.IsEnabled = true;
            win.Result.Configuration.FontFamily.IsEnabled = true;
            win.Result.Configuration.Text.Value = text;
            win.Result.Configuration.FontFamily.Value = fontFamily;
            // Only an explicit false from the dialog cancels and returns null. Otherwise the
            // edited configuration is turned into a path.
            if (win.ShowDialog() == false)
            {
                return null;
            }

            return pathForSettings(win.Result.Configuration, null);
        }

        public double PlayActivation { get; set; }

        public bool HasAudio { get {return false; } }
        public bool AudioMuted {get; set; }

        private double    m_playRate     = 1;
        public double     RequestedPlayRate
        {
            get { return m_playRate; }
            set { m_playRate = value; }
        }
        /// <summary>
        /// Combines the caller's rate with the configured speed; rate 1 at speed 2 gives 2.
        /// </summary>
        public double     EffectivePlayRate { get { return m_playRate * m_configuration.Speed.Value; } }
        public int        PositionMs  { get { return 0; } }

        public void syncTimeWith(MediaSource other)
        {
        }

        private bool m_isPlaying;

        public void play()
        {
            m_isPlaying = true;

            // The list reference is read once without the lock. Lists are replaced rather than
            // changed, so this snapshot cannot change while it is being iterated.
            var outputSettings = m_outputSettings;
            // Remote control is evaluated before drawing, so remote changes affect this frame.
            RemotelyControllable.evaluate();

            var playRate = EffectivePlayRate;
            foreach (var settings in outputSettings)
            {
                if (settings.data.HasDataSubscribers)
                {
                    // The per-frame speed divides the play rate by the limiter's maximum frame
                    // rate, so setFrameRateLimiter must have been called. Only outputs with
                    // subscribers draw, which saves work on unused sizes.
                    settings.render(settings.configuration.Text.Value, settings.configuration.FontFamily.Value, settings.configuration.Colors.ValueAt(0).GDIColor, playRate / m_frameLimiter.MaxFrameRate, m_restartRequested);
                }
            }
            // Cleared only after every output has seen it, so each output resets its scroll
            // exactly once.
            m_restartRequested = false;
        }

        private void updateThumbnail()
        {
            var size = 150;
            using (var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    // Integer division gives 150 / 4 = 37, so y = 75 - 18.5 - 3 = 53.5, placing
                    // one line of text near the vertical middle.
                    var fontSize = (float)(size / 4);
                    using (var font = new Font(m_configuration.FontFamily.Value, fontSize, GraphicsUnit.Pixel))
                    {
                        var y = size / 2 - fontSize / 2f - 3;
                        graphics.DrawString(m_configuration.Text.Value, font, new SolidBrush(m_configuration.Colors.ValueAt(0).GDIColor), new PointF(2, y));
                    }

                    m_thumbnail = BitmapHelpers.convertToBitmapSource(bitmap, size);
                }
            }

            // Listeners are told after m_thumbnail has been replaced, so they read the new image.
            ThumbnailChange?.Invoke(this);
        }

        private ELM.Model.Media.Anim.Configuration m_configuration;


        private bool m_restartRequested;


        /// <summary>
        /// The scroll reset takes effect on the next play, when every output sees the request.
        /// Unlike stop, restart also re-evaluates remote control right away.
        /// </summary>
        public void restart()
        {
            m_isPlaying = false;
            m_restartRequested = true;
            RemotelyControllable.evaluate();
        }

        public void stop()
        {
            m_isPlaying = false;
            m_restartRequested = true;
        }

        public bool IsPlaying { get { return m_isPlaying; } }

        private FrameRateLimiter      m_frameLimiter;

        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
            m_frameLimiter = limiter;
        }

        private BitmapSource m_thumbnail;


        public BitmapData        Output { get { return m_firstData; } }

        public BitmapData        acquireOutput(int width, int height)
        {
            // Requested sizes pass through the same 1280 restraint as in releaseNotNeededOutputs,
            // so the two agree on which output a size belongs to.
            computeOutputSize(ref width, ref height);

            var settings = m_outputSettings.FirstOrDefault(a=>a.width == width && a.height == height);

            if (settings == null)
            {
                var newSettings = createSettings(width, height, m_configuration.Text.Value, m_configuration.FontFamily.Value);
                newSettings.configuration  = m_configuration;
                settings                   = newSettings;
                // The first output takes over m_firstData, so whoever got Output earlier now
                // receives this output's frames.
                if (m_outputSettings.Count == 0)
                {
                    newSettings.data   = m_firstData;
                    m_firstData.Bitmap = newSettings.bitmap;
                }
                // Built on a copy and swapped in under the lock, keeping the copy-on-write rule
                // that play relies on.
                var newList                = new List<TextSettings>(m_outputSettings);
                newList.Add(newSettings);

                lock (m_outputSettingsLock)
                {
                    m_outputSettings       = newList;
                }
            }

            return settings.data;
        }

        /// <summary>
        /// Drops outputs that have no subscribers and whose restrained size is not in the remaining
        /// list. Sizes are restrained first, so an output is kept whenever any requested size maps
        /// to it.
        /// </summary>
        public void        releaseNotNeededOutputs(List<Size> remainingOutputSizes)
        {
            var oldList        = m_outputSettings;
            if (!oldList.Any())
            {
                return;
            }

            List<Size> sizes = remainingOutputSizes.Select(a =>
                                                           {
                                                               var newWidth = a.Width;
                                                               var newHeight = a.Height;
                                                               computeOutputSize(ref newWidth, ref newHeight);
                                                               return new Size(newWidth, newHeight);
                                                           })
                                                   .Distinct()
                                                   .ToList();
            foreach (var settings in oldList)
            {
                if (!settings.data.HasDataSubscribers)
                {
                    var size = new Size(settings.width, settings.height);
                    if (!sizes.Contains(size))
                    {
                        lock(m_outputSettingsLock)
                        {
                            // Copies the current list rather than oldList, so outputs added since
                            // the snapshot are not lost.
                            var newList = m_outputSettings.ToList();
                            newList.Remove(settings);
                            m_outputSettings = newList;
                            settings.Dispose();
                            // If the output behind Output was removed and others remain, Output
                            // moves to the first remaining one.
                            if (settings.data == m_firstData && m_outputSettings.Any())
                            {
                                m_firstData = (m_outputSettings.First() as TextSettings).data;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every requested size goes through Constants.restrainSize with the limit 1280, so the
        /// same rule applies wherever sizes are compared.
        /// </summary>
        private void        computeOutputSize(ref int width, ref int height)
        {
            Constants.restrainSize(ref width, ref height, 1280);
        }

        public event MediaSourceThumbnailChangeHandler ThumbnailChange;
        public event MediaSourceDimensionsChangeHandler DimensionsChange;

        public event MediaSourceRestartedHandler Restarted;

        public event EventHandler ConfigurationChanged;

        public void Dispose()
        {
            m_configuration?.Dispose();
            RemotelyControllable?.Dispose();
            // Disposes a copy of the list, so a replacement made meanwhile does not disturb the
            // loop.
            foreach (var output in new List<TextSettings>(m_outputSettings))
            {
                output.Dispose();
            }

            m_thumbnail = null;
            m_status.clear();
        }

        public string             Name
        {
            get
            {
                // Line breaks are removed so multi-line text gives a one-line name. Empty text
                // falls back to a fixed label.
                return (m_configuration.Text.Value != "" ? m_configuration.Text.Value.Replace(Environment.NewLine, "", StringComparison.Ordinal) : "Scrolling Text");
            }
        }
        /// <summary>
        /// The path is rebuilt from the current settings, so edits and remote settings survive a
        /// save. The original path is returned when the stored settings could not be loaded.
        /// </summary>
        public string             FilePath      { get { return m_configured ? pathForSettings(m_configuration, RemotelyControllable) : m_originalPath; } }
        public MediaSourceType    Type          { get { return MediaSourceType.text; } }
        public MediaSourceSubType SubType       { get { return MediaSourceSubType.file; } }
        public SubsystemStatus    Status        { get { return m_status; } }
        public bool               IsErrorRecoverable { get { return false; } }
        public BitmapSource       Thumbnail     { get { return m_thumbnail; } }
        public Size               Dimensions    { get { return new Size(width: 0, height: 0); } }
        public int                DurationMs    { get { return 0; } }
        public bool CanConfigure { get { return false; } }
        public void configure()
        {
        }

        /// <summary>
        /// Only ever replaced as a whole, never changed in place, so a reference a reader already
        /// holds stays stable.
        /// </summary>
        private List<TextSettings> m_outputSettings = new ();
        private object             m_outputSettingsLock = new ();
        /// <summary>
        /// The data returned by Output: the placeholder until the first acquireOutput, then the
        /// data of one live output.
        /// </summary>
        private BitmapData         m_firstData;
    }
}
