/*
 * Draws the stage's LED strips as pixels into a double-buffered bitmap, which the bound view shows
 * through MonitorViewModel.PreviewBitmap. Each MergedFrameReady event from the stage merger runs
 * refresh: it resizes the bitmap if needed, clears it when the model's update version changes,
 * writes every strip point's colour into the back buffer and swaps buffers. The owning window
 * calls evaluate once per render pass to draw the current buffer and measure frames per second.
 * m_drawLock keeps a draw from overlapping a buffer swap, and Dispose must be called to detach
 * from the merger event.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using static ELM.Model.Constants;
using ELM.View;
using ELM.ViewModel;
using ELM.ViewModel.Stage;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ELM.View.Live
{
    /// <summary>
    /// Interaction logic for BigLiveMonitorControl.xaml
    /// </summary>
    public partial class BigLiveMonitorControl : UserControl, IDisposable
    {
        bool m_clearNext = false;
        /// <summary>
        /// Starts at long.MaxValue so the first refresh sees a changed version and clears the
        /// bitmap.
        /// </summary>
        long m_lastStageUpdateVersion = long.MaxValue;
        MonitorViewModel m_monitorViewModel;
        /// <summary>
        /// Replaced on the UI thread by updateBitmapIfRenderSizeChanged while refresh and evaluate
        /// read it, so readers copy it into a local before use.
        /// </summary>
        volatile MyDoubleBufferedWriteableBitmap m_bitmap;
        StageMerger m_stageMerger;
        StageViewModel m_viewModel;

        public BigLiveMonitorControl(StageViewModel viewModel)
        {
            InitializeComponent();
            m_viewModel = viewModel;
            m_monitorViewModel = new MonitorViewModel(viewModel);
            m_stageMerger = m_viewModel.MainView.Console.StageMerger;
            DataContext = m_monitorViewModel;
            m_stageMerger.MergedFrameReady += M_stageMerger_ValuesReady;
            m_renderStopwatch.Start();
        }

        public double FPS { get; private set; }
        int m_renderedFrames = 0;

        Stopwatch m_renderStopwatch = new();
        readonly object m_drawLock = new object();
        /// <summary>
        /// fpsUpdated is true only on the call that closes a measuring window of at least one
        /// second. For example, 60 counted frames over 1016 ms give FPS = 60 / 1016 * 1000 ≈ 59.06.
        /// </summary>
        public void evaluate(out bool fpsUpdated)
        {
            fpsUpdated = false;
            var bitmap = m_bitmap;
            if (bitmap is null)
                return;

            // Holding the same lock that guards swapBuffers in refresh stops a draw from running
            // in the middle of a swap.
            lock (m_drawLock)
                bitmap.draw();

            var ms = m_renderStopwatch.ElapsedMilliseconds;
            if (ms >= 1000)
            {
                FPS = (double)m_renderedFrames / ms * 1000;
                m_renderedFrames = 0;
                m_renderStopwatch.Restart();
                fpsUpdated = true;
            }
            // The count goes up after the reset, so the frame that closes a window is counted in
            // the next one.
            m_renderedFrames++;
        }

        void M_stageMerger_ValuesReady(MergedFrame frame)
        {
            refresh(m_viewModel.Model.MappedStrips, frame);
        }

        /// <summary>
        /// A frame is swapped in only if containsData ends up true: when the bitmap was cleared or
        /// any strip had merged data, and no strip was missing while the model is active.
        /// </summary>
        void refresh(List<MappedString> strips, MergedFrame frame)
        {
            updateBitmapIfRenderSizeChanged();

            if (m_bitmap == null)
                return;
            bool containsData = false;
            int stripsCount = strips.Count;
            var model = m_viewModel.Model;
            var console = m_viewModel.MainView.Console;

            var stride = m_bitmap.Stride;
            var bytesPerPixel = m_bitmap.BytesPerPixel;
            var backbuffer = m_bitmap.BackBuffer;

            var newVersion = m_viewModel.Model.UpdateVersion;
            // A changed version causes a clear now and sets m_clearNext, so the refresh after it
            // clears again and then resets the flag; the bitmap is blanked on two refreshes in a
            // row.
            bool anExceptionHappened = newVersion != m_lastStageUpdateVersion;

            if (anExceptionHappened || m_clearNext)
            {
                if (anExceptionHappened)
                    m_clearNext = true;
                else
                    m_clearNext = false;
                containsData = true;
                // With Pbgra32 each pixel is 4 bytes in B, G, R, A order. This loop sets colour to
                // black and alpha to 255 for every pixel, which later writes rely on.
                for (var y = 0; y < m_bitmap.Height; y++)
                {
                    var yOffset = y * stride;
                    for (var x = 0; x < m_bitmap.Width; x++)
                    {
                        backbuffer[yOffset + 2] = backbuffer[yOffset + 1] = backbuffer[yOffset + 0] = 0; //BRG
                        backbuffer[yOffset + 3] = 255; //Alpha

                        yOffset += bytesPerPixel;
                    }
                }
            }

            // Maps model coordinates to bitmap pixels. For example, a 1920-wide bitmap over a
            // 960-wide model gives a scale of 2, so X = 10 lands on pixel (10 + 0.5) * 2 = 21.
            var elementWidthScaling = ((double)m_bitmap.Width / model.Width);
            var elementHeightScaling = ((double)m_bitmap.Height / model.Height);
            RGB tmpRGB = default;
            foreach (var s in strips)
            {
                var points = s.Points;
                if (!frame.tryGetMergedStrip(s, out var data))
                {
                    // While the model is active a strip without merged data drops the whole frame:
                    // the loop ends with containsData false and no swap happens.
                    if (model.IsActive)
                    {
                        containsData = false;
                        break;
                    }
                    // While inactive, points of a strip without data are set to black instead.
                    for (int i = 0; i < points.Length; i++)
                    {
                        // Points whose X equals 65535 are skipped and get no pixel.
                        if (points[i].X != 65535)
                        {
                            var elementXScaled = (int)((points[i].X + 0.5) * elementWidthScaling);
                            var index = ((int)((points[i].Y + 0.5) * elementHeightScaling)) * stride + elementXScaled * bytesPerPixel;

                            backbuffer[index] = backbuffer[index + 1] = backbuffer[index + 2] = 0; //BRG
                        }
                    }
                    continue;
                }
                var pixels = data.Pixels;
                var redMult = data.redMult;
                var greenMult = data.greenMult;
                var blueMult = data.blueMult;
                containsData = true;
                console.LEDPreviewColorCompsFor(s, out var redMultBrightnessesComp, out var greenMultBrightnessesComp, out var blueMultBrightnessesComp);
                // Bounded by both lengths, so a strip with more points than pixels, or the
                // reverse, writes only the pairs they share.
                for (int i = 0; i < points.Length && i < pixels.Length; i++)
                {
                    if (points[i].X != 65535)
                    {
                        var elementXScaled = (int)((points[i].X + 0.5) * elementWidthScaling);
                        var index = ((int)((points[i].Y + 0.5) * elementHeightScaling)) * stride + elementXScaled * bytesPerPixel;

                        // Each channel is scaled to 0..1, multiplied by the strip's multiplier
                        // from the merged data, then passed through the console's preview
                        // compensation for this strip before it is stored in tmpRGB.
                        tmpRGB.setAdd(redMultBrightnessesComp.multRet(pixels[i].R / 255f * redMult),
                                      greenMultBrightnessesComp.multRet(pixels[i].G / 255f * greenMult),
                                      blueMultBrightnessesComp.multRet(pixels[i].B / 255f * blueMult));

                        backbuffer[index] = tmpRGB.B; //alpha is already at 255
                        backbuffer[index + 1] = tmpRGB.G; //alpha is already at 255
                        backbuffer[index + 2] = tmpRGB.R; //alpha is already at 255
                    }
                }
            }
            m_lastStageUpdateVersion = newVersion;

            if (containsData)
            {
                lock (m_drawLock)
                {
                    m_bitmap.swapBuffers();
                }
            }
        }

        /// <summary>
        /// Sizes the bitmap from the stage view model's size, holding the aspect ratio and keeping
        /// each side at most 4000. For example, 8000x2000 gives 4000x1000, and 1000x5000 first
        /// gives 1000x5000 and then 800x4000 once the height is capped.
        /// </summary>
        void updateBitmapIfRenderSizeChanged()
        {
            var prevWidth = m_viewModel.Width;
            var prevHeight = m_viewModel.Height;
            var aspectRatio = (double)prevWidth / prevHeight;
            double cap;

            cap = 4_000;

            double width = Math.Min(cap, prevWidth);
            double height = width / aspectRatio;
            if (height > cap)
            {
                height = cap;
                width = height * aspectRatio;
            }
            var newPreviewWidth = (int)(Math.Ceiling(width));
            var newPreviewHeight = (int)(Math.Ceiling(height));
            if (m_bitmap is null ||
                newPreviewWidth != m_bitmap.Width ||
                newPreviewHeight != m_bitmap.Height)
            {
                // The bitmap and the bound property are replaced on the UI thread.
                // Dispatcher.Invoke blocks until that is done, so refresh then sees the new
                // bitmap.
                Dispatcher.Invoke(new Action(() =>
                {
                    m_bitmap = new MyDoubleBufferedWriteableBitmap(newPreviewWidth, newPreviewHeight, System.Windows.Media.PixelFormats.Pbgra32);
                    m_monitorViewModel.PreviewBitmap = m_bitmap.Bitmap;
                }));
            }
        }

        /// <summary>
        /// Only detaches from the merger event; the bitmap is left to the garbage collector.
        /// </summary>
        public void Dispose()
        {
            m_stageMerger.MergedFrameReady -= M_stageMerger_ValuesReady;
        }
        #region MonitorViewModel
        class MonitorViewModel : ObservableObject
        {
            BitmapSource m_previewBitmap;

            public MonitorViewModel(StageViewModel stage)
            {
                Stage = stage;
            }

            public StageViewModel Stage { get; private set; }
            /// <summary>
            /// Raises PropertyChanged only when a different bitmap instance is assigned.
            /// </summary>
            public BitmapSource PreviewBitmap
            {
                get => m_previewBitmap;
                set
                {
                    if (m_previewBitmap == value)
                        return;
                    m_previewBitmap = value;
                    OnPropertyChanged(nameof(PreviewBitmap));
                }
            }
        }
        #endregion
    }
}
