using System;
using System.Text;
using ELM.Model.Output.Transport;
using Xunit;

namespace ELM.Tests.Output
{
    /// <summary>
    /// The sACN server sends the cached E1.31 header of SacnPacketTemplate followed by the universe's
    /// start code and slots, and stamps the sequence byte per datagram.
    /// </summary>
    public class SacnPacketTemplateTests
    {
        [Fact]
        public void DataHeaderCarriesUniversePrioritySyncAndSequenceWhereE131PutsThem()
        {
            byte[] header = SacnPacketTemplate.BuildDataHeader(Guid.NewGuid(), "ELM-J", 7, 150, 3);

            Assert.Equal(SacnPacketTemplate.DmxOffset, header.Length);
            Assert.Equal("ASC-E1.17", Encoding.ASCII.GetString(header, 4, 9));
            Assert.Equal("ELM-J", Encoding.UTF8.GetString(header, 44, 5));
            Assert.Equal(150, header[108]);
            Assert.Equal(new byte[] { 0, 3 }, header[109..111]);
            Assert.Equal(0, header[SacnPacketTemplate.SequenceOffset]);
            Assert.Equal(111, SacnPacketTemplate.SequenceOffset);
            // Force synchronization is set in the options byte.
            Assert.Equal(0x20, header[112] & 0x20);
            Assert.Equal(new byte[] { 0, 7 }, header[113..115]);
        }

        [Fact]
        public void SyncPacketNamesItsUniverseAndHasOneSequenceByte()
        {
            byte[] sync = SacnPacketTemplate.BuildSync(Guid.NewGuid(), 300);

            Assert.Equal(49, sync.Length);
            Assert.Equal(44, SacnPacketTemplate.SyncSequenceOffset);
            Assert.Equal(new byte[] { 0x01, 0x2C }, sync[45..47]);
        }
    }
}
