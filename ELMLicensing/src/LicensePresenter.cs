using ELM.Licensing.Hardware;
using ELM.Licensing.Server;
using ELM.Licensing.Tokens;
using ELM.Licensing.Verification;

namespace ELM.Licensing;

/// <summary>
/// App-facing presentation facade over <see cref="ILicenseService"/>: the single
/// object a host binds to for licence display and the explicit, app-initiated
/// online lifecycle actions — it re-broadcasts the service's
/// <see cref="ILicenseService.StatusChanged"/> as <see cref="Changed"/> and exposes
/// a snapshot plus the activate / refresh entry points, without the app layer ever
/// referencing the verification internals.
/// </summary>
/// <remarks>
/// Deliberately UI-toolkit-free. It is the read/guard surface only; per-operation
/// guards (e.g. the DMX universe ceiling) stay at their call sites and read
/// <see cref="Status"/> directly.
/// </remarks>
public sealed class LicensePresenter
{
    private readonly ILicenseService m_service;
    private readonly LicenseActivation m_activation;
    private readonly IHardwareIdProvider m_hardwareId;

    /// <summary>
    /// The presenter subscribes to the service for its whole lifetime and never unsubscribes, so it
    /// lives as long as the service does.
    /// </summary>
    public LicensePresenter(
        ILicenseService service,
        LicenseActivation activation,
        IHardwareIdProvider hardwareId)
    {
        m_service = service ?? throw new ArgumentNullException(nameof(service));
        m_activation = activation ?? throw new ArgumentNullException(nameof(activation));
        m_hardwareId = hardwareId ?? throw new ArgumentNullException(nameof(hardwareId));
        // Subscribing last means the handler is only attached once every field is set.
        m_service.StatusChanged += OnServiceStatusChanged;
    }

    /// <summary>Fires with the new status whenever it changes.</summary>
    public event EventHandler<LicenseStatus>? Changed;

    /// <summary>Current snapshot from the service.</summary>
    public LicenseStatus Status => m_service.Current;

    /// <summary>
    /// Each property re-reads Status, so two reads in a row may see different snapshots if the
    /// service publishes in between; read Status once when values must agree.
    /// </summary>
    public LicenseState State => Status.State;

    /// <summary>Whether the app runs in demo mode.</summary>
    public bool IsDemo => Status.IsDemo;

    /// <summary>Whether the current status counts as licensed.</summary>
    public bool IsLicensed => Status.IsLicensed;

    /// <summary>This machine's hardware identifier.</summary>
    public string MachineId => m_hardwareId.GetHardwareId();

    /// <summary>The universe ceiling the show-file load and DMX open guards consume.</summary>
    public int MaxDmxUniverses => Status.MaxDmxUniverses;

    /// <summary>
    /// The feature-gate inventory for the "Purchased features" dialog, derived from
    /// <see cref="LicenseStatus.EffectiveEntitlements"/>.
    /// </summary>
    public IReadOnlyList<FeatureGateInfo> FeatureGates
        => FeatureCatalog.Gates(Status.EffectiveEntitlements);

    /// <summary>The startup demo-mode cue: show while demo runs.</summary>
    public bool ShouldShowStartupBanner => IsDemo;

    /// <summary>Demo banner line.</summary>
    public string DemoBannerText =>
        ELM.Licensing.Strings.Get(ELM.Licensing.Tokens.ELXLicenseKeys.StrDemoBanner);

    /// <summary>The Invalid-state sentence.</summary>
    public string InvalidMessage =>
        ELM.Licensing.Strings.Get(ELM.Licensing.Tokens.ELXLicenseKeys.StrInvalid);

    /// <summary>
    /// Redeem a voucher or key online. Explicitly app-initiated online surface.
    /// </summary>
    public Task<ActivationOutcome> ActivateAsync(
        string voucherCode, string email,
        string? targetLicenseId = null, CancellationToken ct = default)
        => m_activation.ActivateAsync(voucherCode, email, targetLicenseId, ct);

    /// <summary>Explicitly app-initiated online re-check.</summary>
    public Task<RefreshOutcome> RefreshAsync(CancellationToken ct = default)
        => m_activation.RefreshAsync(ct);

    /// <summary>
    /// Re-raised with the presenter as sender, on whatever thread the service raised StatusChanged;
    /// the service raises it outside its lock.
    /// </summary>
    private void OnServiceStatusChanged(object? sender, LicenseStatus status)
        => Changed?.Invoke(this, status);
}
