// Stands in for SharpGL's OpenGL wrapper: there is no OpenGL driver here, so no context is ever made current and every call acts on none.
namespace SharpGL
{
    /// <summary>
    /// The OpenGL entry points the program calls. With no current context a call does nothing,
    /// names come back as 0, queries as empty, and GetError reports GL_INVALID_OPERATION.
    /// </summary>
    public class OpenGL
    {
        public const uint GL_NO_ERROR = 0;
        public const uint GL_INVALID_ENUM = 0x0500;
        public const uint GL_INVALID_VALUE = 0x0501;
        public const uint GL_INVALID_OPERATION = 0x0502;
        public const uint GL_STACK_OVERFLOW = 0x0503;
        public const uint GL_STACK_UNDERFLOW = 0x0504;
        public const uint GL_OUT_OF_MEMORY = 0x0505;
        public const uint GL_INVALID_FRAMEBUFFER_OPERATION = 0x0506;

        public const uint GL_TRIANGLES = 0x0004;
        public const uint GL_SRC_ALPHA = 0x0302;
        public const uint GL_ONE_MINUS_SRC_ALPHA = 0x0303;
        public const uint GL_BLEND = 0x0BE2;
        public const uint GL_MAX_TEXTURE_SIZE = 0x0D33;
        public const uint GL_TEXTURE_2D = 0x0DE1;
        public const uint GL_UNSIGNED_BYTE = 0x1401;
        public const uint GL_RED = 0x1903;
        public const uint GL_RGBA = 0x1908;
        public const uint GL_BGRA = 0x80E1;
        public const uint GL_LINEAR = 0x2601;
        public const uint GL_TEXTURE_MAG_FILTER = 0x2800;
        public const uint GL_TEXTURE_MIN_FILTER = 0x2801;
        public const uint GL_TEXTURE_WRAP_S = 0x2802;
        public const uint GL_TEXTURE_WRAP_T = 0x2803;
        public const uint GL_TEXTURE_WRAP_R = 0x8072;
        public const uint GL_REPEAT = 0x2901;
        public const uint GL_CLAMP_TO_EDGE = 0x812F;
        public const uint GL_MIRRORED_REPEAT = 0x8370;
        public const uint GL_TEXTURE0 = 0x84C0;
        public const uint GL_TEXTURE1 = 0x84C1;
        public const uint GL_TEXTURE2 = 0x84C2;
        public const uint GL_TEXTURE3 = 0x84C3;
        public const uint GL_DEPTH_BUFFER_BIT = 0x00000100;
        public const uint GL_COLOR_BUFFER_BIT = 0x00004000;
        public const uint GL_VENDOR = 0x1F00;
        public const uint GL_RENDERER = 0x1F01;
        public const uint GL_VERSION = 0x1F02;

        /// <summary>Whether a render context provider made a context current for this object.</summary>
        public bool HasContext => false;

        /// <summary>
        /// Returns the same code on every call, whereas glGetError clears the flag it reports, so a
        /// loop that reads errors until GL_NO_ERROR would not end here.
        /// </summary>
        public uint GetError()
        {
            return HasContext ? GL_NO_ERROR : GL_INVALID_OPERATION;
        }

        public string GetErrorDescription(uint errorCode)
        {
            switch (errorCode)
            {
                case GL_NO_ERROR: return "No Error";
                case GL_INVALID_ENUM: return "Invalid Enum";
                case GL_INVALID_VALUE: return "Invalid Value";
                case GL_INVALID_OPERATION: return "Invalid Operation";
                case GL_STACK_OVERFLOW: return "Stack Overflow";
                case GL_STACK_UNDERFLOW: return "Stack Underflow";
                case GL_OUT_OF_MEMORY: return "Out Of Memory";
                case GL_INVALID_FRAMEBUFFER_OPERATION: return "Invalid Framebuffer Operation";
                default: return "Unknown Error";
            }
        }

        /// <summary>Null: no context, so no renderer, vendor or version to name.</summary>
        public string GetString(uint name) => null;

        /// <summary>
        /// Leaves parameters as passed, whereas glGetIntegerv writes the queried value into it, so
        /// a GL_MAX_TEXTURE_SIZE query reads whatever the caller stored there.
        /// </summary>
        public void GetInteger(uint pname, int[] parameters)
        {
        }

