using ELM.Model.Telemetry;
using System.Net.Http;

namespace ELM.Model.Diagnostics.Analytics
{
    public sealed class HttpAnalyticsTransportOptions
    {
        /// <summary>
        /// Install identity; no request is sent while it is null.
        /// </summary>
        public InstallIdentity Identity { get; set; }

        /// <summary>
        /// A null endpoint falls back to the same default inside SendAsync.
        /// </summary>
        public Uri EventsEndpoint { get; set; } = TelemetryConstants.EventsEndpoint;
        public System.Net.Http.HttpMessageHandler Handler { get; set; } = null;

        public bool UseGzip { get; set; } = false;

        /// <summary>
        /// Injectable clock; it drives the signed timestamp, the server offset and Retry-After
        /// dates.
        /// </summary>
        public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

        /// <summary>HTTP request timeout.</summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
    }
}
