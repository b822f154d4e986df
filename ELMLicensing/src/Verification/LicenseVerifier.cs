using System;
using System.Security.Cryptography;
using ELM.Licensing.Tokens;

namespace ELM.Licensing.Verification;

/// <summary>
/// Verifies a compact-serialised JWS licence token against the hardware
/// ID of this machine and decides whether it is Active, inside the
/// post-expiry grace (OfflineGrace), past that grace (NeedsRenewal), or
/// Invalid. Perpetual tokens are always Active once verified.
/// </summary>
public sealed class LicenseVerifier
{
    private readonly IPublicKeyStore      m_keys;
    private readonly IClock              m_clock;
    private readonly IMonotonicTimeStore m_highWater;
    private readonly VerificationOptions m_options;

    /// <param name="clock">Defaults to wall-clock time (SystemClock).</param>
    /// <param name="highWater">Defaults to an in-memory store, which forgets
    /// the mark when the process ends.</param>
    public LicenseVerifier(
        IPublicKeyStore      keys,
        IClock?              clock      = null,
        IMonotonicTimeStore? highWater  = null,
        VerificationOptions? options    = null)
    {
        // A key store is required. The other dependencies fall back to defaults, and the in-memory
        // mark forgets any rollback evidence when the process ends.
        m_keys      = keys ?? throw new ArgumentNullException(nameof(keys));
        m_clock     = clock ?? new SystemClock();
        m_highWater = highWater ?? new InMemoryMonotonicTimeStore();
        m_options   = options ?? new VerificationOptions();
    }

    /// <summary>
    /// Checks the token's format, key, algorithm, signature, issuer, type
    /// and hardware binding, rejects a clock set back behind the recorded
    /// high-water mark, classifies expiry, then advances the mark.
    /// </summary>
    [Integrity.EnforcementAnchor]
    public LicenseVerificationResult Verify(string? token, string? hardwareId)
    {
        // Parsing gives no trust. Nothing in the claims is used until the signature has been
        // checked below.
        if (!JwsToken.TryParse(token, out JwsToken? jws) || jws == null)
            return LicenseVerificationResult.Invalid(LicenseRejectionReason.Malformed);

        // The key is chosen by the unverified "kid", but a token that names the wrong key still
        // fails signature verification.
        RSA? key = m_keys.GetByKeyId(jws.Header.KeyId);
        if (key == null)
            return LicenseVerificationResult.Invalid(LicenseRejectionReason.UnknownKey);

        // The algorithm is compared against configuration rather than taken from the header, and
        // verification below always uses RSA PKCS#1 v1.5 with SHA-256.
        if (!string.Equals(jws.Header.Algorithm, m_options.ExpectedAlgorithm, StringComparison.Ordinal))
            return LicenseVerificationResult.Invalid(LicenseRejectionReason.UnsupportedAlgorithm);

        bool signatureValid;
        try
        {
            // A verifier exception, for example a signature of the wrong length, is treated as a
            // bad signature rather than propagated.
            signatureValid = key.VerifyData(jws.SigningInput, jws.Signature,
                                            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            signatureValid = false;
        }
        if (!signatureValid)
            return LicenseVerificationResult.Invalid(LicenseRejectionReason.BadSignature);

        LicenseClaims claims = jws.Claims;
        // Issuer, type and hardware are checked only after the signature, so they are values the
        // signer vouched for.
        if (!string.Equals(claims.Issuer, m_options.ExpectedIssuer, StringComparison.Ordinal))
            return LicenseVerificationResult.Invalid(LicenseRejectionReason.WrongIssuer);

        if (!string.Equals(jws.Header.Type, m_options.ExpectedType, StringComparison.Ordinal))
            return LicenseVerificationResult.Invalid(LicenseRejectionReason.WrongType);

        // A token without a hardware ID is rejected. The comparison ignores case.
        if (string.IsNullOrEmpty(claims.HardwareId) ||
            !string.Equals(claims.HardwareId, hardwareId, StringComparison.OrdinalIgnoreCase))
            return LicenseVerificationResult.Invalid(LicenseRejectionReason.HardwareMismatch);

        DateTimeOffset now = m_clock.UtcNow;
        DateTimeOffset? highWater = m_highWater.ReadHighWater();
        // A reading up to ClockSkew behind the mark is tolerated. With a mark at 10:00 and 2
        // minutes of skew, 09:59 passes and 09:57 is ClockRollback.
        if (highWater != null && now < highWater.Value - m_options.ClockSkew)
            return LicenseVerificationResult.Invalid(LicenseRejectionReason.ClockRollback);

        LicenseState state;
        LicenseRejectionReason reason = LicenseRejectionReason.None;
        if (claims.IsPerpetual)
        {
            state = LicenseState.Active;
        }
        else
        {
            // IsPerpetual is false here, so Expiry is non-null and the '!' cannot fail.
            DateTimeOffset expiry = claims.ExpiryUtc!.Value;
            DateTimeOffset graceEnd = expiry.AddDays(m_options.OfflineGraceDays);
            // Both boundaries are inclusive: exactly at expiry is Active, and exactly at graceEnd
            // is still OfflineGrace.
            if (now <= expiry)
            {
                state = LicenseState.Active;
            }
            else if (now <= graceEnd)
            {
                state = LicenseState.OfflineGrace;
                reason = LicenseRejectionReason.Expired;
            }
            else
            {
                state = LicenseState.NeedsRenewal;
                reason = LicenseRejectionReason.Expired;
            }
        }

        // The mark moves to the later of now and the token's issue time. A token issued ahead of
        // the local clock therefore makes any earlier reading count as rollback on the next run.
        // Rejected tokens never move the mark.
        DateTimeOffset mark = claims.IssuedAtUtc > now ? claims.IssuedAtUtc : now;
        m_highWater.AdvanceTo(mark);
        return LicenseVerificationResult.Ok(state, claims, reason);
    }
}
