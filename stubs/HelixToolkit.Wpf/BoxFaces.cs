// Stands in for HelixToolkit.Wpf.BoxFaces: which faces of a box a MeshBuilder adds.
namespace HelixToolkit.Wpf
{
    /// <summary>Top is the face at the largest Z (facing +Z), Bottom the face at the smallest Z (facing -Z).</summary>
    [Flags]
    public enum BoxFaces
    {
        Top = 1,
        Bottom = 2,
    }
}
