/*
 * View model for a dialog that imports a voxel LED layout from a CSV file. Changing the file,
 * scale mode or multiplier rereads and reparses the file through VoxelCsvImport.parse. Changing
 * the axis or slice count only revalidates the existing result. After each parse or revalidation,
 * refreshDerived re-suggests the slice count, rebuilds the Diagnostics list and raises change
 * notifications for every summary property, so all bound text follows the current result. The
 * preview methods read the same result to supply sampled points, per-strip point lists and bounds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media.Media3D;
using CommunityToolkit.Mvvm.ComponentModel;
using static ELM.Model.StripFixture;
using ELM.Model.Voxel;
using ELM.View;

namespace ELM.ViewModel.Stage;

/// <summary>
/// Nearly every displayed value is computed on demand from m_result, so it must be refreshed
/// through refreshDerived whenever m_result or the slice settings change.
/// </summary>
public sealed class ImportVoxelCsvViewModel : ObservableObject
{
    /// <summary>
    /// Pairs a scale mode with its localized label; ToString returns the label so a list without a
    /// template shows readable text.
    /// </summary>
    public sealed class ScaleChoice
    {
        public EVoxelCsvScaleMode Mode { get; init; }
        public string Label { get; init; }
        public override string ToString()
        {
            return Label;
        }
    }
    /// <summary>
    /// Caps the number of points previewPositions returns; for example, 50,000 LEDs give a stride
    /// of ceil(2.5) = 3, so about 16,667 points are returned.
    /// </summary>
    private const int MaxPreviewPoints = 20000;
    private readonly List<string> m_existingNames;
    private readonly VoxelCsvOptions m_options;
    private string m_filePath;
    private string m_name;
    private ScaleChoice m_scaleMode;
    /// <summary>
    /// Becomes true the first time the user sets SliceCount to a different value and is never
    /// cleared here; from then on the suggestion in deriveSliceCount is skipped and the user's
    /// count is passed to the parser.
    /// </summary>
    private bool m_sliceCountPinned;
    public IReadOnlyList<ScaleChoice> ScaleModes { get; } = new ScaleChoice[]
    {
        new() { Mode = EVoxelCsvScaleMode.FitLargestSide, Label = Localizer.T("35620", "Fit") },
        new() { Mode = EVoxelCsvScaleMode.Multiplier, Label = Localizer.T("32894", "Multiplier") },
    };
    private double m_multiplier;
    public IReadOnlyList<EVoxelAxis> Axes { get; } = new[] { EVoxelAxis.x, EVoxelAxis.y, EVoxelAxis.z };
    private EVoxelAxis m_axis;
    /// <summary>
    /// Starting value, used until a parsed result lets deriveSliceCount suggest one.
    /// </summary>
    private int m_sliceCount = 16;
    private VoxelCsvResult m_result;
    public ObservableCollection<ImportDiagnosticViewModel> Diagnostics { get; } = new();
    /// <summary>
    /// A null name list becomes empty and null options get defaults; the options object is reused
    /// for every parse. The closing refreshDerived runs with no result, so it only clears
    /// diagnostics and raises notifications.
    /// </summary>
    public ImportVoxelCsvViewModel(IEnumerable<string> existingNames, VoxelCsvOptions options)
    {
        m_existingNames = existingNames?.ToList() ?? new List<string>();
        m_options = options ?? new VoxelCsvOptions();
        m_multiplier = 1;
        m_axis = EVoxelAxis.z;
        m_name = ViewConstants.findUniqueItemNameIfDuplicated("Voxel", m_existingNames, out _);
        refreshDerived();
    }
    /// <summary>
    /// Set only by load; the dependent HasFile and FilePathDisplay notifications fire only when the
    /// path actually changes.
    /// </summary>
    public string FilePath
    {
        get => m_filePath;
        private set
        {
            if (!SetProperty(ref m_filePath, value))
            {
                return;
            }
            OnPropertyChanged(nameof(HasFile));
            OnPropertyChanged(nameof(FilePathDisplay));
        }
    }
    public string FilePathDisplay
    {
        get
        {
            if (!string.IsNullOrEmpty(m_filePath))
            {
                return m_filePath;
            }
            return Localizer.T("35700", "Choose a CSV file to import.");
        }
    }
    public bool HasFile => !string.IsNullOrEmpty(m_filePath);
    public string Name
    {
        get => m_name;
        set => SetProperty(ref m_name, value);
    }
    /// <summary>
    /// Falls back to the first choice (Fit) while nothing has been selected, because m_scaleMode
    /// starts null. Choosing a mode triggers a full reparse of the file.
    /// </summary>
    public ScaleChoice ScaleMode
    {
        get => m_scaleMode ?? ScaleModes[0];
        set
        {
            if (!SetProperty(ref m_scaleMode, value))
            {
                return;
            }
            OnPropertyChanged(nameof(IsMultiplierMode));
            reload();
        }
    }
    public bool IsMultiplierMode => ScaleMode.Mode == EVoxelCsvScaleMode.Multiplier;
    /// <summary>
    /// Any change reparses the file, even while Fit mode ignores the multiplier.
    /// </summary>
    public double Multiplier
    {
        get => m_multiplier;
        set
        {
            if (SetProperty(ref m_multiplier, value))
            {
                reload();
            }
        }
    }
    /// <summary>
    /// No reparse here: the existing result is revalidated against the new axis, and an unpinned
    /// slice count is re-suggested for that axis.
    /// </summary>
    public EVoxelAxis Axis
    {
        get => m_axis;
        set
        {
            if (SetProperty(ref m_axis, value))
            {
                refreshSliceWarning();
            }
        }
    }
    /// <summary>
    /// Values below 1 are clamped, so 0 becomes 1. Setting the current value does nothing, and it
    /// does not pin the count.
    /// </summary>
    public int SliceCount
    {
        get => m_sliceCount;
        set
        {
            int slices;
            slices = System.Math.Max(1, value);
            if (m_sliceCount == slices)
            {
                return;
            }
            m_sliceCountPinned = true;
            setSliceCount(slices);
            refreshSliceWarning();
        }
    }
    public bool IsSliceCountPinned => m_sliceCountPinned;
    /// <summary>
    /// Clamps again because deriveSliceCount passes the slicer's suggestion through unchecked.
    /// </summary>
    private void setSliceCount(int value)
    {
        if (SetProperty(ref m_sliceCount, System.Math.Max(1, value)))
        {
            OnPropertyChanged("VoxelHint");
        }
    }
    /// <summary>
    /// Leaves the count alone when the user has pinned it or when there are no LEDs; otherwise it
    /// gathers every LED position and takes the slicer's suggestion along the current axis.
    /// </summary>
    private void deriveSliceCount()
    {
        if (m_sliceCountPinned)
        {
            return;
        }
        if (m_result == null || m_result.Leds.Count == 0)
        {
            return;
        }
        List<Point3D> points;
        points = new List<Point3D>(m_result.Leds.Count);
        foreach (VoxelCsvLed led in m_result.Leds)
        {
            points.Add(led.Position);
        }
        setSliceCount(VoxelSlicer.suggestSliceCount(points, m_axis));
    }
    /// <summary>Null until the user has touched the control.</summary>
    private int? chosenSliceCount()
    {
        if (!m_sliceCountPinned)
        {
            return null;
        }
        return m_sliceCount;
    }
    /// <summary>
    /// Passes null as the count while unpinned, which lets the import choose, then refreshes
    /// everything derived so new warnings show up.
    /// </summary>
    private void refreshSliceWarning()
    {
        if (m_result != null)
        {
            VoxelCsvImport.revalidateSliceCount(m_result, m_axis, chosenSliceCount());
        }
        refreshDerived();
    }
    public VoxelCsvResult Result => m_result;
    public bool HasErrors => m_result?.HasErrors == true;
    /// <summary>
    /// Warnings do not block import; only a missing file, an empty LED list or any error does.
    /// </summary>
    public bool CanImport => HasFile && m_result != null && m_result.Leds.Count > 0 && m_result.HasErrors == false;
    public string ValidationSummary
    {
        get
        {
            if (m_result == null)
            {
                return Localizer.T("94781", "Nothing to import yet. Choose a CSV file.");
            }
            if (m_result.HasErrors)
            {
                return Localizer.T("94945", "The file has problems. Fix them and press Refresh.");
            }
            return Localizer.T("98192", "The file checks out. Import adds one voxel fixture.");
        }
    }
    /// <summary>
    /// Empty before anything is parsed; otherwise shows either the no-errors text or the error
    /// count together with the number of affected rows.
    /// </summary>
    public string ErrorPill
    {
        get
        {
            if (m_result == null)
            {
                return string.Empty;
            }
            if (!m_result.HasErrors)
            {
                return Localizer.T("97839", "No errors");
            }
            return string.Format(CultureInfo.CurrentCulture, Localizer.T("97934", "{0} errors - {1} rows"), m_result.ErrorCount, m_result.ErrorRows);
        }
    }
    /// <summary>
    /// The lifted comparison yields false when there is no result.
    /// </summary>
    public bool HasWarnings => m_result?.WarningCount > 0;
    public string WarningPill
    {
        get
        {
            if (m_result == null || m_result.WarningCount == 0)
            {
                return string.Empty;
            }
            return string.Format(CultureInfo.CurrentCulture, Localizer.T("97651", "{0} warnings"), m_result.WarningCount);
        }
    }
    public string StatusText
    {
        get
        {
            if (m_result == null)
            {
                return string.Empty;
            }
            if (m_result.HasErrors)
            {
                return Localizer.T("97714", "The file has problems. Fix them and press Refresh.");
            }
            return string.Empty;
        }
    }
    /// <summary>
    /// Lists each protocol once, in the order it first appears among the LEDs.
    /// </summary>
    public string PatchProtocols => summary(() => string.Join(", ", m_result.Leds.Select(led => led.Protocol).Distinct().Select(VoxelCsvImport.displayName)));
    /// <summary>
    /// Groups patched (protocol, universe) pairs by protocol and shows the lowest to highest
    /// universe for each. For example, (A,1), (A,4), (B,2) gives "A 1-4, B 2", and the range shows
    /// no gaps.
    /// </summary>
    public string PatchUniverses => summary(delegate
    {
        IEnumerable<string> spans;
        spans = from patch in m_result.PatchedUniverses
                group patch by patch.Item1 into universes
                let first = universes.Min(e => e.Item2)
                let last = universes.Max(f => f.Item2)
                let range = ((first != last) ? (first.ToString(CultureInfo.CurrentCulture) + "-" + last.ToString(CultureInfo.CurrentCulture)) : first.ToString(CultureInfo.CurrentCulture))
                select VoxelCsvImport.displayName(universes.Key) + " " + range;
        return string.Join(", ", spans);
    });
    public string PatchChannels => summary(() => m_result.ChannelCount.ToString("N0", CultureInfo.CurrentCulture));
    /// <summary>
    /// LED types are ordered by how many LEDs use them, most first, each followed by its count.
    /// </summary>
    public string PatchTypes => summary(() => string.Join(", ", from led in m_result.Leds
                                                               group led by led.LedType into types
                                                               orderby types.Count() descending
                                                               select types.Key + " (" + types.Count().ToString("N0", CultureInfo.CurrentCulture) + ")"));
    /// <summary>
    /// Returns "None" when there is no result or no LEDs, so the build delegates never see a null
    /// result.
    /// </summary>
    private string summary(System.Func<string> build)
    {
        if (m_result == null || m_result.Leds.Count == 0)
        {
            return "None";
        }
        return build();
    }
    /// <summary>
    /// When rows were rejected, shows kept LEDs against total rows instead of the LED count alone.
    /// </summary>
    public string LedCountText
    {
        get
        {
            if (m_result == null)
            {
                return string.Empty;
            }
            if (m_result.RejectedRows > 0)
            {
                return string.Format(CultureInfo.CurrentCulture, Localizer.T("97349", "{0} of {1} edit points"), m_result.Leds.Count.ToString("N0", CultureInfo.CurrentCulture), m_result.TotalRows.ToString("N0", CultureInfo.CurrentCulture));
            }
            return string.Format(CultureInfo.CurrentCulture, Localizer.T("96942", "{0} edit points"), m_result.Leds.Count.ToString("N0", CultureInfo.CurrentCulture));
        }
    }
    public string RejectedText
    {
        get
        {
            if (m_result == null || m_result.RejectedRows == 0)
            {
                return string.Empty;
            }
            return string.Format(CultureInfo.CurrentCulture, Localizer.T("96526", "{0} rows had no position"), m_result.RejectedRows.ToString("N0", CultureInfo.CurrentCulture));
        }
    }
    public bool HasRejected => m_result != null && m_result.RejectedRows > 0;
    public string ShapeText
    {
        get
        {
            if (m_result == null || m_result.Leds.Count == 0)
            {
                return string.Empty;
            }
            // Uses SliceCount, so it shows either the derived or the pinned value.
            return string.Format(CultureInfo.CurrentCulture, Localizer.T("96382", "Strips down {0}, {1} slices across"), m_result.StripCount.ToString("N0", CultureInfo.CurrentCulture), SliceCount);
        }
    }
    public string ScaleText
    {
        get
        {
            if (m_result == null || m_result.Leds.Count == 0)
            {
                return string.Empty;
            }
            Vector3D sourceExtents;
            sourceExtents = m_result.SourceExtents;
            CultureInfo culture;
            culture = CultureInfo.CurrentCulture;
            string format;
            format = Localizer.T("96501", "{0} x {1} x {2} source  ->  scale {3}");
            // Source extents use up to two decimals; the scale always shows two.
            return string.Format(culture, format, fmt(sourceExtents.X), fmt(sourceExtents.Y), fmt(sourceExtents.Z), m_result.Scale.ToString("0.00", CultureInfo.CurrentCulture));
        }
    }
    private static string fmt(double a)
    {
        return a.ToString("0.##", CultureInfo.CurrentCulture);
    }
    /// <summary>
    /// Names the import after the file, made unique against existing names, with "Voxel" used when
    /// the file name is blank. An empty path keeps the current name, and reload then clears the
    /// result.
    /// </summary>
    public void load(string path)
    {
        FilePath = path;
        if (string.IsNullOrEmpty(path) == false)
        {
            string fileName;
            fileName = System.IO.Path.GetFileNameWithoutExtension(path);
            Name = ViewConstants.findUniqueItemNameIfDuplicated(string.IsNullOrWhiteSpace(fileName) ? "Voxel" : fileName, m_existingNames, out _);
        }
        reload();
    }
    /// <summary>
    /// Reparses the current file with the current settings, or clears the result when no file is
    /// set.
    /// </summary>
    public void reload()
    {
        if (string.IsNullOrEmpty(m_filePath))
        {
            m_result = null;
            refreshDerived();
            return;
        }
        // Copies every UI setting into the shared options before parsing, so the parser sees
        // current values.
        m_options.ScaleMode = ScaleMode.Mode;
        m_options.Multiplier = m_multiplier;
        m_options.Axis = m_axis;
        m_options.SliceCount = chosenSliceCount();
        try
        {
            // File.ReadLines reads lazily, so read errors can surface while parse is enumerating;
            // the filter catches IO, access and security failures only, and any other exception
            // propagates.
            m_result = VoxelCsvImport.parse(File.ReadLines(m_filePath), m_options);
        }
        catch (System.Exception e) when (e is System.IO.IOException || e is System.UnauthorizedAccessException || e is System.Security.SecurityException)
        {
            // Turns a read failure into one error diagnostic whose fix text is the exception
            // message, so the dialog lists it instead of throwing.
            m_result = new VoxelCsvResult();
            m_result.Diagnostics.Add(new VoxelCsvDiagnostic
            {
                Rule = EVoxelCsvRule.NoRows,
                Severity = EVoxelCsvSeverity.Error,
                Title = Localizer.T("29884", "Could not read the file"),
                Fix = e.Message,
                AffectedRows = 0,
            });
        }
        refreshDerived();
    }
    /// <summary>
    /// Empty when nothing has been parsed.
    /// </summary>
    public string buildReport()
    {
        return m_result?.toReport(m_filePath) ?? string.Empty;
    }
    /// <summary>
    /// Returns every LED when there are 20,000 or fewer; above that it takes each stride-th LED
    /// from the start.
    /// </summary>
    public Point3DCollection previewPositions()
    {
        Point3DCollection points;
        points = new Point3DCollection();
        if (m_result == null)
        {
            return points;
        }
        int stride;
        stride = Math.Max(1, (int)Math.Ceiling(m_result.Leds.Count / (double)MaxPreviewPoints));
        for (int i = 0; i < m_result.Leds.Count; i += stride)
        {
            points.Add(m_result.Leds[i].Position);
        }
        return points;
    }
    /// <summary>
    /// Groups positions by strip number; strips appear in order of first appearance, and points
    /// keep file order within each strip.
    /// </summary>
    public List<List<Point3D>> previewWiringStrips()
    {
        List<List<Point3D>> strips;
        strips = new List<List<Point3D>>();
        if (m_result == null)
        {
            return strips;
        }
        Dictionary<int, List<Point3D>> grouped;
        grouped = new Dictionary<int, List<Point3D>>();
        foreach (VoxelCsvLed led in m_result.Leds)
        {
            if (!grouped.TryGetValue(led.Strip, out List<Point3D> group))
            {
                group = new List<Point3D>();
                grouped[led.Strip] = group;
                strips.Add(group);
            }
            group.Add(led.Position);
        }
        return strips;
    }
    /// <summary>
    /// A unit cube at the origin stands in when there is no result, so the preview still has bounds
    /// to frame.
    /// </summary>
    public System.Windows.Media.Media3D.Rect3D previewBounds()
    {
        return m_result?.Bounds ?? new System.Windows.Media.Media3D.Rect3D(0, 0, 0, 1, 1, 1);
    }
    /// <summary>
    /// The slice count is derived before the notifications fire, so ShapeText reports the new
    /// count.
    /// </summary>
    private void refreshDerived()
    {
        deriveSliceCount();
        rebuildDiagnostics();
        OnPropertyChanged(nameof(Result));
        OnPropertyChanged(nameof(HasErrors));
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(ValidationSummary));
        OnPropertyChanged(nameof(ErrorPill));
        OnPropertyChanged(nameof(WarningPill));
        OnPropertyChanged(nameof(HasWarnings));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(LedCountText));
        OnPropertyChanged(nameof(RejectedText));
        OnPropertyChanged(nameof(HasRejected));
        OnPropertyChanged(nameof(ShapeText));
        OnPropertyChanged(nameof(ScaleText));
        OnPropertyChanged(nameof(PatchProtocols));
        OnPropertyChanged(nameof(PatchUniverses));
        OnPropertyChanged(nameof(PatchChannels));
        OnPropertyChanged(nameof(PatchTypes));
        OnPropertyChanged(nameof(PreviewChanged));
    }
    /// <summary>
    /// Always null; only its change notification matters, telling bound preview code to redraw from
    /// the preview methods.
    /// </summary>
    public object PreviewChanged => null;
    /// <summary>
    /// Zero or negative counts give empty text, and 1 uses the singular label.
    /// </summary>
    private static string rowCountLabel(int rows)
    {
        if (rows <= 0)
        {
            return string.Empty;
        }
        if (rows == 1)
        {
            return Localizer.T("87643", "1 row");
        }
        return string.Format(CultureInfo.CurrentCulture, Localizer.T("87571", "{0} rows"), rows.ToString("N0", CultureInfo.CurrentCulture));
    }
    /// <summary>
    /// Rebuilt from scratch on every refresh. Each entry lists its sample rows, plus a "+ N more"
    /// line when the diagnostic affects more rows than it lists; for example, 5 listed of 12
    /// affected adds "+ 7 more". With no listed rows, no tail line is added.
    /// </summary>
    private void rebuildDiagnostics()
    {
        Diagnostics.Clear();
        if (m_result == null)
        {
            return;
        }
        foreach (VoxelCsvDiagnostic diagnostic in m_result.Diagnostics)
        {
            List<string> shown;
            shown = new List<string>(diagnostic.Rows);
            if (diagnostic.AffectedRows > diagnostic.Rows.Count && diagnostic.Rows.Count > 0)
            {
                shown.Add(string.Format(CultureInfo.CurrentCulture, Localizer.T("87421", "+ {0} more"), (diagnostic.AffectedRows - diagnostic.Rows.Count).ToString("N0", CultureInfo.CurrentCulture)));
            }
            // Picks one of two icon glyphs from IsError, and shows the affected-row count through
            // rowCountLabel.
            Diagnostics.Add(new ImportDiagnosticViewModel
            {
                Glyph = diagnostic.IsError ? "\uE711" : "\uE7BA",
                IsError = diagnostic.IsError,
                Title = diagnostic.Title,
                Fix = diagnostic.Fix,
                Count = rowCountLabel(diagnostic.AffectedRows),
                Rows = string.Join(Environment.NewLine, shown),
            });
        }
    }
}
