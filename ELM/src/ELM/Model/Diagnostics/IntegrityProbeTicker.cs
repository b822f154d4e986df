using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ELM.Model.Diagnostics
{
    /// <summary>
    /// Runs two callbacks on one background thread: the first on every interval, the
    /// second on the first interval and then every 30th. Waits use the stop event, so
    /// Dispose ends the loop promptly. Failures are logged, rate-limited, and the loop
    /// continues.
    /// </summary>
    internal sealed class IntegrityProbeTicker : IDisposable
    {
        public IntegrityProbeTicker(Action everySecond, Action everyThirtySeconds, TimeSpan interval)
        {
            m_everySecond = everySecond;
            m_everyThirtySeconds = everyThirtySeconds;
            m_interval = interval;
        }

        public void EnsureStarted()
        {
            // Only the first call starts a thread; later calls return at once.
            if (Interlocked.Exchange(ref m_started, 1) == 1) return;
            // BelowNormal keeps this helper below the application's normal-priority work.
            m_thread = new Thread(run) { IsBackground = true, Name = "Diagnostics", Priority = ThreadPriority.BelowNormal };
            m_thread.Start();
        }

        void run()
        {
            long ticks = 0;
            // The first run comes one interval after start; Dispose wakes this wait and ends the
            // loop.
            while (!m_stop.Wait(m_interval))
            {
                try
                {
                    m_everySecond();
                    // The first tick (ticks = 0) runs the second callback, then every 30th; when
                    // the first callback throws, the counter does not advance.
                    if (ticks++ % 30 is not 0) continue;
                    m_everyThirtySeconds();
                }
                catch (Exception ex)
                {
                    // Never let a tick throw out of the background thread.
                    System.Threading.Interlocked.Increment(ref m_failureSuppressedCount);
                    // Each failure is counted; only one log per window is written, and it reports
                    // how many failures were counted.
                    if (LogRateLimiter.shouldLog(ref m_failureLastLoggedTicks, Environment.TickCount64, ERROR_LOG_INTERVAL_MS))
                    {
                        var n = System.Threading.Interlocked.Exchange(ref m_failureSuppressedCount, 0);
                        Log.Warn($"IntegrityProbeTicker tick failed (gates skipped, thread continues): {ex.Message} (suppressed {n} since last log, {ERROR_LOG_INTERVAL_MS / 1000}s window, at most one log per {ERROR_LOG_INTERVAL_MS / 1000}s)");
                    }
                }
            }
        }

        // At most one failure log per 60s window.
        private const long ERROR_LOG_INTERVAL_MS = 60_000L;
        private long m_failureLastLoggedTicks;
        private long m_failureSuppressedCount;

        public void Dispose()
        {
            m_stop.Set();
            // Waits at most two seconds; a callback still running past that is left behind on the
            // background thread.
            m_thread?.Join(TimeSpan.FromSeconds(2));
        }

        readonly System.Threading.ManualResetEventSlim m_stop = new System.Threading.ManualResetEventSlim(false);

        readonly Action m_everySecond;
        readonly Action m_everyThirtySeconds;
        readonly TimeSpan m_interval;

        Thread m_thread;
        int m_started;
    }
}
