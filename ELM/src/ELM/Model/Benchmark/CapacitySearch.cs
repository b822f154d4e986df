using System;

namespace ELM.Model.Benchmark
{
    /// <summary>
    /// Search helpers for the largest load that still passes. Callers must ensure passing sizes
    /// form a prefix, or the result is just some passing size.
    /// </summary>
    internal static class CapacitySearch
    {
        /// <summary>
        /// Largest size, in [1, max], at which `passes` returns true. Assumes the passing region is a
        /// prefix of the range. Doubles outward to find a failing bound, then bisects. A null result from
        /// `passes` stops the search at the largest size known to pass.
        /// </summary>
        public static Outcome LargestPassing(int max, Func<int, bool?> passes)
        {
            if (passes == null)
                throw new ArgumentNullException(nameof(passes));

            // A non-positive max is treated as 1, so at least one probe always runs.
            max = Math.Max(1, max);
            int passingCeiling = 0;
            int failingCeiling = 0;

            // Phase 1 — exponential: 1, 2, 4, …, max until a size fails. Everything below the last
            // doubling is already known to pass, which is what makes bisecting lower-half-only safe.
            for (int n = 1; ; n = Math.Min(max, n * 2))
            {
                bool? result = passes(n);
                if (result == null)
                    return new Outcome { Largest = passingCeiling, StopReason = "stopped responding" };

                if (!result.Value)
                {
                    failingCeiling = n;
                    break;
                }

                passingCeiling = n;
                // max itself passed, so nothing above it is worth probing.
                if (n == max)
                    return new Outcome { Largest = passingCeiling, StopReason = null };
            }

            // Phase 2 — bisect (passingCeiling, failingCeiling): the largest size known to pass sits here,
            // because passingCeiling passed (or is 0, which is the empty-prefix lower bound).
            while (failingCeiling - passingCeiling > 1)
            {
                // Written as an offset from passingCeiling rather than (a+b)/2, so the sum cannot
                // overflow near int.MaxValue.
                int mid = passingCeiling + (failingCeiling - passingCeiling) / 2;
                bool? result = passes(mid);
                if (result == null)
                    return new Outcome { Largest = passingCeiling, StopReason = "stopped responding" };

                if (result.Value)
                    passingCeiling = mid;
                else
                    failingCeiling = mid;
            }

            return new Outcome { Largest = passingCeiling, StopReason = null };
        }

        /// <summary>
        /// Largest size, in [1, max], at which `passes` returns true, probing `max` first: if it passes it is
        /// returned at once, otherwise the range (0, max) is bisected. Returns 0 when no probed size passes.
        /// A null result from `passes` stops the search at the largest size known to pass.
        /// </summary>
        public static Outcome LargestPassingFromTop(int max, Func<int, bool?> passes)
        {
            if (passes == null)
                throw new ArgumentNullException(nameof(passes));

            max = Math.Max(1, max);
            // Probing max first costs one run when the whole range passes, instead of the
            // log2(max) doublings.
            bool? top = passes(max);
            if (top == null)
                return new Outcome { Largest = 0, StopReason = "stopped responding" };
            if (top.Value)
                return new Outcome { Largest = max, StopReason = null };

            // `max` failed — bisect below it.
            var passingCeiling = 0;
            // max is known to fail, so it serves directly as the exclusive upper bound.
            var failingCeiling = max;
            while (failingCeiling - passingCeiling > 1)
            {
                var mid = passingCeiling + (failingCeiling - passingCeiling) / 2;
                var result = passes(mid);
                if (result == null)
                    return new Outcome { Largest = passingCeiling, StopReason = "stopped responding" };
                if (result.Value)
                    passingCeiling = mid;
                else
                    failingCeiling = mid;
            }

            // 0 means every probed size failed, including 1.
            return new Outcome { Largest = passingCeiling, StopReason = null };
        }

        public struct Outcome
        {
            public int Largest;
            public string StopReason;
        }
    }
}
