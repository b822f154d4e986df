using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ELM.Model
{
    /// <summary>
    /// Facts about this installation and machine: where the program keeps its data, the
    /// version running, the project open, and the ids shown for licensing.
    /// </summary>
    public class SystemInfo
    {
        private const string NotAvailable = "N/A";

        /// <summary>The running version as the About page shows it.</summary>
        public class AppVersionInfo
        {
            public AppVersionInfo(Version version, string branch)
            {
                MajorRevision = version.Major;
                MinorRevision = version.Minor;
                Build = Math.Max(version.Build, 0);
                Branch = branch ?? "";
            }

            public int MajorRevision { get; }
            public int MinorRevision { get; }
            public int Build { get; }

            /// <summary>Pre-release label of the build; empty for a release.</summary>
            public string Branch { get; }

            public override string ToString()
            {
                string text = MajorRevision + "." + MinorRevision + "." + Build;
                return Branch.Length == 0 ? text : text + "-" + Branch;
            }
        }

        public SystemInfo()
        {
            Assembly entry = Assembly.GetEntryAssembly() ?? typeof(SystemInfo).Assembly;
            string informational = entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
            // "1.2.3-beta+sha": the label between '-' and '+' names the branch.
            int plus = informational.IndexOf('+');
            string release = plus >= 0 ? informational.Substring(0, plus) : informational;
            int dash = release.IndexOf('-');
            AppVersion = new AppVersionInfo(entry.GetName().Version ?? new Version(0, 0), dash >= 0 ? release.Substring(dash + 1) : "");
            CPU = readCpuName();
            UniqueID2 = computeUniqueId();
        }

        /// <summary>Shared by every user of the machine, so licences and shaders are found by all.</summary>
        public static string getDataDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ELM");
        }

        public static bool Is64BitsApp => Environment.Is64BitProcess;

        /// <summary>Path of the project open; empty for a new project.</summary>
        public string ProjectPath { get; set; } = "";

        public AppVersionInfo AppVersion { get; }

        public string CPU { get; }

        /// <summary>
        /// The older machine code, derived from the Windows machine GUID; still accepted where the
        /// stage unlock compares the last characters of a machine id.
        /// </summary>
        public string UniqueID2 { get; }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("Version: ").Append(AppVersion).Append(Is64BitsApp ? " (64 bit)" : " (32 bit)").Append("\r\n");
            sb.Append("OS: ").Append(Environment.OSVersion.VersionString).Append("\r\n");
            sb.Append("CPU: ").Append(CPU).Append(" (").Append(Environment.ProcessorCount).Append(" logical cores)").Append("\r\n");
            sb.Append(".NET: ").Append(Environment.Version).Append("\r\n");
            sb.Append("Machine code: ").Append(UniqueID2).Append("\r\n");
            sb.Append("Project: ").Append(ProjectPath.Length == 0 ? NotAvailable : ProjectPath).Append("\r\n");
            return sb.ToString();
        }

        private static string readCpuName()
        {
            if (!OperatingSystem.IsWindows())
                return NotAvailable;
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                return (key?.GetValue("ProcessorNameString") as string)?.Trim() ?? NotAvailable;
            }
            catch
            {
                return NotAvailable;
            }
        }

        /// <summary>Twenty hex digits of the SHA-256 of the machine GUID; N/A when it can't be read.</summary>
        private static string computeUniqueId()
        {
            if (!OperatingSystem.IsWindows())
                return NotAvailable;
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is not string guid || guid.Length == 0)
                    return NotAvailable;
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(guid.Trim().ToUpperInvariant()));
                return Convert.ToHexString(hash, 0, 10);
            }
            catch
            {
                return NotAvailable;
            }
        }
    }
}
