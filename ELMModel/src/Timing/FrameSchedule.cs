namespace ELM.Model.Timing
{
    /// <summary>
    /// Pure absolute-deadline arithmetic for a fixed-rate tick: the next target is always
    /// last-target + period (anchored to the start, never freshly drawn from the current
    /// time), so a slow tick cannot cumulatively drift the frame rate.
    /// No I/O, no threads, no OS calls: deterministic and testable.
    /// </summary>
    public struct FrameSchedule
    {
        /// <summary>The interval between deadlines, in Stopwatch ticks.</summary>
        public long PeriodTicks { get; private set; }
        /// <summary>
        /// Absolute Stopwatch timestamp of the next tick; compared directly against
        /// Stopwatch.GetTimestamp.
        /// </summary>
        public long NextTargetTicks { get; private set; }

        public FrameSchedule(long startTicks, long periodTicks)
        {
            PeriodTicks = periodTicks;
            // The first deadline is one period after start. A zero period would make Advance
            // divide by zero; FrameClock always passes at least Frequency / 1000.
            NextTargetTicks = startTicks + periodTicks;
        }

        /// <summary>
        /// Advance past the just-fired tick and return the number of frames that were
        /// skipped. A deadline already in the past after the advance drops the missed
        /// endpoints rather than firing them back-to-back.
        /// </summary>
        public int Advance(long nowTicks)
        {
            // Deadlines stay on the start + n * period grid, so an early or slightly late tick
            // does not shift later ones.
            long onTimeTarget = NextTargetTicks + PeriodTicks; // normal advance
            if (nowTicks < onTimeTarget)
            {
                NextTargetTicks = onTimeTarget;
                return 0;
            }

            // Past the on-time target: count the whole periods elapsed since it and
            // move the target to the latest one that has passed.
            long elapsed = nowTicks - onTimeTarget;
            // Example with period 10 and on-time target 100: now = 125 gives elapsed 25 and frames
            // 3, so the target becomes 120 and 2 frames are reported as skipped. The new target is
            // already past, so the next wait returns at once.
            long frames = elapsed / PeriodTicks + 1;
            NextTargetTicks = onTimeTarget + (frames - 1) * PeriodTicks;
            // Cast to int; the caller adds this to a 64-bit counter.
            return (int)(frames - 1);
        }

        /// <summary>Apply a rate change (FramesPerSecond set): the next frame follows a
        /// full period at the new rate from now.</summary>
        public void Rebase(long nowTicks, long newPeriodTicks)
        {
            PeriodTicks = newPeriodTicks;
            // Unlike Advance, this leaves the old grid and anchors a new one at now.
            NextTargetTicks = nowTicks + newPeriodTicks;
        }
    }
}
