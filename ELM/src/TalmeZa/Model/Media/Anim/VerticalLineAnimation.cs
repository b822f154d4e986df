/*
 * Draws a full-width bar on a black frame that moves from top to bottom and back once per cycle.
 */
using System;
using System.Drawing;

namespace TalmeZa.Model.Media.Anim
{
    public class VerticalLineAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.vline; } }

        public string PrettyName { get { return "Vertical swing"; } }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            int lineHeight;

            s.graphics.Clear(Color.Black);
            lineHeight = (int)Math.Max(1, s.height * 0.1);
            pos = (Math.Sin((pos - 0.25) * 2 * Math.PI) + 1) / 2;
            // The eased pos is spread over the height left above the bar. For a height of 100, the
            // bar is 10 high and lineY runs from 0 to 90.
            int lineY = (int)Math.Round((s.height - lineHeight) * pos);
            s.graphics.FillRectangle(s.brush, 0, lineY, s.width, lineHeight);
        }
    }
}
