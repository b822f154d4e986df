// Stands in for SharpGL.Version.OpenGLVersion: the context version a render context provider is asked for.
namespace SharpGL.Version
{
    public enum OpenGLVersion
    {
        OpenGL1_1,
        OpenGL2_1,
        OpenGL3_0,
        OpenGL4_0,
    }
}
