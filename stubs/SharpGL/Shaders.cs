// Stands in for SharpGL.Shaders: GLSL programs, which cannot be compiled without an OpenGL context.
namespace SharpGL.Shaders
{
    public class ShaderCompilationException : Exception
    {
        public ShaderCompilationException(string message, string compilerOutput) : base(message)
        {
            CompilerOutput = compilerOutput;
        }

        public string CompilerOutput { get; }
    }

    /// <summary>A vertex and fragment shader linked into one program.</summary>
    public class ShaderProgram
    {
        public uint ShaderProgramObject { get; private set; }

        /// <summary>Compiles and links; without a current context this fails as a compilation failure.</summary>
        public void Create(OpenGL gl, string vertexShaderSource, string fragmentShaderSource, Dictionary<uint, string> attributeLocations)
        {
            if (!gl.HasContext)
                throw new ShaderCompilationException("The shader program could not be created.", "No OpenGL context is current.");
        }

        public void AssertValid(OpenGL gl)
        {
            if (ShaderProgramObject == 0)
                throw new InvalidOperationException("The shader program is not linked.");
        }

        public void Bind(OpenGL gl)
        {
        }

        public void Unbind(OpenGL gl)
        {
        }

        public void Delete(OpenGL gl)
        {
            ShaderProgramObject = 0;
        }

        public int GetUniformLocation(OpenGL gl, string uniformName)
        {
            return gl.GetUniformLocation(ShaderProgramObject, uniformName);
        }
    }
}
