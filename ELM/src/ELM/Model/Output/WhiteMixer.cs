using System;
using static ELM.Model.Constants;

namespace ELM.Model.Output
{
    /// <summary>
    /// Splits a white level over the emitters of a multi-emitter white strip so that their mix
    /// lands on the strip's target colour temperature.
    /// </summary>
    public static class WhiteMixer
    {
        /// <summary>
        /// One intensity (0..1) per emitter for the given luma. The target is reached by sharing
        /// the luma between the two emitters that enclose it; a target of 0 (none set) drives all
        /// emitters alike. With dimToWarm the target slides towards the warmest emitter as the
        /// luma drops.
        /// </summary>
        public static void solve(float[] ccts, double target, float luma, StripFixture.EWhiteDimBehaviour behaviour, Span<float> intensities)
        {
            int count = Math.Min(ccts.Length, intensities.Length);
            for (int e = 0; e < count; e++)
                intensities[e] = 0;
            if (count == 0)
                return;
            if (target == 0)
            {
                for (int e = 0; e < count; e++)
                    intensities[e] = luma;
                return;
            }

            int warmest = 0, coolest = 0;
            for (int e = 1; e < count; e++)
            {
                if (ccts[e] < ccts[warmest]) warmest = e;
                if (ccts[e] > ccts[coolest]) coolest = e;
            }
            if (behaviour == StripFixture.EWhiteDimBehaviour.dimToWarm)
                target = ccts[warmest] + (target - ccts[warmest]) * Math.Clamp(luma, 0f, 1f);

            if (target <= ccts[warmest])
            {
                intensities[warmest] = luma;
                return;
            }
            if (target >= ccts[coolest])
            {
                intensities[coolest] = luma;
                return;
            }

            // The closest emitter on each side of the target.
            int below = warmest, above = coolest;
            for (int e = 0; e < count; e++)
            {
                if (ccts[e] <= target && ccts[e] > ccts[below]) below = e;
                if (ccts[e] >= target && ccts[e] < ccts[above]) above = e;
            }
            if (below == above)
            {
                intensities[below] = luma;
                return;
            }
            float t = (float)((target - ccts[below]) / (ccts[above] - ccts[below]));
            intensities[below] = luma * (1 - t);
            intensities[above] = luma * t;
        }

        /// <summary>
        /// Colour the mix shows at full level: each emitter's colour temperature weighted by its
        /// intensity.
        /// </summary>
        public static RGB previewChroma(float[] ccts, double target, StripFixture.EWhiteDimBehaviour behaviour)
        {
            Span<float> intensities = stackalloc float[ccts.Length];
            solve(ccts, target, 1f, behaviour, intensities);
            double r = 0, g = 0, b = 0;
            for (int e = 0; e < ccts.Length; e++)
            {
                RGB c = ColorHelpers.Kelvin2RGB(ccts[e]);
                r += c.R * intensities[e];
                g += c.G * intensities[e];
                b += c.B * intensities[e];
            }
            return new RGB(RGB.clamp(r + .5), RGB.clamp(g + .5), RGB.clamp(b + .5));
        }
    }
}
