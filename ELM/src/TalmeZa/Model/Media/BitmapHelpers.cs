using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace TalmeZa.Model.Media
{
    public class BitmapHelpers
    {
        [DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory")]
        private static extern void CopyMemory(IntPtr Destination, IntPtr Source, int Length);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Converts a bitmap into a BitmapSource. It can then be assigned to a WPF Image.
        /// </summary>
        /// <param name="bitmap">The bitmap.</param>
        /// <returns>The BitmapSource.</returns>
        public static BitmapSource convertToBitmapSource(Bitmap bitmap, int width)
        {
            //  Preserve aspect ratio
            var ratio = (double)bitmap.Width / bitmap.Height;
            int w = width;
            int h = Math.Max(1, (int)(w / ratio));

            // GetHbitmap makes a GDI handle that is released once the copy is made.
            IntPtr hBitmap = bitmap.GetHbitmap();
            try
            {
                BitmapSource bmpSrc = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, new Int32Rect(0, 0, bitmap.Width, bitmap.Height), BitmapSizeOptions.FromWidthAndHeight(w, h));
                bmpSrc.Freeze();        // CreateBitmapSourceFromHBitmap Doesn't force a copy until destination memory is changed. WPF pre-loading manager can crash if we destroy the Bitmap before it's done (infinite wait). That's only a problem if we're loading a lot of preview at the same time. forcing a copy fix this pb.
                return bmpSrc;
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }

        /// <summary>
        /// Loads a bitmap from a file in an transparently discarding original linked image resources.
        /// </summary>
        /// <param name="path">The file path</param>
        /// <param name="desiredFormat">The desired format. If the image is already in that format, its pixels are copied unconverted.</param>
        /// <returns>The bitmap.</returns>
        public static Bitmap fromFile(string path, PixelFormat desiredFormat = PixelFormat.Format24bppRgb)
        {
            // Going through a stream and redrawing into a new bitmap detaches the result from the
            // file; when no conversion happens, the raw pixels are copied into a new bitmap.
            using (var fileStream = File.OpenRead(path))
            {
                Bitmap loadedBitmap = (Bitmap)Image.FromStream(fileStream);
                if (loadedBitmap.PixelFormat != desiredFormat)
                {
                    Bitmap scaledBitmap = convertToFormat(loadedBitmap, desiredFormat);
                    loadedBitmap.Dispose();
                    loadedBitmap = scaledBitmap;
                }
                else
                {
                    Bitmap copiedBitmap = cloneBitmap(loadedBitmap);
                    if ((desiredFormat & PixelFormat.Indexed) != 0)
                        copiedBitmap.Palette = loadedBitmap.Palette;
                    loadedBitmap.Dispose();
                    loadedBitmap = copiedBitmap;
                }
                return loadedBitmap;
            }
        }

        public static  Bitmap convertToFormat(Bitmap bitmap, PixelFormat desiredFormat)
        {
            Bitmap newBitmap = new Bitmap(bitmap.Width, bitmap.Height, desiredFormat);
            using (var gfx = Graphics.FromImage(newBitmap))
            {
                gfx.DrawImage(bitmap, 0, 0, newBitmap.Width, newBitmap.Height);
            }

            return newBitmap;
        }

        /// <summary>
        /// Copies raw bits, so the clone has the same size, format and row layout as the source.
        /// </summary>
        public static Bitmap cloneBitmap(Bitmap source)
        {
            Bitmap newBitmap = new Bitmap(source.Width, source.Height, source.PixelFormat);
            System.Drawing.Imaging.BitmapData lockedNew = newBitmap.LockBits(new Rectangle(0, 0, newBitmap.Width, newBitmap.Height), ImageLockMode.WriteOnly, newBitmap.PixelFormat);
            System.Drawing.Imaging.BitmapData lockedSource = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, source.PixelFormat);
            CopyMemory(lockedNew.Scan0, lockedSource.Scan0, Math.Abs(lockedSource.Stride) * lockedSource.Height);
            newBitmap.UnlockBits(lockedNew);
            source.UnlockBits(lockedSource);

            return newBitmap;
        }

        /// <summary>
        /// Fast, unsafe copy of all pixels of one bitmap into another.
        /// </summary>
        /// <param name="source">Source.</param>
        /// <param name="dest">Destination.</param>
        public static void copyPixelsToSameSizeAndFormat(Bitmap source, Bitmap dest)
        {
            System.Drawing.Imaging.BitmapData lockedDest = dest.LockBits(new Rectangle(0, 0, dest.Width, dest.Height), ImageLockMode.WriteOnly, dest.PixelFormat);
            System.Drawing.Imaging.BitmapData lockedSource = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, source.PixelFormat);
            CopyMemory(lockedDest.Scan0, lockedSource.Scan0, Math.Abs(lockedSource.Stride) * lockedSource.Height);
            dest.UnlockBits(lockedDest);
            source.UnlockBits(lockedSource);
        }
    }
}
