using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Media3D;
using System.Xml;
using ELM.Model.Media;

namespace ELM.Model.Voxel;

/// <summary>
/// A 3D stage: LEDs placed in space, cut along <see cref="Axis"/> into <see cref="SliceCount"/>
/// slices. Each slice is a managed 2D <see cref="Stage"/> that the console evaluates like any
/// other stage; the slices are rebuilt from the fixtures by <see cref="reslice"/>. Sequences and
/// inputs drive the <see cref="AuthoringStage"/>, whose opacity and speed the slices follow.
/// </summary>
public sealed class VoxelStage : IDisposable
{
	private readonly object m_evaluateLock;
	private readonly List<VoxelFixture> m_fixtures = new List<VoxelFixture>();
	private List<Stage> m_sliceStages = new List<Stage>();
	private Stage m_authoringStage;
	private string m_name = "";
	private EVoxelAxis m_axis = EVoxelAxis.z;
	private int m_sliceCount = 1;
	private Rect3D m_bounds = new Rect3D(0, 0, 0, 1, 1, 1);
	private VoxelPixelLook m_pixelLook = new VoxelPixelLook();
	private bool m_isLive;
	private MediaManager m_mediaManager;
	private MediaSlot m_volumeMedia;

	/// <param name="evaluateLock">The console's stage lock, held while the slices are swapped.</param>
	public VoxelStage(object evaluateLock)
	{
		m_evaluateLock = evaluateLock ?? new object();
		ID = Guid.NewGuid().ToString();
	}

	/// <summary>Raised for each slice stage created while the stage is live.</summary>
	public event Action<Stage> SliceStageAdded;

	/// <summary>Raised for each slice stage dropped by a reslice or by Dispose.</summary>
	public event Action<Stage> SliceStageRemoved;

	/// <summary>Raised when the axis, bounds, slice count or fixtures change.</summary>
	public event Action GeometryChanged;

	public event Action PixelLookChanged;

	/// <summary>The page's test generator; the stage view model follows its changes.</summary>
	public VoxelTestMode TestMode { get; } = new VoxelTestMode();

	/// <summary>Shared with the authoring stage, so a selection of either matches by ID.</summary>
	public string ID { get; private set; }

	public string Name
	{
		get => m_name;
		set
		{
			m_name = value ?? "";
			if (m_authoringStage != null)
				m_authoringStage.Name = m_name;
		}
	}

	public EVoxelAxis Axis
	{
		get => m_axis;
		set
		{
			if (m_axis == value)
				return;
			m_axis = value;
			geometryChanged();
		}
	}

	public int SliceCount
	{
		get => m_sliceCount;
		set
		{
			var count = Math.Max(1, value);
			if (m_sliceCount == count)
				return;
			m_sliceCount = count;
			geometryChanged();
		}
	}

	/// <summary>True when the user chose the slice count, so it is not suggested again from the rig.</summary>
	public bool SliceCountPinned { get; set; }

	public Rect3D Bounds
	{
		get => m_bounds;
		set
		{
			if (m_bounds == value)
				return;
			m_bounds = value;
			geometryChanged();
		}
	}

	/// <summary>Extrusion depth of the slices in the 3D view, in mm (0 = single plane).</summary>
	public int ExtrudeMode { get; set; }

	/// <summary>The DMX preset the fixtures were patched with.</summary>
	public VoxelDmxConfig Patching { get; set; }

	public VoxelWiringConfig Wiring { get; set; }

	public IReadOnlyList<VoxelFixture> Fixtures => m_fixtures;

	public IReadOnlyList<Stage> SliceStages => m_sliceStages;

	/// <summary>
	/// The stage sequences and inputs address for this voxel stage. It carries the voxel stage's
	/// ID and name and is sized like one slice.
	/// </summary>
	public Stage AuthoringStage
	{
		get
		{
			if (m_authoringStage == null)
			{
				var size = VoxelSlicer.planeSize(m_bounds, m_axis);
				m_authoringStage = new Stage(size.X, size.Y) { Name = m_name, IsManaged = true, MediaManager = m_mediaManager };
				m_authoringStage.adoptPersistentID(ID);
			}
			return m_authoringStage;
		}
	}

