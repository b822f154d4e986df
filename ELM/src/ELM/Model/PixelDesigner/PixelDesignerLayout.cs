/*
 * Turns a validated pixel design into a render layout. It scales millimetre coordinates onto an
 * integer 2D stage or a 3D volume, patches each string into DMX universes, and collects errors and
 * warnings. Build is the only way to create an instance, because the constructor is private. Build
 * first fixes the bounds and a units-per-mm scale. It then runs every string through one shared
 * DMXPatcher, records the channel ranges and controller IP claims, and projects the points into
 * stage space. After that loop it checks for overlapping ranges and groups fixtures by controller
 * output. Errors do not stop the build; a failing string is skipped, and IsValid reports the
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using ELM.Model.Voxel;
using static ELM.Model.StripFixture;

namespace ELM.Model.PixelDesigner;

public sealed class PixelDesignerLayout
{
    /// <summary>
    /// One string's occupied span within one universe. Last is the start address of the highest
    /// pixel plus stride minus one, so it covers every channel of that pixel; Owner is compared by
    /// reference in FindOverlaps.
    /// </summary>
    private readonly struct ChannelRange
    {
        public ChannelRange(StripFixture.EDMXUniverseType protocol, int universe, int first, int last, PixelDesignerValidatedString owner)
        {
            Protocol = protocol;
            Universe = universe;
            First = first;
            Last = last;
            Owner = owner;
        }

        public StripFixture.EDMXUniverseType Protocol { get; }

        public int Universe { get; }

        public int First { get; }

        public int Last { get; }

        public PixelDesignerValidatedString Owner { get; }
    }

    /// <summary>
    /// The smallest pitch is scaled to span this many units; for example, a 10 mm pitch gives 0.2
    /// units per mm.
    /// </summary>
    public const double TargetUnitsPerPitch = 2.0;
    public const int MaxStageSide = 4096;
    public const int MaxVolumeSide = 512;
    public const int MaxDefaultSlices = 48;
    public const double FallbackUnitsPerMm = 0.1;
    /// <summary>
    /// Gives 5% slack in ThinnestAxis, so that near-equal spans prefer z, then y.
    /// </summary>
    private const double TieTolerance = 1.05;

    public IReadOnlyList<PixelDesignerFixtureSpec> Fixtures { get; private set; } = Array.Empty<PixelDesignerFixtureSpec>();
    public Rect3D VolumeBounds { get; private set; } = Rect3D.Empty;
    public EVoxelAxis Axis { get; private set; } = EVoxelAxis.z;
    /// <summary>
    /// Keyed by the internal universe, which is the native universe minus the sACN display offset
    /// (zero for Art-Net).
    /// </summary>
    public IReadOnlyDictionary<(StripFixture.EDMXUniverseType protocol, int universe), string> UniverseIps { get; private set; } =
        new Dictionary<(StripFixture.EDMXUniverseType, int), string>();
    public IReadOnlyCollection<(StripFixture.EDMXUniverseType protocol, int universe)> Universes { get; private set; } =
        Array.Empty<(StripFixture.EDMXUniverseType, int)>();
    public IReadOnlyList<PixelDesignerControllerSpec> Controllers { get; private set; } = Array.Empty<PixelDesignerControllerSpec>();
    public IReadOnlyList<string> Errors { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; private set; } = Array.Empty<string>();

    private PixelDesignerLayout() { }

    public string StageName { get; private set; }
    public string DesignRef { get; private set; }
    public int StageWidth { get; private set; }
    public int StageHeight { get; private set; }
    public double UnitsPerMm { get; private set; }
    public bool Is3D { get; private set; }
    public int SliceCount { get; private set; }
    public int PixelCount { get; private set; }
    public bool IsValid => Errors.Count == 0;

    public static PixelDesignerLayout Build(PixelDesignerValidatedDesign design, int sAcnFirstDisplayUniverse)
    {
        if (design == null)
        {
            throw new ArgumentNullException(nameof(design));
        }

        var e = new List<string>();
        var warn = new List<string>();
        bool is3D = design.Is3D;

        // Needs at least one point across all strings, because Min and Max throw on an empty
        // sequence.
        var pts = design.Strings.SelectMany(a => a.PointsMm).ToList();
        double minX = pts.Min(a => a.X), minY = pts.Min(a => a.Y), minZ = pts.Min(a => a.Z);
        double maxY = pts.Max(a => a.Y);
        double width = pts.Max(a => a.X) - minX, height = maxY - minY,
            depth = pts.Max(a => a.Z) - minZ;

        // Depth counts toward the largest span only in 3D.
        double worldSide = Math.Max(width, Math.Max(height, is3D ? depth : 0));
        int maxSide = is3D ? MaxVolumeSide : MaxStageSide;
        // Downscale only when the real mechanical span exceeds the canvas.
        double smallestPitchMm = design.Strings.Select(PitchOf).Where(a => a > 0).DefaultIfEmpty(0).Min();
        // Example: a smallest pitch of 16 mm gives 2/16 = 0.125 units per mm; with no measurable
        // pitch the scale falls back to 0.1.
        double requested = smallestPitchMm > 0
            ? TargetUnitsPerPitch / smallestPitchMm
            : FallbackUnitsPerMm;
        double upm = requested;
        // The limit is maxSide - 1 so that the later ceiling plus one still fits in maxSide.
        // Example: a 2D span of 50000 mm at 0.2 gives 10000, which exceeds 4095, so upm becomes
        // 4095/50000 ≈ 0.082 and a 10 mm pitch renders as about 0.82 units.
        if (worldSide * upm > maxSide - 1)
        {
            upm = (maxSide - 1) / worldSide;
            double renderedPitch = smallestPitchMm * upm;
            warn.Add($"Coordinates exceed the canvas and were downsampled; the minimum pitch now spans {renderedPitch:0.##} units" +
                (renderedPitch < 1 ? " — pixels stop being distinguishable below one unit." : " — pixels stay distinct."));
        }
        // Coordinates run from 0 to the span inclusive, hence the +1; each side is at least 2.
        int width2 = Math.Max(2, (int)Math.Ceiling(width * upm) + 1);
        int height2 = Math.Max(2, (int)Math.Ceiling(height * upm) + 1);

        var fx = new List<PixelDesignerFixtureSpec>(design.Strings.Count);
        var ranges = new List<ChannelRange>();
        var universeIps = new Dictionary<(StripFixture.EDMXUniverseType, int), string>();
        var universes = new HashSet<(StripFixture.EDMXUniverseType, int)>();
        var patcher = new DMXPatcher();
        foreach (var s in design.Strings)
        {
            // For sACN the display offset is removed, so a native universe equal to the offset
            // maps to internal universe 0; internal universes must lie in 0..32767.
            int first = s.Protocol == StripFixture.EDMXUniverseType.sACN ? sAcnFirstDisplayUniverse : 0;
            int start = s.NativeUniverse - first;
            if (start < 0 || start >= 32768)
            {
                e.Add($"'{s.Name}' universe {s.NativeUniverse} is outside this protocol's range.");
                continue;
            }

            // stride is the number of channels per pixel, used both for the break rule and to
            // widen each range's end.
            int stride = DMXPatcher.nbChannelsFor(s.LedType, s.BitDepth);
            // A PixelsPerUniverse value that fills a universe anyway means no forced break. With
            // stride 3, 512/3 = 170, so 170 or more gives 0, while 150 breaks after 150 pixels.
            int breakAfter = s.PixelsPerUniverse >= MaxVolumeSide / stride ? 0 : s.PixelsPerUniverse;
            // A forced break is only allowed when the string starts at channel 1 of its universe.
            if (breakAfter > 0 && s.Address != 1)
            {
                e.Add($"'{s.Name}' PxPrt {s.PixelsPerUniverse} must be 0 or a channel that begins its native universe.");
                continue;
            }

            // startAddress is zero-based here, while Address is one-based.
            var cfg = new DMXPatcher.Config
            {
                ledType = s.LedType,
                bitDepth = s.BitDepth,
                nbLeds = s.PixelCount,
                startUniverse = start,
                startAddress = s.Address - 1,
                breakUniverseAfter = breakAfter
            };
            // A string that runs past the patchable space is reported and left out of every later
            // step.
            if (!TryComputeAddresses(patcher, cfg, out var addr))
            {
                e.Add($"'{s.Name}' does not patch into the chain.");
                continue;
            }

            // Each universe the string touches adds one range. The first non-null IP claims the
            // universe; a later, different IP is an error and the first claim is kept.
            foreach (var group in addr.GroupBy(a => a.Universe))
            {
                var spaceKey = (s.Protocol, group.Key);
                universes.Add(spaceKey);
                ranges.Add(new ChannelRange(s.Protocol, group.Key, group.Min(a => a.Address), group.Max(a => a.Address) + stride - 1, s));
                if (s.ControllerIp is null)
                {
                    continue;
                }

                if (universeIps.TryGetValue(spaceKey, out var previous) && previous != s.ControllerIp)
                {
                    // The message adds the offset back so the user sees display universe numbers.
                    e.Add($"{ProtocolName(s.Protocol)} universe {group.Key + first} is assigned to both {previous} and {s.ControllerIp}.");
                }
                else
                {
                    universeIps[spaceKey] = s.ControllerIp;
                }
            }

            if (is3D)
            {
                // In 3D a polyline is resampled to one point per pixel, evenly spaced along its
                // length; other strings keep their given points. Y is not flipped in 3D.
                var scale = s.IsPolyline
                    ? SpreadAlong(s.PointsMm, s.PixelCount)
                    : s.PointsMm;
                var world = scale.Select(a => new Point3D((a.X - minX) * upm, (a.Y - minY) * upm, (a.Z - minZ) * upm))
                    .ToList();
                fx.Add(new PixelDesignerFixtureSpec(s, cfg, Array.Empty<Point>(), world, addr));
            }
            else
            {
                // In 2D the Y axis is flipped (maxY - Y), so the highest point lands on row 0.
                var pts2 = s.PointsMm.Select(a => new Point((a.X - minX) * upm, (maxY - a.Y) * upm)).ToList();
                fx.Add(new PixelDesignerFixtureSpec(s, cfg, pts2, Array.Empty<Point3D>(), addr));
            }
        }

        // Overlaps are checked only after every string's ranges are recorded, so strings are
        // compared across the whole design.
        e.AddRange(FindOverlaps(ranges, sAcnFirstDisplayUniverse));
        // Controller errors go into the same list, after the per-string and overlap errors.
        var controllers = BuildControllers(design, fx, sAcnFirstDisplayUniverse, e);
        var layout = new PixelDesignerLayout
        {
            Controllers = controllers,
            StageName = design.Name,
            DesignRef = design.Ref,
            StageWidth = width2,
            StageHeight = height2,
            UnitsPerMm = upm,
            Fixtures = fx,
            UniverseIps = universeIps,
            Universes = universes,
            PixelCount = design.PixelCount,
            Is3D = is3D
        };

        if (is3D)
        {
            layout.VolumeBounds = new Rect3D(0, 0, 0, width * upm, height * upm, depth * upm);
            layout.Axis = ThinnestAxis(width, height, depth);
            var all = fx.SelectMany(a => a.Pixels).ToList();
            // rows is the number of distinct depths along the chosen axis; the slice count is
            // clamped to 1..48, and a warning follows when that is fewer than rows.
            int rows = VoxelSlicer.distinctDepthCount(all, layout.Axis);
            int suggested = VoxelSlicer.suggestSliceCount(all, layout.Axis);
            layout.SliceCount = Math.Max(1, Math.Min(suggested, MaxDefaultSlices));
            if (rows > layout.SliceCount)
            {
                warn.Add($"Slices unified down from {rows} to {layout.SliceCount}" +
                    " — voxels along this axis blend at the edges, so the effective resolution below the unified count is lost." +
                    " The count prefers the thinnest axis, even below a line's LED pitch—convert that axis instead when possible.");
            }
        }

        // The cap bounds the log for systemic errors.
        layout.Errors = e.Take(50).ToList();
        layout.Warnings = warn;
        return layout;
    }

    /// <summary>
    /// Groups fixtures by ControllerId using ordinal comparison. A controller is numbered by its
    /// position plus one, so a skipped controller leaves a gap in the numbering. Controllers with a
    /// protocol mismatch or a disagreeing declaration are left out, with errors added.
    /// </summary>
    private static List<PixelDesignerControllerSpec> BuildControllers(
        PixelDesignerValidatedDesign design,
        List<PixelDesignerFixtureSpec> fixtures,
        int sAcnFirstDisplayUniverse,
        List<string> errors)
    {
        var controllers = new List<PixelDesignerControllerSpec>(design.Controllers.Count);
        var byController = fixtures.Where(a => a.Source.ControllerId is not null)
            .ToLookup(a => a.Source.ControllerId!, StringComparer.Ordinal);
        for (int index = 0; index < design.Controllers.Count; index++)
        {
            var c = design.Controllers[index];
            var fixturesForController = byController[c.Id].ToList();
            // Protocols are ordered by total pixel count, so when InputProtocol is unset the
            // dominant one is used, and Art-Net is used when the controller has no strings. A
            // mismatch is reported only when every string uses one protocol; mixed protocols pass.
            var protocols = fixturesForController.GroupBy(a => a.Source.Protocol)
                .OrderByDescending(a => a.Sum(b => b.Source.PixelCount))
                .Select(a => a.Key)
                .ToList();
            var inputProtocol = c.InputProtocol ?? (protocols.Count > 0 ? protocols[0] : StripFixture.EDMXUniverseType.ArtNet);
            if (protocols.Count == 1 && protocols[0] != inputProtocol)
            {
                errors.Add($"Controller '{c.Name}' InputProtocol is {ProtocolName(inputProtocol)}; its strings use {ProtocolName(protocols[0])}.");
                continue;
            }
            // The controller's input protocol decides the offset that turns internal universes
            // into display numbers for its outputs.
            int firstDisplay = inputProtocol == StripFixture.EDMXUniverseType.sACN
                ? sAcnFirstDisplayUniverse
                : 0;
            // Strings with no output are grouped as output 0, which OutputsAgree does not check
            // against declarations.
            var generated = fixturesForController.GroupBy(a => a.Source.Output.GetValueOrDefault()).OrderBy(a => a.Key)
                .Select(group =>
                {
                    // formats and bits become null on the output spec when its strings mix LED
                    // types or bit depths.
                    var formats = group.Select(a => a.Source.LedType).Distinct().ToList();
                    var bits = group.Select(a => a.Source.BitDepth).Distinct().ToList();
                    var declared = c.DeclaredOutputs?.FirstOrDefault(a => a.Output == group.Key);
                    var universeIndices = group.SelectMany(a => a.Addresses).Select(a => a.Universe + firstDisplay)
                        .Distinct().OrderBy(a => a).ToList();
                    int generatedPixels = group.Sum(a => a.Source.PixelCount);
                    // Counts the strings in the group.
                    int neededChannels = group.Count();
                    return new PixelDesignerOutputSpec(group.Key, universeIndices, generatedPixels, neededChannels,
                        formats.Count == 1 ? formats[0] : null,
                        bits.Count == 1 ? bits[0] : null,
                        declared?.PixelIc);
                })
                .ToList();
            // Without declared outputs, the generated outputs are accepted as they are.
            if (c.DeclaredOutputs is null || OutputsAgree(c, generated, errors))
            {
                controllers.Add(new PixelDesignerControllerSpec(
                    index + 1, c.Id, c.Name, c.Model, c.Sku, c.Ip, inputProtocol, c.Ports,
                    c.UniversesPerPort, generated));
            }
        }

        return controllers;
    }

    /// <summary>
    /// Returns true only when this call added no errors, judged by comparing the error count before
    /// and after. Each generated output above 0 is checked against its declaration, and each
    /// declaration with pixels must have a generated group.
    /// </summary>
    private static bool OutputsAgree(PixelDesignerValidatedController c, List<PixelDesignerOutputSpec> derived, List<string> errors)
    {
        int errorCount = errors.Count;
        foreach (var o in derived.Where(a => a.Output > 0))
        {
            var declared = c.DeclaredOutputs.FirstOrDefault(a => a.Output == o.Output);
            string prefix = $"Controller '{c.Name}' output {o.Output}";
            if (declared is null)
            {
                errors.Add($"{prefix} has strings but no declared OutputDefinition.");
                continue;
            }

            if (declared.PixelCount != o.PixelCount)
            {
                errors.Add($"{prefix}: declared {declared.PixelCount} pixels, generated {o.PixelCount}; generated output was not used.");
            }

            // The declared span is inclusive. Example: start 5 with count 3 covers 5..7, so
            // generated universes 5..8 are reported.
            int endUniverse = declared.StartUniverse + declared.UniverseCount - 1;
            if (o.Universes.Count > 0 && (o.Universes[0] < declared.StartUniverse || o.Universes[^1] > endUniverse))
            {
                errors.Add($"{prefix} span ({declared.StartUniverse}-{endUniverse}) differs from generated ({o.Universes[0]}-{o.Universes[^1]}).");
            }

            // Channel order and bit depth are compared only when both sides are known; a mixed
            // generated value is null and skips the check.
            if (declared.ChannelOrder.HasValue && o.ChannelOrder.HasValue && declared.ChannelOrder != o.ChannelOrder)
            {
                errors.Add($"{prefix} channel order {declared.ChannelOrder} differs from generated {o.ChannelOrder}.");
            }

            if (declared.BitDepth.HasValue && o.BitDepth.HasValue && declared.BitDepth != o.BitDepth)
            {
                errors.Add($"{prefix} bit depth {(int)declared.BitDepth.Value} differs from generated {(int)o.BitDepth.Value}.");
            }
        }

        // A declared output with pixels but no strings is an error; a declared output with zero
        // pixels is ignored.
        foreach (var declared in c.DeclaredOutputs.Where(a => a.PixelCount > 0 && derived.All(b => b.Output != a.Output)))
        {
            errors.Add($"Controller '{c.Name}' output {declared.Output}: declared {declared.PixelCount} pixels but generated none.");
        }

        return errors.Count == errorCount;
    }

    /// <summary>
    /// Example: spans 100, 100, 104 pick z because 104 ≤ 105. Spans 100, 50, 60 fail the z test (60
    /// &gt; 52.5) and pick y because 50 ≤ 105.
    /// </summary>
    private static EVoxelAxis ThinnestAxis(double x, double y, double z)
    {
        if (z <= y * TieTolerance && z <= x * TieTolerance)
        {
            return EVoxelAxis.z;
        }

        if (y <= x * TieTolerance)
        {
            return EVoxelAxis.y;
        }

        return EVoxelAxis.x;
    }

    /// <summary>
    /// Builds cumulative path lengths, then places count targets evenly from 0 to the total, both
    /// ends included. seg only moves forward, because the targets increase. Example: path
    /// (0,0,0),(10,0,0),(10,10,0) with count 3 gives the three corners; count 1 gives the first
    /// point. A zero-length segment uses t = 0.
    /// </summary>
    internal static IReadOnlyList<Point3D> SpreadAlong(IReadOnlyList<Point3D> path, int count)
    {
        var length = new double[path.Count];
        for (int i = 1; i < path.Count; i++)
        {
            length[i] = length[i - 1] + (path[i] - path[i - 1]).Length;
        }

        double total = length[^1];
        var ps = new List<Point3D>(count);
        int seg = 1;
        for (int i = 0; i < count; i++)
        {
            double target = count > 1 ? total * i / (count - 1) : 0;
            while (seg < path.Count - 1 && length[seg] < target)
            {
                seg++;
            }

            double seek = length[seg] - length[seg - 1];
            double t = seek > 0 ? Math.Min(1, (target - length[seg - 1]) / seek) : 0;
            ps.Add(path[seg - 1] + (path[seg] - path[seg - 1]) * t);
        }

        return ps;
    }

    /// <summary>
    /// For a polyline the pitch is the total length divided by (pixels - 1). For other strings it
    /// is the smallest non-zero gap between consecutive points. A result of 0 means no pitch, and
    /// Build filters it out.
    /// </summary>
    private static double PitchOf(PixelDesignerValidatedString s)
    {
        var a = s.PointsMm;
        if (s.IsPolyline)
        {
            double length = 0;
            for (int i = 1; i < a.Count; i++)
            {
                length += (a[i] - a[i - 1]).Length;
            }

            return s.PixelCount <= 1 ? 0 : length / (s.PixelCount - 1);
        }

        double min = double.MaxValue;
        for (int i = 1; i < a.Count; i++)
        {
            double d = (a[i] - a[i - 1]).Length;
            if (d > 0 && d < min)
            {
                min = d;
            }
        }

        return min == double.MaxValue ? 0 : min;
    }

    /// <summary>
    /// Converts DMXFullException into a false result; the patcher's two extra outputs are
    /// discarded.
    /// </summary>
    private static bool TryComputeAddresses(DMXPatcher p, DMXPatcher.Config config, out DMXAddress[] addresses)
    {
        try
        {
            addresses = p.computeAddresses(config, out _, out _);
            return true;
        }
        catch (DMXPatcher.DMXFullException)
        {
            addresses = null;
            return false;
        }
    }

    /// <summary>
    /// Sorts each (protocol, universe) group by First and compares only neighbouring ranges; ranges
    /// with the same owner never conflict. Example: prev 0..149 and cur 100..249 report "from
    /// channel 101", because channels are shown one-based.
    /// </summary>
    private static IEnumerable<string> FindOverlaps(List<ChannelRange> ranges, int sAcnFirstDisplayUniverse)
    {
        foreach (var universe in ranges.GroupBy(a => (a.Protocol, a.Universe)))
        {
            var apps = universe.OrderBy(a => a.First).ToList();
            for (int i = 1; i < apps.Count; i++)
            {
                var prev = apps[i - 1];
                var cur = apps[i];
                if (cur.First <= prev.Last && !ReferenceEquals(cur.Owner, prev.Owner))
                {
                    int displayUniverse = universe.Key.Universe + (universe.Key.Protocol == StripFixture.EDMXUniverseType.sACN ? sAcnFirstDisplayUniverse : 0);
                    yield return $"'{prev.Owner.Name}' and '{cur.Owner.Name}' overlap on {ProtocolName(universe.Key.Protocol)} " +
                                 $"display universe {displayUniverse} " +
                                 $"from channel {cur.First + 1}.";
                }
            }
        }
    }

    /// <summary>
    /// Any protocol other than sACN is labelled Art-Net.
    /// </summary>
    private static string ProtocolName(StripFixture.EDMXUniverseType protocol)
        => protocol == StripFixture.EDMXUniverseType.sACN ? "sACN" : "Art-Net";
}
