// Stands in for the compiled pixel shaders of ShaderEffectRGBFilter: one ps_2_0 shader that returns its input unchanged.
using System.IO;
using System.Windows.Media.Effects;

namespace ShaderEffectRGBFilter
{
    /// <summary>
    /// WPF refuses a ShaderEffect without a pixel shader, so the stand-in effects share this one,
    /// written as ps_2_0 tokens: dcl t0.xy; dcl_2d s0; texld r0, t0, s0; mov oC0, r0.
    /// </summary>
    internal static class PassThroughShader
    {
        private static readonly uint[] s_tokens =
        {
            0xFFFF0200,                                     // ps_2_0
            0x0200001F, 0x80000000, 0xB0030000,             // dcl t0.xy
            0x0200001F, 0x90000000, 0xA00F0800,             // dcl_2d s0
            0x03000042, 0x800F0000, 0xB0E40000, 0xA0E40800, // texld r0, t0, s0
            0x02000001, 0x800F0800, 0x80E40000,             // mov oC0, r0
            0x0000FFFF,                                     // end
        };

        private static PixelShader s_shader;

        public static PixelShader Shader
        {
            get
            {
                if (s_shader == null)
                {
                    var bytes = new byte[s_tokens.Length * 4];
                    Buffer.BlockCopy(s_tokens, 0, bytes, 0, bytes.Length);
                    var shader = new PixelShader();
                    shader.SetStreamSource(new MemoryStream(bytes));
                    shader.Freeze();
                    s_shader = shader;
                }
                return s_shader;
            }
        }
    }
}
