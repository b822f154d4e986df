/*
 * Pure chart arithmetic for the sensor view: it trims point series to a time window, groups
 * sensors into lanes by canonical unit and orders those lanes by quantity class, solves each
 * lane's value axis, and lays lanes out vertically. It then maps between time and pixels, zooms
 * and pans in time or value, and formats tick labels. No mutable state is shared; the methods read
 * only the gutter constants and two static tables. The lane methods chain by lane number:
 * AssignLanes yields the lane indices that LaneQuantum, TryUnionLaneRange and LayoutLanes consume,
 * and TickCountForHeight supplies a tick count that SolveAxis can aim at.
 */
using System;
using System.Collections.Generic;
using ELM.Model.Devices;
using ELM.Model.Simulation;

namespace ELM.Model.Sentry
{
    public static class SensorChartMath
    {
        /// <summary>
        /// Pixel insets around the plot area that PlotWidth and PlotHeight subtract; e.g. a
        /// 400-pixel-wide control leaves 400 - 32 - 6 = 362 pixels for data.
        /// </summary>
        public const double GutterLeft   = 32.0;
        public const double GutterRight  = 6.0;
        public const double GutterTop    = 6.0;
        public const double GutterBottom = 16.0;
        /// <summary>
        /// LayoutLanes does not read this directly; it takes the gap as its gapPx argument.
        /// </summary>
        public const double LaneGap      = 6.0;
        /// <summary>
        /// Lanes shorter than this get zero ticks from TickCountForHeight.
        /// </summary>
        public const double MinLaneHeightForTicks = 34.0;

        /// <summary>
        /// Ascending candidate window lengths for SnapWindow, which depends on this order to return
        /// the smallest rung that covers the data and uses the last entry as its fallback.
        /// </summary>
        static readonly TimeSpan[] s_windowRungs = new[]
        {
            TimeSpan.FromSeconds(30),
            TimeSpan.FromMinutes(1),
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(10),
            TimeSpan.FromMinutes(15),
        };

        /// <summary>
        /// One suffix per power of 1000 for formatWithSuffix; index 0 is the unscaled case, and
        /// each pass of its loop divides by another 1000 and moves one index right.
        /// </summary>
        static readonly string[] s_suffixes = { "", "k", "M", "G", "T", "P", "µ", "m", "n" };

        /// <summary>
        /// Returns a new array of the points stamped within the closed range [nowUtc - window,
        /// nowUtc], in input order, without modifying the input; null or empty input yields an
        /// empty array, never null.
        /// </summary>
        public static SensorPoint[] WithinWindow(SensorPoint[] points, DateTime nowUtc, TimeSpan window)
        {
            if (points == null || points.Length == 0)
                return Array.Empty<SensorPoint>();

            // Both ends are inclusive: a point stamped exactly at the cutoff or exactly at nowUtc
            // is kept.
            var cutoff = nowUtc - window;
            var kept = new List<SensorPoint>(points.Length);
            for (var i = 0; i < points.Length; i++)
            {
                DateTime t = points[i].TimestampUtc;
                if (t < cutoff) continue;
                if (t > nowUtc) continue;  // exclude future-stamped points
                kept.Add(points[i]);
            }
            return kept.ToArray();
        }

        /// <summary>
        /// Linear scan for the smallest and largest Value; on false both outs are 0, so callers
        /// must check the result before using min and max.
        /// </summary>
        public static bool TryComputeRange(SensorPoint[] points, out double min, out double max)
        {
            min = 0.0;
            max = 0.0;
            if (points == null || points.Length == 0)
                return false;

            // Seeding from the first point avoids any sentinel, so all-negative or all-positive
            // series work alike.
            double lo = points[0].Value;
            double hi = points[0].Value;
            for (var i = 1; i < points.Length; i++)
            {
                double v = points[i].Value;
                if (v < lo) lo = v;
                if (v > hi) hi = v;
            }

            min = lo;
            max = hi;
            return true;
        }

