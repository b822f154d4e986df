using ELM.Model.Diagnostics.Analytics;
using Xunit;

namespace ELM.Tests.Diagnostics
{
    /// <summary>
    /// The shader path touches no WPF type.
    /// </summary>
    public class EffectTelemetryTests
    {
        [Fact]
        public void ABuiltInAudioShaderIsReportedInTheCatalogsGroupWithoutItsMarker()
        {
            var (name, group) = EffectTelemetry.ForShader("Waves-Audio-Helper.glsl", true, false, null);

            // The media catalog files this shader under audio reactive; telemetry reports the same group,
            // and the marker does not reach the reported name.
            Assert.Equal("audio_reactive", group);
            Assert.Equal("waves", name);
        }
    }
}
