namespace ELM.Licensing;

/// <summary>
/// Classifies the diff between two licence states to drive the toast that
/// narrates a change. Pure so it is unit-testable without a service.
/// </summary>
public static class LicenseChangeClassifier
{
    /// <summary>Map an old/new status pair to the change it represents.</summary>
    public static LicenseChangeKind Classify(LicenseStatus? old, LicenseStatus now)
    {
        // A null new status yields None rather than throwing, so callers can pass whatever the
        // event delivered.
        if (now is null) return LicenseChangeKind.None;

        // A null old status counts as unlicensed, so the first licensed status seen classifies as
        // Activated.
        bool wasLicensed = old?.IsLicensed ?? false;
        bool isLicensed = now.IsLicensed;

        // Demo/expired/invalid → licensed.
        if (!wasLicensed && isLicensed) return LicenseChangeKind.Activated;
        // Licensed → demo/expired/invalid.
        if (wasLicensed && !isLicensed) return LicenseChangeKind.Lost;

        // Both licensed — a tier move shows as universe-cap delta (e.g. 1 → 3);
        // a moved expiry with the same cap is a renewal.
        if (isLicensed)
        {
            // old cannot be null here: isLicensed with wasLicensed false already returned
            // Activated above.
            int oldCap = old!.MaxDmxUniverses;
            int newCap = now.MaxDmxUniverses;
            // The cap is compared before expiry, so a tier change that also moves the expiry
            // reports Upgraded or Downgraded, never Renewed.
            if (newCap > oldCap) return LicenseChangeKind.Upgraded;
            if (newCap < oldCap) return LicenseChangeKind.Downgraded;

            var oldExp = old.Claims?.ExpiryUtc;
            var newExp = now.Claims?.ExpiryUtc;
            // Losing the expiry while licensed means the licence became perpetual, which counts as
            // a renewal.
            if (oldExp.HasValue && !newExp.HasValue)
                return LicenseChangeKind.Renewed;
            // An expiry moving earlier, or a first expiry appearing, is not a renewal and falls
            // through to None.
            if (oldExp.HasValue && newExp.HasValue && newExp.Value > oldExp.Value)
                return LicenseChangeKind.Renewed;
        }

        // Also reached when both statuses are unlicensed, even if they differ in state.
        return LicenseChangeKind.None;
    }

    /// <summary>
    /// Whether a change is one the user should be toasted about: activation, loss
    /// and upgrade are; other changes stay silent.
    /// </summary>
    public static bool IsToastWorthy(LicenseChangeKind kind)
        => kind is LicenseChangeKind.Activated
               or LicenseChangeKind.Lost
               or LicenseChangeKind.Upgraded;
}
