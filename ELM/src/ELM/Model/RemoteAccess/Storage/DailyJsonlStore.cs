/*
 * Records go into an in-memory list through Append and reach disk only when Flush runs, which
 * groups them by the date of each record's own timestamp and appends one JSON line per record to
 * that day's file. Start adds a one-second timer that calls Flush, and Dispose stops it and
 * flushes once more. Query flushes first, then reads the day files in date order, and
 * ApplyRetention deletes day files by the date in their names, measured against Clock. The buffer
 * and every file read, write and delete share one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using ELM.Model.Diagnostics;

namespace ELM.Model.RemoteAccess.Storage
{
    /// <summary>
    /// Append-only records kept as one JSON line each in a file per UTC day (<c>prefix-yyyy-MM-dd.jsonl</c>).
    /// Appends are buffered and written by <see cref="Flush"/>, which the started store calls every second.
    /// </summary>
    public abstract class DailyJsonlStore<T> : IDisposable where T : class, ITimestampedRecord
    {
        private const string DateFormat = "yyyy-MM-dd";
        private const string Extension = ".jsonl";

        private readonly string m_directory;
        private readonly string m_prefix;
        private readonly object m_lock = new object();
        private readonly List<T> m_pending = new List<T>();
        /// <summary>
        /// Null until Start runs; Dispose sets it back to null.
        /// </summary>
        private Timer m_timer;

        protected DailyJsonlStore(string directory, string prefix)
        {
            m_directory = directory;
            m_prefix = prefix;
        }

        public string Directory
        {
            get { return m_directory; }
        }

        /// <summary>The store's clock; tests set it to place records on given days.</summary>
        public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

        /// <summary>
        /// Only ApplyRetention reads the clock; Flush places records by their own TimestampUtc, so
        /// setting Clock does not move where a record is written.
        /// </summary>
        protected DateTime UtcNow()
        {
            return Clock();
        }

        protected void Append(T record)
        {
            // A null record is dropped without any error.
            if (record == null) return;
            lock (m_lock) m_pending.Add(record);
        }

        public void Start()
        {
            lock (m_lock)
            {
                // The first call comes after 1000 ms and then every 1000 ms on a timer thread;
                // calling Start again keeps the existing timer.
                if (m_timer == null) m_timer = new Timer(_ => Flush(), null, 1000, 1000);
            }
        }

        /// <summary>Writes the buffered records to their days' files.</summary>
        public void Flush()
        {
            lock (m_lock)
            {
                // An empty buffer returns before any directory or file is touched.
                if (m_pending.Count == 0) return;
                try
                {
                    System.IO.Directory.CreateDirectory(m_directory);
                    // Grouping by path gives each day file a single append per flush.
                    var byFile = new Dictionary<string, StringBuilder>();
                    foreach (T record in m_pending)
                    {
                        string file = FilePath(record.TimestampUtc);
                        if (!byFile.TryGetValue(file, out StringBuilder lines)) byFile[file] = lines = new StringBuilder();
                        lines.Append(JsonSerializer.Serialize(record)).Append('\n');
                    }
                    foreach (var pair in byFile) File.AppendAllText(pair.Key, pair.Value.ToString());
                    // The buffer is cleared only after every append has returned, so when any
                    // write throws, the whole buffer stays and the next Flush tries it again.
                    m_pending.Clear();
                }
                catch (Exception ex)
                {
                    // The error is logged and not rethrown, so a failing disk does not end the
                    // timer callback.
                    Log.Error("Records could not be written to " + m_directory, ex);
                }
            }
        }

        /// <summary>
        /// Records from <paramref name="fromUtc"/> to <paramref name="toUtc"/>, oldest first, at most
        /// <paramref name="limit"/>, those <paramref name="filter"/> accepts (all when null).
        /// </summary>
        public IReadOnlyList<T> Query(DateTime fromUtc, DateTime toUtc, int limit, Func<T, bool> filter)
        {
            // Flushing first makes records appended but not yet written visible to this query.
            Flush();
            var result = new List<T>();
            lock (m_lock)
            {
                // Walks whole days from the start date to the end date; a limit of 0 or less
                // returns an empty list without reading any file.
                for (DateTime day = fromUtc.Date; day <= toUtc.Date && result.Count < limit; day = day.AddDays(1))
                {
                    string file = FilePath(day);
                    if (!File.Exists(file)) continue;
                    foreach (string line in File.ReadLines(file))
                    {
                        if (line.Length == 0) continue;
                        T record;
                        // Lines that are not valid JSON for T are skipped.
                        try { record = JsonSerializer.Deserialize<T>(line); }
                        catch (JsonException) { continue; }
                        // A day file can hold records outside the exact range, e.g. querying from
                        // 10:00 skips that day's 09:00 records; both bounds are inclusive.
                        if (record == null || record.TimestampUtc < fromUtc || record.TimestampUtc > toUtc) continue;
                        if (filter != null && !filter(record)) continue;
                        result.Add(record);
                        // This break leaves the line loop, and the day loop's own limit check then
                        // ends the search.
                        if (result.Count >= limit) break;
                    }
                }
            }
            return result;
        }

        /// <summary>Deletes the files of days older than <paramref name="retentionDays"/> before today; 0 keeps all.</summary>
        public int ApplyRetention(int retentionDays)
        {
            // Zero or a negative count deletes nothing.
            if (retentionDays <= 0) return 0;
            int deleted = 0;
            lock (m_lock)
            {
                if (!System.IO.Directory.Exists(m_directory)) return 0;
                // With retentionDays 7, files dated exactly seven days before today are kept and
                // older ones deleted.
                DateTime oldest = UtcNow().Date.AddDays(-retentionDays);
                foreach (string file in System.IO.Directory.EnumerateFiles(m_directory, m_prefix + "-*" + Extension))
                {
                    // The text after the prefix and its dash must parse as yyyy-MM-dd; files that
                    // match the pattern but not the format are left alone.
                    string date = Path.GetFileNameWithoutExtension(file).Substring(m_prefix.Length + 1);
                    if (DateTime.TryParseExact(date, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day) && day < oldest)
                    {
                        // Only IOException is caught here; other exceptions from Delete propagate.
                        try { File.Delete(file); deleted++; }
                        catch (IOException ex) { Log.Error("Old records could not be deleted: " + file, ex); }
                    }
                }
            }
            return deleted;
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                m_timer?.Dispose();
                m_timer = null;
            }
            // The final Flush runs after the timer is gone, writing anything appended since the
            // last tick.
            Flush();
        }

        private string FilePath(DateTime dayUtc)
        {
            return Path.Combine(m_directory, m_prefix + "-" + dayUtc.ToString(DateFormat, CultureInfo.InvariantCulture) + Extension);
        }
    }
}
