using ELM.Licensing.Integrity;
using ELM.Licensing.Tokens;
using ELM.Licensing.Verification;

namespace ELM.Licensing;

/// <summary>
/// The single licence snapshot every consumer (UI, show-file guard, DMX Open guard)
/// reads. Immutable; produced by <see cref="LicenseService"/>.
/// </summary>
public sealed class LicenseStatus
{
    /// <summary>
    /// All instances go through this constructor via the factory methods below, which fix the valid
    /// combinations of the flags.
    /// </summary>
    [EnforcementAnchor]
    private LicenseStatus(
        LicenseState state,
        LicenseClaims? claims,
        EntitlementDocument? effective,
        bool isDemo,
        bool isFunctional,
        DateTimeOffset evaluatedAtUtc,
        bool isWrongMachine = false,
        bool needsServerLicence = false)
    {
        State = state;
        Claims = claims;
        EffectiveEntitlements = effective;
        IsDemo = isDemo;
        IsFunctional = isFunctional;
        EvaluatedAtUtc = evaluatedAtUtc;
        IsWrongMachine = isWrongMachine;
        NeedsServerLicence = needsServerLicence;
    }

    /// <summary>
    /// State is the verifier's raw state; a demo or server-needed status may still report Expired,
    /// Active or the like, so use IsLicensed and IsDemo for gating.
    /// </summary>
    public LicenseState State { get; }
    public LicenseClaims? Claims { get; }

    /// <summary>The capabilities currently in effect (purchased, or demo placeholder).</summary>
    public EntitlementDocument? EffectiveEntitlements { get; }

    /// <summary>
    /// True when the app runs in demo mode with the demo entitlements.
    /// <seealso cref="IsFunctional"/>
    /// </summary>
    [EnforcementAnchor]
    public bool IsDemo { get; }

    /// <summary>
    /// True when licence-gated features may be exposed for use: a licensed status,
    /// demo mode, or the test-mode unlock.
    /// </summary>
    [EnforcementAnchor]
    public bool IsFunctional { get; }

    /// <summary>
    /// Time the status was built from the service clock, not the licence's own dates.
    /// </summary>
    public DateTimeOffset EvaluatedAtUtc { get; }

    /// <summary>Active or in offline grace, and not waiting on a server licence.</summary>
    public bool IsLicensed => State is LicenseState.Active or LicenseState.OfflineGrace
        && !NeedsServerLicence;

    /// <summary>
    /// The machine is licensed with a free-tier plan token.
    /// </summary>
    public bool IsFreeEdition => IsLicensed && ElmxPlanKeys.IsFreeTier(Claims?.Tier);

    /// <summary>
    /// True when the licence verified for a different machine. Carried so consumers
    /// can show "wrong machine" rather than a generic message.
    /// </summary>
    public bool IsWrongMachine { get; }

    /// <summary>
    /// True when a server-edition service holds a token that lacks the server
    /// entitlement, or whose server licence has lapsed.
    /// </summary>
    public bool NeedsServerLicence { get; }

    /// <summary>
    /// The max DMX universe entitlement, for the universe-cap enforcement point.
    /// </summary>
    [EnforcementAnchor]
    public int MaxDmxUniverses => EffectiveEntitlements?.DmxUniverses ?? 0;

    /// <summary>
    /// The Sentry device cap; 0 when no entitlements are in effect.
    /// </summary>
    public long MaxSentryDevices =>
        EffectiveEntitlements?.EffectiveSentryDevices ?? 0L;

    /// <summary>
    /// The managed-node cap of the device manager; 0 when no entitlements are in effect.
    /// </summary>
    public long MaxDeviceManagerNodes =>
        EffectiveEntitlements?.EffectiveDeviceManagerNodes ?? 0L;

    /// <summary>
    /// Read a boolean feature flag by name; defaults when the flag is absent or the
    /// licence has no entitlements.
    /// </summary>
    public bool Feature(string name, bool defaultValue = false) =>
        EffectiveEntitlements?.Feature(name, defaultValue) ?? defaultValue;

    /// <summary>Whether auto-update is entitled (default on).</summary>
    public bool UpdateEntitled => Feature("updateEntitled", defaultValue: true);

    /// <summary>Read a numeric limit by name; returns the default when unknown or absent.</summary>
    public long Limit(string name, long defaultValue) =>
        EffectiveEntitlements?.Limit(name, defaultValue) ?? defaultValue;

