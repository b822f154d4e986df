using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Windows;
using ELM.Model.Media;
using ELM.Model.Output;
using ELM.Model.Rendering;

namespace ELM.Model.Benchmark;

/// <summary>
/// The per-frame model workload for the multi-unit sampling/merge/write benchmarks: a chosen
/// number of strip units, each the standard Melnolin layout of 170-pixel strips, every
/// string's data points threaded through the sample bitmap in a random line, then merged into
/// ART-Net universes through <see cref="StageMerger"/> and <see cref="OutputManager"/>.
/// A strip unit is <c>ceil(pixelsPerUnit / 170)</c> strips: 2240 pixels take 13 strips
/// (2210 + 30 pixels).
/// </summary>
internal sealed class StripWorkload
{
	public const int LEDS_PER_STRIP = 170;
	public const int BITMAP_WIDTH = 800;
	public const int BITMAP_HEIGHT = 600;
	private const int BYTES_PER_PIXEL = 3;
	public const int DEFAULT_BITMAP_RING_SIZE = 64;
	/// <summary>An ART-Net universe number is 15 bits.</summary>
	public const int MAX_UNIVERSES = 32768;
	private readonly int m_pixelsPerUnit;
	private readonly int m_seed;
	private readonly int m_stride;
	private readonly byte[][] m_bitmaps;
	private readonly List<List<MappedString>> m_units = [];
	private readonly List<StripFixture> m_fixtures = [];
	private readonly StageMerger m_merger = new();
	private OutputManager? m_output;
	private int m_outputUniverses;
	private int m_universeCount;
	private double m_lastMergeMs;
	private double m_lastWriteMs;

	public StripWorkload(int pixelsPerUnit, int bitmapRingSize = DEFAULT_BITMAP_RING_SIZE, int seed = 9113)
	{
		m_pixelsPerUnit = Math.Max(1, pixelsPerUnit);
		m_seed = seed;
		m_stride = BitmapHelpers.Stride(BITMAP_WIDTH, PixelFormat.Format24bppRgb);

		int ringSize = Math.Max(1, bitmapRingSize);
		m_bitmaps = new byte[ringSize][];
		var random = new Random(seed);
		for (int i = 0; i < ringSize; i++)
		{
			// Each bitmap is a full 24bpp frame, stride times height bytes, filled with seeded
			// noise so runs with the same seed sample identical colors.
			m_bitmaps[i] = new byte[m_stride * BITMAP_HEIGHT];
			random.NextBytes(m_bitmaps[i]);
		}
		// The overlay layers start empty and are filled only by EnsureOverlays, which indexes into
		// them directly.
		for (int i = 0; i < OVERLAY_RING; i++)
			m_overlays[i] = new List<MappedString>();
	}

	public int PixelsPerUnit => m_pixelsPerUnit;
	public int BitmapRingSize => m_bitmaps.Length;
	public int UnitsBuilt => m_units.Count;
	public int UniverseCount => m_universeCount;

	/// <summary>Strips of 170 pixels needed to cover one unit.</summary>
	public static int StripsPerUnit(int pixelsPerUnit)
		=> (Math.Max(1, pixelsPerUnit) + LEDS_PER_STRIP - 1) / LEDS_PER_STRIP;

	/// <summary>The largest unit count that fits the 32768-universe ART-Net space.</summary>
	public static int MaxUnits(int pixelsPerUnit)
		=> Math.Max(1, MAX_UNIVERSES / StripsPerUnit(pixelsPerUnit));

