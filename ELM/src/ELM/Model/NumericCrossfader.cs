/*
 * Moves one double from a start value to a target over a set duration, timed by a Stopwatch and
 * read by polling evaluate. crossfade starts or continues a fade, evaluate computes the current
 * value and ends the fade when its time is up, and stop ends it at once. All three share their
 * state under one lock. Between fades, evaluate returns the last target.
 */
using System;
using System.Diagnostics;
using System.Linq;
using ELM.Model.Media;

namespace ELM.Model
{
    public class NumericCrossfader
    {
        private object m_lockObject = new object();
        private double m_from = 1.0;
        private double m_to = 1.0;
        private int m_crossfadeMs = 2000;
        private bool m_isCrossfading = false;
        private double m_position = 0.0;
        /// <summary>
        /// Milliseconds added to the stopwatch reading, so progress carries into a resumed fade or
        /// across a change of duration.
        /// </summary>
        private double m_timeOffsetMs = 0;
        /// <summary>
        /// The duration the running fade is timed against; each evaluate compares it with
        /// m_crossfadeMs to detect a change.
        /// </summary>
        private int m_lastCrossfadeMs = 2000;
        private double m_lastPositionMs = 0;
        private Stopwatch m_crossfadeWatch = new Stopwatch();
        private double m_curValue = 0;

        public int CrossfadeMs
        {
            get
            {
                return m_crossfadeMs;
            }
            set
            {
                m_crossfadeMs = value;
            }
        }

        public bool IsFading
        {
            get
            {
                return m_isCrossfading;
            }
        }

        public PositionTransformer.ETransform PositionTransform { get; set; }

        public void crossfade(double from, double to, bool forceRestart = false)
        {
            lock (m_lockObject)
            {
                // Do nothing if we're already crossfading to this
                if (forceRestart == false && m_isCrossfading == true && m_to == to)
                {
                    return;
                }

                // Store as current
                m_from = from;
                m_to = to;

                // When from equals to, no new fade starts, and m_isCrossfading keeps its previous
                // value.
                if (from != to)
                {
                    m_timeOffsetMs = 0;

                    // Compute timeOffsetMs if we're continuing from a previous crossfade
                    if (m_isCrossfading == true && from == m_curValue)
                    {
                        // Resuming from the last sampled value sets the offset to the time since
                        // that sample. For example, if the old fade was sampled at 800 ms with no
                        // offset and this call comes at 830 ms, the new fade starts 30 ms in.
                        m_timeOffsetMs = Math.Max(0, m_crossfadeWatch.ElapsedMilliseconds - m_lastPositionMs);
                    }

                    m_position = 0.0;
                    m_crossfadeWatch.Restart();
                    m_isCrossfading = true;

                    // Store the time we used when we started this crossfade
                    m_lastCrossfadeMs = m_crossfadeMs;
                }
            }
        }

        public void stop(double to)
        {
            lock (m_lockObject)
            {
                m_isCrossfading = false;
                // m_curValue is left at its last evaluated value; only evaluate updates it.
                m_to = to;
            }
        }

        public double evaluate()
        {
            lock (m_lockObject)
            {
                if (m_isCrossfading == false)
                {
                    return m_to;
                }
                else
                {
                    // If crossfade time has changed, compute time/position offset to avoid a hard reset
                    if (m_lastCrossfadeMs != m_crossfadeMs && m_crossfadeMs > 0 && m_lastCrossfadeMs > 0)
                    {
                        // This rescales elapsed progress to the new duration so the position
                        // holds. At 500 ms into a 2000 ms fade, changing to 4000 ms gives a 1000
                        // ms offset, and the position stays 0.25.
                        m_timeOffsetMs = (m_crossfadeWatch.ElapsedMilliseconds + m_timeOffsetMs) / m_lastCrossfadeMs * m_crossfadeMs;
                        m_crossfadeWatch.Restart();
                    }

                    // Store current crossfade time
                    m_lastCrossfadeMs = m_crossfadeMs;

                    // Calculate current position
                    double positionMs = (double)m_crossfadeWatch.ElapsedMilliseconds + m_timeOffsetMs;
                    m_lastPositionMs = positionMs;

                    // A zero duration finishes on the first evaluate. After this, later calls
                    // return m_to directly until crossfade starts a new fade.
                    if (m_crossfadeMs == 0 || positionMs >= m_crossfadeMs)
                    {
                        m_crossfadeWatch.Stop();
                        m_isCrossfading = false;
                        m_position = 1.0;
                    }
                    else
                    {
                        m_position = Math.Min(1.0, positionMs / m_crossfadeMs);
                    }

                    // Apply transform
                    return m_curValue = Constants.scale(PositionTransformer.apply(PositionTransform, m_position), 0.0, 1.0, m_from, m_to);
                }
            }
        }

        public double CurValue
        {
            get
            {
                return m_curValue;
            }
        }

        public double ToValue
        {
            get
            {
                return m_to;
            }
        }
    }
}
