using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ELM.Licensing.Server;

/// <summary>
/// HTTP client of the licence server's v2 API: each call posts its request as JSON and reads
/// the JSON answer; any status other than success comes back as a
/// <see cref="BabylonApiException"/> carrying the body, which LicenseActivation classifies.
/// </summary>
public sealed class BabylonClient : IBabylonClient
{
    private const string ActivateRoute = "v2/activate";
    private const string RefreshRoute = "v2/refresh";
    private const string DeactivateRoute = "v2/deactivate";

    private readonly HttpClient m_http;
    private readonly BabylonEndpoint m_endpoint;

    public BabylonClient(HttpClient http, BabylonEndpoint endpoint)
    {
        m_http = http ?? throw new ArgumentNullException(nameof(http));
        m_endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
    }

    public Task<ActivateResponse> ActivateAsync(ActivateRequest request, CancellationToken ct = default)
        => PostAsync<ActivateRequest, ActivateResponse>(ActivateRoute, request, ct);

    public Task<RefreshResponse> RefreshAsync(RefreshRequest request, CancellationToken ct = default)
        => PostAsync<RefreshRequest, RefreshResponse>(RefreshRoute, request, ct);

    public Task<DeactivateResponse> DeactivateAsync(DeactivateRequest request, CancellationToken ct = default)
        => PostAsync<DeactivateRequest, DeactivateResponse>(DeactivateRoute, request, ct);

    private async Task<TResponse> PostAsync<TRequest, TResponse>(string route, TRequest request, CancellationToken ct)
        where TResponse : new()
    {
        using HttpResponseMessage response = await m_http
            .PostAsJsonAsync(m_endpoint.Route(route), request, ct)
            .ConfigureAwait(false);
        string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            throw new BabylonApiException(response.StatusCode, body);

        // An empty success body (a deactivation) reads as an empty answer.
        return string.IsNullOrWhiteSpace(body)
            ? new TResponse()
            : JsonSerializer.Deserialize<TResponse>(body) ?? new TResponse();
    }
}
