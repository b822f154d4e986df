using System;
using System.Text.Json.Serialization;

namespace ELM.Licensing.Tokens;

/// <summary>
/// The claims carried in a compact-serialised JWS licence token's payload.
/// </summary>
public sealed class LicenseClaims
{
    [JsonPropertyName("iss")]
    public string? Issuer { get; set; }

    [JsonPropertyName("lic")]
    public string? LicenseId { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("hwid")]
    public string? HardwareId { get; set; }

    /// <summary>
    /// Raw wire value, kept as a string so an unrecognised value does not
    /// fail deserialisation; see <see cref="Model"/>.
    /// </summary>
    [JsonPropertyName("model")]
    public string? ModelRaw { get; set; }

    [JsonPropertyName("tier")]
    public string? Tier { get; set; }

    /// <summary>Issue time, seconds since Unix epoch, UTC.</summary>
    [JsonPropertyName("iat")]
    public long IssuedAt { get; set; }

    /// <summary>
    /// Expiry, seconds since Unix epoch, UTC. Absent (null) means the
    /// licence is perpetual.
    /// </summary>
    [JsonPropertyName("exp")]
    public long? Expiry { get; set; }

    /// <summary>Refresh-by time, seconds since Unix epoch, UTC.</summary>
    [JsonPropertyName("rfr")]
    public long? RefreshBy { get; set; }

    /// <summary>The entitlement document this signature vouches for.</summary>
    [JsonPropertyName("ent")]
    public EntitlementDocument? Entitlements { get; set; }

    /// <summary>True when the token has no "exp" claim and never expires.</summary>
    [JsonIgnore]
    public bool IsPerpetual => Expiry == null;

    /// <summary>
    /// Only "sunset", in any case, maps to Perpetual. Anything else, including null, is
    /// Subscription. This is separate from IsPerpetual, which depends only on "exp".
    /// </summary>
    [JsonIgnore]
    public LicenseModel Model =>
        string.Equals(ModelRaw, "sunset", StringComparison.OrdinalIgnoreCase)
            ? LicenseModel.Perpetual
            : LicenseModel.Subscription;

    /// <summary>
    /// A missing "iat" deserialises as 0, which is the Unix epoch.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset IssuedAtUtc => DateTimeOffset.FromUnixTimeSeconds(IssuedAt);

    [JsonIgnore]
    public DateTimeOffset? ExpiryUtc =>
        Expiry == null ? null : DateTimeOffset.FromUnixTimeSeconds(Expiry.Value);

    [JsonIgnore]
    public DateTimeOffset? RefreshByUtc =>
        RefreshBy == null ? null : DateTimeOffset.FromUnixTimeSeconds(RefreshBy.Value);
}
