/*
 * Simulates bursts of fading circles at random spots. Each particle waits through a random delay,
 * then grows quickly at a slowing rate, holds full opacity for a short sustain time and fades.
 * Once nearly transparent it respawns elsewhere with fresh timings, and later a fresh colour.
 * render owns the particle array and a translucent brush, rebuilds the particles when the count
 * changes or playback reports a reset, and draws each visible particle with alpha taken from its
 * opacity.
 */
using System;
using System.Drawing;
using ELM.View;

namespace ELM.Model.Media.Anim
{
    public class FireworksAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.fireworks; } }
        public string PrettyName { get { return Constants.AnimationFireworksTitle; } }

        public void initConfiguration(Configuration config)
        {
            config.NbItems = new Configuration.IntProperty() { DisplayName = new LocalizedString(Constants.AnimationFireworksParticlesLabel, Constants.AnimationFireworksParticlesTooltip), Min = 5, Max = 200, Value = m_count };
            config.Size1 = new Configuration.DoubleProperty() { DisplayName = new LocalizedString(Constants.AnimationCommonSizeLabel, Constants.AnimationCommonSizeTooltip), Min = 0.1, Max = 2.0, DefaultValue = 1.0 };
            config.Colors.IsEnabled = true;
            config.Colors.NeedToUpdateThumbnail = false;
            config.Colors.MinCount = 1;
            config.Colors.MaxCount = 20;
            config.Colors.Values = new Configuration.AnimationColor[] { new Configuration.AnimationColor(System.Windows.Media.Colors.Red), new Configuration.AnimationColor(System.Windows.Media.Colors.Orange), new Configuration.AnimationColor(System.Windows.Media.Colors.Yellow), new Configuration.AnimationColor(0, 255, 0), new Configuration.AnimationColor(System.Windows.Media.Colors.Blue), new Configuration.AnimationColor(System.Windows.Media.Colors.Violet) };
            config.Colors.CanMove = false;
            config.TimeOffset.IsEnabled = false;
        }

        public void render(double pos, int tick, AnimationMediaSource.Settings s)
        {
            // Each particle captures the frame size when it is created, so a new size is only
            // picked up when this rebuild happens.
            if (m_particles == null || m_particles.Length != s.configuration.NbItems.Value || s.hasResetted)
            {
                m_count = s.configuration.NbItems.Value;
                selectNewParticles(m_count, s.width, s.height);
            }
            // Set once together with the brush: SourceOver blending lets the partial alpha below
            // mix with what is already drawn.
            if (m_brush == null)
            {
                m_brush = new SolidBrush(s.brush.Color);
                s.graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            }

            s.graphics.Clear(s.backBrush.Color);

            foreach (var p in m_particles)
            {
                p.evaluate(s.deltaSeconds);
                // Particles still in their negative-size delay are skipped.
                if (p.CurSize <= 0)
                    continue;

                // ColorIndex is drawn from 0–999 and reduced here, so changing the colour list
                // recolours live particles without touching them.
                int colIndex = p.ColorIndex % s.configuration.Colors.Count;
                Configuration.AnimationColor animCol = s.configuration.Colors.ValueAt(colIndex);
                // Adding 0.5 rounds the opacity to the nearest alpha step.
                m_brush.Color = Color.FromArgb((int)(p.Opacity * 255 + 0.5), animCol.GDIColor);
                float particleSize = p.CurSize * (float)s.configuration.Size1.Value;

                s.graphics.FillEllipse(m_brush, p.Pos.X - particleSize / 2, p.Pos.Y - particleSize / 2, particleSize, particleSize);
            }
        }

        private void selectNewParticles(int count, int width, int height)
        {
            m_particles = new Particle[count];
            for (int i = 0; i < m_particles.Length; ++i)
                m_particles[i] = new Particle(m_rnd, width, height);
        }

        private Particle[] m_particles;
        private SolidBrush m_brush;
        private int m_count = 20;
        private Random m_rnd = new Random();

        /// <summary>
        /// All timings are in seconds, and all sizes are in pixels of the frame given at
        /// construction.
        /// </summary>
        class Particle
        {
            private int m_width;
            private int m_height;
            private Random m_rnd;
            private double m_speed;
            private double m_opacityDecayRate; // amount of opacity diminution per second
            private double m_sustainTime; // nb seconds before start opacity diminution
            private bool m_needToSelectNewColor = true;

            public PointF Pos { get; private set; }
            public int ColorIndex { get; private set; }
            public float CurSize { get; private set; }
            public double Opacity { get; private set; }

            public Particle(Random rnd, int width, int height)
            {
                m_rnd = rnd;
                m_width = width;
                m_height = height;
            }

            public void evaluate(double secs)
            {
                // Opacity starts at its default of 0, so the first call only places the particle.
                // The same path respawns faded particles and marks the colour to be chosen again
                // once the particle becomes visible.
                if (Opacity < 0.05) // need resetting
                {
                    selectNewPos();
                    m_needToSelectNewColor = true;
                    return;
                }

                int smallDimension = Math.Min(m_width, m_height);

                // During the delay the speed stays constant, so CurSize climbs from as low as
                // −5×speed up to 0 in at most 5 seconds.
                CurSize += (float)(m_speed * secs);
                if (CurSize > 0)
                {
                    if (m_needToSelectNewColor)
                    {
                        selectNewColor();
                        m_needToSelectNewColor = false;
                    }

                    // Each frame multiplies speed by (1 − 2·secs) and floors it at 1 + 1% of the
                    // shorter side. With a 360-pixel side, speed starts at 721 and bottoms out at
                    // 4.6 pixels per second.
                    m_speed = m_speed * (1 - 2 * secs); // deceleration
                    m_speed = Math.Max(1 + 0.01 * smallDimension, m_speed);

                    m_sustainTime -= secs;
                    // Decay is multiplicative per frame and kept within 0 and 1. With a rate of 7,
                    // any frame of 1/7 second or longer drops opacity to zero at once.
                    if (m_sustainTime <= 0)
                        Opacity = Constants.restrainValue(Opacity * (1 - m_opacityDecayRate * secs), 0, 1);
                }
            }

            private void selectNewPos()
            {
                int smallDimension = Math.Min(m_width, m_height);
                // The position is truncated to whole pixels.
                Pos = new PointF(((int)(m_rnd.NextDouble() * m_width)), ((int)(m_rnd.NextDouble() * m_height)));
                m_speed = 1 + 2 * smallDimension;
                CurSize = (float)Constants.scale(m_rnd.NextDouble(), 0, 1, -m_speed * 5, 0);
                Opacity = 1;
                m_opacityDecayRate = Constants.scale(m_rnd.NextDouble(), 0, 1, 4, 7);
                // Squaring the draw favours short sustain times within the 0.3–1.0 second bounds.
                m_sustainTime = Constants.scale(Math.Pow(m_rnd.NextDouble(), 2), 0, 1, 0.3, 1.0);
            }

            private void selectNewColor()
            {
                ColorIndex = m_rnd.Next(0, 1000);
            }
        }
    }
}
