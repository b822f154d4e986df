using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace ELM.Model.Voxel;

/// <summary>
/// Slice axis math for LED Map. Public API carries <see cref="Point3D"/> (WPF / mesh bounds);
/// in-plane coordinates are produced by <see cref="projectToPlane"/> and
/// <see cref="slicePlaneTransform"/>.
/// </summary>
public static class VoxelSlicer
{
    /// <summary>Suggested maximum slices the desk UI may offer.</summary>
    public const int MAX_SUGGESTED_SLICES = 100;

    /// <summary>The third (depth/slice) coordinate of a world voxel position.</summary>
    public static double depthOf(Point3D p, EVoxelAxis axis)
    {
        switch (axis)
        {
            case EVoxelAxis.x: return p.X;
            case EVoxelAxis.y: return p.Y;
            default: return p.Z;
        }
    }

    /// <summary>
    /// Drops the depth axis: World → (ax, ay) plane coordinates.
    /// </summary>
    public static void projectToPlane(Point3D p, EVoxelAxis axis, out double planeX, out double planeY)
    {
        switch (axis)
        {
            case EVoxelAxis.x: planeX = p.Z; planeY = p.Y; break; // (ax,ay) = (Z,Y)
            case EVoxelAxis.y: planeX = p.X; planeY = p.Z; break; // (ax,ay) = (X,Z)
            default: planeX = p.X; planeY = p.Y; break; // (ax,ay) = (X,Y)
        }
    }

    /// <summary>
    /// In-plane axes <c>(ax, ay)</c> for a depth axis, matching <see cref="projectToPlane"/>.
    ///
    /// | axis | ax | ay |
    /// |  x   | Z  | Y  |
    /// |  y   | X  | Z  |
    /// |  z   | X  | Y  |
    /// </summary>
    public static void inPlaneAxes(EVoxelAxis depth, out EVoxelAxis axX, out EVoxelAxis axY)
    {
        switch (depth)
        {
            case EVoxelAxis.x: axX = EVoxelAxis.z; axY = EVoxelAxis.y; break;
            case EVoxelAxis.y: axX = EVoxelAxis.x; axY = EVoxelAxis.z; break;
            default: axX = EVoxelAxis.x; axY = EVoxelAxis.y; break;
        }
    }

    /// <summary>
    /// Inverse of <see cref="projectToPlane"/>: plane coordinates at the given depth → world
    /// position, with the depth written back into <paramref name="axis"/>.
    /// </summary>
    public static Point3D planeToWorld(double planeX, double planeY, double depth, EVoxelAxis axis)
    {
        switch (axis)
        {
            case EVoxelAxis.x: return new Point3D(depth, planeY, planeX); // (ax,ay) = (Z,Y)
            case EVoxelAxis.y: return new Point3D(planeX, depth, planeY); // (ax,ay) = (X,Z)
            default: return new Point3D(planeX, planeY, depth);        // (ax,ay) = (X,Y)
        }
    }

    /// <summary>
    /// Inverse of <see cref="worldToSliceLocal"/> for ONE slice: SLICE-LOCAL pixel coords
    /// (origin = the slice's top-left corner, +X right, +Y DOWN) → world position at the
    /// given depth.
    /// </summary>
    public static Point3D sliceLocalToWorld(double localX, double localY, double depth, EVoxelAxis axis, Rect3D bounds)
    {
        inPlaneMin(bounds, axis, out double oAx, out double oAy);
        inPlaneExtent(bounds, axis, out _, out double extAy);
        // Y is flipped: local 0 is the top, which is the largest in-plane ay.
        return planeToWorld(localX + oAx, (oAy + extAy) - localY, depth, axis);
    }

    /// <summary>
    /// In-plane extent <c>(ax, ay)</c> — the SAME pair as <see cref="inPlaneMin"/>. For
    /// depth = X the plane is ZY, so "width" is SizeZ and "height" is SizeY.
    /// </summary>
    public static void inPlaneExtent(Rect3D bounds, EVoxelAxis axis, out double extentX, out double extentY)
    {
        switch (axis)
        {
            case EVoxelAxis.x: extentX = bounds.SizeZ; extentY = bounds.SizeY; break; // (ax,ay) = (Z,Y)
            case EVoxelAxis.y: extentX = bounds.SizeX; extentY = bounds.SizeZ; break; // (ax,ay) = (X,Z)
            default: extentX = bounds.SizeX; extentY = bounds.SizeY; break; // (ax,ay) = (X,Y)
        }
    }

