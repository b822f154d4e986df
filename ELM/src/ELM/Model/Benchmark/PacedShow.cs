using System;
using System.Diagnostics;
using System.Threading;

namespace ELM.Model.Benchmark
{
    /// <summary>
    /// Measures how the output loop behaves on a simulated rig: runs
    /// <see cref="ShowWorkload"/> on a <see cref="FramePacer"/> and records per-frame
    /// totals and the mean time of each phase.
    /// </summary>
    internal sealed class PacedShow : IDisposable
    {
        /// <summary>One measured window's frame totals.</summary>
        public sealed class Window
        {
            public int Frames;
            public double MaxMs;
            public double MedianMs;
            public double MeanMs;
            /// <summary>Frames that did not fit their period, in the window.</summary>
            public int Overruns;

            /// <summary>Each frame's total in milliseconds, in order.</summary>
            public double[] FrameMs;

            /// <summary>The real period in milliseconds (<c>1000 / fps</c>), the value a
            /// frame is judged against.</summary>
            public double PeriodExactMs;
            public long LaneFramesSkipped;
            public ShowWorkload.FrameTiming Worst;
            public double MeanSampleMs;
            public double MeanMergeMs;
            public double MeanSerialMs;
            public double Seconds;
            public double Fps;
            public int PeriodMs;

            /// <summary>Ran frames and held its own rate: nothing overran, and no frame was skipped.</summary>
            public bool Held => Frames > 0 && Overruns == 0 && LaneFramesSkipped == 0;
        }

        private readonly object m_lock = new object();
        private double[] m_totals = new double[128];
        private readonly ShowWorkload m_show;
        private readonly FramePacer m_pacer;
        private readonly Action<long> m_extra;

        private bool m_recording;
        private int m_count;
        private double m_sum, m_max;
        private double m_sampleSum, m_mergeSum, m_serialSum;
        private int m_overruns;
        private ShowWorkload.FrameTiming m_worst;

        public PacedShow(ShowWorkload show, int fps, Action<long> extra = null)
        {
            // The name passed to the exception is built at run time rather than written as a
            // literal.
            m_show = show ?? throw new ArgumentNullException(awe.jlw(589210));
            m_extra = extra;
            m_pacer = new FramePacer(fps, frame);
        }
        public FramePacer Pacer => m_pacer;
        public int PeriodMs => m_pacer.PeriodMs;
        public double PeriodExactMs => 1000.0 / Math.Max(1, m_pacer.Fps);
        public int Fps => m_pacer.Fps;

        public void Start() { m_pacer.Start(); }

        /// <summary>
        /// Runs on the pacing thread for every frame, recorded or not; the total covers the
        /// workload and the optional extra action together, so both count against the period.
        /// </summary>
        private void frame(long index)
        {
            long t0 = Stopwatch.GetTimestamp();
            ShowWorkload.FrameTiming timing = m_show.RunFrame();
            if (m_extra != null) m_extra(index);
            double total = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;

            lock (m_lock)
            {
                // A frame that repinned its canvases says nothing about the rung it ran on.
                if (!m_recording || timing.Resized) return;
                // The buffer doubles when full, so a window longer than 128 frames keeps every
                // total; it is never shrunk between windows.
                if (m_count == m_totals.Length) Array.Resize(ref m_totals, m_totals.Length * 2);
                m_totals[m_count] = total;
                m_count++;
                m_sum += total;
                m_sampleSum += timing.SampleMs;
                m_mergeSum += timing.MergeMs;
                // The serial sum leaves out the sample phase: it adds show, merge, write and
                // output time only.
                m_serialSum += timing.ShowMs + timing.MergeMs + timing.WriteMs + timing.OutputMs;
                // Overruns are judged against the exact period, so at 44 fps a 22.8 ms frame
                // overruns even though the whole-millisecond PeriodMs is 22.
                if (total > PeriodExactMs) m_overruns++;
                // Only a strictly longer frame replaces the worst, so among equal maxima the
                // earliest is kept; TotalMs is stamped on the copy because RunFrame's timing does
                // not include the extra action.
                if (total > m_max) { m_max = total; m_worst = timing; m_worst.TotalMs = total; }
            }
        }

        /// <summary>
        /// Allows four periods per frame plus five seconds of slack; for 100 frames at a 22 ms
        /// period that is 100 * 22 * 4 + 5000 = 13800 ms. A period below 1 ms counts as 1.
        /// </summary>
        private int timeoutFor(int frames) => Math.Max(0, frames) * Math.Max(1, PeriodMs) * 4 + 5000;