	public VoxelPixelLook PixelLook => m_pixelLook;

	/// <summary>LED pitch and count the live view measured, for the look readouts.</summary>
	public double MeasuredPitchPx { get; private set; }

	public int MeasuredLedCount { get; private set; }

	public void addFixtures(IEnumerable<VoxelFixture> fixtures)
	{
		lock (m_evaluateLock)
			m_fixtures.AddRange(fixtures);
		geometryChanged();
	}

	/// <summary>A live stage reslices on every geometry change and announces its slices.</summary>
	public void setLive(bool live)
	{
		m_isLive = live;
	}

	public void bindMediaManager(MediaManager mediaManager)
	{
		m_mediaManager = mediaManager;
		if (m_authoringStage != null)
			m_authoringStage.MediaManager = mediaManager;
		foreach (var slice in m_sliceStages)
			slice.MediaManager = mediaManager;
	}

	/// <summary>
	/// Drops the slice stages and builds new ones: each fixture goes to the slice its depth falls
	/// in, placed in slice-local coordinates (top-left origin, Y down).
	/// </summary>
	public void reslice()
	{
		List<Stage> removed;
		var added = new List<Stage>();
		lock (m_evaluateLock)
		{
			removed = m_sliceStages;
			var size = VoxelSlicer.planeSize(m_bounds, m_axis);
			for (int i = 0; i < m_sliceCount; i++)
			{
				var slice = new Stage(size.X, size.Y)
				{
					Name = m_name + " " + (i + 1).ToString(CultureInfo.InvariantCulture),
					IsManaged = true,
					MediaManager = m_mediaManager
				};
				slice.VolumeSliceIndex = i;
				added.Add(slice);
			}
			var indices = VoxelSlicer.assign(m_fixtures.Select(a => a.Position).ToList(), m_axis, m_sliceCount, m_bounds);
			VoxelSlicer.slicePlaneTransform(m_bounds, m_axis, out double scaleY, out double offsetX, out double offsetY);
			var perSlice = added.Select(_ => new List<StripFixture>()).ToList();
			for (int i = 0; i < m_fixtures.Count; i++)
				perSlice[indices[i]].Add(m_fixtures[i].Authoring.clone(1, scaleY, offsetX, offsetY));
			for (int i = 0; i < added.Count; i++)
				added[i].addFixtures(perSlice[i]);
			m_sliceStages = added;
		}
		foreach (var slice in removed)
			SliceStageRemoved?.Invoke(slice);
		if (m_volumeMedia != null)
			foreach (var slice in added)
				slice.playMedia(m_volumeMedia);
		if (m_isLive)
			foreach (var slice in added)
				SliceStageAdded?.Invoke(slice);
	}

	/// <summary>Plays one media across the volume: every slice shows its own slice of it.</summary>
	public void setVolumeMedia(MediaSlot media)
	{
		m_volumeMedia = media;
		AuthoringStage.playMedia(media);
		foreach (var slice in m_sliceStages)
			slice.playMedia(media);
	}

	/// <summary>Once a frame: the slices follow the authoring stage's opacity and speed.</summary>
	public void tickVolume(long playTimeMs)
	{
		var authoring = m_authoringStage;
		if (authoring == null)
			return;
		authoring.tickLiveValues();
		foreach (var slice in m_sliceStages)
		{
			if (slice.Opacity != authoring.Opacity)
				slice.Opacity = authoring.Opacity;
			if (slice.Speed != authoring.Speed)
				slice.Speed = authoring.Speed;
		}
	}

	/// <summary>
	/// Patches the fixtures again with a new preset and wiring, strip by strip. A full DMX
	/// chain throws before anything is changed.
	/// </summary>
	public void repatch(VoxelDmxConfig patching, bool serpentine, bool newUniversePerStrip)
	{
		var strips = VoxelWiring.groupStrips(m_fixtures)
			.Select(a => (IReadOnlyList<Point3D>)a.Select(b => b.Position).ToList())
			.ToList();
		var fixtures = VoxelFixtureBuilder.buildFromStrips(strips, m_axis, patching, serpentine, newUniversePerStrip);
		lock (m_evaluateLock)
		{
			m_fixtures.Clear();
			m_fixtures.AddRange(fixtures);
		}
		Patching = patching;
		Wiring = new VoxelWiringConfig
		{
			RunAxis = Wiring?.RunAxis ?? EVoxelAxis.z,
			Serpentine = serpentine,
			NewUniversePerStrip = newUniversePerStrip
		};
		geometryChanged();
	}

