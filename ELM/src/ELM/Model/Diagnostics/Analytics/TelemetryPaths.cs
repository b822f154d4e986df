using System;
using System.IO;

namespace ELM.Model.Diagnostics.Analytics
{
    /// <summary>
    /// Where one channel keeps its install identity, its event queue and its crash-report cache.
    /// </summary>
    public sealed class TelemetryPaths
    {
        public TelemetryPaths(string root)
        {
            Root = root;
        }

        public string Root { get; }
        public string IdentityFile => Path.Combine(Root, "install-identity");
        public string QueueDirectory => Path.Combine(Root, "queue");
        public string DeadLetterDirectory => Path.Combine(Root, "dead-letter");

        /// <summary>
        /// Each channel has its own folder, so a preview build never shares an identity or queue with a release.
        /// </summary>
        public static TelemetryPaths ForChannel(string channel)
            => new TelemetryPaths(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ELM", "Telemetry", string.IsNullOrEmpty(channel) ? InstallIdentity.DevelopmentChannel : channel));
    }
}
