using static ELM.Model.Constants;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;

namespace ELM.Model.Voxel;

/// <summary>
/// One page's render-side test harness. When active it drives <see cref="Stage.IsInTestingMode"/> and the testing
/// colour/rect (or a per-pixel colour provider) on the live <see cref="VoxelStage"/>'s 2-D slice stages, right before
/// each render.
/// </summary>
public sealed class VoxelTestMode
{
	private const double BAND_FRACTION = 0.12;
	private const int CHASE_WINDOW = 5;
	private EVoxelTestPattern m_pattern = EVoxelTestPattern.Solid;
	private bool m_isTesting;

	private bool m_active;

	/// <summary>Generator colour for the solid, sweep and chase patterns.</summary>
	public System.Drawing.Color Color { get; set; } = System.Drawing.Color.White;

	/// <summary>Universe and 1-based address the <see cref="EVoxelTestPattern.Locate"/> generator lights.</summary>
	public int LocateUniverse { get; set; }

	public int LocateAddress { get; set; } = 1;

	/// <summary>Global period of the band sweep / chase, in ms.</summary>
	public double DurationMs
	{
		get
		{
			return m_durationMs;
		}
		set
		{
			m_durationMs = Math.Max(300.0, value);
		}
	}

	private double m_durationMs = 3000.0;

	private long m_startMs = -1L;

	private int m_chaseRange = -1;

	public event Action Changed;

	/// <summary>Whether the test generator is switched on for this page.</summary>
	public bool IsTesting
	{
		get
		{
			return m_isTesting;
		}
		set
		{
			if (m_isTesting != value)
			{
				m_isTesting = value;
				Changed?.Invoke();
			}
		}
	}

	public EVoxelTestPattern Pattern
	{
		get
		{
			return m_pattern;
		}
		set
		{
			if (m_pattern != value)
			{
				m_pattern = value;
				// The cached chase range is dropped on every pattern change, so the next chase
				// rescans the fixtures.
				m_chaseRange = -1;
				Changed?.Invoke();
			}
		}
	}

	/// <summary>True while a non-<see cref="EVoxelTestPattern.Off"/> generator should wrest the pixels.</summary>
	public bool IsOverridingOutput => IsTesting && Pattern != EVoxelTestPattern.Off;

	/// <summary>
	/// Drives the stage for the current frame. Called by the page once per render tick. Clears itself (and restores
	/// the normal render) the frame <see cref="IsOverridingOutput"/> goes false.
	/// </summary>
	/// <param name="stage">The page's voxel stage; only its 2-D <see cref="VoxelStage.SliceStages"/> are touched.</param>
	/// <param name="timeMs">Monotonic-clock milliseconds, from one consistent source.</param>
	public void apply(VoxelStage stage, long timeMs)
	{
		IReadOnlyList<Stage> sliceStages = stage.SliceStages;
		if (!IsOverridingOutput)
		{
			// Only the first inactive frame after a run resets the slices; later frames return
			// early and leave the stages alone.
			if (!m_active)
			{
				return;
			}
			for (int i = 0; i < sliceStages.Count; i++)
			{
				sliceStages[i].IsInTestingMode = false;
				sliceStages[i].TestingColorProvider = null;
			}
			m_active = false;
			// Resetting the start means the next run begins again at phase 0.
			m_startMs = -1L;
			return;
		}
		if (sliceStages.Count == 0)
		{
			return;
		}
		// The first active frame anchors the cycle, so each run starts from phase 0 whatever the
		// clock reads.
		if (m_startMs < 0)
		{
			m_startMs = timeMs;
		}
		// Phase in [0,1): with a 3000 ms period, 4500 ms after the start gives 1500/3000 = 0.5.
		// DurationMs is never below 300, so the modulo never divides by zero.
		double phase = (double)((timeMs - m_startMs) % (long)m_durationMs) / m_durationMs;
		EVoxelAxis axis = stage.Axis;
		Rect3D bounds = stage.Bounds;
		int count = sliceStages.Count;
		bool perFixture = isPerFixture(m_pattern);
		VoxelSlicer.depthRange(bounds, axis, out var min, out var max);
		// Only the chase needs the address range, so other patterns skip the fixture scan.
		int range = ((m_pattern != EVoxelTestPattern.Chase) ? 0 : chaseRange(stage));
		for (int i = 0; i < count; i++)
		{
			Stage slice = sliceStages[i];
			if (perFixture)
			{
				double depth = VoxelSlicer.sliceDepth(i, min, max, count);
				slice.TestingColorProvider = makeProvider(m_pattern, axis, bounds, depth, phase, range);
			}
			else
			{
				// Clears any provider left by a per-fixture pattern, so the manual rect and colour
				// take effect.
				slice.TestingColorProvider = null;
				Rect rect = VoxelTestPattern.litRegion(m_pattern, axis, bounds, count, i, slice.Width, slice.Height, phase, BAND_FRACTION);
				slice.TestingColorMode = Stage.ETestingColorMode.oneColor;
				slice.TestingColor = Color;
				slice.TestingColorIntensity = 1.0;
				slice.TestingRectMode = Stage.ETestingRectMode.manual;
				slice.TestingRect = rect;
			}
			slice.IsInTestingMode = true;
		}
		m_active = true;
	}