        /// <summary>
        /// Gives -1 for every name, whereas GL gives -1 only for a name that is not an active
        /// uniform; GL ignores Uniform calls made with location -1.
        /// </summary>
        public int GetUniformLocation(uint program, string name) => -1;

        public void GenTextures(int n, uint[] textures) => clearNames(n, textures);

        public void DeleteTextures(int n, uint[] textures)
        {
        }

        public void GenBuffers(int n, uint[] buffers) => clearNames(n, buffers);

        public void DeleteBuffers(int n, uint[] buffers)
        {
        }

        public void GenFramebuffersEXT(uint n, uint[] framebuffers) => clearNames((int)n, framebuffers);

        public void DeleteFramebuffersEXT(uint n, uint[] framebuffers)
        {
        }

        public void GenRenderbuffersEXT(uint n, uint[] renderbuffers) => clearNames((int)n, renderbuffers);

        public void DeleteRenderbuffersEXT(uint n, uint[] renderbuffers)
        {
        }

        public void BindFramebufferEXT(uint target, uint framebuffer)
        {
        }

        public void BindRenderbufferEXT(uint target, uint renderbuffer)
        {
        }

        public void RenderbufferStorageEXT(uint target, uint internalformat, int width, int height)
        {
        }

        public void FramebufferRenderbufferEXT(uint target, uint attachment, uint renderbuffertarget, uint renderbuffer)
        {
        }

        public void BindBuffer(uint target, uint buffer)
        {
        }

        public void BufferData(uint target, int size, IntPtr data, uint usage)
        {
        }

        /// <summary>Zero: nothing can be mapped without a context.</summary>
        public IntPtr MapBuffer(uint target, uint access) => IntPtr.Zero;

        public bool UnmapBuffer(uint target) => false;

        public void ActiveTexture(uint texture)
        {
        }

        public void BindTexture(uint target, uint texture)
        {
        }

        public void TexParameter(uint target, uint pname, int param)
        {
        }

        public void TexParameter(uint target, uint pname, float param)
        {
        }

        public void TexImage2D(uint target, int level, uint internalformat, int width, int height, int border, uint format, uint type, IntPtr pixels)
        {
        }

        public void TexImage2D(uint target, int level, uint internalformat, int width, int height, int border, uint format, uint type, byte[] pixels)
        {
        }

        public void Uniform1(int location, int v0)
        {
        }

        public void Uniform1(int location, float v0)
        {
        }

        public void Uniform1(int location, double v0)
        {
        }

        public void Uniform2(int location, float v0, float v1)
        {
        }

        public void Uniform3(int location, float v0, float v1, float v2)
        {
        }

        public void Uniform4(int location, float v0, float v1, float v2, float v3)
        {
        }

        public void Clear(uint mask)
        {
        }

        public void DrawArrays(uint mode, int first, int count)
        {
        }

        public void Finish()
        {
        }

        public void ReadBuffer(uint mode)
        {
        }

        /// <summary>
        /// The buffer keeps its previous contents, whereas glReadPixels writes the framebuffer
        /// region into it.
        /// </summary>
        public void ReadPixels(int x, int y, int width, int height, uint format, uint type, byte[] pixels)
        {
        }

        public void ReadPixels(int x, int y, int width, int height, uint format, uint type, IntPtr pixels)
        {
        }

        public void Enable(uint cap)
        {
        }

        public void Disable(uint cap)
        {
        }

        public void BlendFunc(uint sfactor, uint dfactor)
        {
        }

        public void ShadeModel(uint mode)
        {
        }

        public void ClearColor(float red, float green, float blue, float alpha)
        {
        }

        public void ClearDepth(double depth)
        {
        }

        public void DepthFunc(uint func)
        {
        }

        public void Hint(uint target, uint mode)
        {
        }

        public void Viewport(int x, int y, int width, int height)
        {
        }

        public void MatrixMode(uint mode)
        {
        }

        public void LoadIdentity()
        {
        }

        public void Perspective(double fovy, double aspect, double zNear, double zFar)
        {
        }

        /// <summary>Without a context no name is generated: every slot gets 0.</summary>
        static void clearNames(int n, uint[] names)
        {
            // Clamping to 0..names.Length means a negative n clears nothing, where GL would raise
            // GL_INVALID_VALUE, and an n past the array clears only the array.
            Array.Clear(names, 0, Math.Min(Math.Max(n, 0), names.Length));
        }
    }
}
