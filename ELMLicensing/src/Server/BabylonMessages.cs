using System.Text.Json.Serialization;

namespace ELM.Licensing.Server;

/// <summary>Redeems a voucher for this machine; TargetLicenseId adds it to an existing licence.</summary>
public sealed class ActivateRequest
{
    [JsonPropertyName("voucherCode")]
    public string? VoucherCode { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }

    [JsonPropertyName("hardwareId")]
    public string? HardwareId { get; init; }

    [JsonPropertyName("targetLicenseId")]
    public string? TargetLicenseId { get; init; }
}

public sealed class ActivateResponse
{
    /// <summary>The signed licence token; checked by the verifier before it is kept.</summary>
    [JsonPropertyName("token")]
    public string? Token { get; init; }

    [JsonPropertyName("uuid")]
    public string? Uuid { get; init; }
}

public sealed class RefreshRequest
{
    [JsonPropertyName("uuid")]
    public string? Uuid { get; init; }

    [JsonPropertyName("hardwareId")]
    public string? HardwareId { get; init; }
}

public sealed class RefreshResponse
{
    /// <summary>A newer token, or empty when the one held is up to date.</summary>
    [JsonPropertyName("token")]
    public string? Token { get; init; }

    /// <summary>A reason the licence can't be refreshed, e.g. <see cref="RefreshReasons.Revoked"/>.</summary>
    [JsonPropertyName("error")]
    public string? Error { get; init; }
}

public sealed class DeactivateRequest
{
    [JsonPropertyName("uuid")]
    public string? Uuid { get; init; }

    [JsonPropertyName("hardwareId")]
    public string? HardwareId { get; init; }
}

/// <summary>A deactivation answers with its status code only.</summary>
public sealed class DeactivateResponse
{
}
