using System;
using System.IO;
using System.Text;

namespace ELM.Model.Diagnostics
{
    /// <summary>
    /// The session log as a crash-report attachment: whole for identified diagnostics, else only the
    /// recent tail with the user and machine names taken out.
    /// </summary>
    internal static class LogScrubber
    {
        /// <summary>
        /// The whole session file, or null when there is none.
        /// </summary>
        public static byte[] FullLog()
        {
            string file = Log.CurrentFile;
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }

        /// <summary>
        /// At most the last <paramref name="maxBytes"/> of the session file, scrubbed; null when there is none.
        /// </summary>
        public static byte[] RecentScrubbedTail(int maxBytes)
        {
            byte[] all = FullLog();
            if (all is null) return null;
            int start = Math.Max(0, all.Length - maxBytes);
            string text = Encoding.UTF8.GetString(all, start, all.Length - start);
            text = scrub(text, Environment.UserName, "<user>");
            text = scrub(text, Environment.MachineName, "<machine>");
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            return bytes.Length <= maxBytes ? bytes : bytes[(bytes.Length - maxBytes)..];
        }

        private static string scrub(string text, string value, string replacement)
            => string.IsNullOrEmpty(value) ? text : text.Replace(value, replacement, StringComparison.OrdinalIgnoreCase);
    }
}
