/*
 * Draws a filled rectangle centred on the frame that grows from nothing to full size and back once
 * per period, on black.
 */
namespace ELM.Model.Media.Anim
{
    using System;

    public class RectangleAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type
        {
            get
            {
                return AnimationMediaSource.EAnimation.rectangle;
            }
        }

        public string PrettyName
        {
            get
            {
                return "Rectangle";
            }
        }

        public void initConfiguration(Configuration config)
        {
            config.Colors.IsEnabled = true;
            config.Colors.NeedToUpdateThumbnail = true;
            config.Colors.MinCount = 1;
            config.Colors.MaxCount = 1;
            config.Colors.DisplayName = new View.LocalizedString("Common:Color");
            config.Colors.Values = new Configuration.AnimationColor[]
            {
                new Configuration.AnimationColor(System.Windows.Media.Colors.White)
            };
            config.ApplyFirstColorToThumbnail = true;
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            s.graphics.Clear(System.Drawing.Color.Black);
            // A shifted sine turns pos into a smooth pulse: pos 0 gives 0, pos 0.5 gives 1 and pos
            // 1 gives 0 again.
            pos = (Math.Sin((pos - 0.25) * 2 * Math.PI) + 1) / 2;
            int cx = s.width / 2;
            int cy = s.height / 2;
            // The integer halves are scaled, so at the peak of a 101 px wide frame halfW is 50 and
            // the rectangle spans x 0 to 100.
            int halfW = (int)Math.Ceiling((s.width / 2) * pos);
            int halfH = (int)Math.Ceiling((s.height / 2) * pos);

            s.brush.Color = s.configuration.Colors.ValueAt(0).GDIColor;

            s.graphics.FillRectangle(s.brush, cx - halfW, cy - halfH, halfW * 2, halfH * 2);
        }
    }
}
