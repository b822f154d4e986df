using System;

namespace ELM.Model.Voxel;

/// <summary>
/// Resolution plan for the voxel slice raster: supersample factor, full-slice bitmap size,
/// scale, LED pitch in CPixels and total memory.
/// </summary>
public readonly struct SliceRasterPlan
{
    internal SliceRasterPlan(int supersample, int width, int height, double scale, double pitchPx, long totalBytes)
    {
        Supersample = supersample;
        BitmapWidth = width;
        BitmapHeight = height;
        Scale = scale;
        PitchPx = pitchPx;
        TotalBytes = totalBytes;
    }

    /// <summary>Supersample factor k (1, 2, 4, or 8).</summary>
    public int Supersample { get; }

    /// <summary>Full-slice raster width in CPixels = baseWidth * k.</summary>
    public int BitmapWidth { get; }

    /// <summary>Full-slice raster height in CPixels = baseHeight * k.</summary>
    public int BitmapHeight { get; }

    /// <summary>Raster pixels per plane unit = BitmapWidth / plane width.</summary>
    public double Scale { get; }

    /// <summary>LED spacing in full-slice CPixels.</summary>
    public double PitchPx { get; }

    /// <summary>Aggregated budget: slices * full-slice CPixels * 8 bytes.</summary>
    public long TotalBytes { get; }

    /// <summary>True when LEDs are dots (4+ CPixels apart); false = square-blob regime.</summary>
    public bool ShapeExpressible => PitchPx >= VoxelSliceRaster.MIN_SHAPE_PITCH_PX;

    /// <summary>Full-slice bitmap size for a CPixel plane = base-plane size * k.</summary>
    public void bitmapSizeFor(int sw, int sh, out int bw, out int bh)
    {
        // Sizes of zero or less are treated as 1.
        VoxelSliceRaster.baseSize(Math.Max(1, sw), Math.Max(1, sh), out int baseW, out int baseH);
        bw = baseW * Supersample;
        bh = baseH * Supersample;
    }
}

/// <summary>
/// Single source of truth for the voxel slice-raster resolution.
///
/// Plans from LED spacing in CPixels, the memory budget and the bitmap size cap: the base
/// plane shape is preserved when it fits, with k shrinking to the largest power-of-two that
/// satisfies the 1024-CPixel target and the 32 MiB raster budget.
/// </summary>
public static class VoxelSliceRaster
{
    /// <summary>Per-axis longer-side cap of the base (k=1) slice plane, in CPixels.</summary>
    public const int MAX_SLICE_DIM = 512;

    /// <summary>Per-layer raster budget for slices * full-slice ushort4, 32 MiB.</summary>
    public const long BUDGET_BYTES = 32L * 1024 * 1024;

    /// <summary>Target LED spacing after supersample, in CPixels.</summary>
    public const double TARGET_PITCH_PX = 48.0;

    /// <summary>Longer-side target for the full-slice raster.</summary>
    public const int TARGET_BITMAP_DIM = 1024;

    /// <summary>Hard cap on max(width,height) for one full-slice CPixel image.</summary>
    public const int MAX_BITMAP_DIM = 4096;

    /// <summary>Below this LED spacing in CPixels, shapes are expected to dissolve into squares.</summary>
    public const double MIN_SHAPE_PITCH_PX = 4.0;

    /// <summary>
    /// Plans the raster for <paramref name="sliceCount"/> slices of a plane. Without
    /// supersampling k is 1; otherwise k is the smallest of the pitch, size and budget
    /// factors, limited to 8 and to <see cref="MAX_BITMAP_DIM"/>.
    /// </summary>
    public static SliceRasterPlan plan(int sliceCount, int planeW, int planeH, int inPlaneLayersX, int inPlaneLayersY, bool allowSupersample)
    {
        int slices = Math.Max(1, sliceCount);
        int pw = Math.Max(1, planeW);
        int ph = Math.Max(1, planeH);

        baseSize(pw, ph, out int baseW, out int baseH);
        // The scale is below 1 only when baseSize had to shrink the plane.
        double scale = baseW / (double)pw;

        double pitchPxNative = double.MaxValue;
        // The pitch is extent / (layers - 1); for example, 10 layers across 90 gives 10.
        if (inPlaneLayersX > 1) pitchPxNative = Math.Min(pitchPxNative, pw / (double)(inPlaneLayersX - 1));
        if (inPlaneLayersY > 1) pitchPxNative = Math.Min(pitchPxNative, ph / (double)(inPlaneLayersY - 1));
        // With no grid on either axis, the shorter plane side stands in for the pitch.
        if (pitchPxNative == double.MaxValue) pitchPxNative = Math.Min(pw, ph);

        int k = 1;
        if (allowSupersample)
        {
            // For example, a pitch of 10 gives k=8, because 10*4 = 40 is under 48.
            int kPitch = kFor(pitchPxNative * scale, TARGET_PITCH_PX);
            int kSize = kFor(Math.Max(baseW, baseH), TARGET_BITMAP_DIM);
            int kBudget = kForBudget(slices, baseW, baseH);
            k = Math.Min(kPitch, Math.Min(kSize, kBudget));
            if (k < 1) k = 1;
            if (k > 8) k = 8;
            while (k > 1 && (long)Math.Max(baseW, baseH) * k > MAX_BITMAP_DIM) k >>= 1;
        }

        int bw = baseW * k;
        int bh = baseH * k;
        // Each raster pixel takes 8 bytes: 4 channels of 2 bytes (ushort4).
        return new SliceRasterPlan(k, bw, bh, bw / (double)pw, pitchPxNative * scale * k, (long)slices * bw * bh * 4 * 2);
    }

    /// <summary>Smallest k in {1,2,4,8} with have * k >= want, else 8.</summary>
    public static int kFor(double have, double want)
    {
        // A pitch of zero or less gets the full factor of 8.
        if (have <= 0) return 8;
        for (int k = 1; k <= 8; k <<= 1)
            if (have * k >= want) return k;
        return 8;
    }

    /// <summary>Base (k=1) slice-plane dimensions: preserved up to MAX_SLICE_DIM, else scaled by 512/maxDim.</summary>
    public static void baseSize(int sw, int sh, out int baseW, out int baseH)
    {
        baseW = sw;
        baseH = sh;

        int maxDim = Math.Max(sw, sh);
        if (maxDim > MAX_SLICE_DIM)
        {
            double fit = MAX_SLICE_DIM / (double)maxDim;
            // Truncation can leave a side one pixel short; for example, 1000x500 becomes 512x256.
            baseW = Math.Max(1, (int)(sw * fit));
            baseH = Math.Max(1, (int)(sh * fit));
        }
    }

    private static int kForBudget(int slices, int baseW, int baseH)
    {
        // Largest k in {8,4,2} whose raster fits the budget, else 1.
        for (int k = 8; k > 1; k >>= 1)
        {
            // For example, one slice at 512x512: k=8 needs 134 MB, which is too much, and k=4
            // needs 33,554,432 bytes, exactly the budget.
            long a = (long)slices * baseW * k * baseH * k * 4L * 2;
            if (a <= BUDGET_BYTES) return k;
        }
        return 1;
    }
}
