/*
 * Shapes a progress value through the easing curve chosen by ETransform and returns the result;
 * apply keeps no state, and members without their own case, such as last, fall to default and
 * return the position unchanged.
 */
using System;

namespace ELM.Model.Media
{
    public class PositionTransformer
    {
        public enum ETransform
        {
            linear,
            log,
            exp,
            sigmoid,
            bounce,
            spring,
            glitch,
            replaceGlitch,
            last,
        }

        public static double apply(ETransform transform, double position)
        {
            switch (transform)
            {
                case ETransform.linear:
                    return position;
#pragma warning disable
                case ETransform.exp:
                    return position * position * position;
                case ETransform.log:
                    // Scaling to 1..10 before the base-10 log keeps 0 at 0 and 1 at 1 while rising
                    // fast early: 0.5 gives log10(5.5), about 0.74.
                    return Math.Log10(position * 9 + 1);
#pragma warning restore
                case ETransform.sigmoid:
                    // The formula alone gives 1/513 at 0 and 512/513 at 1, so the ends are set
                    // exactly; 0.5 gives 1/(1+2^0) = 0.5.
                    if (position == 0) return 0;
                    if (position == 1) return 1;
                    return 1.0 / (1.0 + Math.Pow(2, -(position * 18 - 9)));
                case ETransform.spring:
                    {
                        return position * Math.Abs(Math.Sin(position * 2.5 * Math.PI));
                    }
                case ETransform.bounce:
                    {
                        return Math.Min(Constants.restrainValue(Math.Pow(position * 2.2, 3), 0, 1), 1.0 + 0.45 * (1 - position) * (-Math.Abs(Math.Sin(position * 4 * Math.PI))));
                    }
                case ETransform.glitch:
                    {
                        position = Math.Sin(position * Math.PI / 2);
                        if (position >= 0.99)
                            return position;
                        // The sine-shaped value survives only where its percent value modulo 20
                        // exceeds 12: 0.4 gives about 0.588, so 58.8 leaves 18.8 and passes; 0.5
                        // gives 70.7, which leaves 10.7 and yields 0.
                        return (position * 100) % 20 > 12 ? position : 0;
                    }
                case ETransform.replaceGlitch:
                    {
                        position = Math.Sin(position * Math.PI / 2);
                        if (position >= 0.9)
                            return position;
                        return (position * 100) % 20 > 14 ? 1 : 0;
                    }
                default:
                    return position;
            }
        }
    }
}
