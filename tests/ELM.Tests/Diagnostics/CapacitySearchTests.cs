/*
 * Checks that CapacitySearch reports the largest load a measure accepts, both searching upward and
 * from the top, keeps every probe between 1 and the limit, and stops searching when the measure
 * answers null.
 */
using System.Collections.Generic;
using ELM.Model.Benchmark;
using Xunit;

namespace ELM.Tests.Diagnostics
{
    public class CapacitySearchTests
    {
        [Fact]
        public void FindsTheLargestLoadThatPassesAndStopsWhenTheMeasureStopsAnswering()
        {
            var probed = new List<int>();
            bool? measure(int load) { probed.Add(load); return load <= 37; }

            Assert.Equal(37, CapacitySearch.LargestPassing(1000, measure).Largest);
            Assert.Equal(37, CapacitySearch.LargestPassingFromTop(1000, measure).Largest);
            Assert.Equal(1000, CapacitySearch.LargestPassing(1000, n => true).Largest);
            Assert.All(probed, n => Assert.InRange(n, 1, 1000));

            // A null answer ends the search, so 8, the last load that passed, stays the result and
            // a stop reason is recorded.
            var stopped = CapacitySearch.LargestPassing(1000, n => n <= 8 ? true : null);
            Assert.Equal(8, stopped.Largest);
            Assert.NotNull(stopped.StopReason);
        }
    }
}
