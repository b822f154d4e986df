using System.Diagnostics;

namespace ELM.Model
{
    /// <summary>
    /// What the monitor's pump observed about a composition's own tick rate over
    /// the recent past: how fast it pumped, and how long its subscribers' handlers
    /// took per pump (worst case and average).
    ///
    /// Equality is by value.
    /// </summary>
    public sealed record MonitorPumpStats(double Fps, double MaxHandlerMs, double AvgHandlerMs)
    {
        /// <summary>No data.</summary>
        public static readonly MonitorPumpStats Empty = new(0.0, 0.0, 0.0);

        /// <summary>
        /// When the measurement was taken, in Stopwatch ticks.
        /// </summary>
        public long ClosedAtTicks { get; init; }

        /// <summary>
        /// How old a measurement may be before it reads as Empty, in
        /// Stopwatch ticks.
        /// </summary>
        public static readonly long MaxAgeTicks = 2 * Stopwatch.Frequency;

        /// <summary>
        /// Empty once a reading is missing or has aged past MaxAgeTicks at
        /// nowTicks; otherwise the reading itself.
        /// </summary>
        public static MonitorPumpStats AgeOut(MonitorPumpStats s, long nowTicks) =>
            s is not null && nowTicks - s.ClosedAtTicks <= MaxAgeTicks ? s : Empty;
    }
}
