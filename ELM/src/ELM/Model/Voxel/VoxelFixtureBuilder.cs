using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;

namespace ELM.Model.Voxel;

/// <summary>
/// A piece of the 3D stage model — one LED in space, with the authoring
/// StripFixture that carries its DMX patch.
/// </summary>
public sealed class VoxelFixture
{
	public VoxelFixture(Point3D position, StripFixture authoring, int stripIndex = 0)
	{
		this.Position = position;
		// Every piece must carry a strip, since the DMX patch lives there.
		this.Authoring = authoring ?? throw new System.ArgumentNullException(nameof(authoring));
		this.StripIndex = stripIndex;
	}

	/// <summary>The piece's location in the 3D stage</summary>
	public Point3D Position { get; set; }

	/// <summary>The authoring strip of this piece — its DMX patch</summary>
	public StripFixture Authoring { get; }

	/// <summary>
	/// Index of the strip this piece belongs to. 0 for a single-strip stage.
	/// </summary>
	public int StripIndex { get; set; }
}

/// <summary>
/// DMX patching for a whole 3D stage: one preset for every piece,
/// consecutive allocation starting at the given universe and address.
/// </summary>
public sealed class VoxelDmxConfig
{
	public StripFixture.ELEDType LedType;
	public StripFixture.EBitDepth BitDepth = StripFixture.EBitDepth.Bit8;
	public StripFixture.EDMXUniverseType UniverseType;
	/// <summary>0-based universe</summary>
	public int StartUniverse;
	public int StartAddress;

	// Multi-emitter white strips: the per-emitter colour temperatures and dim
	// behaviour stamped onto every authoring strip. Empty = single emitter.
	public float[] WhiteEmitterCCTs = System.Array.Empty<float>();
	public StripFixture.EWhiteDimBehaviour WhiteDimBehaviour;
}

/// <summary>
/// Builds a voxel board's authoring strips from the points (projected onto
/// a plane) and the output preset shared with DMXPatcher.
/// </summary>
public static class VoxelFixtureBuilder
{
	/// <summary>
	/// Plain consecutive-DMX allocation for an arbitrary number of LEDs:
	/// advance a universe whenever the next LED would cross channel 512,
	/// never break up an LED, and throw DMXFullException beyond universe 32767.
	/// </summary>
	public static List<DMXPatcher.Config> allocateDmx(int count, VoxelDmxConfig dmx)
	{
		var nbChannels = DMXPatcher.nbChannelsFor(dmx.LedType, dmx.BitDepth);
		var universe = dmx.StartUniverse;
		// Unlike the CSV file, addresses here are 0-based, so an LED fits while address +
		// nbChannels <= 512.
		var address = dmx.StartAddress;      // 0-based, channel within the universe
		var result = new List<DMXPatcher.Config>(count);
		for (int i = 0; i < count; i++)
		{
			// Worked example: with 3 channels per LED, addresses 0..507 fit and 510 wraps to
			// address 0 of the next universe, leaving 510 and 511 unused.
			if (address + nbChannels > 512)
			{
				universe++;
				address = 0;
				// The exception gets the 1-based number of the LED that no longer fits; universe
				// 32767 is the last usable one.
				if (universe >= 32768) throw new DMXPatcher.DMXFullException(i + 1);
			}
			result.Add(new DMXPatcher.Config()
			{
				ledType = dmx.LedType, bitDepth = dmx.BitDepth,
				nbLeds = 1, startUniverse = universe, startAddress = address,
				addressOffset = 1, breakUniverseAfter = 0, startAddressInNextUniverse = 0,
			});
			address += nbChannels;
		}
		return result;
	}

	/// <summary>Lays points out one after the other along the DMX plan</summary>
	public static List<VoxelFixture> build(IReadOnlyList<Point3D> points, EVoxelAxis axis, VoxelDmxConfig dmx)
	{
		// One config per point, in point order, so configs[i] belongs to points[i].
		var configs = allocateDmx(points.Count, dmx);
		var result = new List<VoxelFixture>(points.Count);
		for (int i = 0; i < points.Count; i++)
			result.Add(buildLed(points[i], axis, configs[i], dmx.UniverseType));
		applyWhiteConfig(result, dmx);
		return result;
	}

