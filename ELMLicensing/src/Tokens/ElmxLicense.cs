namespace ELM.Licensing.Tokens;

/// <summary>
/// The feature and limit keys as the entitlement code names them; the token keys
/// themselves are those of <see cref="ElmxFeatures"/> and <see cref="ElmxLimits"/>.
/// </summary>
public static class ElmxLicense
{
    public const string FeatureKeyArtNet = ElmxFeatures.ArtNet;
    public const string FeatureKeySacn = ElmxFeatures.Sacn;
    public const string FeatureKeyKiNet = ElmxFeatures.KiNet;
    public const string FeatureKeyLiveMode = ElmxFeatures.LiveMode;
    public const string FeatureKeyRemoteControl = ElmxFeatures.RemoteControl;
    public const string FeatureKeyProductSentry = ElmxFeatures.Sentry;
    public const string FeatureKeyProductDeviceManager = ElmxFeatures.DeviceManager;
    public const string FeatureKeyServer = ElmxFeatures.Server;

    /// <summary>Set only on the synthetic test-mode status, never by a token the verifier accepts.</summary>
    public const string FeatureKeyTestModeUnlocked = "test_mode_unlocked";

    public const string LimitKeyDmxUniverses = ElmxLimits.DmxUniverses;
    public const string LimitKeySentryDevices = ElmxLimits.SentryDevices;
    public const string LimitKeyDeviceManagerNodes = ElmxLimits.DeviceManagerNodes;

    /// <summary>The universes a server edition handles.</summary>
    public const string LimitKeyHandledUniverses = "handledUniverses";
}
