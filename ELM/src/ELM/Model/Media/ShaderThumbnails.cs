/*
 * Produces shader preview images, optionally in grayscale, through a thumbnail cache keyed by
 * shader path and decode width. The cache is given decode as the way to build an entry. decode
 * loads the shader's thumbnail bytes, turns any failure into null and hands the bytes to fromBytes
 * for conversion.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using ELM.Model.Media.GLSL;

namespace ELM.Model.Media
{
    public static class ShaderThumbnails
    {
        public static System.Windows.Media.ImageSource thumbnail(string shaderPath,
            bool grayscale, int decodeWidth = 128)
        {
            return thumbnail(ThumbnailCache.Shared, shaderPath, grayscale, decodeWidth);
        }

        public static System.Windows.Media.ImageSource thumbnail(ThumbnailCache cache,
            string shaderPath, bool grayscale, int decodeWidth = 128)
        {
            // A null cache or an empty path returns null without consulting the cache.
            if (cache == null || string.IsNullOrEmpty(shaderPath)) return null;
            // Distinct cache key for non-default decode widths, so they
            // don't share the entry of the default-size thumbnail.
            string key = decodeWidth == 128 ? shaderPath
                : shaderPath + "@" + decodeWidth;
            return cache.get(key, grayscale, () => decode(shaderPath, grayscale, decodeWidth));
        }

        public static System.Windows.Media.ImageSource decode(string shaderPath, bool grayscale,
            int decodeWidth = 128)
        {
            try
            {
                byte[] bytes = GLSLMediaSource.resolveThumbnailBytes(
                    GLSLMediaSource.thumbnailPath(shaderPath));
                // Missing thumbnail bytes and any exception during lookup or decoding both produce
                // null.
                return bytes == null ? null : fromBytes(bytes, grayscale, decodeWidth);
            } catch { return null; }
        }

        /// <summary>Decodes + maybe desaturates in-memory bytes into a
        /// BitmapSource. decodeWidth caps the decoded width so a high-res
        /// thumbnail isn't forced to its native resolution.</summary>
        public static System.Windows.Media.ImageSource fromBytes(byte[] bytes, bool grayscale,
            int decodeWidth = 128)
        {
            if (bytes == null || bytes.Length == 0) return null;
            // A zero or negative width is raised to 1, so the converters always get a positive
            // width.
            int width = Math.Max(1, decodeWidth);
            if (!grayscale) return BitmapHelpers.bitmapSourceFromBytes(bytes, width);

            // The grayscale path decodes to a 24-bit bitmap and then desaturates it; both
            // intermediate bitmaps are disposed when the using blocks end, after conversion has
            // produced the returned source.
            using (Bitmap src = BitmapHelpers.fromBytes(bytes, PixelFormat.Format24bppRgb))
            {
                if (src == null) return null;
                using (Bitmap gray = BitmapHelpers.bitmapGrayscale(src))
                {
                    return gray == null ? null : BitmapHelpers.convertToBitmapSource(gray, width);
                }
            }
        }
    }
}
