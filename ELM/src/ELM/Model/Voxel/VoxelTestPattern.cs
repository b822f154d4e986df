using System.Windows;
using System.Windows.Media.Media3D;

namespace ELM.Model.Voxel;

/// <summary>
/// The test-mode pattern generators for whole slices. Each one is a pure function of (pattern, axis, slice, phase) →
/// the slice-local <see cref="Rect"/> to light, used with <c>Stage.TestingRectMode = manual</c>.
/// </summary>
public static class VoxelTestPattern
{
	/// <summary>
	/// The lit region for slice <paramref name="sliceIndex"/> at <paramref name="phase01"/> ∈ [0,1] of the cycle.
	/// Returns <see cref="Rect.Empty"/> when that slice should be dark this frame.
	/// </summary>
	/// <param name="pattern">Axis-sweep generators only; <see cref="EVoxelTestPattern.Off"/>/<see cref="EVoxelTestPattern.Solid"/> ignore the rest.</param>
	public static Rect litRegion(EVoxelTestPattern pattern, EVoxelAxis axis, Rect3D bounds, int sliceCount, int sliceIndex, int sliceW, int sliceH, double phase01, double bandFraction)
	{
		if (pattern == EVoxelTestPattern.Off)
		{
			return Rect.Empty;
		}
		// One pixel larger than the slice so the last row and column are inside the rect.
		Rect result = new Rect(0.0, 0.0, sliceW + 1, sliceH + 1);
		if (pattern == EVoxelTestPattern.Solid)
		{
			return result;
		}
		EVoxelAxis sweepAxis = pattern switch
		{
			EVoxelTestPattern.SweepX => EVoxelAxis.x, 
			EVoxelTestPattern.SweepY => EVoxelAxis.y, 
			_ => EVoxelAxis.z, 
		};
		phase01 = clamp01(phase01);
		if (sweepAxis == axis)
		{
			// The phase picks one slice: 0.5 of 10 slices gives slice 5; phase 1.0 would give 10,
			// so it is held at the last slice.
			int litSlice = (int)(phase01 * sliceCount);
			if (litSlice >= sliceCount)
			{
				litSlice = sliceCount - 1;
			}
			return (sliceIndex == litSlice) ? result : Rect.Empty;
		}
		// Chooses which slice axis the band moves along: the X column when the sweep axis maps to
		// slice width, otherwise the Y row.
		bool alongWidth = sweepAxis == ((axis == EVoxelAxis.x) ? EVoxelAxis.z : EVoxelAxis.x);
		int span = (alongWidth ? sliceW : sliceH);
		double center = phase01 * span;
		// The band is at least 2 pixels wide. Example: height 100 at 0.12 gives a half-width of 6,
		// so at phase 0.5 the band is rows 44 to 56.
		double halfWidth = System.Math.Max(1.0, bandFraction * span * 0.5);
		double start = center - halfWidth;
		double width = 2.0 * halfWidth;
		if (!alongWidth)
		{
			return new Rect(0.0, start, sliceW + 1, width);
		}
		return new Rect(start, 0.0, width, sliceH + 1);
	}

	private static double clamp01(double a)
	{
		if (!(a < 0.0))
		{
			if (!(a > 1.0))
			{
				return a;
			}
			return 1.0;
		}
		return 0.0;
	}
}
