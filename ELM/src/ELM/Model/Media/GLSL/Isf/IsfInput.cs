/*
 * Holds one ISF input declaration as plain settable fields: the text fields start empty, while
 * default, min and max stay untyped and null until set.
 */
namespace ELM.Model.Media.GLSL.Isf;

public sealed class IsfInput
{
    public string NAME { get; set; } = string.Empty;
    public string TYPE { get; set; } = string.Empty;
    public string LABEL { get; set; } = string.Empty;
    public object? DEFAULT { get; set; }
    public object? MIN { get; set; }
    public object? MAX { get; set; }
}