	/// <summary>
	/// Grows the unit count. New units' strips are built in a seeded random order, each on the
	/// universe of its unit and strip index.
	/// </summary>
	public void EnsureUnits(int units)
	{
		if (units <= m_units.Count)
			return;
		int stripsPerUnit = StripsPerUnit(m_pixelsPerUnit);
		int stripCount = units * stripsPerUnit;
		if (stripCount > MAX_UNIVERSES)
			throw new ArgumentOutOfRangeException(nameof(units),
				$"{units} units need {stripCount} universes; ART-Net space holds {MAX_UNIVERSES}");

		int firstNewUnit = m_units.Count;
		// Only the strips of units not yet built are shuffled; units that already exist keep their
		// fixtures and data points.
		var slots = new List<(int unit, int strip)>((units - firstNewUnit) * stripsPerUnit);
		for (int unit = firstNewUnit; unit < units; unit++)
			for (int strip = 0; strip < stripsPerUnit; strip++)
				slots.Add((unit, strip));
		// The shuffle seed mixes in the target unit count, so growing to the same count from the
		// same start gives the same order.
		var order = new Random(m_seed ^ units);
		// A Fisher-Yates shuffle: every ordering of the new slots is equally likely, and j may
		// equal i.
		for (int i = slots.Count - 1; i > 0; i--)
		{
			int j = order.Next(i + 1);
			(slots[i], slots[j]) = (slots[j], slots[i]);
		}

		for (int i = firstNewUnit; i < units; i++)
			m_units.Add(new List<MappedString>(new MappedString[stripsPerUnit]));
		// The fixture list is padded so universe indices can be assigned out of order as the
		// shuffled slots arrive.
		while (m_fixtures.Count < stripCount)
			m_fixtures.Add(null!);
		foreach ((int unit, int strip) in slots)
		{
			// Only the last strip of a unit can be short: with 2240 pixels, strip 12 gets 2240 -
			// 2040 = 200, capped at 170; a 300-pixel unit's strip 1 gets 130.
			int leds = Math.Min(LEDS_PER_STRIP, m_pixelsPerUnit - strip * LEDS_PER_STRIP);
			// Universe numbers are dense: unit 2 strip 5 with 13 strips per unit lands on universe
			// 31.
			int universe = unit * stripsPerUnit + strip;
			var fixture = NewFixture(leds, universe);
			m_fixtures[universe] = fixture;
			MappedString mapped = NewMappedString(fixture);
			// The same Random that shuffled the slots draws the lines, so line shapes depend on
			// the shuffle order as well as the seed.
			FillLinePositions(mapped.MediaZone1BitmapPositions, order);
			m_units[unit][strip] = mapped;
		}

		// Max keeps the count from shrinking, though EnsureUnits only reaches this point when
		// growing.
		m_universeCount = Math.Max(m_universeCount, stripCount);
		EnsureOutput(m_universeCount);
	}

	private static StripFixture NewFixture(int leds, int universe)
	{
		var config = new DMXPatcher.Config
		{
			ledType = StripFixture.ELEDType.RGB,
			bitDepth = StripFixture.EBitDepth.Bit8,
			nbLeds = leds,
			startUniverse = universe,
			startAddress = 0,
			addressOffset = 1,
			startAddressInNextUniverse = 0,
			breakUniverseAfter = 0,
		};
		// A two-point line of length leds, one position per LED along x.
		var pixelPositions = new List<Point> { new(0, 0), new(leds, 0) };
		return new StripFixture(config, StripFixture.EDMXUniverseType.ArtNet, pixelPositions, StripGeometry.EStripType.line, false);
	}

	private static MappedString NewMappedString(StripFixture fixture)
	{
		fixture.getDMXAddressesAndPoints(out DMXAddress[] addresses, out Point[] bitmapPositions);
		var points = new IntPoint[addresses.Length];
		for (int p = 0; p < points.Length; p++)
			points[p] = new IntPoint((ushort)p, 0);
		return new MappedString(fixture.UpdateVersion, fixture, points, addresses, false);
	}

	private void EnsureOutput(int universes)
	{
		if (m_output is not null && universes <= m_outputUniverses)
			return;
		// Grow geometrically, capped at the ART-Net universe space.
		int target = Math.Max(DEFAULT_BITMAP_RING_SIZE, m_outputUniverses);
		while (target < universes) target *= 2;
		target = Math.Min(target, MAX_UNIVERSES);
		// A larger manager replaces the old one rather than growing it, so universe buffers are
		// not kept across a resize.
		m_output = new OutputManager(new NetworkAdapterManager(), target);
		m_outputUniverses = target;
	}

