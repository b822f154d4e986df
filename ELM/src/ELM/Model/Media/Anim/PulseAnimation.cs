/*
 * Clears the whole frame to the configured color at a brightness that follows a sine of pos. It is
 * dark at the start of the cycle and at full color halfway through. Width and height settings are
 * hidden, and nothing is kept between calls.
 */
using ELM.View;
using System.Drawing;
using System;

namespace ELM.Model.Media.Anim
{
    public class PulseAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.pulse; } }
        public string PrettyName { get { return "Pulse"; } }

        public void initConfiguration(Configuration config)
        {
            config.NoHeight = config.NoWidth = true;
            config.Colors.IsEnabled = true;
            config.Colors.NeedToUpdateThumbnail = true;
            config.Colors.MinCount = 1;
            config.Colors.MaxCount = 1;
            config.Colors.DisplayName = new LocalizedString("Color", "Colore");
            config.Colors.Values = new Configuration.AnimationColor[] {
                new Configuration.AnimationColor(System.Windows.Media.Colors.White)
            };
            config.ApplyFirstColorToThumbnail = true;
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            // pos exactly 0 is cleared to black directly; the formula below also yields brightness
            // 0 there.
            if (pos == 0.0)
            {
                s.graphics.Clear(Color.Black);
            }
            else
            {
                // Maps pos to 0..1 brightness: 0 at pos 0, 0.5 at pos 0.25, 1 at pos 0.5.
                pos = (Math.Sin((pos - 0.25) * 2.0 * Math.PI) + 1) / 2;
                // Each channel is scaled by v/255; e.g. v 127 on white gives gray 127.
                var v = (byte)(pos * 255);
                var color = s.configuration.Colors.ValueAt(0).GDIColor;
                s.graphics.Clear(Color.FromArgb((color.R * v) / 255, (color.G * v) / 255, (color.B * v) / 255));
            }
        }
    }
}
