/*
 * Strobes the frame as two vertical halves, one in the colour and one in the background, swapping
 * them every so many frames. The swap interval follows the frame rate, play rate and Size2. The
 * swap state and the last swap tick are kept between frames.
 */
using System;
using ELM.View;

namespace ELM.Model.Media.Anim
{
    public class Flash2Animation : Animation
    {
        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.flash2; } }
        public string PrettyName { get { return Constants.AnimationFlash2Title; } }

        public void initConfiguration(Configuration config)
        {
            config.Size2 = new Configuration.DoubleProperty() { DisplayName = new LocalizedString(Constants.AnimationFlashFrequencyLabel, Constants.AnimationFlashFrequencyTooltip), Min = 0.1, Max = 1.9, DefaultValue = 1.0 };
            config.MaxWidthOrHeight = 2;
            config.NoHeight = true;
            config.Speed.IsEnabled = false;
            config.Colors.IsEnabled = true;
            config.Colors.NeedToUpdateThumbnail = true;
            config.Colors.MinCount = 1;
            config.Colors.MaxCount = 1;
            config.Colors.DisplayName = new LocalizedString(Constants.AnimationColorFlashTitle, Constants.AnimationColorFlashTooltip);
            config.Colors.Values = new Configuration.AnimationColor[] { new Configuration.AnimationColor(System.Windows.Media.Colors.White) };
            config.ApplyFirstColorToThumbnail = true;
        }

        public void render(double pos, int tick, AnimationMediaSource.Settings s)
        {
            // Tick 0 restarts the strobe, so playback from the beginning always shows the same
            // half first.
            if (tick == 0)
            {
                m_lastStrobeTick = 0;
                m_state = true;
            }

            int halfWidth = (s.width / 2);

            // With playRate 0 or below, the halves stay as they are and the division below is
            // never reached.
            if (s.playRate > 0)
            {
                // Interval in frames: fps 30, playRate 1 and Size2 1 give 30, so the halves swap
                // once a second. The result is held between 2 and 100 frames.
                int strobeIntervalF = (int)Constants.restrainValue((s.fps / s.playRate) * s.configuration.Size2.Value, 2, 100);
                // Taking the absolute difference means a backwards jump in tick can also trigger a
                // swap.
                if (Math.Abs(tick - m_lastStrobeTick) >= strobeIntervalF)
                {
                    m_state = !m_state;
                    m_lastStrobeTick = tick;
                }
            }

            s.brush.Color = s.configuration.Colors.ValueAt(0).GDIColor;

            if (m_state)
            {
                s.graphics.FillRectangle(s.backBrush, 0, 0, halfWidth, s.height);
                s.graphics.FillRectangle(s.brush, halfWidth, 0, halfWidth, s.height);
            }
            else
            {
                s.graphics.FillRectangle(s.brush, 0, 0, halfWidth, s.height);
                s.graphics.FillRectangle(s.backBrush, halfWidth, 0, halfWidth, s.height);
            }
        }

        int m_lastStrobeTick = 0;
        bool m_state = true;
    }
}
