/*
 * Keeps short in-memory series of timestamped, prefix-scaled sensor values, keyed by device UID
 * plus sensor number. One lock guards the dictionary and every list in it. A series exists only
 * after Subscribe, which refuses new keys once MaxSeries is reached. Record appends only to series
 * that already exist, then trims each series by point count and by age. Snapshot returns array
 * copies, and the clock can be injected for tests.
 */
using System;
using System.Collections.Generic;

namespace ELM.Model.Devices;
/// <summary>
/// Bounded in-memory sensor history keyed by device UID plus sensor number.
/// Readings are added with <see cref="Record"/>; observers read copies with <see cref="Snapshot"/>.
/// </summary>
public sealed class SensorHistoryRecorder
{
    public const int DefaultMaxPointsPerSeries = 600;
    public const int DefaultMaxSeries = 16;
    public static readonly TimeSpan DefaultMaxAge = TimeSpan.FromMinutes(15);

    private readonly int m_maxPoints;
    private readonly TimeSpan m_maxAge;
    private readonly int m_maxSeries;
    private readonly Func<DateTime> m_nowUtc;
    private readonly object m_lock = new();
    private readonly Dictionary<Key, List<SensorPoint>> m_series = new();

    public SensorHistoryRecorder()
        : this(DefaultMaxPointsPerSeries, DefaultMaxAge, DefaultMaxSeries, null) { }

    public SensorHistoryRecorder(int maxPoints, TimeSpan maxAge, int maxSeries, Func<DateTime>? nowUtc)
    {
        // maxPoints and maxSeries are raised to at least 1. A zero or negative maxAge turns age
        // eviction off (see evictByAge).
        m_maxPoints = maxPoints < 1 ? 1 : maxPoints;
        m_maxAge = maxAge;
        m_maxSeries = maxSeries < 1 ? 1 : maxSeries;
        m_nowUtc = nowUtc ?? (() => DateTime.UtcNow);
    }

    public int MaxPointsPerSeries => m_maxPoints;
    public TimeSpan MaxAge => m_maxAge;
    public int MaxSeries => m_maxSeries;

    public int SeriesCount { get { lock (m_lock) return m_series.Count; } }

    /// <summary>
    /// Subscribing to an existing key returns true and keeps its history. A new key is refused with
    /// false once the limit is reached; with the default of 16, a 17th distinct key fails.
    /// </summary>
    public bool Subscribe(RdmUid uid, byte sensorNumber)
    {
        var key = new Key(uid, sensorNumber);
        lock (m_lock)
        {
            if (m_series.ContainsKey(key)) return true;
            if (m_series.Count >= m_maxSeries) return false;
            m_series[key] = new List<SensorPoint>();
            return true;
        }
    }

    public void Unsubscribe(RdmUid uid, byte sensorNumber)
    {
        var key = new Key(uid, sensorNumber);
        // Unsubscribing discards the series' points. Removing a key that is not present does
        // nothing.
        lock (m_lock) m_series.Remove(key);
    }

    public bool IsSubscribed(RdmUid uid, byte sensorNumber)
    {
        var key = new Key(uid, sensorNumber);
        lock (m_lock) return m_series.ContainsKey(key);
    }

    /// <summary>
    /// Record one successful sensor reading. Unsubscribed series are ignored.
    /// Adjacent duplicate values (same timestamp and scaled value) are dropped
    /// so a slow sensor does not flood the buffer with identical samples.
    /// </summary>
    public void Record(RdmUid uid, in SensorReading reading)
    {
        // A reading with a default timestamp is stamped with the injected clock's current time.
        var timestamp = reading.TimestampUtc == default ? m_nowUtc() : reading.TimestampUtc;
        var scaled = reading.ScaledValue;
        var key = new Key(uid, reading.SensorNumber);
        lock (m_lock)
        {
            if (!m_series.TryGetValue(key, out var points)) return;
            if (points.Count > 0)
            {
                var last = points[^1];
                // Only the newest point is checked, so the same value at a different timestamp is
                // still recorded.
                if (last.TimestampUtc == timestamp && last.Value == scaled) return;
            }
            points.Add(new SensorPoint(timestamp, scaled));
            // The count cap trims the oldest points first. With 600 allowed, adding the 601st
            // point removes the first one.
            var overflow = points.Count - m_maxPoints;
            if (overflow > 0) points.RemoveRange(0, overflow);
            // Age eviction measures from the new reading's timestamp, not from the clock. With a
            // 15-minute window and a reading at 12:30, points before 12:15 are dropped.
            evictByAge(points, timestamp);
        }
    }

    /// <summary>Oldest-first copy of one series. Empty array when unknown.</summary>
    public SensorPoint[] Snapshot(RdmUid uid, byte sensorNumber)
    {
        var key = new Key(uid, sensorNumber);
        lock (m_lock)
        {
            if (!m_series.TryGetValue(key, out var points)) return Array.Empty<SensorPoint>();
            // The array is copied under the lock, so callers can read it while recording
            // continues.
            return points.ToArray();
        }
    }

    /// <summary>Clear every series.</summary>
    public void ClearAll()
    {
        lock (m_lock) m_series.Clear();
    }

    private void evictByAge(List<SensorPoint> points, DateTime now)
    {
        if (m_maxAge <= TimeSpan.Zero) return;
        var floor = now - m_maxAge;
        var drop = 0;
        while (drop < points.Count && points[drop].TimestampUtc < floor) drop++;
        if (drop > 0) points.RemoveRange(0, drop);
    }

    /// <summary>
    /// Key provides value equality on UID and sensor number. IEquatable lets the dictionary compare
    /// keys without boxing.
    /// </summary>
    private readonly struct Key : IEquatable<Key>
    {
        private readonly RdmUid m_uid;
        private readonly byte m_sensor;
        public Key(RdmUid uid, byte sensor) { m_uid = uid; m_sensor = sensor; }
        public bool Equals(Key other) => m_uid == other.m_uid && m_sensor == other.m_sensor;
        public override bool Equals(object? obj) => obj is Key other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(m_uid, m_sensor);
    }
}
