using System.Collections.Generic;
using ELM.Model.Output;
using ELM.Model.Output.Transport;
using Xunit;

namespace ELM.Tests.Output
{
    /// <summary>
    /// The per-universe numbering the output servers rest on: packet sequences and which universes an
    /// importer re-addresses.
    /// </summary>
    public class OutputNumberingTests
    {
        [Fact]
        public void ArtNetSequenceNeverSendsZeroWhileSacnRunsThroughIt()
        {
            // Art-Net counts 1..255 (0 turns sequencing off at the node); sACN counts 0..255.
            var artnet = new SequenceCounters(2, true);
            var sacn = new SequenceCounters(2, false);
            var artnetSeen = new List<byte>();
            var sacnSeen = new List<byte>();
            for (int i = 0; i < 256; i++)
            {
                artnetSeen.Add(artnet.Next(1));
                sacnSeen.Add(sacn.Next(1));
            }

            Assert.Equal(new byte[] { 1, 2 }, artnetSeen.GetRange(0, 2));
            Assert.Equal(new byte[] { 254, 255, 1 }, artnetSeen.GetRange(253, 3));
            Assert.DoesNotContain((byte)0, artnetSeen);
            Assert.Equal(new byte[] { 254, 255, 0 }, sacnSeen.GetRange(253, 3));
            // Each universe keeps its own count.
            Assert.Equal(1, artnet.Next(0));
        }

        [Fact]
        public void OnlyUniversesWhoseAddressReallyChangesAreReaddressed()
        {
            var current = new[] { "", "10.0.0.5", "default", "10.0.0.7" };
            var wanted = new Dictionary<int, string>
            {
                [0] = "default",      // empty and the default token both mean the server's default
                [1] = "10.0.0.5",     // unchanged
                [2] = "10.0.0.9",     // changed
                [3] = "",             // back to the default
                [7] = "10.0.0.1",     // no such universe
            };

            var plan = UniverseIpPlanner.Plan(current, wanted, "default");

            Assert.Equal(new Dictionary<int, string> { [2] = "10.0.0.9", [3] = "" }, plan);
        }
    }
}
