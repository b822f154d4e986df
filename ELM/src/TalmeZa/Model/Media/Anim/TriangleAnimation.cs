/*
 * Draws a filled upward-pointing triangle, centred on a black frame, that grows from a point to
 * past the frame edges and shrinks back once per cycle.
 */
using System;
using System.Drawing;

namespace TalmeZa.Model.Media.Anim
{

    public class TriangleAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.triangle; } }

        public string PrettyName { get { return "Triangle"; } }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            Point[] vertices = new Point[3];

            s.graphics.Clear(Color.Black);
            // Sine easing: 0 and 1 map to 0, and 0.5 maps to the peak of 1.
            pos = (Math.Sin((pos - 0.25) * 2 * Math.PI) + 1) / 2;
            int middleX = s.width / 2;
            int middleY = s.height / 2;
            // At the peak, scale equals the larger dimension. For a 200×100 frame, scale is 200
            // and the base runs from x = -100 to 300.
            int scale = (int)Math.Ceiling(Math.Max(s.width, s.height) * pos);

            vertices[0].X = middleX - scale;
            vertices[0].Y = middleY + scale;
            vertices[1].X = middleX;
            vertices[1].Y = middleY - scale;
            vertices[2].X = middleX + scale;
            vertices[2].Y = middleY + scale;
            s.graphics.FillPolygon(s.brush, vertices);
        }
    }
}
