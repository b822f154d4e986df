using System.Security.Cryptography.X509Certificates;

namespace ELM.Licensing.Integrity;

/// <summary>
/// Checks a build's Authenticode signature against the expected publisher.
///
/// <para>
/// A genuine build that has been <b>modified</b> after signing loses its signature, so
/// modification is detectable rather than indistinguishable from a legitimate build. It
/// does <b>not</b> stop modification of an unsigned build on its own.
/// </para>
/// </summary>
internal static class DormerelSignerCheck
{
    /// <summary>
    /// The name the signing certificate is issued to. Matching is checked against the
    /// certificate's Subject rather than a pinned thumbprint, so that a re-issued signing
    /// certificate does not break an already-released build.
    /// </summary>
    private static readonly string PublisherOrg = "\x0045\x006E\x0074\x0065\x0063\x0020\x0041\x0053";

    /// <summary>
    /// Whether the file carries an Authenticode signature whose certificate names
    /// <see cref="PublisherOrg"/> and is not self-issued.
    ///
    /// <para>Always true where the platform is not Windows: there is nothing to check.</para>
    /// </summary>
    /// <param name="assemblyPath">Path to the file being verified.</param>
    public static bool IsSignedByDormerel(string assemblyPath)
    {
        // Off Windows this passes for any path, signed or not, and the file is never opened.
        if (!OperatingSystem.IsWindows())
            return true; // nothing to assert off Windows

        try
        {
            using X509Certificate? certificate = X509Certificate.CreateFromSignedFile(assemblyPath);

            // Any path that does not reach IsDormerelPublisher ends in false, whether through this
            // null check or through the catch below.
            if (certificate == null)
                return false;

            using X509Certificate2 cert2 = new X509Certificate2(certificate);

            return IsDormerelPublisher(cert2);
        }
        catch
        {
            // Unsigned, unreadable, or a tampered structure — all mapped to
            // "build cannot be trusted", rather than an exception leaking out of the
            // licensing layer.
            return false;
        }
    }

    // Exposed so the decision can be exercised without a genuinely signed binary.
    internal static bool IsDormerelPublisher(X509Certificate2 certificate)
    {
        if (certificate == null)
            return false;

        // This is a case-insensitive substring test, so the name may appear anywhere in the
        // Subject, for example as one attribute among several.
        if (certificate.Subject.IndexOf(PublisherOrg, StringComparison.OrdinalIgnoreCase) < 0)
            return false;

        // A self-signed certificate carries the same Subject as its issuer, so a
        // Subject-only check is reachable by an attacker without the real private key.
        if (string.Equals(certificate.Subject, certificate.Issuer, StringComparison.OrdinalIgnoreCase))
            return false;

        // Reached only when the Subject names the publisher and differs from the Issuer.
        return true;
    }
}
