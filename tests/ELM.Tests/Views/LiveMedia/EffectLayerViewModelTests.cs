/*
 * LabelFor gives both intensity fades the intensity label and overwrite a different one. A value
 * outside the enum shows its number as text.
 */
using ELM.ViewModel.Live;
using Xunit;
using static ELM.Model.StageMerger;

namespace ELM.Tests.Views.LiveMedia
{
    /// <summary>
    /// LabelFor touches no WPF type.
    /// </summary>
    public class EffectLayerViewModelTests
    {
        [Fact]
        public void TheIntensityFadesShareTheIntensityLabelAndAnUnknownModeShowsItsNumber()
        {
            string intensity = EffectLayerViewModel.LabelFor(EMergeMode.intensity);

            Assert.Equal(intensity, EffectLayerViewModel.LabelFor(EMergeMode.intensityCrossFade));
            Assert.Equal(intensity, EffectLayerViewModel.LabelFor(EMergeMode.intensityWhiteFade));
            Assert.NotEqual(intensity, EffectLayerViewModel.LabelFor(EMergeMode.overwrite));
            // 99 is cast into the enum without being one of its named members.
            Assert.Equal("99", EffectLayerViewModel.LabelFor((EMergeMode)99));
        }
    }
}
