/*
 * Sweeps a full-height bar horizontally across a black frame, with a gradient trail that fades to
 * black behind or ahead of it. The public render rebuilds two cached gradient brushes when the
 * color or the Size2 trail size changes or none exist yet. It then clears the frame and calls the
 * private render once, or twice in bounce mode with a single direction, drawing two copies one
 * frame width apart. In the both direction the bar swings back and forth on a sine, and the trail
 * shrinks to nothing at each turn.
 */
using ELM.View;
using System.Drawing;
using System.Drawing.Drawing2D;
using System;

namespace ELM.Model.Media.Anim
{
    public class HorizontalLineAnimation : Animation
    {
        /// <summary>
        /// Gradient from the line color at 0 to black at the trail length, drawn to the right of
        /// the bar; the forward brush below runs the other way and is drawn to its left.
        /// </summary>
        private LinearGradientBrush m_trailBrushBackward;
        private LinearGradientBrush m_trailBrushForward;
        /// <summary>
        /// Size2 value the current brushes were built for; it also seeds the Size2 default in
        /// initConfiguration.
        /// </summary>
        private double m_trailSize = 0.3;
        private Color m_lastColor;

        public HorizontalLineAnimation() { }

        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.hline; } }

        public string PrettyName { get { return "Horizontal Las"; } }

        public enum EMoveType
        {
            mirror,
            restart
        }

        public void initConfiguration(Configuration config)
        {
            config.Size1 = new Configuration.DoubleProperty
            {
                DisplayName = new LocalizedString("Line Width", "Larghezza linea"),
                Min = 0.0,
                Max = 0.5,
                DefaultValue = 0.05
            };

            config.Size2 = new Configuration.DoubleProperty
            {
                DisplayName = new LocalizedString("Trail Size", "Grandezza scia"),
                Min = 0.0,
                Max = 1.0,
                DefaultValue = m_trailSize
            };


            config.Direction.IsEnabled = true;
            config.Direction.Value = Configuration.EDirection.both;

            config.Toggle1.IsEnabled = true;
            config.Toggle1.DisplayName = new LocalizedString("Bounce", "Rimbalzo");

            config.MaxWidthOrHeight = 8000;
            config.NoHeight = true;

            config.Colors.IsEnabled = true;
            config.Colors.NeedToUpdateThumbnail = true;
            config.Colors.MinCount = 1;
            config.Colors.MaxCount = 1;
            config.Colors.DisplayName = new LocalizedString("Line Color", "Colore linea");
            config.Colors.Values = new Configuration.AnimationColor[] {
                new Configuration.AnimationColor(System.Windows.Media.Colors.White)
            };
            config.ApplyFirstColorToThumbnail = true;
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            var bounce = s.configuration.Toggle1.Value;
            // Trail length in pixels; e.g. width 1000 and Size2 0.3 give 300.
            var trail = Math.Max(0, s.width * s.configuration.Size2.Value);

            var color = s.configuration.Colors.ValueAt(0).GDIColor;
            if (color != m_lastColor || m_trailBrushBackward == null || m_trailSize != s.configuration.Size2.Value)
            {
                // Below one pixel the brushes are not rebuilt, and the private render then draws
                // no trail because its integer trail length truncates to 0.
                if (trail >= 1)
                {
                    m_trailBrushBackward?.Dispose();
                    m_trailBrushForward?.Dispose();
                    m_trailSize = s.configuration.Size2.Value;
                    m_trailBrushBackward = new LinearGradientBrush(new System.Drawing.Point(0, 0), new System.Drawing.Point((int)trail, 0), color, Color.Black) { WrapMode = WrapMode.TileFlipX };
                    m_trailBrushForward = new LinearGradientBrush(new System.Drawing.Point(0, 0), new System.Drawing.Point((int)trail, 0), Color.Black, color) { WrapMode = WrapMode.TileFlipX };
                    m_lastColor = color;
                }
            }

            s.graphics.Clear(Color.Black);

            if (bounce && s.configuration.Direction.Value != Configuration.EDirection.both)
            {
                var pos1 = pos;
                var pos2 = pos + 1.0;

                if (s.configuration.Direction.Value == Configuration.EDirection.left)
                {
                    // Moving left runs the primary copy from 1 + Size1 down; e.g. Size1 0.05 and
                    // pos 0 give pos1 1.05 and pos2 0.05.
                    pos1 = 1.0 - pos + s.configuration.Size1.Value;
                    pos2 = pos1 - 1;
                }

                // The second copy is drawn first, so the primary copy paints over it where they
                // overlap.
                render(pos2, trail, s);
                render(pos1, trail, s);
            }
            else
            {
                render(pos, trail, s);
            }
        }

        /// <summary>
        /// a is the full trail length in pixels, computed by the public render.
        /// </summary>
        private void render(double pos, double a, AnimationMediaSource.Settings settings)
        {
            var bounce = settings.configuration.Toggle1.Value;

            var lineWidth = (int)Math.Max(1.0, settings.width * settings.configuration.Size1.Value);
            // In both mode the scale is the sine of pos taken modulo 0.5, so it is 0 at the
            // turning points and 1 at pos 0.25 and 0.75; e.g. pos 0.6 gives about 0.59.
            var scale = settings.configuration.Direction.Value == Configuration.EDirection.both ? (float)Math.Sin((pos - (pos < 0.5 ? 0.0 : 0.5)) * 2.0 * Math.PI) : 1;
            var trail = (int)(a * scale);

            var newPos = pos;
            // One pixel expressed as a fraction of the width.
            var epsilon = 1.0 / settings.width;

            // Size1 rounded down to a whole number of pixels, used as the lowest start of the
            // swing.
            var startPoint = (int)(settings.configuration.Size1.Value / epsilon)*epsilon;

            switch (settings.configuration.Direction.RawValue)
            {
                case Configuration.EDirection.right:
                    // The end of the range passes the right edge by the bar and trail widths, so
                    // both can leave the frame.
                    newPos = Constants.scale(pos, 0, 1, epsilon, 1 + settings.configuration.Size1.Value+ settings.configuration.Size2.Value + epsilon);
                    break;
                case Configuration.EDirection.left:
                    newPos = Constants.scale(pos, 0, 1, 1 + settings.configuration.Size1.Value + epsilon, -settings.configuration.Size2.Value + epsilon);
                    break;
                default:
                    newPos = Constants.scale((Math.Sin((pos - 0.25) * 2.0 * Math.PI) + 1) / 2, 0, 1, Math.Max(startPoint,epsilon), 1 + epsilon); //We need to cover a bit more than 1
                    break;
            }

            // In bounce mode the public render has already offset the positions, so they are used
            // unchanged.
            if (bounce && settings.configuration.Direction.Value != Configuration.EDirection.both)
            {
                newPos = pos;
            }

            int startX = 0;

            if (settings.configuration.Direction.Value == Configuration.EDirection.both)
            {
                startX = (int)Constants.restrainValue(settings.width * newPos - lineWidth, 0, settings.width - lineWidth);
            }
            else
            {
                // Outside both mode startX is not bounded, so the bar can slide partly or fully
                // off either edge.
                startX = (int)Math.Floor(settings.width * newPos - lineWidth);
            }

            if (trail > 0)
            {
                // The forward trail goes to the left of the bar, which is the side it has come
                // from when moving right or in the first half of a swing.
                if (settings.configuration.Direction.Value == Configuration.EDirection.right || (settings.configuration.Direction.Value == Configuration.EDirection.both && pos < 0.5))
                {
                    // Moving the brush origin to the trail start aligns the gradient with the
                    // rectangle, and scaling compresses it to the shortened trail; the reset stops
                    // transforms piling up across calls.
                    m_trailBrushForward.TranslateTransform(startX - trail, 0);
                    m_trailBrushForward.ScaleTransform(scale, 1);
                    settings.graphics.FillRectangle(m_trailBrushForward, startX - trail, 0, trail, settings.height);
                    m_trailBrushForward.ResetTransform();
                }
                else
                {
                    m_trailBrushBackward.TranslateTransform(startX + lineWidth, 0);
                    m_trailBrushBackward.ScaleTransform(scale, 1);
                    settings.graphics.FillRectangle(m_trailBrushBackward, startX + lineWidth, 0, trail, settings.height);
                    m_trailBrushBackward.ResetTransform();
                }
            }

            settings.brush.Color = settings.configuration.Colors.ValueAt(0).GDIColor;
            settings.graphics.FillRectangle(settings.brush, startX, 0, lineWidth, settings.height);
        }
    }
}
