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
		EVoxelAxis eVoxelAxis = pattern switch
		{
			EVoxelTestPattern.SweepX => EVoxelAxis.x, 
			EVoxelTestPattern.SweepY => EVoxelAxis.y, 
			_ => EVoxelAxis.z, 
		};
		phase01 = clamp01(phase01);
		if (eVoxelAxis == axis)
		{
			// The phase picks one slice: 0.5 of 10 slices gives slice 5; phase 1.0 would give 10,
			// so it is held at the last slice.
			int num = (int)(phase01 * sliceCount);
			if (num >= sliceCount)
			{
				num = sliceCount - 1;
			}
			return (sliceIndex == num) ? result : Rect.Empty;
		}
		// Chooses which slice axis the band moves along: the X column when the sweep axis maps to
		// slice width, otherwise the Y row.
		bool flag = eVoxelAxis == ((axis == EVoxelAxis.x) ? EVoxelAxis.z : EVoxelAxis.x);
		int num2 = (flag ? sliceW : sliceH);
		double num3 = phase01 * (double)num2;
		// The band is at least 2 pixels wide. Example: height 100 at 0.12 gives a half-width of 6,
		// so at phase 0.5 the band is rows 44 to 56.
		double num4 = System.Math.Max(1.0, bandFraction * (double)num2 * 0.5);
		double num5 = num3 - num4;
		double num6 = 2.0 * num4;
		if (!flag)
		{
			return new Rect(0.0, num5, sliceW + 1, num6);
		}
		return new Rect(num5, 0.0, num6, sliceH + 1);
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
