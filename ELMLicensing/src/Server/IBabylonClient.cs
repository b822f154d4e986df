using System.Threading;
using System.Threading.Tasks;

namespace ELM.Licensing.Server;

/// <summary>
/// Declares asynchronous activate, refresh and deactivate calls. Each takes a request and an
/// optional cancellation token, and returns a response.
/// </summary>
public interface IBabylonClient
{
    Task<ActivateResponse> ActivateAsync(ActivateRequest request, CancellationToken ct = default);

    Task<RefreshResponse> RefreshAsync(RefreshRequest request, CancellationToken ct = default);

    Task<DeactivateResponse> DeactivateAsync(DeactivateRequest request, CancellationToken ct = default);
}
