/*
 * Receives frames from a DirectShow sample grabber and publishes each one through Output without
 * copying pixels. BufferCB wraps the incoming buffer pointer in a GDI+ Bitmap that uses that
 * memory directly, caching one wrapper per distinct pointer. It then sets Output.Bitmap and
 * BitmapDataPtr and raises DataChange synchronously on the calling thread. Width, height and
 * format fix each wrapper's layout, so changing either dimension drops the cache.
 */
namespace ELM.Model.Media;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;

using DirectShowLib;

public sealed class BitmapGrabber : ISampleGrabberCB, IDisposable
{
    private int m_stride;

    private int m_height;

    private int m_width;

    private PixelFormat m_format;

    private BitmapData m_output;

    private Dictionary<IntPtr, System.Drawing.Bitmap> m_bitmaps = new ();

    public BitmapGrabber(int width, int height, PixelFormat format)
    {
        m_width = width;
        m_height = height;
        m_format = format;
        m_stride = BitmapHelpers.Stride(width, format);
        // A 1×1 placeholder stands in until the first frame, and every frame from this grabber is
        // flagged as vertically inverted.
        m_output = new BitmapData(new Bitmap(1, 1, format)) { IsYInverted = true };
    }

    public void Dispose()
    {
        foreach (var bitmap in m_bitmaps.Values)
        {
            bitmap.Dispose();
        }

        m_bitmaps.Clear();
    }

    public BitmapData Output
    {
        get { return m_output; }
    }

    public int Width
    {
        get { return m_width; }
        // Dispose only disposes and clears the cached wrappers, so the grabber stays usable
        // afterwards; the stride follows the new width.
        set { m_width = value; m_stride = BitmapHelpers.Stride(m_width, m_format); Dispose(); }
    }

    public int Height
    {
        get { return m_height; }
        set { m_height = value; Dispose(); }
    }

    public void setDefaultBitmap(Bitmap bitmap, bool flipY)
    {
        // Scales the given image to the grabber's current size and format, so the fallback matches
        // live frames.
        var defaultBitmap = new Bitmap(m_width, m_height, m_format);

        using (Graphics g = Graphics.FromImage(defaultBitmap))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(bitmap, 0, 0, m_width, m_height);
        }

        if (flipY)
        {
            defaultBitmap.RotateFlip(RotateFlipType.RotateNoneFlipY);
        }

        m_output.DefaultBitmap = defaultBitmap;
    }

    public int SampleCB(double sampleTime, IMediaSample s)
    {
        // nothing to do
        return 0;
    }

    public int BufferCB(double sampleTime, IntPtr buffer, int bufferLen)
    {
        Bitmap? bitmap;

        // A wrapper reads the buffer memory directly, so it is only meaningful while the memory
        // behind that pointer is.
        if (!m_bitmaps.TryGetValue(buffer, out bitmap))
        {
            bitmap = new Bitmap(m_width, m_height, m_stride, m_format, buffer);
            m_bitmaps[buffer] = bitmap;
        }

        m_output.Bitmap = bitmap;
        m_output.BitmapDataPtr = buffer;
        m_output.fireDataChange();

        return 0;
    }
}
