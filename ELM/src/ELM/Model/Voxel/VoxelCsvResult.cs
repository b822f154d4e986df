/*
 * Holds the outcome of reading LED rows from a voxel CSV: accepted LEDs, a rejected-row count,
 * diagnostics, and scale, extent and bounds values. The derived counts are recomputed on every
 * access, so they always reflect the current list contents. toReport turns these into a plain-text
 * summary with the diagnostics listed under it.
 */
using System.Windows.Media.Media3D;

using static ELM.Model.StripFixture;

namespace ELM.Model.Voxel;

public sealed class VoxelCsvResult {
    public readonly List<VoxelCsvLed> Leds = [];
    public readonly List<VoxelCsvDiagnostic> Diagnostics = [];
    /// <summary>
    /// RejectedRows is set separately from Leds, so with 40 LEDs and 3 rejected rows this gives 43.
    /// </summary>
    public int TotalRows => Leds.Count + RejectedRows;
    public int RejectedRows = 0;
    public double Scale = 1;
    public Vector3D SourceExtents;
    public Rect3D Bounds;
    public bool HasErrors => Diagnostics.Any(a => a.IsError);
    public int ErrorCount => Diagnostics.Count(a => a.IsError);
    public int WarningCount => Diagnostics.Count(a => !a.IsError);
    /// <summary>
    /// Adds up AffectedRows for each error diagnostic, so a row named by two errors is counted
    /// twice.
    /// </summary>
    public int ErrorRows => Diagnostics.Where(a => a.IsError).Sum(a => a.AffectedRows);
    public IEnumerable<VoxelCsvDiagnostic> Errors => Diagnostics.Where(a => a.IsError);
    public IEnumerable<VoxelCsvDiagnostic> Warnings => Diagnostics.Where(a => !a.IsError);
    /// <summary>
    /// Gives the distinct (protocol, universe) pairs used by the LEDs, sorted by protocol and then
    /// by universe.
    /// </summary>
    public IEnumerable<(EDMXUniverseType, int)> PatchedUniverses => Leds.Select(a => (a.Protocol, a.DisplayUniverse)).Distinct()
                                                                        .OrderBy(a => a.Item1)
                                                                        .ThenBy(a => a.Item2);
    public int ChannelCount => Leds.Sum(a => a.Channels);
    public int StripCount => Leds.Select(a => a.Strip)
                                 .Distinct()
                                 .Count();
    public string toReport(string path) {
        // The invariant culture keeps number formatting the same on every system locale.
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(global::awe.jlw(103783));
        sb.AppendLine(path ?? "");
        sb.AppendLine(culture, $"{TotalRows}{(global::awe.jlw(102877))}{Leds.Count}{(global::awe.jlw(102825))}{ErrorCount}{(global::awe.jlw(102789))}{WarningCount}{(global::awe.jlw(102527))}");
        sb.AppendLine();
        // Sorting the bool in descending order puts errors before warnings, and the stable sort
        // keeps the original order within each group.
        foreach (var error in Diagnostics.OrderByDescending(a => a.IsError)) {
            sb.AppendLine(culture, $"{(global::awe.jlw(102492))}{(error.IsError ? global::awe.jlw(102463) : global::awe.jlw(102444))}{(global::awe.jlw(102405))}{error.Title}{(global::awe.jlw(105473))}{error.AffectedRows}{(global::awe.jlw(105699))}");
            sb.AppendLine(culture, $"{(global::awe.jlw(105706))}{error.Fix}");
            foreach (var row in error.Rows)
                sb.AppendLine(global::awe.jlw(105706) + row);
            // When only some affected rows are listed, this adds the number left out, e.g. 12
            // affected with 5 listed gives 7.
            if (error.AffectedRows > error.Rows.Count && error.Rows.Count > 0)
                sb.AppendLine(culture, $"{(global::awe.jlw(105012))}{error.AffectedRows - error.Rows.Count}{(global::awe.jlw(100303))}");
            sb.AppendLine();
        }
        return sb.ToString();
    }
}
