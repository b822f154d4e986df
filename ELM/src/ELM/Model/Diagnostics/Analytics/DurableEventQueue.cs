/*
 * Accepted events first collect in memory. Once a batch is full, or when a lease or Flush asks for
 * it, they are sealed into a segment and written to its own JSON file. TryLease hands out the
 * oldest segment, splitting off any excess beyond maxEvents, and Complete either rewrites it for
 * retry, moves it to the dead-letter folder, or deletes it. Every public member works under one
 * lock, and a leased segment stays first in the list until completed. On construction, files left
 * by earlier runs are reloaded in name order, which is creation order; with InMemoryOnly no file
 * is touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ELM.Model.Diagnostics.Analytics
{
    /// <summary>
    /// Paths is read only when InMemoryOnly is false; a null Caps falls back to
    /// TelemetryCaps.Default through the queue's Caps property.
    /// </summary>
    public sealed class DurableEventQueueOptions
    {
        public TelemetryPaths Paths { get; set; }
        public TelemetryCaps Caps { get; set; } = TelemetryCaps.Default;
        /// <summary>
        /// Read only for segment file names, whose tick prefix sets the order segments are reloaded
        /// in.
        /// </summary>
        public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

        /// <summary>
        /// Nothing is written to disk; the queue ends with the process.
        /// </summary>
        public bool InMemoryOnly { get; set; }
    }

    /// <summary>
    /// A batch of queued events handed out for one send; Complete says what became of it.
    /// </summary>
    public sealed class QueueLease
    {
        internal QueueLease(object segment, IReadOnlyList<AnalyticsEvent> events, int attempt, long oldestEnqueuedUnixMs)
        {
            Segment = segment;
            Events = events;
            Attempt = attempt;
            OldestEnqueuedUnixMs = oldestEnqueuedUnixMs;
        }

        /// <summary>
        /// Typed object so the private Segment class stays hidden; Complete matches it by reference
        /// against the leased segment.
        /// </summary>
        internal object Segment { get; }
        public IReadOnlyList<AnalyticsEvent> Events { get; }

        /// <summary>
        /// 1 on the first send of these events, counting up with each send kept for retry.
        /// </summary>
        public int Attempt { get; }

        public long OldestEnqueuedUnixMs { get; }
    }

    /// <summary>
    /// Events waiting to be sent, kept on disk in segments (one file of up to a batch of events each), so
    /// events tracked while offline survive a restart and are sent once the endpoint answers.
    /// One lease is out at a time.
    /// </summary>
    public sealed class DurableEventQueue : IDisposable
    {
        private sealed class Segment
        {
            /// <summary>
            /// The path is left out of the JSON; it is set when the segment is first written and
            /// again from the file name on load.
            /// </summary>
            [System.Text.Json.Serialization.JsonIgnore]
            public string? File { get; set; }
            /// <summary>
            /// Counts earlier sends kept for retry; it is saved in the file, so the count survives
            /// a restart.
            /// </summary>
            public int Attempts { get; set; }
            public List<AnalyticsEvent> Events { get; set; } = new List<AnalyticsEvent>();
        }

        private readonly DurableEventQueueOptions m_options;
        /// <summary>
        /// Guards every list and field below; each public member takes it, and the private helpers
        /// run with it held, except loadSegments, which runs only from the constructor.
        /// </summary>
        private readonly object m_gate = new object();
        private readonly List<Segment> m_segments = new List<Segment>();
        /// <summary>
        /// Events accepted but not yet in a segment, so not yet on disk.
        /// </summary>
        private readonly List<AnalyticsEvent> m_pending = new List<AnalyticsEvent>();
        /// <summary>
        /// While leased, the segment also stays in m_segments, so Keep leaves it first in line.
        /// </summary>
        private Segment? m_leased;
        /// <summary>
        /// Separates names of writes that see the same clock ticks; it restarts at 0 each run.
        /// </summary>
        private long m_fileCounter;

        public DurableEventQueue(DurableEventQueueOptions options)
        {
            m_options = options;
            if (!options.InMemoryOnly) loadSegments();
        }

        private TelemetryCaps Caps => m_options.Caps ?? TelemetryCaps.Default;

        public int Count
        {
            // Includes the events of a segment out on lease.
            get { lock (m_gate) { return m_pending.Count + m_segments.Sum(s => s.Events.Count); } }
        }

        /// <summary>
        /// False when the queue is full.
        /// </summary>
        public bool TryEnqueue(AnalyticsEvent evt)
        {
            lock (m_gate)
            {
                // Leased events count as well; with MaxQueuedEvents 5000 and 5000 held, the next
                // event is refused.
                if (m_pending.Count + m_segments.Sum(s => s.Events.Count) >= Caps.MaxQueuedEvents) return false;
                m_pending.Add(evt);
                // At 50 pending events, the default batch, they are sealed at once, so at most 49
                // live only in memory; Math.Max stops a cap of 0 or less from disabling sealing.
                if (m_pending.Count >= Math.Max(1, Caps.MaxEventsPerBatch)) seal();
                return true;
            }
        }

        /// <summary>
        /// Hands out the oldest up to <paramref name="maxEvents"/> events; false when there are none or a lease is out.
        /// </summary>
        public bool TryLease(int maxEvents, out QueueLease? lease)
        {
            lease = null;
            lock (m_gate)
            {
                // Only one lease may be out; another caller gets false until Complete.
                if (m_leased is not null) return false;
                // With nothing sealed, pending events become a segment now, so a send needn't wait
                // for a full batch.
                if (m_segments.Count == 0) seal();
                if (m_segments.Count == 0) return false;
                Segment segment = m_segments[0];
                // Example: 120 events with maxEvents 50 leave 50 in the leased segment and 70 in
                // rest, which keeps the attempt count; both files are rewritten.
                if (segment.Events.Count > Math.Max(1, maxEvents))
                {
                    // The rest goes to a segment of its own right behind, so it is sent next.
                    var rest = new Segment { Attempts = segment.Attempts, Events = segment.Events.Skip(maxEvents).ToList() };
                    segment.Events = segment.Events.Take(maxEvents).ToList();
                    write(segment);
                    write(rest);
                    m_segments.Insert(1, rest);
                }
                m_leased = segment;
                // Each Timestamp is read as UTC whatever its Kind; an empty segment reports 0.
                long oldest = segment.Events.Count == 0 ? 0 : segment.Events.Min(e => new DateTimeOffset(DateTime.SpecifyKind(e.Timestamp, DateTimeKind.Utc)).ToUnixTimeMilliseconds());
                // The events are copied, so later rewrites of the segment don't change the
                // sender's list; Attempt is the stored count plus one.
                lease = new QueueLease(segment, segment.Events.ToList(), segment.Attempts + 1, oldest);
                return true;
            }
        }

        public void Complete(QueueLease lease, SegmentDisposition disposition)
        {
            lock (m_gate)
            {
                // A null lease, one from another queue, or one already completed is ignored, so a
                // second Complete does nothing.
                if (lease?.Segment is not Segment segment || !ReferenceEquals(segment, m_leased)) return;
                m_leased = null;
                switch (disposition)
                {
                    // The attempt count is saved to the file, so the next TryLease sends the same
                    // segment again with Attempt one higher.
                    case SegmentDisposition.Keep:
                        segment.Attempts = lease.Attempt;
                        write(segment);
                        break;
                    // The segment leaves the queue and its file moves to the dead-letter folder.
                    case SegmentDisposition.DeadLetter:
                        m_segments.Remove(segment);
                        deadLetter(segment);
                        break;
                    // Any other disposition counts as sent: the segment and its file are removed.
                    default:
                        m_segments.Remove(segment);
                        delete(segment);
                        break;
                }
            }
        }

        /// <summary>
        /// Writes the events not yet in a segment to disk.
        /// </summary>
        public void Flush()
        {
            lock (m_gate)
            {
                seal();
            }
        }

        /// <summary>
        /// Writes pending events only; sealed segments stay on disk for the next run.
        /// </summary>
        public void Dispose() => Flush();

        private void seal()
        {
            // With no pending events no segment is made, so Flush on an idle queue writes nothing.
            if (m_pending.Count == 0) return;
            var segment = new Segment { Events = new List<AnalyticsEvent>(m_pending) };
            m_pending.Clear();
            // It is written before joining m_segments; a failed write is only logged, and the
            // segment then lives in memory only.
            write(segment);
            m_segments.Add(segment);
        }

        private void write(Segment segment)
        {
            if (m_options.InMemoryOnly) return;
            try
            {
                string dir = m_options.Paths.QueueDirectory;
                Directory.CreateDirectory(dir);
                // Names are 20-digit UTC ticks plus a 6-digit counter, as in
                // "00638000000000000000-000001.json", so ordinal name order follows creation. ??=
                // keeps an existing name, so a rewrite replaces the same file.
                segment.File ??= Path.Combine(dir, m_options.Clock().UtcTicks.ToString("D20") + "-" + (++m_fileCounter).ToString("D6") + ".json");
                string temp = segment.File + ".tmp";
                File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(segment));
                // The temp file is moved over the target with overwrite, so the .json file never
                // holds a half-written segment.
                File.Move(temp, segment.File, true);
            }
            catch (Exception ex)
            {
                Log.Warn("Analytics queue segment not written: " + ex.Message);
            }
        }

        private void delete(Segment segment)
        {
            // Failures are ignored; a leftover file is loaded again on the next run.
            try { if (segment.File is not null) File.Delete(segment.File); } catch { }
        }

        private void deadLetter(Segment segment)
        {
            if (segment.File is null) return;
            try
            {
                string dir = m_options.Paths.DeadLetterDirectory;
                Directory.CreateDirectory(dir);
                // The file name is kept and a dead letter of the same name is overwritten; if the
                // move fails, the file is deleted instead.
                File.Move(segment.File, Path.Combine(dir, Path.GetFileName(segment.File)), true);
            }
            catch
            {
                delete(segment);
            }
        }

        private void loadSegments()
        {
            try
            {
                string dir = m_options.Paths.QueueDirectory;
                if (!Directory.Exists(dir)) return;
                // Ordinal name order is the creation order set by write, so the oldest segment is
                // leased first.
                foreach (string file in Directory.GetFiles(dir, "*.json").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
                {
                    try
                    {
                        var segment = JsonSerializer.Deserialize<Segment>(File.ReadAllBytes(file));
                        // Files that deserialize to null or hold no events are deleted instead of
                        // queued.
                        if (segment?.Events is null || segment.Events.Count == 0) { File.Delete(file); continue; }
                        segment.File = file;
                        m_segments.Add(segment);
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be read or parsed is logged and deleted, so it is not
                        // retried on every start.
                        Log.Warn("Analytics queue segment unreadable, dropped: " + ex.Message);
                        try { File.Delete(file); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while listing keeps whatever segments were loaded before it.
                Log.Warn("Analytics queue not loaded: " + ex.Message);
            }
        }
    }
}
