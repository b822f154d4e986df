/*
 * Produces the shaders' noise image by decrypting an embedded AES-GCM resource, or builds a fixed
 * pseudo-random grayscale field when that fails. On the first request it locates the resource,
 * derives a key from the signing key's modulus and the integrity calibration, and decrypts. The
 * resulting bytes, or null on any failure, are cached under a lock, so this work runs once per
 * process. NoiseBitmap builds a bitmap from the cached bytes on each call, and VerifyDecrypts
 * reports whether non-empty bytes came out.
 */
using ELM.Licensing.Assembly;
using ELM.Licensing.Integrity;
using ELM.Licensing.Verification;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ELM.Model.Media.GLSL
{
    /// <summary>
    /// The shaders' noise texture: an encrypted grayscale image embedded as a
    /// resource, decrypted with a key derived from the production signing key's
    /// modulus and the integrity calibration. When the blob cannot be opened, a
    /// procedural field stands in.
    /// </summary>
    internal static class ProtectedNoise
    {
        private const string NoiseLabel = "shader.noise.v1";
        /// <summary>
        /// The blob is laid out as nonce, then ciphertext, then authentication tag.
        /// </summary>
        private const int NonceLen = 12;
        private const int TagLen = 16;

        private static readonly object s_lock = new object();
        private static byte[] s_pngCache;
        /// <summary>
        /// Read and written only inside s_lock. When it is set and the cache is null, an earlier
        /// attempt failed.
        /// </summary>
        private static bool s_attempted;

        public static Bitmap NoiseBitmap(PixelFormat pixelFormat)
        {
            var png = DecryptedPngOrNull();
            if (png != null)
            {
                try
                {
                    return BitmapHelpers.fromBytes(png, pixelFormat);
                }
                catch
                {
                    // Fall through to the placeholder — a corrupted art blob must
                    // not crash rendering.
                }
            }
            return ProceduralFallback(pixelFormat);
        }

        /// <summary>The tamper-test seam: decrypt to PNG bytes with no Bitmap/GDI involved.</summary>
        internal static byte[] DecryptBlob(byte[] blob, ReadOnlySpan<byte> modulus, ReadOnlySpan<byte> calibration, string label)
        {
            // A blob shorter than 28 bytes cannot hold both nonce and tag. Exactly 28 bytes gives
            // an empty plaintext.
            if (blob == null || blob.Length < NonceLen + TagLen)
                return null;

            // The keying material is the modulus followed by the calibration bytes. HKDF-SHA256,
            // with no salt and the label as info, turns it into a 32-byte AES key.
            var ikm = new byte[modulus.Length + calibration.Length];
            modulus.CopyTo(ikm);
            calibration.CopyTo(ikm.AsSpan(modulus.Length));
            byte[] key;
            try
            {
                key = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, info: Encoding.UTF8.GetBytes(label));
            }
            finally
            {
                // Zeroed in finally, so the copy is cleared even when derivation throws.
                CryptographicOperations.ZeroMemory(ikm);
            }

            try
            {
                // For a 100-byte blob: the nonce is bytes 0–11, the ciphertext bytes 12–83 (72
                // bytes) and the tag bytes 84–99.
                int cipherLen = blob.Length - NonceLen - TagLen;
                var plaintext = new byte[cipherLen];
                using var gcm = new AesGcm(key, TagLen);
                gcm.Decrypt(
                    new ReadOnlySpan<byte>(blob, 0, NonceLen),
                    new ReadOnlySpan<byte>(blob, NonceLen, cipherLen),
                    new ReadOnlySpan<byte>(blob, NonceLen + cipherLen, TagLen),
                    plaintext);
                return plaintext;
            }
            catch (CryptographicException)
            {
                // A wrong key or an altered blob fails the tag check, which throws
                // CryptographicException and maps to null. Other exceptions reach TryDecrypt,
                // which also returns null.
                return null;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }

        /// <summary>
        /// True when the protected noise art decrypts.
        /// </summary>
        internal static bool VerifyDecrypts()
        {
            var png = DecryptedPngOrNull();
            // The length test rejects the empty plaintext that a 28-byte blob decrypts to.
            return png != null && png.Length > 0;
        }

        private static byte[] DecryptedPngOrNull()
        {
            lock (s_lock)
            {
                if (s_attempted)
                    return s_pngCache;
                // Set before decrypting, so a failure is cached as null and never retried.
                s_attempted = true;
                s_pngCache = TryDecrypt();
                return s_pngCache;
            }
        }

        private static byte[] TryDecrypt()
        {
            try
            {
                var modulus = EmbeddedModulus();
                if (modulus.Length == 0)
                    return null;
                return DecryptBlob(LoadBlob(), modulus, IntegrityBaseline.Calibration, NoiseLabel);
            }
            catch
            {
                return null;
            }
        }

        private static byte[] EmbeddedModulus()
        {
            try
            {
                // The production signing key's modulus.
                return KeyFingerprint.CanonicalModulus(ElmxSigningKeys.CreateStore().GetByKeyId(ElmxSigningKeys.ProductionKeyId));
            }
            catch
            {
                return Array.Empty<byte>();
            }
        }

        private static byte[] LoadBlob()
        {
            var assembly = typeof(ProtectedNoise).Assembly;
            foreach (var name in assembly.GetManifestResourceNames())
            {
                // Takes the first resource whose name ends with the suffix, ignoring case. If its
                // stream is null, the search ends with null instead of trying later names.
                if (!name.EndsWith(".noise.bin", StringComparison.OrdinalIgnoreCase))
                    continue;
                using var stream = assembly.GetManifestResourceStream(name);
                if (stream == null)
                    return null;
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                return ms.ToArray();
            }
            return null;
        }

        /// <summary>A seeded pseudo-random grayscale field: the stand-in when the protected art is unavailable.</summary>
        private static Bitmap ProceduralFallback(PixelFormat pixelFormat)
        {
            const int size = 256;
            var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            // A fixed seed makes the field identical on every run.
            uint state = 0x9E3779B9u;
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    state = state * 1664525u + 1013904223u;
                    // Each linear congruential step gives one pixel, in row order, whose gray
                    // level is the top byte of the state.
                    int value = (int)((state >> 24) & 0xFF);
                    bitmap.SetPixel(x, y, Color.FromArgb(255, value, value, value));
                }
            }
            if (pixelFormat != PixelFormat.Format32bppArgb)
            {
                try
                {
                    // Conversion to another format is attempted; if it fails, the ARGB bitmap is
                    // returned unchanged.
                    return bitmap.Clone(new Rectangle(0, 0, size, size), pixelFormat);
                }
                catch
                {
                    // Unsupported conversion — the ARGB field still serves.
                }
            }
            return bitmap;
        }
    }
}
