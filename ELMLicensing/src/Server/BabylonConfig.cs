namespace ELM.Licensing.Server;

/// <summary>
/// Where the licence server is. The address comes from a setting, so a build without one
/// keeps online activation off.
/// </summary>
public sealed class BabylonConfig
{
    /// <summary>The environment setting that holds the server's base address.</summary>
    public const string UrlSetting = "ELM_BABYLON_URL";

    /// <summary>Base address of the server's API; blank for none.</summary>
    public string? BaseUrl { get; init; }

    /// <summary>The configuration read from this machine's settings.</summary>
    public static BabylonConfig Default()
        => new BabylonConfig { BaseUrl = Environment.GetEnvironmentVariable(UrlSetting) };

    /// <summary>The endpoint, or null when no absolute http(s) address is set.</summary>
    public BabylonEndpoint? ToEndpoint()
    {
        if (string.IsNullOrWhiteSpace(BaseUrl)
            || !Uri.TryCreate(BaseUrl.Trim(), UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;
        return new BabylonEndpoint(uri);
    }
}