        // Folds the alternate voltage codes (3, 4) onto 2 and the alternate current codes (6, 7)
        // onto 5, so each quantity shares one lane.
        public static byte CanonicalUnit(byte unitCode)
        {
            if (unitCode == 3 || unitCode == 4)
                return 2;
            if (unitCode == 6 || unitCode == 7)
                return 5;
            return unitCode;
        }

        /// <summary>
        /// Maps a raw unit code, alternate codes included, to its quantity class; any code not
        /// listed falls to Other, so unknown codes still get a place in the lane order.
        /// </summary>
        public static SensorDimension DimensionOf(byte unitCode)
        {
            switch (unitCode)
            {
                case 0: return SensorDimension.Unitless;
                case 1: return SensorDimension.Temperature;
                case 2:
                case 3:
                case 4:
                    return SensorDimension.Voltage;
                case 5:
                case 6:
                case 7:
                    return SensorDimension.Current;
                case 8: return SensorDimension.Frequency;
                case 9: return SensorDimension.Resistance;
                case 10: return SensorDimension.Power;
                case 11: return SensorDimension.Mass;
                case 12: return SensorDimension.Length;
                case 21: return SensorDimension.Time;
                case 22: return SensorDimension.Angle;
                case 26: return SensorDimension.Illuminance;
                default: return SensorDimension.Other;
            }
        }

        // The catalog order (Temperature, Voltage, Current, Power, Frequency,
        // Resistance, Illuminance, Time, Angle, Mass, Length, Other, Unitless) — NOT arbitrary.
        // Drives quantity-class grouping ONLY (which lane, in what order).
        public static int DimensionOrder(SensorDimension d)
        {
            switch (d)
            {
                case SensorDimension.Temperature: return 0;
                case SensorDimension.Voltage: return 1;
                case SensorDimension.Current: return 2;
                case SensorDimension.Power: return 3;
                case SensorDimension.Frequency: return 4;
                case SensorDimension.Resistance: return 5;
                case SensorDimension.Illuminance: return 6;
                case SensorDimension.Time: return 7;
                case SensorDimension.Angle: return 8;
                case SensorDimension.Mass: return 9;
                case SensorDimension.Length: return 10;
                case SensorDimension.Other: return 11;
                case SensorDimension.Unitless: return 12;
                // Values outside the enum sort after Unitless.
                default: return 13;
            }
        }

        /// <summary>
        /// Turns a null from the catalog into an empty string so a label can append the symbol
        /// without a check.
        /// </summary>
        public static string DimensionSymbol(byte canonicalUnit)
        {
            string s = VirtualSensorCatalog.UnitSymbol(canonicalUnit);
            return s ?? "";
        }

        // Assign each sensor to a lane keyed by its canonical UnitCode.
        // O(N²) distinct-set; N is a handful of sensors. Returns the
        // distinct lane count; fills laneOf[i] PARALLEL to unitCodes[i] (NOT point index); and
        // writes the lane's canonical unit into laneUnits[lane].
        // After the set is built it is SORTED by CompareLaneUnits, with ties kept in the
        // first-seen order; laneOf[] comes out mapped to the SORTED indices so it stays
        // parallel to unitCodes and self-consistent with LaneQuantum/TryUnionLaneRange/
        // LayoutLanes (which all index by lane number).
        public static int AssignLanes(ReadOnlySpan<byte> unitCodes, Span<int> laneOf, Span<byte> laneUnits)
        {
            int n = unitCodes.Length;
            if (n == 0)
                return 0;

            // First pass collects distinct canonical units in first-seen order; a new unit that
            // arrives once laneUnits is full is not recorded, and its sensors fall to lane 0 in
            // the mapping pass.
            int distinct = 0;
            for (int i = 0; i < n; i++)
            {
                byte canon = CanonicalUnit(unitCodes[i]);
                bool found = false;
                for (int j = 0; j < distinct; j++)
                {
                    if (laneUnits[j] == canon) { found = true; break; }
                }
                if (!found && distinct < laneUnits.Length)
                    laneUnits[distinct++] = canon;
            }

            // Insertion sort laneUnits[0..distinct-1] ascending by CompareLaneUnits, then map
            // laneOf[] to the sorted indices.
            // n and distinct are tiny here, so the re-find loop is not an issue.
            for (int i = 1; i < distinct; i++)
            {
                // Shifts each unit that compares greater one slot right until key's slot is found;
                // strict > stops at equal elements, keeping the sort stable, and laneOf is
                // untouched here because it is rebuilt afterwards.
                byte key = laneUnits[i];
                int p = i - 1;
                while (p >= 0 && CompareLaneUnits(laneUnits[p], key) > 0)
                {
                    laneUnits[p + 1] = laneUnits[p];
                    p--;
                }
                laneUnits[p + 1] = key;
            }
            // Second pass re-finds each sensor's canonical unit in the sorted set; e.g. codes {3,
            // 1, 5, 2} canonicalise to {2, 1, 5, 2}, collect as [2, 1, 5], sort to [1, 2, 5]
            // (Temperature, Voltage, Current) and map to laneOf = [1, 0, 2, 1].
            for (int i = 0; i < n; i++)
            {
                byte canon = CanonicalUnit(unitCodes[i]);
                // Default 0 covers a unit that was left out because laneUnits was full.
                laneOf[i] = 0;
                for (int j = 0; j < distinct; j++)
                {
                    if (laneUnits[j] == canon)
                    {
                        laneOf[i] = j;
                        break;
                    }
                }
            }
            return distinct;
        }

