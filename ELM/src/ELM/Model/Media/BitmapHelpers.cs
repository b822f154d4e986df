/*
 * Static GDI+ and WPF imaging helpers for loading images from files or bytes, converting between
 * BitmapSource and Bitmap, resizing, changing pixel format, applying colour matrices, copying raw
 * pixels, computing stride, applying EXIF orientation and saving JPEGs. The GDI+ loaders always
 * return a converted or copied bitmap so the source stream can be closed. The colour filters all
 * go through bitmapApplyColormatrix, and the raw-copy helpers use RtlCopyMemory with a byte count
 * of stride times height.
 */
namespace ELM.Model.Media;

using System;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

using ELM.View;

using static ELM.Model.Constants;

public class BitmapHelpers
{
    /// <summary>
    /// Raw block copy with no bounds checks, so callers must size the destination for the byte
    /// count they pass.
    /// </summary>
    [DllImport("Kernel32.dll", EntryPoint = "RtlCopyMemory")]
    private static extern void CopyMemory(IntPtr Destination, IntPtr a, int b);

    /// <summary>
    /// Releases the GDI bitmap handle created by Bitmap.GetHbitmap in convertToBitmapSource.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(IntPtr hObject);

    public static BitmapSource bitmapSourceFromFile(string path, int width)
    {
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = fs;
            image.DecodePixelWidth = width;
            // OnLoad decodes everything during EndInit, so the image survives disposal of the
            // stream, and Freeze makes it usable from other threads. With only DecodePixelWidth
            // set, the height follows the aspect ratio.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
    }

    /// <summary>
    /// Same steps as bitmapSourceFromFile, but decoding an in-memory encoded image.
    /// </summary>
    public static BitmapSource bitmapSourceFromBytes(byte[] bytes, int width)
    {
        using (var fs = new MemoryStream(bytes))
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = fs;
            image.DecodePixelWidth = width;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
    }

    public static System.Drawing.Size restrainSize(int width, int height, int maxSize)
    {
        // When both sides are already within the limit, the size is returned unchanged.
        if (width <= maxSize && height <= maxSize)
        {
            return new System.Drawing.Size(width, height);
        }

        double ratio = (double)width / height;

        int outWidth = 1;
        int outHeight = 1;

        // Example: 4000×3000 with maxSize 1000 gives 1000×750, and 3000×4000 takes the other
        // branch to give 750×1000.
        if (width > height)
        {
            outWidth = Math.Min(maxSize, width);
            outHeight = Math.Max(1, (int)((double)outWidth / ratio));
        }
        else
        {
            // Square input also lands here, so 2000×2000 with maxSize 500 gives 500×500.
            outHeight = Math.Min(maxSize, height);
            outWidth = Math.Max(1, (int)((double)outHeight * ratio));
        }

        return new System.Drawing.Size(outWidth, outHeight);
    }
    public static void applyColorFilter(ref BitmapSource source, System.Drawing.Color colorFilter)
    {
        // Pure white is the identity filter, so the conversion round trip is skipped.
        if (colorFilter.R != 255 || colorFilter.G != 255 || colorFilter.B != 255)
        {
            using (var bitmap = convertToBitmap(source))
            using (var newBitmap = BitmapHelpers.bitmapColorFilter(bitmap, colorFilter))
            {
                // The result keeps the original pixel width; convertToBitmapSource derives the
                // height from the aspect ratio.
                source = convertToBitmapSource(newBitmap, bitmap.Width);
            }
        }
    }

