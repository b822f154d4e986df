using System.Collections.Generic;
using ELM.Model.Diagnostics;
using static ELM.Model.Media.Anim.Configuration;
using ELM.View;

namespace ELM.Model.Media.GLSL.Isf;

/// <summary>
/// Bygger interaktiva parametrar från ISF-headerns INPUTS.
/// </summary>
public static class IsfParameterFactory
{
    /// <summary>
    /// Expects a non-null parameters object, since INPUTS is enumerated directly; an empty INPUTS
    /// array yields an empty list.
    /// </summary>
    public static List<IIsfParameter> Build(IsfParameters parameters)
    {
        var list = new List<IIsfParameter>();

        foreach (var input in parameters.INPUTS)
        {
            var label = string.IsNullOrEmpty(input.LABEL) ? input.NAME : input.LABEL;

            switch (input.TYPE)
            {
                case IsfConstants.IsfFloatType:
                {
                    var min = IsfShaderParser.ToDouble(input.MIN, 0.0);
                    var max = IsfShaderParser.ToDouble(input.MAX, 1.0);
                    // A missing DEFAULT falls back to min, not the midpoint: MIN 0.2 with no
                    // DEFAULT starts at 0.2. The value is not clamped into the min..max range.
                    var def = IsfShaderParser.ToDouble(input.DEFAULT, min);
                    var prop = new DoubleProperty
                    {
                        DisplayName = new LocalizedString(label),
                        Min = min,
                        Max = max,
                        Value = def,
                        DefaultValue = def,
                        IsEnabled = true
                    };
                    list.Add(new IsfFloatParameter(input.NAME, prop));
                    break;
                }
                case IsfConstants.IsfLongType:
                {
                    // The int cast truncates toward zero, so a MAX of 3.9 becomes 3.
                    var min = (int)IsfShaderParser.ToDouble(input.MIN, 0);
                    var max = (int)IsfShaderParser.ToDouble(input.MAX, 1);
                    var def = (int)IsfShaderParser.ToDouble(input.DEFAULT, min);
                    var prop = new IntProperty
                    {
                        DisplayName = new LocalizedString(label),
                        Min = min,
                        Max = max,
                        Value = def,
                        DefaultValue = def,
                        IsEnabled = true
                    };
                    list.Add(new IsfIntParameter(input.NAME, prop));
                    break;
                }
                case IsfConstants.IsfPoint2DType:
                {
                    // The arrays may be empty or short; Comp fills each missing component. For
                    // example, MIN [0.1] gives an x minimum of 0.1 and a y minimum of 0.
                    var min = IsfShaderParser.ToDoubleArray(input.MIN);
                    var max = IsfShaderParser.ToDoubleArray(input.MAX);
                    var def = IsfShaderParser.ToDoubleArray(input.DEFAULT);
                    var x = MakeDouble(IsfConstants.IsfParamX,
                        Comp(min, 0, 0), Comp(max, 0, 1), Comp(def, 0, 0.5));
                    var y = MakeDouble(IsfConstants.IsfParamY,
                        Comp(min, 1, 0), Comp(max, 1, 1), Comp(def, 1, 0.5));
                    list.Add(new IsfPoint2DParameter(input.NAME, new LocalizedString(label), x, y));
                    break;
                }
                case IsfConstants.IsfColorType:
                {
                    // Channel ranges are fixed at 0..1 and only the first three DEFAULT components
                    // are read. Missing components default to 1, so a colour with no DEFAULT
                    // starts white.
                    var def = IsfShaderParser.ToDoubleArray(input.DEFAULT);
                    var r = MakeDouble(IsfConstants.IsfParamR, 0, 1, Comp(def, 0, 1));
                    var g = MakeDouble(IsfConstants.IsfParamG, 0, 1, Comp(def, 1, 1));
                    var b = MakeDouble(IsfConstants.IsfParamB, 0, 1, Comp(def, 2, 1));
                    list.Add(new IsfColorParameter(input.NAME, new LocalizedString(label), r, g, b));
                    break;
                }
                case IsfConstants.IsfBoolType:
                {
                    // A bool true or any nonzero number gives true; a string that does not parse
                    // as a number falls back to 0 and gives false.
                    var v = IsfShaderParser.ToDouble(input.DEFAULT, 0) != 0;
                    var prop = new BoolProperty
                    {
                        DisplayName = new LocalizedString(label),
                        Value = v,
                        IsEnabled = true
                    };
                    list.Add(new IsfBoolParameter(input.NAME, prop));
                    break;
                }
                case IsfConstants.IsfEventType:
                {
                    // Events always start false whatever DEFAULT says, and no DefaultValue is set.
                    var prop = new BoolProperty
                    {
                        DisplayName = new LocalizedString(label),
                        Value = false,
                        IsEnabled = true
                    };
                    list.Add(new IsfEventParameter(input.NAME, new LocalizedString(label), prop));
                    break;
                }
                default:
                    Log.Debug($"[IsfParameterFactory] Hoppar över okänd ISF-input '{input.NAME}' av typ '{input.TYPE}'");
                    break;
            }
        }

        return list;
    }

    private static DoubleProperty MakeDouble(string label, double min, double max, double value) =>
        new()
        {
            DisplayName = new LocalizedString(label),
            Min = min,
            Max = max,
            Value = value,
            DefaultValue = value,
            IsEnabled = true
        };

    private static double Comp(double[] arr, int i, double fallback) =>
        arr != null && i < arr.Length ? arr[i] : fallback;
}
