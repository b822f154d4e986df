/*
 * Wraps a GDI+ Bitmap around a block of unmanaged memory allocated here, so pixels can be written
 * through Buffer and drawn through Bitmap. The Bitmap only points at the block, so Dispose
 * releases the Bitmap before freeing the memory. The finalizer frees the memory only if Dispose
 * never ran.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ELM.Model.Media
{
    public class UnmanagedBitmap : IDisposable
    {
        private Bitmap m_bitmap;
        private IntPtr m_buffer = IntPtr.Zero;

        public UnmanagedBitmap(int width,
                               int height,
                               PixelFormat format)
        {
            Width = width;
            Height = height;
            int stride = BitmapHelpers.Stride(width, format);
            // Allocates one padded stride per row, not width times bytes per pixel.
            m_buffer = Marshal.AllocHGlobal(stride * height);
            m_bitmap = new Bitmap(width, height, stride, format, m_buffer);
        }

        ~UnmanagedBitmap()
        {
            if (m_buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_buffer);
                m_buffer = IntPtr.Zero;
            }
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public Bitmap Bitmap { get { return m_bitmap; } }
        public IntPtr Buffer { get { return m_buffer; } }

        public void Dispose()
        {
            m_bitmap?.Dispose();

            if (m_buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_buffer);
                m_buffer = IntPtr.Zero;
            }
        }
    }
}
