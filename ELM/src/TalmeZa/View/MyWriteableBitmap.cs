/*
 * Wraps a WPF WriteableBitmap with a managed byte buffer sized from the bitmap's back-buffer
 * stride. Callers write pixels into Data, addressing each row with Stride and each pixel with
 * BytesPerPixel. commit() then copies the whole buffer into the bitmap in one WritePixels call.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalmeZa.View
{
    public class MyWriteableBitmap
    {
        private readonly int m_bytesPerPixel;

        public MyWriteableBitmap(int width, int height, PixelFormat format)
        {
            m_bitmap = new WriteableBitmap(width, height, 96d, 96d, format, null);
            // Rounds bits up to whole bytes: 32 bpp gives 4, 24 gives 3, and 1 bpp gives 1.
            m_bytesPerPixel = (m_bitmap.Format.BitsPerPixel + 7) / 8;

            int stride;
            // The stride may include row padding beyond width times bytes per pixel, so a pixel's
            // offset is y * Stride + x * BytesPerPixel, not y * Width * BytesPerPixel.
            m_stride = stride = m_bitmap.BackBufferStride;
            int bufferSize = stride * m_bitmap.PixelHeight;
            m_data = new byte[bufferSize];

            m_rect = new System.Windows.Int32Rect(0, 0, width, height);
        }

        public int BytesPerPixel
        {
            get
            {
                return m_bytesPerPixel;
            }
        }

        public int Width
        {
            get
            {
                return m_rect.Width;
            }
        }

        public int Height
        {
            get
            {
                return m_rect.Height;
            }
        }

        WriteableBitmap m_bitmap;
        public WriteableBitmap Bitmap
        {
            get
            {
                return m_bitmap;
            }
        }

        byte[] m_data;
        public byte[] Data
        {
            get
            {
                return m_data;
            }
        }

        int m_stride;
        public int Stride
        {
            get
            {
                return m_stride;
            }
        }

        System.Windows.Int32Rect m_rect;

        public void commit()
        {
            // Always rewrites the full rectangle from buffer offset 0; no dirty-region tracking is
            // done.
            m_bitmap.WritePixels(m_rect, m_data, m_stride, 0);
        }
    }
}