        // Quantity-class-first ordering (catalog order via DimensionOrder), then UnitCode as a
        // deterministic tiebreak. Returns 0 only for equal codes.
        public static int CompareLaneUnits(byte a, byte b)
        {
            // Example: 5 (Current, class 2) against 2 (Voltage, class 1) returns 1 on class alone;
            // 3 against 2 are both Voltage, so the raw-code tiebreak returns 1.
            int classA = DimensionOrder(DimensionOf(a));
            int classB = DimensionOrder(DimensionOf(b));
            if (classA != classB)
                return classA < classB ? -1 : 1;
            if (a != b)
                return a < b ? -1 : 1;
            return 0;
        }

        // The lane's quantum = the SMALLEST positive prefix-scale among the lane's sensors, or 1.0
        // when there is none.
        public static double LaneQuantum(ReadOnlySpan<byte> prefixes, ReadOnlySpan<int> laneOf, int lane)
        {
            // MaxValue marks 'no candidate yet' and survives only when no sensor in the lane has a
            // positive scale, in which case 1.0 is returned.
            double best = double.MaxValue;
            // Stops at the shorter span, so extra entries in either are ignored; prefixes[i] must
            // belong to the same sensor as laneOf[i].
            for (int i = 0; i < prefixes.Length && i < laneOf.Length; i++)
            {
                if (laneOf[i] != lane)
                    continue;

                // Non-positive scales are skipped so they cannot pull the quantum to zero or
                // below.
                double scale = RdmSensorPrefix.Scale(prefixes[i]);
                if (scale <= 0)
                    continue;

                if (scale < best)
                    best = scale;
            }
            return best == double.MaxValue ? 1.0 : best;
        }

        // Union the per-lane data min/max. Mirrors TryComputeRange but over every
        // series in the lane. min/max out of the union; false if the lane has no points.
        public static bool TryUnionLaneRange(SensorPoint[][] windowed, ReadOnlySpan<int> laneOf, int lane, out double min, out double max)
        {
            min = 0;
            max = 0;
            bool found = false;

            // windowed[s] is sensor s's series, parallel to laneOf as AssignLanes fills it; empty
            // series are skipped so their 0 outs never pull the union toward zero.
            for (int s = 0; s < windowed.Length && s < laneOf.Length; s++)
            {
                if (laneOf[s] != lane)
                    continue;

                if (!TryComputeRange(windowed[s], out double lo, out double hi))
                    continue;

                // The first non-empty series seeds the union, so the initial 0 outs never take
                // part in a comparison.
                if (!found)
                {
                    min = lo;
                    max = hi;
                    found = true;
                }
                else
                {
                    if (lo < min) min = lo;
                    if (hi > max) max = hi;
                }
            }

            return found;
        }

