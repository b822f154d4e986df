/*
 * Resolve picks the portal certificate by config.TlsMode and returns a short description of where
 * it came from through source; any mode other than the three file and store modes falls back to
 * the self-signed certificate in the service directory. GetOrCreateSelfSigned reuses the PFX it
 * saved earlier when it still has a private key and over a day of validity, otherwise it builds a
 * new RSA certificate named for this machine, tries to save it and returns it. Fingerprint and
 * ExportPublicCertificate give clients what they need to check or trust that certificate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ELM.Model.Diagnostics;

namespace ELM.Model.RemoteAccess.Tls
{
    /// <summary>
    /// The portal's TLS certificate from the configured source: a PFX or PEM file, the certificate store by
    /// thumbprint, or a self-signed certificate made once and kept in the service directory.
    /// </summary>
    public static class TlsCertificateProvider
    {
        private const string SelfSignedFileName = "portal-selfsigned.pfx";

        public static X509Certificate2 Resolve(RemoteAccessConfig config, string password, out string source)
        {
            switch (config.TlsMode)
            {
                case TlsCertificateMode.PfxFile:
                    source = "PFX file " + config.CertPath;
                    // An empty password is passed as null.
                    return X509CertificateLoader.LoadPkcs12FromFile(config.CertPath, string.IsNullOrEmpty(password) ? null : password);
                case TlsCertificateMode.PemFile:
                    source = "PEM file " + config.CertPath;
                    // With no key path, CreateFromPemFile reads the private key from the
                    // certificate file itself.
                    string keyPath = string.IsNullOrEmpty(config.CertKeyPath) ? null : config.CertKeyPath;
                    return string.IsNullOrEmpty(password)
                        ? X509Certificate2.CreateFromPemFile(config.CertPath, keyPath)
                        : X509Certificate2.CreateFromEncryptedPemFile(config.CertPath, password.AsSpan(), keyPath);
                case TlsCertificateMode.StoreThumbprint:
                    source = "certificate store " + config.CertThumbprint;
                    // A thumbprint found in neither store becomes an exception naming it.
                    return FindByThumbprint(config.CertThumbprint)
                        ?? throw new InvalidOperationException("No certificate with thumbprint " + config.CertThumbprint);
                default:
                    source = "self-signed";
                    // Passing null places the certificate in the service directory.
                    return GetOrCreateSelfSigned(null);
            }
        }

        /// <summary>The kept self-signed certificate of <paramref name="directory"/> (null: the service directory), made when missing or near expiry.</summary>
        public static X509Certificate2 GetOrCreateSelfSigned(string directory)
        {
            string path = Path.Combine(directory ?? RemoteAccessPaths.ServiceDirectory, SelfSignedFileName);
            try
            {
                if (File.Exists(path))
                {
                    var existing = X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable);
                    // A kept certificate is replaced when it lacks a private key or expires within
                    // one day of now.
                    if (existing.HasPrivateKey && existing.NotAfter > DateTime.Now.AddDays(1)) return existing;
                }
            }
            catch (CryptographicException ex)
            {
                // Only an unreadable file leads here; the method then goes on to make a new
                // certificate instead of failing.
                Log.Warn("Remote access: the kept self-signed certificate is unreadable, a new one is made: " + ex.Message);
            }

            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + Environment.MachineName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The usage extension is marked critical.
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, true));
            // Marks the certificate as not a certificate authority.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            var sans = new SubjectAlternativeNameBuilder();
            foreach (string name in CollectDnsNames()) sans.AddDnsName(name);
            // localhost is already among the DNS names; the loopback address adds the IPv4 form as
            // an IP entry.
            sans.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(sans.Build());
            // Valid from one day before now until two years ahead; the key pair is disposed once
            // the PFX bytes are exported.
            using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(2));
            // Exported without a password, matching the null password the kept file is loaded
            // with.
            byte[] pfx = created.Export(X509ContentType.Pfx);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, pfx);
            }
            catch (IOException ex)
            {
                // A failed save is only logged; the certificate is still returned, and a new one
                // is made on the next call.
                Log.Warn("Remote access: the self-signed certificate could not be kept at " + path + ": " + ex.Message);
            }
            // Loading from the exported bytes gives an exportable certificate whether or not the
            // file was written.
            return X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.Exportable);
        }

        /// <summary>The names the portal is reached by on this machine: its host name and localhost.</summary>
        public static IReadOnlyList<string> CollectDnsNames()
        {
            // localhost always comes first; Contains compares case-sensitively, so names differing
            // only in case are both kept.
            var names = new List<string> { "localhost" };
            try
            {
                string host = Dns.GetHostName();
                if (!string.IsNullOrEmpty(host) && !names.Contains(host)) names.Add(host);
            }
            catch (System.Net.Sockets.SocketException)
            {
            }
            // The machine name is added only when it differs from the host name.
            if (!names.Contains(Environment.MachineName)) names.Add(Environment.MachineName);
            return names;
        }

        /// <summary>SHA-256 of the certificate as colon-separated hex, for users to compare with their browser.</summary>
        public static string Fingerprint(X509Certificate2 certificate)
        {
            if (certificate == null) return "";
            // Bytes 0A and 1B become 0A:1B, in upper-case hex.
            return BitConverter.ToString(certificate.GetCertHash(HashAlgorithmName.SHA256)).Replace('-', ':');
        }

        /// <summary>Writes the public part (no key) as a DER .cer file for clients to trust.</summary>
        public static void ExportPublicCertificate(X509Certificate2 certificate, string destinationPath)
        {
            File.WriteAllBytes(destinationPath, certificate.Export(X509ContentType.Cert));
        }

        private static X509Certificate2 FindByThumbprint(string thumbprint)
        {
            // Spaces and colons are removed and the text upper-cased, so ab:cd and AB CD both
            // search for ABCD.
            string normalized = (thumbprint ?? "").Replace(" ", "").Replace(":", "").ToUpperInvariant();
            // The current user's store is searched first, and its match wins over one in the
            // machine store.
            foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly);
                // validOnly false lets expired or untrusted certificates match too.
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, normalized, false);
                if (found.Count > 0) return found[0];
            }
            return null;
        }
    }
}
