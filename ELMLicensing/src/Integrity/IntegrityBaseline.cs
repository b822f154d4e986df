namespace ELM.Licensing.Integrity;

/// <summary>
/// The code integrity canary's *expected* material, shipped in a build so a customer
/// machine can be measured against it.
///
/// <para>
/// The canaries are sealed with a key derived from the bundled RSA modulus and the
/// calibration value; the modulus is also held as two independent replicas that are
/// compared with each other.
/// </para>
///
/// <para>
/// These values are produced per build by <see cref="IntegrityBaselineGenerator"/>
/// from an unpatched reference build.
/// </para>
/// </summary>
internal static class IntegrityBaseline
{
    /// <summary>
    /// The calibration value that, together with the modulus, keys the canaries. It must
    /// change per build.
    /// </summary>
    public static readonly byte[] Calibration =
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    };

    /// <summary>Domain-separation label for the genuineness canary.</summary>
    public const string CanaryLabel = "elmx.integrity.anchor.v1";

    /// <summary>
    /// The genuineness canary's fixed plaintext — makes a wrong key (a patched modulus)
    /// show up as a mismatch rather than as a thrown exception.
    /// </summary>
    public static readonly byte[] CanaryPlaintext =
        System.Text.Encoding.ASCII.GetBytes("ELMX integrity canary v1");

    /// <summary>
    /// Replica A of the modulus fingerprint. Compared for <i>mutual agreement</i> with
    /// <see cref="ReplicaB"/>.
    /// </summary>
    public static readonly byte[] ReplicaA =
    {
        0x63, 0xCE, 0xB4, 0xDF, 0xFA, 0xD5, 0x4C, 0x96, 0x4E, 0xF4, 0xED, 0xF2, 0x63, 0x8F, 0x35, 0x9B,
        0x20, 0x22, 0x7B, 0x1C, 0x89, 0x47, 0x3E, 0x8E, 0xD5, 0x35, 0xC5, 0xC0, 0xF7, 0xFB, 0x3E, 0x76
    };

    /// <summary>Replica B of the modulus fingerprint — see <see cref="ReplicaA"/>.</summary>
    public static readonly byte[] ReplicaB =
    {
        0x3D, 0x88, 0xC3, 0x7D, 0x61, 0xBE, 0x12, 0xAB, 0x2E, 0x05, 0x93, 0x0A, 0xE9, 0xB0, 0xB6, 0x49,
        0xD8, 0x77, 0xEE, 0x66, 0x2F, 0x2C, 0xE8, 0x93, 0x02, 0x42, 0x6B, 0x2C, 0x8F, 0x29, 0x68, 0xC9
    };

    /// <summary>
    /// The sealed genuineness canary: <see cref="CanaryPlaintext"/> under
    /// <see cref="CanaryLabel"/> and the sealing key. An all-zero blob means an
    /// unpopulated build.
    /// </summary>
    public static readonly byte[] CanaryBlob =
    {
        0x1B, 0x9C, 0x79, 0x9B, 0x2E, 0x13, 0xE4, 0x6A, 0x44, 0x6C, 0x82, 0xB1, 0xA6, 0xD9, 0x82, 0xA7,
        0x88, 0x88, 0x4A, 0x85, 0xDB, 0xDC, 0x7D, 0x89, 0x23, 0x90, 0x02, 0x36, 0x2F, 0x7F, 0xE1, 0x34,
        0x38, 0x6A, 0x96, 0xC8, 0x39, 0x5E, 0x96, 0x1B, 0x20, 0x44, 0xAC, 0xE1, 0x01, 0x75, 0xA6, 0xF1,
        0x01, 0x79, 0x13, 0xC8, 0x3C, 0xD0
    };

    /// <summary>
    /// Domain-separation label for the code canary, which is sealed under the
    /// <i>effective</i> calibration derived from the enforcement code's digest.
    /// </summary>
    public const string CodeCanaryLabel = "elmx.code.anchor.v1";

    /// <summary>The code canary's fixed plaintext.</summary>
    public static readonly byte[] CodeCanaryPlaintext =
        System.Text.Encoding.ASCII.GetBytes("ELMX integrity canary v1");

    /// <summary>
    /// The name of the embedded resource holding the code canary's sealed content, kept
    /// apart from the genuineness canary.
    /// </summary>
    public const string CodeCanaryResource = "code.canary.v1.bin";

    /// <summary>Whether the genuineness canary holds a real build's content.</summary>
    public static bool IsPopulated =>
        !IsAllZero(ReplicaA) && !IsAllZero(ReplicaB) && !IsAllZero(CanaryBlob);

    /// <summary>
    /// The code canary's sealed content, read from its embedded resource.
    ///
    /// <para>Cached per process: the resource cannot change under a running process, so
    /// the lookup runs once.</para>
    /// </summary>
    public static byte[] CodeCanaryBlob
    {
        get
        {
            // This unlocked first read lets every call after a successful load skip the lock.
            if (!s_codeCanaryLoaded)
            {
                lock (s_codeCanaryLock)
                {
                    // Checked again under the lock, so two threads racing on first access read the
                    // resource only once.
                    if (!s_codeCanaryLoaded)
                    {
                        s_codeCanary = LoadCodeCanaryResource();
                        // The flag is set even when the result is null, so a missing resource is
                        // looked up once and not again on every access.
                        s_codeCanaryLoaded = true;
                    }
                }
            }

            // Callers always get an array and never null. A missing, unreadable or zero-length
            // resource reads as empty.
            return s_codeCanary ?? Array.Empty<byte>();
        }
    }

    /// <summary>Reads the code canary out of this assembly's manifest, if any.</summary>
    private static byte[]? LoadCodeCanaryResource()
    {
        try
        {
            System.Reflection.Assembly assembly = typeof(IntegrityBaseline).Assembly;

            // Match the leaf name anchored at the dot, so a name that merely ends in the
            // same characters cannot match.
            const string Qualified = "." + CodeCanaryResource;

            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (!name.EndsWith(Qualified, StringComparison.OrdinalIgnoreCase))
                    continue;

                using Stream? stream = assembly.GetManifestResourceStream(name);

                // A matching name whose stream cannot be opened ends the search; later names are
                // not tried.
                if (stream == null)
                    return null;

                using MemoryStream buffer = new MemoryStream();
                stream.CopyTo(buffer);

                byte[] bytes = buffer.ToArray();
                // A zero-length resource is treated the same as a missing one.
                return bytes.Length == 0 ? null : bytes;
            }
        }
        catch
        {
            // Best effort: an unreadable manifest reads as no canary.
        }

        // Reached when no manifest name ends in "." + CodeCanaryResource, or when reading the
        // manifest threw.
        return null;
    }

    /// <summary>
    /// The effective calibration — `SHA256(Calibration || anchorDigest)`.
    /// </summary>
    internal static byte[] EffectiveCalibration(byte[] anchorDigest)
    {
        // Example: a 32-byte Calibration and a 32-byte digest make a 64-byte buffer, which is
        // hashed to 32 bytes. The calibration bytes always come first, so swapping the two parts
        // gives a different key.
        byte[] buffer = new byte[Calibration.Length + anchorDigest.Length];
        Calibration.CopyTo(buffer, 0);
        anchorDigest.CopyTo(buffer, Calibration.Length);
        return System.Security.Cryptography.SHA256.HashData(buffer); // 32 bytes
    }

    /// <summary>
    /// An empty array counts as all-zero, so an empty replica or blob also makes IsPopulated false.
    /// </summary>
    private static bool IsAllZero(byte[] bytes)
    {
        foreach (byte b in bytes)
        {
            if (b != 0)
                return false;
        }

        return true;
    }

    /// <summary>Guards the static-field writes against concurrent first access.</summary>
    private static readonly object s_codeCanaryLock = new object();

    /// <summary>The resource's content, read on first use.</summary>
    private static byte[]? s_codeCanary;

    /// <summary>Whether <see cref="s_codeCanary"/> has been read — a missing resource is a valid result.</summary>
    private static bool s_codeCanaryLoaded;
}
