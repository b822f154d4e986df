using static ELM.Model.Constants;
using System;
using System.Windows.Media.Media3D;

namespace ELM.Model.Voxel;

/// <summary>Colour and window helpers for the per-fixture test patterns.</summary>
public static class VoxelTestColors
{
	public static RGB rgb(int r, int g, int b)
	{
		return new RGB
		{
			R = (byte)clamp(r),
			G = (byte)clamp(g),
			B = (byte)clamp(b),
		};
	}

	private static int clamp(int a)
	{
		if (a >= 0)
		{
			if (a <= 255)
			{
				return a;
			}
			return 255;
		}
		return 0;
	}

	/// <summary>Position → RGB. The volume corner opposite the origin is white so the axis ordering is legible.</summary>
	public static RGB positionRGB(Point3D world, Rect3D bounds)
	{
		// X → R, Y → G, Z → B.
		return rgb(axis255(world.X, bounds.X, bounds.SizeX), axis255(world.Y, bounds.Y, bounds.SizeY), axis255(world.Z, bounds.Z, bounds.SizeZ));
	}

	private static int axis255(double a, double b, double size)
	{
		// A flat or negative extent gives 0 rather than dividing by zero.
		if (!(size <= 0.0))
		{
			// Positions outside the bounds map below 0 or above 255; rgb clamps them. Example: a
			// value halfway along a 10-wide box gives round(0.5*255) = 128.
			return (int)Math.Round((a - b) / size * 255.0);
		}
		return 0;
	}

	// One distinct colour per universe index so neighbouring universes read apart on the volume.
	private static readonly RGB[] s_palette = new RGB[8]
	{
		rgb(255, 60, 60),
		rgb(60, 230, 70),
		rgb(70, 120, 255),
		rgb(255, 220, 40),
		rgb(40, 230, 230),
		rgb(235, 70, 235),
		rgb(255, 140, 30),
		rgb(240, 240, 240),
	};

	public static RGB universeColor(int universe)
	{
		int a = s_palette.Length;
		// Double modulo keeps the index in range for negative universes too: universe -1 gives (-1
		// % 8 + 8) % 8 = 7, where a plain % would give -1 and throw.
		int num = (universe % a + a) % a;
		return s_palette[num];
	}

	public static bool chaseLit(int globalAddr, double phase01, int rangeAddr, int windowAddr)
	{
		// The chase centre sweeps from 0 up to rangeAddr over one cycle; a range of 0 or less is
		// treated as 1 so the centre still moves.
		double num = phase01 * (double)Math.Max(1, rangeAddr);
		return Math.Abs((double)globalAddr - num) <= (double)windowAddr;
	}
}
