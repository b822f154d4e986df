using System;
using System.Collections.Generic;
using System.Linq;

namespace ELM.Model.Media.DirectShow;

/// <summary>
/// Ren urvalslogik för kameraformat — ingen DirectShow-state, testbar i isolation.
/// <para>
/// <b>Ordning</b> (högst vinner): endast exakt önskad upplösning räknas; sedan pixelformat →
/// fps-avstånd under önskat → framerate → index.
/// </para>
/// </summary>
internal static class CaptureFormatChooser
{
    /// <summary>
    /// Beskrivning av ett kameraformat.
    /// </summary>
    internal sealed class Candidate
    {
        internal int Index { get; init; }
        internal int Width { get; init; }
        internal int Height { get; init; }
        internal int BitCount { get; init; }
        internal Guid SubType { get; init; }
        internal int MaxFps { get; init; }

        public override string ToString() => $"[{Index}] {Width}x{Height} {BitCount}bpp {MaxFps}fps {SubType}";
    }

    /// <summary>
    /// Pixelformat-rang: 2 = begärt pixelformat med begärt bitdjup, 1 = begärt pixelformat,
    /// 0 = annat format eller inget begärt.
    /// </summary>
    private static int formatTier(Candidate c, bool hasDesiredSubType, Guid desiredSubType, int desiredBitCount)
    {
        if (!hasDesiredSubType)
        {
            return 0;
        }

        if (c.SubType != desiredSubType)
        {
            return 0;
        }

        // A bit depth of zero or less means none was requested, so a matching subtype without a
        // depth request stays at tier 1 and never reaches 2.
        if (desiredBitCount <= 0 || c.BitCount != desiredBitCount)
        {
            return 1;
        }

        return 2;
    }

    /// <summary>Framerate-avstånd: under önskat fps straffas med avståndet, över straffas inte.</summary>
    private static int fpsDistance(Candidate c, int desiredFps)
    {
        if (desiredFps <= 0)
        {
            return 0;
        }

        // Example: desired 30, MaxFps 25 gives 5; MaxFps 60 gives 0, so higher rates tie and are
        // separated by the MaxFps tiebreak.
        return c.MaxFps < desiredFps ? desiredFps - c.MaxFps : 0;
    }

    /// <summary>
    /// Kandidaterna med exakt önskad upplösning, ordnade efter rang, högst först.
    /// </summary>
    internal static IReadOnlyList<Candidate> rank(IEnumerable<Candidate> candidates, int width, int height, int desiredFps, Guid desiredSubType, int desiredBitCount)
    {
        if (candidates == null)
        {
            return [];
        }

        // Only exact resolution matches are kept; there is no nearest-size fallback, and null
        // entries are dropped.
        List<Candidate> exact = candidates.Where(c => c != null && c.Width == width && c.Height == height).ToList();
        if (exact.Count == 0)
        {
            return [];
        }

        bool hasDesiredSubType = desiredSubType != Guid.Empty;

        // Order: format tier, then smallest fps shortfall, then highest fps, then lowest index so
        // ties are deterministic.
        return exact
            .OrderByDescending(c => formatTier(c, hasDesiredSubType, desiredSubType, desiredBitCount))
            .ThenBy(c => fpsDistance(c, desiredFps))
            .ThenByDescending(c => c.MaxFps)
            .ThenBy(c => c.Index)
            .ToList();
    }

    /// <summary>
    /// Vald kandidat. <c>width</c>/<c>height</c> är det ÖNSKADE formatet, inte nödvändigtvis kamerans modus.
    /// </summary>
    internal static Candidate choose(IEnumerable<Candidate> candidates, int width, int height, int desiredFps, Guid desiredSubType, int desiredBitCount)
    {
        // Null when no candidate has the exact resolution.
        return rank(candidates, width, height, desiredFps, desiredSubType, desiredBitCount).FirstOrDefault();
    }

    /// <summary>Kort diagnos om varför valet blev som det blev.</summary>
    internal static string explainChoice(Candidate chosen, Guid desiredSubType, int desiredBitCount)
    {
        if (chosen == null)
        {
            return "inget exakt upplösningsträff";
        }

        if (desiredSubType == Guid.Empty)
        {
            return "inget pixelformat begärt";
        }

        if (chosen.SubType != desiredSubType)
        {
            return "begärt pixelformat " + MediaSubTypeNames.NameOf(desiredSubType) + " fanns inte i det här formatet";
        }

        // Mirrors formatTier so the message matches the tier the chosen candidate got.
        if (desiredBitCount <= 0 || chosen.BitCount != desiredBitCount)
        {
            return $"{MediaSubTypeNames.NameOf(desiredSubType)} fanns men inte på {desiredBitCount} bitar — {chosen.BitCount} bitar istället";
        }

        return "exakt upplösning och pixelformat träff";
    }

    /// <summary>
    /// Antal distinkta kameraformat bland kandidaterna.
    /// </summary>
    internal static int distinctFormatCount(IEnumerable<Candidate> candidates)
    {
        if (candidates == null)
        {
            return 0;
        }

        // Index is left out, so identical modes reported at several indices count once.
        return candidates.Where(c => c != null)
                         .Select(c => (c.Width, c.Height, c.SubType, c.BitCount, c.MaxFps))
                         .Distinct()
                         .Count();
    }

    /// <summary>
    /// Kompakt tabell över kameraformaten, en rad per upplösning, största upplösning först.
    /// </summary>
    internal static IEnumerable<string> describeTable(IEnumerable<Candidate> candidates)
    {
        if (candidates == null)
        {
            yield break;
        }

        var groups = candidates
            .Where(c => c != null)
            .GroupBy(c => (c.Width, c.Height))
            .OrderByDescending(g => (long) g.Key.Width * g.Key.Height);

        foreach (var group in groups)
        {
            string modes = string.Join(", ", group
                .OrderByDescending(c => c.MaxFps)
                .Select(c => $"{MediaSubTypeNames.NameOf(c.SubType)}@{c.MaxFps}fps/{c.BitCount}bit")
                .Distinct());

            yield return $"{group.Key.Width}x{group.Key.Height}: {modes}";
        }
    }
}
