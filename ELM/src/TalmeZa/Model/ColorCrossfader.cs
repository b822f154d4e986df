/*
 * Blends one RGB color into another over a set number of milliseconds. crossfade records the start
 * and end colors and starts a stopwatch. evaluate, called repeatedly by the caller, turns the
 * elapsed time into a 0..1 position, passes it through the selected PositionTransform and
 * interpolates each channel. Both methods lock the same object, so a new fade cannot interleave
 * with an evaluation.
 */
using TalmeZa.Model.Media;
using System;
using System.Diagnostics;
using System.Windows.Media;

namespace TalmeZa.Model
{
    public class ColorCrossfader
    {
        public int CrossfadeMs
        {
            get { return m_crossfadeMs; }
            set { m_crossfadeMs = value; }
        }

        public PositionTransformer.ETransform PositionTransform
        {
            get;
            set;
        }

        public bool IsFading
        {
            get { return m_isCrossfading; }
        }

        /// <summary>
        /// When the two colors are equal no new fade starts. A fade already running then blends
        /// between two identical colors, so it yields the new color at once.
        /// </summary>
        public void crossfade(Color from, Color to)
        {
            lock (m_lockObject)
            {
                m_from = from;
                m_to = to;
                if (from != to)
                {
                    m_position = 0;
                    m_crossfadeWatch.Restart();
                    m_isCrossfading = true;
                }
            }
        }

        public Color evaluate()
        {
            lock (m_lockObject)
            {
                // If no fade is running, the last target color is returned without touching the
                // stopwatch.
                if (m_isCrossfading == false)
                    return m_to;

                // A duration of 0 ends the fade on the first evaluation and avoids dividing by
                // zero. Once the duration has passed, the stopwatch stops and the fade is marked
                // finished, so later calls take the early return.
                if ((m_crossfadeMs == 0) || (m_crossfadeWatch.ElapsedMilliseconds >= m_crossfadeMs))
                {
                    m_crossfadeWatch.Stop();
                    m_isCrossfading = false;
                    m_position = 1;
                }
                else
                    m_position = Math.Min(1, (double)m_crossfadeWatch.ElapsedMilliseconds / m_crossfadeMs);

                return computeCrossfadedColor(m_from, m_to, PositionTransformer.apply(PositionTransform, m_position));
            }
        }

        /// <summary>
        /// Linear interpolation per channel, rounded to the nearest value by adding 0.5 before the
        /// byte cast truncates. For example, 0 to 255 at position 0.5 gives 127.5 + 0.5 = 128.
        /// Color.FromRgb makes the result fully opaque.
        /// </summary>
        private Color computeCrossfadedColor(Color c1, Color c2, double crossfadePos)
        {
            double crossfadePosInv = 1 - crossfadePos;
            double r = (double)c2.R * crossfadePos + (double)c1.R * (crossfadePosInv) + 0.5;
            double g = (double)c2.G * crossfadePos + (double)c1.G * (crossfadePosInv) + 0.5;
            double b = (double)c2.B * crossfadePos + (double)c1.B * (crossfadePosInv) + 0.5;
            return Color.FromRgb((byte)r, (byte)g, (byte)b);
        }

        private Object m_lockObject = new Object();
        private Color m_from = Colors.White;
        private Color m_to = Colors.White;
        private int m_crossfadeMs = 2000;
        private Stopwatch m_crossfadeWatch = new Stopwatch();
        private bool m_isCrossfading = false;
        private double m_position = 0;
    }
}
