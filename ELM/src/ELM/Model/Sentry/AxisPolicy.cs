/*
 * Describes a value range with tick spacing that maps data values to vertical positions inside a
 * lane and back. It also holds an immutable bundle of tuning numbers for choosing such ranges.
 * AxisRange is compared field by field. AxisPolicy is only built through Default and its With
 * copies, and each With copy changes one field and keeps the rest.
 */
using System;
using System.Globalization;

namespace ELM.Model.Sentry
{
    public readonly struct AxisRange : IEquatable<AxisRange>
    {
        public AxisRange(double min, double max, double step)
        {
            Min = min;
            Max = max;
            Step = step;
        }

        /// <summary>
        /// Max equals Min here, so IsValid is false, TickCount is 0 and both mapping methods fall
        /// back to their guard results.
        /// </summary>
        public static readonly AxisRange Invalid = new AxisRange(0, 0, 0);

        public double Min { get; }
        public double Max { get; }
        public double Step { get; }

        /// <summary>
        /// Also rejects NaN and infinite bounds or step, so a range built from bad data maps
        /// nothing instead of producing NaN positions.
        /// </summary>
        public bool IsValid => Max > Min && Step > 0
            && !double.IsNaN(Min) && !double.IsNaN(Max) && !double.IsNaN(Step)
            && !double.IsInfinity(Min) && !double.IsInfinity(Max) && !double.IsInfinity(Step);

        public double Span => Max - Min;

        /// <summary>
        /// The 1e-9 nudge absorbs floating rounding at an exact multiple: for 0..0.3 step 0.1,
        /// 0.3/0.1 is 2.9999999999999996, which gives floor 3 and so 4 ticks (0, 0.1, 0.2, 0.3)
        /// instead of 3.
        /// </summary>
        public int TickCount => IsValid ? (int)Math.Floor(Span / Step + 1e-9) + 1 : 0;

        /// <summary>
        /// No bounds check on i; callers are expected to stay below TickCount.
        /// </summary>
        public double TickAt(int i) => Min + i * Step;

        public double ValueToY(double v, double laneTop, double laneHeight)
        {
            if (!IsValid) { return laneTop; }
            // Inverted so Max sits at laneTop and Min at the lane bottom: for 0..10 with top 100
            // and height 200, v=5 gives 100+200*5/10 = 200.
            return laneTop + laneHeight * (Max - v) / Span;
        }

        public double YToValue(double y, double laneTop, double laneHeight)
        {
            if (!IsValid || laneHeight <= 0) { return Min; }
            // Inverse of ValueToY: with the same lane, y=200 gives 10-100*10/200 = 5; a zero or
            // negative height returns Min instead of dividing by zero.
            return Max - (y - laneTop) * Span / laneHeight;
        }

        /// <summary>
        /// double.Equals treats NaN as equal to NaN, unlike ==, so Invalid-like values built from
        /// NaN still compare equal to themselves.
        /// </summary>
        public bool Equals(AxisRange other) => Min.Equals(other.Min) && Max.Equals(other.Max) && Step.Equals(other.Step);

        public override bool Equals(object obj) => obj is AxisRange && Equals((AxisRange)obj);

        public override int GetHashCode() => (((Min.GetHashCode() * 397) ^ Max.GetHashCode()) * 397) ^ Step.GetHashCode();

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the UI locale.
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0}..{1} step {2}", Min, Max, Step);
    }

    public readonly struct AxisPolicy
    {
        private AxisPolicy(double pad, double relFloor, int quantum, double absFloor,
                           double zeroProx, double widenMax, bool includeZero)
        {
            PadFraction = pad;
            RelativeFloorFraction = relFloor;
            QuantumTicks = quantum;
            AbsoluteFloor = absFloor;
            ZeroProximityFraction = zeroProx;
            NormalBandMaxWidenFactor = widenMax;
            IncludeZeroWhenNear = includeZero;
        }

        public static AxisPolicy Default =>
            new AxisPolicy(0.06, 0.02, 4, 1e-9, 0.25, 3.0, true);

        public double PadFraction { get; }
        public double RelativeFloorFraction { get; }
        public int QuantumTicks { get; }
        public double AbsoluteFloor { get; }
        public double ZeroProximityFraction { get; }
        public double NormalBandMaxWidenFactor { get; }
        public bool IncludeZeroWhenNear { get; }

        public AxisPolicy WithPadFraction(double v) => new AxisPolicy(v, RelativeFloorFraction, QuantumTicks, AbsoluteFloor, ZeroProximityFraction, NormalBandMaxWidenFactor, IncludeZeroWhenNear);
        public AxisPolicy WithRelativeFloorFraction(double v) => new AxisPolicy(PadFraction, v, QuantumTicks, AbsoluteFloor, ZeroProximityFraction, NormalBandMaxWidenFactor, IncludeZeroWhenNear);
        public AxisPolicy WithNormalBandMaxWidenFactor(double v) => new AxisPolicy(PadFraction, RelativeFloorFraction, QuantumTicks, AbsoluteFloor, ZeroProximityFraction, v, IncludeZeroWhenNear);
        public AxisPolicy WithIncludeZeroWhenNear(bool v) => new AxisPolicy(PadFraction, RelativeFloorFraction, QuantumTicks, AbsoluteFloor, ZeroProximityFraction, NormalBandMaxWidenFactor, v);
    }
}
