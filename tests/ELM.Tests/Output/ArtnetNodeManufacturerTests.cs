using System.Collections.Generic;
using ELM.Model.Artnet;
using ELM.ViewModel.Config;
using Xunit;

namespace ELM.Tests.Output
{
    /// <summary>
    /// The Art-Net nodes list names each node's maker from its ESTA code.
    /// </summary>
    public class ArtnetNodeManufacturerTests
    {
        [Fact]
        public void AKnownCodeIsNamedAndAnUnknownOneShowsInHex()
        {
            var table = new Dictionary<ushort, string> { [0x414C] = "Artistic Licence" };

            Assert.Equal("Artistic Licence", ArtnetNodesViewModel.ArtnetNodeViewModel.ManufacturerName(0x414C, table));
            Assert.Equal("0x7FF0", ArtnetNodesViewModel.ArtnetNodeViewModel.ManufacturerName(0x7FF0, table));

            // A row reads the shipped table; 0xFFFF is reserved, so no maker has it.
            var row = new ArtnetNodesViewModel.ArtnetNodeViewModel(new ArtnetServer.ArtnetServerNode { estaCode = 0xFFFF }, false, null);
            Assert.Equal("0xFFFF", row.Manufacturer);
        }
    }
}
