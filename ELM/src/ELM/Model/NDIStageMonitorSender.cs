/*
 * Renders a top-down preview of a stage's LED strips into a BGRA bitmap and streams it as NDI
 * video. A background thread owns the NDI sender and frame. It subscribes to the merger's
 * MergedFrameReady event only while at least one receiver is connected. Each merged frame is drawn
 * into whichever of two buffers is not currently published. The buffers are then swapped under
 * m_bitmapLock and the thread is woken to copy and send. Dispose stops the thread and detaches the
 * handler.
 */
using System;
using NewTek.NDI;
using NewTek;
using ELM.Model.Media;
using System.Threading;
using System.Drawing.Imaging;

namespace ELM.Model
{
    /// <summary>
    /// For Stage display purposes only - no impact on actual stage DMX output.
    /// </summary>
    public class NDIStageMonitorSender : IDisposable
    {
        /// <summary>
        /// Worker-thread state: true while the frame handler is attached because a receiver is
        /// connected.
        /// </summary>
        private bool                m_isStreaming;
        private StageMerger         m_stageMerger;
        private Console             m_console;
        private Stage               m_stage;
        private Thread              m_thread;
        /// <summary>
        /// Set by Dispose and polled by the send loop on each pass.
        /// </summary>
        private volatile bool       m_end;
        private SubsystemStatus     m_status = new SubsystemStatus();

        /// <summary>
        /// Auto-reset, so several frames published between sends wake the loop only once, and only
        /// the latest bitmap is sent.
        /// </summary>
        private AutoResetEvent      m_updateEvent   = new AutoResetEvent(false);
        private ManualResetEvent    m_endEvent      = new ManualResetEvent(false);

        private int                 m_width;
        private int                 m_height;
        private int                 m_stride;
        private byte[]              m_bitmap;
        private byte[]              m_bitmap2;
        /// <summary>
        /// The buffer most recently completed and published; the frame handler always draws into
        /// the other one.
        /// </summary>
        private byte[]              m_curBitmap;
        /// <summary>
        /// When true, updateBitmap takes pixels and multipliers from the MergedFrame rather than
        /// from the strip itself.
        /// </summary>
        private bool                m_showMerge = true;
        /// <summary>
        /// Guards the swap of m_curBitmap against the copy into the NDI frame.
        /// </summary>
        private object              m_bitmapLock = new object();

        /// <summary>
        /// setPixel writes blue, green and red, then 255 for alpha.
        /// </summary>
        private const int           BYTES_PER_PIXEL = 4;

        /// <summary>
        /// Black border drawn around the preview, as if there were struts at the edges.
        /// </summary>
        private const int PREVIEW_BLACK_BORDER_SIZE = 4;

        public NDIStageMonitorSender(Stage stage, StageMerger stageMerger, Console console)
        {
            m_stage = stage;
            m_stageMerger = stageMerger;
            m_console = console;
            int width = stage.Width;
            int height = stage.Height;
            Constants.restrainSize(ref width, ref height, 4000);
            // The lambda captures the size clamped by restrainSize, not the stage's raw size.
            m_thread = new Thread(() => { threadRunner(stage.Name, width, height); }) { IsBackground = true, Name = "NDI Stage Monitor" };
            m_thread.Start();
        }
        public bool IsStreaming => m_isStreaming;

        public SubsystemStatus Status => m_status;

