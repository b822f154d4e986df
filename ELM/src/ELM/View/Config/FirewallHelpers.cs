using System;
using System.Diagnostics;

namespace ELM.Model
{
    /// <summary>
    /// The program's own Windows firewall rules for its ports, written through netsh advfirewall.
    /// </summary>
    public static class FirewallHelpers
    {
        /// <summary>Any remote address: the rule is not limited to some hosts.</summary>
        public const string ALL_ADDRESSES = "any";

        public enum EDirection { inbound, outbound }

        public enum EProtocol { udp, tcp }

        /// <summary>
        /// Writes the allow rule of this name afresh, so a second run replaces it instead of adding
        /// a copy. A port rule opens the given local port(s) to any program; else the rule lets this
        /// program reach the given remote addresses.
        /// </summary>
        public static void addOrModifyRule(string name, EDirection direction, EProtocol protocol, string portsOrAddresses, bool isPortRule)
        {
            removeRule(name);
            string args = $"advfirewall firewall add rule name=\"{name}\" dir={(direction == EDirection.inbound ? "in" : "out")} action=allow protocol={(protocol == EProtocol.udp ? "UDP" : "TCP")} enable=yes profile=any";
            if (isPortRule)
                args += $" localport={portsOrAddresses}";
            else
                args += $" program=\"{Environment.ProcessPath}\" remoteip={portsOrAddresses}";
            if (runNetsh(args, out string output) != 0)
                throw new InvalidOperationException(output);
        }

        /// <summary>Removes every rule of this name; none there is no error.</summary>
        public static void removeRule(string name)
        {
            runNetsh($"advfirewall firewall delete rule name=\"{name}\"", out _);
        }

        /// <summary>True when any firewall profile is switched on.</summary>
        public static bool isFirewallEnabled()
        {
            runNetsh("advfirewall show allprofiles state", out string output);
            foreach (string line in output.Split('\n'))
            {
                if (line.TrimStart().StartsWith("State", StringComparison.OrdinalIgnoreCase)
                    && line.TrimEnd().EndsWith("ON", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        static int runNetsh(string args, out string output)
        {
            var info = new ProcessStartInfo("netsh", args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = Process.Start(info);
            output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
