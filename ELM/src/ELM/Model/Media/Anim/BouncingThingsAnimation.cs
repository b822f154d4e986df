/*
 * Draws a set of shapes that drift at their own speeds and bounce off the frame edges.
 * initConfiguration exposes the item count, size, shape and a single foreground colour. On each
 * frame, render keeps the particle array in step with the configured count, moves every particle
 * by the frame's elapsed seconds, clears to the background and draws each particle in the chosen
 * shape. Particle positions live in a 0–1 unit square and become pixels only at draw time.
 */
using System;
using System.Drawing;
using System.Linq;
using ELM.View;

namespace ELM.Model.Media.Anim
{
    public class BouncingThingsAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.bouncingSquares; } }
        public string PrettyName { get { return Constants.AnimationBouncingSquaresTitle; } }

        /// <summary>
        /// Sets up the properties that render reads. The item count starts at m_count, which is 20
        /// until render replaces it with a configured value.
        /// </summary>
        public void initConfiguration(Configuration config)
        {
            config.NbItems = new Configuration.IntProperty() { DisplayName = new LocalizedString(Constants.AnimationBouncyItemCountLabel, Constants.AnimationBouncyItemCountTooltip), Min = 1, Max = 100, Value = m_count };
            config.NbItems.NeedToUpdateThumbnail = true;
            config.Size1 = new Configuration.DoubleProperty() { DisplayName = new LocalizedString(Constants.AnimationBouncySizeLabel, Constants.AnimationBouncySizeTooltip), Min = 0.01, Max = 0.8, DefaultValue = 0.1 };
            config.Shape.IsEnabled = true;
            config.Shape.Values = LocalizedEnumExt.ToLocalized(new[] { Configuration.EShape.circle, Configuration.EShape.square, Configuration.EShape.triangle, Configuration.EShape.diamond });
            config.Shape.Value = Configuration.EShape.square;
            config.Shape.NeedToUpdateThumbnail = true;
            config.Colors.IsEnabled = true;
            config.Colors.NeedToUpdateThumbnail = true;
            config.Colors.MinCount = 1;
            config.Colors.MaxCount = 1;
            config.Colors.DisplayName = new LocalizedString(Constants.AnimationColorForegroundTitle, Constants.AnimationColorForegroundTooltip);
            config.Colors.Values = new Configuration.AnimationColor[] { new Configuration.AnimationColor(System.Windows.Media.Colors.White) };
            config.ApplyFirstColorToThumbnail = true;
            config.TimeOffset.IsEnabled = false;
        }

        public void render(double pos, int tick, AnimationMediaSource.Settings s)
        {
            // The array is rebuilt whenever it is missing or its length differs from the
            // configured count. Changing the count therefore restarts every particle at a fresh
            // random position, rather than adding or removing a few.
            if (m_particles == null || m_particles.Length != s.configuration.NbItems.Value)
            {
                m_count = s.configuration.NbItems.Value;
                selectNewParticles(m_count);
            }

            // Movement uses deltaSeconds, not pos or tick. With a variance factor of 1, the
            // baseSpeed term drops out and each particle moves at its own random speed.
            foreach (Particle p in m_particles)
                p.evaluate(s.deltaSeconds, 1);

            // The shape's side follows the shorter frame side and is never below one pixel: Size1
            // 0.1 on a 640×360 frame gives min(64, 36) = 36 pixels.
            int size = (int)Math.Max(1, Math.Min(s.configuration.Size1.Value * s.width, s.configuration.Size1.Value * s.height));
            s.graphics.Clear(s.backBrush.Color);
            s.brush.Color = s.configuration.Colors.ValueAt(0).GDIColor;

            // Each unit position is multiplied by (dimension − size), so a particle at 1 puts the
            // shape flush against the right or bottom edge instead of past it.
            if (s.configuration.Shape.Value == Configuration.EShape.square)
                s.graphics.FillRectangles(s.brush, m_particles.Select(p => new Rectangle((int)(p.pos.X * (s.width - size)), (int)(p.pos.Y * (s.height - size)), size, size)).ToArray());
            else if (s.configuration.Shape.Value == Configuration.EShape.circle)
            {
                foreach (Particle p in m_particles)
                    s.graphics.FillEllipse(s.brush, new Rectangle((int)(p.pos.X * (s.width - size)), (int)(p.pos.Y * (s.height - size)), size, size));
            }
            else if (s.configuration.Shape.Value == Configuration.EShape.triangle)
            {
                // One point array is reused and fully overwritten before each FillPolygon call.
                // The triangle's apex is at the top centre and its base runs along the bottom of
                // the size×size box.
                PointF[] points = new PointF[3];
                foreach (Particle p in m_particles)
                {
                    PointF corner = new PointF(p.pos.X * (s.width - size), p.pos.Y * (s.height - size));
                    points[0] = new PointF(corner.X, corner.Y + size);
                    points[1] = new PointF(corner.X + size / 2f, corner.Y);
                    points[2] = new PointF(corner.X + size, corner.Y + size);
                    s.graphics.FillPolygon(s.brush, points);
                }
            }
            else if (s.configuration.Shape.Value == Configuration.EShape.diamond)
            {
                // The diamond's four points are the midpoints of the edges of the size×size box
                // whose corner is the particle position.
                PointF[] points = new PointF[4];
                foreach (Particle p in m_particles)
                {
                    PointF corner = new PointF(p.pos.X * (s.width - size), p.pos.Y * (s.height - size));
                    points[0] = new PointF(corner.X, corner.Y + size / 2f);
                    points[1] = new PointF(corner.X + size / 2f, corner.Y);
                    points[2] = new PointF(corner.X + size, corner.Y + size / 2f);
                    points[3] = new PointF(corner.X + size / 2f, corner.Y + size);
                    s.graphics.FillPolygon(s.brush, points);
                }
            }
        }

        /// <summary>
        /// Every particle draws from the shared m_rnd, so particles created in one call get
        /// different values.
        /// </summary>
        private void selectNewParticles(int count)
        {
            m_particles = new Particle[count];
            for (int i = 0; i < m_particles.Length; ++i)
                m_particles[i] = new Particle(m_rnd);
        }


        private Particle[] m_particles;
        private int m_count = 20;
        private Random m_rnd = new Random();


        /// <summary>
        /// One moving item: a unit-square position plus, per axis, a sign of 1 or −1 and a speed in
        /// units per second.
        /// </summary>
        class Particle
        {
            public const double baseSpeed = 0.4;

            public PointF pos;
            public int m_directionX;
            public int m_directionY;
            public float speedVarianceX;
            public float speedVarianceY;

            /// <summary>
            /// Each axis speed is scaled from a 0–1 draw into the 0.10666…–0.64 bounds given. Each
            /// direction is a coin flip.
            /// </summary>
            public Particle(Random rnd)
            {
                pos = new PointF((float)rnd.NextDouble(), (float)rnd.NextDouble());
                speedVarianceX = (float)Constants.scale(rnd.NextDouble(), 0, 1, 0.10666666666666667, 0.64);
                speedVarianceY = (float)Constants.scale(rnd.NextDouble(), 0, 1, 0.10666666666666667, 0.64);
                m_directionX = rnd.NextDouble() < 0.5 ? 1 : -1;
                m_directionY = rnd.NextDouble() < 0.5 ? 1 : -1;
            }

            /// <summary>
            /// Speed per axis is a blend: baseSpeed weighted by (1 − factor) plus the particle's
            /// own speed weighted by factor. For example, speedVarianceX 0.3 at factor 1 with
            /// deltaSeconds 0.04 moves X by 0.012.
            /// </summary>
            public void evaluate(double deltaSeconds, double speedVarianceFactor)
            {
                pos.X += (float)(m_directionX * (baseSpeed * (1 - speedVarianceFactor) + (speedVarianceX*speedVarianceFactor)) * deltaSeconds);
                pos.Y += (float)(m_directionY * (baseSpeed * (1 - speedVarianceFactor) + speedVarianceY*speedVarianceFactor) * deltaSeconds);

                // When a coordinate leaves the unit range, it is clamped to the edge and its
                // direction flips, so any overshoot is dropped rather than reflected. X and Y are
                // checked separately, so a particle can bounce on both axes in one step.
                if (pos.X < 0)
                {
                    pos.X = 0;
                    m_directionX = -m_directionX;
                }
                else if (pos.X > 1)
                {
                    pos.X = 1;
                    m_directionX = -m_directionX;
                }

                if (pos.Y < 0)
                {
                    pos.Y = 0;
                    m_directionY = -m_directionY;
                }
                else if (pos.Y > 1)
                {
                    pos.Y = 1;
                    m_directionY = -m_directionY;
                }
            }
        }
    }
}
