/*
 * Keeps two byte arrays sized like a WriteableBitmap's pixel data and alternates which one callers
 * draw into. Callers fill BackBuffer, call swapBuffers so the filled array becomes the front, then
 * call draw to copy the front array (whole image or a clipped dirty rectangle) into the bitmap
 * with WritePixels. The only state the members share is the m_backBuffer reference: the index
 * properties, swapBuffers and draw all compare it with m_data to tell the arrays apart. BackBuffer
 * returns a different array after each swap, so callers should read it again after swapping rather
 * than keep the old reference.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ELM.View
{
    public class MyDoubleBufferedWriteableBitmap
    {
        private int m_bytesPerPixel;
        private Int32Rect m_rect;
        private int m_stride;

        private byte[] m_data;
        private byte[] m_data2;

        WriteableBitmap m_bitmap;

        private byte[] m_backBuffer;

        public MyDoubleBufferedWriteableBitmap(int width, int height, PixelFormat format)
        {
            m_bitmap = new WriteableBitmap(width, height, 96, 96, format, null);
            m_stride = m_bitmap.BackBufferStride;
            // Rounds bits up to whole bytes, e.g. 24 bits gives (24 + 7) / 8 = 3 and 1 bit gives
            // 1.
            m_bytesPerPixel = (m_bitmap.Format.BitsPerPixel + 7) / 8;

            // Both arrays use the bitmap's own stride so their rows line up with the stride passed
            // to WritePixels, e.g. a 100x50 Bgra32 bitmap with stride 400 gives 20000 bytes.
            int sizeInBytes = m_stride * m_bitmap.PixelHeight;

            m_data = new byte[sizeInBytes];
            m_data2 = new byte[sizeInBytes];

            // m_data starts as the back buffer, so a draw before any swap copies the still
            // zero-filled m_data2.
            m_backBuffer = m_data;

            m_rect = new Int32Rect(0, 0, width, height);
        }

        // Properties for accessing the WriteableBitmap and its data
        public int BytesPerPixel
        {
            get { return m_bytesPerPixel; }
        }

        public int Width
        {
            get { return m_rect.Width; }
        }

        public int Height
        {
            get { return m_rect.Height; }
        }

        public WriteableBitmap Bitmap
        {
            get { return m_bitmap; }
        }

        public byte[] BackBuffer
        {
            get { return m_backBuffer; }
        }

        public int Stride
        {
            get { return m_stride; }
        }

        /// <summary>
        /// 0 means m_data is the back buffer and 1 means m_data2 is; FrontBufferIndex is always the
        /// other value.
        /// </summary>
        public int BackBufferIndex
        {
            get
            {
                if(m_backBuffer == m_data)
                    return 0;
                else
                    return 1;
            }
        }

        public int FrontBufferIndex
        {
            get
            {
                if (m_backBuffer == m_data)
                    return 1;
                else
                    return 0;
            }
        }

        public void swapBuffers()
        {
            // Swap the back and front buffers
            if (m_backBuffer == m_data)
            {
                m_backBuffer = m_data2;
            }
            else
            {
                m_backBuffer = m_data;
            }
        }

        public void draw()
        {
            draw(m_rect);
        }

        /// <summary>
        /// Clips the dirty rectangle to the bitmap, e.g. (-10, 5, 50, 20) on a 100x50 bitmap gives
        /// x 0, y 5, right 40, bottom 25, so (0, 5, 40, 20) is copied; an empty or fully outside
        /// rectangle writes nothing.
        /// </summary>
        public void draw(Int32Rect dirty)
        {
            int x = Math.Max(0, dirty.X);
            int y = Math.Max(0, dirty.Y);
            int right = Math.Min(m_rect.Width, dirty.X + dirty.Width);
            int bottom = Math.Min(m_rect.Height, dirty.Y + dirty.Height);
            if (right <= x || bottom <= y)
                return;

            byte[] frontBuffer = m_backBuffer == m_data ? m_data2 : m_data;

            // The same rectangle is read from the front array and written at the same position (x,
            // y) in the bitmap.
            m_bitmap.WritePixels(new Int32Rect(x, y, right - x, bottom - y), frontBuffer, m_stride, x, y);
        }
    }
}
