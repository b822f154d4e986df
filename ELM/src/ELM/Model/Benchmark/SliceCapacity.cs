using System;

namespace ELM.Model.Benchmark
{
    // How many full-window stage slices a measured blend rate affords.
    public static class SliceCapacity
    {
        // 1920 * 1080.
        public const long DEFAULT_WINDOW_PIXELS = 2_073_600L;

        // Stage slices one frame at the target frame rate allows, rounded down.
        public static int SlicesFor(double blendedPixelsPerSecond, long windowPixels,
            int targetFps, double headroomFactor)
        {
            if (targetFps <= 0) return 0;
            return slicesPerRedraw(blendedPixelsPerSecond, windowPixels, 1.0 / targetFps,
                headroomFactor);
        }

        // Stage slices one live-view redraw period (ms) allows, rounded down.
        public static int SlicesInLiveView(double blendedPixelsPerSecond, long windowPixels,
            int refreshMs, double headroomFactor)
        {
            if (refreshMs <= 0) return 0;
            return slicesPerRedraw(blendedPixelsPerSecond, windowPixels, refreshMs / 1000.0,
                headroomFactor);
        }

        // Rounded down: a part of a slice is not drawn in full. The headroom factor is
        // clamped to [0, 1].
        private static int slicesPerRedraw(double blendedPixelsPerSecond, long windowPixels,
            double periodSeconds, double headroomFactor)
        {
            if (blendedPixelsPerSecond <= 0 || windowPixels <= 0 || periodSeconds <= 0) return 0;
            // Headroom above 1 counts as 1; zero or negative gives no slices.
            double factor = headroomFactor <= 0 ? 0 : (headroomFactor > 1 ? 1 : headroomFactor);
            // At 2e9 blended px/s, 1080p and 30 fps with factor 0.8: 0.8 * 2e9 / 30 / 2,073,600 is
            // about 25.7, so 25 slices.
            double slices = factor * blendedPixelsPerSecond * periodSeconds / windowPixels;
            // Guards against NaN or infinity coming in from the inputs.
            if (slices <= 0 || double.IsNaN(slices) || double.IsInfinity(slices)) return 0;
            // Saturates so the cast below cannot overflow.
            if (slices >= int.MaxValue) return int.MaxValue;
            return (int)Math.Floor(slices);
        }

        // Blended pixels per second, from the least-squares slope of frame time (ms) against
        // quad count. Falls back on the largest sample's own rate when the fit cannot answer.
        public static double FitPixelsPerSecond(
            System.Collections.Generic.IReadOnlyList<GpuBenchmark.BlendSample> samples,
            long quadPixels)
        {
            const double MS_PER_SECOND = 1000.0;
            if (samples == null || samples.Count == 0 || quadPixels <= 0) return 0;

            // Samples without quads or without a frame time are skipped.
            int n = 0;
            double qSum = 0, tSum = 0, qq = 0, qt = 0;
            GpuBenchmark.BlendSample largest = null;
            foreach (var s in samples)
            {
                if (s == null || s.Quads < 1 || s.MsPerFrame <= 0) continue;
                n++;
                qSum += s.Quads;
                tSum += s.MsPerFrame;
                qq += (double)s.Quads * s.Quads;
                qt += (double)s.Quads * s.MsPerFrame;
                if (largest == null || s.Quads > largest.Quads) largest = s;
            }
            if (n == 0) return 0;

            if (n >= 2)
            {
                // The denominator of the least-squares slope; it is zero when every kept sample
                // has the same quad count.
                double det = n * qq - qSum * qSum;
                if (det > 0)
                {
                    // The slope in ms per quad; the intercept, a fixed per-frame cost, is left out
                    // of the rate.
                    double msPerQuad = (n * qt - qSum * tSum) / det;
                    if (msPerQuad > 0)
                        return quadPixels / (msPerQuad / MS_PER_SECOND);
                }
            }
            // Falls back when the slope is not positive or cannot be found; this rate includes the
            // fixed per-frame cost.
            return (double)largest.Quads * quadPixels / (largest.MsPerFrame / 1000.0);
        }
    }
}