	/// <summary>
	/// Stamps the multi-emitter white config (emitter colour temperatures +
	/// dim behaviour) onto the fresh strips. No-op for non-white types and
	/// when the emitter count doesn't match the type.
	/// </summary>
	private static void applyWhiteConfig(List<VoxelFixture> fixtures, VoxelDmxConfig dmx)
	{
		if (!StripFixture.isMultiEmitterWhite(dmx.LedType)) return;
		// A null array or a count that differs from the type's emitter count leaves the strips'
		// own defaults untouched.
		if (dmx.WhiteEmitterCCTs == null || dmx.WhiteEmitterCCTs.Length != StripFixture.whiteEmitterCount(dmx.LedType)) return;
		foreach (var f in fixtures)
		{
			// Each strip gets its own copy, so editing one strip's temperatures never changes
			// another strip or the config.
			f.Authoring.WhiteEmitterCCTs = (float[])dmx.WhiteEmitterCCTs.Clone();
			f.Authoring.WhiteDimBehaviour = dmx.WhiteDimBehaviour;
		}
	}

	/// <summary>
	/// Lays out several authoring strips: consecutive within each strip, and
	/// serpentine (every other strip's LEDs addressed tip-first) when
	/// <paramref name="serpentine"/> is set. When
	/// <paramref name="newUniversePerStrip"/> is set, each strip starts at the
	/// next universe + <see cref="VoxelDmxConfig.StartAddress"/>; off gives one
	/// continuous run across strips.
	/// </summary>
	public static List<VoxelFixture> buildFromStrips(IReadOnlyList<IReadOnlyList<Point3D>> strips, EVoxelAxis axis,
		VoxelDmxConfig dmx, bool serpentine, bool newUniversePerStrip)
	{
		var nbChannels = DMXPatcher.nbChannelsFor(dmx.LedType, dmx.BitDepth);
		var universe = dmx.StartUniverse;
		var address = dmx.StartAddress;
		var result = new List<VoxelFixture>();
		for (int s = 0; s < strips.Count; s++)
		{
			var strip = strips[s];
			int n = strip.Count;
			// Empty strips take no channels but still occupy their index s, so they shift the
			// serpentine parity of the strips after them.
			if (n == 0) continue;
			// The first non-empty strip starts at the configured universe; each later one jumps a
			// universe even if the current one is barely used.
			if (newUniversePerStrip && result.Count > 0)
			{
				universe++;
				// This restart keeps the configured StartAddress, while the in-strip wrap below
				// restarts at 0.
				address = dmx.StartAddress;
				if (universe >= 32768) throw new DMXPatcher.DMXFullException(result.Count + 1);
			}
			bool reverse = serpentine && s % 2 == 1;
			// Pre-allocate this strip's configs in DMX order with the standard
			// wrap rule, then build the geometry in strip order: a serpentine
			// strip's j-th DMX LED is its (n-1-j)-th element.
			var cfgs = new DMXPatcher.Config[n];
			for (int j = 0; j < n; j++)
			{
				if (address + nbChannels > 512)
				{
					universe++;
					address = 0;
					// The number reported is the overall 1-based LED count, counting LEDs already
					// placed in earlier strips.
					if (universe >= 32768) throw new DMXPatcher.DMXFullException(result.Count + j + 1);
				}
				// For a reversed strip the first DMX address goes to the last element, e.g. with n
				// = 5, j = 0 fills cfgs[4].
				int dec = reverse ? n - 1 - j : j;
				cfgs[dec] = new DMXPatcher.Config()
				{
					ledType = dmx.LedType, bitDepth = dmx.BitDepth,
					nbLeds = 1, startUniverse = universe, startAddress = address,
					addressOffset = 1, breakUniverseAfter = 0, startAddressInNextUniverse = 0,
				};
				address += nbChannels;
			}
			// Geometry is added in strip order, so result order matches the input points, not the
			// DMX order.
			for (int i = 0; i < n; i++)
				result.Add(buildLed(strip[i], axis, cfgs[i], dmx.UniverseType, s));
		}
		applyWhiteConfig(result, dmx);
		return result;
	}

