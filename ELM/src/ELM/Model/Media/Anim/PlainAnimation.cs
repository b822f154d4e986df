/*
 * Fills the whole frame with either one solid color or a linear gradient from black to that color
 * in the chosen direction. The fill happens only on the first call or when the direction or color
 * changes. Other calls draw nothing and leave the surface as it is. The brush is cached and
 * disposed whenever it is replaced.
 */
using ELM.View;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ELM.Model.Media.Anim
{
    public class PlainAnimation : Animation
    {
        private Brush m_brush;
        private Configuration.EDirection m_direction;
        private Color m_lastColor;
        /// <summary>
        /// Forces the first fill even when the direction and color match the fields' initial
        /// values.
        /// </summary>
        private bool m_isFirstRender = true;

        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.plain; } }
        public string PrettyName { get { return "Solid Color"; } }

        public void initConfiguration(Configuration config)
        {
            config.Direction.IsEnabled = true;
            config.Direction.Values = new Configuration.EDirection[] {
                Configuration.EDirection.none,
                Configuration.EDirection.right,
                Configuration.EDirection.left,
                Configuration.EDirection.up,
                Configuration.EDirection.down
            }.ToLocalized();
            config.Direction.Value = Configuration.EDirection.none;
            config.Direction.DisplayName = new LocalizedString("Gradient Direction", "Direzione gradiente");
            config.Direction.NeedToUpdateThumbnail = true;

            config.Speed.IsEnabled = false;

            config.Colors.IsEnabled = true;
            config.Colors.NeedToUpdateThumbnail = true;
            config.Colors.MinCount = 1;
            config.Colors.MaxCount = 1;
            config.Colors.DisplayName = new LocalizedString("Color", "Colore");
            config.Colors.Values = new Configuration.AnimationColor[] {
                new Configuration.AnimationColor(System.Windows.Media.Colors.White)
            };
            config.ApplyFirstColorToThumbnail = true;
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            var color = s.configuration.Colors.ValueAt(0).GDIColor;

            if (m_isFirstRender || m_direction != s.configuration.Direction.Value || m_lastColor != color)
            {
                m_brush?.Dispose();
                m_brush = createBrush(s.configuration.Direction.Value, s.width, s.height, color);
                // The pixel offset mode is set on the shared Graphics and stays set after this
                // call.
                s.graphics.PixelOffsetMode = PixelOffsetMode.HighSpeed;
                s.graphics.FillRectangle(m_brush, 0, 0, s.width, s.height);
                m_isFirstRender = false;
                m_direction = s.configuration.Direction.Value;
                m_lastColor = color;
            }
        }

        private Brush createBrush(Configuration.EDirection direction, int width, int height, Color color)
        {
            switch (direction)
            {
                // Black at the left edge to the color at width - 1; TileFlipX mirrors the gradient
                // beyond that point.
                case Configuration.EDirection.right: return new LinearGradientBrush(new System.Drawing.Point(0, 0), new System.Drawing.Point(width - 1, 0), Color.Black, color) { WrapMode = WrapMode.TileFlipX };
                case Configuration.EDirection.left: return new LinearGradientBrush(new System.Drawing.Point(0, 0), new System.Drawing.Point(width - 1, 0), color, Color.Black) { WrapMode = WrapMode.TileFlipX };
                // In vertical mode the first color is at the top, so up runs from the color at the
                // top to black at the bottom; a width of 1 is enough because the gradient does not
                // vary horizontally.
                case Configuration.EDirection.up: return new LinearGradientBrush(new System.Drawing.Rectangle(new System.Drawing.Point(0, 0), new System.Drawing.Size(1, height - 1)), color, Color.Black, LinearGradientMode.Vertical) { WrapMode = WrapMode.TileFlipX };
                case Configuration.EDirection.down: return new LinearGradientBrush(new System.Drawing.Rectangle(new System.Drawing.Point(0, 0), new System.Drawing.Size(1, height - 1)), Color.Black, color, LinearGradientMode.Vertical) { WrapMode = WrapMode.TileFlipX };
                // none and any unlisted direction give a plain fill.
                default: return new SolidBrush(color);
            }
        }
    }
}
