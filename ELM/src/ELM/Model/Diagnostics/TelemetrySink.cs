/*
 * Collects per-frame engine phase timings and publishes them as immutable averages for other
 * threads. The engine thread brackets each frame with BeginFrame and EndFrame and calls Mark as
 * each phase ends, while EnginePhaseStats sums the ticks. TakeSnapshot divides the sums by the
 * frame count, clears them to start a new window, and publishes the result through Latest, which
 * is the only field shared across threads.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ELM.Model.Diagnostics
{
    /// <summary>
    /// Immutable per-frame phase averages, handed from the engine thread to readers
    /// through a volatile swap.
    /// </summary>
    public sealed class EnginePhaseSnapshot
    {
        /// <summary>
        /// The arrays are stored without copying. TakeSnapshot passes a fresh average array and a
        /// clone of the late counts, so clearing the live counters later does not change a
        /// published snapshot.
        /// </summary>
        internal EnginePhaseSnapshot(int frames, double[] avgMs, double avgTotalMs, double maxTotalMs, int[] late)
        {
            Frames = frames;
            AvgTotalMs = avgTotalMs;
            MaxTotalMs = maxTotalMs;
            m_avgMs = avgMs;
            m_late = late;
        }

        public int Frames { get; }
        public double AvgTotalMs { get; }
        public double MaxTotalMs { get; }
        public double AvgMs(EnginePhase phase) { return m_avgMs[(int)phase]; }
        /// <summary>
        /// rateIndex follows the order of EnginePhaseStats.LateRates: 0 is 30, 1 is 44 and 2 is 60.
        /// </summary>
        public int LateFrames(int rateIndex) { return m_late[rateIndex]; }

        /// <summary>
        /// Zero frames and all-zero values, so Latest returns a usable object before any
        /// TakeSnapshot has run.
        /// </summary>
        public static readonly EnginePhaseSnapshot Empty = new EnginePhaseSnapshot(0, new double[8], 0, 0, new int[EnginePhaseStats.LateRates.Length]);

        static readonly string[] Names = { "recv", "adv60", "adv44", "adv30", "bcast", "io", "idle", "tail" };

        // Invariant-culture, locale-independent.
        public string ToLogString()
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new System.Text.StringBuilder(160);
            // The total is shown as average/max in milliseconds, followed by eight phase averages
            // with two decimals each.
            sb.Append("phases frames=").Append(Frames.ToString(ci))
              .Append(" total=").Append(AvgTotalMs.ToString("F2", ci)).Append("ms").Append('/').Append(MaxTotalMs.ToString("F2", ci)).Append("ms");
            for (int i = 0; i < 8; i++) sb.Append(' ').Append(Names[i]).Append('=').Append(m_avgMs[i].ToString("F2", ci));
            return sb.ToString();
        }

        private readonly double[] m_avgMs;
        private readonly int[] m_late;
    }

    /// <summary>
    /// Per-frame engine phase accumulator. The engine thread writes; readers take the
    /// latest snapshot. Lateness is counted per rate in <see cref="LateRates"/> against
    /// a budget of one frame at that rate.
    /// </summary>
    public sealed class EnginePhaseStats
    {
        public const int PhaseCount = 8;

        public static readonly int[] LateRates = { 30, 44, 60 };

        private readonly long[] m_phaseTicks = new long[PhaseCount];
        private readonly long[] m_lateTicks = new long[LateRates.Length];
        private readonly int[] m_late = new int[LateRates.Length];
        private long m_totalTicks, m_maxFrameTicks;
        private int m_frames;

        private readonly double m_msPerTick;
        private EnginePhaseSnapshot m_latest = EnginePhaseSnapshot.Empty;
        private bool m_inFrame;
        private long m_frameStart, m_lastMark;

        public EnginePhaseStats() : this(Stopwatch.Frequency) { }

        /// <summary>
        /// Budgets use integer division. At 10,000,000 ticks per second, 30 gives 333,333 ticks, 44
        /// gives 227,272 and 60 gives 166,666.
        /// </summary>
        public EnginePhaseStats(long ticksPerSecond)
        {
            m_msPerTick = 1000.0 / ticksPerSecond;
            for (int i = 0; i < LateRates.Length; i++)
                m_lateTicks[i] = ticksPerSecond / LateRates[i];
        }

        public EnginePhaseSnapshot Latest => Volatile.Read(ref m_latest);

        public void BeginFrame(long nowTicks)
        {
            m_inFrame = true;
            m_frameStart = nowTicks;
            m_lastMark = nowTicks;
        }

        // m_phaseTicks accumulates per-window deltas; TakeSnapshot divides by the
        // window's frame count and clears all accumulators.
        //
        // m_latest is the only cross-thread channel: written with Volatile.Write,
        // read with Volatile.Read.

        // nowTicks is the timestamp that ends this phase and starts the next.
        public void Mark(EnginePhase phase, long nowTicks)
        {
            if (!m_inFrame) return;
            // Adds the time since the previous Mark, or since BeginFrame. Time after the last Mark
            // in a frame counts only toward the frame total.
            m_phaseTicks[(int)phase] += nowTicks - m_lastMark;
            m_lastMark = nowTicks;
        }

        public void EndFrame(long nowTicks)
        {
            // Calling EndFrame without a matching BeginFrame, or calling it twice, is ignored, so
            // no frame is counted twice.
            if (!m_inFrame) return;
            m_inFrame = false;
            long total = nowTicks - m_frameStart;
            m_totalTicks += total;
            if (total > m_maxFrameTicks) m_maxFrameTicks = total;
            // A frame is late only if it strictly exceeds a budget, and it can count against
            // several rates at once.
            for (int i = 0; i < m_late.Length; i++)
                if (total > m_lateTicks[i]) m_late[i]++;
            m_frames++;
        }

        /// <summary>
        /// This reads and clears the same plain fields that EndFrame writes, so it belongs on the
        /// writing thread. Other threads should use Latest.
        /// </summary>
        public EnginePhaseSnapshot TakeSnapshot()
        {
            var avg = new double[PhaseCount];
            double totalMs = 0, maxMs = 0;
            if (m_frames > 0)
            {
                for (int i = 0; i < PhaseCount; i++) avg[i] = m_phaseTicks[i] * m_msPerTick / m_frames;
                // Example: 3 frames totalling 150,000 ticks at 0.0001 ms per tick average 5 ms.
                // The max is the single longest frame and is not averaged.
                totalMs = m_totalTicks * m_msPerTick / m_frames;
                maxMs = m_maxFrameTicks * m_msPerTick;
            }
            var snap = new EnginePhaseSnapshot(m_frames, avg, totalMs, maxMs, (int[])m_late.Clone());
            Array.Clear(m_late, 0, m_late.Length);
            Array.Clear(m_phaseTicks, 0, PhaseCount);
            m_totalTicks = 0;
            m_maxFrameTicks = 0;
            m_frames = 0;
            // The snapshot is fully built before this write, so readers using Volatile.Read never
            // see it partly filled.
            Volatile.Write(ref m_latest, snap);
            return snap;
        }
    }
}
