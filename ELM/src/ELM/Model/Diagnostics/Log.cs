using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace ELM.Model.Diagnostics
{
    /// <summary>
    /// The session log: one file per run under the log directory, plus an optional in-memory capture of
    /// warnings and errors for the test API.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// One captured warning or error.
        /// </summary>
        public sealed class LogEntry
        {
            public string Level { get; init; }
            public DateTime TimestampUtc { get; init; }
            public string Message { get; init; }
        }

        private static readonly object s_gate = new object();
        private static readonly List<LogEntry> s_capture = new List<LogEntry>();
        private static int s_captureSize;
        private static long s_dispatcherUnhandled;

        public static LogLevel MinLevel { get; set; } = LogLevel.Info;

        /// <summary>
        /// Logs every RDM exchange, not only the failed ones.
        /// </summary>
        public static bool VerboseRdm { get; set; }

        public static string LogDirectory { get; private set; }

        /// <summary>
        /// This session's log file; null until Init has opened one.
        /// </summary>
        public static string CurrentFile { get; private set; }

        public static long DispatcherUnhandledCount => Interlocked.Read(ref s_dispatcherUnhandled);

        /// <summary>
        /// Opens this session's file. Never throws: without a writable folder the log stays in memory only.
        /// </summary>
        public static void Init()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELM", "Logs");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "elm-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Environment.ProcessId + ".log");
                File.AppendAllText(file, string.Empty);
                lock (s_gate)
                {
                    LogDirectory = dir;
                    CurrentFile = file;
                }
            }
            catch
            {
            }
        }

        public static void Debug(string message) => write(LogLevel.Debug, message);

        public static void Info(string message) => write(LogLevel.Info, message);

        public static void Warn(string message) => write(LogLevel.Warn, message);

        public static void Warn(string message, Exception exception) => write(LogLevel.Warn, message + ": " + exception);

        public static void Error(string message) => write(LogLevel.Error, message);

        public static void Error(string message, Exception exception) => write(LogLevel.Error, message + ": " + exception);

        public static void Error(Exception exception) => write(LogLevel.Error, exception?.ToString());

        /// <summary>
        /// A structured line: category, event name and key=value fields.
        /// </summary>
        public static void Event(string category, string name, params (string Key, object Value)[] fields)
            => write(LogLevel.Info, formatEvent(category, name, fields));

        public static void EventWarn(string category, string name, params (string Key, object Value)[] fields)
            => write(LogLevel.Warn, formatEvent(category, name, fields));

        /// <summary>
        /// The text of a log message key; no message table is shipped, so the key is its own text.
        /// </summary>
        public static string Key(string key) => key;

        /// <summary>
        /// Marks a text as a log/exception message (not shown translated).
        /// </summary>
        public static string T(string text) => text;

        public static void NoteDispatcherUnhandled() => Interlocked.Increment(ref s_dispatcherUnhandled);

        /// <summary>
        /// Starts keeping the last <paramref name="size"/> warnings and errors in memory.
        /// </summary>
        public static void EnableInMemoryCapture(int size)
        {
            lock (s_gate)
            {
                s_captureSize = Math.Max(0, size);
                trimCapture();
            }
        }

        public static void ResetCapture()
        {
            lock (s_gate)
            {
                s_capture.Clear();
            }
        }

        public static LogEntry[] SnapshotWarningsAndErrors()
        {
            lock (s_gate)
            {
                return s_capture.ToArray();
            }
        }

        /// <summary>
        /// What "show the log" opens: the session file, else the log folder, else null.
        /// </summary>
        public static string ResolveRevealTarget()
        {
            string file = CurrentFile;
            if (!string.IsNullOrEmpty(file) && File.Exists(file)) return file;
            string dir = LogDirectory;
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) return dir;
            return null;
        }

        private static string formatEvent(string category, string name, (string Key, object Value)[] fields)
        {
            var sb = new StringBuilder();
            sb.Append('[').Append(category).Append("] ").Append(name);
            if (fields != null)
            {
                foreach (var f in fields)
                    sb.Append(' ').Append(f.Key).Append('=').Append(Convert.ToString(f.Value, CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static void write(LogLevel level, string message)
        {
            if (level < MinLevel) return;
            DateTime now = DateTime.UtcNow;
            string levelName = level == LogLevel.Warn ? "WARN" : level.ToString().ToUpperInvariant();
            string line = now.ToString("O", CultureInfo.InvariantCulture) + " " + levelName + " " + message;
            try
            {
                lock (s_gate)
                {
                    if (level >= LogLevel.Warn && s_captureSize > 0)
                    {
                        s_capture.Add(new LogEntry { Level = levelName, TimestampUtc = now, Message = message });
                        trimCapture();
                    }
                    if (CurrentFile != null) File.AppendAllText(CurrentFile, line + Environment.NewLine);
                }
            }
            catch
            {
            }
            System.Diagnostics.Debug.WriteLine(line);
        }

        private static void trimCapture()
        {
            if (s_capture.Count > s_captureSize) s_capture.RemoveRange(0, s_capture.Count - s_captureSize);
        }
    }
}
