/*
 * Draws a centred ring that grows from the centre out to the frame's corners and back once per
 * cycle, eased by a sine of the cycle position. The ring is a filled disc in the colour with a
 * smaller background disc drawn over it. Its thickness is Size1 times the half diagonal.
 */
using System;
using ELM.View;

namespace ELM.Model.Media.Anim
{
    public class HollowCircleAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.hollowCircle; } }
        public string PrettyName { get { return Constants.AnimationHollowCircleTitle; } }

        public void initConfiguration(Configuration config)
        {
            config.Size1 = new Configuration.DoubleProperty() { DisplayName = new LocalizedString(Constants.AnimationHollowBorderWidthLabel, Constants.AnimationHollowBorderWidthTooltip), Min = 0.01, Max = 0.45, DefaultValue = 0.1 };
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
            pos = (Math.Sin((pos - 0.25) * 2 * Math.PI) + 1) / 2;

            int originX = s.width / 2;
            int originY = s.height / 2;
            // The full radius reaches the corners, and grow scales it by the eased position.
            int radius = (int)Math.Ceiling(Math.Sqrt(s.width * s.width + s.height * s.height) / 2);
            int grow = (int)Math.Ceiling(radius * pos);
            // Example: radius 368 and Size1 0.1 give a 36.8-pixel border, so at full size the
            // inner disc's radius is floor(331.2) = 331. While grow is smaller than the border,
            // sink is zero or below and the disc stays solid.
            int sink = (int)Math.Floor(grow - radius * s.configuration.Size1.Value);

            s.brush.Color = s.configuration.Colors.ValueAt(0).GDIColor;
            s.graphics.FillEllipse(s.brush, originX - grow, originY - grow, grow * 2, grow * 2);
            if (sink > 0) // Only if radius > 0 since we do not check the type of brush
                s.graphics.FillEllipse(s.backBrush, (originX - sink), (originY - sink), (sink * 2), (sink * 2));
        }
    }
}
