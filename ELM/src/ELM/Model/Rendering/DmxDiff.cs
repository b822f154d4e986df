using System;
using System.Globalization;

namespace ELM.Model.Rendering
{
    /// <summary>
    /// The per-channel difference between two render passes of the same state, as the tests use it to compare a backend against
    /// the CPU path and to report what a difference is. Allocation-free, so it can run over a whole frame each tick.
    /// </summary>
    public readonly struct DmxDiff
    {
        private DmxDiff(int channels, int differing, int overTolerance, int maxDelta, int firstOverTolerance)
        {
            Channels = channels;
            Differing = differing;
            OverTolerance = overTolerance;
            MaxDelta = maxDelta;
            FirstOverTolerance = firstOverTolerance;
        }

        /// <summary>
        /// The number of channels compared.
        /// </summary>
        public int Channels { get; }

        /// <summary>
        /// The channels that differ at all, whatever the tolerance.
        /// </summary>
        public int Differing { get; }

        /// <summary>
        /// The channels whose difference exceeds the tolerance the comparison was made with.
        /// </summary>
        public int OverTolerance { get; }

        /// <summary>
        /// The largest per-channel difference.
        /// </summary>
        public int MaxDelta { get; }

        /// <summary>
        /// The index of the first channel over tolerance, or -1 when there is none.
        /// </summary>
        public int FirstOverTolerance { get; }

        /// <summary>
        /// True when no channel differs by more than the tolerance: the comparison passes.
        /// </summary>
        public bool Within => OverTolerance == 0;

        /// <summary>
        /// Compares two byte arrays of equal length channel by channel.
        /// </summary>
        /// <param name="expected">The reference frame, as the CPU path or a prediction produced it.</param>
        /// <param name="actual">The frame to check against it, as a backend produced it.</param>
        /// <param name="tolerance">The largest difference, in 8-bit units, still counted as agreement: 0 demands an exact match.</param>
        public static DmxDiff Compare(ReadOnlySpan<byte> expected, ReadOnlySpan<byte> actual, int tolerance)
        {
            // Lengths must match before anything is counted; no partial comparison is made.
            if (expected.Length != actual.Length)
                throw new ArgumentException("Frames of different lengths cannot be compared: "
                    + expected.Length.ToString(CultureInfo.InvariantCulture) + " against " + actual.Length.ToString(CultureInfo.InvariantCulture), nameof(actual));
            if (tolerance < 0 || tolerance > 255)
                throw new ArgumentOutOfRangeException(nameof(tolerance), tolerance, "The tolerance is a difference between 8-bit channels, from 0 to 255.");

            int differing = 0;
            int overTolerance = 0;
            int maxDelta = 0;
            int firstOverTolerance = -1;

            for (int i = 0; i < expected.Length; i++)
            {
                // Each byte is promoted to int before subtracting, so the difference covers
                // -255..255 without wrapping.
                int delta = Math.Abs(expected[i] - actual[i]);
                if (delta == 0)
                    continue;

                differing++;
                if (delta > maxDelta) { maxDelta = delta; }
                // A difference equal to the tolerance still agrees; with tolerance 2, a delta of 3
                // is the first one over.
                if (delta > tolerance)
                {
                    overTolerance++;
                    if (firstOverTolerance < 0) { firstOverTolerance = i; }
                }
            }

            return new DmxDiff(expected.Length, differing, overTolerance, maxDelta, firstOverTolerance);
        }

        public override string ToString()
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            return "channels " + Channels.ToString(culture)
                + ", differing " + Differing.ToString(culture)
                + ", over tolerance " + OverTolerance.ToString(culture)
                + ", max delta " + MaxDelta.ToString(culture)
                + ", first over tolerance channel " + FirstOverTolerance.ToString(culture);
        }
    }
}
