namespace ELM.Licensing.Tokens;

/// <summary>Keys of the licensing texts in the string table that <see cref="Strings"/> reads.</summary>
public static class ELXLicenseKeys
{
    public const string StrDemoBanner = nameof(StrDemoBanner);
    public const string StrInvalid = nameof(StrInvalid);
}
