/*
 * Procedural animations for AnimationMediaSource. Each render call receives the normalized loop
 * position pos (0 to 1), the frame tick and the output's Settings, and repaints s.bitmap through
 * s.graphics. Most shapes map pos through (sin((pos − 0.25)·2π) + 1)/2, which runs 0 → 1 → 0 over
 * one loop with slow turns at both ends, so they grow or travel out and back. The flash animations
 * instead count ticks and keep toggle state in the instance, which is why each output owns its own
 * animation object.
 */
using System;
using System.Drawing;
using System.Linq;

namespace TalmeZa.Model.Media.Anim
{
    public class PlainAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type
        {
            get { return AnimationMediaSource.EAnimation.plain; }
        }

        public string PrettyName
        {
            get { return "Plain color"; }
        }

        /// <summary>
        /// Since SourceCopy fills persist in the bitmap, one clear with the foreground color is
        /// enough; later frames draw nothing.
        /// </summary>
        private bool m_isFirstRender = true;

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            if (m_isFirstRender)
            {
                s.graphics.Clear(s.brush.Color);
                m_isFirstRender = false;
            }
        }
    }
    public class Flash2Animation : Animation
    {
        public AnimationMediaSource.EAnimation Type
        {
            get { return AnimationMediaSource.EAnimation.flash2; }
        }

        public string PrettyName
        {
            get { return "Flash-2"; }
        }

        private bool m_state = true;
        private int m_lastStrobeTick;
        public void render(double pos, int tick, AnimationMediaSource.Settings s)
        {
            // Tick 0 comes only after a reset in the source, so every restart begins with the
            // foreground on the right half.
            if (tick == 0)
            {
                m_lastStrobeTick = 0;
                m_state = true;
            }
            int width = s.width/2;
            if (s.playRate > 0)
            {
                // Toggle interval in ticks is 20 ÷ playRate passed through restrainValue with 2
                // and 100. Example: rate 1 gives 20 ticks and rate 4 gives 5. A rate of 0 or less
                // skips this block and freezes the current state.
                int delta = (int) Constants.restrainValue(20/s.playRate, 2, 100);
                if (Math.Abs(tick - m_lastStrobeTick) >= delta)
                {
                    m_state = !m_state;
                    m_lastStrobeTick = tick;
                }
            }

            if (m_state)
            {
                s.graphics.FillRectangle(s.backBrush,0,0, width,s.height);
                s.graphics.FillRectangle(s.brush, width, 0, width, s.height);
            }
            else
            {
                s.graphics.FillRectangle(s.brush, 0, 0, width, s.height);
                s.graphics.FillRectangle(s.backBrush, width, 0, width, s.height);
            }
        }
    }
    public class Flash4Animation : Animation
    {
        public AnimationMediaSource.EAnimation Type
        {
            get { return AnimationMediaSource.EAnimation.flash4; }
        }

        public string PrettyName
        {
            get { return "Flash-4"; }
        }

        private bool m_state = true;
        private int m_lastStrobeTick;
        public void render(double pos, int tick, AnimationMediaSource.Settings s)
        {
            // Same reset and toggle timing as Flash2.
            if (tick == 0)
            {
                m_lastStrobeTick = 0;
                m_state = true;
            }

            int width = s.width / 2;
            int height = s.height / 2;
            if (s.playRate > 0)
            {
                int delta = (int)Constants.restrainValue(20/s.playRate, 2, 100);
                if (Math.Abs(tick - m_lastStrobeTick) >= delta)
                {
                    m_state = !m_state;
                    m_lastStrobeTick = tick;
                }
            }

            // Clearing to one color and then painting the top-left and bottom-right quadrants with
            // the other gives a 2x2 checkerboard that swaps on each toggle.
            if (m_state)
            {
                s.graphics.Clear(s.backBrush.Color);
                s.graphics.FillRectangle(s.brush, 0, 0, width, height);
                s.graphics.FillRectangle(s.brush, width, height, width, height);
            }
            else
            {
                s.graphics.Clear(s.brush.Color);
                s.graphics.FillRectangle(s.backBrush, 0, 0, width, height);
                s.graphics.FillRectangle(s.backBrush, width, height, width, height);
            }
        }
    }

    public class HorizontalLineAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type
        {
            get { return AnimationMediaSource.EAnimation.hline; }
        }

        public string PrettyName
        {
            get { return "Horizontal swing"; }
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            // The background here is always black, not backBrush.
            s.graphics.Clear(Color.Black);
            int thinckness = (int) Math.Max(1d, s.width*0.1);
            // pos 0 → 0, 0.25 → 0.5, 0.5 → 1, 0.75 → 0.5 and 1 → 0, so the bar starts at the left
            // edge, reaches the right edge mid-loop and returns.
            pos = (Math.Sin((pos - 0.25) * 2 * Math.PI) + 1)/2;
            // Subtracting the thickness keeps the bar inside the frame: at 640 wide the thickness
            // is 64, so x runs from 0 to 576.
            int x = (int) Math.Round((s.width - thinckness)*pos);
            s.graphics.FillRectangle(s.brush, x, 0, thinckness, s.height);
        }
    }
    public class HVLinesAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type
        {
            get { return AnimationMediaSource.EAnimation.hvlines; }
        }

        public string PrettyName
        {
            get { return "Horizontal + Vertical swing"; }
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            s.graphics.Clear(Color.Black);

            // Both bars use one thickness: 10% of the height, lowered to 10% of the width if that
            // is smaller, and never under 1 pixel.
            int height = (int)Math.Max(1d, s.height * 0.1);
            int width = Math.Min((int)Math.Max(1d, s.width * 0.1), height);
            var posH = (Math.Sin((pos - 0.25) * 2 * Math.PI) + 1) / 2;
            // Without the quarter shift the vertical position leads the horizontal one by a
            // quarter loop. At pos 0 the vertical bar is at the left and the horizontal bar at
            // mid-height, so the crossing point traces an ellipse around the frame.
            var posV = (Math.Sin((pos) * 2 * Math.PI) + 1) / 2;
            int x = (int)Math.Round((s.width - width) * posH);
            int y = (int)Math.Round((s.height - width) * posV);

            s.graphics.FillRectangle(s.brush, x, 0, width, s.height);
            s.graphics.FillRectangle(s.brush, 0, y, s.width, width);
        }
    }
    public class CircleAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type
        {
            get { return AnimationMediaSource.EAnimation.circle; }
        }

        public string PrettyName
        {
            get { return "Circle"; }
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            s.graphics.Clear(Color.Black);

            pos = (Math.Sin((pos - 0.25) * 2 * Math.PI) + 1) / 2;
            int x = s.width / 2;
            int y = s.height / 2;
            // The radius peaks at half the diagonal at pos 0.5, so the disc covers the corners:
            // 640x480 has a diagonal of 800 and a peak radius of 400.
            int radius = (int)Math.Ceiling(Math.Sqrt(s.width * s.width + s.height * s.height) / 2 * pos);
            s.graphics.FillEllipse(s.brush, x - radius, y - radius, radius * 2, radius * 2);
        }
    }
    public class HollowCircleAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type
        {
            get { return AnimationMediaSource.EAnimation.hollowCircle; }
        }

        public string PrettyName
        {
            get { return "Hollow circle"; }
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            s.graphics.Clear(Color.Black);

            pos = (Math.Sin((pos - 0.25) * 2 * Math.PI) + 1) / 2;
            int x = s.width / 2;
            int y = s.height / 2;
            // The ring is 10% of the full radius thick: 640x480 gives maxRadius 400 and a 40-pixel
            // ring. While radius is below that, radius2 is 0 or negative and the shape stays a
            // solid disc.
            int maxRadius = (int)Math.Ceiling(Math.Sqrt(s.width * s.width + s.height * s.height) / 2);
            int radius = (int)Math.Ceiling(maxRadius*pos);
            int radius2 = (int)Math.Floor(radius - maxRadius*0.1);
            s.graphics.FillEllipse(s.brush, x - radius, y - radius, radius * 2, radius * 2);

            if (radius2 > 0)
            {
                s.graphics.FillEllipse(s.backBrush, x - radius2, y - radius2, radius2 * 2, radius2 * 2);
            }
        }
    }
    public class HollowRectangleAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type
        {
            get { return AnimationMediaSource.EAnimation.hollowRectangle; }
        }

        public string PrettyName
        {
            get { return "Hollow rectangle"; }
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            s.graphics.Clear(Color.Black);

            pos = (Math.Sin((pos - 0.25)*2*Math.PI) + 1)/2;
            int x = s.width/2;
            int y = s.height/2;
            // s.width/2 is integer division done before multiplying by pos, so each half-extent
            // peaks at half the frame and the rectangle fills the frame at pos 0.5.
            int xradius = (int) Math.Ceiling(s.width/2*pos);
            int yradius = (int) Math.Ceiling(s.height/2*pos);

            // The border is 10% of the larger side, truncated. Example: 640x480 gives 64, so at
            // pos 0.5 the hole has half-extents 256 and 176, which is 512x352.
            int thickness = (int) (Math.Max(1, Math.Max(s.width, s.height))*0.1);
            int xradius2 = xradius - thickness;
            int yradius2 = yradius - thickness;

            s.graphics.FillRectangle(s.brush, x - xradius, y - yradius, xradius*2, yradius*2);
            // The hole is drawn only when both inner half-extents are positive; otherwise the
            // rectangle stays solid.
            if (xradius2 > 0 && yradius2 > 0)
            {
                s.graphics.FillRectangle(s.backBrush, x - xradius2, y - yradius2, xradius2*2, yradius2*2);
            }
        }
    }
    public class PieAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type
        {
            get { return AnimationMediaSource.EAnimation.pie; }
        }

        public string PrettyName
        {
            get { return "Pie"; }
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            float x = s.width / 2;
            float y = s.height / 2;
            // Half the diagonal, so the wedge reaches the frame corners.
            float radius = (int)Math.Ceiling(Math.Sqrt(s.width * s.width + s.height * s.height) / 2);

            // In the first half a foreground wedge sweeps from 0 to 360 degrees (pos 0.25 gives
            // 180). The second half starts from a full foreground frame and sweeps a background
            // wedge over it (pos 0.75 gives 180), so the loop ends where it began.
            if (pos <= 0.5)
            {
                s.graphics.Clear(Color.Black);
                s.graphics.FillPie(s.brush, x - radius, y - radius, radius * 2, radius * 2, 0, (float)(360 * 2 * pos));
            }
            else
            {
                s.graphics.Clear(s.brush.Color);
                s.graphics.FillPie(s.backBrush, x - radius, y - radius, radius * 2, radius * 2, 0, (float)(360 * 2 * (pos - 0.5)));
            }
        }
    }
    public class PulseAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type
        {
            get { return AnimationMediaSource.EAnimation.pulse; }
        }

        public string PrettyName
        {
            get { return "Pulse"; }
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            if (pos == 0)
            {
                s.graphics.Clear(Color.Black);
                return;
            }
            pos = (Math.Sin((pos - 0.25) * 2 * Math.PI) + 1) / 2;
            // Gray level from 0 to 255: pos 0.5 maps to 1, which is full white. The foreground
            // brush color is not used.
            byte c = (byte)(pos * 255);
            s.graphics.Clear(Color.FromArgb(c, c, c));
        }
    }
}
