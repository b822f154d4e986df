using DirectShowLib;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace TalmeZa.Model.Media
{
    /// <summary>
    /// The BitmapGrabber can handle RGB24 or RGB32 sample buffers and creates a scaled GDI bitmap.
    /// </summary>
    public sealed class BitmapGrabber : ISampleGrabberCB, IDisposable
    {
        /// <summary>
        /// Plain memory copy used to move the sample buffer straight into the locked bitmap bits.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory")]
        private static extern void CopyMemory(IntPtr Destination, IntPtr Source, int Length);

        private bool m_hasFirstFrameArrived = false;

        private Bitmap m_bitmap;
        private int m_height;
        private int m_width;
        private PixelFormat m_format;

        System.Diagnostics.Stopwatch m_stopWatch = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// A bitmap that gets updated from DX media.
        /// </summary>
        private BitmapData m_output;

        private FrameRateLimiter m_frameRateLimiter;


        /// <summary>
        /// Initializes a new instance of the <see cref="BitmapGrabber"/> class.
        /// </summary>
        /// <param name="width">The width of the bitmap.</param>
        /// <param name="height">The height of the bitmap.</param>
        /// <param name="format">The PixelFormat of the bitmap.</param>
        public BitmapGrabber(int width, int height, PixelFormat format)
        {
            m_width = width;
            m_height = height;
            m_format = format;

            m_bitmap = new Bitmap(width, height, format);
            // Samples arrive bottom-up, so the output is marked as flipped vertically instead of
            // flipping each frame.
            m_output = new BitmapData(m_bitmap) { IsYInverted = true };
        }

        /// <summary>
        /// Dispose resources.
        /// </summary>
        public void Dispose()
        {
            if (m_bitmap != null)
            {
                m_bitmap.Dispose();
                m_bitmap = null;
            }
        }

        public BitmapData Output
        {
            get
            {
                return m_output;
            }
        }

        /// <summary>
        /// The width of our output Bitmap which is not necessarily the same as the ISampleGrabber.Width of the GB.
        /// </summary>
        public int Width
        {
            get
            {
                return m_width;
            }
            set
            {
                m_width = value;
            }
        }

        /// <summary>
        /// The height of our output Bitmap which is not necessarily the same as the ISampleGrabber.Height of the GB.
        /// </summary>
        public int Height
        {
            get
            {
                return m_height;
            }
            set
            {
                m_height = value;
            }
        }

        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
            m_frameRateLimiter = limiter;
        }

        /// <summary>
        /// Scales the given image to the grabber size and format; flipY matches the bottom-up row
        /// order of grabbed frames.
        /// </summary>
        public void setDefaultBitmap(Bitmap bitmap, bool flipY)
        {
            Bitmap defaultBitmap = new Bitmap(m_width, m_height, m_format);
            using (Graphics g = Graphics.FromImage(defaultBitmap))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;       // Should almost always be issued from a tiny embedded thumbnail, so I can afford a higher defaul quality.
                g.DrawImage(bitmap, 0, 0, m_width, m_height);
            }
            if (flipY)
            {
                // Rotating 180 degrees and flipping X together amount to a vertical flip.
                defaultBitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
            }
            m_output.DefaultBitmap = defaultBitmap;
        }

        #region ISampleGrabberCB Methods
        /// <summary>
        /// Not used in this implementation.
        /// </summary>
        /// <param name="sampleTime">Start sample time.</param>
        /// <param name="s">Pointer to the IMediaSample object.</param>
        /// <returns>S_OK.</returns>
        public int SampleCB(double sampleTime, IMediaSample s)
        {
            return 0;
        }

        /// <summary>
        /// Converts the data in the media sample buffer into a scaled Bitmap instance.
        /// </summary>
        /// <param name="sampleTime">Start sample time.</param>
        /// <param name="buffer">Pointer to the sample buffer.</param>
        /// <param name="bufferLen">The size of the buffer.</param>
        /// <returns>S_OK.</returns>
        public int BufferCB(double sampleTime, IntPtr buffer, int bufferLen)
        {
            // The first arrived frame is always processed, without frame rate limiting.
            if (!m_hasFirstFrameArrived)
            {
                m_hasFirstFrameArrived = true;
            }
            else
            {
                // Use frame rate limiter to keep maximum frame rate. Those frame are garbage collected.
                int minElapsedMs = m_frameRateLimiter != null ? 1000 / m_frameRateLimiter.MaxFrameRate : 0;
                if (m_stopWatch.ElapsedMilliseconds < minElapsedMs)
                {
                    return 0;
                }
            }

            m_stopWatch.Restart();

            Rectangle rect = new Rectangle(0, 0, m_width, m_height);
            var lockedBits = m_bitmap.LockBits(rect, ImageLockMode.WriteOnly, m_bitmap.PixelFormat);
            // The copy is capped at both the bitmap size and the sample size, so a size mismatch
            // cannot overrun either buffer.
            CopyMemory(lockedBits.Scan0, buffer, Math.Min(lockedBits.Stride * lockedBits.Height, bufferLen));
            m_bitmap.UnlockBits(lockedBits);

            // Handlers run on the DirectShow streaming thread.
            m_output.fireDataChange();

            return 0;
        }
        #endregion
    }
}
