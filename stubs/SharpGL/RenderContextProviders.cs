// Stands in for SharpGL's render context providers: with no OpenGL driver here, a hidden-window context cannot be created.
using SharpGL.Version;

namespace SharpGL.RenderContextProviders
{
    public abstract class RenderContextProvider
    {
        public bool GDIDrawingEnabled { get; set; }

        public int Width { get; protected set; }

        public int Height { get; protected set; }

        public int BitDepth { get; protected set; }

        public virtual bool Create(OpenGLVersion openGLVersion, OpenGL gl, int width, int height, int bitDepth, object parameter)
        {
            Width = width;
            Height = height;
            BitDepth = bitDepth;
            return false;
        }

        public virtual void Destroy()
        {
        }

        public virtual void SetDimensions(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public abstract void Blit(IntPtr hdc);
    }

    /// <summary>A context on a hidden window; Create reports false because no OpenGL driver is present.</summary>
    public class HiddenWindowRenderContextProvider : RenderContextProvider
    {
        public override void Blit(IntPtr hdc)
        {
        }
    }
}