        // The shared axis rule. Given the inputs and a target tick count it produces the final
        // range+step; returns AxisRange.Invalid for NaN/Infinity input or when no positive range results.
        public static AxisRange SolveAxis(double dataMin, double dataMax, double quantum,
            double normalMin, double normalMax, bool hasNormalBand,
            int targetTicks, in AxisPolicy policy)
        {
            if (double.IsNaN(dataMin) || double.IsNaN(dataMax) ||
                double.IsInfinity(dataMin) || double.IsInfinity(dataMax))
            {
                return AxisRange.Invalid;
            }

            // Reversed bounds are swapped rather than rejected, so every stage below can assume
            // dataMin <= dataMax.
            if (dataMax < dataMin)
            {
                double swap = dataMin;
                dataMin = dataMax;
                dataMax = swap;
            }

            // Order matters: the minimum span comes before padding so a flat series has a span to
            // pad. Example: data 20..20, quantum 0.1, QuantumTicks 4 and smaller other floors give
            // span 0.4, so 19.8..20.2; PadFraction 0.1 adds 0.04 per side, 19.76..20.24; with zero
            // and band inclusion inactive and 4 target ticks, NiceAxis picks step 0.2 and returns
            // 19.6..20.4.
            ApplyMinimumSpan(dataMin, dataMax, quantum, in policy, out double min, out double max);
            ApplyPadding(min, max, policy.PadFraction, out min, out max);
            MaybeIncludeZero(min, max, in policy, out min, out max);
            MaybeIncludeNormalBand(min, max, normalMin, normalMax, hasNormalBand, in policy, out min, out max);

            // NiceAxis widens further to the configured tick grid and rounds the bounds outward.
            return NiceAxis(min, max, targetTicks);
        }

        /// <summary>
        /// The required span is the largest of quantum × QuantumTicks (only when quantum &gt; 0),
        /// RelativeFloorFraction × the larger absolute bound, and AbsoluteFloor; a narrower range
        /// is widened symmetrically about its center, and a wider one passes through unchanged.
        /// </summary>
        public static void ApplyMinimumSpan(double min, double max, double quantum, in AxisPolicy p,
            out double outMin, out double outMax)
        {
            outMin = min;
            outMax = max;

            double span = max - min;
            // Finite bounds far apart can still overflow the difference to infinity; such a range
            // is returned as given.
            if (double.IsNaN(span) || double.IsInfinity(span))
                return;

            double magnitude = Math.Max(Math.Abs(min), Math.Abs(max));
            double fromQuantum = quantum > 0 ? quantum * p.QuantumTicks : 0.0;
            double fromRelative = p.RelativeFloorFraction * magnitude;
            // E.g. bounds 100 and 100.2, quantum 0.1, QuantumTicks 5, RelativeFloorFraction 0.01,
            // AbsoluteFloor 0: floors 0.5 and 1.002, so the range becomes 99.599..100.601 about
            // center 100.1.
            double floor = Math.Max(Math.Max(fromQuantum, fromRelative), p.AbsoluteFloor);

            if (span >= floor)
                return;

            double center = (min + max) * 0.5;
            outMin = center - floor * 0.5;
            outMax = center + floor * 0.5;
        }

        public static void ApplyPadding(double min, double max, double padFraction,
            out double outMin, out double outMax)
        {
            // A zero span gets no padding, which is why SolveAxis enforces the minimum span first;
            // e.g. 10..20 with 0.05 becomes 9.5..20.5.
            double pad = (max - min) * padFraction;
            outMin = min - pad;
            outMax = max + pad;
        }

        public static void MaybeIncludeZero(double min, double max, in AxisPolicy p,
            out double outMin, out double outMax)
        {
            outMin = min;
            outMax = max;

            if (!p.IncludeZeroWhenNear)
                return;

            // Only ranges wholly on one side of zero move: with fraction 0.5, 3..10 becomes 0..10
            // because 3 <= 5, while 6..10 stays; -10..-3 likewise becomes -10..0.
            if (min > 0 && min <= p.ZeroProximityFraction * max)
                outMin = 0.0;
            else if (max < 0 && max >= p.ZeroProximityFraction * min)
                outMax = 0.0;
        }

