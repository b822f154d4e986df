using SharpGL.Version;
using System;

namespace ELM.Model.Media.GLSL
{
    public class GLSLOpenGL : SharpGL.OpenGL
    {
/// <summary>
/// The width of the target.
/// </summary>
private int m_width = 0;

/// <summary>
/// The height of the target.
/// </summary>
private int m_height = 0;

/// <summary>
/// The color only FBO render context provider.
/// </summary>
private ColorOnlyFBORenderContextProvider m_provider = null;

/// <summary>
/// Pixel pack buffer used for volume pixel reads.
/// </summary>
private uint m_volumePbo;

/// <summary>Byte size last passed to BufferData (PBO must be re-specified if size changes).</summary>
private int m_volumePboBytes;

        public void Create(int width, int height, bool depthBuffer = false)
        {
            // Create the intermediate rendering provider.
            m_provider = new ColorOnlyFBORenderContextProvider();

            // Provider creation runs under the shared driver gate so it never overlaps other
            // driver-level context work in the process.
            lock (ELM.Model.Threading.GraphicsDriverGate.Sync)
            {
                // The requested depth bits are 24 when a depth buffer is asked for and 0
                // otherwise.
                m_provider.Create(OpenGLVersion.OpenGL2_1, this, width, height, depthBuffer ? 24 : 0, null);
            }
            ShadeModel(0x1d01);
            ClearColor(0, 0, 0, 0);
            if (depthBuffer)
            {
                ClearDepth(1.0f);
                Enable(0x0B71);
                DepthFunc(0x203);
            }
            else
            {
                Disable(0x0B71);
            }
            Hint(0x0c50, 0x1102);
            Viewport(0, 0, width, height);
            MatrixMode(0x1701);
            LoadIdentity();
            // The aspect ratio is computed in float, so 1920x1080 gives 1.777…; integer division
            // would give 1.
            Perspective(45.0f, width / (float)height, 0.1f, 100.0f);
            MatrixMode(0x1700);
            LoadIdentity();
        }

        /// <summary>
        /// Builds the framebuffer on a borrowed context: no hidden window is made, and the size is
        /// stored so Activate can restore the viewport.
        /// </summary>
        public void CreateShared(int width, int height)
        {
            m_provider = new ColorOnlyFBORenderContextProvider(true);
            m_provider.Create(OpenGLVersion.OpenGL2_1, this, width, height, 0, null);
            m_width = width;
            m_height = height;
            Disable(0x0B71);
            ClearColor(0, 0, 0, 0);
            Viewport(0, 0, width, height);
        }

        public void Activate()
        {
            // Rebinds this target's framebuffer and viewport, because another target on the same
            // context may have left its own bound.
            BindFramebufferEXT(0x8D40, m_provider.FrameBuffer);
            Viewport(0, 0, m_width, m_height);
        }

        public void Destroy()
        {
            // The volume buffer is released before the provider, while the context that owns it
            // still exists.
            if (m_volumePbo != 0)
            {
                DeleteBuffers(1, new[] { m_volumePbo });
                m_volumePbo = 0;
                m_volumePboBytes = 0;
            }

            lock (ELM.Model.Threading.GraphicsDriverGate.Sync)
            {
                var provider = m_provider;
                // Destroy is a no-op when Create was never called.
                if (provider == null)
                    return;
                provider.Destroy();
            }
        }

        public uint PBO { get { return m_provider.PBO; } }

        public void AttachColourRenderbuffer()
        {
            m_provider.AttachColourRenderbuffer();
        }

        /// <summary>
        /// Creates (once) or rebinds the PBO used for volume pixel reads.
        /// Returns the GL name of the bound buffer.
        /// </summary>
        public uint EnsureVolumePbo(int bytes)
        {
            // The buffer name is generated once and reused for every later read.
            if (m_volumePbo == 0)
            {
                var ids = new uint[1];
                GenBuffers(1, ids);
                m_volumePbo = ids[0];
                if (m_volumePbo == 0)
                {
                    throw new System.InvalidOperationException(
                        global::awe.jlw(4512675) + this.GetError());
                }
            }

            // (Re)allocate on size change.
            BindBuffer(0x88EB /* GL_PIXEL_PACK_BUFFER */, m_volumePbo);
            // Storage is re-specified only when the byte size changes, so repeated reads at one
            // size reuse the existing allocation.
            if (bytes != m_volumePboBytes)
            {
                BufferData(0x88EB, bytes, IntPtr.Zero, 0x88E1 /* GL_STREAM_READ */);
                m_volumePboBytes = bytes;
            }
            return m_volumePbo;
        }

        public uint VolumePbo { get { return m_volumePbo; } }
    }
}
