using ELM.Model.Media.GLSL.Isf;

namespace ELM.Model.Media.GLSL.Isf;

/// <summary>
/// ISF-header. DIMENSIONS=3 = skuggaren skapar hela 3D (inget extra läge).
/// </summary>
public sealed class IsfParameters
{
    /// <summary>
    /// Zero when the header omits the field; GetDimensions treats anything but 3 as 2D.
    /// </summary>
    public int DIMENSIONS { get; set; }
    public string CREDIT { get; set; } = string.Empty;
    public string DESCRIPTION { get; set; } = string.Empty;
    public string[] CATEGORIES { get; set; } = [];
    public IsfInput[] INPUTS { get; set; } = [];
}
