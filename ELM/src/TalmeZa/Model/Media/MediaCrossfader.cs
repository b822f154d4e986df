/*
 * Runs a transition between two fixed MediaZone instances, handing each frame to a pluggable
 * TransitionEffect that sets the zones' opacity, scale, translation and rotation. play gives one
 * zone the activated role, loading the requested media when no zone holds it, and gives the other
 * the faded role, then restarts a stopwatch. evaluate is called repeatedly: it turns a pending
 * seek, a forced end or the elapsed time into a position and passes it through PositionTransformer
 * to the effect. When the transition finishes, it calls the effect's end to leave the new zone
 * fully shown with its transforms reset. All transition state is shared under one lock.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using JalromexUtil.CORE;

// This class is responsible for transitioning between 2 media, including possibly some special transition effect.
// Although this class is generic in nature, it is designed specifically for videos.
//
namespace TalmeZa.Model.Media
{
    public class MediaCrossfader
    {
        //*********************************************
        // This class is responsible for providing one transition from oldMedia to newMedia
        //*********************************************
        public interface TransitionEffect
        {
            /// <summary>
            /// Reports whether the zones already show the finished transition; play uses it to
            /// ignore a repeated request for media that is already fully shown.
            /// </summary>
            bool isDone(MediaZone oldZone, MediaZone newZone);
            /// <summary>
            /// Draws one frame: oldZone is the zone being faded and newZone the zone being
            /// activated, and position is the crossfader's progress after
            /// PositionTransformer.apply.
            /// </summary>
            void evaluate(MediaZone oldZone, MediaZone newZone, double position);
            /// <summary>
            /// Puts both zones in the finished state. The crossfader calls it when a timed
            /// transition completes, when an end is forced, and on the outgoing effect when Effect
            /// is replaced while both roles are set.
            /// </summary>
            void end(MediaZone oldZone, MediaZone newZone);

            EComplexity Complexity { get; }
        }

        /// <summary>
        /// Ordered from the hard cut up to complex, so values can be compared. Only NoEffect
        /// reports dumb, and only CrossfadeEffect in cross mode reports crossfade.
        /// </summary>
        public enum EComplexity
        {
            dumb,
            crossfade,
            simple,
            moderate,
            complex
        }

        public abstract class TransitionEffectBase : TransitionEffect
        {
            public abstract void evaluate(MediaZone oldZone, MediaZone newZone, double position);

            /// <summary>
            /// Clamps to a floor of 0.00001, so a zone drawn through this helper never reaches
            /// exactly 0. Only end(), NoEffect and direct assignments produce the exact 0 that
            /// isDone checks for.
            /// </summary>
            protected static void setZoneOpacityNotZero(MediaZone zone, double opacity)
            {
                zone.Opacity = Math.Max(0.00001, opacity);
            }

            /// <summary>
            /// Whatever evaluate left behind, resets scale to 1 and translation and rotation to 0
            /// on both zones, leaving the new zone fully opaque and the old one fully transparent.
            /// </summary>
            public void end(MediaZone oldZone, MediaZone newZone)
            {
                oldZone.Transformer.ScaleX = oldZone.Transformer.ScaleY = newZone.Transformer.ScaleX = newZone.Transformer.ScaleY = 1;
                oldZone.Transformer.TranslateX = oldZone.Transformer.TranslateY = newZone.Transformer.TranslateX = newZone.Transformer.TranslateY = 0;
                oldZone.Transformer.RotationDegrees = newZone.Transformer.RotationDegrees = 0;

                newZone.Opacity = 1;
                oldZone.Opacity = 0;
            }

            /// <summary>
            /// Uses exact equality, and evaluate floors opacity above 0 through
            /// setZoneOpacityNotZero. So this becomes true after end() or a direct opacity
            /// assignment, but not after a final evaluate at position 1.
            /// </summary>
            public bool isDone(MediaZone oldZone, MediaZone newZone)
            {
                return oldZone.Opacity == 0 && newZone.Opacity == 1 && 
                    !oldZone.Transformer.AnyTransforms && !newZone.Transformer.AnyTransforms ;
            }

            /// <summary>
            /// Default of moderate for derived effects that do not override it.
            /// </summary>
            public virtual EComplexity Complexity
            {
                get { return EComplexity.moderate; }
            }
        }

        /// <summary>
        /// Hard cut with no transforms: the zones swap opacity at the midpoint, so isDone only
        /// checks opacity. At position 0.5 the old zone still shows (old 1, new 0); at 0.51 old
        /// drops to 0 and new rises to 1. Opacities are set exactly, without the 0.00001 floor.
        /// </summary>
        public class NoEffect : TransitionEffect
        {
            public bool isDone(MediaZone oldZone, MediaZone newZone)
            {
                return newZone.Opacity == 1 && oldZone.Opacity == 0;
            }

            public void evaluate(MediaZone oldZone, MediaZone newZone, double position)
            {
                oldZone.Opacity = (position > 0.5) ? 0 : 1;
                newZone.Opacity = 1 - oldZone.Opacity;
            }

            public void end(MediaZone oldZone, MediaZone newZone)
            {
                newZone.Opacity = 1;
                oldZone.Opacity = 0;
            }

            public EComplexity Complexity
            {
                get { return EComplexity.dumb; }
            }

            public override string ToString()
            {
                return "None";
            }
        }

        public class CrossfadeEffect : TransitionEffectBase
        {
            public override EComplexity Complexity
            {
                get
                {
                    // A plain cross fade ranks as crossfade, while the white and black modes rank
                    // as simple.
                    return FadeMode == EFadeMode.cross ? EComplexity.crossfade : EComplexity.simple;
                }
            }

            //***************************************************
            public enum EFadeMode
            {
                cross, white, black
            }

            public EFadeMode FadeMode { get; set; }

            //***************************************************
            public override void evaluate(MediaZone oldZone, MediaZone newZone, double position)
            {
                double a = newZone.Opacity;
                double b = oldZone.Opacity;

                computeAtPosition(position, out a, out b);

                // opacity1 goes to the new zone and opacity2 to the old; both pass through the
                // 0.00001 floor.
                setZoneOpacityNotZero(newZone, a);
                setZoneOpacityNotZero(oldZone, b);
            }

            //***************************************************
            private void computeAtPosition(double crossfadePosition, out double opacity1, out double opacity2)
            {
                switch (FadeMode)
                {
                    case EFadeMode.cross:
                        // Linear swap: position 0.25 gives new 0.25 and old 0.75, so the two
                        // always sum to 1.
                        opacity1 = crossfadePosition;
                        opacity2 = 1 - opacity1;
                        break;

                    case EFadeMode.white:
                        // The new zone reaches full opacity during the first half while the old
                        // stays full, then the old fades during the second half. Position 0.25
                        // gives new 0.5 and old 1; 0.5 gives both 1; 0.75 gives new 1 and old 0.5.
                        opacity1 = Math.Min(crossfadePosition * 2, 1);
                        opacity2 = Math.Min(2 - crossfadePosition * 2, 1);
                        break;

                    case EFadeMode.black:
                        // The old zone fades out over the first half and the new fades in over the
                        // second. Position 0.25 gives new 0 and old 0.5; 0.5 gives both 0 (floored
                        // to 0.00001 by evaluate); 0.75 gives new 0.5 and old 0.
                        opacity1 = 1 - Math.Min((1 - crossfadePosition) * 2, 1);
                        opacity2 = 1 - Math.Min(2 - (1 - crossfadePosition) * 2, 1);
                        break;
                    default:
                        // Reached only by a FadeMode value outside the three named members, since
                        // an enum field can hold any integer of its underlying type.
                        throw new Exception("Unsupported fade mode");
                }
            }

            public override String ToString()
            {
                return Constants.capitalize(FadeMode.ToString()) + "Fade";
            }
        }

        /// <summary>
        /// Moves the old zone out along Direction while the new zone follows one new-zone width or
        /// height behind it. Shared rotation and an opacity fade are optional, and StaticReveal
        /// keeps the new zone still instead.
        /// </summary>
        public class SlideEffect : TransitionEffectBase
        {
            //***************************************************
            public override EComplexity Complexity
            {
                get
                {
                    if (!Rotate)
                        return EComplexity.simple;
                    return EComplexity.complex;
                }
            }

            //***************************************************
            public bool Fade { get; set; }

            public bool StaticReveal { get; set; }

            public bool Rotate { get; set; }

            public enum EDirection
            {
                right, left, up, down
            }

            public EDirection Direction { get; set; }

            //***************************************************
            public override void evaluate(MediaZone oldZone, MediaZone newZone, double position)
            {
                // Offsets are fractions of the old zone's Transformer size, rounded up; with Width
                // 1000 and position 0.3, x1 is 300.
                double x1 = Math.Ceiling(position * oldZone.Transformer.Width);
                double y1 = Math.Ceiling(position * oldZone.Transformer.Height);

                double x2 = 0;
                double y2 = 0;

                switch (Direction)
                {
                    // The old zone moves right by x1 and the new trails one new-zone width behind.
                    // With both widths 1000 and x1 300, new sits at -700, and it reaches 0 when
                    // position is 1.
                    case EDirection.right:
                        x2 = x1 - newZone.Transformer.Width;
                        y1 = 0;
                        break;

                    // Mirror of the right case: x1 300 becomes -300 and new starts at its width
                    // minus 300, here 700, so it slides in from the right.
                    case EDirection.left:
                        x1 = -x1;
                        x2 = newZone.Transformer.Width + x1;
                        y1 = 0;
                        break;

                    // Vertical forms of the two cases above, with positive Y meaning down. Each
                    // case zeroes the old zone's other axis, and the new zone's other axis stays 0
                    // from its initialiser.
                    case EDirection.down:
                        y2 = y1 - newZone.Transformer.Height;
                        x1 = 0;
                        break;

                    case EDirection.up:
                        y1 = -y1;
                        y2 = newZone.Transformer.Height + y1;
                        x1 = 0;
                        break;
                }

                // Translation is written again on every frame, so earlier offsets never
                // accumulate.
                oldZone.Transformer.TranslateX = (float)x1;
                oldZone.Transformer.TranslateY = (float)y1;
                newZone.Transformer.TranslateX = (float)x2;
                newZone.Transformer.TranslateY = (float)y2;

                // The local copy lets StaticReveal force fading for this frame without changing
                // the Fade property.
                var fade = Fade;
                if (Rotate)
                {
                    // Up and left turn from 0 to 360 degrees, while right and down turn from 360
                    // to 0. Both zones share the same angle.
                    var rot = Direction == EDirection.up || Direction == EDirection.left
                        ? (float)(position * 360) 
                        : (float)(360d - position * 360);
                    newZone.Transformer.RotationDegrees = oldZone.Transformer.RotationDegrees = rot;
                }

                // The new zone is held at the origin without rotation and is revealed by fading in
                // while the old zone slides and fades away.
                if (StaticReveal)
                {
                    fade = true;
                    newZone.Transformer.TranslateX = newZone.Transformer.TranslateY = 0;
                    newZone.Transformer.RotationDegrees = 0;
                }

                // With fading the opacities sum to 1 (old 0.7 and new 0.3 at position 0.3);
                // without fading both stay fully opaque.
                setZoneOpacityNotZero(oldZone, fade ? (1 - position) : 1);
                setZoneOpacityNotZero(newZone, fade ? position : 1);
            }

            public override string ToString()
            {
                return "Slide" + Constants.capitalize(Direction.ToString()) + (StaticReveal ? "Reveal" : "") + (Rotate ? "Rotate" : "") + (Fade ? "Fade" : "");
            }
        }

        /// <summary>
        /// Two halves split at position 0.5: the old zone shrinks to nothing, then the new zone
        /// grows from nothing. Each half can optionally spin and fade.
        /// </summary>
        public class ZoomOutEffect : TransitionEffectBase
        {
            //***************************************************
            public override EComplexity Complexity
            {
                get
                {
                    if (Rotate)
                        return EComplexity.complex;
                    return EComplexity.moderate;
                }
            }

            //***************************************************
            public bool Rotate { get; set; }
            public bool Fade { get; set; }

            //***************************************************
            public override void evaluate(MediaZone oldZone, MediaZone newZone, double position)
            {
                // val runs from 1 to -1. Position 0.25 gives 0.5, the old zone at half size; 0.75
                // gives -0.5, the new zone at half size. Exactly 0.5 falls into the second branch,
                // with the new zone at scale 0.
                double val = 1 - position * 2;
                if (val > 0)
                {
                    oldZone.Transformer.ScaleX = oldZone.Transformer.ScaleY = (float)val;
                    if (Rotate)
                    {
                        // The old zone turns from 360 degrees toward 0 as it shrinks.
                        oldZone.Transformer.RotationDegrees = (float)(val * 360);
                    }

                    if (Fade)
                    {
                        setZoneOpacityNotZero(oldZone, val);
                    }
                    else
                    {
                        setZoneOpacityNotZero(oldZone, 1);
                    }

                    // The new zone is kept nearly invisible for the whole first half.
                    setZoneOpacityNotZero(newZone, 0);
                }
                else
                {
                    // Once hidden, the old zone's scale and rotation are reset, so only the new
                    // zone carries a transform.
                    oldZone.Transformer.ScaleX = oldZone.Transformer.ScaleY = 1;
                    oldZone.Transformer.RotationDegrees = 0;
                    setZoneOpacityNotZero(oldZone, 0);

                    newZone.Transformer.ScaleX = newZone.Transformer.ScaleY = (float)Math.Abs(val);
                    if (Rotate)
                    {
                        // -val runs from 0 to 1, so the new zone turns from 0 to 360 degrees while
                        // it grows.
                        newZone.Transformer.RotationDegrees = (float)(-val * 360);
                    }

                    if (Fade)
                    {
                        setZoneOpacityNotZero(newZone, Math.Abs(val));
                    }
                    else
                    {
                        setZoneOpacityNotZero(newZone, 1);
                    }
                }
            }

            public override String ToString()
            {
                return "ZoomOut" + (Rotate ? "Rotate" : "") + (Fade ? "Fade" : "");
            }
        }

        /// <summary>
        /// Single-phase version: over the whole range the old zone shrinks and fades while the new
        /// one grows and fades in. Position 0.25 gives the old zone scale and opacity 0.75 and the
        /// new zone scale and opacity 0.25.
        /// </summary>
        public class ZoomOutFadeShortEffect : TransitionEffectBase
        {
            //***************************************************
            public override EComplexity Complexity
            {
                get
                {
                    if (!Rotate)
                        return EComplexity.simple;
                    return EComplexity.moderate;
                }
            }

            //***************************************************
            public bool Rotate { get; set; }

            //***************************************************
            public override void evaluate(MediaZone oldZone, MediaZone newZone, double position)
            {
                oldZone.Transformer.ScaleX = oldZone.Transformer.ScaleY = (float)(1 - position);
                if (Rotate)
                {
                    // Both zones share the angle, from 0 to 360 degrees.
                    newZone.Transformer.RotationDegrees = oldZone.Transformer.RotationDegrees = (float)(position * 360);
                }

                setZoneOpacityNotZero(oldZone, 1 - position);

                newZone.Transformer.ScaleX = newZone.Transformer.ScaleY = (float)position;
                // Reads the old zone's floored opacity, so the two sum to 1. At position 1 the new
                // zone sits at 0.99999 until end() sets exactly 1.
                setZoneOpacityNotZero(newZone, 1 - oldZone.Opacity);
            }

            public override String ToString()
            {
                return "ZoomOut" + (Rotate ? "Rotate" : "") + "FadeShort";
            }
        }

        /// <summary>
        /// Two halves split at 0.5: the old zone enlarges from scale 1 toward 6 while fading out,
        /// then the new zone shrinks from 6 to 1 while fading in.
        /// </summary>
        public class ZoomInEffect : TransitionEffectBase
        {
            //***************************************************
            public override EComplexity Complexity
            {
                get
                {
                    if (!Rotate)
                        return EComplexity.moderate;
                    return EComplexity.complex;
                }
            }
        
            //***************************************************
            public bool Rotate { get; set; }

            //***************************************************
            public override void evaluate(MediaZone oldZone, MediaZone newZone, double position)
            {
                double val = 1 - position * 2;
                if (val > 0)
                {
                    // (1 - val) * 5 + 1: position 0.25 gives val 0.5 and scale 3.5; close to 0.5
                    // the scale approaches 6.
                    oldZone.Transformer.ScaleX = oldZone.Transformer.ScaleY = (float)(1 - val) * 5 + 1;
                    if (Rotate)
                    {
                        oldZone.Transformer.RotationDegrees = (float)(val * 360);
                    }
                    // Opacity follows val, so the old zone is half transparent at position 0.25
                    // and nearly gone close to 0.5.
                    setZoneOpacityNotZero(oldZone, val);
                    setZoneOpacityNotZero(newZone, 0);
                }
                else
                {
                    oldZone.Transformer.ScaleX = oldZone.Transformer.ScaleY = 1;
                    oldZone.Transformer.RotationDegrees = 0;
                    setZoneOpacityNotZero(oldZone, 0);

                    // (1 + val) * 5 + 1 runs from 6 at position 0.5 down to 1 at position 1;
                    // position 0.75 gives 3.5.
                    newZone.Transformer.ScaleX = newZone.Transformer.ScaleY = (float)(1 + val) * 5 + 1;
                    if (Rotate)
                    {
                        newZone.Transformer.RotationDegrees = (float)(-val * 360);
                    }
                    // Opacity |val| rises from 0 at the midpoint to 1 at the end.
                    setZoneOpacityNotZero(newZone, Math.Abs(val));
                }
            }

            public override String ToString()
            {
                return "ZoomIn" + (Rotate ? "Rotate" : "");
            }
        }

        /// <summary>
        /// Like ZoomIn, except that in the first half both zones enlarge together while the new
        /// zone fades in as the old fades out. In the second half the new zone is fully opaque
        /// while it shrinks back to scale 1.
        /// </summary>
        public class ZoomInFadeEffect : TransitionEffectBase
        {
            //***************************************************
            public override EComplexity Complexity
            {
                get
                {
                    if (!Rotate)
                        return EComplexity.moderate;
                    return EComplexity.complex;
                }
            }
        
            //***************************************************
            public bool Rotate { get; set; }

            //***************************************************
            public override void evaluate(MediaZone oldZone, MediaZone newZone, double position)
            {
                double val = 1 - position * 2;
                if (val > 0)
                {
                    // Both zones get the same scale: position 0.25 gives 3.5 for each.
                    newZone.Transformer.ScaleX = newZone.Transformer.ScaleY = oldZone.Transformer.ScaleX = oldZone.Transformer.ScaleY = (float)(1 - val) * 5 + 1;
                    if (Rotate)
                    {
                        newZone.Transformer.RotationDegrees = oldZone.Transformer.RotationDegrees = (float)(val * 360);
                    }
                    setZoneOpacityNotZero(oldZone, val);
                    // Uses the old zone's floored opacity, so position 0.25 gives old 0.5 and new
                    // 0.5.
                    setZoneOpacityNotZero(newZone, 1-oldZone.Opacity);
                }
                else
                {
                    oldZone.Transformer.ScaleX = oldZone.Transformer.ScaleY = 1;
                    oldZone.Transformer.RotationDegrees = 0;
                    setZoneOpacityNotZero(oldZone, 0);

                    newZone.Transformer.ScaleX = newZone.Transformer.ScaleY = (float)(1 + val) * 5 + 1;
                    if (Rotate)
                    {
                        newZone.Transformer.RotationDegrees = (float)(-val * 360);
                    }
                    // Set directly rather than through the floor helper, so the new zone stays at
                    // exactly 1 for the whole second half.
                    newZone.Opacity = 1;
                }
            }
        
            public override String ToString()
            {
                return "ZoomIn" + (Rotate ? "Rotate" : "") + "Fade";
            }
        }

        /// <summary>
        /// Single-phase: the old zone enlarges toward scale 6 and fades out, while the new zone
        /// grows from 0 to 1 and fades in.
        /// </summary>
        public class ZoomInFadeShortEffect : TransitionEffectBase
        {
            //***************************************************
            public override EComplexity Complexity
            {
                get
                {
                    if (!Rotate)
                        return EComplexity.simple;
                    return EComplexity.moderate;
                }
            }

            //***************************************************
            public bool Rotate { get; set; }

            //***************************************************
            public override void evaluate(MediaZone oldZone, MediaZone newZone, double position)
            {
                var val = 1 - position;
                // Sets both zones to position * 5 + 1. The new zone's scale is overwritten after
                // the opacities are set, so only the old zone keeps this value; position 0.4 gives
                // an old-zone scale of 3.
                newZone.Transformer.ScaleX = newZone.Transformer.ScaleY = oldZone.Transformer.ScaleX = oldZone.Transformer.ScaleY =
                    (float)(1 - val) * 5 + 1;
                if (Rotate)
                {
                    // Both zones turn from 360 degrees down to 0.
                    newZone.Transformer.RotationDegrees = oldZone.Transformer.RotationDegrees = (float)(val * 360);
                }
                setZoneOpacityNotZero(oldZone, val);
                // Computed from the old zone's floored opacity; position 0.4 gives old 0.6 and new
                // 0.4.
                setZoneOpacityNotZero(newZone, 1 - oldZone.Opacity);
                // The new zone's final scale equals the position, 0.4 in the example above.
                newZone.Transformer.ScaleX = newZone.Transformer.ScaleY = (float)(1 - val);
            }
        
            public override String ToString()
            {
                return "ZoomIn" + (Rotate ? "Rotate" : "") + "FadeShort";
            }
        }

        /// <summary>
        /// A cross fade while both zones spin a full turn together: positive degrees for CCW and
        /// negative degrees for CW.
        /// </summary>
        public class RotateEffect : TransitionEffectBase
        {
            //***************************************************
            public override EComplexity Complexity
            {
                get
                {
                    return EComplexity.complex;
                }
            }

            public enum EDirection
            {
                CW, CCW
            }
        
            //***************************************************
            public EDirection Direction { get; set; }

            //***************************************************
            public override void evaluate(MediaZone oldZone, MediaZone newZone, double position)
            {
                setZoneOpacityNotZero(oldZone, 1 - position);
                setZoneOpacityNotZero(newZone, 1 - oldZone.Opacity);
                
                // The negation comes after the opacities are set, which use the original 0-to-1
                // position; moving it earlier would feed negative values into the opacity
                // calculations.
                if (Direction == EDirection.CW)
                {
                    position = -position;
                }

                // Position 0.25 gives 90 degrees for CCW and -90 for CW.
                newZone.Transformer.RotationDegrees = oldZone.Transformer.RotationDegrees = (float) (position*360);
            }

            public override String ToString()
            {
                return "Rotate" + Constants.capitalize(Direction.ToString());
            }
        }

        /// <summary>
        /// A cross fade with a half turn. The new zone is drawn 180 degrees ahead of the old, so it
        /// starts upside down and ends upright.
        /// </summary>
        public class RotateShortEffect : TransitionEffectBase
        {
            //***************************************************
            public override EComplexity Complexity
            {
                get
                {
                    return EComplexity.simple;
                }
            }

            public enum EDirection
            {
                CW, CCW
            }
        
            //***************************************************
            public EDirection Direction { get; set; }

            //***************************************************
            public override void evaluate(MediaZone oldZone, MediaZone newZone, double position)
            {
                setZoneOpacityNotZero(oldZone, 1 - position);
                setZoneOpacityNotZero(newZone, 1 - oldZone.Opacity);
                
                if (Direction == EDirection.CW)
                {
                    position = -position;
                }

                oldZone.Transformer.RotationDegrees = (float) (position*180);
                // CCW: old goes from 0 to 180 and new from 180 to 360. CW: old goes from 0 to -180
                // and new from 180 to 0. Either way the new zone ends at an upright angle, which
                // end() then sets to 0.
                newZone.Transformer.RotationDegrees = oldZone.Transformer.RotationDegrees + 180;
            }

            public override String ToString()
            {
                return "Rotate" + Constants.capitalize(Direction.ToString()) + "Short";
            }
        }

        /// <summary>
        /// Split at 0.5: the old zone is squeezed to nothing along one axis, then the new zone
        /// expands along that axis. An optional rotation adds half a turn per half, or a full turn
        /// per half with FullRotate.
        /// </summary>
        public class FlipEffect : TransitionEffectBase
        {
            //***************************************************
            public override EComplexity Complexity
            {
                get
                {
                    if (Rotate)
                        return EComplexity.complex;
                    return EComplexity.moderate;
                }
            }
        
            public enum EDirection
            {
                horizontal, vertical
            }
        
            //***************************************************
            public bool Rotate { get; set; }

            //***************************************************
            public bool FullRotate { get; set; }

            //***************************************************
            public EDirection Direction { get; set; }

            //***************************************************
            public override void evaluate(MediaZone oldZone, MediaZone newZone, double position)
            {
                // val runs from 1 to -1. Horizontal squeezes ScaleX and vertical squeezes ScaleY;
                // the other axis is left as it was.
                var val = 1 - position * 2;
                var deg = FullRotate ? 360 : 180;
                if (val > 0)
                {
                    if (Direction == EDirection.horizontal)
                    {
                        oldZone.Transformer.ScaleX = (float)val;
                    }
                    else
                    {
                        oldZone.Transformer.ScaleY = (float) val;
                    }

                    if (Rotate)
                    {
                        // deg - val * deg goes from 0 to deg across the first half and on to twice
                        // deg across the second. With deg 180 and position 0.75 (val -0.5), the
                        // new zone is at 270 degrees.
                        oldZone.Transformer.RotationDegrees = (float) (deg - val*deg);
                    }

                    // Opacity switches hard at the midpoint: the old zone is fully shown and the
                    // new nearly hidden in the first half, and the reverse in the second.
                    setZoneOpacityNotZero(oldZone, 1);
                    setZoneOpacityNotZero(newZone, 0);
                }
                else
                {
                    setZoneOpacityNotZero(oldZone, 0);

                    if (Direction == EDirection.horizontal)
                    {
                        // -val grows from 0 to 1, so the new zone opens out to its full size by
                        // position 1.
                        newZone.Transformer.ScaleX = (float)(-val);
                    }
                    else
                    {
                        newZone.Transformer.ScaleY = (float)(-val);
                    }

                    if (Rotate)
                    {
                        newZone.Transformer.RotationDegrees = (float)(deg - deg*val);
                    }

                    setZoneOpacityNotZero(newZone, 1);
                }
            }

            public override String ToString()
            {
                return "Flip" + Constants.capitalize(Direction.ToString()) + (Rotate ? "Rotate" : "");
            }
        }

        //***************************************************

        public MediaCrossfader(MediaZone media1, MediaZone media2)
        {
            // The zones are fixed here and only their roles change. play pairs the least and most
            // visible of them, or pairs a zone already holding the media with the first other
            // zone.
            m_zones = new MediaZone[] { media1, media2 };
        }

        /// <summary>
        /// Transition length in milliseconds, 2000 by default. play treats 0 or less as an
        /// immediate switch, and evaluate divides elapsed time by it only when it is positive.
        /// </summary>
        public int CrossfadeMs
        {
            get { return m_crossfadeMs; }
            set { m_crossfadeMs = value; }
        }

        public TransitionEffect Effect
        {
            get
            {
                return m_effect;
            }
            set
            {
                // Null and the same instance are ignored, so this setter can never make Effect
                // null.
                if (m_effect == value || value == null)
                    return;

                lock (m_lockObject)
                {
                    var oldEffect = m_effect;
                    m_effect = value;
                    // There is a transition to carry over only when both roles are assigned. The
                    // old effect's end() first clears any transforms it left behind, then the new
                    // effect is applied at the same point.
                    if (m_zoneBeingActivated != null && m_zoneBeingFaded != null)
                    {
                        oldEffect.end(m_zoneBeingFaded, m_zoneBeingActivated);
                        // Exactly 0 or 1 is shown directly as the start or finished state.
                        // Anything in between goes through seek, which queues m_position as a
                        // manual position for the next evaluate; the lock is re-entered there,
                        // which C# lock allows on the same thread. That evaluate also clears
                        // m_isCrossfading, so a timed transition stops advancing at that point.
                        if (m_position == 0)
                        {
                            m_zoneBeingActivated.Opacity = 0;
                            m_zoneBeingFaded.Opacity = 1;
                        }
                        else if (m_position == 1)
                        {
                            m_zoneBeingActivated.Opacity = 1;
                            m_zoneBeingFaded.Opacity = 0;
                        }
                        else
                        {
                            seek(m_zoneBeingActivated, m_zoneBeingFaded, m_position);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops any pending seek and asks the next evaluate to finish the transition through
        /// endCrossfade; until then Position reports 1.
        /// </summary>
        public void forceEnd()
        {
            lock (m_lockObject)
            {
                m_manualPosition = double.MinValue;
                m_forceEndCrossfadeRequested = true;
            }
        }

        /// <summary>
        /// Applied to the raw position only when it is handed to the effect; Position and
        /// m_position stay untransformed.
        /// </summary>
        public PositionTransformer.ETransform PositionTransform { get; set; }

        public void play(MediaSlot media)
        {
            lock (m_lockObject)
            {
                //ignore redundant changes
                if (m_isCrossfading)
                {
                    // While crossfading, a request for the media already being activated changes
                    // nothing; any other media starts a new transition from the zones' current
                    // state.
                    if (m_zoneBeingActivated.Media == media)
                        return;
                }
                else if (m_zoneBeingActivated != null && m_zoneBeingActivated.Media == media && m_effect.isDone(m_zoneBeingFaded, m_zoneBeingActivated))
                {
                    // When idle, the same media is ignored only if the effect reports the zones
                    // finished; otherwise the request goes ahead and restarts the transition.
                    return;
                }

                if (media != null)
                {
                    //is one of our zones already playing the desired media?
                    //Note: This really only happens for multi-frame items (not common)
                    var zone = m_zones.FirstOrDefault(z => z.Media == media);
                    // No zone holds the media. OrderBy is stable, so when opacities are equal
                    // (both 0 after play(null)) the first zone passed to the constructor counts as
                    // least visible.
                    if (zone == null)
                    {
                        //no, none of out zones is playing the desired media, so we have to
                        //pick the least visible zone to be the one that loads the desired media
                        var zoneRange = m_zones.OrderBy(z => z.Opacity);
                        MediaZone zoneBeingOccluded = zoneRange.First();

                        // With a timed transition the hidden zone loads the media and fades in
                        // over the visible one; for opacities 1 and 0.00001, the 0.00001 zone is
                        // activated. With no transition the visible zone loads the media in place,
                        // and forceEnd makes it fully opaque.
                        if (m_crossfadeMs > 0)
                        {
                            m_zoneBeingFaded = zoneRange.Last();
                            m_zoneBeingActivated = zoneBeingOccluded;
                        }
                        else
                        {
                            m_zoneBeingFaded = zoneBeingOccluded;
                            m_zoneBeingActivated = zoneRange.Last();
                        }
                        m_zoneBeingActivated.Media = media;
                    }
                    else
                    {
                        //yes, one of our zones is already playing the desired media,
                        //so simply use that zone as the one being crossfaded to, and
                        //the other one (not playing the desired media) as the one being
                        //crossfaded fromZone
                        m_zoneBeingActivated = zone;
                        // The activated zone keeps its media, so nothing is reloaded; the faded
                        // role goes to the other zone.
                        m_zoneBeingFaded = m_zones.Except(new[] { m_zoneBeingActivated }).First();
                    }

                    // Starts a timed transition: the stopwatch is restarted and the position set
                    // to 0. Any earlier pending seek or forced end is discarded, so it cannot
                    // override the new run.
                    if (m_crossfadeMs > 0)
                    {
                        m_crossfadeWatch.Restart();
                        m_isCrossfading = true;
                        m_manualPosition = double.MinValue;
                        m_forceEndCrossfadeRequested = false;
                        m_position = 0;
                    }
                    else
                    {
                        //no crossfade - activate immediately
                        forceEnd();
                    }
                }
                else
                {
                    // Null media clears both zones and hides them with an exact opacity of 0; the
                    // role fields keep their previous zones.
                    m_isCrossfading = false;
                    m_manualPosition = double.MinValue;
                    m_forceEndCrossfadeRequested = false;
                    foreach (var z in m_zones)
                    {
                        z.Media = null;
                        z.Opacity = 0;
                    }
                    m_position = 0;
                }
            }
        }

        /// <summary>
        /// Starts a timed transition between the given zones without touching their media. Unlike
        /// play, it leaves pending seek and forced-end requests in place, and evaluate gives those
        /// priority.
        /// </summary>
        public void crossfade(MediaZone zoneBeingActivated, MediaZone zoneBeingFaded)
        {
            lock (m_lockObject)
            {
                m_isCrossfading = true;
                m_zoneBeingActivated = zoneBeingActivated;
                m_zoneBeingFaded = zoneBeingFaded;
                m_crossfadeWatch.Restart();
                m_position = 0;
            }
        }

        /// <summary>
        /// Only records the request. The next evaluate applies the position through the current
        /// effect and stops any timed transition, without calling end() even at 1.
        /// </summary>
        public void seek(MediaZone zoneBeingActivated, MediaZone zoneBeingFaded, double position)
        {
            lock (m_lockObject)
            {
                m_zoneBeingActivated = zoneBeingActivated;
                m_zoneBeingFaded = zoneBeingFaded;
                m_manualPosition = position;
            }
        }

        public MediaZone ZoneBeingActivated
        {
            get { return m_zoneBeingActivated; }
        }

        /// <summary>
        /// Uses the same priority as evaluate: a pending seek, then a pending forced end reported
        /// as 1, then the last computed position. A queued request is therefore visible before
        /// evaluate consumes it.
        /// </summary>
        public double Position
        {
            get
            {
                lock (m_lockObject)
                {
                    if (m_manualPosition != double.MinValue)
                        return m_manualPosition;

                    if (m_forceEndCrossfadeRequested)
                        return 1;

                    return m_position;
                }
            }
        }

        /// <summary>
        /// Meant to be called once per frame. At most one source decides this frame's position, in
        /// this order: a pending seek, a forced end, then the stopwatch.
        /// </summary>
        public void evaluate()
        {
            lock (m_lockObject)
            {
                var evaluateCrossfadeEffect = false;
                if (m_manualPosition != double.MinValue)
                {
                    // A seek takes manual control, so the timed transition does not resume after
                    // it.
                    m_isCrossfading = false;
                    m_position = m_manualPosition;

                    evaluateCrossfadeEffect = true;
                }
                else if (m_forceEndCrossfadeRequested)
                {
                    endCrossfade();
                }
                else if (m_isCrossfading)
                {
                    if (m_crossfadeMs > 0)
                    {
                        // Elapsed time divided by the duration, capped at 1: 500 ms into a 2000 ms
                        // transition gives 0.25.
                        var pos = Math.Min(1, (double)m_crossfadeWatch.ElapsedMilliseconds / m_crossfadeMs);
                        m_position = pos;
                        evaluateCrossfadeEffect = true;
                    }

                    // Once the duration is reached, the frame ends through endCrossfade instead of
                    // evaluate. The zones then finish in end()'s exact state rather than with the
                    // floored opacities evaluate would leave.
                    if (m_crossfadeMs == 0 || m_crossfadeWatch.ElapsedMilliseconds >= m_crossfadeMs)
                    {
                        endCrossfade();
                        evaluateCrossfadeEffect = false;
                    }
                }

                if (evaluateCrossfadeEffect)
                {
                    // The faded zone goes first, matching the effect's oldZone parameter.
                    m_effect.evaluate(m_zoneBeingFaded, m_zoneBeingActivated, PositionTransformer.apply(PositionTransform, m_position));
                }

                // Seek and forced-end requests are one-shot and are consumed by every call,
                // whether or not they were acted on.
                m_manualPosition = double.MinValue;
                m_forceEndCrossfadeRequested = false;
            }
        }

        /// <summary>
        /// Needs both role fields assigned, since it passes them straight to end(). Afterwards the
        /// position stays 1 until play, crossfade or a seek changes it.
        /// </summary>
        private void endCrossfade()
        {
            m_effect.end(m_zoneBeingFaded, m_zoneBeingActivated);

            m_crossfadeWatch.Stop();

            m_isCrossfading = false;
            m_position = 1;
        }

        //***************************************************
        private bool m_forceEndCrossfadeRequested;

        /// <summary>
        /// double.MinValue marks that no seek is pending; any other value is a queued position.
        /// </summary>
        private double m_manualPosition = double.MinValue;
        /// <summary>
        /// Raw progress before PositionTransform, read by Position and by the Effect setter.
        /// </summary>
        private double m_position;

        /// <summary>
        /// The two zones from the constructor.
        /// </summary>
        private MediaZone[] m_zones;

        /// <summary>
        /// The roles stay null until the first play with media, crossfade or seek.
        /// </summary>
        private MediaZone m_zoneBeingActivated;
        private MediaZone m_zoneBeingFaded;

        /// <summary>
        /// Set while the stopwatch drives the position; cleared by endCrossfade, by an applied
        /// seek, or by play(null).
        /// </summary>
        private bool m_isCrossfading;

        /// <summary>
        /// Guards the transition state for play, seek, crossfade, forceEnd, evaluate, Position and
        /// the Effect setter.
        /// </summary>
        private object m_lockObject = new object();

        //durations
        private int m_crossfadeMs = 2000;
        /// <summary>
        /// Restarted for each timed transition and stopped by endCrossfade; its elapsed time over
        /// m_crossfadeMs gives the position.
        /// </summary>
        private Stopwatch m_crossfadeWatch = new Stopwatch();

        /// <summary>
        /// Starts as a plain cross fade, and the setter rejects null, so Effect is never null.
        /// </summary>
        private TransitionEffect m_effect = new CrossfadeEffect()
            {
                FadeMode = CrossfadeEffect.EFadeMode.cross
            };
    }
}
