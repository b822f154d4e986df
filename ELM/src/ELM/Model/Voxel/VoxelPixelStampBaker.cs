using System;
using System.Collections.Generic;

namespace ELM.Model.Voxel;

/// <summary>
/// Pure math for the LED Map "Pixel" voxel look — no GPU, no WPF, fully unit-testable so an
/// off-by-one at a stamp edge shows up in the suite instead of on a tour screen.
/// </summary>
public static class VoxelPixelStampBaker
{
    /// Worst-case footprint taps across all mapped LEDs.
    public const double PIXEL_TAP_BUDGET = 2_000_000.0;

    /// Emitter fill of the pitch box when the emitter diameter is unset.
    public const double FILL_DEFAULT = 0.6;

    /// Pitch fallback for non-finite or non-positive pitches.
    public const double PITCH_FALLBACK = 3.0;

    /// Hard radius cap for big rigs.
    public const int MAX_RADIUS = 63;

    /// Band widths at or below this count as no band.
    private const double BAND_EPS = 1e-6;

    /// Above this many LEDs <see cref="estimatePitchPx"/> samples.
    private const int MAX_QUERY_SAMPLES = 8192;

    /// Worked-cells cap on the nearest-neighbour probe, so dense staging stays linear.
    private const int MAX_PROBE_STEPS = 500_000;

    // ───────────────────────────────────────────────────────────── the stamp bake

    public static VoxelPixelStamp bake(VoxelPixelLook look, double pitchPx, int mappedLedCount)
    {
        // A null look falls back to the default look, the same as in coreRadius and stampRadius.
        look = look ?? new VoxelPixelLook();
        pitchPx = SanitizePitch(pitchPx);

        // The stamp radius is already capped by 0.9 of the pitch and by the tap budget for this
        // LED count.
        double stampR = stampRadius(look, pitchPx, mappedLedCount);
        // The core is clamped to the stamp, so the falloff band between them is never negative.
        double coreR = Math.Min(coreRadius(look, pitchPx), stampR);
        double gamma = falloffGamma(look.BeamAngle);

        // The integer footprint is clamped to 0..MAX_RADIUS and stays inside 0.9 of the pitch.
        int footprint = RadiusFor(stampR, pitchPx);

        // Gather the footprint — only weight > 0 cells, dropping those under 0.5/255.
        var taps = new List<Tap>();
        for (int dy = -footprint; dy <= footprint; dy++)
        {
            for (int dx = -footprint; dx <= footprint; dx++)
            {
                double w = weightAt(look.Shape, dx, dy, coreR, stampR, gamma);
                if (w <= 0) continue;
                w = Math.Min(w, 1.0);
                byte q = (byte)Math.Round(255.0 * w, MidpointRounding.AwayFromZero);
                // A weight below 0.5/255 rounds to 0, and a zero tap is dropped rather than
                // stored.
                if (q == 0) continue;

                taps.Add(new Tap { DX = dx, DY = dy, W = q, D2 = dx * dx + dy * dy });
            }
        }

        // Pitch smaller than the sampling pixel — the whole footprint is the centre tap. A
        // plain min-alpha voxel, degenerated but never a dead one.
        if (taps.Count == 0)
            return new VoxelPixelStamp(new int[] { 0 }, new int[] { 0 }, new byte[] { 255 }, 0);

        // Deterministic order: by distance, then row, then column.
        taps.Sort(CompareTaps);

        int count = taps.Count;
        int[] dxs = new int[count];
        int[] dys = new int[count];
        byte[] ws = new byte[count];
        int maxD = 0;

        for (int i = 0; i < count; i++)
        {
            dxs[i] = taps[i].DX;
            dys[i] = taps[i].DY;
            ws[i] = taps[i].W;
            // maxD is the Chebyshev (square) extent of the kept taps, not their Euclidean
            // distance.
            int d = Math.Max(Math.Abs(taps[i].DX), Math.Abs(taps[i].DY));
            if (d > maxD) maxD = d;
        }

        return new VoxelPixelStamp(dxs, dys, ws, maxD);
    }

    // ───────────────────────────────────────────────────────────── the looks' radii

    /// Core radius, in pixels, from the emitter diameter and the voxel scale.
    public static double coreRadius(VoxelPixelLook look, double pitchPx)
    {
        look = look ?? new VoxelPixelLook();
        pitchPx = SanitizePitch(pitchPx);

        // The 0.5 floor means the core always covers the centre pixel, even at zero emitter
        // diameter or size.
        return Math.Max(0.5, 0.5 * look.EmitterDiameter * pitchPx * look.SizeMul);
    }

    /// Stamp (bloom) radius, in pixels, capped by the pitch and the tap budget.
    public static double stampRadius(VoxelPixelLook look, double pitchPx, int mappedLedCount)
    {
        look = look ?? new VoxelPixelLook();
        pitchPx = SanitizePitch(pitchPx);

        // Glow 0 gives the bare core, and glow 1 gives 2.5 times the core radius.
        double r = coreRadius(look, pitchPx) * (1.0 + 1.5 * look.Glow);

        // For example, a pitch of 10 caps the radius at 9.
        double cap = 0.9 * pitchPx;
        if (r > cap) r = cap;

        double budget = radiusBudget(mappedLedCount);
        if (r > budget) r = budget;

        return r < 0 ? 0 : r;
    }