	/// <summary>
	/// Builds the pieces of imported CSV rows, each with the DMX patch
	/// coming straight from the file.
	/// </summary>
	public static List<VoxelFixture> buildFromCsv(IReadOnlyList<VoxelCsvLed> leds, EVoxelAxis axis)
	{
		var result = new List<VoxelFixture>(leds.Count);
		// Map the file's strip numbers to consecutive strip indices
		var stripIndices = new Dictionary<int, int>();
		foreach (var led in leds)
		{
			// Strip indices are handed out in order of first appearance in the file, starting at
			// 0, regardless of the file's numbering.
			if (!stripIndices.TryGetValue(led.Strip, out var stripIdx))
			{
				stripIdx = stripIndices.Count;
				stripIndices[led.Strip] = stripIdx;
			}

			var dmx = new DMXPatcher.Config()
			{
				ledType = led.LedType,
				bitDepth = led.BitDepth,
				nbLeds = 1,
				startUniverse = led.InternalUniverse,
				startAddress = led.Address - 1,  // file addresses are 1-based
				addressOffset = 1,
				breakUniverseAfter = 0,
				startAddressInNextUniverse = 0,
			};
			// Each row keeps its own protocol, so pieces from one file can mix universe types.
			result.Add(buildLed(led.Position, axis, dmx, led.Protocol, stripIdx));
		}
		return result;
	}

	public static VoxelFixture buildLed(Point3D pos, EVoxelAxis axis, DMXPatcher.Config dmx,
		StripFixture.EDMXUniverseType universeType, int stripIndex = 0)
	{
		// Only the projected 2D point goes into the strip; the full 3D position is kept on the
		// piece.
		VoxelSlicer.projectToPlane(pos, axis, out double u, out double v);
		var points = new List<Point> { new Point(u, v) };
		var strip = new StripFixture(dmx, universeType, points, StripGeometry.EStripType.points, false);
		return new VoxelFixture(pos, strip, stripIndex);
	}
}

/// <summary>
/// One named pixel-look preset: key + label, display size scale, shape,
/// glow, emission, emitter diameter, beam angle and back spill.
/// </summary>
public readonly record struct VoxelPixelPreset(
	string Key, string Label, double SizeMul,
	EVoxelPixelShape Shape, double Glow, EVoxelEmission Emission,
	double EmitterDiameter, double BeamAngle, double BackSpill)
{
	public VoxelPixelLook toLook() => new VoxelPixelLook
	{
		Preset = Key, SizeMul = SizeMul, Shape = Shape, Glow = Glow, Emission = Emission,
		EmitterDiameter = EmitterDiameter, BeamAngle = BeamAngle, BackSpill = BackSpill
	};
}

/// <summary>
/// How the pixels of a 3D stage are displayed, with named presets and
/// persistence in the project's voxel stage node.
/// </summary>
public sealed class VoxelPixelLook
{
	/// <summary>Display-only scale clamps.</summary>
	public const double MIN_SIZE_MUL = 0.25;
	public const double MAX_SIZE_MUL = 3.0;
	public const double MIN_GLOW = 0;
	public const double MAX_GLOW = 1;
	/// <summary>Emitter diameter, beam angle and back spill clamps.</summary>
	public const double MIN_EMITTER_DIAMETER = 0.15;
	public const double MAX_EMITTER_DIAMETER = 1.0;
	public const double MIN_BEAM_ANGLE = 60;
	public const double MAX_BEAM_ANGLE = 180;
	public const double MIN_BACK_SPILL = 0;
	public const double MAX_BACK_SPILL = 0.3;

	/// <summary>
	/// The pickers' ordered preset set.
	/// </summary>
	private static readonly VoxelPixelPreset[] s_presets = new[]
	{
		new VoxelPixelPreset("node",   "all+",  1.00, EVoxelPixelShape.round,  0.50, EVoxelEmission.all,   0.55, 150, 0.15),
		new VoxelPixelPreset("open",   "side+", 0.80, EVoxelPixelShape.round,  0.20, EVoxelEmission.front, 0.50, 120, 0.05),
		new VoxelPixelPreset("visual", "all",   1.00, EVoxelPixelShape.soft,   0.35, EVoxelEmission.all,   0.60, 120, 0.15),
		new VoxelPixelPreset("closed", "sides", 1.00, EVoxelPixelShape.square, 0.10, EVoxelEmission.front, 1.00, 120, 0.03),
		new VoxelPixelPreset("volume", "arm",   1.50, EVoxelPixelShape.dome,   0.80, EVoxelEmission.all,   0.70, 180, 0.30),
	};

