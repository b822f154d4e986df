using System;
using System.Collections.Generic;
using ELM.Licensing.Demo;
using ELM.Licensing.Integrity;
using ELM.Licensing.Server;
using ELM.Licensing.Tokens;
using ELM.Licensing.Verification;
using ELM.Model.Licence;

namespace ELM.Licensing;

/// <summary>
/// The enforcement methods covered by the licence canary scan: the enforcement
/// anchors of the licence service, verifier, status, licence manager and demo nag
/// scheduler. Add new enforcement points here, not in AnchorScan.
/// </summary>
internal static class EnforcementMethods
{
    /// <summary>
    /// The list is built once, on first call, and shared by every later caller; types added to
    /// Collect after that point are only seen in a new process.
    /// </summary>
    public static IReadOnlyList<System.Reflection.MethodBase> ForLicenseCanary()
        => s_methods.Value;

    /// <summary>
    /// Lazy defaults to thread-safe publication, so concurrent first calls run the reflection scan
    /// a single time.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<System.Reflection.MethodBase>> s_methods = new(() =>
        AnchorScan.Collect(
            typeof(LicenseService),
            typeof(LicenseVerifier),
            typeof(LicenseStatus),
            typeof(LicenceManager),
            typeof(DemoNagScheduler)));
}
