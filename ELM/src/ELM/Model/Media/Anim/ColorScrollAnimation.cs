/*
 * Fills the frame with stripes of the configured colours that slide one stripe width every Size1
 * seconds, horizontally or vertically depending on the chosen direction. render takes the stripe
 * width from the frame length along that axis divided by NbItems. It derives both the first
 * stripe's colour and its offset from total play time, then paints stripes in list order until the
 * frame is covered.
 */
using System;
using System.Drawing;
using ELM.View;

namespace ELM.Model.Media.Anim
{
    public class ColorScrollAnimation : Animation
    {
        /// <summary>
        /// Kept between frames and created on the first render.
        /// </summary>
        private SolidBrush m_brush;

        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.colorScroll; } }
        public string PrettyName { get { return Constants.AnimationColorScrollTitle; } }

        public void initConfiguration(Configuration config)
        {
            config.Size1 = new Configuration.DoubleProperty() { DisplayName = new LocalizedString(Constants.AnimationColorScrollSpeedLabel, Constants.AnimationColorScrollSpeedTooltip), Min = 0.1, Max = 10, DefaultValue = 1 };
            config.NbItems = new Configuration.IntProperty() { DisplayName = new LocalizedString(Constants.AnimationColorScrollNumberLabel, Constants.AnimationColorScrollNumberTooltip), Min = 1, Max = 20, Value = 10 };
            config.NbItems.NeedToUpdateThumbnail = true;
            config.Direction.IsEnabled = true;
            config.Direction.NeedToUpdateThumbnail = true;
            config.Direction.Values = LocalizedEnumExt.ToLocalized(new[] { Configuration.EDirection.right, Configuration.EDirection.left, Configuration.EDirection.up, Configuration.EDirection.down });
            config.Direction.Value = Configuration.EDirection.right;
            config.Speed.IsEnabled = false;
            config.Colors.IsEnabled = true;
            config.Colors.NeedToUpdateThumbnail = true;
            config.Colors.MinCount = 2;
            config.Colors.MaxCount = 50;
            config.Colors.Values = new Configuration.AnimationColor[] { new Configuration.AnimationColor(System.Windows.Media.Colors.Blue), new Configuration.AnimationColor(System.Windows.Media.Colors.White) };
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            if (m_brush == null)
                m_brush = new SolidBrush(Color.FromArgb(255, 255, 255));

            // Stripes are laid out from the left or top, then mirrored for right and down, which
            // reverses the apparent motion.
            bool inverted = (s.configuration.Direction.Value == Configuration.EDirection.right || s.configuration.Direction.Value == Configuration.EDirection.down);
            int length = (s.configuration.Direction.Value == Configuration.EDirection.right || s.configuration.Direction.Value == Configuration.EDirection.left) ? s.width : s.height;
            double itemsDistance = length / (double)s.configuration.NbItems.Value;

            // Example: totalSeconds 2.25, Size1 1 and two colours give colIndex 0. With a 640-wide
            // frame and 10 items the stripes are 64 pixels wide, and y starts at −16, so the first
            // stripe is partly off-frame.
            int colIndex = (int)Math.Floor((s.totalSeconds / s.configuration.Size1.Value) % s.configuration.Colors.Count);
            int y = -(int)(((s.totalSeconds % s.configuration.Size1.Value) / s.configuration.Size1.Value) * itemsDistance);
            // Kept at least one pixel so the loop always advances, even when there are more items
            // than pixels.
            int colWidth = Math.Max(1, (int)itemsDistance);
            while (y < length)
            {
                Color col = s.configuration.Colors.ValueAt(colIndex).GDIColor;
                m_brush.Color = col;
                if (s.configuration.Direction.Value == Configuration.EDirection.right || s.configuration.Direction.Value == Configuration.EDirection.left)
                    s.graphics.FillRectangle(m_brush, new Rectangle((inverted ? s.width - y - colWidth : y), 0, colWidth, s.height));
                else
                    s.graphics.FillRectangle(m_brush, new Rectangle(0, (inverted ? s.height - y - colWidth : y), s.width, colWidth));
                // The colour index wraps, so any number of stripes cycles through the list.
                colIndex = (colIndex + 1) % s.configuration.Colors.Count;
                y += colWidth;
            }
        }
    }
}