	public static bool tryGetPreset(string key, out VoxelPixelPreset preset)
	{
		// A null or empty key finds nothing; otherwise the lookup is case-insensitive and the
		// first match wins.
		if (!string.IsNullOrEmpty(key))
			for (int i = 0; i < s_presets.Length; i++)
				if (string.Equals(s_presets[i].Key, key, System.StringComparison.OrdinalIgnoreCase))
				{ preset = s_presets[i]; return true; }
		preset = default;
		return false;
	}

	/// <summary>The look for a preset key, or null when unknown.</summary>
	public static VoxelPixelLook fromPreset(string key)
	{
		return tryGetPreset(key, out var p) ? p.toLook() : null;
	}

	/// <summary>
	/// Which directions the pixel emits light in.
	/// </summary>
	public EVoxelEmission Emission { get; set; }


	/// <summary>The preset key this look came from.</summary>
	public string Preset { get; set; } = "node";
	/// <summary>
	/// Defaults here equal the "node" preset, so a fresh look matches DEFAULT_PRESET.
	/// </summary>
	public double SizeMul { get; set; } = 1.0;      // display-only scale; clamps above
	public static IReadOnlyList<VoxelPixelPreset> Presets => s_presets;
	public EVoxelPixelShape Shape { get; set; } = EVoxelPixelShape.round;
	/// <summary>How far the glow reaches (0..1)</summary>
	public double Glow { get; set; } = 0.50;
	/// <summary>The emitter diameter (0.15..1.0).</summary>
	public double EmitterDiameter { get; set; } = 0.55;
	/// <summary>Beam angle, 60°..180°.</summary>
	public double BeamAngle { get; set; } = 150;
	/// <summary>Back spill 0..0.3 (30%).</summary>
	public double BackSpill { get; set; } = 0.15;

	/// <summary>The default preset key.</summary>
	public const string DEFAULT_PRESET = "node";
	/// <summary>Stored for a look that matches no preset.</summary>
	public const string CUSTOM_PRESET = "custom";

	/// <summary>The key of the preset matching every look field, else custom.</summary>
	public string matchingPresetKey()
	{
		// Presets are checked in list order, so if two ever share all values the earlier key is
		// returned.
		for (int i = 0; i < s_presets.Length; i++)
			if (sameValuesAs(s_presets[i])) return s_presets[i].Key;
		return CUSTOM_PRESET;
	}

	/// <summary>
	/// The key and label are ignored; only the look fields are compared.
	/// </summary>
	public bool sameValuesAs(VoxelPixelPreset p) =>
		Shape == p.Shape && Emission == p.Emission
		&& near(SizeMul, p.SizeMul) && near(Glow, p.Glow) && near(EmitterDiameter, p.EmitterDiameter) && near(BeamAngle, p.BeamAngle) && near(BackSpill, p.BackSpill);

	/// <summary>Whole-value equality, including the preset name.</summary>
	public bool sameAs(VoxelPixelLook other)
	{
		if (other == null) return false;
		// Unlike preset lookup, the name comparison is case-sensitive, and null counts the same as
		// an empty name.
		return string.Equals(Preset ?? "", other.Preset ?? "", System.StringComparison.Ordinal)
			&& Shape == other.Shape && Emission == other.Emission
			&& near(SizeMul, other.SizeMul) && near(Glow, other.Glow) && near(EmitterDiameter, other.EmitterDiameter) && near(BeamAngle, other.BeamAngle) && near(BackSpill, other.BackSpill);
	}

	/// <summary>
	/// Absolute tolerance absorbs rounding from the XML round trip of doubles.
	/// </summary>
	private static bool near(double a, double b) => System.Math.Abs(a - b) < 1e-6;

	public VoxelPixelLook clone() => new VoxelPixelLook
	{
		Preset = Preset, SizeMul = SizeMul, Shape = Shape, Glow = Glow, Emission = Emission,
		EmitterDiameter = EmitterDiameter, BeamAngle = BeamAngle, BackSpill = BackSpill
	};

