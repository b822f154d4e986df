using System.Security.Cryptography;

namespace ELM.Licensing.Assembly;

/// <summary>The fingerprint of an RSA public key: SHA-256 of its modulus without leading zeros.</summary>
internal static class KeyFingerprint
{
    /// <summary>The modulus bytes, big-endian, with leading zero bytes removed.</summary>
    public static byte[] CanonicalModulus(RSA key)
    {
        byte[] modulus = key.ExportParameters(false).Modulus ?? Array.Empty<byte>();
        int start = 0;
        while (start < modulus.Length - 1 && modulus[start] == 0) start++;
        return modulus[start..];
    }

    public static byte[] Compute(RSA key) => SHA256.HashData(CanonicalModulus(key));
}
