using System.IO;
using System.Security.Cryptography;
using ELM.Licensing;
using ELM.Licensing.Assembly;
using ELM.Licensing.Integrity;

namespace ELM.Model.Integrity
{
    /// <summary>
    /// The release gate's self-check (<c>--integrity-check</c>): measures this build against
    /// the integrity baseline it ships and answers with an exit code.
    /// </summary>
    public static class IntegritySelfCheck
    {
        public const int Passed = 0;
        public const int Tampered = 1;
        public const int NotPopulated = 2;
        public const int CouldNotRun = 3;

        /// <summary>
        /// Checks that the baseline is populated, that both modulus replicas encode the bundled
        /// key, that the genuineness canary and (when shipped) the code canary open, and, given a
        /// release folder, that its licensing assembly carries the publisher's signature.
        /// </summary>
        public static int RunForGate(string releaseRoot)
        {
            try
            {
                if (!IntegrityBaseline.IsPopulated)
                    return NotPopulated;

                RSA key = IntegrityBaselineGenerator.GenuineKey();
                byte[] modulus = KeyFingerprint.CanonicalModulus(key);
                if (!ModulusReplicas.Agree(IntegrityBaseline.ReplicaA, IntegrityBaseline.ReplicaB, KeyFingerprint.Compute(key)))
                    return Tampered;

                if (!Opens(modulus, IntegrityBaseline.Calibration, IntegrityBaseline.CanaryLabel,
                           IntegrityBaseline.CanaryBlob, IntegrityBaseline.CanaryPlaintext))
                    return Tampered;

                byte[] codeCanary = IntegrityBaseline.CodeCanaryBlob;
                if (codeCanary.Length > 0)
                {
                    byte[] effective = IntegrityBaseline.EffectiveCalibration(
                        MethodBodyDigest.Compute(EnforcementMethods.ForLicenseCanary()));
                    if (!Opens(modulus, effective, IntegrityBaseline.CodeCanaryLabel,
                               codeCanary, IntegrityBaseline.CodeCanaryPlaintext))
                        return Tampered;
                }

                if (releaseRoot != null)
                {
                    string file = Path.Combine(releaseRoot, Path.GetFileName(typeof(IntegritySelfCheck).Assembly.Location));
                    if (!DormerelSignerCheck.IsSignedByDormerel(file))
                        return Tampered;
                }

                return Passed;
            }
            catch
            {
                return CouldNotRun;
            }
        }

        private static bool Opens(byte[] modulus, byte[] calibration, string label, byte[] blob, byte[] expected)
            => KeyBoundResource.Open(modulus, calibration, label, blob) is { } plain
               && plain.AsSpan().SequenceEqual(expected);
    }
}