        public static void MaybeIncludeNormalBand(double min, double max,
            double nMin, double nMax, bool hasBand, in AxisPolicy p,
            out double outMin, out double outMax)
        {
            outMin = min;
            outMax = max;

            if (!hasBand)
                return;
            // A NaN, inverted or zero-width band is ignored.
            if (double.IsNaN(nMin) || double.IsNaN(nMax) || nMax <= nMin)
                return;

            double span = max - min;
            // Guards the ratio below against division by a zero or negative span.
            if (span <= 0)
                return;

            double candidateMin = Math.Min(min, nMin);
            double candidateMax = Math.Max(max, nMax);

            // The band is taken only if the union is at most NormalBandMaxWidenFactor times the
            // current span; e.g. range 10..20 with band 0..25 gives ratio 25 / 10 = 2.5, accepted
            // only when the factor is at least 2.5.
            if ((candidateMax - candidateMin) / span > p.NormalBandMaxWidenFactor)
                return;

            outMin = candidateMin;
            outMax = candidateMax;
        }

        // Nice step from a raw step: pick the smallest of {1,2,5,10} × 10^k >= rawStep.
        // Returns 0 for non-positive or NaN/Infinity input.
        public static double NiceStep(double rawStep)
        {
            if (double.IsNaN(rawStep) || double.IsInfinity(rawStep) || rawStep <= 0.0)
                return 0.0;

            // E.g. rawStep 0.12: exponent -1, magnitude 0.1, normalized 1.2, so factor 2 and step
            // 0.2; rawStep 730 gives normalized 7.3 and step 1000.
            double exponent = Math.Floor(Math.Log10(rawStep));
            double magnitude = Math.Pow(10.0, exponent);
            double normalized = rawStep / magnitude;

            // The 1e-10 tolerance keeps a ratio that should be exactly 1, 2 or 5 but lands
            // slightly above after division from being bumped to the next factor.
            double niceFactor = normalized <= 1.0 + 1e-10 ? 1.0
                              : normalized <= 2.0 + 1e-10 ? 2.0
                              : normalized <= 5.0 + 1e-10 ? 5.0
                              : 10.0;

            return niceFactor * magnitude;
        }

        // Expand [min,max] outward to multiples of a nice step so the labelled
        // ticks span the whole gutter, aiming at targetTicks ticks.
        public static AxisRange NiceAxis(double min, double max, int targetTicks)
        {
            if (double.IsNaN(min) || double.IsNaN(max) ||
                double.IsInfinity(min) || double.IsInfinity(max))
            {
                return AxisRange.Invalid;
            }

            // At least one tick keeps the raw-step division defined.
            if (targetTicks < 1) targetTicks = 1;

            double span = max - min;
            if (span <= 0)
                return AxisRange.Invalid;

            double rawStep = span / targetTicks;
            double step = NiceStep(rawStep);
            if (step <= 0)
                return AxisRange.Invalid;

            // The 1e-9 nudges stop a bound already sitting on a step multiple from rounding
            // outward by a whole extra step because of floating-point error.
            double axisMin = Math.Floor(min / step + 1e-9) * step;
            double axisMax = Math.Ceiling(max / step - 1e-9) * step;
            // Ensures a positive span when both bounds land on the same multiple after the
            // tolerance.
            if (axisMax <= axisMin)
                axisMax = axisMin + step;

            return new AxisRange(axisMin, axisMax, step);
        }

        // Plot-area width after the left gutter and the small right inset.
        public static double PlotWidth(double controlWidth)
        {
            return controlWidth - GutterLeft - GutterRight;
        }

        public static double PlotHeight(double controlHeight)
        {
            // Negative for a control shorter than the 22 pixels of top and bottom gutters;
            // LayoutLanes then clamps lane heights to 0.
            return controlHeight - GutterTop - GutterBottom;
        }

        // Ticks a lane gets by its height; below MinLaneHeightForTicks it gets none.
        public static int TickCountForHeight(double laneHeight)
        {
            // NaN fails every comparison, so it is tested explicitly; otherwise it would fall
            // through to 5 ticks. E.g. a 75-pixel lane gets 3 ticks.
            if (double.IsNaN(laneHeight) || laneHeight < MinLaneHeightForTicks)
                return 0;

            if (laneHeight < 60.0) return 2;
            if (laneHeight < 90.0) return 3;
            if (laneHeight < 130.0) return 4;
            return 5;
        }