	/// <summary>
	/// Line-scattered absolute bitmap offsets (<c>y * stride + x * 3</c>): a seeded random line
	/// with a random direction and step, bouncing off the bitmap edges.
	/// </summary>
	private void FillLinePositions(int[] positions, Random random)
	{
		double x = random.Next(BITMAP_WIDTH);
		double y = random.Next(BITMAP_HEIGHT);
		double angle = random.NextDouble() * Math.PI * 2d;
		double speed = 1d + random.NextDouble() * 7d;
		double dx = Math.Cos(angle) * speed;
		double dy = Math.Sin(angle) * speed;
		for (int i = 0; i < positions.Length; i++)
		{
			// Truncation after clamping keeps xi in 0..799 and yi in 0..599, so each offset plus 2
			// stays inside the bitmap.
			int xi = (int)x, yi = (int)y;
			positions[i] = yi * m_stride + xi * BYTES_PER_PIXEL;
			x += dx;
			y += dy;
			// On leaving the bitmap the direction reverses and the point is clamped to the edge, a
			// bounce rather than a reflection of the overshoot.
			if (x < 0 || x >= BITMAP_WIDTH)
			{
				dx = -dx;
				x = Math.Max(0, Math.Min(BITMAP_WIDTH - 1, x));
			}
			if (y < 0 || y >= BITMAP_HEIGHT)
			{
				dy = -dy;
				y = Math.Max(0, Math.Min(BITMAP_HEIGHT - 1, y));
			}
		}
	}

	/// <summary>
	/// Which of the bitmaps a unit samples this frame: the unit index plus the frame number,
	/// wrapped into the ring.
	/// </summary>
	public static int BitmapFor(int unit, long frame, int ringSize)
		=> (int)((unit + frame) % ringSize);

	/// <summary>Copies each data point's bitmap color into its pixel.</summary>
	public void SampleUnit(int unit, long frame)
	{
		byte[] bitmap = m_bitmaps[BitmapFor(unit, frame, m_bitmaps.Length)];
		foreach (MappedString mapped in m_units[unit])
		{
			// The color multiplier is reset before the pixels are written and applied at 1 after,
			// keeping the merge input at full intensity.
			mapped.resetMultColor();
			var positions = mapped.MediaZone1BitmapPositions;
			var pixels = mapped.Pixels;
			for (int p = 0; p < positions.Length; p++)
			{
				int o = positions[p];
				ref var px = ref pixels[p];
				// The bitmap is stored B, G, R per pixel, as in 24bpp GDI bitmaps.
				px.B = bitmap[o];
				px.G = bitmap[o + 1];
				px.R = bitmap[o + 2];
			}
			mapped.multiplyColorMult(1f, 1f, 1f);
		}
	}

	/// <summary>
	/// Merges every unit through <see cref="StageMerger"/> and writes the universes through
	/// the output manager. The frame's stages are dispatched as one striped pass when workers
	/// are available and the frame carries enough work; otherwise they merge serially.
	/// </summary>
	public void MergeAndWrite(int units, IStageWorkRunner? runner = null)
	{
		long t0 = Stopwatch.GetTimestamp();
		m_merger.beforeEvaluate();
		// The work estimate leaves out one unit's pixels, so a single unit never counts toward the
		// parallel threshold.
		bool parallel = BeginFrameMerge(runner, units, (long)Math.Max(0, units - 1) * m_pixelsPerUnit);
		for (int u = 0; u < units; u++)
			MergeStage(m_units[u], StageMerger.EMergeMode.overwrite, 1f, parallel);
		EndFrameMerge(runner, parallel);
		long tMerged = Stopwatch.GetTimestamp();
		// The write to universes is timed apart from the merge; m_output exists only after
		// EnsureUnits has run.
		m_merger.evaluate(m_output!, 1f, runner);
		long tWritten = Stopwatch.GetTimestamp();
		m_lastMergeMs = TicksToMs(tMerged - t0);
		m_lastWriteMs = TicksToMs(tWritten - tMerged);
	}

