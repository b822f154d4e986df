/*
 * Drives the console's evaluation once per tick of a FrameClock and measures how well frames keep
 * up. start resets counters and starts the clock, which then calls onFrame at the desired rate.
 * onFrame times each evaluation, records errors and overruns into Status, and keeps a smoothed
 * free-CPU estimate. About once a second it logs and publishes the achieved frame rate. stop and
 * Dispose halt the clock and swallow any exception it raises.
 */
using ELM.Model.Diagnostics;
using ELM.Model.Diagnostics.Analytics;
using ELM.Model.Timing;
using ELM.View;
using static global::awe;
using System;
using System.Diagnostics;
using System.Threading;

namespace ELM.Model
{
    public sealed class Player : IDisposable
    {
        public delegate void DesiredFramesPerSecondChangedHandler(int fps);

        /// <summary>
        /// The clock starts at 30. Setting DesiredFramesPerSecond to 30 still takes effect because
        /// m_nbFramesPerSecond starts at -1, so the setter stores 30, pushes it to the clock and
        /// raises the event.
        /// </summary>
        public Player(Console console)
        {
            m_console = console;
            m_clock = new FrameClock(jlw(112276), 30, onFrame, 
                    ex => Log.Error(jlw(109660), ex));

            DesiredFramesPerSecond = 30;
        }

        public SubsystemStatus Status
        {
            get { return m_status; }
        }

        /// <summary>
        /// Counters are zeroed before the clock starts, so the first report window covers only
        /// frames after this call.
        /// </summary>
        public void start()
        {
            m_stop = false;
            m_frameLimiterStopWatch.Start();
            m_fpsReportStopWatch.Restart();
            m_framesThisSecond = 0;
            m_skipsThisSecond = 0;
            Analytics.Track(jlw(111987)); 
            Log.Info(jlw(111048) + m_nbFramesPerSecond + jlw(110801) + m_clock.PeriodMs + jlw(110775));
            m_clock.Start();
        }