        // Even subdivision of [plotTop, plotTop+plotHeight] into laneCount
        // bands separated by gapPx; returns laneCount (0..laneTops.Length) and fills
        // laneTops[i]/laneHeights[i] in TOP-DOWN order (lane 0 at plotTop). laneCount<=0
        // returns 0 and writes nothing.
        public static int LayoutLanes(double plotTop, double plotHeight, int laneCount, double gapPx, Span<double> laneTops, Span<double> laneHeights)
        {
            if (laneCount <= 0)
                return 0;
            // Lane count is capped to the output spans, so the return value can be smaller than
            // requested.
            if (laneCount > laneTops.Length)
                laneCount = laneTops.Length;
            if (laneCount > laneHeights.Length)
                laneCount = laneHeights.Length;
            if (gapPx < 0)
                gapPx = 0;

            double totalGap = gapPx * (laneCount - 1);
            // E.g. plotHeight 200, 3 lanes, gap 6: total gap 12, each lane (200 - 12) / 3 ≈ 62.67
            // pixels, tops at plotTop, plotTop + 68.67 and plotTop + 137.33.
            double laneHeight = (plotHeight - totalGap) / laneCount;
            // Negative when the gaps alone exceed the plot height; lanes then collapse to zero
            // height but keep their gap spacing.
            if (double.IsNaN(laneHeight) || laneHeight < 0)
                laneHeight = 0;

            for (int i = 0; i < laneCount; i++)
            {
                laneTops[i] = plotTop + i * (laneHeight + gapPx);
                laneHeights[i] = laneHeight;
            }
            return laneCount;
        }

        /// <summary>
        /// Returns the smallest rung that covers dataSpan without exceeding maxWindow. E.g. a
        /// 70-second span with a 10-minute cap snaps to 2 minutes; a 20-minute span with a 4-minute
        /// cap passes no rung and gets 4 minutes; a cap below 30 seconds is returned as is.
        /// </summary>
        public static TimeSpan SnapWindow(TimeSpan dataSpan, TimeSpan maxWindow)
        {
            for (int i = 0; i < s_windowRungs.Length; i++)
            {
                TimeSpan rung = s_windowRungs[i];
                // Rungs ascend, so the first one above the cap ends the search.
                if (rung > maxWindow)
                    break;

                if (dataSpan <= rung)
                    return rung;
            }

            // No rung fits the data — use the largest rung, capped at maxWindow.
            TimeSpan largestFitting = s_windowRungs[s_windowRungs.Length - 1];
            if (maxWindow < largestFitting)
                return maxWindow;

            return largestFitting;
        }

        /// <summary>
        /// Linear map of t onto [plotL, plotL + plotW]; times outside [tMin, tMax] are not clamped
        /// and land outside the plot, and an empty or reversed range maps everything to plotL so
        /// the division never sees zero.
        /// </summary>
        public static double TimeToX(DateTime t, DateTime tMin, DateTime tMax, double plotL, double plotW)
        {
            double spanS = (tMax - tMin).TotalSeconds;
            if (spanS <= 0)
                return plotL;

            return plotL + ((t - tMin).TotalSeconds / spanS) * plotW;
        }

        /// <summary>
        /// Inverse of TimeToX but clamped to [tMin, tMax]; e.g. plotL 32, plotW 362, x 213 gives
        /// fraction 181 / 362 = 0.5, the midpoint of the range.
        /// </summary>
        public static DateTime XToTime(double x, DateTime tMin, DateTime tMax, double plotL, double plotW)
        {
            if (plotW <= 0)
                return tMin;

            double frac = (x - plotL) / plotW;
            if (frac < 0) frac = 0;
            else if (frac > 1) frac = 1;

            double spanS = (tMax - tMin).TotalSeconds;
            return tMin + TimeSpan.FromSeconds(spanS * frac);
        }

