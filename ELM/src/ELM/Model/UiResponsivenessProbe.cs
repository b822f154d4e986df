using System;
using System.Collections.Generic;
using System.Threading;

namespace ELM.Model
{
    /// <summary>
    /// Measures how late the UI thread runs queued work: every interval it posts one probe
    /// through the given action and records the delay until the probe runs. The engine's
    /// report takes a snapshot of the delays gathered since the previous one.
    /// </summary>
    internal sealed class UiResponsivenessProbe : IDisposable
    {
        private readonly Action<Action> m_post;
        private readonly Func<long> m_timestamp;
        private readonly Timer m_timer;
        private readonly object m_lock = new object();
        private readonly List<double> m_delaysMs = new List<double>();
        private int m_inFlight;

        /// <param name="post">Queues an action on the UI thread.</param>
        /// <param name="timestamp">Stopwatch ticks now.</param>
        /// <param name="intervalMs">Time between two probes.</param>
        public UiResponsivenessProbe(Action<Action> post, Func<long> timestamp, int intervalMs)
        {
            m_post = post;
            m_timestamp = timestamp;
            m_timer = new Timer(_ => postProbe(), null, intervalMs, intervalMs);
        }

        /// <summary>
        /// Only one probe is queued at a time, so a blocked UI thread is not flooded.
        /// </summary>
        private void postProbe()
        {
            if (Interlocked.CompareExchange(ref m_inFlight, 1, 0) != 0)
                return;
            var postedAt = m_timestamp();
            try
            {
                m_post(() =>
                {
                    var delayMs = (m_timestamp() - postedAt) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    lock (m_lock)
                        m_delaysMs.Add(delayMs);
                    Volatile.Write(ref m_inFlight, 0);
                });
            }
            catch (Exception)
            {
                Volatile.Write(ref m_inFlight, 0);
            }
        }

        /// <summary>The delays since the last snapshot; the window starts again empty.</summary>
        public Snapshot TakeSnapshot()
        {
            double[] delays;
            lock (m_lock)
            {
                delays = m_delaysMs.ToArray();
                m_delaysMs.Clear();
            }
            if (delays.Length == 0)
                return Snapshot.Empty;
            Array.Sort(delays);
            var p95 = delays[Math.Min(delays.Length - 1, (int)Math.Ceiling(delays.Length * 0.95) - 1)];
            return new Snapshot(delays[delays.Length - 1], p95, delays.Length);
        }

        public void Dispose()
        {
            m_timer.Dispose();
        }

        /// <summary>Worst and 95th-percentile delay of a window, and how many probes it holds.</summary>
        public sealed record Snapshot(double MaxDelayMs, double P95DelayMs, int Samples)
        {
            public static readonly Snapshot Empty = new(0.0, 0.0, 0);
        }
    }
}