	/// <summary>True for the patterns that colour individual fixtures (and so need the per-string provider).</summary>
	private static bool isPerFixture(EVoxelTestPattern a)
	{
		return a switch
		{
			EVoxelTestPattern.Position => true, 
			EVoxelTestPattern.Universe => true, 
			EVoxelTestPattern.Chase => true, 
			EVoxelTestPattern.Locate => true, 
			_ => false, 
		};
	}

	/// <summary>True when the target address lies within the LED's channels in the same universe.</summary>
	public static bool locateMatches(int ledUniverse, int ledAddress, int channels, int targetUniverse, int targetAddress)
	{
		if (ledUniverse == targetUniverse && targetAddress >= ledAddress)
		{
			// The range is half-open: an LED at 10 with 3 channels matches targets 10, 11 and 12.
			return targetAddress < ledAddress + channels;
		}
		return false;
	}

	private Func<MappedString, int, RGB> makeProvider(EVoxelTestPattern pattern, EVoxelAxis axis, Rect3D bounds, double depth, double phase, int range)
	{
		switch (pattern)
		{
		case EVoxelTestPattern.Position:
			return delegate(MappedString strip, int a)
			{
				IntPoint intPoint = strip.Points[a];
				return VoxelTestColors.positionRGB(VoxelSlicer.sliceLocalToWorld(intPoint.X, intPoint.Y, depth, axis, bounds), bounds);
			};
		case EVoxelTestPattern.Universe:
			return (MappedString strip, int a) => VoxelTestColors.universeColor(strip.DMXAddresses[a].Universe);
		case EVoxelTestPattern.Chase:
		{
			RGB dot = VoxelTestColors.rgb(Color.R, Color.G, Color.B);
			return delegate(MappedString strip, int a)
			{
				DMXAddress address = strip.DMXAddresses[a];
				// Global address is universe*512 + address, e.g. universe 2, address 10 gives
				// 1034; CHASE_WINDOW is the width on each side.
				return VoxelTestColors.chaseLit(address.Universe * NB_CHANNELS_PER_UNIVERSE + address.Address, phase, range, CHASE_WINDOW) ? dot : default(RGB);
			};
		}
		default:
		{
			// Target values are captured once, so edits to LocateUniverse or LocateAddress take
			// effect on the next apply.
			int tu = LocateUniverse;
			// LocateAddress is 1-based and DMX addresses here are compared 0-based; values below 1
			// clamp to address 0.
			int ta = Math.Max(0, LocateAddress - 1);
			RGB lit = VoxelTestColors.rgb(255, 255, 255);
			return delegate(MappedString strip, int a)
			{
				DMXAddress address = strip.DMXAddresses[a];
				int channels = DMXPatcher.nbChannelsFor(strip.LEDType, strip.BitDepth);
				return !locateMatches(address.Universe, address.Address, channels, tu, ta) ? default(RGB) : lit;
			};
		}
		}
	}

	private int chaseRange(VoxelStage stage)
	{
		// The range is computed once per pattern selection; fixtures added later are not seen
		// until Pattern changes.
		if (m_chaseRange >= 0)
		{
			return m_chaseRange;
		}
		// Starts at 1 so an empty fixture list still gives a non-zero range.
		int range = 1;
		foreach (VoxelFixture fixture in stage.Fixtures)
		{
			int globalAddress = fixture.Authoring.DMXStartUniverse * NB_CHANNELS_PER_UNIVERSE + fixture.Authoring.DMXStartAddress;
			if (globalAddress > range)
			{
				range = globalAddress;
			}
		}
		m_chaseRange = range;
		return m_chaseRange;
	}
}
