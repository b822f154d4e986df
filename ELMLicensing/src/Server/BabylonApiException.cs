using System.Net;

namespace ELM.Licensing.Server;

/// <summary>The server answered with a status other than success; the body says why.</summary>
public sealed class BabylonApiException : Exception
{
    public BabylonApiException(HttpStatusCode statusCode, string? responseBody)
        : base("Babylon returned HTTP " + (int)statusCode + ".")
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }

    public HttpStatusCode StatusCode { get; }

    public string? ResponseBody { get; }
}
