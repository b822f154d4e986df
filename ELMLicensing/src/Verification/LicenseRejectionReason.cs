namespace ELM.Licensing.Verification;

/// <summary>
/// Enumerates why a license token is rejected: None as zero, followed by ten specific reasons.
/// </summary>
public enum LicenseRejectionReason
{
    None = 0,
    Malformed = 1,
    UnknownKey = 2,
    UnsupportedAlgorithm = 3,
    BadSignature = 4,
    WrongIssuer = 5,
    WrongType = 6,
    HardwareMismatch = 7,
    ClockRollback = 8,
    Expired = 9,
    Revoked = 10,
}
