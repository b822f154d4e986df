using System;

namespace ELM.Licensing.Verification;

/// <summary>
/// Tunable policy for LicenseVerifier.Verify().
/// </summary>
public sealed class VerificationOptions
{
    /// <summary>
    /// Days a fixed-term token keeps working past its expiry before it
    /// needs renewal. Does not apply to perpetual tokens.
    /// </summary>
    public const int DefaultOfflineGraceDays = 30;

    /// <summary>Which "iss" a token must carry.</summary>
    public string? ExpectedIssuer { get; init; }

    /// <summary>Which "typ" a token must carry.</summary>
    public string? ExpectedType { get; init; }

    /// <summary>Which "alg" a token must carry.</summary>
    public string? ExpectedAlgorithm { get; init; }

    /// <summary>
    /// Added to the expiry as whole days. With 30, a token expiring at T works as OfflineGrace
    /// through T + 30 days and becomes NeedsRenewal after that.
    /// </summary>
    public int OfflineGraceDays { get; init; } = DefaultOfflineGraceDays;

    /// <summary>
    /// How far earlier than the recorded high-water mark the clock may read
    /// before it is treated as rolled back rather than ordinary skew.
    /// </summary>
    public TimeSpan ClockSkew { get; init; } = TimeSpan.FromMinutes(2);
}
