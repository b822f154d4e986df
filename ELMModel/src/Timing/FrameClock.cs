using System;
using System.Diagnostics;
using System.Threading;

namespace ELM.Model.Timing
{
    /// <summary>
    /// A dedicated absolute-deadline metronome thread that calls a tick delegate at a
    /// target rate. The thread registers with MMCSS as "Pro Audio" for its whole life and
    /// holds a 1 ms timer period while running.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    ///   <item><description>Schedule against an absolute Stopwatch target, never relative
    ///   "sleep then re-arm", so a long tick does not cumulatively drift the rate.
    ///   Missed endpoints are dropped, not replayed.</description></item>
    ///   <item><description>Sleep on a high-resolution waitable timer set to the remaining
    ///   time while at least 2 ms remain, and with Thread.Sleep for the rest.</description></item>
    /// </list>
    /// </remarks>
    public sealed class FrameClock : IDisposable
    {
        /// <summary>
        /// Used only as the clock thread's Name.
        /// </summary>
        private readonly string m_threadName;
        private readonly Action m_tick;
        private readonly Action<Exception> m_onTickError;

        /// <summary>Stop flag and thread of one run; <see cref="Stop"/> raises the flag and
        /// waits for the join.</summary>
        private sealed class RunState
        {
            /// <summary>
            /// Kept per run so that a Stop followed by a quick Start cannot un-stop the old thread:
            /// each thread watches only its own RunState.
            /// </summary>
            private int m_stopRequested;
            public Thread Thread;
            public bool StopRequested => Volatile.Read(ref m_stopRequested) != 0;
            public void RequestStop() => Volatile.Write(ref m_stopRequested, 1);
        }

        private readonly object m_startStopLock = new object();
        /// <summary>
        /// Held only while the tick delegate runs.
        /// </summary>
        private readonly object m_tickLock = new object();
        private RunState m_run;
        private int m_fps;
        /// <summary>
        /// Set to 1 by the setter and consumed by the loop, so a rate change takes effect after the
        /// current tick instead of waiting out the old period.
        /// </summary>
        private int m_fpsChanged;
        private long m_skipped;
        private long m_tickErrors;

        /// <param name="threadName">Name given to the clock thread.</param>
        public FrameClock(string threadName, int framesPerSecond, Action tick, Action<Exception> onTickError = null)
        {
            m_threadName = threadName;
            m_tick = tick ?? throw new ArgumentNullException(nameof(tick));
            m_onTickError = onTickError;
            // Clamped to 1..1000, so 0 or negative values run at 1 fps and never divide by zero in
            // PeriodMs or periodTicks.
            m_fps = clamp(framesPerSecond);
        }

        public int FramesPerSecond
        {
            get => Volatile.Read(ref m_fps);
            set
            {
                // The new rate is written before the changed flag, so when the loop sees the flag
                // it reads the new value.
                Volatile.Write(ref m_fps, clamp(value));
                Interlocked.Exchange(ref m_fpsChanged, 1);
            }
        }

        /// <summary>The current period in whole milliseconds.</summary>
        public int PeriodMs => (int)(1000L / FramesPerSecond);

        /// <summary>
        /// Cumulative frames dropped by deadline advances (see
        /// <see cref="FrameSchedule.Advance"/>). Stays 0 while the cadence is met.
        /// </summary>
        public long SkippedFrames => Interlocked.Read(ref m_skipped);

        /// <summary>Cumulative exceptions that escaped the tick delegate (the thread keeps
        /// running).</summary>
        public long TickErrors => Interlocked.Read(ref m_tickErrors);

        public void Start()
        {
            lock (m_startStopLock)
            {
                // Start is a no-op while a run is active; a second thread is never created.
                if (m_run != null) return;
                var run = new RunState();
                var thread = new Thread(() => runLoop(run))
                {
                    IsBackground = true,
                    Name = m_threadName,
                    // The thread mostly sleeps, so top priority costs the rest of the
                    // machine little.
                    Priority = ThreadPriority.Highest
                };
                run.Thread = thread;
                // m_run is assigned before the thread starts, so a Stop arriving immediately still
                // finds the run.
                m_run = run;
                thread.Start();
            }
        }

        /// <summary>
        /// Stops the loop and joins the thread (bounded 2 s wait). The loop notices the request
        /// when its current wait ends. Idempotent. Returns false when the caller was the tick
        /// thread itself (it cannot join itself): the thread then unwinds shortly after Stop
        /// returns.
        /// </summary>
        public bool Stop()
        {
            RunState run;
            lock (m_startStopLock)
            {
                run = m_run;
                if (run == null) return true;
                run.RequestStop();
                // Cleared under the lock, so a Start right after this creates a fresh run while
                // the old thread is still unwinding.
                m_run = null;
            }
            // Join on the current thread would block forever, so the tick thread returns without
            // waiting.
            if (ReferenceEquals(run.Thread, Thread.CurrentThread)) return false;
            return run.Thread.Join(TimeSpan.FromSeconds(2));
        }

        public void Dispose() => Stop();

