/*
 * Draws a filled rectangle, centred on a black frame, that grows from nothing to the full frame
 * and shrinks back once per cycle.
 */
using System;
using System.Drawing;

namespace TalmeZa.Model.Media.Anim
{
    public class RectangleAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.rectangle; } }

        public string PrettyName { get { return "Rectangle"; } }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            s.graphics.Clear(Color.Black);
            // Eases pos along a sine: 0 gives 0, 0.25 gives 0.5, 0.5 gives 1, and 1 gives 0 again.
            pos = (Math.Sin((pos - 0.25) * 2 * Math.PI) + 1) / 2;
            int middleX = s.width / 2;
            int middleY = s.height / 2;
            // The integer halving happens first; for a width of 101 at a peak of 1, scaleX is 50
            // and the rectangle is 100 pixels wide.
            int scaleX = (int)Math.Ceiling(s.width / 2 * pos);
            int scaleY = (int)Math.Ceiling(s.height / 2 * pos);

            s.graphics.FillRectangle(s.brush, middleX - scaleX, middleY - scaleY, scaleX * 2, scaleY * 2);
        }
    }
}
