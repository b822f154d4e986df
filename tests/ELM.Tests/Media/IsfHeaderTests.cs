/*
 * Checks the ISF shader parser. A JSON header in the shader's leading block comment is read into
 * typed inputs. The input defaults are converted to doubles, the inputs are turned into GLSL
 * uniform declarations, and the header is cut from the source. A header with broken JSON is
 * refused, and the parser still hands back a usable result.
 */
using ELM.Model.Media.GLSL.Isf;
using Xunit;

namespace ELM.Tests.Media
{
    public class IsfHeaderTests
    {
        [Fact]
        public void HeaderOfAShaderIsParsedIntoItsInputs()
        {
            // The header sets DIMENSIONS to 3, which Is3D reads. The float input has a scalar
            // default and the point2D input has a two-element array default.
            const string shader = "/*{\n \"DESCRIPTION\": \"test\", \"DIMENSIONS\": 3,\n \"INPUTS\": [\n" +
                "  { \"NAME\": \"speed\", \"TYPE\": \"float\", \"MIN\": 0.0, \"MAX\": 4.0, \"DEFAULT\": 1.5 },\n" +
                "  { \"NAME\": \"center\", \"TYPE\": \"point2D\", \"DEFAULT\": [0.25, 0.75] }\n ]\n}*/\n" +
                "void main() { gl_FragColor = vec4(speed); }\n";

            Assert.True(IsfShaderParser.TryGetHeader(shader, out var header));

            Assert.Equal(2, header.INPUTS.Length);
            Assert.Equal("speed", header.INPUTS[0].NAME);
            Assert.Equal(1.5, IsfShaderParser.ToDouble(header.INPUTS[0].DEFAULT, 0));
            Assert.Equal(new[] { 0.25, 0.75 }, IsfShaderParser.ToDoubleArray(header.INPUTS[1].DEFAULT));
            Assert.True(IsfShaderParser.Is3D(shader));
            // Declarations follow input order, one per line: float stays float and point2D becomes
            // vec2.
            Assert.Equal("uniform float speed;\nuniform vec2 center;\n", IsfShaderParser.BuildUniformDecls(header));
            Assert.StartsWith("\nvoid main()", IsfShaderParser.StripHeader(shader));
        }

        [Fact]
        public void LongAndColorInputsAreDeclaredAsTheGlslTypesTheirParametersUpload()
        {
            const string shader = "/*{ \"INPUTS\": [ { \"NAME\": \"count\", \"TYPE\": \"long\" }, { \"NAME\": \"tint\", \"TYPE\": \"color\" } ] }*/\nvoid main() {}\n";

            Assert.True(IsfShaderParser.TryGetHeader(shader, out var header));
            Assert.Equal("uniform int count;\nuniform vec4 tint;\n", IsfShaderParser.BuildUniformDecls(header));
        }

        [Fact]
        public void MalformedHeaderIsRefused()
        {
            // The comma before the closing brace of INPUTS makes the JSON invalid.
            const string shader = "/*{ \"INPUTS\": [ { \"NAME\": \"speed\", \"TYPE\": \"float\" }, }*/\nvoid main() {}\n";

            Assert.False(IsfShaderParser.TryGetHeader(shader, out var header));
            // A refused header still comes back with a non-null, empty INPUTS array, so callers
            // can iterate it without a null check.
            Assert.Empty(header.INPUTS);
            Assert.False(IsfShaderParser.Is3D(shader));
        }
    }
}
