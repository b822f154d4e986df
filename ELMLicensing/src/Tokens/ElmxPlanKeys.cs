namespace ELM.Licensing.Tokens;

/// <summary>
/// Plan keys for the entitlement document: the free baseline plus the
/// Pro, Architecture and Server tiers.
/// </summary>
public static class ElmxPlanKeys
{
    /// <summary>ELM Free - the no-token baseline.</summary>
    public const string ElmFree = "elm-free";
    /// <summary>
    /// Plan keys are matched exactly and with case by ElmxPlans.ByKey.
    /// </summary>
    public const string ElmxPro        = "elmx-pro";
    public const string ElmxArch       = "elmx-arch";
    public const string ElmxServer     = "elmx-server";

    private const string ElmFreeDisplayName = "ELM Free";

    /// <summary>True for the free baseline, by plan key or display name.</summary>
    public static bool IsFreeTier(string? tier)
    {
        // Blank or null is not treated as free.
        if (string.IsNullOrWhiteSpace(tier)) return false;
        string t = tier.Trim();
        return t.Equals(ElmFree, System.StringComparison.OrdinalIgnoreCase)
            || t.Equals(ElmFreeDisplayName, System.StringComparison.OrdinalIgnoreCase);
    }
}

public static class ElmxPlans
{
    /// <summary>
    /// Each call returns a new document, so a caller that changes the flags or limits does not
    /// affect other callers.
    /// </summary>
    public static EntitlementDocument ElmFree()
        => Build(dmxUniverses: 8, artNet: true, sacn: true, kiNet: true,
                 liveMode: true, remoteControl: false, sentry: false, deviceManager: false);

    public static EntitlementDocument ElmxPro()
        => Build(dmxUniverses: 512, artNet: true, sacn: true, kiNet: true,
                 liveMode: true, remoteControl: true, sentry: false, deviceManager: false);

    public static EntitlementDocument ElmxArch()
        => Build(dmxUniverses: 512, artNet: true, sacn: true, kiNet: true,
                 liveMode: true, remoteControl: true, sentry: true, deviceManager: true);

    /// <summary>
    /// ELM Server: every output and product feature, 1000 Sentry devices
    /// and Device Manager nodes, plus the server flag and a 256-universe
    /// handling limit.
    /// </summary>
    public static EntitlementDocument ElmxServer()
    {
        // Server handles fewer universes (256) than Pro and Arch (512), and also writes the same
        // 256 into the limits map as the handled-universes limit.
        var doc = Build(dmxUniverses: 256, artNet: true, sacn: true, kiNet: true,
                        liveMode: true, remoteControl: true, sentry: true, deviceManager: true,
                        sentryDevices: 1000, deviceManagerNodes: 1000);
        doc.Features[ElmxLicense.FeatureKeyServer] = true;
        doc.Limits[ElmxLicense.LimitKeyHandledUniverses] = 256;
        return doc;
    }

    /// <summary>
    /// Demo entitlement: every flag granted, limits wide open.
    /// </summary>
    public static EntitlementDocument Demo()
        => Build(dmxUniverses: int.MaxValue, artNet: true, sacn: true, kiNet: true,
                 liveMode: true, remoteControl: true, sentry: true, deviceManager: true,
                 sentryDevices: int.MaxValue, deviceManagerNodes: int.MaxValue);

    /// <summary>
    /// The demo entitlement plus the test-mode-unlocked flag.
    /// </summary>
    internal static EntitlementDocument TestModeUnlocked()
    {
        var doc = Demo();
        doc.Features[ElmxLicense.FeatureKeyTestModeUnlocked] = true;
        return doc;
    }

    /// <summary>
    /// Plan key -> entitlement document; null for an unknown key.
    /// </summary>
    public static EntitlementDocument? ByKey(string key) => key switch
    {
        ElmxPlanKeys.ElmFree => ElmFree(),
        ElmxPlanKeys.ElmxPro => ElmxPro(),
        ElmxPlanKeys.ElmxArch => ElmxArch(),
        ElmxPlanKeys.ElmxServer => ElmxServer(),
        _ => null,
    };

    /// <summary>
    /// Builds a plan document. Sentry device and Device Manager node
    /// limits are only written when positive.
    /// </summary>
    private static EntitlementDocument Build(
        int dmxUniverses, bool artNet, bool sacn, bool kiNet,
        bool liveMode, bool remoteControl, bool sentry, bool deviceManager,
        long sentryDevices = 0, long deviceManagerNodes = 0)
    {
        // Zero is the "not given" default, so a zero or negative limit is never written. Readers
        // then fall back to their own baseline through EffectiveLimit.
        var limits = new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.OrdinalIgnoreCase);
        if (sentryDevices > 0)      limits[ElmxLicense.LimitKeySentryDevices]      = sentryDevices;
        if (deviceManagerNodes > 0) limits[ElmxLicense.LimitKeyDeviceManagerNodes] = deviceManagerNodes;

        return new EntitlementDocument
        {
            SchemaVersion     = 1,
            Edition           = 2026,
            DmxUniversesTopLevel = dmxUniverses,
            Features = new System.Collections.Generic.Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase)
            {
                [ElmxLicense.FeatureKeyArtNet]              = artNet,
                [ElmxLicense.FeatureKeySacn]                = sacn,
                [ElmxLicense.FeatureKeyKiNet]               = kiNet,
                [ElmxLicense.FeatureKeyLiveMode]            = liveMode,
                [ElmxLicense.FeatureKeyRemoteControl]       = remoteControl,
                [ElmxLicense.FeatureKeyProductSentry]       = sentry,
                [ElmxLicense.FeatureKeyProductDeviceManager] = deviceManager,
            },
            Limits = limits,
        };
    }
}
