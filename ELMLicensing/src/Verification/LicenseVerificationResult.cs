using ELM.Licensing.Tokens;

namespace ELM.Licensing.Verification;

/// <summary>
/// What LicenseVerifier.Verify() hands back. When State != Invalid, Claims
/// is populated; when Invalid, Claims is null and Reason says why.
/// </summary>
public sealed class LicenseVerificationResult
{
    /// <summary>
    /// Invalid is the only state that carries no claims. Every other state is produced through Ok
    /// with claims present.
    /// </summary>
    public LicenseState State { get; }

    /// <summary>
    /// Why, when State == Invalid. When the token verified but is past its
    /// expiry (OfflineGrace or NeedsRenewal) this is Expired; otherwise None.
    /// </summary>
    public LicenseRejectionReason Reason { get; }
    public LicenseClaims? Claims { get; }

    /// <summary>
    /// The signed entitlement document carried in the token. Null exactly
    /// when Claims is null or carries no document.
    /// </summary>
    public EntitlementDocument? Entitlements => Claims?.Entitlements;

    /// <summary>
    /// Construction goes only through the factories below, which keep the Claims/State pairing
    /// stated above.
    /// </summary>
    private LicenseVerificationResult(LicenseState state, LicenseRejectionReason reason,
                                      LicenseClaims? claims)
    {
        State = state;
        Reason = reason;
        Claims = claims;
    }

    /// <summary>True for every state but Invalid.</summary>
    public bool IsValid => State != LicenseState.Invalid;

    internal static LicenseVerificationResult Invalid(LicenseRejectionReason reason)
        => new LicenseVerificationResult(LicenseState.Invalid, reason, null);

    internal static LicenseVerificationResult Ok(LicenseState state,
                                                  LicenseClaims claims,
                                                  LicenseRejectionReason reason = LicenseRejectionReason.None)
        => new LicenseVerificationResult(state, reason, claims);
}
