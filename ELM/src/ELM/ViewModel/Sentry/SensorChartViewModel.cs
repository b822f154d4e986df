using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using ELM.Model.Devices;
using ELM.Model.Sentry;
using ELM.Model.Simulation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace ELM.ViewModel.Sentry
{
    // One lane: every series sharing a scientific dimension.
    public sealed class SensorLaneViewModel
    {
        public SensorLaneViewModel(byte canonicalUnit, IReadOnlyList<SensorSeriesViewModel> series)
        {
            CanonicalUnit = canonicalUnit;
            Dimension = SensorChartMath.DimensionOf(canonicalUnit);
            Symbol = SensorChartMath.DimensionSymbol(canonicalUnit);
            Series = series;

            // Read the shared quantum and normal band off the series' canonical units.
            double quantum = double.MaxValue;
            bool bandFound = false;
            double bandLow = 0, bandHigh = 0;
            for (int i = 0; i < series.Count; i++)
            {
                double scale = RdmSensorPrefix.Scale(series[i].Prefix);
                // A non-positive scale is ignored so it can never become the lane quantum; the
                // smallest positive scale among members wins.
                if (scale > 0 && scale < quantum)
                    quantum = scale;

                if (!series[i].HasNormalBand)
                    continue;

                // The first series with a band seeds both edges; later bands only widen them, so
                // the lane band is the union of member bands, not their overlap.
                if (!bandFound)
                {
                    bandLow = series[i].NormalMin;
                    bandHigh = series[i].NormalMax;
                    bandFound = true;
                    continue;
                }

                if (series[i].NormalMin < bandLow) bandLow = series[i].NormalMin;
                if (series[i].NormalMax > bandHigh) bandHigh = series[i].NormalMax;
            }

            // With no member reporting a positive prefix scale, the quantum falls back to 1.0
            // rather than leaving double.MaxValue as a bucket width.
            Quantum = quantum == double.MaxValue ? 1.0 : quantum;
            HasNormalBand = bandFound;
            NormalMin = bandLow;
            NormalMax = bandHigh;
        }

        public byte CanonicalUnit { get; }
        public SensorDimension Dimension { get; }
        public string Symbol { get; }
        public IReadOnlyList<SensorSeriesViewModel> Series { get; }

        // The coarsest member prefix — the lane's bucket width and resync floor.
        public double Quantum { get; }

        public bool HasNormalBand { get; }

        // Common-prefix band edges, at canonical-unit magnitudes.
        public double NormalMin { get; }
        public double NormalMax { get; }

        // A shared band is only a fair whole-chart shade when the lane has one member. With
        // several, the earlier series' band would paint over every later series — whose line
        // is, after adopting the shared amplitude, rail-to-rail — and that reads as if the
        // later series has no band at all. Each sparkline shades its own lane instead.
        public bool ShouldShadeBand => HasNormalBand && Series.Count == 1;
    }

    // Owns one trace pane: the watched series, their chart-local color assignment, and the
    // refresh timer. All graph state is transient — nothing here is persisted.
    public sealed class SensorChartViewModel : ObservableObject, IDisposable
    {
        // Acquisition requests are expensive enough that the five-second default polling
        // would make a chart feel broken. This bounded chart cadence gives responsive
        // feedback matched to the Full PID Guard history window without turning a whole
        // RDM universe into background discovery.
        public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromMilliseconds(1500);

        public ObservableCollection<SensorSeriesViewModel> Series { get; } = new();

        // Recomputed on every change to Series. The canvas lays out and draws lanes.
        public ObservableCollection<SensorLaneViewModel> Lanes { get; } = new();

        readonly SensorHistoryRecorder m_recorder;
        private readonly Action<RdmUid>? m_refresh;
        private DispatcherTimer? m_timer;
        RdmUid m_uid;
        bool m_disposed;

        public SensorChartViewModel(Action<RdmUid>? refresh)
            : this(refresh, new SensorHistoryRecorder())
        {
        }

        // A page that is no longer visible must stop its acquisition timer. CapturePage
        // calls Dispose when a different device is chosen; this explicit state covers
        // Single whenever the tab is hidden without unloading it.
        bool m_active = true;

        internal SensorChartViewModel(Action<RdmUid>? refresh, SensorHistoryRecorder recorder)
        {
            m_refresh = refresh;
            m_recorder = recorder ?? new SensorHistoryRecorder();
        }

        public TimeSpan MaxWindow => m_recorder.MaxAge;

        // Raised after any change to the watched series, snapshot capture included, so
        // SensorChartControl redraws both passive polling and explicit refresh.
        public event EventHandler? SeriesUpdated;

        // Exposed so the PID Guard page can seed history from responses it has already
        // acquired, rather than spending another acquisition on its own timer.
        internal SensorHistoryRecorder Recorder => m_recorder;

        public void SetDevice(RdmUid uid)
        {
            m_uid = uid;
        }

        public void SetActive(bool active)
        {
            m_active = active;
            if (active)
                ensureTimer();
            else
                stopTimer();
        }

        // Adds a watched series, allocates a stable chart-local color, and records it.
        // Returns false when the recorder refuses subscription at its lifetime cap.
        public bool AddSeries(in SensorReading def)
        {
            // A sensor already watched is reported as success without a second subscription, so
            // callers can add the same sensor twice harmlessly.
            if (containsSeries(def.SensorNumber))
                return true;

            // Subscription comes before any view-model state changes, so a refused subscription
            // leaves Series, Lanes and the timer untouched.
            if (!m_recorder.Subscribe(m_uid, def.SensorNumber))
                return false;

            // The color is picked before the new series joins Series, so the scan sees only colors
            // held by existing series.
            int colorIndex = lowestFreeColorIndex();
            SensorSeriesViewModel vm = new SensorSeriesViewModel(m_recorder, m_uid, def, colorIndex);
            Series.Add(vm);

            // Adding a series is an explicit acquisition: one immediate read gives the
            // graph a first point before the timer's first pass.
            if (def.HasValue)
                m_recorder.Record(m_uid, def);

            rebuildLanes();
            ensureTimer();
            raiseSeriesUpdated();
            return true;
        }

        // Removes a series, clears only that recording, and returns the freed color.
        public void RemoveSeries(byte sensorNumber)
        {
            for (int i = 0; i < Series.Count; i++)
            {
                if (Series[i].Number != sensorNumber)
                    continue;
                Series.RemoveAt(i);
                break;
            }

            // Unsubscribe runs even when no matching series was found, so the recorder entry for
            // that number is dropped either way.
            m_recorder.Unsubscribe(m_uid, sensorNumber);

            // The timer stops once the last series goes; the next AddSeries restarts it through
            // ensureTimer.
            if (Series.Count == 0)
                stopTimer();

            rebuildLanes();
            raiseSeriesUpdated();
        }

        // Records the watched series from a snapshot the response cache already captured.
        // Refresh needs a second pass to arrive, and a snapshot the caller already holds
        // should get its line without one.
        public void Capture(IReadOnlyList<SensorReading> snapshot)
        {
            // A null snapshot or an empty chart is a no-op: no lanes are rebuilt and SeriesUpdated
            // is not raised.
            if (snapshot == null || Series.Count == 0)
                return;

            for (int i = 0; i < Series.Count; i++)
            {
                byte number = Series[i].Number;
                for (int s = 0; s < snapshot.Count; s++)
                {
                    SensorReading def = snapshot[s];
                    if (def.SensorNumber != number)
                        continue;
                    // A reading without a value still refreshes metadata below but adds no point
                    // to the history.
                    if (def.HasValue)
                        m_recorder.Record(m_uid, def);

                    // Bands can arrive after the series was added from a name-only response.
                    Series[i].RefreshMetadata(def);
                    break;
                }
            }

            rebuildLanes();
            raiseSeriesUpdated();
        }

        // Forget the device entirely — every series, every recording, all roots.
        public void Clear()
        {
            // The timer stops first so no tick can fire against a half-cleared chart.
            stopTimer();
            Series.Clear();
            Lanes.Clear();
            m_recorder.ClearAll();
            raiseSeriesUpdated();
        }

        public void Dispose()
        {
            // Dispose is idempotent; a second call does nothing. Unlike Clear, it raises no
            // SeriesUpdated.
            if (m_disposed)
                return;
            m_disposed = true;
            stopTimer();
            // Dropping the timer reference means a later SetActive(true) would build a fresh
            // timer, since ensureTimer does not consult m_disposed.
            m_timer = null;
            Series.Clear();
            Lanes.Clear();
            m_recorder.ClearAll();
        }

        bool containsSeries(byte number)
        {
            for (int i = 0; i < Series.Count; i++)
            {
                if (Series[i].Number == number)
                    return true;
            }
            return false;
        }

        // Regroups the current series into lanes. Cheap — a series count of 8 — and run
        // after every membership change and every snapshot capture.
        void rebuildLanes()
        {
            int count = Series.Count;
            if (count == 0)
            {
                // Clearing only when lanes exist avoids a collection change, and so a redraw, when
                // the chart was already empty.
                if (Lanes.Count > 0)
                    Lanes.Clear();
                return;
            }

            byte[] units = new byte[count];
            for (int i = 0; i < count; i++)
                units[i] = Series[i].UnitCode;

            int[] laneOfSeries = new int[count];
            // Lane arrays are sized to the series count because there can be at most one lane per
            // series.
            byte[] laneUnits = new byte[count];
            int laneCount = SensorChartMath.AssignLanes(units, laneOfSeries, laneUnits);

            // Lanes are built completely into a separate list first, so the observable collection
            // is only touched once a real difference is known.
            List<SensorLaneViewModel> rebuilt = new List<SensorLaneViewModel>(laneCount);
            for (int lane = 0; lane < laneCount; lane++)
            {
                List<SensorSeriesViewModel> members = new List<SensorSeriesViewModel>();
                for (int i = 0; i < count; i++)
                {
                    if (laneOfSeries[i] == lane)
                        members.Add(Series[i]);
                }
                rebuilt.Add(new SensorLaneViewModel(laneUnits[lane], members));
            }

            // Equality before replacement: SensorChartControl redraws on every Lanes mutation,
            // and a snapshot capture that changes no lane must not draw.
            if (!lanesDiffer(rebuilt))
                return;

            Lanes.Clear();
            for (int i = 0; i < rebuilt.Count; i++)
                Lanes.Add(rebuilt[i]);
        }

        // The assignment is deterministic, so an equal series set yields the same lanes in the
        // same order; comparing the observable fields catches a changed membership, dimension,
        // folded quantum, or band. When the sets genuinely differ the lanes are replaced
        // wholesale — lanes are value objects, so a renumbered list is the honest boundary.
        bool lanesDiffer(List<SensorLaneViewModel> other)
        {
            if (other.Count != Lanes.Count)
                return true;

            for (int i = 0; i < other.Count; i++)
            {
                SensorLaneViewModel a = other[i];
                SensorLaneViewModel b = Lanes[i];

                if (a.CanonicalUnit != b.CanonicalUnit || a.Series.Count != b.Series.Count)
                    return true;
                if (a.HasNormalBand != b.HasNormalBand)
                    return true;

                // The quantum decides prefix groups and the band is the shared shade — the two
                // values a re-read amplitude change actually moves without touching membership.
                if (a.HasNormalBand && (a.NormalMin != b.NormalMin || a.NormalMax != b.NormalMax))
                    return true;
                if (a.Quantum != b.Quantum)
                    return true;

                for (int s = 0; s < a.Series.Count; s++)
                {
                    // Members are compared by reference: the same series objects in the same order
                    // mean the same lane content.
                    if (!ReferenceEquals(a.Series[s], b.Series[s]))
                        return true;
                }
            }

            return false;
        }

        int lowestFreeColorIndex()
        {
            int count = SensorChartPalette.Colors.Length;
            // Scans for the smallest index no current series holds, so a color freed by
            // RemoveSeries is handed to the next added series before any higher one.
            for (int i = 0; i < count; i++)
            {
                bool inUse = false;
                for (int s = 0; s < Series.Count; s++)
                {
                    if (Series[s].ColorIndex == i)
                    {
                        inUse = true;
                        break;
                    }
                }
                if (!inUse)
                    return i;
            }

            // More series than colors: fall back to cycling. Eight watched sensors on one
            // chart is well past the point a chart is legible anyway.
            return Series.Count % count;
        }

        void ensureTimer()
        {
            // Unit tests construct the view model without WPF. Never allocate a live
            // DispatcherTimer merely because AddSeries was called.
            if (Application.Current is null)
                return;
            if (m_refresh is null)
                return;
            if (!m_active)
                return;

            // The timer is created once and reused; later calls only restart it, so Tick is never
            // subscribed twice.
            if (m_timer is null)
            {
                // The interval is read only when the timer is created; changing RefreshInterval
                // later does not affect an existing timer.
                m_timer = new DispatcherTimer { Interval = RefreshInterval };
                m_timer.Tick += onTimerTick;
            }
            // A timer only runs while there is something to refresh.
            if (Series.Count > 0 && !m_timer.IsEnabled)
                m_timer.Start();
        }

        void onTimerTick(object? sender, EventArgs e)
        {
            // A tick with no series stops the timer instead of issuing an empty refresh.
            if (Series.Count == 0)
            {
                stopTimer();
                return;
            }

            // Any exception from the refresh callback is swallowed, so the timer keeps ticking
            // after a failed acquisition.
            try { m_refresh?.Invoke(m_uid); }
            catch { /* a failed refresh must not kill the chart */ }
        }

        void stopTimer()
        {
            if (m_timer is not null)
                m_timer.Stop();
        }

        void raiseSeriesUpdated()
        {
            SeriesUpdated?.Invoke(this, EventArgs.Empty);
        }
    }

    // Colorblind-safe palette, assigned to series by the chart itself. Stable per series for
    // the life of the page — never tied to list index, so the survivors of a deletion keep
    // their color.
    public static class SensorChartPalette
    {
        public static readonly Color[] Colors =
        {
            Color.FromRgb(0x4F, 0xC3, 0xF7), // light blue
            Color.FromRgb(0x81, 0xC7, 0x84), // light green
            Color.FromRgb(0xFF, 0xB7, 0x4D), // amber
            Color.FromRgb(0xE5, 0x73, 0x73), // red
            Color.FromRgb(0xBA, 0x68, 0xC8), // purple
            Color.FromRgb(0xFF, 0xD5, 0x4F), // yellow
            Color.FromRgb(0x4D, 0xB6, 0xAC), // teal
            Color.FromRgb(0xF0, 0x62, 0x92)  // pink
        };

        public static Color ColorAt(int index)
        {
            int count = Colors.Length;
            // Double modulo keeps negative indexes in range: index -1 with eight colors gives ((-1
            // % 8) + 8) % 8 = 7, where a single % would give -1 and throw.
            return Colors[((index % count) + count) % count];
        }

        public static Brush BrushAt(int index)
        {
            SolidColorBrush brush = new SolidColorBrush(ColorAt(index));
            // Frozen brushes and pens are immutable and usable across threads, and WPF need not
            // track changes on them while drawing.
            brush.Freeze();
            return brush;
        }

        public static Pen PenAt(int index)
        {
            SolidColorBrush brush = new SolidColorBrush(ColorAt(index));
            brush.Freeze();
            Pen pen = new Pen(brush, 1.6);
            pen.Freeze();
            return pen;
        }

        // The per-series normal band is the series color at low alpha: the band is tinted
        // per series rather than one shared shade, and the legend already carries the color,
        // so the band reads as belonging to its line.
        static Brush[] buildBandBrushes()
        {
            Brush[] brushes = new Brush[Colors.Length];
            for (int i = 0; i < Colors.Length; i++)
            {
                Color c = Colors[i];
                // Alpha 0x22 is about 13% opacity, light enough that the line over the band stays
                // readable.
                SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(0x22, c.R, c.G, c.B));
                brush.Freeze();
                brushes[i] = brush;
            }
            return brushes;
        }

        /// <summary>
        /// Band brushes are built once per process and shared by every series with the same color
        /// index.
        /// </summary>
        static readonly Brush[] s_bandBrushes = buildBandBrushes();

        public static Brush BandBrushAt(int index)
        {
            int count = s_bandBrushes.Length;
            // Same wrap as ColorAt, so a series' band brush always matches its line color for any
            // index.
            return s_bandBrushes[((index % count) + count) % count];
        }
    }

    // One watched sensor on one chart: its stored definition, its chart-local color, and the
    // accessor the drawing code uses to pull recorded points. The points live in the shared
    // recorder, keyed by device + sensor number — a second chart over the same device reads
    // the same points.
    public sealed class SensorSeriesViewModel : ObservableObject
    {
        readonly SensorHistoryRecorder m_recorder;
        readonly RdmUid m_uid;

        public SensorSeriesViewModel(SensorHistoryRecorder recorder, RdmUid uid, in SensorReading def, int colorIndex)
        {
            m_recorder = recorder;
            m_uid = uid;
            Number = def.SensorNumber;
            ColorIndex = colorIndex;
            Color = SensorChartPalette.BrushAt(colorIndex);
            Pen = SensorChartPalette.PenAt(colorIndex);
            BandBrush = SensorChartPalette.BandBrushAt(colorIndex);
            applyMetadata(def);
        }

        public byte Number { get; }
        public string Name { get; private set; } = string.Empty;
        public string Unit { get; private set; } = string.Empty;
        public byte UnitCode { get; private set; }
        public byte Prefix { get; private set; }

        // Normal band in the canonical unit's own magnitude. Equal bounds mean
        // the device reported no band for this sensor.
        public double NormalMin { get; private set; }
        public double NormalMax { get; private set; }
        public bool HasNormalBand { get; private set; }

        // The device's own recorded range, scaled.
        public double RecordedLowest { get; private set; }
        public double RecordedHighest { get; private set; }

        public int ColorIndex { get; }
        public Brush Color { get; }
        public Pen Pen { get; }
        public Brush BandBrush { get; }

        public RdmUid Uid => m_uid;

        public string Legend
        {
            get
            {
                if (!string.IsNullOrEmpty(Unit))
                    return Name + awe.jlw(95911) + Unit + awe.jlw(95545);
                return Name;
            }
        }

        // Descriptor bands and names can arrive after subscription. Metadata belongs to the
        // series; only a complete reading advances the persisted scalar rings.
        public void RefreshMetadata(in SensorReading def)
        {
            // A reading for another sensor number is ignored, so a mismatched snapshot entry
            // cannot overwrite this series' name or band.
            if (def.SensorNumber != Number)
                return;
            applyMetadata(def);
        }

        void applyMetadata(in SensorReading def)
        {
            Name = string.IsNullOrEmpty(def.Name) ? awe.jlw(95720) + def.SensorNumber.ToString() : def.Name;
            UnitCode = def.Unit;
            Prefix = def.Prefix;
            Unit = VirtualSensorCatalog.UnitSymbol(def.Unit);

            double scale = RdmSensorPrefix.Scale(def.Prefix);
            // Bounds are multiplied by the prefix scale so bands from series with different
            // prefixes compare at canonical magnitude; for example a scale of 0.001 turns a raw
            // 500 into 0.5.
            NormalMin = def.NormalMin * scale;
            NormalMax = def.NormalMax * scale;
            // The device flag alone is not enough: a band whose max is not above its min counts as
            // no band.
            HasNormalBand = def.HasNormalBand && def.NormalMax > def.NormalMin;

            RecordedLowest = def.ScaledLowest;
            RecordedHighest = def.ScaledHighest;

            // Name, Unit, Legend and the recorded range raise change notifications (the detail
            // view lists them per series); band and prefix changes reach the chart through lane
            // rebuilds and SeriesUpdated instead.
            OnPropertyChanged("Name");
            OnPropertyChanged("Unit");
            OnPropertyChanged("Legend");
            OnPropertyChanged(nameof(RecordedLowest));
            OnPropertyChanged(nameof(RecordedHighest));
        }

        // Copies out the recorded samples. One snapshot per series per paint pass — the
        // caller filters to the visible window, so this could be the window instead, but the
        // whole ring is small enough (a few hundred) that the copy is cheap.
        public SensorPoint[] Points()
        {
            // Each call returns a new array from the shared recorder, so two charts on the same
            // device and sensor see the same points.
            return m_recorder.Snapshot(m_uid, Number);
        }
    }
}
