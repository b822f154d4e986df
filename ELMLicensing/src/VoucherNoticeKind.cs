namespace ELM.Licensing;

/// <summary>
/// Enumerates voucher notice kinds, from Activated to Invalid.
/// </summary>
public enum VoucherNoticeKind
{
    Activated = 0,
    Retryable = 1,
    DeviceLimit = 2,
    AddOnRequiresAccount = 3,
    Invalid = 4,
}
