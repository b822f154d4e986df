using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ELM.Model.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ELM.Model.Media.GLSL;

namespace ELM.Model.Media.GLSL.Isf;

/// <summary>
/// Läser ISF-header ur shadertext. DIMENSIONS=3 (3D) eller DIMENSIONS=2 (2D efter default).
/// Okänt/ogiltigt → 2D (fail-closed). Ren text-I/O — ingen GL.
/// </summary>
public static class IsfShaderParser
{
    /// <summary>Hittar och deserialiserar /*{ ... }*/-headern. False om varken block eller giltig JSON.</summary>
    public static bool TryGetHeader(string source, out IsfParameters parameters)
    {
        // Non-null even on failure, so callers can iterate INPUTS without a null check.
        parameters = new IsfParameters();
        if (string.IsNullOrEmpty(source)) return false;

        int open = source.IndexOf(IsfConstants.IsfHeaderOpen, StringComparison.Ordinal);
        if (open < 0) return false;
        // The search starts after the opening marker, taking the marker as two characters, so the
        // closing marker cannot overlap it.
        int close = source.IndexOf(IsfConstants.IsfHeaderClose, open + 2, StringComparison.Ordinal);
        if (close < 0) return false;

        // Takes only the text between the markers; a block that is not a JSON object is rejected
        // before deserializing.
        string json = source.Substring(open + 2, close - open - 2).Trim();
        if (json.Length == 0 || json[0] != '{') return false;

        try
        {
            // Deserializing the literal null yields null, which is replaced by an empty header so
            // success always returns an instance.
            parameters = JsonConvert.DeserializeObject<IsfParameters>(json) ?? new IsfParameters();
            return true;
        }
        catch (JsonException ex)
        {
            // Only JsonException is caught; malformed JSON returns false with empty parameters.
            Log.Warn(IsfConstants.IsfHeaderNotJsonMessage + ex.Message);
            parameters = new IsfParameters();
            return false;
        }
    }

    /// <summary>Uniform-deklarationer för typerna i <see cref="IsfConstants"/> som mappas till GLSL; okända typer utelämnas.</summary>
    public static string BuildUniformDecls( IsfParameters parameters )
    {
        var sb = new StringBuilder();
        foreach ( var input in parameters.INPUTS )
        {
            string glsl = GlslType( input.TYPE );
            // Types with no GLSL mapping are skipped, matching the factory, which also skips them.
            if ( glsl == null ) continue;
            sb.Append( IsfConstants.IsfUniformsDecl ).Append( glsl ).Append( ' ' ).Append( input.NAME ).Append( IsfConstants.IsfUniformsDeclEnd );
        }
        return sb.ToString();
    }

    /// <summary>Skuggarens /*{ "DIMENSIONS": 3 }*/: 3 = skuggaren skapar hela 3D (inget i motorn).</summary>
    public static int GetDimensions(string source)
    {
        // Default 2: saknas header/fält → klassisk 2D.
        if (string.IsNullOrEmpty(source)) return 2;
        bool ok = TryGetHeader(source, out var p);
        // A header that fails to parse counts as 2D, same as no header.
        if (!ok || p.DIMENSIONS != 3) return 2;
        return 3;
    }

    /// <summary>Sant när skuggaren begär en hel 3D-pipeline.</summary>
    public static bool Is3D(string source) => GetDimensions(source) == 3;

    /// <summary>
    /// Strippar ISF-headern ur källan. Utan header returneras källan ORÖRD — icke-ISF-tillgångar
    /// (sRGB-LUT:ar m.fl.) ska kompilera precis som tidigare.
    /// </summary>
    public static string StripHeader(string source)
    {
        // Null becomes an empty string, so callers always get a non-null result.
        if (string.IsNullOrEmpty(source)) return source ?? string.Empty;

        int open = source.IndexOf(IsfConstants.IsfHeaderOpen, StringComparison.Ordinal);
        if (open < 0) return source; // inget ISF-block: orörd källa

        int close = source.IndexOf(IsfConstants.IsfHeaderClose, open + 2, StringComparison.Ordinal);
        if (close < 0) return source;

        // Everything before the opening marker is dropped along with the header, and the result
        // starts right after the closing marker.
        return source.Substring(close + 2);
    }

    /// <summary>ISF-typ → GLSL-typ (okända → null).</summary>
    public static string GlslType(string isfType) => isfType switch
    {
        IsfConstants.IsfFloatType => IsfConstants.IsfFloatType,
        IsfConstants.IsfLongType => "int",
        IsfConstants.IsfPoint2DType => IsfConstants.IsfVec2,
        IsfConstants.IsfColorType => "vec4",
        IsfConstants.IsfBoolType => IsfConstants.IsfBoolType,
        IsfConstants.IsfEventType => IsfConstants.IsfBoolType,
        _ => null
    };

    /// <summary>Numerisk array ur JSON (tal eller [x,y]).</summary>
    public static double[] ToDoubleArray(object v)
    {
        switch (v)
        {
            case null:
                return Array.Empty<double>();
            case JArray ja:
                var arr = new double[ja.Count];
                for (int i = 0; i < ja.Count; i++)
                    arr[i] = ToDouble((ja[i] as JValue)?.Value, 0);
                return arr;
            case string s:
                // A bare string is a single component; an unparsable one becomes 0.
                return new[] { ToDouble(s, 0) };
            // Checked after string because string is itself IEnumerable and would otherwise be
            // split into characters.
            case IEnumerable en:
                var list = new List<double>();
                foreach (var o in en)
                    list.Add(ToDouble(o, 0));
                return list.ToArray();
            default:
                return new[] { ToDouble(v, 0) };
        }
    }

    /// <summary>JSON/annan bokstav → double (InvariantCulture för sträng).</summary>
    public static double ToDouble(object v, double fallback)
    {
        switch (v)
        {
            case null:
                return fallback;
            case bool b:
                return b ? 1.0 : 0.0;
            case long l:
                return l;
            case int i:
                return i;
            case double d:
                return d;
            case float f:
                return f;
            case decimal m:
                return (double)m;
            // InvariantCulture keeps "0.5" from being misread in cultures that use a decimal
            // comma.
            case string s when double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double r):
                return r;
            default:
                return fallback;
        }
    }
}
