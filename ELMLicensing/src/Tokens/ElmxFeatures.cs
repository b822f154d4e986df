namespace ELM.Licensing.Tokens;

/// <summary>
/// String keys naming licensed features. The values mix snake case with camel case (remoteControl),
/// so copy them exactly.
/// </summary>
public static class ElmxFeatures
{
    public const string ArtNet = "artnet";
    public const string Sacn = "sacn";
    public const string KiNet = "kinet";
    public const string LiveMode = "live_mode";
    public const string RemoteControl = "remoteControl";
    public const string Sentry = "sentry";
    public const string DeviceManager = "device_manager";
    public const string Server = "server";
}