    public static Bitmap convertToBitmap(BitmapSource source)
    {
        // 32-bit sources map to ARGB, and every other bit depth maps to 24-bit RGB.
        var format = source.Format.BitsPerPixel == 32 ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb;
        var bitmap = new Bitmap(source.PixelWidth, source.PixelHeight, format);
        var data = bitmap.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size), ImageLockMode.WriteOnly, format);
        // Int32Rect.Empty copies the full source into a buffer sized as the locked stride times
        // height.
        source.CopyPixels(System.Windows.Int32Rect.Empty, data.Scan0, data.Height * data.Stride, data.Stride);
        bitmap.UnlockBits(data);

        return bitmap;
    }

    public static BitmapSource convertToBitmapSource(Bitmap bitmap, int width)
    {
        // Example: a 1920×1080 bitmap with width 480 gives h = 270, and the result is never
        // shorter than 1 pixel.
        var ratio = (double)bitmap.Width / (double)bitmap.Height;
        var w = width;
        var h = Math.Max(1, (int)((double)w / ratio));

        var handle = IntPtr.Zero;
        try
        {
            // GetHbitmap creates a GDI object outside the garbage collector; the finally block
            // deletes it even when conversion throws.
            handle = bitmap.GetHbitmap();

            var image = Imaging.CreateBitmapSourceFromHBitmap(
            handle,
            IntPtr.Zero,
            new System.Windows.Int32Rect(0, 0, bitmap.Width, bitmap.Height),
            BitmapSizeOptions.FromWidthAndHeight(w, h));

            image.Freeze();

            return image;
        }
        finally
        {
            if (handle != IntPtr.Zero)
            {
                DeleteObject(handle);
            }
        }
    }

    public static Bitmap fromFile(string path, PixelFormat desiredFormat = PixelFormat.Format24bppRgb)
    {
        using (var fs = File.OpenRead(path))
        {
            // The bitmap is returned only after being converted or copied, so it no longer needs
            // the stream that is closed at the end.
            Bitmap bitmap = (Bitmap)Bitmap.FromStream(fs);
            // Matching formats are copied byte for byte, and any other format is redrawn into a
            // new bitmap of the desired format.
            Bitmap tbitmap = bitmap.PixelFormat != desiredFormat ? convertToFormat(bitmap, desiredFormat) : cloneBitmap(bitmap);
            bitmap.Dispose();
            bitmap = tbitmap;

            return bitmap;
        }
    }

    public static Bitmap? fromBytes(byte[] bytes, PixelFormat desiredFormat = PixelFormat.Format24bppRgb)
    {
        // Null or empty input returns null instead of reaching the decoder.
        if (bytes == null || bytes.Length == 0)
        {
            return null;
        }

        using (var fs = new MemoryStream(bytes))
        {
            Bitmap bitmap = (Bitmap)Bitmap.FromStream(fs);
            Bitmap tbitmap = bitmap.PixelFormat != desiredFormat ? convertToFormat(bitmap, desiredFormat) : cloneBitmap(bitmap);
            bitmap.Dispose();
            bitmap = tbitmap;

            return bitmap;
        }
    }

    public static Bitmap fromFileAutoOrient(string path, PixelFormat desiredFormat = PixelFormat.Format24bppRgb)
    {
        using (var fs = File.OpenRead(path))
        {
            Image bitmap = Image.FromStream(fs);
            // Rotation and flip are applied to the decoded pixels before format conversion.
            orientImageFromMetaData(bitmap);
            Bitmap tbitmap = bitmap.PixelFormat != desiredFormat ? convertToFormat(bitmap, desiredFormat) : cloneBitmap((Bitmap)bitmap);
            bitmap.Dispose();
            bitmap = tbitmap;

            return (Bitmap)bitmap;
        }
    }

    public static Bitmap resize(System.Drawing.Image bitmap, int newWidth, int newHeight)
    {
        // Keeps the source pixel format and stretches to the new size without preserving aspect
        // ratio.
        var resizedbitmap = new Bitmap(newWidth, newHeight, bitmap.PixelFormat);
        using (Graphics g = Graphics.FromImage(resizedbitmap))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            // SourceCopy overwrites destination pixels, alpha included, instead of blending onto
            // the blank bitmap.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.DrawImage(bitmap, 0, 0, resizedbitmap.Width, resizedbitmap.Height);
        }

        return resizedbitmap;
    }

    public static Bitmap resizeUniformFill(System.Drawing.Image bitmap, int newWidth, int newHeight, PixelFormat format)
    {
        var resizedbitmap = new Bitmap(newWidth, newHeight, format);

        double width, height;
        ViewConstants.computeSizeToFitIn((double)bitmap.Width / (double)bitmap.Height,
                                      newWidth, newHeight,
                                      out width, out height);

        // Grows the fitted size until it covers the target on both axes, then centres it so the
        // overflow is cropped evenly. For example, a fitted 400×225 inside 400×300 grows to about
        // 533×300 and is drawn at x ≈ -66.7.
        if (width < newWidth)
        {
            var factor = newWidth / width;
            width = newWidth;
            height = height * factor;
        }

        if (height < newHeight)
        {
            var factor = newHeight / height;
            height = newHeight;
            width = width * factor;
        }

        var posX = (newWidth - width) / 2.0;
        var posY = (newHeight - height) / 2.0;
        // Single-row or single-column sources are stretched over the whole target instead.
        if (bitmap.Width == 1 || bitmap.Height == 1)
        {
            posX = posY = 0;
            width = newWidth;
            height = newHeight;
        }

        RectangleF srcRect = new RectangleF(0, 0, bitmap.Width, bitmap.Height);
        RectangleF destRect = new RectangleF((float)posX, (float)posY, (float)width, (float)height);

        using (Graphics g = Graphics.FromImage(resizedbitmap))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.DrawImage(bitmap,
                        destRect,
                        srcRect,
                        System.Drawing.GraphicsUnit.Pixel);
        }

        return resizedbitmap;
    }

    public static Bitmap convertToFormat(Image bitmap, PixelFormat desiredFormat)
    {
        // Redraws at the same size into the desired format; the load helpers use it when the
        // decoded format differs.
        var convertedbitmap = new Bitmap(bitmap.Width, bitmap.Height, desiredFormat);
        using (Graphics g = Graphics.FromImage(convertedbitmap))
        {
            // don't set the interpolation mode when drawing thumbnail as the result
            // is then quite blurry
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.DrawImage(bitmap, 0, 0, convertedbitmap.Width, convertedbitmap.Height);
        }

        return convertedbitmap;
    }

    public static Bitmap bitmapColorFilter(Bitmap original, System.Drawing.Color filter)
    {
        // Each channel is multiplied by its filter component over 255, and alpha is untouched. For
        // example, filter (255, 128, 0) keeps red, roughly halves green and removes blue.
        var r = (float)filter.R / 255f;
        var g = (float)filter.G / 255f;
        var b = (float)filter.B / 255f;
        System.Drawing.Imaging.ColorMatrix cm = new System.Drawing.Imaging.ColorMatrix(new[]
        {
            new[] { r, 0, 0, 0, 0f },
            new[] { 0, g, 0, 0, 0f },
            new[] { 0, 0, b, 0, 0f },
            new[] { 0, 0, 0, 1f, 0f },
            new[] { 0, 0, 0, 0, 1f }
        });

        return bitmapApplyColormatrix(original, cm);
    }

    public static Bitmap bitmapGrayscale(Bitmap original)
    {
        // GDI+ multiplies the row vector (R, G, B, A, 1) by this matrix, so every output channel
        // becomes 0.3 R + 0.59 G + 0.11 B.
        System.Drawing.Imaging.ColorMatrix cm = new System.Drawing.Imaging.ColorMatrix(new[]
           {
        new[] { .3f, .3f, .3f, 0f, 0f },
        new[] { .59f, .59f, .59f, 0f, 0f },
        new[] { .11f, .11f, .11f, 0f, 0f },
        new[] { 0f, 0f, 0f, 1f, 0f },
        new[] { 0f, 0f, 0f, 0, 1f }
        });

        return bitmapApplyColormatrix(original, cm);
    }

    public static Bitmap bitmapInvertColors(Bitmap original)
    {
        // Negates each colour channel and adds 1 through the translation row, giving out = 1 - in;
        // alpha is kept.
        System.Drawing.Imaging.ColorMatrix cm = new System.Drawing.Imaging.ColorMatrix(new[]
        {
            new[] { -1f, 0f, 0f, 0f, 0f },
            new[] { 0, -1f, 0, 0f, 0f },
            new[] { 0, 0, -1f, 0f, 0f },
            new[] { 0f, 0f, 0f, 1f, 0f },
            new[] { 1f, 1f, 1f, 0f, 1f }
        });

        return bitmapApplyColormatrix(original, cm);
    }

    public static Bitmap bitmapApplyColormatrix(Bitmap original, System.Drawing.Imaging.ColorMatrix matrix)
    {
        // The result has the original's size and pixel format, and SourceCopy stops the
        // transformed alpha from blending with the empty target.
        Bitmap newBitmap = new Bitmap(original.Width, original.Height, original.PixelFormat);
        using (Graphics g = Graphics.FromImage(newBitmap))
        {
            System.Drawing.Imaging.ImageAttributes attributes = new System.Drawing.Imaging.ImageAttributes();
            attributes.SetColorMatrix(matrix);
            g.CompositingMode = CompositingMode.SourceCopy;
            g.DrawImage(original, new System.Drawing.Rectangle(0, 0, original.Width, original.Height), 0, 0, original.Width, original.Height, GraphicsUnit.Pixel, attributes);
        }

        return newBitmap;
    }

    public static Bitmap cloneBitmap(Bitmap source)
    {
        // Both bitmaps share size and format, and hence stride, so one copy of stride × height
        // bytes duplicates the pixel data, padding included.
        var clone = new Bitmap(source.Width, source.Height, source.PixelFormat);
        var cloneData = clone.LockBits(new System.Drawing.Rectangle(0, 0, clone.Width, clone.Height), ImageLockMode.WriteOnly, clone.PixelFormat);
        var sourceData = source.LockBits(new System.Drawing.Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, source.PixelFormat);
        CopyMemory(cloneData.Scan0, sourceData.Scan0, Math.Abs(sourceData.Stride) * sourceData.Height);
        clone.UnlockBits(cloneData);
        source.UnlockBits(sourceData);

        return clone;
    }

    /// <summary>
    /// The destination must have the source's width, height and pixel format, because the byte
    /// count comes from the source alone.
    /// </summary>
    public static void copyPixelsToSameSizeAndFormat(Bitmap source, Bitmap destination)
    {
        var cloneData = destination.LockBits(new System.Drawing.Rectangle(0, 0, destination.Width, destination.Height), ImageLockMode.WriteOnly, destination.PixelFormat);
        var sourceData = source.LockBits(new System.Drawing.Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, source.PixelFormat);
        CopyMemory(cloneData.Scan0, sourceData.Scan0, Math.Abs(sourceData.Stride) * sourceData.Height);
        destination.UnlockBits(cloneData);
        source.UnlockBits(sourceData);
    }

    /// <summary>
    /// destData must point to at least |stride| × height bytes laid out with the source's stride.
    /// </summary>
    public static void copyPixelsToSameSizeAndFormat(Bitmap source, IntPtr destData)
    {
        var sourceData = source.LockBits(new System.Drawing.Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, source.PixelFormat);
        CopyMemory(destData, sourceData.Scan0, Math.Abs(sourceData.Stride) * sourceData.Height);
        source.UnlockBits(sourceData);
    }

    public static void copyPixelsToBgr24(Bitmap source, IntPtr destData)
    {
        // Locking as Format24bppRgb makes GDI+ deliver 3-byte B, G, R pixels with 4-byte-aligned
        // rows whatever the source format. The finally block unlocks even if the copy fails.
        var data = source.LockBits(new System.Drawing.Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            CopyMemory(destData, data.Scan0, Math.Abs(data.Stride) * data.Height);
        }
        finally
        {
            source.UnlockBits(data);
        }
    }

    public static int Stride(int width, PixelFormat format)
    {
        // GetPixelFormatSize returns bits per pixel. Rows are rounded up to a multiple of 4 bytes,
        // so width 101 at 24 bits gives 303 bytes, rounded to 304.
        int bytesPerPixel = Image.GetPixelFormatSize(format);

        return 4 * ((width * bytesPerPixel / 8 + 3) / 4);
    }

    // 0x112 EXIF Orientation;for jpeg !
    private const int exifOrientationID = 0x112;

    public static bool orientImageFromMetaData(System.Drawing.Image img)
    {
        // Returns false when the image carries no orientation tag.
        if (!((img as System.Drawing.Image).PropertyIdList.Contains(exifOrientationID)))
            return false;

        var prop = img.GetPropertyItem(exifOrientationID);
        // Orientation values: 3 and 4 turn 180°, 5 and 6 turn 90°, 7 and 8 turn 270°, and 2, 4, 5
        // and 7 also mirror horizontally. Value 1 and any other value leave the image unchanged
        // and return false.
        int val = System.BitConverter.ToUInt16(prop.Value, 0);
        var rot = System.Drawing.RotateFlipType.RotateNoneFlipNone;

        if (val == 3 || val == 4)
            rot = System.Drawing.RotateFlipType.Rotate180FlipNone;
        else if (val == 5 || val == 6)
            rot = System.Drawing.RotateFlipType.Rotate90FlipNone;
        else if (val == 7 || val == 8)
            rot = System.Drawing.RotateFlipType.Rotate270FlipNone;

        if (val == 2 || val == 4 || val == 5 || val == 7)
            rot |= System.Drawing.RotateFlipType.RotateNoneFlipX;

        if (rot != System.Drawing.RotateFlipType.RotateNoneFlipNone)
        {
            // The tag is removed so that a later reader cannot apply the orientation a second time
            // to pixels that are already rotated.
            img.RemovePropertyItem(exifOrientationID);
            img.RotateFlip(rot);
            return true;
        }

        return false;
    }

    /// <summary>
    /// quality is passed as the JPEG encoder's Quality parameter, normally 0 to 100.
    /// </summary>
    public static void saveJpeg(System.Drawing.Image image, string destPath, long quality)
    {
        ImageCodecInfo encoderInfo = GetEncoder(ImageFormat.Jpeg);

        // Create an Encoder object based on the GUID
        // for the Quality parameter category.
        System.Drawing.Imaging.Encoder qualityEncoder = System.Drawing.Imaging.Encoder.Quality;
        EncoderParameters encoderParameters = new EncoderParameters(1);
        EncoderParameter encoderParameter = new EncoderParameter(qualityEncoder, quality);

        encoderParameters.Param[0] = encoderParameter;
        image.Save(destPath, encoderInfo, encoderParameters);
    }


    // Returns the image codec for the given image format
    private static System.Drawing.Imaging.ImageCodecInfo GetEncoder(System.Drawing.Imaging.ImageFormat format)
    {
        // Get image codecs for all image formats
        ImageCodecInfo[] codecs = System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders();

        // Find the correct image codec
        foreach (ImageCodecInfo codec in codecs)
        {
            if (codec.FormatID == format.Guid)
                return codec;
        }
        // Returns null when no codec's FormatID matches, and saveJpeg passes that result straight
        // to Image.Save.
        return null;
    }
}
