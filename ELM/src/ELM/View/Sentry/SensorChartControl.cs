/*
 * Draws sensor series as stacked value lanes over one shared time axis and turns mouse and
 * keyboard input into changes of the visible time window and of per-unit value ranges. OnRender
 * filters each series' points and picks the time window: it follows "now", or uses the paused
 * bounds in m_viewMin/m_viewMax. It then assigns each series to a lane, lays the lanes out and
 * draws each one through renderLane, which returns a LaneCache. The plot geometry, time window and
 * lane caches of the finished frame are stored in the m_c* fields, and the input handlers read
 * them to map pixels to times and values. Handlers update m_viewMin/m_viewMax or m_yOverride and
 * call InvalidateVisual. They do nothing until a frame with data has set m_cacheValid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ELM.Model.Devices;
using ELM.Model.Sentry;
using ELM.ViewModel.Sentry;

namespace ELM.View.Sentry
{
    /// <summary>
    /// WPF chart control: stacked sensor lanes sharing one time axis, with value labels in a 32 DIP left gutter.
    ///
    /// The chart follows "now" until the user zooms or pans. The mouse wheel zooms the time axis around the cursor
    /// (Ctrl: value axis of the lane under the cursor, Shift: pan by a tenth of the window), dragging pans, and
    /// double-click, Escape or Ctrl+0 return to following. Hovering shows a crosshair with each series' nearest value.
    /// </summary>
    public sealed class SensorChartControl : FrameworkElement
    {
        // --- frozen brushes, pens and typeface shared by every instance ----------------
        private static readonly Pen s_gridPen;            // #22FFFFFF, 1-device-px grid/tick line
        private static readonly Pen s_axisPen;            // #44FFFFFF, 1-device-px plot border/axis line
        private static readonly Pen s_crosshairPen;       // #99FFFFFF, 1-device-px crosshair line
        private const double AxisFontSize = 10.0;         // DIP
        private static readonly Brush s_axisTextBrush;    // #B0B0B0, tick labels
        private static readonly Brush s_captionTextBrush; // #E0E0E0, lane caption
        private static readonly Brush s_neutralBandBrush; // #18FFFFFF, normal band when the lane is not shaded
        private static readonly Brush s_badgeBrush;       // #CC5A3A00, "paused" badge background
        private static readonly Brush s_badgeTextBrush;   // warm text on a dark ground for the paused badge/overridden caption
        private static readonly Brush s_readoutBackBrush; // translucent backing behind crosshair readout text
        private static readonly Typeface s_typeface;
        private const double CaptionHeight = 13.0;        // one label row above the lane's axis area
        private const double MinLaneHeightForCaption = 30.0;
        /// <summary>
        /// Smallest span a time zoom may reach, and the fallback span when a paused window has zero
        /// or negative length.
        /// </summary>
        private static readonly TimeSpan MinTimeSpan = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Every brush and pen is frozen here so all instances can share them; a frozen WPF
        /// Freezable cannot change and needs no change tracking while it is drawn.
        /// </summary>
        static SensorChartControl()
        {
            s_gridPen = new Pen(new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)), 1.0);
            s_gridPen.Brush.Freeze();
            s_gridPen.Freeze();
            s_axisPen = new Pen(new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF)), 1.0);
            s_axisPen.Brush.Freeze();
            s_axisPen.Freeze();
            s_crosshairPen = new Pen(new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)), 1.0);
            s_crosshairPen.Brush.Freeze();
            s_crosshairPen.Freeze();
            Brush axisText = new SolidColorBrush(Color.FromRgb(0xB0, 0xB0, 0xB0));
            axisText.Freeze();
            s_axisTextBrush = axisText;
            Brush captionText = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0));
            captionText.Freeze();
            s_captionTextBrush = captionText;
            Brush neutralBand = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
            neutralBand.Freeze();
            s_neutralBandBrush = neutralBand;
            Brush badge = new SolidColorBrush(Color.FromArgb(0xCC, 0x5A, 0x3A, 0x00));
            badge.Freeze();
            s_badgeBrush = badge;
            Brush badgeText = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x66));
            badgeText.Freeze();
            s_badgeTextBrush = badgeText;
            Brush readoutBack = new SolidColorBrush(Color.FromArgb(0xCC, 0x10, 0x10, 0x10));
            readoutBack.Freeze();
            s_readoutBackBrush = readoutBack;
            s_typeface = new Typeface("Segoe UI");
        }

        /// <summary>
        /// Set from DataContext and null when the DataContext is not a SensorChartViewModel;
        /// OnRender then shows the "no sensors" message.
        /// </summary>
        private ELM.ViewModel.Sentry.SensorChartViewModel m_vm;
        /// <summary>
        /// UTC bounds of the paused window. ensurePausedSeeded copies them from the last rendered
        /// frame before the first zoom or pan changes them.
        /// </summary>
        private DateTime m_viewMin, m_viewMax;       // used when !m_follow only
        /// <summary>
        /// Per-lane geometry from the last frame, read by the crosshair and by Ctrl+wheel zoom to
        /// map a Y pixel back to a value.
        /// </summary>
        private struct LaneCache
        {
            public int LaneIndex;
            /// <summary>
            /// Key into m_yOverride, so lanes that share this unit also share one overridden value
            /// range.
            /// </summary>
            public byte CanonicalUnit;
            public double AxisTop;
            public double AxisH;
            /// <summary>
            /// Copied from the lane; zoomLaneY uses twice this value as the smallest value span it
            /// allows.
            /// </summary>
            public double Quantum;
            public AxisRange Axis;          // Invalid = lane collapsed this frame
        }
        /// <summary>
        /// Starts empty so zoomLaneY loops over nothing before the first frame.
        /// </summary>
        private LaneCache[] m_cLanes = Array.Empty<LaneCache>();

        public SensorChartControl()
        {
            // Focus is needed for Escape and Ctrl+0 to reach OnKeyDown; a left press calls Focus()
            // explicitly.
            Focusable = true;
            DataContextChanged += onDataContextChanged;
            Loaded += onLoaded;
        }

        private void onLoaded(object sender, RoutedEventArgs a)
        {
            // The result feeds every FormattedText through makeText; if the DPI query throws, text
            // is laid out at 1.0 pixels per DIP.
            try { m_pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip; }
            catch { m_pixelsPerDip = 1.0; }
        }

        private void onDataContextChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            // Unsubscribes from the previous view model so its updates no longer trigger redraws
            // here.
            if (a.OldValue is ELM.ViewModel.Sentry.SensorChartViewModel old)
                old.SeriesUpdated -= onSeriesUpdated;
            m_vm = a.NewValue as ELM.ViewModel.Sentry.SensorChartViewModel;
            if (m_vm != null)
                m_vm.SeriesUpdated += onSeriesUpdated;
            // A new data source always starts following "now" with no value overrides.
            resetViewport();
            InvalidateVisual();
        }

        private void onSeriesUpdated(object sender, EventArgs a)
        {
            // With no series left, a pause or override would outlive its data, so the view goes
            // back to following.
            if (m_vm != null && m_vm.Series.Count == 0)
                resetViewport();        // no series left: drop any pause/pan/overrides
            InvalidateVisual();
        }
        /// <summary>
        /// Returns to following "now", drops every per-unit value override and ends any drag state.
        /// </summary>
        private void resetViewport()
        {
            m_follow = true;
            m_yOverride.Clear();
            m_dragging = false;
            m_dragPanning = false;
        }
        private double m_pixelsPerDip = 1.0;      // refreshed on Loaded; formatted text is created per frame (tick labels etc. are few)

        private bool m_follow = true;                               // true = following "now" (right edge = now)
        /// <summary>
        /// Value ranges set by Ctrl+wheel, keyed by canonical unit. renderLane uses a valid entry
        /// instead of solving the axis and draws the caption in the badge colour while one exists.
        /// </summary>
        private readonly Dictionary<byte, AxisRange> m_yOverride = new Dictionary<byte, AxisRange>();
        private bool m_hover;
        private Point m_hoverPos;
        /// <summary>
        /// int.MinValue never matches a rounded X, so the first hover move always redraws.
        /// </summary>
        private int m_lastHoverX = int.MinValue;

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Cleared first so that any early return below leaves the input handlers disabled; it
            // becomes true again only after a full frame with data.
            m_cacheValid = false;

            ELM.ViewModel.Sentry.SensorChartViewModel vm = m_vm;
            double w = ActualWidth, h = ActualHeight;
            if (w <= 1 || h <= 1)
                return;

            const double gutter = 32;
            const double captionTop = 6;
            // The plot is offset by the 32 DIP label gutter on the left and the 6 DIP caption
            // margin on top; its size comes from SensorChartMath.
            double plotW = SensorChartMath.PlotWidth(w);
            double plotH = SensorChartMath.PlotHeight(h);
            double plotX = gutter;
            double plotY = captionTop;
            double plotRight = plotX + plotW;
            double plotBottom = plotY + plotH;

            if (plotW <= 2 || plotH <= 2)
                return;

            // The baseline and message are drawn even without lanes, so the control is never
            // blank.
            if (vm == null || vm.Lanes.Count == 0)
            {
                dc.DrawLine(s_gridPen, new Point(plotX, plotBottom), new Point(plotRight, plotBottom));
                drawCentered(dc, Localizer.T("SensorChart.NoSensors", "No sensors detected"), plotX, plotY, plotW, plotH);
                return;
            }

            // --- ① filter each series to the retained window and find the oldest presented point ---
            DateTime utcNow = DateTime.UtcNow;
            TimeSpan maxWindow = vm.MaxWindow;
            int seriesCount = vm.Series.Count;
            SensorPoint[][] presented = new SensorPoint[seriesCount][];
            bool anyData = false;
            // Holds the earliest first point across all series; each series' first point is taken
            // as its oldest.
            DateTime unionMin = DateTime.MaxValue;
            for (int i = 0; i < seriesCount; i++)
            {
                SensorPoint[] pts = SensorChartMath.WithinWindow(vm.Series[i].Points(), utcNow, maxWindow);
                presented[i] = pts;
                if (pts.Length > 0)
                {
                    anyData = true;
                    if (pts[0].TimestampUtc < unionMin)
                        unionMin = pts[0].TimestampUtc;
                }
            }

            // Lanes exist but every series is empty inside the retained window.
            if (!anyData)
            {
                dc.DrawLine(s_gridPen, new Point(plotX, plotBottom), new Point(plotRight, plotBottom));
                drawCentered(dc, Localizer.T("SensorChart.WaitingForData", "Waiting for data…"), plotX, plotY, plotW, plotH);
                return;
            }

            // --- ② effective time window: follow "now" (sized to the data) or a user-panned window ---
            DateTime tMin, tMax;
            TimeSpan currentWindow;
            if (m_follow)
            {
                // In follow mode the window starts from the data's age, snapped against maxWindow,
                // and always ends at the current time.
                currentWindow = SensorChartMath.SnapWindow(utcNow - unionMin, maxWindow);
                tMax = utcNow;
                tMin = utcNow - currentWindow;
            }
            else
            {
                tMin = m_viewMin;
                tMax = m_viewMax;
                currentWindow = tMax - tMin;
                // Guards against an empty or inverted paused window. For example, with tMax at
                // 12:00:10, tMin becomes 12:00:05.
                if (currentWindow <= TimeSpan.Zero)
                {
                    currentWindow = MinTimeSpan;
                    tMin = tMax - currentWindow;
                }
            }

            // --- ③ re-filter each series to the current window ---
            SensorPoint[][] practicable = new SensorPoint[seriesCount][];
            // Second pass: the same filter applied to the already retained points, now ending at
            // tMax with the current span, so panned or zoomed frames draw only visible points.
            for (int i = 0; i < seriesCount; i++)
                practicable[i] = SensorChartMath.WithinWindow(presented[i], tMax, currentWindow);

            // --- ④ lane assignment and lane layout ---
            int laneCount = vm.Lanes.Count;
            // Each series goes to the first lane holding the same object by reference. A series
            // found in no lane falls back to lane 0, so every series is drawn somewhere.
            int[] seriesLane = new int[seriesCount];
            for (int i = 0; i < seriesCount; i++)
            {
                seriesLane[i] = 0;
                for (int l = 0; l < laneCount; l++)
                    if (indexOfSeries(vm.Lanes[l], vm.Series[i]) >= 0) { seriesLane[i] = l; break; }
            }
            double[] tops = new double[laneCount];
            double[] hs = new double[laneCount];
            // Fills tops and hs with each lane's top Y and height within the plot area.
            SensorChartMath.LayoutLanes(plotY, plotH, laneCount, 6, tops, hs);
            LaneCache[] lanes = new LaneCache[laneCount];
            // The returned caches are kept only at the end of the frame, together with the plot
            // geometry.
            for (int l = 0; l < laneCount; l++)
                lanes[l] = renderLane(dc, vm, vm.Lanes[l], practicable, seriesLane, l, tops[l], hs[l],
                    plotX, plotW, tMin, tMax);

            // --- bottom axis line + time labels ---
            dc.DrawLine(s_axisPen, new Point(plotX, plotBottom), new Point(plotRight, plotBottom));
            // The bottom line and time labels are drawn after the lanes so they sit on top of any
            // lane content.
            drawTimeLabels(dc, tMin, tMax, currentWindow, plotX, plotW, plotBottom);

            // --- paused badge + crosshair ---
            // captured for the input handlers; stale after resize until the next OnRender, which recomputes it.
            m_cPlotL = plotX;
            m_cPlotW = plotW;
            m_cPlotT = plotY;
            m_cPlotH = plotH;
            m_cTMin = tMin;
            m_cTMax = tMax;
            m_cLanes = lanes;
            m_cacheValid = true;

            if (!m_follow)
                drawPausedBadge(dc, plotRight, plotY);
            // The crosshair is hidden during a drag pan and is drawn last so its readouts cover
            // the series.
            if (m_hover && !m_dragPanning)
                drawCrosshair(dc, vm, practicable, seriesLane, lanes, plotX, plotW, plotBottom, tMin, tMax);
        }

        /// <summary>
        /// Returns the position of the series in the lane by reference identity, or -1 when the
        /// lane does not hold it.
        /// </summary>
        private static int indexOfSeries(SensorLaneViewModel lane, SensorSeriesViewModel s)
        {
            for (int i = 0; i < lane.Series.Count; i++)
                if (ReferenceEquals(lane.Series[i], s))
                    return i;
            return -1;
        }

        /// <summary>
        /// Draws one lane (axis solve, tick grid, normal band) and every series assigned to it, filling out
        /// the returned cache for the crosshair and zoom handlers.
        /// </summary>
        private LaneCache renderLane(DrawingContext dc, ELM.ViewModel.Sentry.SensorChartViewModel vm, SensorLaneViewModel lane, SensorPoint[][] practicable,
            int[] seriesLane, int laneIndex, double laneTop, double laneH,
            double plotX, double plotW, DateTime tMin, DateTime tMax)
        {
            // Axis starts Invalid, so each early return leaves a collapsed lane that the crosshair
            // and Ctrl+wheel zoom skip.
            var cache = new LaneCache { LaneIndex = laneIndex, CanonicalUnit = lane.CanonicalUnit, Axis = AxisRange.Invalid };
            if (laneH <= 1)
                return cache;
            // A caption row is reserved only in lanes at least 30 DIP tall. For example, a 40 DIP
            // lane gets 13 caption + 27 axis, while a 25 DIP lane uses all 25 for its axis.
            double captionH = laneH >= MinLaneHeightForCaption ? CaptionHeight : 0.0;
            double axisTop = laneTop + captionH;
            double axisH = laneH - captionH;
            cache.AxisTop = axisTop;
            cache.AxisH = axisH;
            cache.Quantum = lane.Quantum;

            if (axisH <= 1)
                return cache;

            // lane value range from the window-filtered points
            if (!SensorChartMath.TryUnionLaneRange(practicable, seriesLane, laneIndex, out double lo, out double hi))
                return cache;

            // --- axis solve (a user override wins) ---
            AxisRange axis;
            // A stored override is used only when valid; otherwise the axis is solved from the
            // visible data range and the lane's quantum and normal band.
            if (!m_yOverride.TryGetValue(lane.CanonicalUnit, out axis) || !axis.IsValid)
            {
                // A non-positive tick count is replaced by 2 so the solve still gets a usable
                // count for short lanes.
                int tickCount = SensorChartMath.TickCountForHeight(axisH);
                axis = SensorChartMath.SolveAxis(lo, hi, lane.Quantum, lane.NormalMin, lane.NormalMax, lane.HasNormalBand,
                    tickCount > 0 ? tickCount : 2, AxisPolicy.Default);
            }
            if (!axis.IsValid)
                return cache;
            cache.Axis = axis;

            // --- normal band rect, clamped to the lane ---
            if (lane.HasNormalBand)
            {
                // The band runs from the Y of NormalMax to the Y of NormalMin and is clipped to
                // the lane's axis area. If the band lies wholly outside the axis range, rectH is
                // not positive and nothing is drawn.
                double bandTop = axis.ValueToY(lane.NormalMax, axisTop, axisH);
                double bandBot = axis.ValueToY(lane.NormalMin, axisTop, axisH);
                if (bandTop < axisTop) bandTop = axisTop;
                if (bandBot > axisTop + axisH) bandBot = axisTop + axisH;
                double rectH = bandBot - bandTop;
                if (rectH > 0)
                {
                    // Shaded lanes take the first series' band brush; the others get the faint
                    // neutral fill.
                    Brush band = lane.ShouldShadeBand ? lane.Series[0].BandBrush : s_neutralBandBrush;
                    dc.DrawRectangle(band, null, new Rect(plotX, bandTop, plotW, rectH));
                }
            }

            // --- tick grid + tick labels ---
            if (SensorChartMath.TickCountForHeight(axisH) > 0)
            {
                for (int t = 0; t < axis.TickCount; t++)
                {
                    double tickValue = axis.TickAt(t);
                    double y = axis.ValueToY(tickValue, axisTop, axisH);
                    // Allows half a pixel of rounding; ticks further outside the axis area are
                    // skipped.
                    if (y < axisTop - 0.5 || y > axisTop + axisH + 0.5)
                        continue;
                    dc.DrawLine(s_gridPen, new Point(plotX, y), new Point(plotX + plotW, y));
                    string label = SensorChartMath.FormatAxisTick(tickValue, axis.Step, CultureInfo.CurrentCulture);
                    FormattedText ft = makeText(label, AxisFontSize, s_axisTextBrush);
                    // Labels are right-aligned 3 DIP left of the plot, inside the gutter, and
                    // centred on the grid line.
                    dc.DrawText(ft, new Point(plotX - 3 - ft.Width, y - ft.Height / 2));
                }
            }

            // --- lane caption row: symbol and axis range, highlighted while the range is user-overridden ---
            if (captionH > 0)
            {
                // The caption shows the axis span as "min…max", formatted at the axis step, and is
                // prefixed by the lane symbol when one exists.
                string range = SensorChartMath.FormatAxisTick(axis.Min, axis.Step, CultureInfo.CurrentCulture) + "…"
                    + SensorChartMath.FormatAxisTick(axis.Max, axis.Step, CultureInfo.CurrentCulture);
                string caption = string.IsNullOrEmpty(lane.Symbol) ? range : lane.Symbol + " " + range;
                bool overridden = m_yOverride.ContainsKey(lane.CanonicalUnit);
                dc.DrawText(makeText(caption, AxisFontSize, overridden ? s_badgeTextBrush : s_captionTextBrush),
                    new Point(plotX, laneTop));
            }

            // --- series: one polyline each, a dot for a single point ---
            for (int i = 0; i < practicable.Length && i < vm.Series.Count; i++)
            {
                if (seriesLane[i] != laneIndex)
                    continue;
                SensorPoint[] pts = practicable[i];
                if (pts.Length == 0)
                    continue;

                SensorSeriesViewModel series = vm.Series[i];
                // A single point would give a figure with no segments, so it is drawn as a 2.5 DIP
                // dot instead.
                if (pts.Length == 1)
                {
                    double x0 = SensorChartMath.TimeToX(pts[0].TimestampUtc, tMin, tMax, plotX, plotW);
                    double y0 = axis.ValueToY(pts[0].Value, axisTop, axisH);
                    dc.DrawEllipse(series.Color, null, new Point(x0, y0), 2.5, 2.5);
                    continue;
                }

                StreamGeometry geom = new StreamGeometry();
                using (StreamGeometryContext ctx = geom.Open())
                {
                    for (int k = 0; k < pts.Length; k++)
                    {
                        Point pt = new Point(SensorChartMath.TimeToX(pts[k].TimestampUtc, tMin, tMax, plotX, plotW),
                            axis.ValueToY(pts[k].Value, axisTop, axisH));
                        // The figure is open and unfilled, and each segment is stroked, so only
                        // the line appears.
                        if (k == 0)
                            ctx.BeginFigure(pt, false, false);
                        else
                            ctx.LineTo(pt, true, false);
                    }
                }
                // Freezing the finished geometry lets the renderer keep it without change
                // tracking.
                geom.Freeze();
                dc.DrawGeometry(null, series.Pen, geom);
            }

            return cache;
        }

        // --- paused badge: warm translucent rect + text at the plot's top-right corner ---
        private void drawPausedBadge(DrawingContext dc, double plotRight, double plotTop)
        {
            string text = Localizer.T("SensorChart.Paused", "⏸ Paused");
            FormattedText ft = makeText(text, AxisFontSize, s_badgeTextBrush);
            const double padX = 6, padY = 2;
            double badgeW = ft.Width + padX * 2;
            double badgeH = ft.Height + padY * 2;
            // The badge sits inside the plot, flush with its top-right corner.
            double x = plotRight - badgeW, y = plotTop;
            dc.DrawRoundedRectangle(s_badgeBrush, null, new Rect(x, y, badgeW, badgeH), 3, 3);
            dc.DrawText(ft, new Point(x + padX, y + padY));
        }

        // --- crosshair readout: time under the cursor + each series' nearest value at that column ---
        private void drawCrosshair(DrawingContext dc, ELM.ViewModel.Sentry.SensorChartViewModel vm, ELM.Model.Devices.SensorPoint[][] practicable, int[] seriesLane,
            LaneCache[] lanes, double plotX, double plotW, double plotBottom, DateTime tMin, DateTime tMax)
        {
            // Only X is clamped, so a cursor over the gutter or the label row still puts the line
            // on the plot edge.
            double cx = m_hoverPos.X;
            if (cx < plotX) cx = plotX; else if (cx > plotX + plotW) cx = plotX + plotW;
            dc.DrawLine(s_crosshairPen, new Point(cx, m_cPlotT), new Point(cx, plotBottom));

            DateTime t = SensorChartMath.XToTime(cx, tMin, tMax, plotX, plotW);
            TimeSpan window = tMax - tMin;
            // Times are kept in UTC and converted to local time only for display, using the same
            // format rules as the bottom axis.
            string timeText = SensorChartMath.FormatTimeTick(t.ToLocalTime(), window);
            FormattedText timeFt = makeText(timeText, AxisFontSize, s_captionTextBrush);
            double readY = plotBottom + 1;      // just below the bottom axis line
            double readX = cx - timeFt.Width / 2;
            // The time readout is centred on the line but kept inside the plot's horizontal
            // bounds.
            if (readX < plotX) readX = plotX;
            else if (readX + timeFt.Width > plotX + plotW) readX = plotX + plotW - timeFt.Width;
            dc.DrawRectangle(s_readoutBackBrush, null, new Rect(readX - 2, readY, timeFt.Width + 4, timeFt.Height));
            dc.DrawText(timeFt, new Point(readX, readY));

            // For each series, the point nearest in time to the cursor is marked and labelled,
            // using its lane's cached axis.
            for (int i = 0; i < practicable.Length && i < vm.Series.Count; i++)
            {
                int laneIndex = seriesLane[i];
                if (laneIndex < 0 || laneIndex >= lanes.Length)
                    continue;
                LaneCache lc = lanes[laneIndex];
                if (!lc.Axis.IsValid)
                    continue;
                SensorPoint[] pts = practicable[i];
                // A negative index means the series has no point to mark.
                int nearest = SensorChartMath.NearestIndexByTime(pts, t);
                if (nearest < 0)
                    continue;
                SensorSeriesViewModel series = vm.Series[i];
                double x = SensorChartMath.TimeToX(pts[nearest].TimestampUtc, tMin, tMax, plotX, plotW);
                double y = lc.Axis.ValueToY(pts[nearest].Value, lc.AxisTop, lc.AxisH);
                dc.DrawEllipse(series.Color, null, new Point(x, y), 3.0, 3.0);

                string valueText = SensorChartMath.FormatAxisTick(pts[nearest].Value, lc.Axis.Step, CultureInfo.CurrentCulture);
                if (!string.IsNullOrEmpty(series.Unit))
                    valueText += " " + series.Unit;
                FormattedText valueFt = makeText(valueText, AxisFontSize, series.Color);
                double x2 = x + 6;                        // flip to the left when there is no room on the right
                if (x2 + valueFt.Width > plotX + plotW)
                    x2 = x - 6 - valueFt.Width;
                double y2 = y - valueFt.Height / 2;
                // The label is clamped to its lane's axis area; if the label is taller than that
                // area, the bottom clamp wins.
                if (y2 < lc.AxisTop) y2 = lc.AxisTop;
                if (y2 + valueFt.Height > lc.AxisTop + lc.AxisH) y2 = lc.AxisTop + lc.AxisH - valueFt.Height;
                dc.DrawRectangle(s_readoutBackBrush, null, new Rect(x2 - 2, y2, valueFt.Width + 4, valueFt.Height));
                dc.DrawText(valueFt, new Point(x2, y2));
            }
        }

        // --- input interactions: wheel zoom (ctrl = value axis, shift = pan), drag-to-pan, double-click reset ---
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // Wheel input is ignored until a frame with data has cached its geometry.
            if (!m_cacheValid) return;
            // The factors are reciprocal (0.8 × 1.25 = 1.0), so one notch in and one notch out
            // restore the span, as long as no clamp changed it.
            double factor = e.Delta > 0 ? 0.8 : 1.25;     // wheel up = zoom in
            Point p = e.GetPosition(this);
            // Ctrl is checked before Shift, so Ctrl+Shift+wheel zooms the value axis.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                zoomLaneY(p, factor);
            else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                panByFraction(e.Delta > 0 ? -0.1 : 0.1);    // 10% of the window; wheel up = older data
            else
                zoomTimeX(p, factor);
            e.Handled = true;
            InvalidateVisual();
        }

        /// <summary>
        /// Time zoom around the time under the cursor; the result is then clamped to the retained window.
        /// </summary>
        private void zoomTimeX(Point p, double factor)
        {
            // Seeding first makes m_viewMin/m_viewMax hold the window now on screen before it is
            // scaled.
            ensurePausedSeeded();
            DateTime utcNow = DateTime.UtcNow;
            // Without a view model the retained window falls back to 15 minutes.
            TimeSpan maxWindow = m_vm != null ? m_vm.MaxWindow : TimeSpan.FromMinutes(15);
            // The time under the cursor, taken from the paused window and the cached plot bounds,
            // stays fixed while the span scales around it.
            DateTime anchored = SensorChartMath.XToTime(p.X, m_viewMin, m_viewMax, m_cPlotL, m_cPlotW);
            DateTime newMin, newMax;
            SensorChartMath.ZoomTimeAt(m_viewMin, m_viewMax, anchored, factor, MinTimeSpan, maxWindow, out newMin, out newMax);
            // A pan of zero is used only to clamp the zoomed window into the retained range that
            // ends now.
            SensorChartMath.PanTime(newMin, newMax, TimeSpan.Zero, utcNow - maxWindow, utcNow, out m_viewMin, out m_viewMax);
        }

        /// <summary>
        /// Only the first lane whose axis area contains the cursor Y is zoomed, and its unit's
        /// override is replaced. The time axis keeps following, and a cursor outside every lane
        /// changes nothing.
        /// </summary>
        private void zoomLaneY(Point p, double factor)
        {
            for (int l = 0; l < m_cLanes.Length; l++)
            {
                LaneCache lc = m_cLanes[l];
                if (!lc.Axis.IsValid || p.Y < lc.AxisTop || p.Y > lc.AxisTop + lc.AxisH)
                    continue;
                double anchoredValue = lc.Axis.YToValue(p.Y, lc.AxisTop, lc.AxisH);
                // For example, a quantum of 0.5 gives a smallest span of 1.0; lanes without a
                // positive quantum get no lower limit here.
                double minSpan = lc.Quantum > 0 ? lc.Quantum * 2 : 0.0;
                AxisRange zoomed = SensorChartMath.ZoomValueAt(lc.Axis, anchoredValue, factor, minSpan);
                if (zoomed.IsValid)
                    m_yOverride[lc.CanonicalUnit] = zoomed;
                // The search stops at the lane under the cursor even when the zoom result was
                // invalid.
                break;
            }
        }

        private void panByFraction(double frac)
        {
            ensurePausedSeeded();
            DateTime utcNow = DateTime.UtcNow;
            TimeSpan maxWindow = m_vm != null ? m_vm.MaxWindow : TimeSpan.FromMinutes(15);
            // The shift is a fraction of the current span. For example, a 10-minute window with
            // frac 0.1 moves by 60 s.
            TimeSpan delta = TimeSpan.FromSeconds((m_viewMax - m_viewMin).TotalSeconds * frac);
            SensorChartMath.PanTime(m_viewMin, m_viewMax, delta, utcNow - maxWindow, utcNow, out m_viewMin, out m_viewMax);
        }

        /// <summary>
        /// Acts only on the first switch out of follow mode, copying the last rendered window so
        /// the view does not jump when it pauses.
        /// </summary>
        private void ensurePausedSeeded()
        {
            if (m_follow)
            {
                m_viewMin = m_cTMin;
                m_viewMax = m_cTMax;
                m_follow = false;
            }
        }

        private const double DragThreshold = 3;        // DIP of movement before a press becomes a pan
        private bool m_dragging, m_dragPanning;
        private double m_dragStartX;
        /// <summary>
        /// The paused window at the moment panning began; every move pans from it rather than from
        /// the previous move.
        /// </summary>
        private DateTime m_dragViewMin, m_dragViewMax;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Focus();
            // A double-click resets before the cache check, so it works even when no data frame
            // exists, and its second press does not start a drag.
            if (e.ClickCount == 2)
            {
                resetViewport();
                InvalidateVisual();
                return;
            }
            if (!m_cacheValid)
                return;
            m_dragging = true;
            m_dragPanning = false;
            m_dragStartX = e.GetPosition(this).X;
            // Capture keeps moves and the release flowing here when the pointer leaves the control
            // during a drag.
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point p = e.GetPosition(this);
            // The positive-width check keeps dx / m_cPlotW from dividing by zero.
            if (m_dragging && m_cPlotW > 0)
            {
                double dx = p.X - m_dragStartX;
                if (!m_dragPanning)
                {
                    // Until the press has moved 3 DIP it stays a click, so the view is not paused
                    // by accident.
                    if (Math.Abs(dx) < DragThreshold) return;     // ignore jitter
                    ensurePausedSeeded();
                    m_dragViewMin = m_viewMin;                    // baseline fixed at pan-start (timestamps under the cursor do not move)
                    m_dragViewMax = m_viewMax;
                    m_dragPanning = true;
                }
                double seconds = (m_dragViewMax - m_dragViewMin).TotalSeconds;
                // Dragging right shows older data. For example, on a 300 DIP plot with a 60 s
                // window, dx = +30 gives −6 s.
                TimeSpan deltaTime = TimeSpan.FromSeconds(-(dx / m_cPlotW) * seconds);
                DateTime utcNow = DateTime.UtcNow;
                TimeSpan maxWindow = m_vm != null ? m_vm.MaxWindow : TimeSpan.FromMinutes(15);
                // The result is clamped into the retained range ending now, and it replaces the
                // view outright, so rounding never builds up across moves.
                SensorChartMath.PanTime(m_dragViewMin, m_dragViewMax, deltaTime, utcNow - maxWindow, utcNow, out m_viewMin, out m_viewMax);
                InvalidateVisual();
                return;
            }
            // hover: redraw only when the cursor reaches another pixel column
            m_hover = true;
            m_hoverPos = p;
            // Rounded X limits redraws to moves that cross into another pixel column.
            int ix = (int)Math.Round(p.X);
            if (ix != m_lastHoverX)
            {
                m_lastHoverX = ix;
                InvalidateVisual();
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Only a press that began a drag releases capture and marks the event handled.
            if (m_dragging)
            {
                m_dragging = false;
                m_dragPanning = false;
                ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (m_hover)
            {
                m_hover = false;
                // Resetting the column makes the next hover after re-entry redraw at once.
                m_lastHoverX = int.MinValue;
                InvalidateVisual();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Escape, or Ctrl+0 on the main keyboard row, returns to following "now" and clears
            // value overrides, as a double-click does.
            if (e.Key == Key.Escape || (e.Key == Key.D0 && (Keyboard.Modifiers & ModifierKeys.Control) != 0))
            {
                resetViewport();
                InvalidateVisual();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Start · middle · end time labels along the bottom axis line.
        /// </summary>
        private void drawTimeLabels(DrawingContext dc, DateTime tMin, DateTime tMax, TimeSpan window, double plotX, double plotW, double axisBottom)
        {
            string leftLabel = SensorChartMath.FormatTimeTick(tMin.ToLocalTime(), window);
            // The middle time is tMin plus half the window's ticks, converted to local time like
            // the two end labels.
            string midLabel = SensorChartMath.FormatTimeTick(tMin.AddTicks(window.Ticks / 2).ToLocalTime(), window);
            string rightLabel = SensorChartMath.FormatTimeTick(tMax.ToLocalTime(), window);

            FormattedText left = makeText(leftLabel, AxisFontSize, s_axisTextBrush);
            FormattedText mid = makeText(midLabel, AxisFontSize, s_axisTextBrush);
            FormattedText right = makeText(rightLabel, AxisFontSize, s_axisTextBrush);

            double y = axisBottom + 1;
            dc.DrawText(left, new Point(plotX, y));
            double midX = plotX + plotW / 2 - mid.Width / 2;
            // The middle label is drawn only when it stays more than 6 DIP clear of both end
            // labels, so labels never overlap on narrow plots.
            if (midX > plotX + left.Width + 6 && midX + mid.Width < plotX + plotW - right.Width - 6)
                dc.DrawText(mid, new Point(midX, y));
            dc.DrawText(right, new Point(plotX + plotW - right.Width, y));
        }

        private void drawCentered(DrawingContext dc, string text, double plotX, double plotY, double plotW, double plotH)
        {
            // Status messages use 11 DIP text, slightly larger than the 10 DIP axis labels,
            // centred in the plot area.
            FormattedText ft = makeText(text, 11.0, s_axisTextBrush);
            double x = plotX + (plotW - ft.Width) / 2;
            double y = plotY + (plotH - ft.Height) / 2;
            dc.DrawText(ft, new Point(x, y));
        }

        // --- plot geometry and time window of the last completed frame, used by the input handlers ---
        private bool m_cacheValid;        // true once a frame with data has been laid out
        /// <summary>
        /// Bounds of the plot area in DIP, used to turn mouse X and Y into times and lanes.
        /// </summary>
        private double m_cPlotL, m_cPlotW, m_cPlotT, m_cPlotH;
        private DateTime m_cTMin, m_cTMax;

        private FormattedText makeText(string text, double size, Brush brush)
        {
            // A null string is drawn as empty text instead of reaching FormattedText.
            return new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, s_typeface, size, brush, m_pixelsPerDip);
        }
    }
}
