/*
 * A fixed five-entry lookup using the default case-sensitive comparer: three keys keep their names
 * and the two fractal slots become A and B.
 */
using System.Collections.Generic;

namespace ELM.Model.Media.GLSL.Isf;

/// <summary>Maps legacy preset attribute names to ISF input names.</summary>
public static class IsfLegacySlotMap
{
    public static readonly IReadOnlyDictionary<string, string> AttrToIsfName =
        new Dictionary<string, string>
        {
            ["fractal1"] = "fractalA",
            ["fractal2"] = "fractalB",
            ["iterations"] = "iterations",
            ["angle"] = "angle",
            ["zoom"] = "zoom",
        };
}
