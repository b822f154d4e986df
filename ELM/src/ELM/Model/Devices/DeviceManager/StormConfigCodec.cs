using System;
using System.Collections.Generic;
using System.Text;

namespace ELM.Model.Devices.DeviceManager
{
    // Pure STORM parsing/serialisation.
    public static class StormConfigCodec
    {
        public const int PortCount = 10;
        /// <summary>The unit serves its configuration over plain HTTP on its own address.</summary>
        public const string HttpBase = "http://";
        public const string GetSettingsPath = "/getsettings";
        public const string SetSettingsPath = "/setsettings";
        /// <summary>The command name is appended to this path.</summary>
        public const string ControlPath = "/control?cmd=";
        public const string RebootCommand = "reboot";

        // Parses a newline-separated "Key=Value" body. CRLF is normalised to LF
        // before splitting.
        public static IReadOnlyDictionary<string, string> ParseKeyValues(string body)
        {
            // Key lookup ignores case. A repeated key keeps the last value seen.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(body)) return dict;

            // Normalising CRLF first leaves no stray '\r' on values; a lone '\r' is then removed
            // by Trim.
            var lines = body.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                int eq = line.IndexOf('=', StringComparison.Ordinal);
                if (eq <= 0) continue; // skips lines without a key
                // Only the first '=' splits the line, so a value may itself contain '='.
                dict[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return dict;
        }

        // Splits a comma-separated per-port value (10 entries) as returned by the
        // plural fields (UniverseNum, UniverseCount, MergeType, DmxMode, DmxSpeed,
        // DmxAddress, ChannelNum, DmxRepeatRate, ProtocolType, BroadcastType,
        // sACN_TXPriority, ...). Pads missing entries with "" so indexing is safe.
        public static string[] SplitPerPort(string value, int portCount = PortCount)
        {
            // A null value is treated as empty, which gives ten "" entries. Entries beyond
            // portCount are dropped.
            var raw = (value ?? "").Split(',');
            var result = new string[portCount];
            for (int i = 0; i < portCount; i++)
                result[i] = i < raw.Length ? raw[i].Trim() : "";
            return result;
        }

        // Inverse of SplitPerPort: joins the per-port entries into the single
        // comma-separated value the device expects in a bulk set.
        public static string JoinPerPort(IEnumerable<string> values)
            => string.Join(",", values);

        // The STORM exposes IPs as four comma-separated numbers; the UI works in
        // dotted decimal, so these convert at the boundary. Anything that is not
        // four parts is returned trimmed but otherwise unchanged.
        public static string IpCommaToDotted(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            var parts = value.Trim().Split(',');
            // Only the part count is checked, not the numbers, so "a,b,c,d" becomes "a.b.c.d".
            return parts.Length == 4 ? string.Join(".", TrimAll(parts)) : value.Trim();
        }

        public static string IpDottedToComma(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            var parts = value.Trim().Split('.');
            return parts.Length == 4 ? string.Join(",", TrimAll(parts)) : value.Trim();
        }

        private static string[] TrimAll(string[] parts)
        {
            // Trims in place and returns the same array that was passed in.
            for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim();
            return parts;
        }

        // Builds an '&'-joined "Key=Value" settings body. Keys pass through
        // unescaped; each comma-separated piece of a value is percent-escaped,
        // so a literal ',' stays the list separator.
        public static string BuildSettingsBody(IReadOnlyList<KeyValuePair<string, string>> fields)
        {
            if (fields == null) return "";
            var sb = new StringBuilder();
            foreach (var kv in fields)
            {
                if (sb.Length > 0) sb.Append('&');
                // Keys are written as given, so they must not contain '=' or '&'.
                sb.Append(kv.Key).Append('=').Append(EscapePerPortValue(kv.Value));
            }
            return sb.ToString();
        }

        // Escapes each comma-separated piece (preserving the separators). A null
        // or empty value stays empty.
        private static string EscapePerPortValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var parts = value.Split(',');
            for (int i = 0; i < parts.Length; i++)
                parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join(",", parts);
        }
    }
}
