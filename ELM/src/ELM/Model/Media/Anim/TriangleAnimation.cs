/*
 * Draws a triangle centred on the frame that grows and shrinks smoothly once per period, on black.
 */
namespace ELM.Model.Media.Anim
{
    public class TriangleAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type
        {
            get
            {
                return AnimationMediaSource.EAnimation.triangle;
            }
        }

        public string PrettyName
        {
            get
            {
                return "Triangle";
            }
        }

        public void initConfiguration(Configuration config)
        {
            config.Colors.IsEnabled = true;
            config.Colors.NeedToUpdateThumbnail = true;
            config.Colors.MinCount = 1;
            config.Colors.MaxCount = 1;
            config.Colors.DisplayName = new View.LocalizedString("Common:Color");
            config.Colors.Values = new Configuration.AnimationColor[]
            {
                new Configuration.AnimationColor(System.Windows.Media.Colors.White)
            };
            config.ApplyFirstColorToThumbnail = true;
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            s.graphics.Clear(System.Drawing.Color.Black);
            // The same shifted sine as the rectangle pulse applies: 0 at pos 0 and 1, and 1 at pos
            // 0.5.
            pos = (System.Math.Sin((pos - 0.25) * 2 * System.Math.PI) + 1) / 2;
            int cx = s.width / 2;
            int cy = s.height / 2;
            // The size comes from the larger dimension and is not halved. At the peak on a 100x60
            // frame, half is 100 and the vertices lie beyond the frame edges.
            int half = (int)System.Math.Ceiling(System.Math.Max(s.width, s.height) * pos);

            s.brush.Color = s.configuration.Colors.ValueAt(0).GDIColor;

            // The base corners sit half below the centre and the apex half above it, so the
            // triangle points up.
            s.graphics.FillPolygon(s.brush, new System.Drawing.Point[]
            {
                new System.Drawing.Point(cx - half, cy + half),
                new System.Drawing.Point(cx, cy - half),
                new System.Drawing.Point(cx + half, cy + half)
            });

        }
    }
}
