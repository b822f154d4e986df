// Stands in for SharpGL.VertexBuffers: vertex array and vertex buffer objects, which get no GL name without an OpenGL context.
namespace SharpGL.VertexBuffers
{
    /// <summary>A vertex array object; its name stays 0 because no context can create it.</summary>
    public class VertexBufferArray
    {
        public uint VertexBufferArrayObject { get; private set; }

        public void Create(OpenGL gl)
        {
        }

        public void Bind(OpenGL gl)
        {
        }

        public void Unbind(OpenGL gl)
        {
        }

        public void Delete(OpenGL gl)
        {
        }
    }

    /// <summary>A vertex buffer object; its name stays 0 because no context can create it.</summary>
    public class VertexBuffer
    {
        public uint VertexBufferObject { get; private set; }

        public void Create(OpenGL gl)
        {
        }

        public void Bind(OpenGL gl)
        {
        }

        public void SetData(OpenGL gl, uint attributeIndex, float[] rawData, bool isNormalised, int stride)
        {
        }
    }
}
