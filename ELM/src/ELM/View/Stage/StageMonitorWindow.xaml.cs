/*
 * Shows a live preview of a stage's LED strips in a window. While the window is visible and not
 * minimized, it handles the merger's MergedFrameReady event by drawing each strip's points into a
 * BGR24 writable bitmap sized to the window, then bumps an update version. A 20 ms render-priority
 * timer commits the bitmap only when that version has moved, and the bitmap lock keeps drawing and
 * committing apart. Closing, including the close that follows disposal of the stage model, unhooks
 * the model events and saves the window position.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using ELM.ViewModel.Stage;
using static ELM.Model.Constants;
using Application = System.Windows.Application;

namespace ELM.View.Stage
{
    public partial class StageMonitorWindow
    {
        /// <summary>
        /// Static, so every monitor window shares one saved position and a new window opens where
        /// the last one was saved.
        /// </summary>
        private static ViewConstants.WindowPosition m_lastWindowPosition = new ViewConstants.WindowPosition();

        /// <summary>
        /// Binding source for the window, exposing the stage and the bitmap that is currently
        /// displayed.
        /// </summary>
        private class MonitorViewModel : ObservableObject
        {
            private BitmapSource m_previewBitmap;

            public MonitorViewModel(ViewModel.Stage.StageViewModel stage)
            {
                Stage = stage;
            }

            public ViewModel.Stage.StageViewModel Stage { get; private set; }

            public BitmapSource PreviewBitmap
            {
                get { return m_previewBitmap; }
                set
                {
                    // A reference comparison, so assigning the same bitmap again raises no change
                    // notification.
                    if (m_previewBitmap == (object)value)
                    {
                        return;
                    }

                    m_previewBitmap = value;

                    OnPropertyChanged("PreviewBitmap");
                }
            }
        }

        private MonitorViewModel m_viewModel;
        private const int PREVIEW_BLACK_BORDER_SIZE = 2;
        private MyWriteableBitmap m_bitmap;
        private StageViewModel m_stage;
        private StageMerger m_stageMerger;
        private DispatcherTimer m_refreshTimer;
        private long m_updateVersion;
        private long m_renderVersion;
        private bool m_showMerge = true;
        private ViewConstants.TopmostToolWindowHelper m_topmost;

        /// <summary>
        /// The checkbox is set to true to match the m_showMerge default, and the timer is only
        /// created here; updateActivateState starts it once the window becomes visible.
        /// </summary>
        public StageMonitorWindow(StageViewModel stage, StageMerger stageMerger)
        {
            InitializeComponent();
            m_topmost = new ViewConstants.TopmostToolWindowHelper(stage.MainView, this);
            m_lastWindowPosition.restore(this);
            showMergeBox.IsChecked = true;

            m_viewModel = new MonitorViewModel(stage);
            DataContext = m_viewModel;
            m_stage = stage;
            m_stageMerger = stageMerger;
            stage.Model.OnDisposing += stage_OnDisposing;
            stage.Model.NameChanged += stage_NameChanged;

            IsVisibleChanged += StageMonitorWindow_IsVisibleChanged;
            StateChanged += StageMonitorWindow_StateChanged;
            SizeChanged += StageMonitorWindow_SizeChanged;
            showMergeBox.Click += showMergeBox_Click;

            m_refreshTimer = new DispatcherTimer(DispatcherPriority.Render);
            m_refreshTimer.Interval = TimeSpan.FromMilliseconds(20);
            m_refreshTimer.Tick += m_refreshTimer_Tick;

            updateTitle();
        }

        /// <summary>
        /// Setting this keeps the checkbox in step; the early return skips work when the value is
        /// unchanged.
        /// </summary>
        public bool ShowMerge {
            get { return m_showMerge; }
            set {
                if (m_showMerge == value) {
                    return;
                }
                m_showMerge = value;
                showMergeBox.IsChecked = value;
            }
        }

        private void StageMonitorWindow_SizeChanged(object sender, SizeChangedEventArgs a)
        {
            m_lastWindowPosition.save(this);
        }

        private void showMergeBox_Click(object sender, RoutedEventArgs a)
        {
            // Feeds the checkbox state back into ShowMerge, which then finds the box already
            // matching and writes it again.
            ShowMerge = showMergeBox.IsChecked.Value;
        }

        /// <summary>
        /// Fits the stage aspect ratio into the container minus a 4 px margin, caps each side at
        /// 1600 and the width at five pixels per stage column, then adds 4 for the black border.
        /// For example, a 100x50 stage in an 800x600 container gives a width of min(796, 500) = 500
        /// and a height of 250, so the bitmap is 504x254.
        /// </summary>
        private void updateBitmapIfRenderSizeChanged()
        {
            var renderSize = Dispatcher.Invoke(() => container.RenderSize);
            // Before layout the size is zero, so no bitmap is made and refresh returns early.
            if (renderSize.Width == 0 || renderSize.Height == 0)
            {
                return;
            }

            double stageAspect = m_stage.Width / (double)m_stage.Height;
            double maxWidth = Math.Min(1600, renderSize.Width - 4);
            double maxHeight = Math.Min(1600, renderSize.Height - 4);
            double previewWidth = Math.Min(maxWidth, m_stage.Width * 5);
            double previewHeight = previewWidth / stageAspect;

            // If the height is too tall, the height is clamped and the width rescaled. A 400x200
            // container with the stage above gives a width of 396 and a height of 198, which
            // exceeds 196, so the preview becomes 392x196.
            if (previewHeight > maxHeight) {
                previewHeight = maxHeight;
                previewWidth = previewHeight * stageAspect;
            }
            int newPreviewWidth = (int)Math.Ceiling(previewWidth) + 4;
            int newPreviewHeight = (int)Math.Ceiling(previewHeight) + 4;

            // A new bitmap is created only when the computed size differs, so steady frames reuse
            // the existing buffer.
            if (m_bitmap == null || newPreviewWidth != m_bitmap.Width || newPreviewHeight != m_bitmap.Height)
            {
                Dispatcher.Invoke(() =>
                {
                    m_bitmap = new MyWriteableBitmap(newPreviewWidth, newPreviewHeight, System.Windows.Media.PixelFormats.Bgr24);
                    m_viewModel.PreviewBitmap = m_bitmap.Bitmap;

                    // The glow radius shrinks with the preview: 2 normally, 1 below 0.3 pixels per
                    // stage column, and 0 below 0.1. For example, a 500 px preview of a
                    // 2000-column stage gets 1.
                    double blur = 2;
                    if (previewWidth < m_stage.Width * 0.3) {
                        blur = 1;
                    }

                    if (previewWidth < m_stage.Width * 0.1) {
                        blur = 0;
                    }

                    glowEffect.Radius = blur;
                });
            }
        }

        private void updateTitle()
        {
            Title = m_stage.Name;
        }

        private void stage_NameChanged(ELM.Model.Stage stage)
        {
            // Marshals the title update onto the window's dispatcher.
            Dispatcher.BeginInvoke(() =>
            {
                updateTitle();
            });
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            m_topmost.Dispose();
            m_lastWindowPosition.save(this);
            m_stage.Model.NameChanged -= stage_NameChanged;
            m_stage.Model.OnDisposing -= stage_OnDisposing;
            // Hands focus back to the main window only if this window held it.
            if (IsActive) {
                Application.Current.MainWindow.Focus();
            }
            ViewConstants.disposeShaderEffectRGBFilter(container);
            base.OnClosing(e);
        }

        private void stage_OnDisposing(ELM.Model.Stage stage)
        {
            // Closes through the dispatcher, which runs the OnClosing cleanup.
            Dispatcher.BeginInvoke(() =>
            {
                Close();
            });
        }

        private void StageMonitorWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            updateActivateState();
        }

        private void StageMonitorWindow_StateChanged(object sender, EventArgs a)
        {
            updateActivateState();
        }

        private void updateActivateState()
        {
            // Removing the handler first means repeated visibility or state changes can never
            // attach it twice.
            m_stageMerger.MergedFrameReady -= m_stageMerger_ValuesReady;
            if (IsVisible && WindowState != WindowState.Minimized)
            {
                m_stageMerger.MergedFrameReady += m_stageMerger_ValuesReady;
                m_refreshTimer.Start();
            }
            else
            {
                m_refreshTimer.Stop();
            }
        }

        private void m_stageMerger_ValuesReady(MergedFrame frame)
        {
            // When merging is off the frame is dropped, so refresh draws the strips' own pixels.
            refresh(m_stage.Model.MappedStrips, ShowMerge ? frame : null);
        }

        /// <summary>
        /// Clears the buffer, then plots each point at ((coordinate + 0.5) * scale) plus the
        /// border. With a scale of 5, X = 10 lands at column 52 + 2 = 54.
        /// </summary>
        private void refresh(List<MappedString> strips, MergedFrame frame)
        {
            updateBitmapIfRenderSizeChanged();
            if (m_bitmap == null)
            {
                return;
            }

            bool somethingToRender = false;

            bool isEmpty = strips.Count == 0;

            lock (m_bitmap)
            {
                var stride = m_bitmap.Stride;
                var bytesPerPixel = m_bitmap.BytesPerPixel;
                var data = m_bitmap.Data;

                Array.Clear(data, 0, data.Length);

                double colScale = (m_bitmap.Width - PREVIEW_BLACK_BORDER_SIZE * 2) / (double)m_stage.Width;
                double rowScale = (m_bitmap.Height - PREVIEW_BLACK_BORDER_SIZE * 2) / (double)m_stage.Height;

                Model.Console console = m_stage.MainView.Console;

                RGB result = new RGB();

                foreach (MappedString mappedString in strips)
                {
                    IntPoint[] points = mappedString.Points;
                    ReadOnlySpan<RGB> color = mappedString.Pixels;
                    float redMult = mappedString.redMult;
                    float greenMult = mappedString.greenMult;
                    float blueMult = mappedString.blueMult;

                    if (ShowMerge)
                    {
                        MergedStripView mergedStrip;
                        // A missing merged strip skips only that strip while the stage is
                        // inactive; otherwise the pass stops and the version is not bumped, so the
                        // timer does not commit this partial frame.
                        if (frame == null || !frame.tryGetMergedStrip(mappedString, out mergedStrip))
                        {
                            if (!m_stage.IsActive)
                            {
                                continue;
                            }
                            somethingToRender = false;
                            break;
                        }
                        color = mergedStrip.Pixels;
                        redMult = mergedStrip.redMult;
                        greenMult = mergedStrip.greenMult;
                        blueMult = mergedStrip.blueMult;
                    }

                    somethingToRender = true;

                    RGB maskR, maskG, maskB;
                    console.LEDPreviewColorCompsFor(mappedString, out maskR, out maskG, out maskB);

                    // Only the shared prefix of points and colours is drawn when their lengths
                    // differ.
                    for (var pointI = 0; pointI < points.Length && pointI < color.Length; pointI++)
                    {
                        // Points whose X is 65535 draw nothing.
                        if (points[pointI].X == 65535) {
                            continue;
                        }

                        int row = (int)((points[pointI].Y + 0.5) * rowScale);
                        int col = (int)((points[pointI].X + 0.5) * colScale);
                        int address = (row + PREVIEW_BLACK_BORDER_SIZE) * stride + (col + PREVIEW_BLACK_BORDER_SIZE) * bytesPerPixel;

                        // Each channel is normalised to 0..1 and multiplied by its multiplier,
                        // then passed to the matching mask from the console's LED preview colours;
                        // setAdd combines the three into result.
                        result.setAdd(
                            maskR.multRet(color[pointI].R / 255f * redMult),
                            maskG.multRet(color[pointI].G / 255f * greenMult),
                            maskB.multRet(color[pointI].B / 255f * blueMult));

                        // The bytes are written in B, G, R order to match Bgr24, and Math.Max
                        // keeps the brightest value where points overlap.
                        data[address] = Math.Max(data[address], result.B);
                        data[address + 1] = Math.Max(data[address + 1], result.G);
                        data[address + 2] = Math.Max(data[address + 2], result.R);
                    }
                }

                // An empty strip list still bumps the version, so the cleared black bitmap gets
                // shown.
                if (somethingToRender || isEmpty)
                {
                    m_updateVersion++;
                }
            }
        }

        /// <summary>
        /// Runs at most every 20 ms and commits only when refresh has produced a newer version;
        /// m_bitmap is set whenever the versions differ, because the version is only bumped after a
        /// bitmap exists.
        /// </summary>
        private void m_refreshTimer_Tick(object sender, EventArgs a)
        {
            if (m_renderVersion == m_updateVersion)
            {
                return;
            }

            m_renderVersion = m_updateVersion;
            lock (m_bitmap)
            {
                m_bitmap.commit();
            }
        }
    }
}
