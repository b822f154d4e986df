using System.Collections.Generic;
using System.Linq;

namespace ELM.Model.Voxel;

/// <summary>Options for how voxel fixtures are wired into DMX lines.</summary>
public sealed class VoxelWiringConfig
{
	public EVoxelAxis RunAxis = EVoxelAxis.z;

	public bool Serpentine = true;

	public bool NewUniversePerStrip;
}

/// <summary>Pure wiring-mapping math, with no UI or page state.</summary>
public static class VoxelWiring
{
	/// <summary>
	/// Groups the fixtures back into their wiring lines, ordered by strip index.
	/// </summary>
	public static List<List<VoxelFixture>> groupStrips(IReadOnlyList<VoxelFixture> fixtures)
	{
		// A sorted dictionary keeps strips in ascending StripIndex order whatever order the
		// fixtures come in; inside a strip the input order is kept.
		SortedDictionary<int, List<VoxelFixture>> sortedDictionary = [];
		foreach (VoxelFixture fixture in fixtures)
		{
			if (!sortedDictionary.TryGetValue(fixture.StripIndex, out var value))
			{
				value = [];
				sortedDictionary[fixture.StripIndex] = value;
			}
			value.Add(fixture);
		}
		// Empty input gives an empty list.
		return sortedDictionary.Values.ToList();
	}
}
