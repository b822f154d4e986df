/*
 * Draws a bar one tenth of the frame height thick, at least one pixel, and turns it a full circle
 * about the frame centre over one cycle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TalmeZa.Model.Media.Anim
{
    public class RotatingLineAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.rotatingLine; } }

        public string PrettyName { get { return "Rotating line"; } }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
            // Making the bar as long as the diagonal lets its ends reach past the corners at every
            // angle.
            float diagLength = (int)Math.Ceiling(Math.Sqrt(s.width * s.width + s.height * s.height));
            float dx = s.width / 2;

            float lineX = s.width / 2 - diagLength / 2;
            float lineHeight = (float)Math.Max(1, s.height * 0.1);

            s.graphics.Clear(s.backBrush.Color); 
            s.graphics.TranslateTransform(s.width / 2, s.height / 2);
            s.graphics.RotateTransform((float)(360 * pos));
            // lineX - dx equals -diagLength/2, so the bar is centred on the translated origin. For
            // a 100×100 frame, diag is 142 and the bar starts at x = -71.
            s.graphics.FillRectangle(s.brush, lineX - dx, -lineHeight / 2, diagLength, lineHeight);
            // Without the reset, the next render's translation and rotation would stack on these.
            s.graphics.ResetTransform();
        }
    }
}
