using System.Net;
using System.Text.Json;
using ELM.Licensing.Hardware;
using ELM.Licensing.Verification;

namespace ELM.Licensing.Server;

/// <summary>
/// The customer-portal flows against Babylon: activation, deactivation and refresh.
///
/// <para>One service holds every place the portal talks to Babylon, so what is sent where,
/// and what each answer means, is written out exactly once.</para>
///
/// <para><b>Every call sends the hardware id.</b> The request always carries this
/// machine's own id, so the server acts on the device that is asking.</para>
///
/// <para>Server rejections and transport failures, cancellation included, come back as a
/// value rather than an exception, so the shell can tell which kind of failure happened.
/// Anything else propagates.</para>
/// </summary>
public sealed class LicenseActivation
{
    private readonly IBabylonClient m_client;
    private readonly ILicenseService m_service;
    private readonly IHardwareIdProvider m_hardwareId;

    public LicenseActivation(IBabylonClient client, ILicenseService service, IHardwareIdProvider hardwareId)
    {
        m_client = client ?? throw new ArgumentNullException(nameof(client));
        m_service = service ?? throw new ArgumentNullException(nameof(service));
        m_hardwareId = hardwareId ?? throw new ArgumentNullException(nameof(hardwareId));
    }

    /// <summary>
    /// Exchanges a voucher for a licence token and hands it to the licence service.
    ///
    /// <para>The outcome carries the verification result, so the shell can report a token
    /// that was returned but not accepted instead of a success it cannot back up.</para>
    /// </summary>
    public async Task<ActivationOutcome> ActivateAsync(
        string voucherCode, string email, string? targetLicenseId = null, CancellationToken ct = default)
    {
        // The hardware id is read again on every call rather than cached by this service.
        ActivateRequest request = new()
        {
            VoucherCode = voucherCode,
            Email = email,
            HardwareId = m_hardwareId.GetHardwareId(),
            TargetLicenseId = targetLicenseId
        };

        ActivateResponse response;

        try
        {
            response = await m_client.ActivateAsync(request, ct).ConfigureAwait(false);
        }
        catch (BabylonApiException ex)
        {
            // Rejections are classified from the response body, so the same HTTP status can map to
            // different outcomes.
            return new ActivationOutcome { Status = ClassifyRejection(ex), Error = ServerError(ex) };
        }
        catch (Exception ex) when (IsTransport(ex))
        {
            // Cancellation through ct also lands here, because TaskCanceledException and
            // OperationCanceledException count as transport failures. It is reported as
            // NetworkError and is not rethrown.
            return new ActivationOutcome { Status = ActivationStatus.NetworkError, Error = ex.Message };
        }

        // A successful call with an empty or whitespace token never reaches the licence service.
        if (string.IsNullOrWhiteSpace(response.Token))
            return new ActivationOutcome { Status = ActivationStatus.Invalid, Error = "Babylon returned no licence token." };

        // A licence this instance would not accept through its own verifier is not accepted.
        LicenseVerificationResult verification = m_service.AcceptToken(response.Token);

        // Uuid is set only on this path. Failure outcomes leave it unset.
        return new ActivationOutcome
        {
            Status = verification.IsValid ? ActivationStatus.Activated : ActivationStatus.Invalid,
            Verification = verification,
            Uuid = response.Uuid
        };
    }

    /// <summary>
    /// Deactivates the current licence, so the seat returns to the pool.
    ///
    /// <para>A 404 from Babylon means the licence is no longer active there, so it is
    /// treated like a successful deactivation. The local licence is cleared only in those
    /// two cases; a server error or a network failure leaves it in place.</para>
    /// </summary>
    public async Task<DeactivateOutcome> DeactivateAsync(CancellationToken ct = default)
    {
        // With no claims or no licence id, no request is sent at all.
        string? uuid = m_service.Current.Claims?.LicenseId;

        if (string.IsNullOrWhiteSpace(uuid))
            return new DeactivateOutcome { Status = DeactivateStatus.NotActivated };

        try
        {
            await m_client
                .DeactivateAsync(new DeactivateRequest { Uuid = uuid, HardwareId = m_hardwareId.GetHardwareId() }, ct)
                .ConfigureAwait(false);
        }
        catch (BabylonApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            m_service.Clear();
            return new DeactivateOutcome { Status = DeactivateStatus.Deactivated };
        }
        catch (BabylonApiException ex)
        {
            return new DeactivateOutcome { Status = DeactivateStatus.ServerError, Error = ServerError(ex) };
        }
        catch (Exception ex) when (IsTransport(ex))
        {
            return new DeactivateOutcome { Status = DeactivateStatus.NetworkError, Error = ex.Message };
        }

        // The local licence is cleared only after the server has acknowledged the deactivation.
        m_service.Clear();
        return new DeactivateOutcome { Status = DeactivateStatus.Deactivated };
    }

