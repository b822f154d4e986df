/*
 * Fills the whole frame with the brush colour on a flash tick and with black otherwise. The gap
 * between flashes narrows as the play rate rises. The last flash tick is kept per instance and
 * reset when tick is 0.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TalmeZa.Model.Media.Anim
{
    public class StrobeAnimation : Animation
    {
        private int m_lastStrobeTick;

        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.strobe; } }

        public string PrettyName { get { return "Strobe"; } }

        public void render(double pos, int tick, AnimationMediaSource.Settings s)
        {
            if (tick == 0)
                m_lastStrobeTick = 0;
            if (s.playRate > 0)
            {
                // 20 / playRate, held between 2 and 100 ticks. A rate of 1 gives 20 ticks, 0.5
                // gives 40, and 20 gives the floor of 2.
                int nbTicksPerStrobe = (int)Constants.restrainValue((20 / s.playRate), 2, 100);
                // The absolute difference means a tick that jumps backwards by the gap also fires
                // a flash.
                if (Math.Abs(tick - m_lastStrobeTick) >= nbTicksPerStrobe)
                {
                    s.graphics.Clear(s.brush.Color);
                    m_lastStrobeTick = tick;
                }
                else
                {
                    s.graphics.Clear(Color.Black);
                }
            }
            else
            {
                // A play rate of zero or below keeps the frame black.
                s.graphics.Clear(Color.Black);
            }
        }
    }
}
