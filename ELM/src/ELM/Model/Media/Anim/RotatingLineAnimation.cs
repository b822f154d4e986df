/*
 * Spins a full-length bar around the frame centre, one full turn per period, over the background
 * color.
 */
namespace ELM.Model.Media.Anim
{
    using System;
    using System.Drawing;

    public class RotatingLineAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type
        {
            get
            {
                return AnimationMediaSource.EAnimation.rotatingLine;
            }
        }

        public string PrettyName
        {
            get
            {
                return "Rotating Line";
            }
        }

        public void initConfiguration(Configuration config)
        {
            config.Size1 = new Configuration.DoubleProperty()
            {
                DisplayName = new View.LocalizedString("Common:Width"),
                Min = 0.0,
                Max = 0.9,
                DefaultValue = 0.1
            };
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
            // The bar length is the frame diagonal rounded up, so the bar reaches the corners at
            // any angle. For example, 300x400 gives 500.
            float value = (int)Math.Ceiling(Math.Sqrt(s.width * s.width + s.height * s.height));
            float x = (float)(s.width / 2);
            float x2 = s.width / 2 - value / 2f;
            // Bar thickness is Size1 as a fraction of the height, at least 1 px.
            float num2 = (float)Math.Max(1, s.height * s.configuration.Size1.Value);
            s.graphics.Clear(s.backBrush.Color);
            // The origin moves to the centre before rotating, so the bar turns about the centre.
            // The graphics are reset after drawing so later drawing is unaffected.
            s.graphics.TranslateTransform((float)(s.width / 2), (float)(s.height / 2));
            s.graphics.RotateTransform((float)(360.0 * pos));

            s.brush.Color = s.configuration.Colors.ValueAt(0).GDIColor;

            // x2 - x equals -value / 2, so the bar runs from half its length left of the centre to
            // half its length right of it.
            s.graphics.FillRectangle(s.brush, x2 - x, -num2 / 2f, value, num2);
            s.graphics.ResetTransform();
        }
    }
}
