/*
 * Implements a DirectShow reference clock driven by a stopwatch scaled by play rate. Current time
 * is an offset plus the elapsed wall time multiplied by the rate in force since then. The offset
 * is captured at the last rate change or reset. Times are given in 100-nanosecond units and
 * results use the HRESULT S_OK value 0. One-shot advise requests are stored per event handle and
 * are signaled only when evaluate runs and finds that their time has been reached.
 */
using DirectShowLib;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ELM.Model.Media
{
    public class ReferenceClock : IReferenceClock
    {
        private Stopwatch _currentTimer;
        private double _playRate;
        private double _lastPlayRate = 1.0;
        private TimeSpan _currentTimeWhenPlayRateChanged = TimeSpan.Zero;

        public ReferenceClock()
        {
            _currentTimer = new Stopwatch();
            _playRate = 1.0;
        }

        public double PlayRate
        {
            get { return _playRate; }
            set
            {
                if (_playRate == value) return;
                if (value < 0) _playRate = 0;
                else _playRate = value;

                // The time is sampled at the old rate before the restart, so time already played
                // is not rescaled: offset 10 s plus 4 s at rate 1 gives 14 s, and 3 s at a new
                // rate of 2 then gives 20 s. A negative rate becomes 0 and freezes the clock.
                var current = TimeSpan.FromSeconds(GetCurrentTimeSeconds());

                _currentTimer.Restart();
                _currentTimeWhenPlayRateChanged = current;
                _lastPlayRate = _playRate;
            }
        }

        private const long TIME_FACTOR = 10000000;

        public int GetTime(out long pTime)
        {
            pTime = (long)(GetCurrentTimeSeconds() * TIME_FACTOR);
            return 0;
        }

        public double GetCurrentTimeSeconds()
        {
            // The stopwatch is not started in the constructor, so the time stays at the offset
            // until ResetTime or a PlayRate change restarts it.
            var currentStopwatchPlayRateTicks = _currentTimer.Elapsed.TotalSeconds * _lastPlayRate;
            return _currentTimeWhenPlayRateChanged.TotalSeconds + currentStopwatchPlayRateTicks;
        }

        public void ResetTime(double seconds)
        {
            _currentTimer.Restart();
            _lastPlayRate = _playRate;
            _currentTimeWhenPlayRateChanged = TimeSpan.FromSeconds(seconds);
        }

        [DllImport("Kernel32.DLL")]
        static extern bool SetEvent(IntPtr a);

        private class AdviseRequest
        {
            public IntPtr Event { get; set; }
            public long Time { get; set; }
            public long UpdateCounter { get; set; }
            public long LastUpdateCounter { get; set; }
        }

        public void evaluate()
        {
            var currentTicks = (long)(GetCurrentTimeSeconds() * TIME_FACTOR);
            foreach (var req in m_adviseRequests.Values)
            {
                // A counter mismatch marks a request as not yet signaled, so each AdviseTime call
                // fires its event at most once.
                if (req.LastUpdateCounter != req.UpdateCounter && currentTicks >= req.Time)
                {
                    req.LastUpdateCounter = req.UpdateCounter;
                    SetEvent(req.Event);
                }
            }
        }

        ConcurrentDictionary<IntPtr, AdviseRequest> m_adviseRequests = new ConcurrentDictionary<IntPtr, AdviseRequest>();

        public int AdviseTime(long baseTime, long streamTime, IntPtr hEvent, out int pdwAdviseCookie)
        {
            pdwAdviseCookie = 0;
            var requestTime = baseTime + streamTime;

            // A target that has already been reached is signaled at once and is not stored.
            if (GetCurrentTimeSeconds() * TIME_FACTOR >= requestTime)
            {
                SetEvent(hEvent);
                return 0;
            }

            // Requests are keyed by event handle, so advising the same handle again replaces its
            // target time instead of adding an entry.
            if (!m_adviseRequests.TryGetValue(hEvent, out AdviseRequest req))
            {
                req = new AdviseRequest()
                {
                    Event = hEvent,
                };
                m_adviseRequests[hEvent] = req;
            }

            req.Time = requestTime;
            ++req.UpdateCounter;
            return 0;
        }

        public int Unadvise(int dwAdviseCookie)
        {
            return 0;
        }

        public int AdvisePeriodic(long startTime, long periodTime, IntPtr hSemaphore, out int pdwAdviseCookie)
        {
            pdwAdviseCookie = 0;
            return 0;
        }
    }
}
