/*
 * Renders off-screen into a framebuffer object whose only attachment is a colour renderbuffer, and
 * allocates a pixel buffer of four bytes per pixel next to it. Create keeps the OpenGL instance
 * and, unless the context is shared, builds the base hidden window. It then generates, binds,
 * sizes and attaches the buffers in turn, checking for GL errors along the way. Destroy deletes
 * the three buffer objects, resets their ids to zero, and tears down the base window only when it
 * was built here.
 */
using System;
using System.Globalization;

namespace ELM.Model.Media.GLSL
{
    public class ColorOnlyFBORenderContextProvider : SharpGL.RenderContextProviders.HiddenWindowRenderContextProvider
    {
        /// <summary>When true, skip the hidden window on create and its teardown on destroy — the provider's context is borrowed.</summary>
        private readonly bool m_shared;

        /// <summary>
        /// The colour render buffer created.
        /// </summary>
        protected uint colourRenderBufferID;

        /// <summary>
        /// The frame buffer created.
        /// </summary>
        protected uint frameBufferID;

        /// <summary>
        /// The PBO created.
        /// </summary>
        protected uint PBOID;

        /// <summary>
        /// Set by Create and used by AttachColourRenderbuffer and Destroy, so both need Create to
        /// have run first.
        /// </summary>
        protected SharpGL.OpenGL gl;

        public ColorOnlyFBORenderContextProvider() : this(false) { }

        public ColorOnlyFBORenderContextProvider(bool shared)
        {
            GDIDrawingEnabled = true;
            m_shared = shared;
        }

        public uint FrameBuffer
        {
            get
            {
                return frameBufferID;
            }
        }

        public uint PBO
        {
            get
            {
                return PBOID;
            }
        }

        public override bool Create(SharpGL.Version.OpenGLVersion openGLVersion,
                                    SharpGL.OpenGL gl,
                                    int width, int height, int bitDepth,
                                    object parameter)
        {
            this.gl = gl;

            // The base window is only 1×1 because drawing lands in the framebuffer object. A
            // shared provider skips it and draws with the given instance's current context.
            if (!m_shared && !base.Create(openGLVersion, gl, 1, 1, bitDepth, parameter))
                throw new Exception(global::awe.jlw(4512357) + (gl?.GetError().ToString(CultureInfo.InvariantCulture) ?? global::awe.jlw(4512339)));

            var ids = new uint[1];

            // Generate frame buffer.
            ids = new uint[1];
            try
            {
                gl.GenFramebuffersEXT(1, ids);
            }
            catch (Exception ex)
            {
                // A failing generate call is rethrown with a localized message, and the original
                // is kept as the inner exception.
                throw new Exception(ELM.View.Localizer.T(global::awe.jlw(4512288), global::awe.jlw(4512312)), ex);
            }
            frameBufferID = ids[0];

            // A name of zero means no framebuffer was generated.
            if (frameBufferID == 0)
            {
                throw new Exception(global::awe.jlw(4512406) + gl.GetError());
            }

            // Bind the frame buffer.
            gl.BindFramebufferEXT(0x8D40, frameBufferID);

            // Generate render buffer for colour.
            ids = new uint[1];
            gl.GenRenderbuffersEXT(1, ids);
            colourRenderBufferID = ids[0];

            if (colourRenderBufferID == 0)
            {
                throw new Exception(global::awe.jlw(4512070) + gl.GetError());
            }

            // Bind the colour render buffer.
            gl.BindRenderbufferEXT(0x8D41, colourRenderBufferID);

            // Configure the colour render buffer.
            gl.RenderbufferStorageEXT(0x8D41, 0x1908, width, height);
            // Storage takes the width and height given to Create. The error check stops setup
            // before an unsized buffer gets attached.
            this.throwIfGLError(gl, global::awe.jlw(4512054));

            // Attach the colour render buffer.
            gl.FramebufferRenderbufferEXT(0x8D40, 0x8CE0, 0x8D41, colourRenderBufferID);
            this.throwIfGLError(gl, global::awe.jlw(4512016));

            // Generate PBO.
            gl.GenBuffers(1, ids);
            // The buffer holds width × height × 4 bytes; for example, 640 × 480 gives 1,228,800
            // bytes.
            PBOID = ids[0];

            if (PBOID == 0)
            {
                throw new Exception(global::awe.jlw(4512070) + gl.GetError());
            }

            // Bind PBO
            gl.BindBuffer(35051, PBOID);
            this.throwIfGLError(gl, global::awe.jlw(4512016));

            // Allocate the PBO storage.
            gl.BufferData(35051, width * height * 4, IntPtr.Zero, 35041);
            this.throwIfGLError(gl, global::awe.jlw(4512016));

            // Bind to 0
            gl.BindBuffer(35051, 0);

            // The framebuffer stays bound on return, so drawing that follows goes into it. The
            // pixel buffer has been unbound.
            return true;
        }

        public void AttachColourRenderbuffer()
        {
            gl.FramebufferRenderbufferEXT(0x8D40, 0x8CE0, 0x8D41, colourRenderBufferID);
        }

        /// <summary>
        /// Throw exception if GL error.
        /// </summary>
        /// <param name="openGL">The OpenGL instance.</param>
        /// <param name="message">The message to set.</param>
        private void throwIfGLError(SharpGL.OpenGL openGL, string message)
        {
            uint sharpGLError = openGL.GetError();
            if (sharpGLError != 0)
            {
                string text = openGL.GetErrorDescription(sharpGLError);
                text += global::awe.jlw(4512241) + sharpGLError.ToString();
                throw new Exception(message + global::awe.jlw(4512199) + text);
            }
        }

        /// <summary>
        /// Destroy framebuffers.
        /// </summary>
        private void DestroyFramebuffers()
        {
            // Deletion uses whatever ids are held; after an earlier Destroy these are zero, which
            // GL ignores in delete calls.
            gl.DeleteRenderbuffersEXT(1, new uint[] { colourRenderBufferID });
            gl.DeleteFramebuffersEXT(1, new uint[] { frameBufferID });
            gl.DeleteBuffers(1, new uint[] { PBOID });

            // Set IDs to 0.
            colourRenderBufferID = 0;
            frameBufferID = 0;
            PBOID = 0;
        }

        public override void Destroy()
        {
            DestroyFramebuffers();
            // A shared provider's context belongs to its creator, so only a hidden window owned by
            // this provider is torn down.
            if (!m_shared) base.Destroy();
        }

        /// <summary>
        /// Left empty, so the buffers keep the size given to Create.
        /// </summary>
        public override void SetDimensions(int width, int height)
        {
        }

        /// <summary>
        /// Nothing is copied to a device context; pixels are read back from the framebuffer or the
        /// pixel buffer instead.
        /// </summary>
        public override void Blit(IntPtr hdc)
        {
        }
    }
}