	public double LastMergeMs => m_lastMergeMs;
	public double LastWriteMs => m_lastWriteMs;

	private static double TicksToMs(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

	private readonly List<MappedString>[] m_overlays = new List<MappedString>[OVERLAY_RING];
	private readonly List<MappedString> m_partialUnit = [];
	private readonly List<MappedString> m_overlayView = [];
	internal const StageMerger.EMergeMode OVERLAY_MODE = StageMerger.EMergeMode.intensityCrossFade;
	internal const float OVERLAY_ACTIVATION = 0.5f;
	internal const int OVERLAY_RING = 2;

	/// <summary>
	/// Materializes <c>strips</c> overlay strips on the existing fixtures, in each of the
	/// <see cref="OVERLAY_RING"/> overlay layers, filled with random colors.
	/// </summary>
	public void EnsureOverlays(int strips)
	{
		// Overlays can cover at most the strips already built, one per fixture and universe.
		strips = Math.Max(0, Math.Min(strips, m_universeCount));
		var random = new Random(m_seed + 63);
		foreach (List<MappedString> layer in m_overlays)
		{
			while (layer.Count < strips)
			{
				// Layer.Count is the next strip index, so overlay strip s reuses fixture s and its
				// universe.
				MappedString mapped = NewMappedString(m_fixtures[layer.Count]);
				var pixels = mapped.Pixels;
				for (int p = 0; p < pixels.Length; p++)
					pixels[p] = new Constants.RGB((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
				layer.Add(mapped);
			}
		}
	}

	/// <summary>Overlay strips ready for <see cref="MergeOverlappingLayers"/>.</summary>
	public int OverlayStrips => m_overlays[0].Count;

	/// <summary>
	/// One frame's merge of overlapping layers over the first <c>strips</c> strips: the base
	/// units covering those strips (full units, then a partial one), then
	/// <paramref name="layers"/> layers merged with <paramref name="mode"/> whose sources
	/// alternate between the overlay ring layers.
	/// </summary>
	/// <returns>The milliseconds the overlapping StageMerge calls took.</returns>
	public double MergeOverlappingLayers(int strips, int layers, IStageWorkRunner? runner = null,
		StageMerger.EMergeMode mode = StageMerger.EMergeMode.intensityCrossFade)
	{
		// Limits strips to what every overlay layer has built; the merge below indexes them
		// directly.
		strips = Math.Max(0, Math.Min(strips, OverlayStrips));
		int stripsPerUnit = StripsPerUnit(m_pixelsPerUnit);
		int fullUnits = strips / stripsPerUnit;
		int partialStrips = strips - fullUnits * stripsPerUnit;
		int overlayStages = fullUnits + (partialStrips > 0 ? 1 : 0);
		long overlayLeds = LedsInStrips(strips);
		// Mirrors MergeAndWrite: the base merge counts its LEDs minus one unit, and each overlay
		// layer adds all overlay LEDs.
		long overlayWork = Math.Max(0, overlayLeds - (fullUnits > 0 ? m_pixelsPerUnit : overlayLeds))
			+ layers * overlayLeds;
		m_merger.beforeEvaluate();
		bool parallel = BeginFrameMerge(runner, overlayStages + layers, overlayWork);
		for (int u = 0; u < fullUnits; u++)
			MergeStage(m_units[u], StageMerger.EMergeMode.overwrite, 1f, parallel);
		if (partialStrips > 0)
		{
			m_partialUnit.Clear();
			for (int s = 0; s < partialStrips; s++)
				m_partialUnit.Add(m_units[fullUnits][s]);
			MergeStage(m_partialUnit, StageMerger.EMergeMode.overwrite, 1f, parallel);
		}
		// The timer starts after the base units, so the returned time covers only the overlay
		// merges, not the final striped dispatch in EndFrameMerge.
		long t0 = Stopwatch.GetTimestamp();
		for (int layer = 0; layer < layers; layer++)
		{
			List<MappedString> layerStage = m_overlays[layer % OVERLAY_RING];
			// When a layer has more strips than requested, a reusable view holds just the first
			// strips to avoid allocating per frame.
			if (layerStage.Count != strips)
			{
				m_overlayView.Clear();
				for (int s = 0; s < strips; s++)
					m_overlayView.Add(layerStage[s]);
				layerStage = m_overlayView;
			}
			MergeStage(layerStage, mode, OVERLAY_ACTIVATION, parallel);
		}
		EndFrameMerge(runner, parallel);
		return TicksToMs(Stopwatch.GetTimestamp() - t0);
	}

	/// <summary>
	/// Whether a frame's stages should dispatch as one striped pass over the worker pool: at
	/// least two workers, at least two stages, and work reaching
	/// <see cref="StageMerger.ParallelMergeMinWork"/>.
	/// </summary>
	private bool BeginFrameMerge(IStageWorkRunner? runner, int stages, long work)
	{
		// Each frame either defers every stage to one striped pass or merges them all inline; the
		// choice is made once and passed to every MergeStage.
		bool parallel = runner is not null && runner.Workers >= 2 && stages >= 2
			&& work >= m_merger.ParallelMergeMinWork;
		if (parallel) m_merger.beginStripedMerge();
		return parallel;
	}

	private void MergeStage(List<MappedString> strips, StageMerger.EMergeMode mode, float activation, bool parallel)
	{
		if (parallel) m_merger.mergeDeferred(strips, mode, activation);
		else m_merger.merge(strips, mode, activation);
	}

	private void EndFrameMerge(IStageWorkRunner? runner, bool parallel)
	{
		if (parallel) m_merger.endStripedMerge(runner);
	}

	/// <summary>Total LEDs across the first <c>strips</c> strips.</summary>
	public long LedsInStrips(int strips)
	{
		strips = Math.Max(0, Math.Min(strips, m_universeCount));
		int stripsPerUnit = StripsPerUnit(m_pixelsPerUnit);
		// Whole units count their real pixel total, so a short last strip is handled; leftover
		// strips are always full 170-pixel strips.
		long units = strips / stripsPerUnit, remainder = strips % stripsPerUnit;
		return units * m_pixelsPerUnit + remainder * LEDS_PER_STRIP;
	}

	internal byte[] UniverseBytes(int universe)
	{
		// Copies only the DMX payload after the header offset, so the returned array is
		// independent of the live buffer.
		UniverseBuffer ub = m_output!.universeBuffersFor(StripFixture.EDMXUniverseType.ArtNet)[universe];
		var bytes = new byte[ub.Buffer.Length - ub.DataOffset];
		Array.Copy(ub.Buffer, ub.DataOffset, bytes, 0, bytes.Length);
		return bytes;
	}

	/// <summary>The source bytes (B, G, R) data point <paramref name="led"/> of strip <paramref name="strip"/> in unit <paramref name="unit"/> should carry at <paramref name="frame"/>.</summary>
	internal (byte b, byte g, byte r) SourceBytes(int unit, int strip, int led, long frame)
	{
		byte[] bitmap = m_bitmaps[BitmapFor(unit, frame, m_bitmaps.Length)];
		int o = m_units[unit][strip].MediaZone1BitmapPositions[led];
		return (bitmap[o], bitmap[o + 1], bitmap[o + 2]);
	}

	internal IReadOnlyList<MappedString> UnitStrips(int unit) => m_units[unit];
	internal MappedString OverlayStrip(int layer, int strip) => m_overlays[layer % OVERLAY_RING][strip];
	internal OutputManager Output => m_output!;
	internal StageMerger Merger => m_merger;
}
