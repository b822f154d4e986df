using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ELM.Model.Diagnostics;
using Newtonsoft.Json;

namespace ELM.Model.Sentry.Secrets
{
    /// <summary>
    /// Keeps the notification credentials in one file encrypted for the current Windows user, so
    /// another account on the machine cannot read them.
    /// </summary>
    public sealed class DpapiSentrySecretStore : ISentrySecretStore
    {
        private readonly string m_path;

        /// <summary>
        /// A null path stores the file in the user's application data folder.
        /// </summary>
        public DpapiSentrySecretStore(string path)
        {
            m_path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ELM", "sentry-secrets.bin");
        }

        public SentryNotificationSecrets Read()
        {
            try
            {
                if (!File.Exists(m_path)) return null;
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(m_path), null, DataProtectionScope.CurrentUser);
                return JsonConvert.DeserializeObject<SentryNotificationSecrets>(Encoding.UTF8.GetString(plain));
            }
            catch (Exception ex)
            {
                Log.Error("Sentry secrets could not be read", ex);
                return null;
            }
        }

        public bool Write(SentryNotificationSecrets secrets)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(m_path));
                byte[] plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(secrets));
                File.WriteAllBytes(m_path, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Sentry secrets could not be written", ex);
                return false;
            }
        }
    }
}
