/*
 * Declares a license service with current status, a change event, re-evaluation, token acceptance
 * and clearing.
 */
using System;
using ELM.Licensing.Verification;

namespace ELM.Licensing;

public interface ILicenseService
{
    LicenseStatus Current { get; }

    event EventHandler<LicenseStatus> StatusChanged;

    LicenseStatus Evaluate();

    LicenseVerificationResult AcceptToken(string rawToken);

    void Clear();
}
