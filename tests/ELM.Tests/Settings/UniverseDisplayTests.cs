using ELM.Model.Output;
using ELM.ViewModel.Config;
using Xunit;

namespace ELM.Tests.Settings
{
    /// <summary>
    /// The universes page's row label, which the group titles and the locate list also show.
    /// </summary>
    public class UniverseDisplayTests
    {
        [Fact]
        public void HexadecimalDisplayShowsTheUniverseInHex()
        {
            var config = new OutputManager.UniverseOutputConfig { Universe = 26 };
            var row = new UniversesConfigViewModel.UniverseConfigViewModel(config, "", 0, 1, true);

            Assert.Equal("(1A)", row.UniverseStr);
        }
    }
}
