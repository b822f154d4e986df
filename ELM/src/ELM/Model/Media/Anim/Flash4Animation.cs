/*
 * Strobes the frame as four quadrants, swapping which diagonal pair shows the colour. The timing
 * works like the two-half strobe, but with a fixed base interval of 20 frames divided by the play
 * rate.
 */
using System;
using ELM.View;

namespace ELM.Model.Media.Anim
{
    public class Flash4Animation : Animation
    {
        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.flash4; } }
        public string PrettyName { get { return Constants.AnimationFlash4Title; } }

        public void initConfiguration(Configuration config)
        {
            config.Colors.IsEnabled = true;
            config.Colors.NeedToUpdateThumbnail = true;
            config.Colors.MinCount = 1;
            config.Colors.MaxCount = 1;
            config.Speed.IsEnabled = false;
            config.Colors.DisplayName = new LocalizedString(Constants.AnimationColorFlashTitle, Constants.AnimationColorFlashTooltip);
            config.Colors.Values = new Configuration.AnimationColor[] { new Configuration.AnimationColor(System.Windows.Media.Colors.White) };
            config.ApplyFirstColorToThumbnail = true;
        }

        public void render(double pos, int tick, AnimationMediaSource.Settings s)
        {
            // Tick 0 resets the state, so each restart begins with the colour in the top-left.
            if (tick == 0)
            {
                m_lastStrobeTick = 0;
                m_state = true;
            }

            int halfWidth = (s.width / 2);
            int halfHeight = (s.height / 2);

            if (s.playRate > 0)
            {
                // playRate 2 gives 10 frames between swaps; the result is kept between 2 and 100.
                int strobeIntervalF = (int)Constants.restrainValue(20 / s.playRate, 2, 100);
                if (Math.Abs(tick - m_lastStrobeTick) >= strobeIntervalF)
                {
                    m_state = !m_state;
                    m_lastStrobeTick = tick;
                }
            }

            s.brush.Color = s.configuration.Colors.ValueAt(0).GDIColor;

            if (m_state)
            {
                // Clearing to one colour and then filling the top-left and bottom-right quadrants
                // with the other colours all four quadrants. The else branch swaps the two
                // colours' roles.
                s.graphics.Clear(s.backBrush.Color);
                s.graphics.FillRectangle(s.brush, 0, 0, halfWidth, halfHeight);
                s.graphics.FillRectangle(s.brush, halfWidth, halfHeight, halfWidth, halfHeight);
            }
            else
            {
                s.graphics.Clear(s.brush.Color);
                s.graphics.FillRectangle(s.backBrush, 0, 0, halfWidth, halfHeight);
                s.graphics.FillRectangle(s.backBrush, halfWidth, halfHeight, halfWidth, halfHeight);
            }
        }

        int m_lastStrobeTick = 0;
        bool m_state = true;
    }
}