        private static int clamp(int fps) => Math.Max(1, Math.Min(1000, fps));
        /// <summary>
        /// Whole Stopwatch ticks per frame; with a 10 MHz Stopwatch, 60 fps gives 166666 ticks and
        /// the remainder is dropped.
        /// </summary>
        private static long periodTicks(int fps) => Stopwatch.Frequency / fps;

        private void runLoop(RunState run)
        {
            uint taskIndex = 0;
            // Registered on the clock thread itself because MMCSS applies to the calling thread; a
            // zero handle is tolerated and simply not reverted.
            IntPtr mmcss = NativeMethods.AvSetMmThreadCharacteristicsW("Pro Audio", ref taskIndex);
            // Matched by timeEndPeriod(1) in the finally block so the 1 ms system timer resolution
            // is held only while this loop runs.
            NativeMethods.timeBeginPeriod(1);
            // High-resolution waitable timer for the bulk of each wait; when it cannot be
            // created, waits fall back to Thread.Sleep.
            IntPtr timer = NativeMethods.CreateWaitableTimerExW(
                IntPtr.Zero, null, NativeMethods.CREATE_WAITABLE_TIMER_HIGH_RESOLUTION,
                NativeMethods.TIMER_ALL_ACCESS);
            try
            {
                // The first deadline is one full period after the loop starts, not immediate.
                var schedule = new FrameSchedule(Stopwatch.GetTimestamp(), periodTicks(FramesPerSecond));
                while (!run.StopRequested)
                {
                    waitUntil(timer, schedule.NextTargetTicks, run);
                    // Re-checked after the wait so a stop requested during the wait skips the
                    // tick.
                    if (run.StopRequested) return;

                    lock (m_tickLock)
                    {
                        try { m_tick(); }
                        catch (Exception ex)
                        {
                            Interlocked.Increment(ref m_tickErrors);
                            // A throwing error handler is swallowed so it cannot end the clock
                            // thread.
                            try { m_onTickError?.Invoke(ex); } catch { }
                        }
                    }

                    // Read after the tick so a slow tick is counted against the deadline it
                    // overran.
                    long now = Stopwatch.GetTimestamp();
                    if (Interlocked.Exchange(ref m_fpsChanged, 0) == 1)
                    {
                        // A rate change re-anchors from now and does not count skipped frames for
                        // that step.
                        schedule.Rebase(now, periodTicks(FramesPerSecond));
                    }
                    else
                    {
                        int skipped = schedule.Advance(now);
                        if (skipped > 0) Interlocked.Add(ref m_skipped, skipped);
                    }
                }
            }
            finally
            {
                if (timer != IntPtr.Zero) NativeMethods.CloseHandle(timer);
                NativeMethods.timeEndPeriod(1);
                if (mmcss != IntPtr.Zero) NativeMethods.AvRevertMmThreadCharacteristics(mmcss);
            }
        }

        /// <summary>
        /// Waits until the deadline: on the waitable timer while at least 2 ms remain, with
        /// Thread.Sleep otherwise or when the timer is unavailable or cannot be set. Returns
        /// early when a stop has been requested.
        /// </summary>
        private void waitUntil(IntPtr timer, long targetTicks, RunState run)
        {
            while (true)
            {
                long now = Stopwatch.GetTimestamp();
                long remainingTicks = targetTicks - now;
                // Checked before the stop flag so an overdue deadline returns at once.
                if (remainingTicks <= 0) return;
                if (run.StopRequested) return;

                // Truncated to whole milliseconds; under 2 ms the timer is skipped because of its
                // setup cost and granularity.
                long remainingMs = remainingTicks * 1000L / Stopwatch.Frequency;
                if (timer == IntPtr.Zero || remainingMs < 2)
                {
                    sleepRemaining(remainingTicks);
                    continue;
                }

                // Negative due time: a relative interval in 100 ns units.
                long intervalHundredNs = -(remainingTicks * 10000000L / Stopwatch.Frequency);
                // Unreachable in practice because remainingMs is at least 2 here, but guards a
                // zero due time, which would fire at once.
                if (intervalHundredNs == 0) return; // < 100 ns left: nothing to sleep
                if (!NativeMethods.SetWaitableTimer(timer, ref intervalHundredNs, 0,
                    IntPtr.Zero, IntPtr.Zero, false))
                {
                    sleepRemaining(remainingTicks);
                    continue;
                }
                // Bounded wait in case the timer does not fire; the loop re-checks the deadline.
                uint waitMs = (uint)remainingMs + 50;
                NativeMethods.WaitForSingleObject(timer, waitMs);
            }
        }

        /// <summary>One ordinary sleep for the remaining time (≥1 ms).</summary>
        private static void sleepRemaining(long remainingTicks)
        {
            // Rounded down, but never below 1 ms, so Sleep(0) spin-yielding is avoided; the outer
            // loop re-checks and sleeps again if time is still left.
            Thread.Sleep((int)Math.Max(1, remainingTicks * 1000L / Stopwatch.Frequency));
        }
    }
}
