/*
 * Records pinned or alarm-rule-covered sensor readings as fixed 16-byte binary records, appended
 * to one file per UTC day, and reads them back per series with optional decimation. Once Start
 * runs, a background pump wakes about every second and pulls every device's sensors from the
 * registry through CaptureOnce and Sample. At most once an hour it also deletes day files past the
 * retention horizon and then trims the oldest days until the disk budget is met. One lock guards
 * the pin set, the throttle map, pump start and stop, and the file appends.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using ELM.Model.Devices;
using ELM.Model.Diagnostics;
using ELM.Properties;

namespace ELM.Model.RemoteAccess.History
{
    /// <summary>
    /// Binary sensor time series: append-only 16-byte records per day plus a decimation query and day-based retention.
    /// </summary>
    public sealed class SensorHistoryStore : IDisposable
    {
        /// <summary>One record: UidMan(2BE) + UidDev(4BE) + Sensor(1) + Reserved/Flags(1) + Unix-s(4LE) + Float(4LE) = 16 bytes.</summary>
        public const int RecordBytes = 16;

        /// <summary>
        /// Retention and the budget only touch files with this extension whose names parse as
        /// yyyy-MM-dd. TotalBytes counts every file with this extension.
        /// </summary>
        private const string FileExtension = ".bin";

        private readonly string m_directory;
        /// <summary>
        /// Set by Start and cleared by Stop under m_writeLock, so Stop joins the same thread that
        /// Start created.
        /// </summary>
        private Thread m_thread;
        /// <summary>
        /// Volatile so the pump thread sees Stop's false without taking the lock. The pump checks
        /// it both before and after each wait.
        /// </summary>
        private volatile bool m_running;
        /// <summary>
        /// One lock serialises pin changes, throttle bookkeeping, pump start and stop, and file
        /// appends, so appends from different threads never interleave.
        /// </summary>
        private readonly object m_writeLock = new object();
        private readonly HashSet<string> m_pinned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the time of the last accepted sample for each series key and is read by Sample's
        /// throttle.
        /// </summary>
        private readonly Dictionary<string, DateTime> m_lastSample = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Auto-reset, so each Set wakes the pump once. Stop sets it so the pump exits without
        /// waiting out its one-second timeout.
        /// </summary>
        private readonly AutoResetEvent m_wake = new AutoResetEvent(false);

        /// <summary>The sampler's clock (retention days, throttle intervals).</summary>
        public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

        /// <summary>Per-series record throttle: no sample of a series is recorded closer than this to the last one (default 60 s).</summary>
        public int SampleIntervalSeconds { get; set; } = 60;

        /// <summary>Retention horizon in days: whole days before today's file are deleted (default 30).</summary>
        public int RetentionDays { get; set; } = 30;

        /// <summary>Disk budget in bytes for the whole history directory (default 2 GB).</summary>
        public long DiskBudgetBytes { get; set; } = 2147483648L;

        /// <param name="directory">null = <see cref="RemoteAccessPaths.HistoryDirectory"/>.</param>
        public SensorHistoryStore(string directory = null)
        {
            // The path is fixed here. Nothing is created on disk until the first write.
            m_directory = directory ?? RemoteAccessPaths.HistoryDirectory;
        }

        public string Directory
        {
            get { return m_directory; }
        }

        /// <summary>
        /// Returns true when (uid, sensorNumber) is covered by an alarm rule that records history.
        /// Null = no rule-based recording.
        /// </summary>
        public Func<RdmUid, byte, bool> IsRuleCovered { get; set; }

        /// <summary>Device source for the periodic sampler; null until a registry is wired.</summary>
        public DeviceRegistry Registry { get; set; }

        public static string SeriesKey(RdmUid uid, byte sensorNumber)
        {
            // The sensor number is formatted with the invariant culture, so sensor 3 always
            // appears as "3" after the slash.
            return uid.ToString() + '/' + sensorNumber.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Pins a series for recording regardless of alarm rules.</summary>
        public void Pin(RdmUid uid, byte sensorNumber)
        {
            // Pinning an already pinned series changes nothing, because the set ignores
            // duplicates.
            lock (m_writeLock) m_pinned.Add(SeriesKey(uid, sensorNumber));
        }

        public void Unpin(RdmUid uid, byte sensorNumber)
        {
            // Unpinning a series that was never pinned changes nothing. A series that a rule still
            // covers keeps recording.
            lock (m_writeLock) m_pinned.Remove(SeriesKey(uid, sensorNumber));
        }

        public bool IsPinned(RdmUid uid, byte sensorNumber)
        {
            lock (m_writeLock) return m_pinned.Contains(SeriesKey(uid, sensorNumber));
        }

        public int PinnedCount
        {
            get { lock (m_writeLock) return m_pinned.Count; }
        }

        public bool ShouldRecord(RdmUid uid, byte sensorNumber)
        {
            lock (m_writeLock)
            {
                // A pin takes priority; only unpinned series consult the rule callback.
                if (m_pinned.Contains(SeriesKey(uid, sensorNumber))) return true;
            }
            // The delegate is copied to a local so a concurrent reassignment cannot change it
            // between the null check and the call. It runs outside the lock, so a slow callback
            // does not block writers.
            Func<RdmUid, byte, bool> covered = IsRuleCovered;
            if (covered == null) return false;
            // A callback that throws counts as not covered.
            try { return covered(uid, sensorNumber); }
            catch (Exception) { return false; }
        }

        /// <summary>Records one sample into the day's file when the series is pinned or rule-covered and outside the per-series throttle. @return true if a record was written.</summary>
        public bool Sample(RdmUid uid, byte sensorNumber, double value, DateTime timestampUtc)
        {
            // This check runs before the throttle, so series that are not recorded never get a
            // last-sample entry.
            if (!ShouldRecord(uid, sensorNumber)) return false;
            string key = SeriesKey(uid, sensorNumber);
            lock (m_writeLock)
            {
                DateTime last;
                // Example with the 60 s default: if the last accepted sample was at 12:00:00, one
                // at 12:00:45 is rejected (45 < 60). One at 12:01:00 is accepted and becomes the
                // new reference. A timestamp earlier than the last one gives a negative gap and is
                // rejected as well.
                if (m_lastSample.TryGetValue(key, out last) && (timestampUtc - last).TotalSeconds < SampleIntervalSeconds)
                {
                    return false;
                }
                // The entry is updated before writing, so a failed write still holds the series
                // back for one interval.
                m_lastSample[key] = timestampUtc;
            }
            // The throttle lock is released first; WriteRecord takes it again for the append.
            return WriteRecord(uid, sensorNumber, value, timestampUtc);
        }

        /// <summary>One sampling pass over every registry sensor (the pump's tick).</summary>
        public int CaptureOnce()
        {
            // Read once into a local so swapping Registry mid-pass does not change the source.
            DeviceRegistry registry = Registry;
            if (registry == null) return 0;
            int written = 0;
            // One timestamp serves the whole pass, so every sensor in it shares the same throttle
            // clock and record time.
            DateTime now = UtcNow();
            int total;
            // Asks for up to int.MaxValue devices starting at 0 in a single call. The out total is
            // not used.
            IReadOnlyList<Device> devices = registry.QueryDevices(null, 0, int.MaxValue, out total);
            for (int i = 0; i < devices.Count; i++)
            {
                Device dev = devices[i];
                IReadOnlyList<SensorReading> sensors = dev.Sensors;
                if (sensors == null || sensors.Count == 0) continue;
                for (int s = 0; s < sensors.Count; s++)
                {
                    SensorReading r = sensors[s];
                    // Readings without a value are skipped, not stored.
                    if (!r.HasValue) continue;
                    // Sample applies pin or rule selection and the throttle, so on a 1 s tick most
                    // calls return false until a series' interval has passed.
                    if (Sample(dev.Uid, r.SensorNumber, r.ScaledValue, now)) written++;
                }
            }
            return written;
        }

        /// <summary>Starts the background sample/retention pump (1 s tick). Idempotent.</summary>
        public void Start()
        {
            lock (m_writeLock)
            {
                // Testing and setting the flag under the lock stops concurrent Start calls from
                // creating two pump threads.
                if (m_running) return;
                m_running = true;
                // A background thread does not keep the process alive if Stop is never called.
                m_thread = new Thread(Pump) { Name = Resources.SensorHistoryPumpThread, IsBackground = true };
                m_thread.Start();
            }
        }

        public void Stop()
        {
            Thread thread;
            lock (m_writeLock)
            {
                // Stop without Start, or a second Stop, returns here.
                if (!m_running) return;
                m_running = false;
                // The thread is taken out under the lock but joined after the lock is released,
                // because the pump itself takes m_writeLock to write.
                thread = m_thread;
                m_thread = null;
            }
            // Wakes the pump from its wait so it sees m_running as false at once.
            m_wake.Set();
            // The join gives up after 2 s; a pass still running after that continues on the
            // background thread.
            try { thread?.Join(TimeSpan.FromSeconds(2)); }
            catch (ThreadStateException) { }
        }

        private void Pump()
        {
            // MinValue makes the first gap exceed one hour, so retention and the budget run on the
            // first tick.
            DateTime lastRetention = DateTime.MinValue;
            while (m_running)
            {
                // Returns after one second, or earlier when Stop sets the event.
                m_wake.WaitOne(TimeSpan.FromSeconds(1));
                if (!m_running) break;
                // The exception is logged and swallowed, so one failed pass does not end the pump
                // thread.
                try { CaptureOnce(); }
                catch (Exception ex) { Log.Error(Resources.ServerSensorHistorySampleFailedLog, ex); }
                DateTime now = UtcNow();
                if (now - lastRetention > TimeSpan.FromHours(1))
                {
                    lastRetention = now;
                    // Age-based deletion runs first, so the budget only removes further days when
                    // the kept window still exceeds it.
                    try { ApplyRetention(RetentionDays); EnforceDiskBudget(DiskBudgetBytes); }
                    catch (Exception ex) { Log.Error(Resources.ServerSensorHistoryRetentionFailedLog, ex); }
                }
            }
        }

        private bool WriteRecord(RdmUid uid, byte sensorNumber, double value, DateTime timestampUtc)
        {
            // Layout example: manufacturer 0x1234 and device 0x00000001 start the record with
            // bytes 12 34 00 00 00 01. The timestamp and the float that follow are little-endian.
            Span<byte> record = stackalloc byte[RecordBytes];
            BinaryPrimitives.WriteUInt16BigEndian(record.Slice(0, 2), uid.ManufacturerId);
            BinaryPrimitives.WriteUInt32BigEndian(record.Slice(2, 4), uid.DeviceId);
            record[6] = sensorNumber;
            record[7] = 0; // reserved/flags
            // ToUnixSeconds clamps times before 1970 to 0 and times past the uint range to
            // uint.MaxValue.
            BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(8, 4), ToUnixSeconds(timestampUtc));
            // Narrowing the double to a 32-bit float keeps only about seven significant digits.
            BinaryPrimitives.WriteSingleLittleEndian(record.Slice(12, 4), (float)value);
            lock (m_writeLock)
            {
                try
                {
                    // Called on every write, so a directory deleted while running is recreated.
                    System.IO.Directory.CreateDirectory(m_directory);
                    // The file is chosen by the sample's own UTC date, not by today's date.
                    // FileShare.Read lets Query open the file while it is being appended to.
                    using (var fs = new FileStream(FilePathForDay(timestampUtc.Date), FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        fs.Write(record);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // A failed write is logged and reported as false, not thrown.
                    Log.Error(Resources.ServerSensorHistoryWriteFailedLog, ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Samples inside [fromUtc, toUtc] for one series, ascending time, at most maxPoints (evenly decimated over file
        /// order).
        /// </summary>
        public IReadOnlyList<StoredSample> Query(RdmUid uid, byte sensorNumber, DateTime fromUtc, DateTime toUtc, int maxPoints = 1000)
        {
            var found = new List<StoredSample>();
            // An inverted range or a non-positive maxPoints returns an empty list without touching
            // the disk.
            if (toUtc < fromUtc || maxPoints <= 0) return found;
            uint from = ToUnixSeconds(fromUtc);
            uint to = ToUnixSeconds(toUtc);
            try
            {
                // Reads one file per calendar day from fromUtc's date through toUtc's date. A
                // range from 23:00 one day to 01:00 the next reads both files, and the per-record
                // time check trims the edges.
                for (DateTime day = fromUtc.Date; day <= toUtc.Date; day = day.AddDays(1))
                {
                    string file = FilePathForDay(day);
                    if (!File.Exists(file)) continue;
                    // ReadWrite sharing lets the read proceed while a writer holds the same file
                    // open for append.
                    using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // Each read fetches up to 512 records, which is 8 KB.
                        var buffer = new byte[RecordBytes * 512];
                        int read;
                        while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            int count = read / RecordBytes;
                            for (int i = 0; i < count; i++)
                            {
                                var span = new ReadOnlySpan<byte>(buffer, i * RecordBytes, RecordBytes);
                                ushort manufacturer = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(0, 2));
                                uint device = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(2, 4));
                                // A series is matched on manufacturer, device and sensor byte. The
                                // flags byte is ignored.
                                if (manufacturer != uid.ManufacturerId || device != uid.DeviceId || span[6] != sensorNumber) continue;
                                uint unix = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(8, 4));
                                // Both bounds are inclusive at whole-second resolution, because
                                // both were truncated by ToUnixSeconds.
                                if (unix < from || unix > to) continue;
                                float value = BinaryPrimitives.ReadSingleLittleEndian(span.Slice(12, 4));
                                found.Add(new StoredSample(FromUnixSeconds(unix), value));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure mid-scan is logged, and the samples collected so far are still
                // decimated and returned.
                Log.Error(Resources.ServerSensorHistoryQueryFailedLog, ex);
            }
            return Decimate(found, maxPoints);
        }

        /// <summary>Evenly decimated subset (first and last kept) when samples exceed maxPoints; original order preserved.</summary>
        public static IReadOnlyList<StoredSample> Decimate(List<StoredSample> samples, int maxPoints)
        {
            if (samples == null) return Array.Empty<StoredSample>();
            if (maxPoints <= 0) return Array.Empty<StoredSample>();
            // A list that fits is returned as it is, not copied.
            if (samples.Count <= maxPoints) return samples;
            var result = new List<StoredSample>(maxPoints);
            // Example: 10 samples with maxPoints 4 give step 9/3 = 3, so indices 0, 3, 6 and 9 are
            // picked. With maxPoints 1 the step is 0 and only the first sample is kept.
            double step = maxPoints > 1 ? (samples.Count - 1) / (double)(maxPoints - 1) : 0;
            for (int i = 0; i < maxPoints; i++)
            {
                int idx = (int)Math.Round(i * step);
                // The last index works out to Count - 1. The clamp covers rounding that would push
                // it past the end.
                if (idx >= samples.Count) idx = samples.Count - 1;
                result.Add(samples[idx]);
            }
            return result;
        }

        /// <summary>Deletes whole day files older than retentionDays (<= 0 = keep forever); returns count deleted.</summary>
        public int ApplyRetention(int retentionDays)
        {
            // A non-positive value disables deletion by age.
            if (retentionDays <= 0) return 0;
            int deleted = 0;
            try
            {
                if (!System.IO.Directory.Exists(m_directory)) return 0;
                // Example: with 30 days and today's UTC date D, the cutoff is D minus 30 days. A
                // file named for that exact day is kept; any earlier day is deleted.
                DateTime cutoff = UtcNow().Date.AddDays(-retentionDays);
                foreach (string file in System.IO.Directory.EnumerateFiles(m_directory, "*" + FileExtension))
                {
                    DateTime day;
                    // Files whose names are not yyyy-MM-dd are left alone.
                    if (!TryParseDay(file, out day)) continue;
                    if (day >= cutoff) continue;
                    // A locked or undeletable file is skipped and not counted, so the next hourly
                    // pass tries it again.
                    try { File.Delete(file); deleted++; }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (Exception ex)
            {
                Log.Error(Resources.ServerSensorHistoryRetentionFailedLog, ex);
            }
            return deleted;
        }

        /// <summary>Total bytes of history files on disk (0 when the directory is missing).</summary>
        public long TotalBytes()
        {
            try
            {
                if (!System.IO.Directory.Exists(m_directory)) return 0;
                long total = 0;
                foreach (string file in System.IO.Directory.EnumerateFiles(m_directory, "*" + FileExtension))
                {
                    // A file that vanishes or cannot be read during enumeration is skipped.
                    try { total += new FileInfo(file).Length; }
                    catch (IOException) { }
                }
                return total;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>Hard budget backstop: while the directory total exceeds budgetBytes (<= 0 = off) delete the oldest day files first; returns count deleted.</summary>
        public int EnforceDiskBudget(long budgetBytes)
        {
            // A non-positive budget disables the check.
            if (budgetBytes <= 0) return 0;
            try
            {
                if (!System.IO.Directory.Exists(m_directory)) return 0;
                var files = new List<(DateTime Day, string Path, long Length)>();
                foreach (string file in System.IO.Directory.EnumerateFiles(m_directory, "*" + FileExtension))
                {
                    // Only date-named files take part, so other files with the extension count
                    // neither toward the total nor for deletion here.
                    if (!TryParseDay(file, out DateTime day)) continue;
                    long length;
                    try { length = new FileInfo(file).Length; }
                    catch (IOException) { continue; }
                    files.Add((day, file, length));
                }
                long total = 0;
                for (int i = 0; i < files.Count; i++) total += files[i].Length;
                // At or under the budget, the method returns without sorting or deleting.
                if (total <= budgetBytes) return 0;
                // Sorted by the date parsed from the file name, oldest first.
                files.Sort((a, b) => a.Day.CompareTo(b.Day));
                int deleted = 0;
                // Example: a 100 MB budget with three 40 MB days totals 120 MB. Deleting the
                // oldest brings it to 80 MB, and the loop stops after one file. A file that cannot
                // be deleted keeps its size in the total, and the loop moves on to the next day.
                for (int i = 0; i < files.Count && total > budgetBytes; i++)
                {
                    try
                    {
                        File.Delete(files[i].Path);
                        total -= files[i].Length;
                        deleted++;
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                if (deleted > 0)
                {
                    // The budget is logged in MiB (bytes / 1048576).
                    Log.Warn(string.Format(CultureInfo.InvariantCulture, Resources.ServerSensorHistoryBudgetDeletedLogFormat, budgetBytes / 1048576L, deleted));
                }
                return deleted;
            }
            catch (Exception ex)
            {
                Log.Error(Resources.ServerSensorHistoryBudgetFailedLog, ex);
                return 0;
            }
        }

        public void Dispose()
        {
            // Stop runs before the event is disposed, because Stop itself signals that event.
            Stop();
            m_wake.Dispose();
        }

        private string FilePathForDay(DateTime day)
        {
            // A four-digit year then month then day, in the invariant culture, so names sort in
            // date order and parse back through TryParseDay.
            return Path.Combine(m_directory, day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + FileExtension);
        }

        private static bool TryParseDay(string path, out DateTime day)
        {
            return DateTime.TryParseExact(Path.GetFileNameWithoutExtension(path), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
        }

        private static uint ToUnixSeconds(DateTime utc)
        {
            // The cast truncates fractional seconds toward zero.
            long seconds = (long)(utc - DateTime.UnixEpoch).TotalSeconds;
            // Out-of-range values clamp instead of wrapping.
            if (seconds < 0) return 0;
            if (seconds > uint.MaxValue) return uint.MaxValue;
            return (uint)seconds;
        }

        private static DateTime FromUnixSeconds(uint seconds)
        {
            // UnixEpoch has UTC kind, so the result is a UTC DateTime.
            return DateTime.UnixEpoch.AddSeconds(seconds);
        }
    }
}
