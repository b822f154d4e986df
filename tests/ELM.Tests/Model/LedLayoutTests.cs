/*
 * Checks how many bytes a LedLayout takes per LED, and that out-of-range component or bit counts
 * are refused.
 */
using System;
using ELM.Model.Output;
using Xunit;

namespace ELM.Tests.Model
{
    public class LedLayoutTests
    {
        [Fact]
        public void SixteenBitRgbTakesSixBytes()
        {
            var layout = new LedLayout(default, 3, 16, 0);
            // Three components at 16 bits take two bytes each: 3 × 2 = 6.
            Assert.Equal(6, layout.Footprint);
        }

        [Theory]
        [InlineData(3u, 3u)]
        [InlineData(6u, 8u)]
        [InlineData(0u, 8u)]
        public void OutOfRangeBitsOrComponentsAreRefused(uint components, uint bits)
        {
            // The refused cases are 3 bits per component, 6 components and 0 components.
            Assert.Throws<ArgumentOutOfRangeException>(() => new LedLayout(default, components, bits, 0));
        }
    }
}
