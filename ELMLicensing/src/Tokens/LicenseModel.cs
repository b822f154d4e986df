namespace ELM.Licensing.Tokens;

/// <summary>
/// Distinguishes subscription licenses (zero) from perpetual ones (one).
/// </summary>
public enum LicenseModel
{
    Subscription = 0,
    Perpetual = 1,
}
