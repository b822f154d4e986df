using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ELM.Licensing.Tokens;

/// <summary>
/// The signed entitlement document carried in a licence token's "ent"
/// claim: schema version, edition, feature flags and limits.
/// </summary>
public sealed class EntitlementDocument
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("edition")]
    public int Edition { get; set; }

    [JsonPropertyName("dmxUniverses")]
    public int? DmxUniversesTopLevel { get; set; }

    /// <summary>
    /// Case-insensitive lookups apply to the default instance. A dictionary supplied by
    /// deserialisation or a setter uses whatever comparer it was created with.
    /// </summary>
    [JsonPropertyName("features")]
    public Dictionary<string, bool> Features { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("limits")]
    public Dictionary<string, long> Limits { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A boolean feature flag, <paramref name="defaultValue"/> when absent.</summary>
    public bool Feature(string name, bool defaultValue = false)
        => Features != null && Features.TryGetValue(name, out bool value) ? value : defaultValue;

    /// <summary>A limit from the limits map, <paramref name="defaultValue"/> when absent.</summary>
    public long Limit(string name, long defaultValue)
        => Limits != null && Limits.TryGetValue(name, out long value) ? value : defaultValue;

    /// <summary>
    /// The top-level dmxUniverses value, falling back to the limits map,
    /// then 0.
    /// </summary>
    [JsonIgnore]
    public int DmxUniverses
        => DmxUniversesTopLevel ?? (int)Limit(ElmxLicense.LimitKeyDmxUniverses, 0);

    /// <summary>
    /// A limit that only applies while its feature flag is on; otherwise 0.
    /// <paramref name="baseline"/> is used when the limit key is absent.
    /// </summary>
    public long EffectiveLimit(string flagName, string fieldName, long baseline)
        => Feature(flagName) ? Limit(fieldName, baseline) : 0;

    /// <summary>
    /// With Sentry on and no limit key present, this is 1000. With Sentry off it is 0, whatever the
    /// limit says.
    /// </summary>
    [JsonIgnore]
    public long EffectiveSentryDevices
        => EffectiveLimit(ElmxLicense.FeatureKeyProductSentry,       ElmxLicense.LimitKeySentryDevices,       1000);

    /// <summary>
    /// With Device Manager on and no node limit present, this is 20.
    /// </summary>
    [JsonIgnore]
    public long EffectiveDeviceManagerNodes
        => EffectiveLimit(ElmxLicense.FeatureKeyProductDeviceManager, ElmxLicense.LimitKeyDeviceManagerNodes, 20);

    [JsonIgnore]
    public bool ArtNet
        => Feature(ElmxLicense.FeatureKeyArtNet);

    [JsonIgnore]
    public bool Sacn
        => Feature(ElmxLicense.FeatureKeySacn);

    [JsonIgnore]
    public bool KiNet
        => Feature(ElmxLicense.FeatureKeyKiNet);

    [JsonIgnore]
    public bool LiveMode
        => Feature(ElmxLicense.FeatureKeyLiveMode);

    [JsonIgnore]
    public bool RemoteControl
        => Feature(ElmxLicense.FeatureKeyRemoteControl);

    [JsonIgnore]
    public bool Sentry
        => Feature(ElmxLicense.FeatureKeyProductSentry);

    [JsonIgnore]
    public bool DeviceManager
        => Feature(ElmxLicense.FeatureKeyProductDeviceManager);

    /// <summary>
    /// The server role: entitles this install to run as a headless server.
    /// </summary>
    [JsonIgnore]
    public bool Server
        => Feature(ElmxLicense.FeatureKeyServer);
}
