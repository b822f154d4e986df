using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ELM.Model.Telemetry;

namespace ELM.Model.Diagnostics.Analytics
{
    /// <summary>
    /// The anonymous id of this installation and the key its batches are signed with.
    /// </summary>
    public sealed class InstallIdentity
    {
        public const string DevelopmentChannel = TelemetryConstants.ChannelDevelopment;

        private readonly byte[] m_secret;

        private InstallIdentity(Guid distinctId, string apiKey, string keyId, byte[] secret)
        {
            DistinctId = distinctId;
            ApiKey = apiKey;
            KeyId = keyId;
            m_secret = secret;
        }

        public Guid DistinctId { get; }
        public string DistinctIdString => DistinctId.ToString("D");
        public string ApiKey { get; }
        public string KeyId { get; }

        /// <summary>
        /// An identity that is kept nowhere.
        /// </summary>
        public static InstallIdentity CreateEphemeral(Guid distinctId, string apiKey, string keyId, byte[] secret)
            => new InstallIdentity(distinctId, apiKey, keyId, secret);

        /// <summary>
        /// The id stored for the channel, or a new one stored there; an unreadable file is replaced.
        /// </summary>
        public static InstallIdentity LoadOrCreate(TelemetryPaths paths)
        {
            Guid id = Guid.Empty;
            try
            {
                if (File.Exists(paths.IdentityFile)) Guid.TryParse(File.ReadAllText(paths.IdentityFile).Trim(), out id);
            }
            catch
            {
            }
            if (id == Guid.Empty)
            {
                id = Guid.NewGuid();
                Directory.CreateDirectory(paths.Root);
                File.WriteAllText(paths.IdentityFile, id.ToString("D"));
            }
            return new InstallIdentity(id, TelemetryConstants.DefaultApiKey, TelemetryConstants.DefaultKeyId,
                Encoding.UTF8.GetBytes(TelemetryConstants.DevPlaceholderSecret));
        }

        public byte[] ComputeHmacSha256(byte[] data) => HMACSHA256.HashData(m_secret, data);
    }
}
