using ELM.Licensing.Server;

namespace ELM.Licensing;

/// <summary>
/// Which customer-facing notice a voucher activation attempt produces.
/// </summary>
public enum VoucherNoticeKind
{
    /// <summary>The voucher redeemed — a licence arrived.</summary>
    Activated,
    /// <summary>The voucher is not (or is no longer) valid.</summary>
    Invalid,
    /// <summary>The activation service could not be reached.</summary>
    Retryable,
    /// <summary>The activation cap is full.</summary>
    DeviceLimit,
    /// <summary>The voucher needs an account to redeem.</summary>
    AddOnRequiresAccount,
}

/// <summary>
/// Turns the <see cref="ActivationStatus"/> an activation attempt produces into
/// the customer-facing notice kind the hosting app renders.
/// </summary>
public static class VoucherActivationNotice
{
    /// <summary>The notice for one activation attempt's status.</summary>
    public static VoucherNoticeKind ForStatus(ActivationStatus status) => status switch
    {
        ActivationStatus.Activated => VoucherNoticeKind.Activated,
        ActivationStatus.NetworkError => VoucherNoticeKind.Retryable,
        ActivationStatus.DeviceLimitReached => VoucherNoticeKind.DeviceLimit,
        ActivationStatus.AddOnRequiresAccount => VoucherNoticeKind.AddOnRequiresAccount,
        // Every other status reads as "this code didn't work".
        _ => VoucherNoticeKind.Invalid,
    };
}