	/// <summary>The raster plan of the slices, from the plane size and the LED grid in it.</summary>
	public SliceRasterPlan rasterPlan(bool allowSupersample)
	{
		var size = VoxelSlicer.planeSize(m_bounds, m_axis);
		var positions = m_fixtures.Select(a => a.Position).ToList();
		VoxelSlicer.inPlaneAxes(m_axis, out var axX, out var axY);
		return VoxelSliceRaster.plan(m_sliceCount, size.X, size.Y,
			VoxelSlicer.distinctDepthCount(positions, axX), VoxelSlicer.distinctDepthCount(positions, axY), allowSupersample);
	}

	public void publishMeasuredStampInputs(double pitchPx, int ledCount)
	{
		MeasuredPitchPx = pitchPx;
		MeasuredLedCount = ledCount;
	}

	/// <summary>A look that changes nothing keeps the current instance, so callers can tell.</summary>
	public void applyPixelLook(VoxelPixelLook look)
	{
		if (look == null || look.sameAs(m_pixelLook))
			return;
		m_pixelLook = look.clone();
		PixelLookChanged?.Invoke();
	}

	public void applyPixelPreset(string key)
	{
		applyPixelLook(VoxelPixelLook.fromPreset(key));
	}

	public void resetPixelLook()
	{
		applyPixelLook(new VoxelPixelLook());
	}

	public void save(XmlNode node)
	{
		XmlHelpers.setAttribute(node, "id", ID);
		XmlHelpers.setAttribute(node, "name", m_name);
		XmlHelpers.setAttribute(node, "axis", m_axis.ToString());
		XmlHelpers.setAttribute(node, "sliceCount", m_sliceCount);
		XmlHelpers.setAttribute(node, "sliceCountPinned", SliceCountPinned);
		XmlHelpers.setAttribute(node, "extrudeMode", ExtrudeMode);
		var bounds = XmlHelpers.createChild(node, "bounds");
		XmlHelpers.setAttribute(bounds, "x", m_bounds.X);
		XmlHelpers.setAttribute(bounds, "y", m_bounds.Y);
		XmlHelpers.setAttribute(bounds, "z", m_bounds.Z);
		XmlHelpers.setAttribute(bounds, "sizeX", m_bounds.SizeX);
		XmlHelpers.setAttribute(bounds, "sizeY", m_bounds.SizeY);
		XmlHelpers.setAttribute(bounds, "sizeZ", m_bounds.SizeZ);
		if (Patching != null)
		{
			var patching = XmlHelpers.createChild(node, "patching");
			XmlHelpers.setAttribute(patching, "ledType", Patching.LedType.ToString());
			XmlHelpers.setAttribute(patching, "bitDepth", Patching.BitDepth.ToString());
			XmlHelpers.setAttribute(patching, "universeType", Patching.UniverseType.ToString());
			XmlHelpers.setAttribute(patching, "startUniverse", Patching.StartUniverse);
			XmlHelpers.setAttribute(patching, "startAddress", Patching.StartAddress);
		}
		if (Wiring != null)
		{
			var wiring = XmlHelpers.createChild(node, "wiring");
			XmlHelpers.setAttribute(wiring, "runAxis", Wiring.RunAxis.ToString());
			XmlHelpers.setAttribute(wiring, "serpentine", Wiring.Serpentine);
			XmlHelpers.setAttribute(wiring, "newUniversePerStrip", Wiring.NewUniversePerStrip);
		}
		m_pixelLook.save(node);
		var fixtures = XmlHelpers.createChild(node, "fixtures");
		foreach (var fixture in m_fixtures)
		{
			var child = XmlHelpers.createChild(fixtures, "fixture");
			XmlHelpers.setAttribute(child, "px", fixture.Position.X);
			XmlHelpers.setAttribute(child, "py", fixture.Position.Y);
			XmlHelpers.setAttribute(child, "pz", fixture.Position.Z);
			XmlHelpers.setAttribute(child, "stripIndex", fixture.StripIndex);
			fixture.Authoring.save(child, true);
		}
	}

