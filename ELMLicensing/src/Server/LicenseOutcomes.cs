using ELM.Licensing.Verification;

namespace ELM.Licensing.Server;

/// <summary>What a voucher activation came to, with the verifier's word on a returned token.</summary>
public sealed class ActivationOutcome
{
    public ActivationStatus Status { get; init; }

    /// <summary>The server's or the transport's message when the activation failed.</summary>
    public string? Error { get; init; }

    public LicenseVerificationResult? Verification { get; init; }

    public string? Uuid { get; init; }
}

public sealed class RefreshOutcome
{
    public RefreshStatus Status { get; init; }

    public string? Error { get; init; }

    public LicenseVerificationResult? Verification { get; init; }
}

public sealed class DeactivateOutcome
{
    public DeactivateStatus Status { get; init; }

    public string? Error { get; init; }
}
