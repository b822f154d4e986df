using System.Security.Cryptography;
using System.Text;

namespace ELM.Licensing.Hardware;

/// <summary>
/// The hardware id from the Windows device id (the machine GUID the system keeps for this
/// installation), as 32 upper-case hex digits of its SHA-256.
/// </summary>
public sealed class DeviceIdHardwareIdProvider : IHardwareIdProvider
{
    /// <summary>Throws where the device id can't be read, so no id is made up.</summary>
    public string GetHardwareId()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The device id is read from the Windows registry.");

        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        if (key?.GetValue("MachineGuid") is not string deviceId || deviceId.Length == 0)
            throw new InvalidOperationException("This machine has no device id.");

        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(deviceId.Trim().ToUpperInvariant()));
        return Convert.ToHexString(hash, 0, 16);
    }
}
