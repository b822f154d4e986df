/*
 * Blends one color into another over a set duration, timed by a stopwatch. crossfade starts a fade
 * and evaluate is polled to compute the current color from elapsed time, shaped by
 * PositionTransform. evaluate ends the fade itself once elapsed time reaches the duration, and
 * stop ends it at once. All three methods share state under one lock.
 */
using ELM.Model.Media;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Media;

namespace ELM.Model
{
    public class ColorCrossfader
    {
        /// <summary>
        /// Default duration is 2000 ms; a change made mid-fade is picked up by the next evaluate.
        /// </summary>
        int m_crossfadeMs = 1000 * 2;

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

        Stopwatch m_crossfadeWatch = new Stopwatch();

        bool m_isCrossfading = false;
        public bool IsFading
        {
            get
            {
                return m_isCrossfading;
            }
        }

        int m_lastCrossfadeMs = 1000 * 2;

        public PositionTransformer.ETransform PositionTransform { get; set; }

        private object m_lockObject = new object();

        Color m_from = Colors.White;
        Color m_to = Colors.White;
        public void crossfade(Color from, Color to)
        {
            lock (m_lockObject)
            {
                // Repeated requests toward the target already being faded to are ignored, so
                // polling callers do not restart the fade.
                if (m_isCrossfading && m_to == to)
                    return;

                m_from = from;
                m_to = to;

                // With equal colors no new fade starts, but from and to are still replaced.
                if (from != to)
                {
                    m_timeOffsetMs = 0;
                    // The time offset comes from the stopwatch minus the elapsed value evaluate
                    // last recorded.
                    if (m_isCrossfading && from == m_curColor)
                    {
                        // color changed from current position to somewhere else: offset in time
                        m_timeOffsetMs = Math.Max(0, m_crossfadeWatch.ElapsedMilliseconds - m_lastPositionMs);
                    }
                    m_position = 0;
                    m_crossfadeWatch.Restart();
                    m_isCrossfading = true;
                    m_lastCrossfadeMs = m_crossfadeMs;
                }
            }
        }
        /// <summary>
        /// Once the fade is off, evaluate returns this color directly, and CurColor keeps the last
        /// blended value.
        /// </summary>
        public void stop(Color to)
        {
            lock (m_lockObject)
            {
                m_isCrossfading = false;
                m_to = to;
            }
        }
        public Color CurColor
        {
            get
            {
                return m_curColor;
            }
        }

        Color m_curColor = Colors.Black;

        public Color evaluate()
        {
            lock (m_lockObject)
            {
                if (!m_isCrossfading)
                    return m_to;

                int crossfade = m_crossfadeMs;

                if (m_lastCrossfadeMs != crossfade)
                {
                    // Rescales progress to the new duration: 1000 ms elapsed of 2000, changed to
                    // 4000, gives an offset of 2000, so the fade stays halfway. The guard avoids
                    // dividing by zero.
                    if (crossfade > 0 && m_lastCrossfadeMs > 0)
                    {
                        // update time offset so color fade keeps running at the same rate, but different relative time to the new crossfade duration.
                        m_timeOffsetMs = ((m_crossfadeWatch.ElapsedMilliseconds + m_timeOffsetMs) / m_lastCrossfadeMs) * m_crossfadeMs;
                        m_crossfadeWatch.Restart();
                    }
                    m_lastCrossfadeMs = crossfade;
                }

                double elapsed = m_crossfadeWatch.ElapsedMilliseconds + m_timeOffsetMs;
                m_lastPositionMs = elapsed;

                // A zero duration finishes on the first evaluate.
                if (crossfade == 0 || elapsed >= crossfade)
                {
                    m_crossfadeWatch.Stop();

                    m_isCrossfading = false;
                    m_position = 1.0;
                }
                else
                {
                    m_position = Math.Min(1.0, elapsed / crossfade);
                }

                // The result is cached so crossfade can tell whether a new fade starts from the
                // shown color.
                return m_curColor = colorLerp(m_from, m_to, PositionTransformer.apply(PositionTransform, m_position));
            }
        }
        
        double m_position = 0.0;
        double m_timeOffsetMs = 0.0;
        double m_lastPositionMs = 0;

        /// <summary>
        /// Rounds each channel: R from 0 to 255 at f 0.5 gives 127.5, stored as 128.
        /// </summary>
        Color colorLerp(Color c1, Color c2, double f)
        {
            double nf = 1 - f;

            double r = (c2.R * f) + (c1.R * nf);
            double g = (c2.G * f) + (c1.G * nf);
            double b = (c2.B * f) + (c1.B * nf);

            // add 0.5 to round to the nearest value
            return Color.FromRgb((byte)(r + 0.5), (byte)(g + 0.5), (byte)(b + 0.5));
        }
    }
}
