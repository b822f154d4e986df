using System;

namespace ELM.Model.Diagnostics.Analytics
{
    /// <summary>
    /// The limits analytics keeps to: event and batch sizes, queue size and age, retries.
    /// </summary>
    public sealed record TelemetryCaps
    {
        public static TelemetryCaps Default { get; } = new TelemetryCaps();

        public int MaxEventNameLength { get; init; } = 64;
        public int MaxPropertyCount { get; init; } = 32;
        public int MaxPropertyKeyLength { get; init; } = 64;
        public int MaxPropertyStringLength { get; init; } = 256;
        public int MaxEventPropertiesBytes { get; init; } = 4096;
        public int MaxEventsPerBatch { get; init; } = 50;

        /// <summary>
        /// Events beyond this many waiting are refused.
        /// </summary>
        public int MaxQueuedEvents { get; init; } = 5000;

        public int MaxQueueAgeDays { get; init; } = 7;
        public int MaxAttemptsPerSegment { get; init; } = 10;
        public int MaxAuthRetries { get; init; } = 3;
        public TimeSpan InitialBackoff { get; init; } = TimeSpan.FromSeconds(1);
        public TimeSpan MaxBackoff { get; init; } = TimeSpan.FromMinutes(5);
    }
}
