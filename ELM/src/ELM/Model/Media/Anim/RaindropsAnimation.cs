/*
 * Draws drops that fall across the frame, each dragging a trail that fades from the configured
 * color to the background. There is one particle per column. Particle positions are fractions of
 * the fall axis, and the columns are spread across the other axis. render swaps width and height
 * for left and right, so the same drawing code serves both axes. It rebuilds the particles when
 * the configured count changes and rebuilds the trail brush when color, trail length or direction
 * changes. Up and left are drawn like down and right on a canvas rotated 180 degrees about its
 * centre.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace ELM.Model.Media.Anim
{
    public class RaindropsAnimation : Animation
    {
        private int m_count = 50;
        /// <summary>
        /// m_trailSize, m_direction and m_lastColor hold the values the current m_trailBrush was
        /// built from, so render can tell when the brush is stale.
        /// </summary>
        private double m_trailSize = 0.5;
        private Configuration.EDirection m_direction = Configuration.EDirection.down;
        private LinearGradientBrush m_trailBrush;
        private Color m_lastColor;

        /// <summary>
        /// One drop. pos.X is its column index and pos.Y its fraction along the fall axis, which
        /// may pass 1 while the trail leaves the frame. direction.Y is its speed in fall-axis
        /// lengths per second.
        /// </summary>
        private class Particle
        {
            public PointF pos;
            public PointF direction;
            private Random m_rnd;

            public Particle(Random rnd, float scale)
            {
                m_rnd = rnd;
                // The scale argument is stored as X, so the column is fixed for the particle's
                // life. The start height is random in [0,1) so the drops do not move in step.
                pos = new PointF(scale, (float)rnd.NextDouble());
                selectNewSpeed();
            }

            public void evaluate(double delta, double size)
            {
                pos.Y += (float)(direction.Y * delta);
                // The speed grows by a factor of (1 + 0.9 * delta) each frame, so drops
                // accelerate. At delta 0.05 the speed rises 4.5% per frame.
                direction.Y = direction.Y * (float)(1 + 0.9 * delta);
                // The drop wraps only once its head is past 1 + size. The trail is size long, so
                // it leaves the frame completely before the drop restarts at the top with a new
                // speed.
                if (pos.Y > 1 + size)
                {
                    pos.Y = 0;
                    selectNewSpeed();
                }
            }

            private void selectNewSpeed()
            {
                // The speed is 0.92 times a random value floored at 0.1, so drops start between
                // 0.092 and 0.92 fall lengths per second.
                direction = new PointF(0, (float)(23 * Math.Max(m_rnd.NextDouble(), 0.1) * 0.04));
            }

        }

        private Particle[] m_particles;
        private Random m_rnd = new Random();

        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.raindrops; } }
        public string PrettyName { get { return "Raindrops"; } }

        public void initConfiguration(Configuration config)
        {
            config.NbItems = new Configuration.IntProperty()
            {
                DisplayName = new View.LocalizedString("Properties:Animation:RaindropsCount"),
                Min = 1,
                Max = 200,
                Value = m_count
            };
            config.NbItems.NeedToUpdateThumbnail = true;
            config.Size1 = new Configuration.DoubleProperty()
            {
                DisplayName = new View.LocalizedString("Properties:Animation:CommonLength"),
                Min = 0,
                Max = 1,
                Value = 0.5
            };
            config.Direction.IsEnabled = true;
            config.Direction.Values = View.LocalizedEnumExt.ToLocalized<Configuration.EDirection>(new Configuration.EDirection[]
            {
                Configuration.EDirection.right,
                Configuration.EDirection.left,
                Configuration.EDirection.up,
                Configuration.EDirection.down
            });
            config.Direction.Value = (View.LocalizedEnum<Configuration.EDirection>)Configuration.EDirection.down;
            config.Direction.NeedToUpdateThumbnail = true;
            config.Colors.IsEnabled = true;
            config.Colors.NeedToUpdateThumbnail = true;
            config.Colors.MinCount = 1;
            config.Colors.MaxCount = 1;
            config.Colors.DisplayName = new View.LocalizedString("Common:Tail color");
            config.Colors.Values = new Configuration.AnimationColor[]
            {
                new Configuration.AnimationColor(System.Windows.Media.Colors.White)
            };
            config.ApplyFirstColorToThumbnail = true;
            config.TimeOffset.IsEnabled = false;

        }

        public void render(double pos, int tick, AnimationMediaSource.Settings s)
        {
            // dims is the cross axis, which is split into columns, and lineWidth is the fall axis.
            // For left and right the two are swapped so the rest of the method stays the same.
            int dims = s.width;
            int lineWidth = s.height;

            if (s.configuration.Direction.Value == Configuration.EDirection.left ||
                s.configuration.Direction.Value == Configuration.EDirection.right)
            {
                Constants.swap(ref dims, ref lineWidth);
            }

            // The trail length in pixels is at least 1. For example, a fall axis of 100 px and
            // Size1 0.5 give 50 px.
            float width = (float)Math.Max(1, lineWidth * s.configuration.Size1.Value);
            // A count change rebuilds every particle, so all drops restart at new random heights.
            if (m_particles == null || m_particles.Length != s.configuration.NbItems.Value)
            {
                m_count = s.configuration.NbItems.Value;
                selectNewParticles(m_count);
            }

            var color = s.configuration.Colors.ValueAt(0).GDIColor;

            //create a brush for the rainworm trail
            if (color != m_lastColor ||
                m_trailBrush == null ||
                s.configuration.Size1.Value != m_trailSize ||
                m_direction != s.configuration.Direction.Value)
            {
                m_trailSize = s.configuration.Size1.Value;
                m_trailBrush?.Dispose();

                m_trailBrush = new LinearGradientBrush(new PointF(0, 0), new PointF(width + 0.5f, 0),
                color, Color.Black);

                ColorBlend blend = new ColorBlend();
                // Solid color covers the first 10% of the trail, then it fades to the background
                // color.
                blend.Positions = new[] { 0, 0.1f, 1 };
                blend.Colors = new[] { color, color, s.backBrush.Color };
                m_trailBrush.InterpolationColors = blend;
            }


            m_direction = (Configuration.EDirection)s.configuration.Direction.Value;
            m_lastColor = color;

            // Column thickness is the cross axis divided by the particle count, at least 1 px. For
            // example, 200 px and 50 drops give 4 px columns.
            float thickness = (float)Math.Max(1, ((double)dims) / m_particles.Length);

            s.graphics.Clear(s.backBrush.Color);
            Matrix matrix = null;
            // Only up and left need the rotated canvas. The transform is cleared after the loop so
            // later drawing on the shared graphics is unaffected.
            if (m_direction == Configuration.EDirection.up || m_direction == Configuration.EDirection.left)
            {
                matrix = new Matrix();
                if (m_direction == Configuration.EDirection.left)
                {
                    matrix.RotateAt(180, new PointF(lineWidth / 2f, dims / 2f));
                }
                else if (m_direction == Configuration.EDirection.up)
                {
                    matrix.RotateAt(180, new PointF(dims / 2, lineWidth / 2));
                }

                s.graphics.Transform = matrix;
            }

            foreach (var part in m_particles)
            {
                part.evaluate(s.deltaSeconds, m_trailSize);

                if (m_direction == Configuration.EDirection.down || m_direction == Configuration.EDirection.up)
                {
                    // The brush moves to the drop's head and turns 270 degrees, so the solid end
                    // sits at the head and the fade runs back along the trail.
                    m_trailBrush.TranslateTransform(0, part.pos.Y * lineWidth);
                    m_trailBrush.RotateTransform(270);

                    s.graphics.FillRectangle(m_trailBrush,
                     new RectangleF(part.pos.X * thickness, part.pos.Y * lineWidth - width, thickness, width));
                }
                else
                {
                    // In the horizontal case a 180 degree turn makes the gradient fade leftwards
                    // behind the head.
                    m_trailBrush.TranslateTransform(part.pos.Y * lineWidth, 0);
                    m_trailBrush.RotateTransform(180);

                    s.graphics.FillRectangle(m_trailBrush,
                     new RectangleF(part.pos.Y * lineWidth - width, part.pos.X * thickness,
                     width, thickness));
                }

                // Resetting after each drop lets the next translation start from identity rather
                // than add up.
                m_trailBrush.ResetTransform();


            }
            if (matrix != null)
            {
                s.graphics.ResetTransform();
            }

        }

        private void selectNewParticles(int count)
        {
            m_particles = new Particle[count];
            for (int i = 0; i < m_particles.Length; ++i)
            {
                // The loop index becomes the column, so particle i is drawn at i * thickness.
                m_particles[i] = new Particle(m_rnd, i);
            }
        }
    }
}
