using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ELM.Model;

namespace ELM.Licensing.Hardware;

/// <summary>
/// DPAPI-protected hardware id record, by default at
/// {dataDirectory}\License\hardware.id, written with LocalMachine scope.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiHardwareIdStore : IHardwareIdStore
{
    private static readonly byte[] s_entropy =
        Encoding.UTF8.GetBytes("EIOS-1172-hardware-id");

    private readonly string m_filePath;

    public DpapiHardwareIdStore(string? filePath = null)
    {
        m_filePath = filePath ?? Path.Combine(SystemInfo.getDataDirectory(), "License", "hardware.id");
    }

    /// <summary>A missing, corrupt or unreadable file reads as no record.</summary>
    public HardwareIdRecord? Read()
    {
        try
        {
            if (!File.Exists(m_filePath)) return null;

            byte[] plain = ProtectedData.Unprotect(
                File.ReadAllBytes(m_filePath), s_entropy, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<HardwareIdRecord>(plain);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Best-effort: a store that cannot be written to must not break startup.</summary>
    public void Write(HardwareIdRecord record)
    {
        try
        {
            string? dir = Path.GetDirectoryName(m_filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            byte[] cipher = ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(record), s_entropy, DataProtectionScope.LocalMachine);
            File.WriteAllBytes(m_filePath, cipher);
        }
        catch
        {
        }
    }
}
