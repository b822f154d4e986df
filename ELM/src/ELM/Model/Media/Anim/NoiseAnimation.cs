/*
 * Scatters random squares or circles of the configured color over a frame cleared to the
 * background color. A new pattern is drawn only after enough ticks have passed, set by Size4;
 * calls in between draw nothing and leave the last pattern in place. Size1 sets how many dots are
 * drawn, Size3 their size and Size2 how far their brightness may randomly drop. One SolidBrush is
 * created once and recolored as needed.
 */
using ELM.View;
using System.Drawing;
using System;

namespace ELM.Model.Media.Anim
{
    public class NoiseAnimation : Animation
    {
        private Random m_rand = new System.Random();

        /// <summary>
        /// Tick of the last redraw, compared with the current tick to pace redraws.
        /// </summary>
        private int m_lastStrobeTick;
        private SolidBrush m_noiseBrush;

        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.noise; } }
        public string PrettyName { get { return "Noise"; } }

        public void initConfiguration(Configuration config)
        {
            config.Size1 = new Configuration.DoubleProperty
            {
                DisplayName = new LocalizedString("Amount", "Quantità"),
                Min = 1,
                Max = 10,
                DefaultValue = 5.5
            };
            config.Size2 = new Configuration.DoubleProperty
            {
                DisplayName = new LocalizedString("Fade", "Dissolvenza"),
                Min = 0,
                Max = 0.95,
                DefaultValue = 0.5
            };
            config.Size3 = new Configuration.DoubleProperty
            {
                DisplayName = new LocalizedString("Size (px)", "Grandezza (px)"),
                Min = 0,
                Max = 1,
                DefaultValue = 0.12
            };
            config.Size4 = new Configuration.DoubleProperty
            {
                DisplayName = new LocalizedString("Speed", "Velocità"),
                Min = 0,
                Max = 1,
                DefaultValue = 1
            };
            config.Speed.IsEnabled = false;

            config.Shape.IsEnabled = true;
            config.Shape.Value = Configuration.EShape.square;

            config.MaxWidthOrHeight = 500;

            config.Colors.IsEnabled = true;
            config.Colors.NeedToUpdateThumbnail = true;
            config.Colors.MinCount = 1;
            config.Colors.MaxCount = 1;
            config.Colors.DisplayName = new LocalizedString("Color", "Colore");
            config.Colors.Values = new Configuration.AnimationColor[] { new Configuration.AnimationColor(
                System.Windows.Media.Colors.White)
            };
            config.ApplyFirstColorToThumbnail = true;
        }

        public void render(double pos, int tick, AnimationMediaSource.Settings s)
        {
            var color = s.configuration.Colors.ValueAt(0).GDIColor;

            // Created once; its color is set again below, so later color changes still take
            // effect.
            if (m_noiseBrush == null) m_noiseBrush = new SolidBrush(color);

            // Ticks between redraws, bounded to 0..100; e.g. playRate 1 and Size4 0.5 give 20, and
            // Size4 1 gives 0, so every call redraws.
            int strobeInterval = (int)Constants.restrainValue(40 / s.playRate * (1 - s.configuration.Size4.Value), 0, 100);
            // Math.Abs means a tick counter that jumps backwards also triggers a redraw.
            if (Math.Abs(tick - m_lastStrobeTick) >= strobeInterval)
            {
                m_lastStrobeTick = tick;
                // Lowest dot brightness out of 255; e.g. Size2 0.5 gives 127, and Size2 0 gives
                // 255, so every dot gets the full color.
                var fade = (byte)((1 - s.configuration.Size2.Value) * 255);
                s.graphics.Clear(s.backBrush.Color);
                if (fade == 255) m_noiseBrush.Color = color;
                // Size3's 0..1 range maps to dot sizes of 1 to 50 px.
                int size = (int)Constants.scale(s.configuration.Size3.Value, 0.0, 1.0, 1, 50);
                int sizeOver2 = size / 2;
                // Size1's range maps to between 10 and 3600 dots per redraw.
                for (int i = 0, t = (int)Constants.scale(s.configuration.Size1.Value, s.configuration.Size1.Min, s.configuration.Size1.Max, 10, 3600); i < t; i++)
                {
                    int x = m_rand.Next(s.width);
                    int y = m_rand.Next(s.height);
                    if (fade != 255)
                    {
                        // Random.Next excludes its upper bound, so v runs from fade to 254; each
                        // channel is scaled by v/255, e.g. v 127 turns white into gray 127.
                        var v = (byte)m_rand.Next(fade, 255);
                        m_noiseBrush.Color = Color.FromArgb((v * color.R) / 255, (v * color.G) / 255, (v * color.B) / 255);
                    }

                    // Subtracting half the size centers the dot on the random point.
                    if (s.configuration.Shape.Value == Configuration.EShape.square)
                        s.graphics.FillRectangle(m_noiseBrush, x - sizeOver2, y - sizeOver2, size, size);
                    else
                        s.graphics.FillEllipse(m_noiseBrush, x - sizeOver2, y - sizeOver2, size, size);
                }
            }
        }
    }
}