	public void load(XmlNode node)
	{
		ID = XmlHelpers.getOptionalAttributeAsString(node, "id", ID);
		m_name = XmlHelpers.getOptionalAttributeAsString(node, "name", "");
		m_axis = XmlHelpers.getOptionalAttributeAsEnum(node, "axis", EVoxelAxis.z);
		m_sliceCount = Math.Max(1, XmlHelpers.getOptionalAttributeAsInt(node, "sliceCount", 1));
		SliceCountPinned = XmlHelpers.getOptionalAttributeAsBool(node, "sliceCountPinned", false);
		ExtrudeMode = XmlHelpers.getOptionalAttributeAsInt(node, "extrudeMode", 0);
		var bounds = XmlHelpers.getMandatoryChild(node, "bounds");
		m_bounds = new Rect3D(
			XmlHelpers.getMandatoryAttributeAsDouble(bounds, "x"), XmlHelpers.getMandatoryAttributeAsDouble(bounds, "y"),
			XmlHelpers.getMandatoryAttributeAsDouble(bounds, "z"), XmlHelpers.getMandatoryAttributeAsDouble(bounds, "sizeX"),
			XmlHelpers.getMandatoryAttributeAsDouble(bounds, "sizeY"), XmlHelpers.getMandatoryAttributeAsDouble(bounds, "sizeZ"));
		if (XmlHelpers.getOptionalChild(node, "patching") is { } patching)
		{
			Patching = new VoxelDmxConfig
			{
				LedType = XmlHelpers.getOptionalAttributeAsEnum(patching, "ledType", StripFixture.ELEDType.RGB),
				BitDepth = XmlHelpers.getOptionalAttributeAsEnum(patching, "bitDepth", StripFixture.EBitDepth.Bit8),
				UniverseType = XmlHelpers.getOptionalAttributeAsEnum(patching, "universeType", StripFixture.EDMXUniverseType.ArtNet),
				StartUniverse = XmlHelpers.getOptionalAttributeAsInt(patching, "startUniverse", 0),
				StartAddress = XmlHelpers.getOptionalAttributeAsInt(patching, "startAddress", 0)
			};
		}
		if (XmlHelpers.getOptionalChild(node, "wiring") is { } wiring)
		{
			Wiring = new VoxelWiringConfig
			{
				RunAxis = XmlHelpers.getOptionalAttributeAsEnum(wiring, "runAxis", EVoxelAxis.z),
				Serpentine = XmlHelpers.getOptionalAttributeAsBool(wiring, "serpentine", true),
				NewUniversePerStrip = XmlHelpers.getOptionalAttributeAsBool(wiring, "newUniversePerStrip", false)
			};
		}
		m_pixelLook = VoxelPixelLook.load(node);
		m_fixtures.Clear();
		if (XmlHelpers.getOptionalChild(node, "fixtures") is { } fixtures)
		{
			foreach (XmlNode child in fixtures.ChildNodes)
			{
				if (child.Name != "fixture")
					continue;
				var position = new Point3D(XmlHelpers.getMandatoryAttributeAsDouble(child, "px"),
					XmlHelpers.getMandatoryAttributeAsDouble(child, "py"), XmlHelpers.getMandatoryAttributeAsDouble(child, "pz"));
				m_fixtures.Add(new VoxelFixture(position, StripFixture.create(child, 1, 1),
					XmlHelpers.getOptionalAttributeAsInt(child, "stripIndex", 0)));
			}
		}
	}

	/// <summary>Announces the removal of every slice, so the console drops them from its stages.</summary>
	public void Dispose()
	{
		List<Stage> removed;
		lock (m_evaluateLock)
		{
			removed = m_sliceStages;
			m_sliceStages = new List<Stage>();
		}
		foreach (var slice in removed)
			SliceStageRemoved?.Invoke(slice);
	}

	private void geometryChanged()
	{
		if (m_isLive)
			reslice();
		GeometryChanged?.Invoke();
	}
}
