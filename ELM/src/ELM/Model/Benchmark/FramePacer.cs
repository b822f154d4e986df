using System;
using System.Diagnostics;
using System.Threading;
using ELM.Model.Timing;

namespace ELM.Model.Benchmark
{
    // A fixed-rate worker thread that runs a callback once per frame period, decoupled from how long the callback takes (a busy-spin
    // would pin a core and lie about CPU). The callback does the section's per-frame work; this only paces and counts.
    internal sealed class FramePacer : IDisposable
    {
        private readonly FrameClock m_timer;
        private readonly AutoResetEvent m_tick = new AutoResetEvent(false);
        private readonly ManualResetEvent m_end = new ManualResetEvent(false);
        private readonly Thread m_thread;
        private readonly Action<long> m_frame;
        private readonly Stopwatch m_clock = new Stopwatch();
        private long m_framesCompleted, m_overruns;
        private readonly object m_frameLock = new object();
        private volatile Exception m_frameError;

        public FramePacer(int fps, Action<long> frame)
        {
            if (fps <= 0) throw new ArgumentOutOfRangeException("fps");
            m_frame = frame ?? throw new ArgumentNullException("frame");
            Fps = fps;
            // The timer callback only signals the worker, so a slow frame never blocks the timer;
            // ticks arriving during a frame merge into one pending signal on the auto-reset event.
            m_timer = new FrameClock("bm", fps, () => m_tick.Set());
            m_thread = new Thread(run) { IsBackground = true, Name = "Benchmark Frames", Priority = ThreadPriority.AboveNormal };
        }

        public int Fps { get; }
        public int PeriodMs => m_timer.PeriodMs;
        public long FramesCompleted { get { lock (m_frameLock) return m_framesCompleted; } }
        public long Overruns => Interlocked.Read(ref m_overruns);
        public Exception FrameError => m_frameError;   // the exception the callback threw, which ended the frame loop

        public void Start()
        {
            m_clock.Start();
            // The thread starts before the timer, so it is already waiting when the first tick
            // signals.
            m_thread.Start();
            m_timer.Start();
        }

        private void run()
        {
            var handles = new WaitHandle[] { m_tick, m_end };
            long tick = 0;
            // WaitAny returns 0 for a tick and 1 once m_end is set; since m_tick comes first, a
            // tick and the end signal arriving together still run one more frame.
            while (WaitHandle.WaitAny(handles) == 0)
            {
                var before = Stopwatch.GetTimestamp();
                try { m_frame(tick++); }
                catch (Exception ex) { m_frameError = ex; break; }
                var workMs = (Stopwatch.GetTimestamp() - before) * 1000.0 / Stopwatch.Frequency;
                // Overruns are counted but not skipped; the next pending tick starts the next
                // frame at once.
                if (workMs > m_timer.PeriodMs) Interlocked.Increment(ref m_overruns);   // the callback ran longer than the frame period
                lock (m_frameLock)
                {
                    m_framesCompleted++;
                    // Waking waiters after every frame lets WaitFrames recheck its target without
                    // polling.
                    Monitor.PulseAll(m_frameLock);
                }
            }
            // A final pulse wakes waiters when the loop ends, so they see the stopped thread or
            // the error instead of waiting out their timeout.
            lock (m_frameLock) Monitor.PulseAll(m_frameLock);
        }

        // Blocks until `frames` MORE frames have completed since the call, the timeout elapses, cancellation, or the callback throws.
        // Synchronization/measurement barrier only - cross-thread gating for a ready boundary or settled window - never a synthetic frame.
        public bool WaitFrames(int frames, int timeoutMs, System.Threading.CancellationToken token)
        {
            var sw = Stopwatch.StartNew();
            // Cancelling pulses the monitor so a waiter wakes and sees IsCancellationRequested
            // right away.
            using (var reg = token.Register(() => { lock (m_frameLock) Monitor.PulseAll(m_frameLock); }))
            lock (m_frameLock)
            {
                // The target is relative to the count at the call; zero or negative frames return
                // true at once.
                var target = m_framesCompleted + Math.Max(0, frames);
                while (m_framesCompleted < target)
                {
                    if (token.IsCancellationRequested || m_frameError != null || !m_thread.IsAlive) return false;
                    // The remaining time is recomputed after each wake, so pulses from other
                    // frames do not extend the total timeout.
                    var remaining = timeoutMs - (int)sw.ElapsedMilliseconds;
                    if (remaining <= 0) return false;
                    Monitor.Wait(m_frameLock, remaining);
                }
                return true;
            }
        }

        public void Dispose()
        {
            try { m_timer.Stop(); } catch { }
            m_end.Set();
            // The join is bounded; a callback stuck longer than five seconds leaves the background
            // thread running, and the events are then left undisposed so it can still wait on them.
            if (m_thread.IsAlive && !m_thread.Join(5000)) return;
            m_tick.Dispose();
            m_end.Dispose();
        }
    }
}
