/*
 * Draws a centred rectangular frame that grows to the full output and shrinks back once per cycle,
 * eased by a sine of the cycle position. Each axis grows in proportion to its own half size. The
 * inner hole is cut with the background brush, using one border thickness for both axes.
 */
using System;
using ELM.View;

namespace ELM.Model.Media.Anim
{
    public class HollowRectangleAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.hollowRectangle; } }
        public string PrettyName { get { return Constants.AnimationHollowRectangleTitle; } }

        public void initConfiguration(Configuration config)
        {
            config.Size1 = new Configuration.DoubleProperty() { DisplayName = new LocalizedString(Constants.AnimationHollowBorderWidthLabel, Constants.AnimationHollowBorderWidthTooltip), Min = 0.01, Max = 0.2, DefaultValue = 0.1 };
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
            pos = (Math.Sin((pos - 0.25) *  2 * Math.PI) + 1) / 2;
            int originX = s.width / 2;
            int originY = s.height / 2;
            // s.width / 2 is integer division, so an odd width loses half a pixel before scaling.
            int growX = (int)Math.Ceiling(s.width / 2 * pos);
            int growY = (int)Math.Ceiling(s.height / 2 * pos);
            // The border is a fraction of the longer side: 640×360 with Size1 0.1 gives 64 pixels,
            // so at full size the hole's half extents are 256 by 116.
            int size = (int)(Math.Max(1, Math.Max(s.width, s.height)) * s.configuration.Size1.Value);
            int sinkX = growX - size;
            int sinkY = growY - size;

            s.brush.Color = s.configuration.Colors.ValueAt(0).GDIColor;
            s.graphics.FillRectangle(s.brush, originX - growX, originY - growY, growX * 2, growY * 2);
            // The hole needs both extents to be positive. On a wide frame the vertical extent
            // turns positive later, so the rectangle stays solid for longer.
            if (sinkX > 0 && sinkY > 0) // Only if radius > 0 since we do not check the type of brush
                s.graphics.FillRectangle(s.backBrush, (originX - sinkX), (originY - sinkY), (sinkX * 2), (sinkY * 2));
        }
    }
}