    /// <summary>
    /// Inverse of <see cref="sliceLocalToWorld"/> for ONE slice: World → SLICE-LOCAL pixel
    /// coords (origin = the slice's top-left corner, +X right, +Y DOWN). Composed of
    /// <see cref="projectToPlane"/> + <see cref="slicePlaneTransform"/>.
    /// </summary>
    public static void worldToSliceLocal(Point3D p, EVoxelAxis axis, Rect3D bounds, out double localX, out double localY)
    {
        projectToPlane(p, axis, out double ax, out double ay);
        slicePlaneTransform(bounds, axis, out double scaleY, out double offsetX, out double offsetY);
        localX = ax + offsetX;
        // For example, with min ay 0 and extent 100, ay 100 maps to localY 0 and ay 0 maps to
        // localY 100.
        localY = (ay * scaleY) + offsetY;
    }

    /// <summary>
    /// The in-plane flip as a small arithmetic transform: local = (ax + offsetX,
    /// ay * scaleY + offsetY), with scaleY always -1, offsetX = -minAx and
    /// offsetY = minAy + extentAy.
    /// </summary>
    public static void slicePlaneTransform(Rect3D bounds, EVoxelAxis axis, out double scaleY, out double offsetX, out double offsetY)
    {
        inPlaneMin(bounds, axis, out double minAx, out double minAy);
        inPlaneExtent(bounds, axis, out _, out double extentAy);
        scaleY = -1;
        offsetX = -minAx;
        offsetY = minAy + extentAy;
    }

    /// <summary>
    /// In-plane minimum corner (axX, axY) for the depth axis: the bounds' min corner
    /// projected through <see cref="projectToPlane"/>. For depth = X: (minZ, minY);
    /// depth = Y: (minX, minZ); depth = Z: (minX, minY).
    /// </summary>
    public static void inPlaneMin(Rect3D bounds, EVoxelAxis axis, out double minX, out double minY)
    {
        projectToPlane(new Point3D(bounds.X, bounds.Y, bounds.Z), axis, out minX, out minY);
    }

    /// <summary>
    /// Depth coordinate of slice <paramref name="index"/> of <paramref name="sliceCount"/>.
    /// Slice 0 lands at the far end (depthMax), the last at the near end (depthMin); a
    /// single slice sits in the middle of the range.
    /// </summary>
    public static double sliceDepth(int index, double depthMin, double depthMax, int sliceCount)
    {
        double valueRange = depthMax - depthMin;
        // A single slice, or a count of zero or less, sits at the middle of the range.
        if (sliceCount <= 1) return depthMin + valueRange * 0.5;

        double step = (double)index / (sliceCount - 1);
        // For example, a range of 0..10 with 3 slices gives depths 10, 5 and 0.
        return depthMax - step * valueRange; // back to front
    }

    /// <summary>
    /// Depth span of a raster bounds box: [bounds.X, bounds.X + SizeX] for x, [bounds.Y,
    /// bounds.Y + SizeY] for y, [bounds.Z, bounds.Z + SizeZ] for z.
    /// </summary>
    public static void depthRange(Rect3D bounds, EVoxelAxis axis, out double depthMin, out double depthMax)
    {
        depthMin = depthMinOf(bounds, axis);
        depthMax = depthMaxOf(bounds, axis);
    }

    /// <summary>
    /// Inverse of <see cref="sliceDepth"/>: the slice index a depth falls in, by the same
    /// back-to-front rule (slice 0 sits at depthMax). A single slice is index 0 whatever the
    /// depth. A degenerate zero-thickness range also maps everything to 0.
    /// </summary>
    public static int sliceIndexFor(double depth, double depthMin, double depthMax, int sliceCount)
    {
        if (sliceCount <= 1) return 0;

        double valueRange = depthMax - depthMin;
        // A zero or inverted range cannot be divided by, so everything goes to slice 0.
        if (valueRange <= 0) return 0;
        // Rounding to the nearest index makes each sliceDepth value map back to its own index.
        // Depths outside the range are clamped below.
        int index = (int)Math.Round((depthMax - depth) / valueRange * (sliceCount - 1), MidpointRounding.AwayFromZero);

        if (index < 0) index = 0;
        if (index > sliceCount - 1) index = sliceCount - 1;
        return index;
    }

    /// <summary>
    /// How many slices a rig actually needs along the axis: one per distinct depth, where two
    /// depths are the same slice once they are within <paramref name="tolerance"/> of each
    /// other. Coplanar LEDs — every LED of a flat panel, or of one stacked panel — count once.
    ///
    /// Zero on an empty set; 1 when there is no depth spread at all.
    /// </summary>
    public static int distinctDepthCount(IReadOnlyList<Point3D> positions, EVoxelAxis axis, double tolerance)
    {
        int n = positions != null ? positions.Count : 0;
        if (n == 0) return 0;

        // Sorted sweep rather than a hash set: "distinct within a tolerance" is not an
        // equivalence relation a set can honour (A~B and B~C does not mean A~C).
        var depths = new double[n];
        for (int i = 0; i < n; i++) depths[i] = depthOf(positions[i], axis);
        Array.Sort(depths);

        // A negative tolerance is treated as 0, which means only exactly equal depths merge.
        if (tolerance < 0) tolerance = 0;

        int distinct = 1;
        double anchor = depths[0];
        for (int i = 1; i < n; i++)
        {
            // Each depth is compared with the first depth of its group, not the previous one, so a
            // run of small steps still splits once it drifts past the tolerance.
            if (depths[i] - anchor > tolerance)
            {
                distinct++;
                anchor = depths[i];
            }
        }
        return distinct;
    }

