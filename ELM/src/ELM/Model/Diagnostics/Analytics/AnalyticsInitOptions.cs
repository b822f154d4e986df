using System;
using System.Threading;
using System.Threading.Tasks;

namespace ELM.Model.Diagnostics.Analytics
{
    /// <summary>
    /// What Analytics.Init starts with; anything left null is made from the channel.
    /// </summary>
    public sealed class AnalyticsInitOptions
    {
        public bool ConsentGranted { get; set; }
        public string? Channel { get; set; }

        /// <summary>
        /// Keeps the development channel from sending.
        /// </summary>
        public bool SuppressInDevelopment { get; set; }

        /// <summary>
        /// Throwaway identity, nothing on disk, nothing on the network (unless a transport is given).
        /// </summary>
        public bool IsTestMode { get; set; }

        public AnalyticsContext? Context { get; set; }
        public TelemetryCaps? Caps { get; set; }
        public TelemetryPaths? Paths { get; set; }
        public InstallIdentity? Identity { get; set; }
        public IAnalyticsTransport? Transport { get; set; }

        /// <summary>
        /// Probability that an event is kept.
        /// </summary>
        public double SampleRate { get; set; } = 1.0;

        public TimeSpan FlushInterval { get; set; } = TimeSpan.FromSeconds(30);
        public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
        public Func<TimeSpan, CancellationToken, Task> DelayProvider { get; set; } = Task.Delay;
    }
}
