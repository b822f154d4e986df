/*
 * Fills a centred disc that grows from nothing to the full frame and shrinks back once per
 * animation cycle. The cycle position passes through a sine so the radius eases in and out. The
 * largest radius is half the frame diagonal, so at its peak the disc covers all four corners.
 */
using System;
using ELM.View;

namespace ELM.Model.Media.Anim
{
    public class CircleAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.circle; } }
        public string PrettyName { get { return Constants.AnimationCircleTitle; } }

        public void initConfiguration(Configuration config)
        {
            config.Colors.IsEnabled = true;
            config.Colors.NeedToUpdateThumbnail = true;
            config.Colors.MinCount = 1;
            config.Colors.MaxCount = 1;
            config.Colors.DisplayName = new LocalizedString(Constants.AnimationColorForegroundTitle, Constants.AnimationColorForegroundTooltip);
            config.Colors.Values = new Configuration.AnimationColor[] { new Configuration.AnimationColor(System.Windows.Media.Colors.White) };
            config.ApplyFirstColorToThumbnail = true;
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            s.graphics.Clear(System.Drawing.Color.Black);
            // Maps pos 0 to 0, 0.5 to 1 and 1 back to 0; at pos 0 the sine is of −π/2, giving (−1
            // + 1) / 2.
            pos = (Math.Sin((pos - 0.25) * 2 * Math.PI) + 1) / 2;

            int originX = s.width / 2;
            int originY = s.height / 2;
            // For 640×360 the half diagonal is about 367.15, so at pos 0.5 the radius is rounded
            // up to 368.
            int radius = (int)Math.Ceiling(Math.Sqrt(s.width * s.width + s.height * s.height) / 2 * pos);

            s.brush.Color = s.configuration.Colors.ValueAt(0).GDIColor;
            s.graphics.FillEllipse(s.brush, originX - radius, originY - radius, radius * 2, radius * 2);
        }
    }
}