	/// <summary>
	/// Persistence as a child node of the voxel stage node. Enums stored by
	/// name — renaming a member is a project-format break.
	/// </summary>
	internal const string NODE_NAME = "pixelLook";
	/// <summary>Attribute names of the look's node.</summary>
	private static class Names
	{
		public const string PRESET = "preset";
		public const string SIZE_MUL = "sizeMul";
		public const string SHAPE = "shape";
		public const string GLOW = "glow";
		public const string EMISSION = "emission";
		public const string EMITTER_DIAMETER = "emitterDiameter";
		public const string BEAM_ANGLE = "beamAngle";
		public const string BACK_SPILL = "backSpill";
	}
	public void save(System.Xml.XmlNode voxelStageNode)
	{
		var node = XmlHelpers.createChild(voxelStageNode, NODE_NAME);
		// A null preset is written as an empty attribute, never omitted.
		XmlHelpers.setAttribute(node, Names.PRESET, Preset ?? "");
		XmlHelpers.setAttribute(node, Names.SIZE_MUL, SizeMul);
		XmlHelpers.setAttribute(node, Names.SHAPE, Shape.ToString());
		XmlHelpers.setAttribute(node, Names.GLOW, Glow);
		XmlHelpers.setAttribute(node, Names.EMISSION, Emission.ToString());
		XmlHelpers.setAttribute(node, Names.EMITTER_DIAMETER, EmitterDiameter);
		XmlHelpers.setAttribute(node, Names.BEAM_ANGLE, BeamAngle);
		XmlHelpers.setAttribute(node, Names.BACK_SPILL, BackSpill);
	}

	/// <summary>Missing node or attributes keep the defaults; values are
	/// clamped on read and undefined enum values fall back.</summary>
	public static VoxelPixelLook load(System.Xml.XmlNode voxelStageNode)
	{
		var look = new VoxelPixelLook();
		// A null stage node is treated like a missing child and yields the defaults.
		var node = voxelStageNode == null ? null : XmlHelpers.getOptionalChild(voxelStageNode, NODE_NAME);
		if (node == null) return look;
		// The preset name is read as stored, without checking it against the list, so it may not
		// agree with the values read after it.
		look.Preset = XmlHelpers.getOptionalAttributeAsString(node, Names.PRESET, look.Preset);
		look.SizeMul = clamp(XmlHelpers.getOptionalAttributeAsDouble(node, Names.SIZE_MUL, look.SizeMul), MIN_SIZE_MUL, MAX_SIZE_MUL, look.SizeMul);
		look.Shape = definedOr(XmlHelpers.getOptionalAttributeAsEnum<EVoxelPixelShape>(node, Names.SHAPE, look.Shape), look.Shape);
		look.Glow = clamp(XmlHelpers.getOptionalAttributeAsDouble(node, Names.GLOW, look.Glow), MIN_GLOW, MAX_GLOW, look.Glow);
		look.Emission = definedOr(XmlHelpers.getOptionalAttributeAsEnum<EVoxelEmission>(node, Names.EMISSION, look.Emission), look.Emission);
		look.EmitterDiameter = clamp(XmlHelpers.getOptionalAttributeAsDouble(node, Names.EMITTER_DIAMETER, look.EmitterDiameter), MIN_EMITTER_DIAMETER, MAX_EMITTER_DIAMETER, look.EmitterDiameter);
		look.BeamAngle = clamp(XmlHelpers.getOptionalAttributeAsDouble(node, Names.BEAM_ANGLE, look.BeamAngle), MIN_BEAM_ANGLE, MAX_BEAM_ANGLE, look.BeamAngle);
		look.BackSpill = clamp(XmlHelpers.getOptionalAttributeAsDouble(node, Names.BACK_SPILL, look.BackSpill), MIN_BACK_SPILL, MAX_BACK_SPILL, look.BackSpill);
		return look;
	}

	private static double clamp(double x, double lo, double hi, double fallback)
	{
		// NaN or infinity falls back to the default instead of being clamped, since they have no
		// sensible place in the range.
		if (double.IsNaN(x) || double.IsInfinity(x)) return fallback;
		// Finite values outside the range are pinned to the nearest bound, e.g. a size of 5 loads
		// as 3.0.
		return x < lo ? lo : (x > hi ? hi : x);
	}
	private static T definedOr<T>(T value, T fallback) where T : struct
		=> System.Enum.IsDefined(typeof(T), value) ? value : fallback;
}

/// <summary>
/// A compiled light-spread kernel: tap offsets and per-tap weights.
/// </summary>
public sealed class VoxelPixelStamp
{
	public readonly int[] DX;     // tap offsets, pixels
	public readonly int[] DY;
	public readonly byte[] W;     // per-tap weights
	public readonly int R;
	public VoxelPixelStamp(int[] dx, int[] dy, byte[] w, int r) { DX = dx; DY = dy; W = w; R = r; }
	public int TapCount => W.Length;
}
