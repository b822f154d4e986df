using System.Collections.Generic;
using System.Linq;

namespace ELM.Licensing.Tokens;

/// <summary>
/// Display metadata for one feature flag: its token key, a default name
/// and whether the plan grants it.
/// </summary>
public sealed class FeatureGateInfo
{
    public FeatureGateInfo(string key, string defaultName, bool granted)
    { Key = key; DefaultName = defaultName; Granted = granted; }

    public string Key { get; }

    public string DefaultName { get; }

    public bool Granted { get; }
}

/// <summary>
/// The feature flags shown in the product's feature lists, in display order.
/// </summary>
public static class FeatureCatalog
{
    /// <summary>
    /// Display order comes from this array. The default name is a display key and is not looked up
    /// against the feature key.
    /// </summary>
    private static readonly (string Key, string DefaultName)[] s_displayed =
    {
        (ElmxLicense.FeatureKeyArtNet,       "ELM_MOBILE_APPS"),
        (ElmxLicense.FeatureKeySacn,         "ELM_VSTREAMING"),
        (ElmxLicense.FeatureKeyKiNet,        "ELM_REMOTE_CONTROL"),
        (ElmxLicense.FeatureKeyLiveMode,     "ELM_LIVE_MODE"),
        (ElmxLicense.FeatureKeyRemoteControl, "ELM_REMOTE_CONTROL"),
        (ElmxLicense.FeatureKeyProductSentry,"ELM_SENTRY"),
        (ElmxLicense.FeatureKeyProductDeviceManager, "ELM_DEVICE_MANAGER"),
    };

    /// <summary>The display flags, in display order.</summary>
    public static IReadOnlyList<string> DisplayedKeys
        => s_displayed.Select(d => d.Key).ToList();

    /// <summary>Each displayed flag with its plan state.</summary>
    public static IReadOnlyList<FeatureGateInfo> Gates(EntitlementDocument? entitlements)
        => s_displayed.Select(d => new FeatureGateInfo(
            d.Key, d.DefaultName, entitlements?.Feature(d.Key) ?? false)).ToList();
}