        // A short sliding window shows time only; a date appears ONLY when the range spans
        // more than 2 minutes.
        public static string FormatTimeTick(DateTime tLocal, TimeSpan span)
        {
            // A span of exactly 2 minutes still counts as short.
            if (span <= TimeSpan.FromMinutes(2))
                return tLocal.ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);

            return tLocal.ToString("MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Finds the fewest decimal places, 1 to 6, that reproduce step within a relative 1e-9;
        /// steps of 1 or more need none. E.g. 0.2 gives 1, 0.25 gives 2, 0.005 gives 3, and
        /// anything finer is capped at 6.
        /// </summary>
        public static int DecimalsForStep(double step)
        {
            if (double.IsNaN(step) || double.IsInfinity(step) || step <= 0.0)
                return 0;

            if (step >= 1.0)
                return 0;

            for (var d = 1; d <= 6; d++)
            {
                double rounded = Math.Round(step, d, MidpointRounding.AwayFromZero);
                if (Math.Abs(rounded - step) <= step * 1e-9)
                    return d;
            }
            return 6;
        }

        public static string FormatAxisTick(double value, double step, System.Globalization.CultureInfo culture)
        {
            // A null culture falls back to the current culture.
            if (culture == null) culture = System.Globalization.CultureInfo.CurrentCulture;
            if (double.IsNaN(value) || double.IsInfinity(value))
                return "";
            if (value == 0.0)
                return "0";

            string formatted = formatWithSuffix(value, step, culture);
            // Labels over six characters switch to scientific notation with up to three decimals;
            // e.g. -0.000125 with step 0.000005 needs nine characters and becomes -1.25E-4 under a
            // culture with a period decimal separator.
            if (formatted.Length > 6)
                formatted = value.ToString("0.###E0", culture);

            return formatted;
        }

        /// <summary>
        /// Below 1000 the value is printed with the step's decimals; from 1000 up it divides by
        /// 1000 until the value is under 1000, appends the matching suffix and keeps one decimal
        /// only below 10. E.g. 2500 gives 2.5k, 45000 gives 45k, 1200000 gives 1.2M.
        /// </summary>
        static string formatWithSuffix(double value, double step, System.Globalization.CultureInfo culture)
        {
            double abs = Math.Abs(value);
            if (abs < 1000.0)
                return value.ToString("0." + new string('#', DecimalsForStep(step)), culture);

            int prefixIndex = 0;
            double divisor = 1.0;
            while (abs / divisor >= 1000.0 && prefixIndex < s_suffixes.Length - 1)
            {
                divisor *= 1000.0;
                prefixIndex++;
            }

            double scaled = value / divisor;
            int scaledDecimals = Math.Abs(scaled) < 10.0 ? 1 : 0;
            string body = scaled.ToString("0." + new string('#', scaledDecimals), culture);
            return body + s_suffixes[prefixIndex];
        }

        /// <summary>
        /// Scales the span by factor (below 1 zooms in, above 1 out), clamps it to the positive
        /// limits among minSpan and maxSpan, and keeps anchor at the same fraction of the window.
        /// E.g. a 600-second window anchored 120 seconds in with factor 0.5: span 300, fraction
        /// 0.2, so the new window starts 60 seconds after tMin.
        /// </summary>
        public static void ZoomTimeAt(DateTime tMin, DateTime tMax, DateTime anchor,
            double factor, TimeSpan minSpan, TimeSpan maxSpan,
            out DateTime outMin, out DateTime outMax)
        {
            outMin = tMin;
            outMax = tMax;

            double spanS = (tMax - tMin).TotalSeconds;
            if (spanS <= 0)
                return;
            if (double.IsNaN(factor) || double.IsInfinity(factor) || factor <= 0)
                return;

            double newSpanS = spanS * factor;

            double minS = minSpan.TotalSeconds;
            double maxS = maxSpan.TotalSeconds;
            // The max clamp runs first, so when minSpan exceeds maxSpan the minimum wins.
            if (maxS > 0 && newSpanS > maxS)
                newSpanS = maxS;
            if (minS > 0 && newSpanS < minS)
                newSpanS = minS;

            double tAnchor = (anchor - tMin).TotalSeconds / spanS;
            // An anchor outside the window is pinned to fraction 0 or 1, so an anchor before tMin
            // becomes the new start and one after tMax the new end.
            if (tAnchor < 0) tAnchor = 0;
            else if (tAnchor > 1) tAnchor = 1;

            outMin = anchor - TimeSpan.FromSeconds(newSpanS * tAnchor);
            outMax = outMin + TimeSpan.FromSeconds(newSpanS);
        }

        /// <summary>
        /// Shifts the window by delta keeping its span, then pushes it back inside [absMin,
        /// absMax]. The second lower check covers a window wider than that range: the start is
        /// re-pinned to absMin and the end may pass absMax, e.g. a 10-minute window in a 6-minute
        /// range ends at absMin + 10 minutes.
        /// </summary>
        public static void PanTime(DateTime tMin, DateTime tMax, TimeSpan delta,
            DateTime absMin, DateTime absMax, out DateTime outMin, out DateTime outMax)
        {
            var span = tMax - tMin;
            var newMin = tMin + delta;
            var newMax = tMax + delta;

            if (newMin < absMin)
            {
                newMin = absMin;
                newMax = newMin + span;
            }

            if (newMax > absMax)
            {
                newMax = absMax;
                newMin = newMax - span;
            }

            if (newMin < absMin)
            {
                newMin = absMin;
                newMax = newMin + span;
            }

            outMin = newMin;
            outMax = newMax;
        }

        // Anchored zoom over a VALUE-space axis range: the value under the anchor keeps its
        // relative position. Returns `cur` unchanged for an invalid range or a
        // non-positive/non-finite factor; otherwise builds a new range whose span is at least
        // minSpan (supplied by the caller), with a step from NiceStep.
        public static AxisRange ZoomValueAt(in AxisRange cur, double anchorValue, double factor, double minSpan)
        {
            if (!cur.IsValid || double.IsNaN(factor) || double.IsInfinity(factor) || factor <= 0)
                return cur;

            double spanV = cur.Span;
            double newSpanV = spanV * factor;
            if (minSpan > 0 && newSpanV < minSpan)
                newSpanV = minSpan;

            // The fraction is measured down from Max. E.g. 0..100 anchored at 25 with factor 0.5:
            // fraction 0.75, new span 50, Max 25 + 37.5 = 62.5, Min 12.5, step NiceStep(12.5) =
            // 20; unlike NiceAxis, bounds are not snapped to the step.
            double anchorFrac = (cur.Max - anchorValue) / spanV;
            if (anchorFrac < 0) anchorFrac = 0;
            else if (anchorFrac > 1) anchorFrac = 1;

            double newMax = anchorValue + newSpanV * anchorFrac;
            double newMin = newMax - newSpanV;
            // A quarter of the span aims at about four intervals.
            double step = NiceStep(newSpanV / 4.0);
            if (step <= 0)
                return cur;

            return new AxisRange(newMin, newMax, step);
        }

        /// <summary>
        /// The binary search expects points sorted by TimestampUtc ascending; -1 means there are no
        /// points.
        /// </summary>
        public static int NearestIndexByTime(SensorPoint[] points, DateTime tUtc)
        {
            if (points == null || points.Length == 0) return -1;
            if (points.Length == 1) return 0;

            int lo = 0;
            int hi = points.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (points[mid].TimestampUtc < tUtc)
                    lo = mid + 1;
                else
                    hi = mid;
            }

            // lo is now the first index with TimestampUtc >= tUtc (or the last index).
            int i = lo;
            // lo is 0 when the query is at or before the first point, which has no predecessor to
            // compare.
            if (i <= 0)
                return 0;

            double dPrev = Math.Abs((points[i - 1].TimestampUtc - tUtc).TotalSeconds);
            double dCur = Math.Abs((points[i].TimestampUtc - tUtc).TotalSeconds);
            // Ties go to the earlier point; e.g. stamps at 0, 10 and 20 seconds with a query at 14
            // land on index 2, distances 4 and 6 pick index 1, and a query at 15 also returns 1.
            return dPrev <= dCur ? i - 1 : i;
        }
    }
}