    /// Footprint cap so count x (2r+1)² stays within <see cref="PIXEL_TAP_BUDGET"/>.
    public static int radiusBudget(int mappedLedCount)
    {
        int n = Math.Max(1, mappedLedCount);

        // Worked numbers: 2000 LEDs give sqrt(1000)=31.6, so (31.6-1)/2 floors to 15, and 2000*31²
        // = 1,922,000 stays within budget. With 10,000,000 LEDs the value goes negative and is
        // clamped to 0.
        int rb = (int)Math.Floor((Math.Sqrt(PIXEL_TAP_BUDGET / n) - 1.0) / 2.0);
        if (rb < 0) rb = 0;
        if (rb > MAX_RADIUS) rb = MAX_RADIUS;

        return rb;
    }

    /// Falloff exponent from the beam angle — wide beam, wide halo.
    public static double falloffGamma(double beamAngleDeg)
    {
        double ba = double.IsNaN(beamAngleDeg) ? 120.0 : beamAngleDeg;
        if (ba < 60.0) ba = 60.0;
        if (ba > 180.0) ba = 180.0;

        // 60° gives 3.1 (tight halo), the NaN default of 120° gives 2.2, and 180° gives 1.3.
        return 3.1 - 1.8 * (ba - 60.0) / 120.0;
    }

    // ───────────────────────────────────────────────────────────── the shape kernels

    /// <summary>
    /// w(r), 0..1, of a shape. Square and round are 1 inside the core and fall off linearly
    /// to 0 at the stamp radius, dome has a flat top and a cosine edge, and glow falls off
    /// as (1 - u²)^gamma.
    ///
    /// Public + static so the tests pin every kernel without standing up a stamp.
    /// </summary>
    public static double weightAt(EVoxelPixelShape shape, double dx, double dy, double coreR, double stampR, double gamma)
    {
        // Written as !(stampR > 0) so a NaN radius also takes the single-centre-pixel path.
        if (!(stampR > 0))
            return (dx == 0 && dy == 0) ? 1.0 : 0.0;

        if (coreR > stampR) coreR = stampR;
        if (coreR < 0) coreR = 0;

        double r = Math.Sqrt(dx * dx + dy * dy);
        double band = stampR - coreR;

        switch (shape)
        {
            case EVoxelPixelShape.square:
            {
                double cheb = Math.Max(Math.Abs(dx), Math.Abs(dy));
                if (cheb <= coreR) return 1.0;
                // When the band is this thin there is no ramp, so anything outside the core is cut
                // off hard.
                if (band <= BAND_EPS || cheb >= stampR) return 0.0;
                return 1.0 - (cheb - coreR) / band;
            }

            case EVoxelPixelShape.round:
            {
                if (r <= coreR) return 1.0;
                if (band <= BAND_EPS || r >= stampR) return 0.0;
                return 1.0 - (r - coreR) / band;
            }

            case EVoxelPixelShape.dome:
            {
                // The dome keeps a flat top over 55% of the core.
                double flat = 0.55 * coreR;
                if (r <= flat) return 1.0;
                double domeSpan = stampR - flat;
                if (domeSpan <= BAND_EPS || r >= stampR) return 0.0;
                // The cosine runs from 1 at the flat edge down to 0 at stampR.
                return 0.5 * (1.0 + Math.Cos(Math.PI * (r - flat) / domeSpan));
            }

            default: // glow
            {
                if (r >= stampR) return 0.0;
                double u = r / stampR;
                // u runs from 0 to 1 inside the stamp, so the weight falls from 1 at the centre to
                // 0 at the edge.
                return Math.Pow(1.0 - u * u, gamma);
            }
        }
    }

    // ───────────────────────────────────────────────────────────── pitch from geometry

