/*
 * Contract for one ISF shader input, which uploads its value to a uniform location, and the type
 * names an ISF header uses.
 */
namespace ELM.Model.Media.GLSL.Isf
{
    public interface IIsfParameter
    {
        string Name { get; }
        string Type { get; }
        void Apply(SharpGL.OpenGL gl, int location);
        CommunityToolkit.Mvvm.ComponentModel.ObservableObject AsNumberProperty();
    }

    /// <summary>
    /// IsfConstants re-exports these texts, so the header parser and this list always agree.
    /// </summary>
    public static class IsfInputType
    {
        public const string Float = "float";
        public const string Long = "long";
        public const string Color = "color";
        public const string Point2D = "point2D";
        public const string Bool = "bool";
        public const string Event = "event";
    }
}
