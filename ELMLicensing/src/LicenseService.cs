using ELM.Licensing.Demo;
using ELM.Licensing.Hardware;
using ELM.Licensing.Integrity;
using ELM.Licensing.Tokens;
using ELM.Licensing.Verification;

namespace ELM.Licensing;

/// <summary>
/// The licence lifecycle owner. Reads the stored token, verifies it against this
/// machine's fingerprint, and publishes a <see cref="LicenseStatus"/>; accepts new
/// tokens handed over by an app-owned UI/provisioning flow; and can remove the token.
/// It never contacts a server implicitly.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private readonly ITokenStore m_tokenStore;
    private readonly IHardwareIdProvider m_hardwareId;
    private readonly LicenseVerifier m_verifier;
    private readonly IClock m_clock;
    private readonly DemoPolicy m_demoPolicy;
    private readonly LicenseEdition m_edition;
    /// <summary>
    /// Guards m_current together with the read/verify/write sequences so token store and published
    /// status stay consistent.
    /// </summary>
    private readonly object m_gate = new();

    private LicenseStatus m_current;

    public LicenseService(
        ITokenStore tokenStore,
        IHardwareIdProvider hardwareId,
        LicenseVerifier verifier,
        IClock? clock = null,
        DemoPolicy? demoPolicy = null,
        LicenseEdition edition = LicenseEdition.Desktop)
    {
        m_tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        m_hardwareId = hardwareId ?? throw new ArgumentNullException(nameof(hardwareId));
        m_verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        m_clock = clock ?? new SystemClock();
        m_demoPolicy = demoPolicy ?? new DemoPolicy();
        m_edition = edition;
        // Starts as NotActivated until Evaluate runs; the constructor never reads the token store
        // and raises no event.
        m_current = BuildStatus(LicenseState.NotActivated);
    }

    public event EventHandler<LicenseStatus>? StatusChanged;

    /// <summary>
    /// The demo-capability authority for this service — supplies the entitlements
    /// in effect while demo mode runs.
    /// </summary>
    public DemoPolicy DemoPolicy => m_demoPolicy;

    /// <summary>
    /// The edition whose rules the statuses this service publishes are built against.
    /// </summary>
    public LicenseEdition Edition => m_edition;

    public LicenseStatus Current
    {
        // Reads under the lock so a caller never sees a half-finished publication from Evaluate,
        // AcceptToken or Clear.
        get { lock (m_gate) return m_current; }
    }

    /// <summary>
    /// Read the stored token and verify it. Never throws for an invalid token —
    /// that becomes a status. Call on startup and whenever re-evaluation is wanted.
    /// </summary>
    public LicenseStatus Evaluate()
    {
        LicenseStatus next;
        lock (m_gate)
        {
            string? raw = m_tokenStore.Read();
            // An empty or whitespace-only stored token is treated as no token at all, without
            // calling the verifier.
            if (string.IsNullOrWhiteSpace(raw))
            {
                next = BuildStatus(LicenseState.NotActivated);
            }
            else
            {
                var result = m_verifier.Verify(raw, m_hardwareId.GetHardwareId());
                next = BuildStatus(result.State, result.Claims, result.Reason);
            }
            // m_current is always replaced, even when nothing material changed, so EvaluatedAtUtc
            // stays fresh.
            SetCurrentLocked(next, out bool changed);
            // Returning inside the lock skips the event when only the timestamp moved.
            if (!changed) return next;
        }
        // Raised after the lock is released so handlers may call Current or Evaluate without
        // deadlocking.
        RaiseChanged(next);
        return next;
    }

    /// <summary>
    /// Accept a token pasted by a user (or obtained out-of-band), persist it only if it
    /// verifies for this machine, and publish the new status.
    /// A bad token is rejected and leaves the current state and stored token untouched.
    /// </summary>
    public LicenseVerificationResult AcceptToken(string rawToken)
    {
        // An empty token throws rather than becoming a status, unlike a malformed one.
        if (string.IsNullOrWhiteSpace(rawToken))
            throw new ArgumentException("Token is empty.", nameof(rawToken));

        LicenseVerificationResult result;
        LicenseStatus? changedStatus = null;
        lock (m_gate)
        {
            result = m_verifier.Verify(rawToken, m_hardwareId.GetHardwareId());
            // Only IsValid results are persisted; an invalid result is returned to the caller
            // while store and status stay unchanged.
            if (result.IsValid)
            {
                // Only a token we can verify may overwrite the stored one.
                m_tokenStore.Write(rawToken);
                var next = BuildStatus(result.State, result.Claims, result.Reason);
                SetCurrentLocked(next, out bool changed);
                if (changed) changedStatus = next;
            }
        }
        // Raised outside the lock, and only when the accepted token changes a material field.
        if (changedStatus is not null) RaiseChanged(changedStatus);
        return result;
    }

    /// <summary>Remove the stored token and revert to NotActivated.</summary>
    public void Clear()
    {
        LicenseStatus next;
        lock (m_gate)
        {
            // The token is deleted before the status is rebuilt, so a throw from Delete leaves the
            // published status untouched.
            m_tokenStore.Delete();
            next = BuildStatus(LicenseState.NotActivated);
            SetCurrentLocked(next, out bool changed);
            if (!changed) return;
        }
        RaiseChanged(next);
    }

    /// <summary>
    /// Build the published status for a verified state — the single place the
    /// verifier result becomes what consumers see.
    /// <para>Server edition: an active or offline-grace licence carrying the server
    /// entitlement becomes <see cref="LicenseStatus.Active"/>; any other active,
    /// grace, expired or renewal-due licence becomes
    /// <see cref="LicenseStatus.ServerLicenceNeeded"/>; everything else is
    /// <see cref="LicenseStatus.Invalid"/>.</para>
    /// <para>Desktop edition: active or offline-grace becomes
    /// <see cref="LicenseStatus.Active"/>; expired or renewal-due falls back to
    /// demo mode with the demo policy's entitlements; everything else is
    /// <see cref="LicenseStatus.Invalid"/>.</para>
    /// A hardware mismatch tags the invalid outcome as wrong machine.
    /// </summary>
    [EnforcementAnchor]
    private LicenseStatus BuildStatus(
        LicenseState state,
        LicenseClaims? claims = null,
        LicenseRejectionReason reason = LicenseRejectionReason.None)
    {
        // The clock is read once so every status built here carries a single evaluation time.
        var now = m_clock.UtcNow;
        return m_edition == LicenseEdition.Server
            ? state switch
            {
                LicenseState.Active or LicenseState.OfflineGrace
                    when claims?.Entitlements?.Server == true
                    => LicenseStatus.Active(state, claims!, now),
                LicenseState.Active or LicenseState.OfflineGrace
                    or LicenseState.Expired or LicenseState.NeedsRenewal
                    => LicenseStatus.ServerLicenceNeeded(state, claims, now),
                _ => LicenseStatus.Invalid(state, now,
                        wrongMachine: reason == LicenseRejectionReason.HardwareMismatch),
            }
            : state switch
            {
                LicenseState.Active or LicenseState.OfflineGrace
                    => LicenseStatus.Active(state, claims!, now),
                LicenseState.Expired or LicenseState.NeedsRenewal
                    => LicenseStatus.Demo(state, claims, m_demoPolicy.DemoEntitlements, now),
                _ => LicenseStatus.Invalid(
                        state,
                        now,
                        wrongMachine: reason == LicenseRejectionReason.HardwareMismatch),
            };
    }

    /// <summary>
    /// Caller must hold m_gate.
    /// </summary>
    private void SetCurrentLocked(LicenseStatus next, out bool changed)
    {
        changed = IsMaterialChange(m_current, next);
        m_current = next;
    }

    /// <summary>
    /// Only consumer-visible fields count; EvaluatedAtUtc and IsWrongMachine are ignored, so a move
    /// between two Invalid variants alone raises no event.
    /// </summary>
    private static bool IsMaterialChange(LicenseStatus previous, LicenseStatus next)
    {
        if (previous.State == next.State
            && previous.IsDemo == next.IsDemo
            && previous.NeedsServerLicence == next.NeedsServerLicence
            && string.Equals(previous.LicenseId, next.LicenseId, StringComparison.Ordinal)
            && previous.MaxDmxUniverses == next.MaxDmxUniverses
            && previous.MaxSentryDevices == next.MaxSentryDevices
            && previous.MaxDeviceManagerNodes == next.MaxDeviceManagerNodes)
        {
            var previousExpiry = previous.Claims?.ExpiryUtc;
            var nextExpiry = next.Claims?.ExpiryUtc;
            // Gaining or losing an expiry is material even when every other field matches.
            if (previousExpiry.HasValue != nextExpiry.HasValue)
                return true;
            // Both null means equal expiries, so no change.
            return previousExpiry.HasValue && previousExpiry!.Value != nextExpiry!.Value;
        }

        return true;
    }

    private void RaiseChanged(LicenseStatus status)
        => StatusChanged?.Invoke(this, status);
}
