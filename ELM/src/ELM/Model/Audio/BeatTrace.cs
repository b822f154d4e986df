using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace ELM.Model.Audio
{
    // Diagnostic trace. Off unless an environment variable names a writable file, in which case it appends
    // one line per call, prefixed with the seconds elapsed since start-up. It touches nothing in the audio
    // pipeline except a shared stopwatch and its own StreamWriter.
    //
    // When disabled, the cost is a single null check on the writer.

    internal static class BeatTrace
    {
        /// <summary>
        /// Serialises WriteLine across threads; the writer itself is not synchronised, so
        /// concurrent callers could interleave lines without it.
        /// </summary>
        private static readonly object s_lock = new();
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        /// <summary>
        /// Opened once during static initialisation; a null result keeps tracing off for the life
        /// of the process, with no later retry.
        /// </summary>
        private static readonly StreamWriter? s_writer = open();

        public static bool Enabled => s_writer != null;

        private static StreamWriter? open()
        {
            try
            {
                string? path = Environment.GetEnvironmentVariable(awe.jlw(798823)); if (string.IsNullOrWhiteSpace(path)) return null;
                // AutoFlush pushes each line to disk as it is written, so the trace survives a
                // crash, at the cost of one flush per call.
                var writer = new StreamWriter(path, append: true) { AutoFlush = true };
                writer.WriteLine(awe.jlw(797380) + DateTime.Now.ToString(awe.jlw(797394)));
                return writer;
            }
            catch { return null; }
        }

        /// <summary>One line, prefixed with the elapsed seconds.</summary>
        public static void Write(FormattableString line)
        {
            // Copied into a local so the disabled path costs one null check and takes no lock.
            StreamWriter? w = s_writer; if (w == null) return;
            try
            {
                string s = s_clock.Elapsed.TotalSeconds.ToString(awe.jlw(797371), CultureInfo.InvariantCulture) + awe.jlw(797318) + FormattableString.Invariant(line);
                // The timestamp and text are formatted outside the lock so only the write itself
                // is serialised.
                lock (s_lock) w.WriteLine(s);
            }
            catch { /* trace failure must never reach the audio path */ }
        }
    }
}
