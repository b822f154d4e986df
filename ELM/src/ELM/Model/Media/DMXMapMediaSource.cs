/*
 * Renders a block of DMX channel values as a Width×Height 24-bit bitmap. In RGB mode each pixel
 * takes three channels; in dimmer mode each pixel takes one channel, shown as grey. Settings
 * travel inside the path string itself: pathForSettings writes them as XML after the "@dmxmap"
 * prefix, and the constructor parses them back. Each play() call reads the shared static
 * DMXBuffer, rebuilds the bitmap when it is missing or configure() changed the size, fills a byte
 * array row by row, copies it into the bitmap and signals Output. stop() and Dispose() release the
 * bitmap and leave a 1×1 placeholder in Output.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml;
using ELM.View;

namespace ELM.Model.Media
{
    public sealed class DMXMapMediaSource : MediaSource, IDisposable
    {
        public enum EMapType
        {
            RGB,
            Dimmer
        };

        public const string DMXMAP_PREFIX = "@dmxmap";

        /// <summary>
        /// The constructor strips the prefix and parses the remainder as XML. On any parse failure
        /// the error goes to m_status and the transform source is never created, so
        /// ConfigurationData, Transform and RemotelyControllable return null. loadBitmap then
        /// refuses to run because Status.HasErrors.
        /// </summary>
        public DMXMapMediaSource(string path, XmlNode config)
        {
            try
            {
                m_path = path;
                XmlDocument doc = new XmlDocument();
                // A path shorter than the prefix makes Substring throw here, and that lands in the
                // same error branch as malformed XML.
                doc.InnerXml = (m_path.Substring(DMXMAP_PREFIX.Length));
                XmlNode dmxMapNode = XmlHelpers.getMandatoryChild(doc, "dmxmap");
                UniverseOffset = XmlHelpers.getMandatoryAttributeAsInt(dmxMapNode, "universeOffset");
                Address = XmlHelpers.getMandatoryAttributeAsInt(dmxMapNode, "address");
                Width = XmlHelpers.getMandatoryAttributeAsInt(dmxMapNode, "width");
                Height = XmlHelpers.getMandatoryAttributeAsInt(dmxMapNode, "height");
                // When mapType is absent the map is treated as RGB.
                MapType = XmlHelpers.getOptionalAttributeAsEnum<EMapType>(dmxMapNode, "mapType", EMapType.RGB);
                // Output starts as a 1×1 placeholder until the first play() allocates a bitmap of
                // the real size.
                m_bitmapData = new BitmapData(new Bitmap(1, 1, PixelFormat.Format24bppRgb));
            }
            catch (Exception ex)
            {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Resources, "Invalid DMX map format", ex);
                m_bitmapData = new BitmapData(new Bitmap(1, 1, PixelFormat.Format24bppRgb));
                return;
            }
            m_bitmapTransformSource = new BitmapTransformSource(config, false);
        }

        /// <summary>
        /// This is the inverse of the constructor's parsing, and FilePath calls it so the path
        /// tracks settings changed in configure(). Address is written zero-based, as stored.
        /// </summary>
        public static string pathForSettings(int width, int height, int universeOffset, int address, EMapType mapType)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode dmxMapNode = XmlHelpers.createChild(doc, "dmxmap");
            XmlHelpers.setAttribute(dmxMapNode, "width", width);
            XmlHelpers.setAttribute(dmxMapNode, "height", height);
            XmlHelpers.setAttribute(dmxMapNode, "universeOffset", universeOffset);
            XmlHelpers.setAttribute(dmxMapNode, "address", address);
            XmlHelpers.setAttribute(dmxMapNode, "mapType", mapType.ToString());
            return DMXMAP_PREFIX + dmxMapNode.OuterXml;
        }

        /// <summary>
        /// DMXBuffer is shared by every instance. play() dereferences it without a check, so it
        /// must be assigned before any map plays.
        /// </summary>
        public static DMXUniversesBuffer DMXBuffer { get; set; }
        public int UniverseOffset { get; set; }
        /// <summary>
        /// Address is a zero-based channel index within the first universe used. configure() and
        /// Name present it one-based.
        /// </summary>
        public int Address { get; set; }
        public int Width { get; set; } = 1;
        public int Height { get; set; } = 1;
        public EMapType MapType { get; set; }

        // MediaSource implementation //////////////////////////////////////////////////////////////////////////////////

        public XmlNode ConfigurationData => m_bitmapTransformSource?.ConfigurationData;
        public BitmapTransform Transform => m_bitmapTransformSource?.Transform;
        public RemotelyControllable RemotelyControllable => m_bitmapTransformSource?.RemotelyControllable;

        /// <summary>
        /// Allocates a blank bitmap at the current Width×Height, plus a byte array of stride×Height
        /// that play() fills. It does nothing if a bitmap already exists or an error is recorded,
        /// and it resets the status on success.
        /// </summary>
        private void loadBitmap()
        {
            if (m_bitmap != null || Status.HasErrors) return;
            try
            {
                m_bitmap = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
                m_bitmapData.Bitmap = m_bitmap;
                // Sizing by stride rather than Width*3 keeps the array in the bitmap's row layout,
                // which the x = pixelY * stride jumps in play() and the single Marshal.Copy depend
                // on.
                m_pixels = new byte[BitmapHelpers.Stride(Width, m_bitmap.PixelFormat) * Height];
                m_status.clear();
            }
            catch (Exception ex)
            {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Resources, "Failed to load image", ex);
            }
        }
        private void unloadBitmap()
        {
            // Output gets a placeholder before the bitmap it holds is disposed.
            if (m_bitmap != null)
                m_bitmapData.Bitmap = new Bitmap(1, 1, PixelFormat.Format24bppRgb);
            m_bitmap?.Dispose();
            m_bitmap = null;
            // Clearing the array together with the bitmap keeps the two in step, so play()
            // reallocates both.
            m_pixels = null;
        }

        /// <summary>
        /// Address is shown one-based, so stored Address 0 appears as "addr=1".
        /// </summary>
        public string Name => string.Format(CultureInfo.InvariantCulture, "DMX map for " + MapType.ToString() + " universe={0} addr={1}", UniverseOffset, Address + 1);

        public string FilePath => pathForSettings(Width, Height, UniverseOffset, Address, MapType);

        public MediaSourceType Type => MediaSourceType.dmxMap;
        public MediaSourceSubType SubType => MediaSourceSubType.capture;

        public bool CanConfigure => true;
        /// <summary>
        /// The dialog edits a one-based address, converted back at 118. Setting m_sizeInvalidated
        /// makes the next play() rebuild the bitmap at the new size rather than here.
        /// </summary>
        public void configure()
        {
            var window = new View.Media.DMXMapMediaSourceConfigWindow();
            window.Result.Width = Width;
            window.Result.Height = Height;
            window.Result.UniverseOffset = UniverseOffset;
            window.Result.Address = Address + 1;
            window.Result.MapType = MapType;
            if (!(bool)window.ShowDialog())
                return;

            Width = window.Result.Width;
            Height = window.Result.Height;
            UniverseOffset = window.Result.UniverseOffset;
            Address = window.Result.Address - 1;
            MapType = window.Result.MapType;
            m_sizeInvalidated = true;
            DimensionsChange?.Invoke(this);
            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        public Size Dimensions => new Size(Width, Height);
        public int DurationMs => 0;
        public int PositionMs => 0;
        public SubsystemStatus Status => m_status;
        public bool IsErrorRecoverable => false;

        public event MediaSourceThumbnailChangeHandler ThumbnailChange;
        public event MediaSourceDimensionsChangeHandler DimensionsChange;
        public event MediaSourceRestartedHandler Restarted;
        public event EventHandler ConfigurationChanged;

        public System.Windows.Media.Imaging.BitmapSource Thumbnail => null;

        public double PlayActivation { get; set; }
        public bool HasAudio => false;
        public bool AudioMuted { get; set; }
        public double RequestedPlayRate { get => 1.0; set { } }
        public double EffectivePlayRate => RequestedPlayRate;

        public void syncTimeWith(MediaSource other) { }

        /// <summary>
        /// Each call checks that the buffer can supply every pixel, rebuilds the bitmap if needed,
        /// and fills the pixels universe by universe starting at UniverseOffset and Address. It
        /// then copies the result to the bitmap and fires a data change.
        /// </summary>
        public void play()
        {
            m_isPlaying = true;
            m_bitmapTransformSource?.evaluate();

            var buffer = DMXBuffer;
            int pixelCount = Width * Height;
            int x = 0;
            int u = UniverseOffset;
            int c = Address;
            int pixelX = 0;
            int pixelY = 0;
            int stride = BitmapHelpers.Stride(Width, PixelFormat.Format24bppRgb);

            int elementsPerPixel = (MapType == EMapType.RGB) ? 3 : 1;
            // An RGB universe holds 512/3 = 170 whole pixels, leaving two channels unused. A
            // dimmer universe holds 512 pixels.
            int elementsPerUniverse = 512 / elementsPerPixel;

            // Simulate all data transfer, to check for errors and write warning messages
            int totalElements = (int)Math.Ceiling((pixelCount + (double)c / (double)elementsPerPixel) / elementsPerUniverse) + u;
            // totalElements counts the universes needed, including the offset. For example, an RGB
            // map of 10×20 = 200 pixels at Address 30 gives 30/3 = 10, and ceil((200+10)/170) = 2,
            // plus UniverseOffset 1 makes 3. The buffer must then offer at least 3 usable
            // universes. On failure the previous frame is re-signalled unchanged.
            if ((totalElements) > buffer.NbUsableUniverses)
            {
                Status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.Resources, View.Localizer.T("No more DMX universes available on the DMX output", "No more DMX universes available on the DMX output ({0})", buffer.NbUsableUniverses), "");
                m_bitmapData.fireDataChange();
                return;
            }
            // An inactive buffer also ends the frame early, with a warning and the old content.
            if (!buffer.IsActive)
            {
                Status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.Resources, View.Localizer.T("No active DMX universes on the DMX output", "No active DMX universes on the DMX output"), "");
                m_bitmapData.fireDataChange();
                return;
            }

            // Draw
            if (m_sizeInvalidated || m_bitmap == null)
            {
                // Unloading first is required, because loadBitmap returns immediately while a
                // bitmap exists. This path also runs after stop() has released the bitmap.
                unloadBitmap();
                loadBitmap();
                m_sizeInvalidated = false;
            }
            // If loadBitmap failed, both locals are null and the frame ends without firing a data
            // change.
            var bitmap = m_bitmap;
            var pixels = m_pixels;
            if (bitmap == null || pixels == null)
                return;

            if (MapType == EMapType.RGB)
            {
                // Lit the RGB map pixels using the whole DMX buffer
                for (int i = 0; i < pixelCount; i++)
                {
                    // This wraps to the next universe when fewer than three channels remain, so
                    // one pixel's R, G and B never straddle universes. For example, c = 510 wraps,
                    // leaving channels 510 and 511 unused.
                    if (c + 2 > 511) // 510+1 : check if R,G and B are in the same universe
                    {
                        c = 0;
                        u++;
                    }
                    // Channels arrive as R, G, B but are stored at x+2, x+1, x+0, because 24bpp
                    // bitmap memory holds each pixel as B, G, R.
                    pixels[x + 2] = buffer.value(u, c++);
                    pixels[x + 1] = buffer.value(u, c++);
                    pixels[x + 0] = buffer.value(u, c++);

                    pixelX++;
                    x += 3;
                    // At the end of a row, x jumps to the next row's start by stride, skipping any
                    // padding bytes after the last pixel.
                    if (pixelX == Width)
                    {
                        pixelX = 0;
                        pixelY++;
                        x = pixelY * stride;
                    }
                }
            }
            else
            {
                // Lit the Dimmer map pixels using the whole DMX buffer
                for (int i = 0; i < pixelCount; i++)
                {
                    // One channel per pixel, so the wrap happens only after channel 511 has been
                    // used.
                    if (c > 511) // 511+1 : check if on more than 1 DMX universe
                    {
                        c = 0;
                        u++;
                    }
                    // B&W = Grey Levels
                    pixels[x] = pixels[x + 1] = pixels[x + 2] = buffer.value(u, c++);

                    pixelX++;
                    x += 3;
                    if (pixelX == Width)
                    {
                        pixelX = 0;
                        pixelY++;
                        x = pixelY * stride;
                    }
                }
            }

            // A successful frame clears the universe warnings set by earlier frames.
            Status.clearWarning();

            var rect = new Rectangle(0, 0, Width, Height);
            // The whole padded array is copied in one call. This relies on BitmapHelpers.Stride
            // matching the stride of the locked bitmap.
            var bitmapData = m_bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            Marshal.Copy(pixels, 0, bitmapData.Scan0, pixels.Length);
            m_bitmap.UnlockBits(bitmapData);
            m_bitmapData.fireDataChange();
        }
        /// <summary>
        /// Only the transform is re-evaluated; the bitmap and its pixels are kept.
        /// </summary>
        public void restart()
        {
            m_isPlaying = false;
            m_bitmapTransformSource?.evaluate();
        }
        /// <summary>
        /// Releasing the bitmap here makes the next play() allocate a new one, and clearing
        /// warnings lets the next frame report afresh.
        /// </summary>
        public void stop()
        {
            m_isPlaying = false;
            unloadBitmap();
            Status.clearWarning();
        }
        public bool IsPlaying => m_isPlaying;
        public BitmapData Output => m_bitmapData;
        /// <summary>
        /// The requested size is ignored. Allocation happens in play(), not here.
        /// </summary>
        public BitmapData acquireOutput(int width, int height)
        {
            return Output;
        }

        public void releaseNotNeededOutputs(System.Collections.Generic.List<Size> remainingOutputSizes)
        {
        }

        /// <summary>
        /// Clears errors as well, then swaps in the placeholder and disposes the bitmap.
        /// </summary>
        public void Dispose()
        {
            m_status.clear();
            unloadBitmap();
        }

        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
        }

        // MediaSource implementation //////////////////////////////////////////////////////////////////////////////////

        private bool m_isPlaying;
        private BitmapData m_bitmapData;
        private string m_path;
        private Bitmap m_bitmap;
        private byte[] m_pixels;
        private bool m_sizeInvalidated;
        private BitmapTransformSource m_bitmapTransformSource;
        private SubsystemStatus m_status = new SubsystemStatus();
    }
}
