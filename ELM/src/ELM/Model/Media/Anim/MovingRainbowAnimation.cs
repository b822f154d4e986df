/*
 * Fills the frame with a tiled gradient through all configured colors and moves it by translation
 * or rotation according to the chosen direction. The gradient brush is cached and rebuilt only
 * when the direction or the color list's update counter changes. Each call stretches the brush by
 * Size1, applies the motion for the current time, fills the frame, and resets the brush transform.
 * Motion is driven by s.totalSeconds, and the pos argument is overwritten.
 */
using ELM.View;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System;

namespace ELM.Model.Media.Anim
{
    public class MovingRainbowAnimation : Animation
    {
        /// <summary>
        /// Starts at random, the configured default, but the null brush forces the first build in
        /// any case.
        /// </summary>
        private Configuration.EDirection m_direction = Configuration.EDirection.random;
        /// <summary>
        /// Colors.UpdateCounter as of the last build; a different value means the colors have
        /// changed.
        /// </summary>
        private long m_colorsUpdateCounter;
        private LinearGradientBrush m_gradientBrush;

        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.movingRainbow; } }

        public string PrettyName { get { return "Moving Rainbow"; } }

        public void initConfiguration(Configuration config)
        {
            config.Size1 = new Configuration.DoubleProperty
            {
                DisplayName = new LocalizedString("Stripes", "Strisce"),
                Min = 0.1,
                Max = 10.0,
                DefaultValue = 1.0
            };

            config.Direction.IsEnabled = true;
            config.Direction.Values = new Configuration.EDirection[] { Configuration.EDirection.right, Configuration.EDirection.left, Configuration.EDirection.up, Configuration.EDirection.down, Configuration.EDirection.rotate, Configuration.EDirection.random }.ToLocalized();
            config.Direction.Value = Configuration.EDirection.random;
            config.Direction.NeedToUpdateThumbnail = true;

            config.Colors.IsEnabled = true;
            config.Colors.NeedToUpdateThumbnail = true;
            config.Colors.MinCount = 2;
            config.Colors.MaxCount = 20;

            config.Colors.Values = new Configuration.AnimationColor[] {
                new Configuration.AnimationColor(System.Windows.Media.Colors.Red),
                new Configuration.AnimationColor(System.Windows.Media.Colors.Orange),
                new Configuration.AnimationColor(System.Windows.Media.Colors.Yellow),
                new Configuration.AnimationColor(0, 255, 0),
                new Configuration.AnimationColor(System.Windows.Media.Colors.Blue),
                new Configuration.AnimationColor(System.Windows.Media.Colors.Violet)
            };

            config.TimeOffset.IsEnabled = false;
        }

        public void render(double pos, int tick, AnimationMediaSource.Settings s)
        {
            if (m_gradientBrush == null || m_direction != s.configuration.Direction.Value || m_colorsUpdateCounter != s.configuration.Colors.UpdateCounter)
            {
                IEnumerable<Configuration.AnimationColor> colors = s.configuration.Colors.Values;
                m_direction = s.configuration.Direction.Value;
                m_gradientBrush?.Dispose();

                // Length of one gradient period: the width for horizontal motion, the height for
                // up and down, and the longer side for rotate and random.
                var width = s.width;
                switch (s.configuration.Direction.RawValue)
                {
                    case Configuration.EDirection.up:
                    case Configuration.EDirection.down:
                        width = s.height;
                        break;
                    case Configuration.EDirection.rotate:
                    case Configuration.EDirection.random:
                        width = Math.Max(s.width, s.height);
                        break;
                }

                // Both black end colors are replaced by the ColorBlend assigned below.
                m_gradientBrush = new LinearGradientBrush(new System.Drawing.Point(0, 0), new System.Drawing.Point(width, 0), Color.Black, Color.Black);

                // Right and down reverse the color order; they are the two directions whose
                // translation below is positive.
                if (m_direction == Configuration.EDirection.right || m_direction == Configuration.EDirection.down)
                    colors = colors.Reverse();

                var cb = new ColorBlend();
                var i = 0;
                var gradColors = new List<Color>();
                var gradPositions = new List<float>();
                foreach (var color in colors)
                {
                    gradColors.Add(color.GDIColor);
                    // Stops are evenly spaced; e.g. 6 colors sit at 0, 1/6, ..., 5/6.
                    gradPositions.Add((float)i / (float)s.configuration.Colors.Count);
                    i++;
                }
                // Repeating the first color at position 1 makes the end of one tile match the
                // start of the next.
                gradColors.Add(gradColors.First()); //We need to close the circle with the same first color
                gradPositions.Add(1);

                cb.Colors = gradColors.ToArray();
                cb.Positions = gradPositions.ToArray();
                m_gradientBrush.InterpolationColors = cb;
                m_gradientBrush.WrapMode = WrapMode.Tile;
                m_colorsUpdateCounter = s.configuration.Colors.UpdateCounter;
            }

            // The scale stretches one gradient period by Size1; it is undone by ResetTransform at
            // the end, so it never accumulates.
            if (s.configuration.Size1.Value != 1.0)
                m_gradientBrush.ScaleTransform((float)s.configuration.Size1.Value, (float)s.configuration.Size1.Value);

            // Period in scaled time: 5 units for rotate, otherwise Size1 units; time runs at one
            // eighth of real seconds, so Size1 1 gives 8 s and rotate 40 s per cycle.
            var theoreticDuration = 5.0;
            if (m_direction != Configuration.EDirection.rotate)
                theoreticDuration *= 0.2 * s.configuration.Size1.Value;

            var time = s.totalSeconds * (0.125);
            pos = (time % theoreticDuration) / theoreticDuration;

            switch (s.configuration.Direction.RawValue)
            {
                case Configuration.EDirection.random:
                    // Random motion combines nested sines of time for an offset of up to the
                    // longer side and a rotation of up to ±180 degrees.
                    m_gradientBrush.TranslateTransform((float)(Math.Sin(1.5 * Math.Sin(time * 1.2 * Math.PI) + Math.Sin(time * 0.2 * Math.PI)) * Math.Max(s.width, s.height)), 0.0f);
                    m_gradientBrush.RotateTransform((float)((0.5 * Math.Cos(0.5 * Math.Sin(time * 0.5 * Math.PI) + Math.Sin(time * 0.05 * Math.PI))) * 360));
                    break;
                case Configuration.EDirection.rotate:
                    // Rotation pivots on the frame center and turns a full 360 degrees per period.
                    m_gradientBrush.TranslateTransform(s.width / 2.0f, s.height / 2.0f);
                    m_gradientBrush.RotateTransform((float)(pos * 360));
                    break;
                case Configuration.EDirection.right:
                    // Transforms are prepended, so this shift is also stretched by Size1 and
                    // covers exactly one gradient period as pos goes from 0 to 1, making the wrap
                    // seamless.
                    m_gradientBrush.TranslateTransform((float)pos * s.width, 0.0f);
                    break;
                case Configuration.EDirection.left:
                    m_gradientBrush.TranslateTransform((float)-pos * s.width, 0.0f);
                    break;
                case Configuration.EDirection.up:
                    // Rotating first turns the gradient's x axis vertical, so the following
                    // translation moves it up or down.
                    m_gradientBrush.RotateTransform(90);
                    m_gradientBrush.TranslateTransform((float)-pos * s.height, 0.0f);
                    break;
                case Configuration.EDirection.down:
                    m_gradientBrush.RotateTransform(90);
                    m_gradientBrush.TranslateTransform((float)pos * s.height, 0.0f);
                    break;
            }

            s.graphics.FillRectangle(m_gradientBrush, new System.Drawing.RectangleF(0, 0, s.width, s.height));
            // Clears the scale and motion so the next call starts from the untransformed brush.
            m_gradientBrush.ResetTransform();
        }
    }
}
