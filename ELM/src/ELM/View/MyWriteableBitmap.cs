/*
 * Pairs a WriteableBitmap with one byte array of stride times height bytes. Callers write pixels
 * into Data using Stride and BytesPerPixel, then call commit to copy the whole array into the
 * bitmap; nothing reaches the bitmap until commit runs.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ELM.View
{
    public class MyWriteableBitmap
    {
        private int m_bytesPerPixel;
        private Int32Rect m_rect;
        private int m_stride;

        private byte[] m_data;

        WriteableBitmap m_bitmap;

        // Constructor creates WriteableBitmap with specified characteristics
        public MyWriteableBitmap(int width, int height, PixelFormat format)
        {
            m_bitmap = new WriteableBitmap(width, height, 96, 96, format, null);
            m_stride = m_bitmap.BackBufferStride;
            // Bits per pixel rounded up to whole bytes, e.g. 32 bits gives 4.
            m_bytesPerPixel = (m_bitmap.Format.BitsPerPixel + 7) / 8;

            int sizeInBytes = m_stride * m_bitmap.PixelHeight;

            // Row r starts at r * m_stride, matching the stride that commit passes to WritePixels.
            m_data = new byte[sizeInBytes];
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

        public byte[] Data
        {
            get { return m_data; }
        }

        public int Stride
        {
            get { return m_stride; }
        }

        // Commits changes to the underlying WriteableBitmap
        public void commit()
        {
            // Copies the full image from offset 0,0 on every call, whichever pixels changed.
            m_bitmap.WritePixels(m_rect, m_data, m_stride, 0, 0);
        }
    }
}
