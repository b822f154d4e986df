namespace ELM.Model.Media.GLSL.Isf;

/// <summary>
/// The markers, type names and uniform text of an ISF header, shared by the parser and the
/// parameter factory so both read a header the same way.
/// </summary>
public static class IsfConstants
{
    /// <summary>The header is the first /*{ ... }*/ comment; the parser skips only the "/*".</summary>
    public const string IsfHeaderOpen = "/*{";
    public const string IsfHeaderClose = "*/";
    public const string IsfHeaderNotJsonMessage = "ISF header is not valid JSON: ";

    public const string IsfFloatType = IsfInputType.Float;
    public const string IsfLongType = IsfInputType.Long;
    public const string IsfColorType = IsfInputType.Color;
    public const string IsfPoint2DType = IsfInputType.Point2D;
    public const string IsfBoolType = IsfInputType.Bool;
    public const string IsfEventType = IsfInputType.Event;
    public const string IsfVec2 = "vec2";
    public const string IsfVec3 = "vec3";

    public const string IsfUniformsDecl = "uniform ";
    public const string IsfUniformsDeclEnd = ";\n";

    public const string IsfParamX = "X";
    public const string IsfParamY = "Y";
    public const string IsfParamR = "R";
    public const string IsfParamG = "G";
    public const string IsfParamB = "B";
}