        /// <summary>
        /// A false return from the clock only logs a warning, and any exception is swallowed, so
        /// Dispose does not throw from here.
        /// </summary>
        public void stop()
        {
            try
            {
                m_stop = true;
                if (m_clock.Stop() == false)
                {
                    Log.Warn(jlw(114460));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The rate is stored as an int scaled by ten so it can be exchanged and read atomically
        /// across threads. For example, 29.66 fps is stored as 297 and read back as 29.7.
        /// </summary>
        public double ActualFramesPerSecond => Volatile.Read(ref m_actualFpsX10) / 10.0;

        public int DesiredFramesPerSecond
        {
            get => m_nbFramesPerSecond;
            set
            {
                // Values are clamped, so 0 becomes 1 and 500 becomes 240. An unchanged value
                // returns without touching the clock or raising the event.
                value = (int)Constants.restrainValue(value, 1, 240);
                if (value == m_nbFramesPerSecond)
                {
                    return;
                }

                m_nbFramesPerSecond = value;
                m_clock.FramesPerSecond = m_nbFramesPerSecond;
                if (DesiredFramesPerSecondChanged != null)
                {
                    DesiredFramesPerSecondChanged(m_nbFramesPerSecond);
                }
            }
        }

        public event DesiredFramesPerSecondChangedHandler DesiredFramesPerSecondChanged;


        public int FreeCPUPercent => (int)m_freeCpuPercent;

        private void onFrame()
        {
            Stopwatch stopwatch = m_stopWatch;
            int frameTimeMs = m_clock.PeriodMs;

            m_frameLimiterStopWatch.Restart();
            ++m_framesThisSecond;
            stopwatch.Start();

            try
            {
                m_console.evaluate();
                // Passes three seconds' worth of frames, which is 90 at 30 fps.
                Status.clearOnce(m_nbFramesPerSecond * 3);
            }
            catch (Exception e)
            {
                // Exceptions from evaluate are recorded as an error status instead of escaping, so
                // the timing and reporting below still run for this frame.
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.resource, jlw(114201), 
                        Constants.formatException(e, jlw(113226)) + jlw(113214) + Constants.formatStackTrace(e, jlw(113226)));
            }

            if (m_console.Paused == false)
            {
                long stopWatchElapsedMilliseconds = stopwatch.ElapsedMilliseconds;

                // An overrun is evaluation time strictly above the clock period, so with a 33 ms
                // period a 40 ms evaluation counts as one.
                m_overflow = stopWatchElapsedMilliseconds > frameTimeMs;
                if (m_overflow)
                {
                    ++m_skipsThisSecond;
                    // The warning fires only while the estimate is nonzero. Consecutive overruns
                    // therefore warn once until a normal frame raises the estimate again.
                    if (m_freeCpuPercent != 0)
                    {
                        // Elapsed time exceeds the period here, so it is at least 1 ms and the
                        // division is defined.
                        double actualFps = 1000d / stopWatchElapsedMilliseconds;
                        Status.Warning = new SubsystemStatus.Event(
                            SubsystemStatus.EventClass.resource,
                            Localizer.T(jlw(113377), jlw(113332), Math.Round(actualFps, 1),
                            m_nbFramesPerSecond), 
                            "");
                        Log.Warn(jlw(112970) + stopWatchElapsedMilliseconds + jlw(107628) + frameTimeMs + jlw(107590) + m_nbFramesPerSecond);
                    }
                    m_freeCpuPercent = 0;
                }
                else
                {
                    // This is a moving average that gives the newest frame 5% weight. With an
                    // estimate of 50, a 33 ms period and an 11 ms evaluation, the sample is 66.7%
                    // and the new value is about 50.8.
                    m_freeCpuPercent = m_freeCpuPercent * 0.95 + (double)(frameTimeMs - stopWatchElapsedMilliseconds) / frameTimeMs * 100.0 * 0.05;
                }
            }
            else
            {
                // While paused, evaluation time is not judged, and the CPU is reported fully free.
                m_overflow = false;
                m_freeCpuPercent = 100;
            }
            // Zeroing here makes the next Start measure only the next evaluation.
            stopwatch.Reset();

            // The rate uses the real window length, so 31 frames in 1033 ms gives 30.0 fps. Missed
            // frames are the change in the clock's own skip counter since the last report.
            if (m_fpsReportStopWatch.ElapsedMilliseconds >= 1000)
            {
                long elapsedMs = m_fpsReportStopWatch.ElapsedMilliseconds;
                int frames = m_framesThisSecond;
                int skips = m_skipsThisSecond;
                double actualFps = frames * 1000.0 / elapsedMs;
                Interlocked.Exchange(ref m_actualFpsX10,
                                     (int)Math.Round(actualFps * 10.0));
                var skipped = m_clock.SkippedFrames;
                var missed = skipped - m_lastClockSkipped;
                m_lastClockSkipped = skipped;

                if (skips > 0)
                {
                    Log.Warn(jlw(107610) + actualFps.ToString(jlw(107520)) +
                        jlw(106683) + m_nbFramesPerSecond +
                        jlw(106655) + (int)m_freeCpuPercent +
                        jlw(110455) + skips + jlw(110424) + missed);
                }
                else
                {
                    Log.Info(jlw(107610) + actualFps.ToString(jlw(107520)) +
                        jlw(106683) + m_nbFramesPerSecond +
                        jlw(106655) + (int)m_freeCpuPercent + jlw(110350));
                }
                // These counters and the window restart together, so each report covers a single
                // window.
                m_framesThisSecond = 0;
                m_skipsThisSecond = 0;
                m_fpsReportStopWatch.Restart();
            }
        }

        public void Dispose()
        {
            stop();
        }
        /// <summary>
        /// Written with Interlocked and read with Volatile, so readers on other threads see whole
        /// values.
        /// </summary>
        private int m_actualFpsX10;

        private Stopwatch m_stopWatch = new Stopwatch();
        private Stopwatch m_frameLimiterStopWatch = new Stopwatch();
        private Stopwatch m_fpsReportStopWatch = new Stopwatch();
        /// <summary>
        /// -1 lies outside the clamped range, so the constructor's first assignment is never
        /// treated as unchanged.
        /// </summary>
        private int m_nbFramesPerSecond = -1;
        private int m_framesThisSecond;
        private int m_skipsThisSecond;
        private long m_lastClockSkipped;
        private bool m_stop;
        private double m_freeCpuPercent;
        private bool m_overflow;
        private Console m_console;
        private readonly FrameClock m_clock;
        private SubsystemStatus m_status = new SubsystemStatus();
    }
}
