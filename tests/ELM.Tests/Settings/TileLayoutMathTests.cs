using ELM.View.Controls;
using Xunit;

namespace ELM.Tests.Settings
{
    /// <summary>
    /// The tile rows the media picker builds: how many tiles fit a row.
    /// </summary>
    public class TileLayoutMathTests
    {
        [Fact]
        public void ItemsPerRow_FitsWholeTilesOnly()
        {
            Assert.Equal(5, TileLayoutMath.itemsPerRow(530, 100));
        }

        [Fact]
        public void ItemsPerRow_NarrowOrUnmeasuredWidthStillGivesOneTile()
        {
            Assert.Equal(1, TileLayoutMath.itemsPerRow(60, 100));
            Assert.Equal(1, TileLayoutMath.itemsPerRow(double.NaN, 100));
        }
    }
}
