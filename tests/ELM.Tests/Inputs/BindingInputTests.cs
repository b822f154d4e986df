using ELM.Model;
using ELM.Model.Binding;
using ELM.Model.Binding.Targets;
using ELM.Model.Media;
using Xunit;

namespace ELM.Tests.Inputs
{
    public class BindingInputTests
    {
        [Fact]
        public void DmxInputDrivesABoundMediaParameter()
        {
            // As a media's DMX remote evaluates each frame: the channel at its address is scaled
            // into the parameter's range, here 0..360 from 8 bits.
            double hue = 0;
            var target = new DelegateTarget("hue", null, BindableKind.Continuous, 0, 360, () => hue, v => hue = v);
            var evaluator = new DMXRemoteParameterEvaluator(target) { Address = 4, ScaleMinimum = 0, ScaleMaximum = 360, IsEnabled = true };
            var buffer = new DMXUniversesBuffer(1);
            DMXRemoteParameterEvaluator.DMXBuffer = buffer;
            try
            {
                var frame = new byte[512];
                frame[4] = 255;
                buffer.write(0, frame, 0, frame.Length);

                // No DMX arriving: the parameter stays where it is.
                evaluator.evaluate();
                Assert.Equal(0, hue);

                buffer.IsActive = true;
                evaluator.evaluate();
                Assert.Equal(360, hue);
                Assert.True(target.IsRemotelyControlled);

                // A scale wider than the parameter wraps round: 408 re-enters at 48.
                evaluator.ScaleMaximum = 510;
                frame[4] = 204;
                buffer.write(0, frame, 0, frame.Length);
                evaluator.evaluate();
                Assert.Equal(48, hue, 6);
            }
            finally
            {
                DMXRemoteParameterEvaluator.DMXBuffer = null;
                evaluator.Dispose();
            }
        }

        [Fact]
        public void AnOscBindingValueReachesOnlyARegisteredTarget()
        {
            // OSCInputManager routes /<prefix>/bindings/<id>[/norm] <value> through InputManager's
            // registry: ids match whatever their case, norm scales 0..1 onto the target's range.
            double value = 0;
            var registry = new BindingRegistry();
            registry.register("fader", new DelegateTarget("fader", null, BindableKind.Continuous, 20, 80, () => value, v => value = v));

            Assert.True(registry.routeNormalized("FADER", 0.25));
            Assert.Equal(35, value);
            Assert.True(registry.routeRaw("fader", 70));
            Assert.Equal(70, value);
            Assert.False(registry.routeRaw("unknown", 1));
        }
    }
}
