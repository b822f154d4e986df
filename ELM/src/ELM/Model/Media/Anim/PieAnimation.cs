/*
 * Sweeps a pie wedge around the frame center with no state of its own. During the first half of
 * pos, a wedge of the configured color grows over black from 0 degrees. During the second half,
 * the frame starts fully colored and a wedge in the background brush sweeps over it again.
 */
using ELM.View;
using System.Drawing;
using System;

namespace ELM.Model.Media.Anim
{
    public class PieAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.pie; } }
        public string PrettyName { get { return "Tunnel"; } }

        public void initConfiguration(Configuration config)
        {
            config.Colors.IsEnabled = true;
            config.Colors.NeedToUpdateThumbnail = true;
            config.Colors.MinCount = 1;
            config.Colors.MaxCount = 1;
            config.Colors.DisplayName = new LocalizedString("Color", "Colore");
            config.Colors.Values = new Configuration.AnimationColor[] { new Configuration.AnimationColor(System.Windows.Media.Colors.White) };
            config.ApplyFirstColorToThumbnail = true;
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            float x = s.width / 2, y = s.height / 2;
            // Half the diagonal, rounded up, so the wedge reaches the corners; e.g. 300x400 gives
            // 250.
            float radius = (int)Math.Ceiling((Math.Sqrt(s.width * s.width + s.height * s.height) / 2));
            s.brush.Color = s.configuration.Colors.ValueAt(0).GDIColor;
            if (pos <= 0.5)
            {
                s.graphics.Clear(Color.Black);
                // Twice 360 per unit of pos, so the sweep is complete at pos 0.5.
                s.graphics.FillPie(s.brush, x - radius, y - radius, radius * 2, radius * 2, 0, (float)(720.0 * pos));
            }
            else
            {
                s.graphics.Clear(s.brush.Color);
                // Subtracting 0.5 restarts the sweep from 0 degrees for the second half.
                s.graphics.FillPie(s.backBrush, x - radius, y - radius, radius * 2, radius * 2, 0, (float)(720.0 * (pos - 0.5)));
            }
        }
    }
}
