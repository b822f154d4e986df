/*
 * Fills the whole frame with one colour at a time, stepping through the configured colour list
 * every Size1 seconds of total play time and wrapping back to the start. With Toggle1 on, each
 * step fades linearly into the next colour instead of switching at once.
 */
using System;
using ELM.View;
using System.Windows.Media;

namespace ELM.Model.Media.Anim
{
    public class ColorChangeAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.colorChange; } }
        public string PrettyName { get { return Constants.AnimationColorStepsTitle; } }

        public void initConfiguration(Configuration config)
        {
            config.Size1 = new Configuration.DoubleProperty() { DisplayName = new LocalizedString(Constants.AnimationColorStepsSpeedLabel, Constants.AnimationColorStepsSpeedTooltip), Min = 0.1, Max = 10, Value = 1 };
            config.Toggle1.IsEnabled = true;
            config.Toggle1.DisplayName = new LocalizedString(Constants.AnimationColorStepsSplitLabel, Constants.AnimationColorStepsSplitTooltip);
            config.Colors.IsEnabled = true;
            config.Colors.NeedToUpdateThumbnail = true;
            config.Colors.MinCount = 2;
            config.Colors.MaxCount = 50;
            config.Colors.Values = new Configuration.AnimationColor[] { new Configuration.AnimationColor(System.Windows.Media.Colors.Blue), new Configuration.AnimationColor(System.Windows.Media.Colors.White) };
            config.Speed.IsEnabled = false;
            config.NoHeight = true;
            config.NoWidth = true;
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            // Size1 is the number of seconds per colour. With Size1 2, three colours and
            // totalSeconds 5, floor(2.5) = 2 picks the last colour, and sliceT is 0.5, halfway to
            // the first colour.
            int colIndex = (int)(Math.Floor(s.totalSeconds / s.configuration.Size1.Value) % s.configuration.Colors.Count);
            double sliceT = (s.totalSeconds % s.configuration.Size1.Value) / s.configuration.Size1.Value;
            if (!s.configuration.Toggle1.Value)
                sliceT = 0;

            Configuration.AnimationColor color1 = s.configuration.Colors.ValueAt(colIndex);
            // The modulo makes the last colour blend into the first.
            Configuration.AnimationColor color2 = s.configuration.Colors.ValueAt((colIndex + 1) % s.configuration.Colors.Count);
            Color WPFColor = mix(color1.Color, color2.Color, sliceT);
            // Only R, G and B are carried over, so the cleared frame is fully opaque.
            System.Drawing.Color color = System.Drawing.Color.FromArgb(WPFColor.R, WPFColor.G, WPFColor.B);
            s.graphics.Clear(color);
        }

        Color mix(Color a, Color b, double pos)
        {
            return Color.FromRgb(lerp(a.R, b.R, pos), lerp(a.G, b.G, pos), lerp(a.B, b.B, pos));
        }

        byte lerp(byte a, byte b, double pos)
        {
            // Adding 0.5 before the cast rounds to the nearest value: halfway between 0 and 255
            // gives 128.
            return (byte)(a * (1 - pos) + b * pos + 0.5);
        }
    }
}
