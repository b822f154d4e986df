namespace ELM.Model.RemoteAccess.Identity
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Seals dashboard secrets with the Windows Data Protection API in machine scope, so a file
    /// copied from one machine cannot be opened on another.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class DpapiServiceSecretProtector : IServiceSecretProtector
    {
        /// <summary>
        /// Purpose string as UTF-8 bytes, passed as DPAPI entropy. Data sealed under one purpose
        /// opens only with the same purpose.
        /// </summary>
        private readonly byte[] m_entropy;

        public DpapiServiceSecretProtector(string purpose)
        {
            // An empty purpose is rejected too, so the entropy always has at least one byte.
            if (string.IsNullOrEmpty(purpose)) throw new ArgumentNullException("purpose");
            m_entropy = Encoding.UTF8.GetBytes(purpose);
        }

        public byte[] Protect(byte[] plain)
        {
            if (plain == null) return null;
            // LocalMachine scope: any account on this machine can unseal it, but no other machine
            // can.
            return ProtectedData.Protect(plain, m_entropy, DataProtectionScope.LocalMachine);
        }

        public byte[] Unprotect(byte[] protectedBytes)
        {
            // Null and empty input give null, the same result as a failed unseal.
            if (protectedBytes == null || protectedBytes.Length == 0) return null;
            try
            {
                // A wrong machine, wrong purpose or damaged bytes throw CryptographicException,
                // which maps to null.
                return ProtectedData.Unprotect(protectedBytes, m_entropy, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }
}
