/*
 * Round-trips an ElmSensorValueResponse through the RDM packet writer and reader, checking that it
 * comes back as that type with every field and the source UID intact.
 */
using System.IO;
using Acn.Rdm;
using ELM.Model.Devices;
using Xunit;

namespace ELM.Tests.Devices
{
    public class SensorReplyTests
    {
        [Fact]
        public void SensorValueReplyDecodesAsTheIngestReadsIt()
        {
            // Registered as RdmIngest registers it before parsing the first reply.
            RdmInterop.EnsureSensorPacketsRegistered();
            var reply = new ElmSensorValueResponse { SensorNumber = 2, PresentValue = 615, MinValue = -40, MaxValue = 700, RecordedValue = 12 };
            reply.Header.SourceId = RdmInterop.ToAcnUid(new RdmUid(RdmInterop.SimulatorManufacturerId, 7));

            var wire = new MemoryStream();
            RdmPacket.WritePacket(reply, new RdmBinaryWriter(wire));
            // Rewinds the stream so the reader starts at the packet's first byte.
            wire.Position = 0;
            RdmPacket read = RdmPacket.ReadPacket(new RdmBinaryReader(wire));

            // The reader gives back this type only because of the registration above.
            var value = Assert.IsType<ElmSensorValueResponse>(read);
            Assert.Equal((2, 615, -40, 700, 12), (value.SensorNumber, value.PresentValue, value.MinValue, value.MaxValue, value.RecordedValue));
            // The UID passes through the ACN form and back unchanged.
            Assert.Equal(new RdmUid(RdmInterop.SimulatorManufacturerId, 7), RdmInterop.ToRdmUid(read.Header.SourceId));
        }
    }
}
