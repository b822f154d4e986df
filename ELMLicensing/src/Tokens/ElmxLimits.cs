namespace ELM.Licensing.Tokens;

/// <summary>
/// Names three limit keys and defines baselines of 1000 sentry devices and 20 device manager nodes.
/// </summary>
public static class ElmxLimits
{
    public const string DmxUniverses = "dmxUniverses";
    public const string SentryDevices = "sentryDevices";
    public const string DeviceManagerNodes = "deviceManagerNodes";
    public const long SentryDevicesBaseline = 1000L;
    public const long DeviceManagerNodesBaseline = 20L;
}
