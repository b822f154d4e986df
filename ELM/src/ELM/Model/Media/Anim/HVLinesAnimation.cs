/*
 * Draws a crosshair of one vertical and one horizontal bar in the first configured color on a
 * black frame. The two bars follow sine curves a quarter cycle apart, so their crossing point
 * traces an ellipse across the frame once per cycle. initConfiguration exposes the bar thickness
 * as Size1 and a single color, and render reads both again on every call without keeping any state
 * of its own.
 */
using ELM.View;
using System;
using System.Windows.Media;

namespace ELM.Model.Media.Anim
{
    public class HVLinesAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.hvlines; } }

        public string PrettyName { get { return "Cross hair"; } }

        public void initConfiguration(Configuration config)
        {
            config.Size1 = new Configuration.DoubleProperty
            {
                DisplayName = new LocalizedString("Line Width", "Larghezza linea"),
                Min = 0.0,
                Max = 0.5,
                DefaultValue = 0.1
            };
            config.Colors.IsEnabled = true;
            config.Colors.NeedToUpdateThumbnail = true;
            config.Colors.MinCount = 1;
            config.Colors.MaxCount = 1;
            config.Colors.DisplayName = new LocalizedString("Line Color", "Colore linea");
            config.Colors.Values = new Configuration.AnimationColor[] {
                new Configuration.AnimationColor(Colors.White)
            };
            config.ApplyFirstColorToThumbnail = true;
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            s.graphics.Clear(System.Drawing.Color.Black);

            // Height-based thickness, at least 1 px; e.g. height 200 and Size1 0.1 give 20 px.
            var hlineWidth = (int)Math.Max(1.0, s.height * s.configuration.Size1.Value);
            // Both bars use this value, so the height-based figure above only caps it; e.g. on a
            // 100x200 frame with Size1 0.1 the bars are 10 px, not 20.
            var vlineWidth = Math.Min((int)Math.Max(1.0, s.width * s.configuration.Size1.Value), hlineWidth);

            // At pos 0 the vertical bar is at the left edge (sin -π/2 gives 0) and it reaches the
            // right edge at pos 0.5, while vpos is already 0.5 at pos 0.
            var hpos = (Math.Sin((pos - 0.25) * 2.0 * Math.PI) + 1) / 2;
            var vpos = (Math.Sin(pos * 2.0 * Math.PI) + 1) / 2;

            // Subtracting the thickness keeps the bar inside the frame at the far end; e.g. width
            // 300, thickness 20, hpos 1 gives x 280.
            var x = (int)Math.Round((s.width - vlineWidth) * hpos);
            var y = (int)Math.Round((s.height - vlineWidth) * vpos);

            s.brush.Color = s.configuration.Colors.ValueAt(0).GDIColor;
            s.graphics.FillRectangle(s.brush, x, 0, vlineWidth, s.height);
            s.graphics.FillRectangle(s.brush, 0, y, s.width, vlineWidth);
        }
    }
}