    /// <summary>
    /// <see cref="distinctDepthCount"/> with the tolerance derived from the rig's own depth
    /// span — a relative 1e-4, so float noise on coplanar LEDs never splits a flat panel into
    /// two slices, while genuinely different panels still do.
    /// </summary>
    public static int distinctDepthCount(IReadOnlyList<Point3D> positions, EVoxelAxis axis)
    {
        int n = positions != null ? positions.Count : 0;
        if (n == 0) return 0;

        double minDepth = double.MaxValue, maxDepth = double.MinValue;
        for (int i = 0; i < n; i++)
        {
            double depth = depthOf(positions[i], axis);
            if (depth < minDepth) minDepth = depth;
            if (depth > maxDepth) maxDepth = depth;
        }
        // For example, a span of 2000 gives a tolerance of 0.2; the 1e-9 floor keeps a flat rig
        // from having zero tolerance.
        return distinctDepthCount(positions, axis, Math.Max(1e-9, (maxDepth - minDepth) * 1e-4));
    }

    /// <summary>
    /// The suggested slice count for a rig, derived from the geometry
    /// (<see cref="distinctDepthCount"/>). A flat panel gets 1; an empty rig also gets 1.
    ///
    /// Clamped to <see cref="MAX_SUGGESTED_SLICES"/>.
    /// </summary>
    public static int suggestSliceCount(IReadOnlyList<Point3D> positions, EVoxelAxis axis)
    {
        int distinct = distinctDepthCount(positions, axis);
        // An empty rig gives 0 distinct depths, which is raised to 1.
        if (distinct < 1) return 1;
        return Math.Min(distinct, MAX_SUGGESTED_SLICES);
    }

    /// <summary>
    /// Per-LED slice index for a rig, aligned 1:1 with <paramref name="positions"/>. Each depth
    /// goes through the SAME <see cref="sliceIndexFor"/> mapping, so a LED and the slice that
    /// draws it can never disagree.
    /// </summary>
    public static int[] assign(IReadOnlyList<Point3D> positions, EVoxelAxis axis, int sliceCount, Rect3D bounds)
    {
        int n = positions != null ? positions.Count : 0;
        var indices = new int[n];
        if (n == 0) return indices;

        // The depth range comes from the bounds, not the positions, so LEDs outside the bounds
        // clamp to the first or last slice.
        double depthMin = depthMinOf(bounds, axis);
        double depthMax = depthMaxOf(bounds, axis);
        for (int i = 0; i < n; i++)
        {
            indices[i] = sliceIndexFor(depthOf(positions[i], axis), depthMin, depthMax, sliceCount);
        }
        return indices;
    }

    /// <summary>
    /// The slice-plane size in pixels for the in-plane axes of the bounds: rounded extent
    /// plus one, restrained in size and at least 2 on each side.
    /// </summary>
    public static IntPoint planeSize(Rect3D bounds, EVoxelAxis axis)
    {
        double w, h;
        switch (axis)
        {
            case EVoxelAxis.x: w = bounds.SizeZ; h = bounds.SizeY; break;
            case EVoxelAxis.y: w = bounds.SizeX; h = bounds.SizeZ; break;
            default: w = bounds.SizeX; h = bounds.SizeY; break;
        }

        // The extent is rounded and 1 is added so both end positions get a pixel; for example, an
        // extent of 10 gives 11.
        int pw = (int)(w + 0.5) + 1;
        int ph = (int)(h + 0.5) + 1;
        Constants.restrainSize(ref pw, ref ph, 50000);
        pw = Math.Max(pw, 2);
        ph = Math.Max(ph, 2);

        return new IntPoint((ushort)pw, (ushort)ph);
    }

    private static double depthMinOf(Rect3D b, EVoxelAxis axis)
    {
        switch (axis)
        {
            case EVoxelAxis.x: return b.X;
            case EVoxelAxis.y: return b.Y;
            default: return b.Z;
        }
    }

    private static double depthMaxOf(Rect3D b, EVoxelAxis axis)
    {
        switch (axis)
        {
            case EVoxelAxis.x: return b.X + b.SizeX;
            case EVoxelAxis.y: return b.Y + b.SizeY;
            default: return b.Z + b.SizeZ;
        }
    }
}
