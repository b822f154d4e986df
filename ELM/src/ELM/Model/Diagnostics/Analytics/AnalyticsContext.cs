/*
 * Holds four optional licence and rig facts as an immutable record. The With methods return edited
 * copies. ToRigProperties turns the known rig counts into a property map, and ToPersonProperties
 * turns every known value into one.
 */
using System.Collections.Generic;

namespace ELM.Model.Diagnostics.Analytics
{
    /// <summary>
    /// What is known about the licence and the rig, attached to events (rig) and to batches (all of it).
    /// Unknown values are null and sent as nothing.
    /// </summary>
    public sealed record AnalyticsContext(string? LicenseFeatures, int? MaxUniverses, int? UniverseCount, int? FixtureCount)
    {
        /// <summary>
        /// The starting point has all four values null, so both To methods return null until a With
        /// call fills something in.
        /// </summary>
        public static AnalyticsContext Empty { get; } = new AnalyticsContext(null, null, null, null);

        /// <summary>
        /// A with-expression leaves the receiver unchanged; Empty.WithLicense("a", 8).WithRig(3,
        /// 40) gives a context with all four values set.
        /// </summary>
        public AnalyticsContext WithLicense(string licenseFeatures, int maxUniverses)
            => this with { LicenseFeatures = licenseFeatures, MaxUniverses = maxUniverses };

        public AnalyticsContext WithRig(int universeCount, int fixtureCount)
            => this with { UniverseCount = universeCount, FixtureCount = fixtureCount };

        /// <summary>
        /// Builds a fresh dictionary on each call, so callers may keep the result without it
        /// changing later.
        /// </summary>
        public IReadOnlyDictionary<string, object?>? ToRigProperties()
        {
            var p = new Dictionary<string, object?>();
            if (UniverseCount.HasValue) p["rig_universes"] = UniverseCount.Value;
            if (FixtureCount.HasValue) p["rig_fixtures"] = FixtureCount.Value;
            // Returns null rather than an empty map when neither count is known; UniverseCount 3
            // with FixtureCount null gives { rig_universes: 3 }.
            return p.Count == 0 ? null : p;
        }

        /// <summary>
        /// Writes the same rig keys as ToRigProperties plus the two licence keys, so its map always
        /// holds every key the rig map holds.
        /// </summary>
        public IReadOnlyDictionary<string, object?>? ToPersonProperties()
        {
            var p = new Dictionary<string, object?>();
            if (LicenseFeatures is not null) p["license_features"] = LicenseFeatures;
            if (MaxUniverses.HasValue) p["license_max_universes"] = MaxUniverses.Value;
            if (UniverseCount.HasValue) p["rig_universes"] = UniverseCount.Value;
            if (FixtureCount.HasValue) p["rig_fixtures"] = FixtureCount.Value;
            return p.Count == 0 ? null : p;
        }
    }
}
