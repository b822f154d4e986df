using System.Security.Cryptography;
using System.Text;

namespace ELM.Licensing.Assembly;

/// <summary>
/// Seals a canary under a key derived from the modulus, the calibration and a label
/// (HKDF-SHA256, then AES-GCM), so a different modulus or calibration fails to open it.
/// The sealed form is nonce (12) || ciphertext || tag (16).
/// </summary>
internal static class KeyBoundResource
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Seal(byte[] modulus, byte[] calibration, string label, byte[] plaintext)
    {
        byte[] sealedBlob = new byte[NonceSize + plaintext.Length + TagSize];
        Span<byte> nonce = sealedBlob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);

        using AesGcm aes = new AesGcm(DeriveKey(modulus, calibration, label), TagSize);
        aes.Encrypt(nonce, plaintext,
                    sealedBlob.AsSpan(NonceSize, plaintext.Length),
                    sealedBlob.AsSpan(NonceSize + plaintext.Length, TagSize));
        return sealedBlob;
    }

    /// <summary>The plaintext, or null when the blob does not open under this key.</summary>
    public static byte[]? Open(byte[] modulus, byte[] calibration, string label, byte[] sealedBlob)
    {
        if (sealedBlob.Length < NonceSize + TagSize) return null;

        int length = sealedBlob.Length - NonceSize - TagSize;
        byte[] plaintext = new byte[length];
        try
        {
            using AesGcm aes = new AesGcm(DeriveKey(modulus, calibration, label), TagSize);
            aes.Decrypt(sealedBlob.AsSpan(0, NonceSize),
                        sealedBlob.AsSpan(NonceSize, length),
                        sealedBlob.AsSpan(NonceSize + length, TagSize),
                        plaintext);
            return plaintext;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private static byte[] DeriveKey(byte[] modulus, byte[] calibration, string label)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, modulus, 32, calibration, Encoding.ASCII.GetBytes(label));
}
