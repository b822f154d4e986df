/*
 * Holds the remote access settings and keeps them on disk. RemoteAccessConfig carries defaults,
 * case-insensitive service switches and a Normalize step that clamps every value into range.
 * RemoteAccessConfigStore caches one config under a lock, loads it lazily from JSON on the first
 * read of Current, and replaces it on Save. The certificate password is kept apart from the JSON
 * in a secret file, passed through the protector on every read and write. Reload discards the
 * cache and reads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ELM.Model.Diagnostics;
using ELM.Model.RemoteAccess.Identity;

namespace ELM.Model.RemoteAccess;

public sealed class RemoteAccessConfig
{
    /// <summary>
    /// Serves as the initial port and as the fallback that Normalize uses for any port outside
    /// 1..65535; for example, 70000 becomes 8443.
    /// </summary>
    public const int DefaultPort = 8443;

    public bool IsEnabled { get; set; }
    public int Port { get; set; } = DefaultPort;

    public TlsCertificateMode TlsMode { get; set; } = TlsCertificateMode.AutoSelfSigned;
    /// <summary>
    /// Normalize turns a null from JSON into an empty string, so readers never see null in these
    /// three fields.
    /// </summary>
    public string CertPath { get; set; } = "";
    public string CertKeyPath { get; set; } = "";
    public string CertThumbprint { get; set; } = "";

    /// <summary>
    /// Normalize clamps the idle timeout to 1..1440 minutes and the absolute lifetime to 1..168
    /// hours.
    /// </summary>
    public int SessionIdleMinutes { get; set; } = 30;
    public int SessionAbsoluteHours { get; set; } = 12;

    /// <summary>
    /// Service ids are matched case-insensitively; use SetServiceEnabled so that a second casing of
    /// the same id is not added.
    /// </summary>
    public List<string> EnabledServices { get; set; } = new();
    public int AuditRetentionDays { get; set; } = 90;
    public int AlertRetentionDays { get; set; } = 90;
    public int SensorHistoryRetentionDays { get; set; } = 30;
    /// <summary>
    /// Normalize raises the budget to at least 16 and clamps the sample interval to 5..3600
    /// seconds; the retention values only get a floor of 0.
    /// </summary>
    public int HistoryDiskBudgetMegabytes { get; set; } = 2048;
    public int SensorSampleIntervalSeconds { get; set; } = 60;

    /// <summary>
    /// Scans the list with an ordinal case-insensitive compare; a null or empty id, or a null list,
    /// gives false.
    /// </summary>
    public bool IsServiceEnabled(string serviceId)
    {
        if (string.IsNullOrEmpty(serviceId) || EnabledServices == null)
        {
            return false;
        }
        for (int i = 0; i < EnabledServices.Count; i++)
        {
            if (string.Equals(EnabledServices[i], serviceId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    public void SetServiceEnabled(string serviceId, bool enabled)
    {
        if (string.IsNullOrEmpty(serviceId))
        {
            return;
        }
        // Creates the list if it is null, which covers a deserialized config that skipped
        // Normalize.
        EnabledServices ??= new List<string>();
        // Checking first keeps Add from duplicating: with "audit" present, enabling "Audit" adds
        // nothing.
        bool current = IsServiceEnabled(serviceId);
        if (enabled && !current)
        {
            EnabledServices.Add(serviceId);
        }
        else if (!enabled && current)
        {
            // RemoveAll drops every casing, so ["audit","AUDIT"] becomes empty when "Audit" is
            // disabled.
            EnabledServices.RemoveAll(delegate(string sid)
            {
                return string.Equals(sid, serviceId, StringComparison.OrdinalIgnoreCase);
            });
        }
    }

    /// <summary>
    /// Copies the service list into a new list, so editing the clone's services leaves this
    /// instance untouched; a null list becomes empty.
    /// </summary>
    public RemoteAccessConfig Clone()
    {
        var clone = new RemoteAccessConfig
        {
            IsEnabled = IsEnabled,
            Port = Port,
            TlsMode = TlsMode,
            CertPath = CertPath,
            CertKeyPath = CertKeyPath,
            CertThumbprint = CertThumbprint,
            SessionIdleMinutes = SessionIdleMinutes,
            SessionAbsoluteHours = SessionAbsoluteHours,
            EnabledServices = new List<string>(EnabledServices ?? new List<string>()),
            AuditRetentionDays = AuditRetentionDays,
            AlertRetentionDays = AlertRetentionDays,
            SensorHistoryRetentionDays = SensorHistoryRetentionDays,
            HistoryDiskBudgetMegabytes = HistoryDiskBudgetMegabytes,
            SensorSampleIntervalSeconds = SensorSampleIntervalSeconds,
        };
        return clone;
    }

    /// <summary>
    /// Clamps in place and can run repeatedly with no further change.
    /// </summary>
    public void Normalize()
    {
        if (Port < 1 || Port > 65535)
        {
            Port = DefaultPort;
        }
        if (SessionIdleMinutes < 1)
        {
            SessionIdleMinutes = 1;
        }
        if (SessionIdleMinutes > 24 * 60)
        {
            SessionIdleMinutes = 24 * 60;
        }
        if (SessionAbsoluteHours < 1)
        {
            SessionAbsoluteHours = 1;
        }
        if (SessionAbsoluteHours > 24 * 7)
        {
            SessionAbsoluteHours = 24 * 7;
        }
        if (AuditRetentionDays < 0)
        {
            AuditRetentionDays = 0;
        }
        if (AlertRetentionDays < 0)
        {
            AlertRetentionDays = 0;
        }
        if (SensorHistoryRetentionDays < 0)
        {
            SensorHistoryRetentionDays = 0;
        }
        if (HistoryDiskBudgetMegabytes < 16)
        {
            HistoryDiskBudgetMegabytes = 16;
        }
        if (SensorSampleIntervalSeconds < 5)
        {
            SensorSampleIntervalSeconds = 5;
        }
        if (SensorSampleIntervalSeconds > 3600)
        {
            SensorSampleIntervalSeconds = 3600;
        }
        if (EnabledServices == null)
        {
            EnabledServices = new List<string>();
        }
        if (CertPath == null)
        {
            CertPath = "";
        }
        if (CertKeyPath == null)
        {
            CertKeyPath = "";
        }
        if (CertThumbprint == null)
        {
            CertThumbprint = "";
        }
    }
}

public sealed class RemoteAccessConfigStore
{
    /// <summary>
    /// Passed as the purpose to the default protector that the constructor creates.
    /// </summary>
    public const string ProtectorPurpose = "ELM.RemoteAccess.CertPassword.v1";

    readonly string m_configPath;
    readonly string m_secretPath;
    readonly object m_lock = new();
    readonly IServiceSecretProtector m_protector;
    /// <summary>
    /// Stays null until the first load; it is read and written only under m_lock.
    /// </summary>
    RemoteAccessConfig m_config;

    /// <summary>
    /// Enums are written as names, null members are omitted and the output is indented.
    /// </summary>
    static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Only stores the paths and the protector; no file is touched until Current, Reload or
    /// CertPassword is used.
    /// </summary>
    public RemoteAccessConfigStore(string configPath = null, string secretPath = null,
        IServiceSecretProtector protector = null)
    {
        m_configPath = configPath ?? RemoteAccessPaths.ConfigFile;
        m_secretPath = secretPath ?? Path.Combine(RemoteAccessPaths.ServiceDirectory, "cert.secret");
        m_protector = protector ?? new DpapiServiceSecretProtector(ProtectorPurpose);
    }

    public string ConfigPath { get { return m_configPath; } }

    /// <summary>
    /// Returns the cached instance itself, so a change made to it is seen by every reader but is
    /// not written until Save; edit a Clone instead.
    /// </summary>
    public RemoteAccessConfig Current
    {
        get
        {
            lock (m_lock)
            {
                EnsureLoaded();
                return m_config;
            }
        }
    }

    /// <summary>
    /// Persists the configuration.
    /// </summary>
    public void Save(RemoteAccessConfig config)
    {
        if (config == null)
        {
            throw new ArgumentNullException("config");
        }
        // Runs outside the lock and changes the caller's object in place.
        config.Normalize();
        lock (m_lock)
        {
            // The cache is replaced before the write, so if the write fails the process keeps the
            // new values while the file keeps the old ones; the failure is logged, not thrown.
            m_config = config;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(m_configPath));
                string json = JsonSerializer.Serialize(config, s_json);
                // The JSON goes to a .tmp file that then replaces the config, so a write that
                // stops part way leaves the previous file whole.
                string tmp = m_configPath + ".tmp";
                File.WriteAllText(tmp, json, Encoding.UTF8);
                File.Move(tmp, m_configPath, true);
            }
            catch (Exception ex)
            {
                Log.Error("Saving the remote access configuration failed.", ex);
            }
        }
    }

    /// <summary>
    /// Kept in its own file rather than in the JSON; the getter gives null when the file is
    /// missing, the protector returns null, or reading fails.
    /// </summary>
    public string CertPassword
    {
        get
        {
            lock (m_lock)
            {
                try
                {
                    if (!File.Exists(m_secretPath))
                    {
                        return null;
                    }
                    byte[] plain = m_protector.Unprotect(File.ReadAllBytes(m_secretPath));
                    return plain == null ? null : Encoding.UTF8.GetString(plain);
                }
                catch (Exception ex)
                {
                    Log.Warn("Unable to read the remote access certificate secret: " + ex.Message);
                    return null;
                }
            }
        }
        set
        {
            lock (m_lock)
            {
                try
                {
                    // A null or empty value deletes the secret file, so the getter returns null
                    // afterwards.
                    if (string.IsNullOrEmpty(value))
                    {
                        if (File.Exists(m_secretPath))
                        {
                            File.Delete(m_secretPath);
                        }
                        return;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(m_secretPath));
                    // Writes the protected UTF-8 bytes straight to the secret file, with no
                    // temporary file.
                    byte[] enc = m_protector.Protect(Encoding.UTF8.GetBytes(value));
                    File.WriteAllBytes(m_secretPath, enc);
                }
                catch (Exception ex)
                {
                    Log.Error("Unable to protect the remote access certificate secret.", ex);
                }
            }
        }
    }

    /// <summary>
    /// Discards the cached copy so the next read hits the disk.
    /// </summary>
    public void Reload()
    {
        lock (m_lock)
        {
            m_config = null;
            EnsureLoaded();
        }
    }

    /// <summary>
    /// The caller must hold m_lock. A missing file, unreadable JSON or a JSON null all end in a new
    /// default config, with IsEnabled false.
    /// </summary>
    void EnsureLoaded()
    {
        if (m_config != null)
        {
            return;
        }
        try
        {
            if (File.Exists(m_configPath))
            {
                string json = File.ReadAllText(m_configPath, Encoding.UTF8);
                m_config = JsonSerializer.Deserialize<RemoteAccessConfig>(json, s_json);
            }
        }
        catch (Exception ex)
        {
            // A corrupt file is treated as absent; the UI falls back to a safe
            // disabled state rather than refusing to start.
            Log.Error("Reading the remote access configuration failed.", ex);
        }
        if (m_config == null)
        {
            m_config = new RemoteAccessConfig();
        }
        // Normalizing after the load clamps out-of-range values from a hand-edited file before any
        // caller sees them.
        m_config.Normalize();
    }
}