    /// <summary>
    /// Convenience feature flags as read by the UI and engine guards. Each is
    /// false when no entitlements are in effect.
    /// </summary>
    public bool ArtNet => EffectiveEntitlements?.ArtNet ?? false;

    /// <summary>sACN input/output gate.</summary>
    public bool Sacn => EffectiveEntitlements?.Sacn ?? false;

    /// <summary>KiNet output gate.</summary>
    public bool KiNet => EffectiveEntitlements?.KiNet ?? false;

    /// <summary>Live mode gate.</summary>
    public bool LiveMode => EffectiveEntitlements?.LiveMode ?? false;

    /// <summary>Remote control input.</summary>
    public bool RemoteControl => EffectiveEntitlements?.RemoteControl ?? false;

    /// <summary>Sentry device monitoring gate.</summary>
    public bool Sentry => EffectiveEntitlements?.Sentry ?? false;

    /// <summary>Device management gate.</summary>
    public bool DeviceManager => EffectiveEntitlements?.DeviceManager ?? false;

    /// <summary>Whether the effective entitlements include the server edition.</summary>
    [EnforcementAnchor]
    public bool ServerEdition => EffectiveEntitlements?.Server ?? false;

    /// <summary>
    /// The verified licence ID when the status carries claims, or null otherwise.
    /// </summary>
    public string? LicenseId => Claims?.LicenseId;

    /// <summary>
    /// Passes claims.Entitlements as the effective set, so claims must be non-null; a null throws
    /// here.
    /// </summary>
    [EnforcementAnchor]
    internal static LicenseStatus Active(LicenseState state, LicenseClaims claims, DateTimeOffset evaluatedAtUtc) =>
        new(state: state, claims: claims, claims.Entitlements, isDemo: false,
            isFunctional: true, evaluatedAtUtc);

    /// <summary>
    /// The effective set is the demo policy's, while the lapsed claims are kept for display of
    /// dates and licence ID.
    /// </summary>
    [EnforcementAnchor]
    internal static LicenseStatus Demo(
        LicenseState state, LicenseClaims? claims, EntitlementDocument effective, DateTimeOffset evaluatedAtUtc) =>
        new(state: state, claims, effective, isDemo: true, isFunctional: true, evaluatedAtUtc);

    /// <summary>
    /// Invalid carries no claims and no entitlements, so every cap reads 0 and every feature flag
    /// false.
    /// </summary>
    [EnforcementAnchor]
    internal static LicenseStatus Invalid(
        LicenseState state, DateTimeOffset evaluatedAtUtc, bool wrongMachine = false) =>
        new(state: state, claims: null, effective: null, isDemo: false,
            isFunctional: false, evaluatedAtUtc, isWrongMachine: wrongMachine);

    /// <summary>
    /// Claims are kept for narration, but with no effective entitlements every cap is 0 and
    /// IsLicensed is false even for an Active state.
    /// </summary>
    [EnforcementAnchor]
    internal static LicenseStatus ServerLicenceNeeded(
        LicenseState state, LicenseClaims? claims, DateTimeOffset evaluatedAtUtc) =>
        new(state: state, claims,
            effective: null,
            isDemo: false, isFunctional: false, evaluatedAtUtc,
            needsServerLicence: true);

    /// <summary>
    /// The synthetic test-mode status: every entitlement unlocked, not demo. Never
    /// published by a <see cref="LicenseService"/>. <see cref="Claims"/> is null
    /// because there is no token.
    /// </summary>
    [EnforcementAnchor]
    internal static LicenseStatus TestMode(DateTimeOffset evaluatedAtUtc) =>
        new(state: LicenseState.Active, claims: null,
            ElmxPlans.TestModeUnlocked(), isDemo: false, isFunctional: true,
            evaluatedAtUtc);

    /// <summary>
    /// For example "LicenseStatus(Expired, demo, L-1, universes=2)"; the licence ID part appears
    /// only when claims carry one.
    /// </summary>
    public override string ToString()
        => $"LicenseStatus({State}{(IsDemo ? ", demo" : "")}{(NeedsServerLicence ? ", needsServerLicence" : "")}"
           + $"{(LicenseId is { } id ? $", {id}" : "")}, universes={MaxDmxUniverses})";
}
