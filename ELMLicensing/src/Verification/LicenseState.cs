namespace ELM.Licensing.Verification;

/// <summary>
/// Enumerates six license states, from Active to Expired.
/// </summary>
public enum LicenseState
{
    Active = 0,
    OfflineGrace = 1,
    NeedsRenewal = 2,
    NotActivated = 3,
    Invalid = 4,
    Expired = 5,
}
