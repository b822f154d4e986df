using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using ELM.Model.Media;

namespace ELM.View.Media
{
    /// <summary>
    /// A window that shows the frames one media slot plays, at the source's own size. It holds one
    /// output of the slot while open and hands it back when closed.
    /// </summary>
    public class MediaVideoMonitor : Window
    {
        public MediaVideoMonitor(MediaSlot slot, IMainView view)
        {
            m_slot = slot;
            Title = slot.Source?.Name ?? slot.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Width = 480;
            Height = 320;
            m_image = new Image { Stretch = Stretch.Uniform, RenderTransformOrigin = new Point(0.5, 0.5) };
            Content = m_image;
            attach();
            Closed += MediaVideoMonitor_Closed;
        }

        /// <summary>
        /// Takes an output at the source's size; the output follows later source changes itself and
        /// says so through SourceChange, when the frame holder is picked up again.
        /// </summary>
        private void attach()
        {
            var source = m_slot.Source;
            if (source == null)
            {
                return;
            }
            int width = Math.Max(1, (int)source.Dimensions.Width);
            int height = Math.Max(1, (int)source.Dimensions.Height);
            m_output = m_slot.acquireOutput(width, height);
            m_output.SourceChange += Output_SourceChange;
            follow(m_output.Output);
        }

        private void follow(BitmapData data)
        {
            if (m_data != null)
            {
                m_data.DataChange -= Data_DataChange;
            }
            m_data = data;
            if (m_data != null)
            {
                m_data.WantCpuBytes();
                m_data.DataChange += Data_DataChange;
            }
        }

        private void Output_SourceChange(MediaSlotOutput output)
        {
            follow(output.Output);
        }

        /// <summary>
        /// Runs on the producer's thread: copies the frame while it is still current, then draws it on
        /// the window's thread. A frame that arrives while the last one is still waiting is dropped.
        /// </summary>
        private void Data_DataChange(BitmapData data)
        {
            data.WantCpuBytes();
            var bitmap = data.Bitmap ?? data.DefaultBitmap;
            if (bitmap == null || m_drawPending)
            {
                return;
            }
            int width = bitmap.Width;
            int height = bitmap.Height;
            byte[] pixels;
            int stride;
            try
            {
                var locked = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                stride = locked.Stride;
                pixels = new byte[stride * height];
                Marshal.Copy(locked.Scan0, pixels, 0, pixels.Length);
                bitmap.UnlockBits(locked);
            }
            catch (InvalidOperationException)
            {
                // The producer is writing this bitmap right now; the next frame will be shown.
                return;
            }
            bool inverted = data.IsYInverted;
            m_drawPending = true;
            Dispatcher.BeginInvoke(new Action(() => draw(pixels, width, height, stride, inverted)));
        }

        private void draw(byte[] pixels, int width, int height, int stride, bool inverted)
        {
            m_drawPending = false;
            if (m_bitmap == null || m_bitmap.PixelWidth != width || m_bitmap.PixelHeight != height)
            {
                m_bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
                m_image.Source = m_bitmap;
            }
            m_bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
            m_image.RenderTransform = inverted ? new ScaleTransform(1, -1) : Transform.Identity;
        }

        private void MediaVideoMonitor_Closed(object sender, EventArgs e)
        {
            follow(null);
            if (m_output != null)
            {
                m_output.SourceChange -= Output_SourceChange;
                m_slot.releaseOutput(m_output);
                m_output = null;
            }
        }

        private readonly MediaSlot m_slot;
        private readonly Image m_image;
        private MediaSlotOutput m_output;
        private BitmapData m_data;
        private WriteableBitmap m_bitmap;
        private volatile bool m_drawPending;
    }
}
