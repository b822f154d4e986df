namespace ELM.Model.Media.GLSL.Isf;

/// <summary>
/// The markers, type names and uniform text of an ISF header, shared by the parser and the
/// parameter factory so both read a header the same way.
/// </summary>
public static class IsfConstants
{
    /// <summary>The header is the first /*{ ... }*/ comment; the parser skips only the "/*".</summary>
    public const string SsfgIsfHeaderOpen = "/*{";
    public const string SsfgIsfHeaderClose = "*/";
    public const string SsfgIsfLogProcessedSeconds = "ISF header is not valid JSON: ";

    public const string SsfgIsfFloatType = IsfInputType.Float;
    public const string SsfgIsfLongType = IsfInputType.Long;
    public const string SsfgIsfColorType = IsfInputType.Color;
    public const string SsfgIsfPoint2DType = IsfInputType.Point2D;
    public const string SsfgIsfBoolType = IsfInputType.Bool;
    public const string SsfgIsfEventType = IsfInputType.Event;
    public const string SsfgIsfVec2 = "vec2";
    public const string SsfgIsfVec3 = "vec3";

    public const string SsfgIsfUniformsDecl = "uniform ";
    public const string SsfgIsfUniformsDeclEnd = ";\n";

    public const string SsfgIsfParamX = "X";
    public const string SsfgIsfParamY = "Y";
    public const string SsfgIsfParamR = "R";
    public const string SsfgIsfParamG = "G";
    public const string SsfgIsfParamB = "B";
}
