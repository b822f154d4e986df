/*
 * Wraps a VoxelStage for binding: the name, face axis, extrusion depth and every pixel-look
 * setting read from and write to the stage. A notification and the StageSettingChanged event are
 * raised only when the stage actually took the edit. Look edits go through writeLook, which edits
 * a clone, stamps its matching preset key and hands it to the stage. A new PixelLook instance on
 * the stage means the edit took, and refreshPixelLook then drops the cached readout and
 * re-announces every look property. The size and glow readouts come from resolved(), which
 * computes them lazily with VoxelPixelStampBaker and caches them against the stage's measured
 * pitch and LED count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using ELM.Model.Voxel;

namespace ELM.ViewModel.Stage;

/// <summary>
/// Pairs an option value with the text a selector shows for it.
/// </summary>
public readonly record struct VoxelProjectionOption<T>(T Value, string Label);

/// <summary>
/// View state for a single voxel stage. Read-only placement projections
/// (bounds, LED positions, wiring) live here.
/// </summary>
public sealed class VoxelStageViewModel : ObservableObject
{
    private readonly VoxelStage m_stage;
    /// <summary>
    /// Backing delegate for StageSettingChanged, invoked once after each setter or reset that
    /// changed the stage.
    /// </summary>
    private Action? m_stageSettingChanged;

    public VoxelStageViewModel(VoxelStage stage, Model.Console? console = null)
    {
        m_stage = stage;
        Console = console;
    }

    public VoxelStage Model => m_stage;
    public Model.Console? Console { get; }

    public string Name
    {
        get => m_stage.Name;
        set
        {
            // Blank or whitespace names are ignored, so clearing the box keeps the old name and
            // raises nothing.
            if (m_stage.Name != value && !string.IsNullOrWhiteSpace(value))
            {
                m_stage.Name = value;
                OnPropertyChanged(nameof(Name));
            }
        }
    }

    public System.Windows.Media.Media3D.Rect3D Bounds => m_stage.Bounds;
    public int FixtureCount => m_stage.Fixtures.Count;

    /// <summary>
    /// For example, 12 fixtures and 1 slice give "12 LEDs · 1 slice", and 3 slices give "3 slices".
    /// </summary>
    public string Summary =>
        $"{FixtureCount} LEDs · {m_stage.SliceCount} slice{(m_stage.SliceCount == 1 ? "" : "s")}";

    /// <summary>
    /// A new collection is built on every read, so each binding refresh gets a fresh snapshot of
    /// fixture positions.
    /// </summary>
    public System.Windows.Media.Media3D.Point3DCollection Positions
        => new(m_stage.Fixtures.Select(a => a.Position));

    public event Action? StageSettingChanged
    {
        add => m_stageSettingChanged += value;
        remove => m_stageSettingChanged -= value;
    }

    /// <summary>
    /// Each value is the extrusion axis, and its label names the plane that faces the viewer.
    /// </summary>
    public IReadOnlyList<VoxelProjectionOption<EVoxelAxis>> FaceOptions { get; } =
    new[]
    {
        new VoxelProjectionOption<EVoxelAxis>(EVoxelAxis.z, "XY front, extruded along Z"),
        new VoxelProjectionOption<EVoxelAxis>(EVoxelAxis.y, "XZ top, extruded along Y"),
        new VoxelProjectionOption<EVoxelAxis>(EVoxelAxis.x, "ZY side, extruded along X"),
    };

    public EVoxelAxis Face
    {
        get => m_stage.Axis;
        set
        {
            if (m_stage.Axis == value)
            {
                return;
            }
            m_stage.Axis = value;
            OnPropertyChanged(nameof(Face));
            // Summary and the pixel-shape gate are re-announced because both read stage data again
            // after the axis changes.
            OnPropertyChanged(nameof(Summary));
            refreshPixelShapeGate();
            m_stageSettingChanged?.Invoke();
        }
    }

    public IReadOnlyList<VoxelProjectionOption<int>> DepthOptions { get; } =
    new[] { new VoxelProjectionOption<int>(0, "0 mm (Single)"), new VoxelProjectionOption<int>(2, "2 mm") };

    /// <summary>
    /// Maps straight to the stage's ExtrudeMode. DepthOptions offers only 0 and 2, but the setter
    /// stores any int and, unlike Face, leaves the pixel-shape gate alone.
    /// </summary>
    public int Depth
    {
        get => m_stage.ExtrudeMode;
        set
        {
            if (m_stage.ExtrudeMode == value)
            {
                return;
            }
            m_stage.ExtrudeMode = value;
            OnPropertyChanged(nameof(Depth));
            m_stageSettingChanged?.Invoke();
        }
    }

    // Pixel shape is gated on the stage's raster plan: a shape only survives
    // while a slice faces the camera.

    public bool PixelShapeEnabled => m_stage.rasterPlan(true).ShapeExpressible;

    /// <summary>
    /// Empty while a shape is expressible; otherwise a localized hint with the plan's pitch filled
    /// in.
    /// </summary>
    public string PixelShapeDisabledReason
    {
        get
        {
            SliceRasterPlan plan = m_stage.rasterPlan(true);
            return plan.ShapeExpressible
                ? string.Empty
                : ELM.View.Localizer.T(
                    "voxel_pixel_shape_needs_front",
                    "Turn a slice towards the camera — at {0} mm a shape is lost unless one faces it.",
                    plan.PitchPx);
        }
    }

    /// <summary>
    /// Also refreshes every look property, because the shape controls depend on the gate.
    /// </summary>
    public void refreshPixelShapeGate()
    {
        OnPropertyChanged(nameof(PixelShapeEnabled));
        OnPropertyChanged(nameof(PixelShapeDisabledReason));
        refreshPixelLook();
    }

    /// <summary>
    /// The trailing Custom entry gives CUSTOM_PRESET a row, so the Look selector has an option to
    /// show for that key.
    /// </summary>
    public IReadOnlyList<VoxelProjectionOption<string>> LookOptions { get; } =
        VoxelPixelLook.Presets.Select(a => new VoxelProjectionOption<string>(a.Key, a.Label)).Append(new
            VoxelProjectionOption<string>(
            VoxelPixelLook.CUSTOM_PRESET,
            "Custom")).ToList();

    public IReadOnlyList<VoxelProjectionOption<EVoxelPixelShape>> ShapeOptions { get; } =
        new[]
        {
        new VoxelProjectionOption<EVoxelPixelShape>(EVoxelPixelShape.soft, "Soft"),
        new VoxelProjectionOption<EVoxelPixelShape>(EVoxelPixelShape.round, "Round"),
        new VoxelProjectionOption<EVoxelPixelShape>(EVoxelPixelShape.square, "Square"),
        new VoxelProjectionOption<EVoxelPixelShape>(EVoxelPixelShape.dome, "Dome"),
        };

    public IReadOnlyList<VoxelProjectionOption<EVoxelEmission>> EmissionOptions { get; } =
        new[]
        {
            new VoxelProjectionOption<EVoxelEmission>(EVoxelEmission.all, "Both sides"),
            new VoxelProjectionOption<EVoxelEmission>(EVoxelEmission.front, "Front"),
            new VoxelProjectionOption<EVoxelEmission>(EVoxelEmission.back, "Back"),
        };

    // Read back as the preset the current look matches.
    public string Look
    {
        get => m_stage.PixelLook.matchingPresetKey();
        set
        {
            // A null key or the already-matching key does nothing.
            if (value == null || value == Look)
            {
                return;
            }
            VoxelPixelLook before = m_stage.PixelLook;
            m_stage.applyPixelPreset(value);
            // If the stage kept the same look instance, nothing was applied, so only Look is
            // re-announced to put the selector back on the current key.
            if (ReferenceEquals(before, m_stage.PixelLook))
            {
                OnPropertyChanged(nameof(Look));
                return;
            }
            refreshPixelLook();
            m_stageSettingChanged?.Invoke();
        }
    }

    public double PixelSize
    {
        get => m_stage.PixelLook.SizeMul;
        // Out-of-range input is pinned, for example 5.0 becomes 3.0 and NaN becomes 0.25.
        set => writeLook(look => look.SizeMul = clamp(value, 0.25, 3.0));
    }

    public EVoxelPixelShape Shape
    {
        get => m_stage.PixelLook.Shape;
        set => writeLook(look => look.Shape = value);
    }

    public double Glow
    {
        get => m_stage.PixelLook.Glow;
        set => writeLook(look => look.Glow = clamp(value, 0.0, 1.0));
    }

    public EVoxelEmission Emission
    {
        get => m_stage.PixelLook.Emission;
        set => writeLook(look => look.Emission = value);
    }

    public double EmitterDiameter
    {
        get => m_stage.PixelLook.EmitterDiameter;
        set => writeLook(look => look.EmitterDiameter = clamp(value, 0.15,
            1.0));
    }

    public double BeamAngle
    {
        get => m_stage.PixelLook.BeamAngle;
        set => writeLook(look => look.BeamAngle = clamp(value, 60.0,
            180.0));
    }

    public double BackSpill
    {
        get => m_stage.PixelLook.BackSpill;
        set => writeLook(look => look.BackSpill = clamp(value, 0.0,
            0.3));
    }

    /// <summary>
    /// Uses the same check as writeLook: nothing is announced unless the stage swapped in a new
    /// look instance.
    /// </summary>
    public void resetPixelLook()
    {
        VoxelPixelLook before = m_stage.PixelLook;
        m_stage.resetPixelLook();
        if (ReferenceEquals(before, m_stage.PixelLook))
        {
            return;
        }
        refreshPixelLook();
        m_stageSettingChanged?.Invoke();
    }

    /// <summary>
    /// Routes through the Look setter, so null, unchanged and rejected keys behave the same here.
    /// </summary>
    public void applyPreset(string presetKey) => Look = presetKey;

    public string SizeReadout
    {
        get
        {
            PixelReadout r = resolved();
            string text = ELM.View.Localizer.T("voxel_pixel_size_readout",
                "Size · {0:0.0} px stamp, {1} taps", r.StampR, r.Taps);
            // The tap-limit suffix is added only when the stamp has reached the probe-look
            // maximum.
            return r.Clamped ? text + ELM.View.Localizer.T("voxel_pixel_tap_limit", " · at the tap limit") : text;
        }
    }

    public string GlowReadout
    {
        get
        {
            PixelReadout r = resolved();
            return ELM.View.Localizer.T("voxel_pixel_glow_readout",
                "Glow · core {0:0.0} px → feather to {1:0.0} px", r.CoreR, r.StampR);
        }
    }

    public bool IsClamped => resolved().Clamped;

    /// <summary>
    /// The clone keeps the live look untouched until the stage accepts the edit. The preset key is
    /// re-derived so that slider values equal to a preset show that preset in the selector.
    /// </summary>
    private void writeLook(Action<VoxelPixelLook> edit)
    {
        VoxelPixelLook preview = m_stage.PixelLook.clone();
        edit(preview);
        preview.Preset = preview.matchingPresetKey();
        VoxelPixelLook before = m_stage.PixelLook;
        m_stage.applyPixelLook(preview);
        if (ReferenceEquals(before, m_stage.PixelLook))
        {
            return;
        }
        refreshPixelLook();
        m_stageSettingChanged?.Invoke();
    }

    private void refreshPixelLook()
    {
        // The cache is keyed only on measured pitch and LED count, not on the look, so it must be
        // cleared here or the readouts would stay stale after a look edit.
        m_readout = null;
        OnPropertyChanged(nameof(Look));
        OnPropertyChanged(nameof(PixelSize));
        OnPropertyChanged(nameof(Shape));
        OnPropertyChanged(nameof(Glow));
        OnPropertyChanged(nameof(Emission));
        OnPropertyChanged(nameof(EmitterDiameter));
        OnPropertyChanged(nameof(BeamAngle));
        OnPropertyChanged(nameof(BackSpill));
        OnPropertyChanged(nameof(SizeReadout));
        OnPropertyChanged(nameof(GlowReadout));
        OnPropertyChanged(nameof(IsClamped));
    }

    // Baked radii for the stage's own pitch at its real LED count.
    private sealed class PixelReadout
    {
        /// <summary>
        /// Core and stamp radii in pixels, the baked tap count, and whether the stamp sits at the
        /// probe maximum.
        /// </summary>
        public double CoreR;
        public double StampR;
        public int Taps;
        public bool Clamped;

        // The cache remembers which measurement it answered for and yields
        // to either changing.
        public double ForPitchPx;
        public int ForLedCount;
    }

    private PixelReadout? m_readout;

    /// <summary>
    /// Sits at the upper bound the setters allow for size, emitter diameter and glow. Its stamp
    /// radius is the largest one the controls can ask for, and resolved compares against it.
    /// </summary>
    private static readonly VoxelPixelLook s_probeLook = new()
    {
        SizeMul = 3.0,
        EmitterDiameter = 1.0,
        Glow = 1.0,
    };

    private PixelReadout resolved()
    {
        PixelReadout? cached = m_readout;
        // Cache hit while the measured count and pitch are unchanged. ForPitchPx stores the
        // measured pitch even when the plan pitch was used, so an unmeasured stage stays cached
        // until a measurement arrives or the look changes.
        if (cached != null && cached.ForLedCount == m_stage.MeasuredLedCount &&
            cached.ForPitchPx == m_stage.MeasuredPitchPx)
        {
            return cached;
        }
        SliceRasterPlan plan = m_stage.rasterPlan(true);
        VoxelPixelLook look = m_stage.PixelLook;
        // With no measured LEDs, the plan's pitch and the fixture count stand in.
        bool measured = m_stage.MeasuredLedCount > 0;
        double pitch = measured ? m_stage.MeasuredPitchPx : plan.PitchPx;
        int count = measured ? m_stage.MeasuredLedCount : FixtureCount;

        double stampReq = VoxelPixelStampBaker.stampRadius(s_probeLook, pitch, count);
        double stamp = VoxelPixelStampBaker.stampRadius(look, pitch, count);
        // Clamped is true when the current stamp is within 1e-9 of the probe's stamp or larger,
        // meaning the settings already reach the largest stamp.
        return m_readout = new PixelReadout
        {
            CoreR = Math.Min(VoxelPixelStampBaker.coreRadius(look, pitch), stamp),
            StampR = stamp,
            Taps = VoxelPixelStampBaker.bake(look, pitch, count).TapCount,
            Clamped = stamp >= stampReq - 1e-9,
            ForPitchPx = m_stage.MeasuredPitchPx,
            ForLedCount = m_stage.MeasuredLedCount,
        };
    }

    /// <summary>
    /// NaN maps to min rather than propagating.
    /// </summary>
    private static double clamp(double value, double min, double max)
    {
        if (double.IsNaN(value))
        {
            return min;
        }
        if (value < min)
        {
            return min;
        }
        return value > max ? max : value;
    }

    /// <summary>
    /// The 512L makes the product long before adding. For example, universe 2 and address 10 give
    /// 1034, which sorts by universe first and then by address.
    /// </summary>
    private static long addressKey(VoxelFixture fixture) => fixture.Authoring.DMXStartUniverse * 512L +
        fixture.Authoring.DMXStartAddress;

    /// <summary>
    /// Each group from VoxelWiring.groupStrips becomes one polyline of positions in ascending DMX
    /// order.
    /// </summary>
    public List<List<System.Windows.Media.Media3D.Point3D>> wiringStrips()
    {
        return VoxelWiring.groupStrips(m_stage.Fixtures)
            .Select(strip => strip.OrderBy(addressKey).Select(fixture => fixture.Position).ToList())
            .ToList();
    }

    /// <summary>
    /// A single path through all fixtures in DMX order, ignoring strip grouping.
    /// </summary>
    public List<System.Windows.Media.Media3D.Point3D> addressPath()
    {
        return m_stage.Fixtures.OrderBy(addressKey).Select(fixture => fixture.Position).ToList();
    }

    public List<string> addressLabels()
    {
        // Labels follow the same strip-then-address order as wiringStrips flattened. The address
        // is shown one-based, so universe 0 and address 0 read "0/1".
        return VoxelWiring.groupStrips(m_stage.Fixtures).SelectMany(strip => strip.OrderBy(addressKey)).Select(fixture
            =>
            $"{fixture.Authoring.DMXStartUniverse}/{fixture.Authoring.DMXStartAddress + 1}").ToList();
    }
}