    /// <summary>
    /// Median nearest-neighbour grid distance, in pixels — one value for the whole rig.
    ///
    /// Uses a uniform hash grid sized from the bounding box; above
    /// <see cref="MAX_QUERY_SAMPLES"/> LEDs only a stride sample is queried. If no pitch is
    /// found, the cell size is widened once before falling back.
    /// </summary>
    public static double estimatePitchPx(int[] xs, int[] ys, int count, double fallback)
    {
        if (xs == null || ys == null) return fallback;
        // count is clamped to the shorter array, so mismatched arrays never index out of range.
        if (count > xs.Length) count = xs.Length;
        if (count > ys.Length) count = ys.Length;
        if (count < 2) return fallback;

        int minX = int.MaxValue, maxX = int.MinValue;
        int minY = int.MaxValue, maxY = int.MinValue;
        for (int i = 0; i < count; i++)
        {
            if (xs[i] < minX) minX = xs[i];
            if (xs[i] > maxX) maxX = xs[i];
            if (ys[i] < minY) minY = ys[i];
            if (ys[i] > maxY) maxY = ys[i];
        }

        // Computed in double with +1 per side, so a single row or column still has a non-zero area
        // and int spans cannot overflow.
        double area = ((double)maxX - minX + 1) * ((double)maxY - minY + 1);
        // The first cell size is about the mean spacing; for example, 100 LEDs over 100x100 give a
        // cell of 10.
        int start = (int)Math.Max(1.0, Math.Round(Math.Sqrt(area / count)));

        for (int attempt = 0; attempt < 2; attempt++)
        {
            double est = MedianNearest(xs, ys, count, minX, minY, start, out int samples);
            if (samples > 0 && est > 0) return est;
            // Grow the cell fourfold and retry once, because the probe only sees the 3x3 cells
            // around each LED.
            start *= 4;
        }

        return fallback;
    }

    // ───────────────────────────────────────────────────────────── internals

    private struct Tap
    {
        public int DX, DY, D2;
        public byte W;
    }

    private static int CompareTaps(Tap a, Tap b)
    {
        // Sort by distance, then row, then column, so equal-distance taps keep a stable order.
        if (a.D2 != b.D2) return a.D2 < b.D2 ? -1 : 1;
        if (a.DY != b.DY) return a.DY < b.DY ? -1 : 1;
        if (a.DX != b.DX) return a.DX < b.DX ? -1 : 1;
        return 0;
    }

    /// Non-finite or non-positive pitch → the fallback, so no caller divides by zero.
    private static double SanitizePitch(double a)
    {
        if (double.IsNaN(a) || double.IsInfinity(a) || a <= 0) return PITCH_FALLBACK;
        return a;
    }

    private static int RadiusFor(double stampR, double pitchPx)
    {
        int r = (int)Math.Floor(stampR);

        // Keep the footprint inside 0.9 of the pitch.
        int cap = (int)Math.Ceiling(0.9 * pitchPx) - 1;
        if (r > cap) r = cap;
        if (r < 0) r = 0;
        if (r > MAX_RADIUS) r = MAX_RADIUS;

        return r;
    }

    /// <summary>
    /// cy is cast to uint so a negative cy does not sign-extend into cx's high 32 bits.
    /// </summary>
    private static long CellKey(int cx, int cy) => ((long)cx << 32) | (uint)cy;

    /// <summary>Median nearest-neighbour distance over a stride sample; 0 when no pitch is measurable.</summary>
    private static double MedianNearest(int[] xs, int[] ys, int count, int minX, int minY, int cell, out int samples)
    {
        samples = 0;
        if (cell <= 0) return 0;

        // The chain form: each LED links to the LED entered before it in the same cell, so
        // the probe walks only real occupants.
        var start = new Dictionary<long, int>(count);
        int[] next = new int[count];
        for (int i = 0; i < count; i++)
        {
            // Coordinates are offset by the minimum so they are non-negative, and integer division
            // then floors to the cell.
            long key = CellKey((xs[i] - minX) / cell, (ys[i] - minY) / cell);
            // The new LED becomes the cell head and links to the previous head, or -1 if the cell
            // was empty.
            next[i] = start.TryGetValue(key, out int head) ? head : -1;
            start[key] = i;
        }

        // For example, 20,000 LEDs give a stride of 2, so 10,000 LEDs are queried.
        int stride = count > MAX_QUERY_SAMPLES
            ? count / MAX_QUERY_SAMPLES
            : 1;

        var dists = new List<double>(Math.Min(count, MAX_QUERY_SAMPLES) + 1);
        int budget = MAX_PROBE_STEPS;

        // Once the step budget runs out, the remaining LEDs are skipped and the median comes from
        // those already measured.
        for (int i = 0; i < count && budget > 0; i += stride)
        {
            int cx = (xs[i] - minX) / cell;
            int cy = (ys[i] - minY) / cell;

            long bestD2 = long.MaxValue;

            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (!start.TryGetValue(CellKey(cx + dx, cy + dy), out int j)) continue;
                    for (; j >= 0 && budget > 0; j = next[j])
                    {
                        budget--;
                        if (j == i) continue;

                        long ex = xs[j] - xs[i], ey = ys[j] - ys[i];
                        long d2 = ex * ex + ey * ey;
                        // d2 > 0 skips LEDs stacked on the same position, so duplicates never give
                        // a zero pitch.
                        if (d2 > 0 && d2 < bestD2) bestD2 = d2;
                    }
                }
            }

            // An LED with no neighbour in its 3x3 cells adds no sample.
            if (bestD2 == long.MaxValue) continue;

            dists.Add(Math.Sqrt(bestD2));
        }

        samples = dists.Count;
        if (samples == 0) return 0;

        dists.Sort();
        // With an even count this takes the upper of the two middle values.
        return dists[samples / 2];
    }
}
