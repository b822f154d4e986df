/*
 * Creates and checks salted PBKDF2-SHA256 password hashes, stored as Base64 strings with their
 * iteration count. CreateHash makes a fresh 16-byte salt at the default work factor. Verify
 * re-derives with the stored salt and count and compares the result in constant time. NeedsRehash
 * tells a caller, after a good Verify, whether the stored count is below the current default so
 * the credential can be re-created.
 */
namespace ELM.Model.RemoteAccess.Identity
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// PBKDF2-SHA256 password hashing.
    /// </summary>
    public static class PasswordHasher
    {
        public const string AlgorithmId = "PBKDF2-SHA256";

        public const int DefaultIterations = 210_000;

        /// <summary>
        /// Hashes stored below this count are never accepted.
        /// </summary>
        public const int MinimumIterations = 10_000;

        private const int SaltBytes = 16;
        private const int HashBytes = 32;

        public const int MinimumPasswordLength = 8;

        public static void CreateHash(string password, out string saltBase64, out string hashBase64, out int iterations)
        {
            if (password == null) throw new ArgumentNullException("password");

            byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
            iterations = DefaultIterations;
            byte[] hash = Derive(password, salt, iterations);

            saltBase64 = Convert.ToBase64String(salt);
            hashBase64 = Convert.ToBase64String(hash);
        }

        public static bool Verify(string password, string saltBase64, string hashBase64, int iterations)
        {
            if (string.IsNullOrEmpty(password)) return false;
            if (string.IsNullOrEmpty(saltBase64) || string.IsNullOrEmpty(hashBase64)) return false;

            if (iterations < MinimumIterations) return false;

            byte[] salt;
            byte[] expected;
            try
            {
                salt = Convert.FromBase64String(saltBase64);
                expected = Convert.FromBase64String(hashBase64);
            }
            catch (FormatException)
            {
                return false;
            }

            // A decoded hash that is not exactly 32 bytes is refused before the costly derivation;
            // malformed Base64 has already returned false above.
            if (salt.Length == 0 || expected.Length != HashBytes) return false;

            byte[] actual = Derive(password, salt, iterations);

            // Constant time comparison.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }

        /// <summary>
        /// True when a stored credential should be replaced after a successful verify.
        /// </summary>
        public static bool NeedsRehash(int iterations)
        {
            // A stored count between MinimumIterations and the default, such as 100,000, passes
            // Verify yet returns true here. A count above the default is left alone.
            return iterations < DefaultIterations;
        }

        private static byte[] Derive(string password, byte[] salt, int iterations)
        {
            // The password is UTF-8 encoded, so the same characters give the same bytes whatever
            // the machine's culture.
            return Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password),
                salt,
                iterations,
                HashAlgorithmName.SHA256,
                HashBytes);
        }
    }
}
