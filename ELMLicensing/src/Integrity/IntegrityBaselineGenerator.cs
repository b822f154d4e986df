using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using ELM.Licensing.Assembly;
using ELM.Licensing.Verification;

namespace ELM.Licensing.Integrity;

/// <summary>
/// Produces the <see cref="IntegrityBaseline"/> fields for a build.
///
/// <para><b>It must run in an unpatched environment.</b> It reads the genuine modulus out
/// of its own assembly, and computes the expected canary digests from code it *believes*
/// unmodified (<see cref="EnforcementMethods.ForLicenseCanary"/>): run it against a
/// tampered assembly and you produce the tamperer's digests.</para>
/// </summary>
internal static class IntegrityBaselineGenerator
{
    /// <summary>The genuine production signing key from the bundled key store.</summary>
    public static RSA GenuineKey()
    {
        // A store without the production key throws here instead of producing baseline values from
        // some other key.
        RSA? key = ElmxSigningKeys.CreateStore().GetByKeyId(ElmxSigningKeys.ProductionKeyId);

        return key ?? throw new InvalidOperationException("The bundled signing key store has no production key.");
    }

    /// <summary>The genuine modulus's fingerprint — the single datum both modulus replicas encode.</summary>
    public static byte[] ExpectedFingerprint() => KeyFingerprint.Compute(GenuineKey());

    /// <summary>Replica A's encoding of the genuine fingerprint.</summary>
    public static byte[] BuildReplicaA() =>
        ModulusReplicas.EncodeA(ExpectedFingerprint());

    /// <summary>Replica B's encoding of the same fingerprint.</summary>
    public static byte[] BuildReplicaB() =>
        ModulusReplicas.EncodeB(ExpectedFingerprint());

    /// <summary>The genuineness canary ciphertext — what a build embeds.</summary>
    public static byte[] BuildCanaryBlob() => KeyBoundResource.Seal(
        KeyFingerprint.CanonicalModulus(GenuineKey()),
        IntegrityBaseline.Calibration,
        IntegrityBaseline.CanaryLabel,
        IntegrityBaseline.CanaryPlaintext);

    /// <summary>The code canary ciphertext — sealed under the <i>effective</i> calibration
    /// for the enforcement methods' body digest.</summary>
    public static byte[] BuildCodeCanaryBlob() => KeyBoundResource.Seal(
        KeyFingerprint.CanonicalModulus(GenuineKey()),
        IntegrityBaseline.EffectiveCalibration(MethodBodyDigest.Compute(EnforcementMethods.ForLicenseCanary())),
        IntegrityBaseline.CodeCanaryLabel,
        IntegrityBaseline.CodeCanaryPlaintext);

    /// <summary>
    /// Emits the C# source for the four generated arrays, to be pasted over
    /// <see cref="IntegrityBaseline"/> in a build.
    /// </summary>
    public static string GenerateSource()
    {
        StringBuilder builder = new StringBuilder();

        // This summary line is emitted only above the first array; the other arrays follow it
        // without a header.
        builder.AppendLine("/// <summary>Genuineness, replica A — generated; see IntegrityBaselineGenerator.</summary>");
        AppendArray(builder, nameof(IntegrityBaseline.ReplicaA), BuildReplicaA());

        AppendArray(builder, nameof(IntegrityBaseline.ReplicaB), BuildReplicaB());
        AppendArray(builder, nameof(IntegrityBaseline.CanaryBlob), BuildCanaryBlob());
        AppendArray(builder, nameof(IntegrityBaseline.CodeCanaryBlob), BuildCodeCanaryBlob());

        return builder.ToString();
    }

    private static void AppendArray(StringBuilder builder, string name, byte[] bytes)
    {
        // Invariant formatting keeps the emitted source the same on every machine culture.
        builder.AppendLine(FormattableString.Invariant($"public static readonly byte[] {name} ="));
        builder.AppendLine("{");

        for (int index = 0; index < bytes.Length; index++)
        {
            // A new indented row starts every 8 bytes. Example: the 54-byte CanaryBlob takes 7
            // rows, and the last row holds 6 bytes.
            if (index % 8 == 0)
                builder.Append("    ");

            builder.Append(FormattableString.Invariant($"0x{bytes[index]:X2}"));

            // Every byte, including the last, is followed by a comma, which C# array initialisers
            // accept. A row ends after every eighth byte and after the final byte, so "};" starts
            // on its own line. The row break is always "\n", whatever the platform's line ending.
            builder.Append(index % 8 == 7 || index == bytes.Length - 1 ? ",\n" : ", ");
        }

        builder.AppendLine("};");
    }
}