    /// <summary>
    /// Asks the server for a fresh token for the current licence; the portal never holds a
    /// signing key.
    ///
    /// <para>A revoked answer clears the licence, but only while the licence in force is
    /// still the one that was asked about.</para>
    /// </summary>
    public async Task<RefreshOutcome> RefreshAsync(CancellationToken ct = default)
    {
        string? uuid = m_service.Current.Claims?.LicenseId;

        if (string.IsNullOrWhiteSpace(uuid))
            return new RefreshOutcome { Status = RefreshStatus.NotActivated };

        RefreshResponse response;

        try
        {
            response = await m_client
                .RefreshAsync(new RefreshRequest { Uuid = uuid, HardwareId = m_hardwareId.GetHardwareId() }, ct)
                .ConfigureAwait(false);
        }
        catch (BabylonApiException ex)
        {
            return new RefreshOutcome { Status = RefreshStatus.ServerError, Error = ServerError(ex) };
        }
        catch (Exception ex) when (IsTransport(ex))
        {
            return new RefreshOutcome { Status = RefreshStatus.NetworkError, Error = ex.Message };
        }

        // Revocation is checked before the token, so a revoked answer that also carries a token
        // still clears the licence and the token is ignored.
        if (string.Equals(response.Error, RefreshReasons.Revoked, StringComparison.OrdinalIgnoreCase))
        {
            // The answer is about that exact uuid and nothing else: if another licence was
            // put in force while the request was under way, it is left alone.
            if (!string.Equals(m_service.Current.Claims?.LicenseId, uuid, StringComparison.Ordinal))
                return new RefreshOutcome { Status = RefreshStatus.UpToDate };

            m_service.Clear();
            return new RefreshOutcome { Status = RefreshStatus.Revoked };
        }

        // An answer with neither a revocation nor a token leaves the local licence untouched.
        if (string.IsNullOrWhiteSpace(response.Token))
            return new RefreshOutcome { Status = RefreshStatus.UpToDate };

        // Through the same verifier as activation: a token this instance would not have
        // accepted is not valid because the server handed it over.
        LicenseVerificationResult verification = m_service.AcceptToken(response.Token);

        return new RefreshOutcome
        {
            Status = verification.IsValid ? RefreshStatus.Refreshed : RefreshStatus.Invalid,
            Verification = verification
        };
    }


    // ------------------------------------------------------------------------
    // Classification — which outcome a failure maps to, kept free of I/O.
    // ------------------------------------------------------------------------

    private static bool IsTransport(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or OperationCanceledException;

    /// <summary>What Babylon said, in a form the shell can put in front of a customer.</summary>
    private static string ServerError(BabylonApiException ex) =>
        "Babylon returned HTTP " + (int) ex.StatusCode + ": " + ex.ResponseBody;

    /// <summary>
    /// Which rejection this is. A body whose message says an add-on voucher needs an
    /// account is reported as such; a device-limit message as the device limit; anything
    /// else as a server error.
    /// </summary>
    private static ActivationStatus ClassifyRejection(BabylonApiException ex)
    {
        // This check runs before the device-limit check, so a body that matches both is reported
        // as AddOnRequiresAccount.
        if (string.Equals(
                ReadJsonField(ex.ResponseBody, ELM.Licensing.Wire.V2.ErrorBody.Message),
                ELM.Licensing.Wire.V2.ErrorMessages.ProductKeyNotFound,
                StringComparison.OrdinalIgnoreCase))
            return ActivationStatus.AddOnRequiresAccount;

        return IsDeviceLimit(ex) ? ActivationStatus.DeviceLimitReached : ActivationStatus.ServerError;
    }

    /// <summary>
    /// Whether the response body says the device limit was reached ("too many activations"
    /// / "device limit").
    /// </summary>
    private static bool IsDeviceLimit(BabylonApiException ex)
    {
        // A null body is treated the same as an empty one: it is never a device limit.
        string body = ex.ResponseBody ?? "";

        if (body.Length == 0)
            return false;

        // Prefer the structured `error` field; fall back to the raw body for non-JSON responses.
        string reason = ReadJsonField(body, ELM.Licensing.Wire.V2.ErrorBody.Error) ?? body;

        // These are case-insensitive substring tests. For example, "Too Many Activations for this
        // key" matches.
        return reason.IndexOf("too many activations", StringComparison.OrdinalIgnoreCase) >= 0
            || reason.IndexOf("device limit", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>A top-level string field of a JSON response body, or null.</summary>
    private static string? ReadJsonField(string? body, string field)
    {
        if (string.IsNullOrEmpty(body))
            return null;

        try
        {
            using JsonDocument document = JsonDocument.Parse(body);

            // Only a string value on a top-level object is returned. A number, a nested object or
            // a JSON array root all give null.
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty(field, out JsonElement value) &&
                value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
        }
        catch (JsonException)
        {
            // Not JSON: the caller falls back to the raw body.
        }

        return null;
    }
}
