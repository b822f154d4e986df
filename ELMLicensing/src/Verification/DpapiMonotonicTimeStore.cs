using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using ELM.Model;

namespace ELM.Licensing.Verification;

/// <summary>
/// DPAPI-protected high-water-mark store, by default at
/// {dataDirectory}\License\verification.state, written with
/// LocalMachine scope.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiMonotonicTimeStore : IMonotonicTimeStore
{
    private static readonly byte[] s_entropy =
        Encoding.UTF8.GetBytes("EIOS-1172-verification-state");

    private readonly string m_filePath;

    public DpapiMonotonicTimeStore(string? filePath = null)
    {
        m_filePath = filePath ?? Path.Combine(SystemInfo.getDataDirectory(), "License", "verification.state");
    }

    /// <summary>
    /// Any failure here returns null, the same as "no mark yet". A deleted or unreadable file
    /// therefore disables the rollback check until the next successful verification writes it
    /// again.
    /// </summary>
    public DateTimeOffset? ReadHighWater()
    {
        try
        {
            if (!File.Exists(m_filePath)) return null;

            byte[] cipher = File.ReadAllBytes(m_filePath);
            byte[] plain = ProtectedData.Unprotect(
                cipher, s_entropy, DataProtectionScope.LocalMachine);
            // The payload is the 8-byte output of BitConverter.GetBytes in AdvanceTo. It is read
            // back with the same machine byte order.
            long unixMs = BitConverter.ToInt64(plain, 0);
            return DateTimeOffset.FromUnixTimeMilliseconds(unixMs);
        }
        catch
        {
            // A corrupt or unreadable file reads as "no high-water mark".
            return null;
        }
    }

    /// <summary>
    /// Read-compare-write is not atomic. Two concurrent callers may both write, and the later write
    /// wins even if its value is smaller.
    /// </summary>
    public void AdvanceTo(DateTimeOffset value)
    {
        try
        {
            // Never roll the mark backwards.
            DateTimeOffset? current = ReadHighWater();
            if (current != null && value <= current.Value) return;

            string? dir = Path.GetDirectoryName(m_filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            byte[] plain = BitConverter.GetBytes(value.ToUnixTimeMilliseconds());
            // The scope and entropy must match ReadHighWater exactly, or Unprotect fails and the
            // mark reads as absent.
            byte[] cipher = ProtectedData.Protect(
                plain, s_entropy, DataProtectionScope.LocalMachine);
            File.WriteAllBytes(m_filePath, cipher);
        }
        catch
        {
            // Best-effort: a store that cannot be written to must not break startup.
        }
    }
}