        private void threadRunner(string name, int width, int height)
        {
            var signals = new WaitHandle[] { m_updateEvent, m_endEvent };

            try
            {
                // Buffers are sized here on the worker thread, and until m_bitmap exists the frame
                // handler returns early. Each axis has a floor of 9 pixels.
                m_width = Math.Max(9, width);
                m_height = Math.Max(9, height);
                m_stride = BitmapHelpers.Stride(m_width, PixelFormat.Format32bppArgb);
                m_bitmap = new byte[m_stride * m_height];
                m_bitmap2 = new byte[m_stride * m_height];
                m_curBitmap = m_bitmap;

                using (var sender = new Media.NDI.Sender(name, false, false, null)) // we dont need clock video or audio - rates will be set in the frame buffer
                {
                    // 60000/1000 declares 60 frames per second, and the aspect ratio follows the
                    // buffer size.
                    using (VideoFrame videoFrame = new VideoFrame(m_width, m_height, (float)m_width / m_height, 60000, 1000, NewTek.NDIlib.frame_format_type_e.frame_format_type_progressive))
                    {
                        while (!m_end)
                        {
                            // With no receivers the handler is detached, so no rendering is done.
                            // The loop then idles for up to 500 ms, or exits on the end event.
                            if (sender.GetConnections(200) < 1)
                            {
                                if (m_isStreaming)
                                {
                                    m_isStreaming = false;
                                    m_stageMerger.MergedFrameReady -= M_stageMerger_ValuesReadyForMonitor;
                                }
                                if (m_endEvent.WaitOne(500))
                                    break;
                                continue;
                            }
                            if (m_isStreaming)
                            {
                                // Blocks until a new bitmap is published (index 0) or the end
                                // event fires.
                                if (WaitHandle.WaitAny(signals) != 0)
                                    break;
                                // Both buffers have the same length, so m_bitmap.Length is valid
                                // for whichever one is current.
                                lock (m_bitmapLock)
                                    System.Runtime.InteropServices.Marshal.Copy(m_curBitmap, 0, videoFrame.BufferPtr, m_bitmap.Length);
                                sender.Send(videoFrame);
                            }
                            else
                            {
                                // The first pass after a receiver connects only attaches the
                                // handler; the following passes wait for frames.
                                m_isStreaming = true;
                                m_stageMerger.MergedFrameReady += M_stageMerger_ValuesReadyForMonitor;
                            }
                        }
                        lock (m_bitmapLock)
                            m_stageMerger.MergedFrameReady -= M_stageMerger_ValuesReadyForMonitor;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported through Status and ends the thread, so streaming stops
                // until a new sender is created.
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.NDIMonitorError, "NDI Stage Monitor unhandled exception", ex);
            }
        }
        /// <summary>
        /// Draws into the back buffer outside the lock and publishes it only when something was
        /// drawn. An empty stage still publishes the cleared buffer, so receivers see black instead
        /// of the last strips.
        /// </summary>
        private void M_stageMerger_ValuesReadyForMonitor(MergedFrame frame)
        {
            bool isEmpty = m_stage.MappedStrips.Count == 0;

            if (m_bitmap == null)
                return;

            int stride = m_stride;
            // readOnly is the buffer not currently published.
            var readOnly = m_curBitmap == m_bitmap ? m_bitmap2 : m_bitmap;
            if (updateBitmap(m_stage, frame, readOnly, stride) || isEmpty)
            {
                lock (m_bitmapLock)
                {
                    m_curBitmap = readOnly;
                    m_updateEvent.Set();
                }
            }
        }

        /// <summary>
        /// Returns true once any strip has been drawn. A break on an active stage returns false, so
        /// the handler never publishes the partly drawn buffer.
        /// </summary>
        private bool updateBitmap(Stage stage, MergedFrame frame, byte[] data, int stride)
        {
            bool isActive = false;
            Array.Clear(data, 0, data.Length);
            // Maps stage coordinates into the area inside the border. For example, a width of 108
            // on a stage 50 wide gives factorX 2, so X=10 lands at (10.5*2)=21.
            double factorX = (double)(m_width - 2 * PREVIEW_BLACK_BORDER_SIZE) / stage.Width;
            double factorY = (double)(m_height - 2 * PREVIEW_BLACK_BORDER_SIZE - 1) / stage.Height;
            var console = m_console;
            Constants.RGB clrOut = default;
            foreach (var mappedString in stage.MappedStrips)
            {
                var points = mappedString.Points;
                ReadOnlySpan<Constants.RGB> pixels = mappedString.Pixels;
                float mR = mappedString.redMult, mG = mappedString.greenMult, mB = mappedString.blueMult;
                if (m_showMerge)
                {
                    // The preview shows the strip as merged.  On an inactive stage a
                    // strip missing from the frame is skipped; on an active stage it
                    // means the frame is not drawn.
                    if (!frame.tryGetMergedStrip(mappedString, out var view))
                    {
                        if (!stage.IsActive)
                            continue;
                        isActive = false;       // force bitmap update
                        break;
                    }
                    pixels = view.Pixels;
                    mR = view.redMult; mG = view.greenMult; mB = view.blueMult;
                }
                // Per-strip preview brightness components from the console, one per channel.
                console.LEDPreviewColorCompsFor(mappedString, out var mBrightnessR, out var mBrightnessG, out var mBrightnessB);
                isActive = true;
                // Bounded by the shorter of points and pixels, so a length mismatch draws only the
                // common prefix.
                for (int i = 0; i < points.Length && i < pixels.Length; i++)
                {
                    var pt = points[i];
                    // Only X is tested for the undefined marker; such points are not drawn.
                    if (pt.X != IntPoint.UNDEFINED_COORD)
                    {
                        // Adding 0.5 samples the centre of the stage cell, and the int cast
                        // truncates.
                        int locationY = (int)((pt.Y + 0.5) * factorY);
                        int locationX = (int)((pt.X + 0.5) * factorX);
                        ref readonly var clrIn = ref pixels[i];
                        // Each channel's 0..1 level (for example G=128, mG=0.5 gives about 0.251)
                        // goes through the brightness component's multRet before setAdd builds
                        // clrOut.
                        clrOut.setAdd(mBrightnessR.multRet(clrIn.R / 255f * mR),
                                     mBrightnessG.multRet(clrIn.G / 255f * mG),
                                     mBrightnessB.multRet(clrIn.B / 255f * mB));
                        byte b = clrOut.B, g = clrOut.G, r = clrOut.R;
                        // Each LED is drawn as a 3x3 block plus four tips two pixels out, 13
                        // pixels in all.
                        setPixel(data, locationX           , locationY - 2, stride, b, g, r);
                        setPixel(data, locationX + 2       , locationY    , stride, b, g, r);
                        setPixel(data, locationX           , locationY + 2, stride, b, g, r);
                        setPixel(data, locationX - 2       , locationY    , stride, b, g, r);

                        setPixel(data, locationX - 1       , locationY - 1, stride, b, g, r);
                        setPixel(data, locationX - 1       , locationY    , stride, b, g, r);
                        setPixel(data, locationX - 1       , locationY + 1, stride, b, g, r);
                        setPixel(data, locationX           , locationY - 1, stride, b, g, r);
                        setPixel(data, locationX           , locationY    , stride, b, g, r);
                        setPixel(data, locationX           , locationY + 1, stride, b, g, r);
                        setPixel(data, locationX + 1       , locationY - 1, stride, b, g, r);
                        setPixel(data, locationX + 1       , locationY    , stride, b, g, r);
                        setPixel(data, locationX + 1       , locationY + 1, stride, b, g, r);
                    }

                }
            }
            return isActive;
        }

        /// <summary>
        /// Offsets by the border and blends with Math.Max, so overlapping dots keep the brighter
        /// value per channel. For example, x=0, y=0 with stride 432 writes from byte
        /// 4*432+4*4=1744.
        /// </summary>
        private void setPixel(byte[] data, int x, int y, int stride, byte b, byte g, byte r)
        {
            int pix = (y + PREVIEW_BLACK_BORDER_SIZE) * stride + (x + PREVIEW_BLACK_BORDER_SIZE) * BYTES_PER_PIXEL;
            data[pix    ] = Math.Max(data[pix    ], b);
            data[pix + 1] = Math.Max(data[pix + 1], g);
            data[pix + 2] = Math.Max(data[pix + 2], r);
            data[pix + 3] = 255;
        }

        /// <summary>
        /// Sets the end flag and the end event so that either wait in the loop returns, then waits
        /// up to 5 s for the thread. The handler is detached again in case the thread did not reach
        /// its own removal.
        /// </summary>
        public void Dispose()
        {
            Status.clear();
            m_end = true;
            m_endEvent.Set();
            m_thread?.Join(5000);
            m_stageMerger.MergedFrameReady -= M_stageMerger_ValuesReadyForMonitor;
        }
    }
}
