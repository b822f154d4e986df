namespace ELM.Licensing;

/// <summary>
/// Enumerates the results of checking a voucher's format, with Ok as zero.
/// </summary>
public enum VoucherFormatResult
{
    Ok = 0,
    Empty = 1,
    WrongLength = 2,
    ForeignPrefix = 3,
    UnknownPrefix = 4,
    ExcludedCharacter = 5,
    InvalidCharacter = 6,
}
