/*
 * Backs the dialog that creates a voxel LED stage. It holds the shape choice and its size
 * parameters, LED and DMX output options, and wiring options. Each setter that can change the
 * point set or the view axis calls recompute. recompute regenerates the points, updates LedCount,
 * the depth-layer count, the unpinned slice count and a capped preview cloud. The slice count can
 * come from the user or from the shape, and m_sliceCountPinned decides which one wins. build
 * regenerates the strips from the current fields, packs the DMX and wiring settings, and returns a
 * populated VoxelStage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model.Diagnostics.Analytics;
using static ELM.Model.StripFixture;
using ELM.Model.Voxel;
using ELM.View;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Media3D;

namespace ELM.ViewModel.Stage
{
    public sealed class NewVoxelStageViewModel : ObservableObject
    {
        public enum EShape
        {
            Cube,
            Sphere,
            Cylinder,
            HollowCube
        }

        /// <summary>
        /// Pairs a shape with its localized label; ToString returns the label, so a list bound
        /// without a template shows readable text.
        /// </summary>
        public sealed class ShapeChoice
        {
            public required EShape Value { get; init; }
            public required string Label { get; init; }
            public override string ToString() => Label;
        }

        /// <summary>
        ///     Preview cap.  Only up to this many points are drawn in the preview.
        /// </summary>
        private const int MaxPreviewPoints = 20000;

        /// <summary>
        /// The list order differs from the enum order, with HollowCube listed second. Shapes[0] is
        /// Cube, which SelectedShape falls back to.
        /// </summary>
        public IReadOnlyList<ShapeChoice> Shapes { get; } =
        [
            new() { Value = EShape.Cube,   Label = Localizer.T("RGC:VStage", "New.Shape.Cube") },
            new() { Value = EShape.HollowCube, Label = Localizer.T("RGC:VStage", "New.Shape.HollowCube") },
            new() { Value = EShape.Sphere, Label = Localizer.T("RGC:VStage", "New.Shape.Sphere") },
            new() { Value = EShape.Cylinder, Label = Localizer.T("RGC:VStage", "New.Shape.Cylinder") }
        ];

        private EShape m_shape = EShape.Cube;
        private string m_name;
        /// <summary>
        /// Becomes true only when the SliceCount setter stores a new value. From then on recompute
        /// no longer overwrites m_sliceCount, and build copies the flag into the stage.
        /// </summary>
        private bool m_sliceCountPinned;
        /// <summary>
        /// Distinct depth positions along Axis in the last recompute. A value of zero or less hides
        /// SliceCountText.
        /// </summary>
        private int m_depthLayers;

        public ShapeChoice SelectedShape
        {
            // Every enum value has an entry in Shapes, so the fallback only guards the lookup.
            get => Shapes.FirstOrDefault(s => s.Value == m_shape) ?? Shapes[0];
            set
            {
                // A null selection is ignored, so the current shape stays.
                if (value != null)
                    Shape = value.Value;
            }
        }

        public EShape Shape
        {
            get => m_shape;
            set
            {
                // SetProperty returns false when the value is unchanged, which skips the dependent
                // notifications and the recompute.
                if (!SetProperty(ref m_shape, value)) return;
                OnPropertyChanged(nameof(IsCube));
                OnPropertyChanged(nameof(IsCylinder));
                OnPropertyChanged(nameof(IsSphere));
                OnPropertyChanged(nameof(IsHollowCube));
                OnPropertyChanged(nameof(IsAnyCube));
                OnPropertyChanged(nameof(HasSaving));
                recompute();
            }
        }

        public bool IsCube => m_shape == EShape.Cube;
        public bool IsSphere => m_shape == EShape.Sphere;
        public bool IsCylinder => m_shape == EShape.Cylinder;
        public bool IsHollowCube => m_shape == EShape.HollowCube;
        public bool IsAnyCube => IsCube || IsHollowCube;

        private bool m_includeCaps = true;
        public bool IncludeCaps
        {
            get => m_includeCaps;
            // Only hollowCubeStrips reads this flag, but the setter recomputes whatever the
            // current shape is.
            set { if (SetProperty(ref m_includeCaps, value)) recompute(); }
        }

        public string Name
        {
            get => m_name;
            // Renaming never touches geometry; it only re-raises the validity flags that depend on
            // the name.
            set { if (!SetProperty(ref m_name, value)) return; OnPropertyChanged(nameof(IsNameValid)); OnPropertyChanged(nameof(CanCreate)); }
        }

        public bool IsNameValid
        {
            get
            {
                // Valid means not blank and, once trimmed, not equal to an existing name, ignoring
                // case. With "Voxel Stage" existing, " voxel stage " is invalid. Existing names
                // are compared untrimmed.
                return !string.IsNullOrWhiteSpace(m_name) &&
                       !m_existingNames.Any(n => string.Equals(n, m_name?.Trim(), StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// LedCount is raised with CanCreate, so a shape that yields no points disables creation.
        /// </summary>
        public bool CanCreate => IsNameValid && LedCount > 0;

        /* ---- shape parameters -------------------------------------------------- */

        private int m_countX = 8;
        /// <summary>
        /// Counts and sizes feed both Cube and HollowCube. Values below 1 are stored as 1, so
        /// typing 0 when the field already holds 1 changes nothing and skips the recompute.
        /// </summary>
        public int CountX { get => m_countX; set { if (SetProperty(ref m_countX, Math.Max(1, value))) recompute(); } }
        private int m_countY = 8;
        public int CountY { get => m_countY; set { if (SetProperty(ref m_countY, Math.Max(1, value))) recompute(); } }
        private int m_countZ = 8;
        public int CountZ { get => m_countZ; set { if (SetProperty(ref m_countZ, Math.Max(1, value))) recompute(); } }

        private int m_sizeX = 100;
        public int SizeX { get => m_sizeX; set { if (SetProperty(ref m_sizeX, Math.Max(1, value))) recompute(); } }
        private int m_sizeY = 100;
        public int SizeY { get => m_sizeY; set { if (SetProperty(ref m_sizeY, Math.Max(1, value))) recompute(); } }
        private int m_sizeZ = 100;
        public int SizeZ { get => m_sizeZ; set { if (SetProperty(ref m_sizeZ, Math.Max(1, value))) recompute(); } }

        private int m_rings = 12;
        /// <summary>
        /// Rings, Segments and Radius feed only the sphere, yet they still recompute while another
        /// shape is selected.
        /// </summary>
        public int Rings { get => m_rings; set { if (SetProperty(ref m_rings, Math.Max(1, value))) recompute(); } }
        private int m_segments = 24;
        public int Segments { get => m_segments; set { if (SetProperty(ref m_segments, Math.Max(1, value))) recompute(); } }
        private int m_radius = 50;
        public int Radius { get => m_radius; set { if (SetProperty(ref m_radius, Math.Max(1, value))) recompute(); } }

        private int m_stacks = 10;
        /// <summary>
        /// Stacks, CylSegments, CylRadius and Height feed only the cylinder.
        /// </summary>
        public int Stacks { get => m_stacks; set { if (SetProperty(ref m_stacks, Math.Max(1, value))) recompute(); } }
        private int m_cylSegments = 24;
        public int CylSegments { get => m_cylSegments; set { if (SetProperty(ref m_cylSegments, Math.Max(1, value))) recompute(); } }
        private int m_cylRadius = 40;
        public int CylRadius { get => m_cylRadius; set { if (SetProperty(ref m_cylRadius, Math.Max(1, value))) recompute(); } }
        private int m_height = 120;
        public int Height { get => m_height; set { if (SetProperty(ref m_height, Math.Max(1, value))) recompute(); } }

        public Array Axes => Enum.GetValues(typeof(EVoxelAxis));

        private EVoxelAxis m_axis = EVoxelAxis.z;
        /// <summary>
        /// Axis does not move any point. It changes the depth count, the suggested slice count and
        /// the axis passed to the fixture builder, so it still needs a recompute.
        /// </summary>
        public EVoxelAxis Axis { get => m_axis; set { if (SetProperty(ref m_axis, value)) recompute(); } }

        private int m_sliceCount = 8;
        /// <summary>
        ///     How many view-axis passes the slider covers.  Defaults to the shape's own
        ///     depth (see <see cref="VoxelSlicer.suggestSliceCount" />) and is only pinned
        ///     once the user moves it away from that.
        /// </summary>
        public int SliceCount
        {
            get => m_sliceCount;
            set
            {
                // Same floor of 1 as the shape fields. Any real change pins, even a change back to
                // the shape's suggested value, and no recompute follows.
                int count = Math.Max(1, value);
                if (m_sliceCount == count) return;
                m_sliceCountPinned = true;
                m_sliceCount = count;
                OnPropertyChanged(nameof(SliceCount));
                OnPropertyChanged(nameof(SliceCountText));
            }
        }

        public bool IsSliceCountPinned => m_sliceCountPinned;

        /// <summary>
        ///     Recomputes <see cref="SliceCount" /> from the shape without pinning it — shape
        ///     changes move the default too, unless the user has explicitly chosen otherwise.
        /// </summary>
        private void setDerivedSliceCount(int value)
        {
            // Unlike the public setter, this path leaves m_sliceCountPinned untouched, so later
            // shape changes keep moving the count.
            value = Math.Max(1, value);
            if (m_sliceCount == value) return;
            m_sliceCount = value;
            OnPropertyChanged(nameof(SliceCount));
            OnPropertyChanged(nameof(SliceCountText));
        }

        public string SliceCountText
        {
            get
            {
                if (m_depthLayers <= 0)
                    return "";
                // When the count matches the depth layers, only the count is shown. Otherwise both
                // numbers are shown, for example 8 slices against 10 layers.
                return m_sliceCount == m_depthLayers
                    ? Localizer.T("RGC:VStage", "New.SliceCountInfo", m_sliceCount.ToString(CultureInfo.CurrentCulture))
                    : Localizer.T("RGC:VStage", "New.SliceCountInfoOptimal",
                        m_sliceCount.ToString(CultureInfo.CurrentCulture),
                        m_depthLayers.ToString(CultureInfo.CurrentCulture));
            }
        }

        /* ---- LED type / output ------------------------------------------------- */

        public Array LedTypes => StripViewModel.LEDTypes;
        public Array Protocols => Enum.GetValues(typeof(EDMXUniverseType));

        private ELEDType m_ledType;
        public ELEDType LedType
        {
            get => m_ledType;
            // Keeps the white-emitter settings in step with the chosen LED type; BitDepth and
            // Protocol below are only read at build.
            set { if (SetProperty(ref m_ledType, value)) White.setLedType(value); }
        }

        public WhiteEmitterConfigVM White { get; } = new WhiteEmitterConfigVM(null);

        public Array BitDepths => StripViewModel.BitDepths;
        private EBitDepth m_bitDepth = EBitDepth.Bit8;
        public EBitDepth BitDepth { get => m_bitDepth; set => SetProperty(ref m_bitDepth, value); }

        private EDMXUniverseType m_protocol;
        public EDMXUniverseType Protocol { get => m_protocol; set => SetProperty(ref m_protocol, value); }

        /* ---- wiring / addressing ---------------------------------------------- */

        public Array RunAxes => Enum.GetValues(typeof(EVoxelAxis));

        private EVoxelAxis m_runAxis = EVoxelAxis.z;
        public EVoxelAxis RunAxis
        {
            get => m_runAxis;
            set
            {
                // For cube shapes the run axis decides how points group into strips, so it
                // recomputes. The sphere and cylinder calls ignore it.
                if (!SetProperty(ref m_runAxis, value)) return;
                OnPropertyChanged(nameof(WiringChanged));
                recompute();
            }
        }

        private bool m_serpentine = true;
        public bool Serpentine
        {
            get => m_serpentine;
            // Serpentine only reverses strip direction and leaves the point set alone, so it
            // signals WiringChanged without a recompute.
            set { if (SetProperty(ref m_serpentine, value)) OnPropertyChanged(nameof(WiringChanged)); }
        }

        /// <summary>Raised on wiring changes.</summary>
        public object WiringChanged => null;

        private bool m_newUniversePerStrip;
        public bool NewUniversePerStrip { get => m_newUniversePerStrip; set => SetProperty(ref m_newUniversePerStrip, value); }

        private int m_startUniverse;
        /// <summary>
        /// Universes start at 0; negative input is stored as 0.
        /// </summary>
        public int StartUniverse { get => m_startUniverse; set => SetProperty(ref m_startUniverse, Math.Max(0, value)); }

        private int m_startAddress = 1;
        /// <summary>
        /// The address is one-based and clamped to 1 to 512; build converts it to zero-based.
        /// </summary>
        public int StartAddress { get => m_startAddress; set => SetProperty(ref m_startAddress, Math.Clamp(value, 1, 512)); }

        /* ---- preview ----------------------------------------------------------- */

        private Point3DCollection m_positions = [];
        /// <summary>
        /// The setter is private; only recompute replaces the collection, and each replacement
        /// raises a single change notification.
        /// </summary>
        public Point3DCollection Positions { get => m_positions; private set => SetProperty(ref m_positions, value); }

        private int m_ledCount;
        public int LedCount
        {
            get => m_ledCount;
            // "Summary" is raised by string name; SavingText depends on the count, so it is
            // refreshed here too.
            private set { if (!SetProperty(ref m_ledCount, value)) return; OnPropertyChanged("Summary"); OnPropertyChanged(nameof(CanCreate)); OnPropertyChanged(nameof(SavingText)); }
        }

        /// <summary>
        ///     How many LEDs the hollow cube saves against a full cube of the same counts;
        ///     empty for every other shape.
        /// </summary>
        public string SavingText
        {
            get
            {
                if (!IsHollowCube)
                    return "";
                // The full cube has one LED per grid cell: 8×8×8 gives 512. A hollow result of 296
                // would report 216 saved.
                int fullCount = m_countX * m_countY * m_countZ;
                int saved = fullCount - m_ledCount;
                // A zero or negative saving shows the "equal" message instead of a count.
                if (saved <= 0)
                    return Localizer.T("RGC:VStage", "New.HollowEqual");
                return Localizer.T("RGC:VStage", "New.HollowSavings", saved.ToString("N0", CultureInfo.CurrentCulture), fullCount.ToString("N0", CultureInfo.CurrentCulture));
            }
        }

        public bool HasSaving => IsHollowCube;

        /* ---- internals --------------------------------------------------------- */

        private List<List<Point3D>> generateStrips()
        {
            // Each shape maps to one VoxelArrangements call; any value without its own case builds
            // a full cube.
            switch (m_shape)
            {
                case EShape.Sphere:
                    return VoxelArrangements.sphereStrips(m_rings, m_segments, m_radius);
                case EShape.Cylinder:
                    return VoxelArrangements.cylinderStrips(m_stacks, m_cylSegments, m_cylRadius, m_height);
                case EShape.HollowCube:
                    return VoxelArrangements.hollowCubeStrips(m_countX, m_countY, m_countZ, m_sizeX, m_sizeY, m_sizeZ, m_runAxis, m_includeCaps);
                default:
                    return VoxelArrangements.cubeStrips(m_countX, m_countY, m_countZ, m_sizeX, m_sizeY, m_sizeZ, m_runAxis);
            }
        }

        /// <summary>
        /// Flattens in strip order, so point indices follow strip by strip.
        /// </summary>
        private List<Point3D> generatePoints() => [.. generateStrips().SelectMany(s => s)];

        /// <summary>
        ///     Strip-major point lists with <see cref="Serpentine" /> already applied,
        ///     for drawing the wiring line in 3D.
        /// </summary>
        public List<List<Point3D>> previewWiringStrips()
        {
            List<List<Point3D>> strips = generateStrips();
            List<List<Point3D>> result = new(strips.Count);
            for (int i = 0; i < strips.Count; i++)
            {
                // Odd strips are reversed so the preview line snakes back and forth: strips 0, 1,
                // 2 draw as forward, reversed, forward.
                if (m_serpentine && i % 2 == 1)
                {
                    // The reversal works on a copy, so the list from generateStrips is never
                    // reordered in place.
                    List<Point3D> reversed = [.. strips[i]];
                    reversed.Reverse();
                    result.Add(reversed);
                }
                else
                    result.Add(strips[i]);
            }

            return result;
        }

        /// <summary>
        ///     Geometry bounds of every point, for the 3D preview's camera framing.
        /// </summary>
        public Rect3D previewBounds() => boundsOf([.. generateStrips().SelectMany(s => s)]);

        private void recompute()
        {
            List<Point3D> pts = generatePoints();
            LedCount = pts.Count;
            // m_depthLayers feeds SliceCountText, which is raised just below.
            m_depthLayers = VoxelSlicer.distinctDepthCount(pts, m_axis);
            /* Follows the shape's suggested depth until the user actually changes
             * SliceCount themselves. */
            if (!m_sliceCountPinned)
                setDerivedSliceCount(VoxelSlicer.suggestSliceCount(pts, m_axis));
            // Raised even when the slice count stayed the same, because the depth count behind
            // SliceCountText may have changed.
            OnPropertyChanged(nameof(SliceCount));
            OnPropertyChanged(nameof(SliceCountText));
            OnPropertyChanged(nameof(WiringChanged));

            if (pts.Count > MaxPreviewPoints)
            {
                // Rounding the step up keeps the thinned cloud within the cap. For example, 45,000
                // points give step 3, keeping indices 0, 3, … 44,997, which is 15,000 points.
                int step = (int)Math.Ceiling(pts.Count / (double)MaxPreviewPoints);
                Point3DCollection preview = new(MaxPreviewPoints + 1);
                for (int i = 0; i < pts.Count; i += step)
                    preview.Add(pts[i]);
                Positions = preview;
            }
            else
                Positions = new Point3DCollection(pts);
        }

        private static Rect3D boundsOf(IReadOnlyList<Point3D> pts)
        {
            // With no points, a unit box at the origin keeps the camera's bounds non-empty.
            if (pts.Count == 0)
                return new Rect3D(0, 0, 0, 1, 1, 1);
            // The minimums start at MaxValue and the maximums at MinValue, so the first point sets
            // all six.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (Point3D p in pts)
            {
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
                if (p.Z < minZ) minZ = p.Z;
                if (p.Z > maxZ) maxZ = p.Z;
            }

            // Sizes come from max minus min. A single point yields a zero-size box at that point.
            return new Rect3D(minX, minY, minZ, Math.Max(0, maxX - minX), Math.Max(0, maxY - minY), Math.Max(0, maxZ - minZ));
        }

        /// <summary>
        ///     Seeds the default name, made unique against <paramref name="existingNames" />.
        /// </summary>
        public NewVoxelStageViewModel(IEnumerable<string> existingNames)
        {
            // A null list is treated as empty. The list is kept for the lifetime of IsNameValid's
            // checks.
            List<string> names = existingNames?.ToList() ?? [];
            m_existingNames = names;
            // Seeds the default name from "Voxel Stage", checked against the existing names.
            m_name = ViewConstants.findUniqueItemNameIfDuplicated("Voxel Stage", m_existingNames, out _);
            // Runs once so that LedCount, the slice count and Positions are filled before the view
            // binds.
            recompute();
        }

        private readonly List<string> m_existingNames;

        /// <summary>Builds the <see cref="VoxelStage" />, given the shared evaluate lock.</summary>
        public VoxelStage build(object evaluateLock)
        {
            // Builds from the full strip set, not from Positions, so stages over the preview cap
            // keep every point.
            List<List<Point3D>> strips = generateStrips();
            Rect3D bounds = boundsOf([.. strips.SelectMany(s => s)]);

            VoxelDmxConfig dmx = new()
            {
                LedType = m_ledType,
                BitDepth = m_bitDepth,
                UniverseType = m_protocol,
                StartUniverse = m_startUniverse,
                StartAddress = Math.Max(0, m_startAddress - 1),
                WhiteEmitterCCTs = White.EmitterCCTs,
                WhiteDimBehaviour = White.DimBehaviour
            };
            // Fixtures follow strip order, with serpentine and per-strip universes applied by the
            // builder.
            List<VoxelFixture> fixtures = VoxelFixtureBuilder.buildFromStrips(strips, m_axis, dmx, m_serpentine, m_newUniversePerStrip);

            VoxelStage stage = new(evaluateLock)
            {
                Name = (m_name ?? string.Empty).Trim(),
                Axis = m_axis,
                SliceCount = Math.Max(1, m_sliceCount),
                SliceCountPinned = m_sliceCountPinned,
                Bounds = bounds,
                Patching = dmx,
                Wiring = new VoxelWiringConfig
                {
                    RunAxis = m_runAxis,
                    Serpentine = m_serpentine,
                    NewUniversePerStrip = m_newUniversePerStrip
                }
            };
            stage.addFixtures(fixtures);

            // The "points" value is the number of fixtures returned by the builder.
            Analytics.Track("VoxelStage_Created", new Dictionary<string, object> { ["points"] = fixtures.Count });
            return stage;
        }
    }
}