        /// <summary>
        /// Moves to a rung and waits for the pacing thread to prove it kept running.
        /// </summary>
        public bool Resize(int strips, int frames, CancellationToken token)
        {
            // The strip request is taken up by the pacing thread, so two frames must complete
            // before the new size can be trusted; the extra 30 seconds covers a slow rebuild.
            m_show.RequestStrips(strips);
            if (!m_pacer.WaitFrames(2, timeoutFor(2) + 30000, token)) return false;
            // Collecting after the resize keeps garbage from the old size from landing in the
            // warm-up or the measured window.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return m_pacer.WaitFrames(frames, timeoutFor(frames), token);
        }

        /// <summary>
        /// Measures a window on the rung currently running.
        ///
        /// <paramref name="judgeFrames"/> > 0 measures a short window first and stops
        /// there when it already overran; otherwise the rest of the window follows.
        /// 0 measures the window in one piece.
        /// </summary>
        public Window Measure(int frames, CancellationToken token, int judgeFrames = 0)
        {
            // A window is never empty of requested frames; zero or negative becomes one.
            frames = Math.Max(1, frames);
            // Skips are counted as a difference from this start value, so they need not be reset
            // between windows.
            long skippedAtStart = m_show.FramesSkipped;
            lock (m_lock)
            {
                m_count = 0;
                m_sum = m_max = m_sampleSum = m_mergeSum = m_serialSum = 0;
                m_overruns = 0;
                m_worst = new ShowWorkload.FrameTiming();
                m_recording = true;
            }

            Stopwatch wall = Stopwatch.StartNew();
            long first = m_pacer.FramesCompleted;
            bool ok = true;
            int requested = 0;
            if (judgeFrames > 0 && judgeFrames < frames)
            {
                ok = m_pacer.WaitFrames(judgeFrames, timeoutFor(judgeFrames), token);
                requested = judgeFrames;
                // An overrun already in the short window means the rest is not waited for:
                // requested is set to the full count, which skips the second wait.
                if (ok && Volatile.Read(ref m_overruns) > 0) requested = frames;
            }
            if (ok && requested < frames) ok = m_pacer.WaitFrames(frames - requested, timeoutFor(frames - requested), token);
            // At least a millisecond, so the Fps division never divides by zero.
            double seconds = Math.Max(0.001, wall.Elapsed.TotalSeconds);
            // Frames that actually completed while this window was measured.
            long ranDuringWindow = m_pacer.FramesCompleted - first;

            // Recording stops before the lock is taken again, so no frame can change the totals
            // while the window is read.
            lock (m_lock) m_recording = false;
            // A timeout alone still yields a window from whatever was recorded; only cancellation
            // or a frame error returns null.
            if (!ok && (token.IsCancellationRequested || m_pacer.FrameError != null)) return null;

            lock (m_lock)
            {
                Window baked = new Window
                {
                    Frames = m_count,
                    MaxMs = m_max,
                    MeanMs = m_count > 0 ? m_sum / m_count : 0,
                    Overruns = m_overruns,
                    LaneFramesSkipped = Math.Max(0, m_show.FramesSkipped - skippedAtStart),
                    Worst = m_worst,
                    MeanSampleMs = m_count > 0 ? m_sampleSum / m_count : 0,
                    MeanMergeMs = m_count > 0 ? m_mergeSum / m_count : 0,
                    MeanSerialMs = m_count > 0 ? m_serialSum / m_count : 0,
                    Seconds = seconds,
                    Fps = ranDuringWindow / seconds,
                    PeriodMs = PeriodMs,
                    PeriodExactMs = PeriodExactMs,
                    FrameMs = new double[m_count],
                };
                // The window gets its own copy, since m_totals is overwritten by the next Measure.
                Array.Copy(m_totals, baked.FrameMs, m_count);
                if (m_count > 0)
                {
                    var sorted = new double[m_count];
                    Array.Copy(m_totals, sorted, m_count);
                    Array.Sort(sorted);
                    // Even counts average the two middle values: 2, 4, 6, 9 gives (4 + 6) / 2 = 5.
                    baked.MedianMs = m_count % 2 == 1
                        ? sorted[m_count / 2]
                        : (sorted[m_count / 2 - 1] + sorted[m_count / 2]) / 2.0;
                }
                return baked;
            }
        }

        public void Dispose() { m_pacer.Dispose(); }
    }
}
