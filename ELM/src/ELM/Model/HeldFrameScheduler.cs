using System;

namespace ELM.Model
{
    /// <summary>
    /// Decides, frame by frame, whether the engine keeps the last written frame instead of
    /// writing a new one: a tamper intensity between 0 and 1 holds that share of the frames,
    /// spread evenly over time, so 0 never holds and 1 holds every frame.
    /// </summary>
    internal sealed class HeldFrameScheduler
    {
        private double m_credit;

        public bool ShouldHold(double intensity)
        {
            if (double.IsNaN(intensity) || intensity <= 0)
            {
                m_credit = 0;
                return false;
            }
            m_credit += Math.Min(1.0, intensity);
            if (m_credit < 1.0)
                return false;
            m_credit -= 1.0;
            return true;
        }
    }
}
