namespace ELM.Licensing.Server;

/// <summary>The base address of the licence server's API.</summary>
public sealed class BabylonEndpoint
{
    public BabylonEndpoint(Uri baseUri)
    {
        BaseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
    }

    public Uri BaseUri { get; }

    /// <summary>The address of one API route below the base.</summary>
    public Uri Route(string relative)
        => new Uri(BaseUri.AbsoluteUri.TrimEnd('/') + "/" + relative.TrimStart('/'));
}
