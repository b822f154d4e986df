using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Acn.ArtNet.Packets;
using Acn.Rdm;
using Acn.Rdm.Packets.Management;
using ELM.Model.Devices;
using Xunit;

namespace ELM.Tests.Protocols
{
    /// <summary>
    /// RDM over Art-Net as the device queries run it: a query transaction builds the ArtRdm request and
    /// the broker sends it to the gateway and waits for the device's answer.
    /// </summary>
    public class RdmOverArtNetTests
    {
        private static readonly RdmUid s_uid = new RdmUid(0x1234, 0x56789ABC);
        private static readonly IPEndPoint s_gateway = new IPEndPoint(IPAddress.Loopback, 6454);

        [Fact]
        public async Task GetRequestForAUidCarriesItsParameterAndAValidChecksum()
        {
            byte[] sent = null;
            RdmRequestBroker broker = null;
            broker = new RdmRequestBroker((bytes, ep) =>
            {
                sent = bytes;
                var reply = new Acn.Rdm.Packets.Product.DeviceInfo.GetReply();
                reply.Header.SourceId = RdmInterop.ToAcnUid(s_uid);
                broker.TryComplete(reply, ep);
            });
            var query = new RdmQueryTransaction(s_uid, "gw", 0x0123, broker, s_gateway,
                () => new Acn.Rdm.Packets.Product.DeviceInfo.Get(), "get info", "", TimeSpan.FromSeconds(5), () => 7);

            await query.ExecuteAsync(CancellationToken.None);

            Assert.Equal("Art-Net\0", System.Text.Encoding.ASCII.GetString(sent, 0, 8));
            Assert.Equal(new byte[] { 0x00, 0x83 }, sent[8..10]);   // OpRdm, low byte first
            Assert.Equal(1, sent[21]);                               // Net of port address 0x0123
            Assert.Equal(0x23, sent[23]);                            // its sub-net and universe
            Assert.Equal(1, sent[24]);                               // sub start code
            byte[] rdm = sent[25..];
            Assert.Equal(24, rdm[0]);                                // message length, no parameter data
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC }, rdm[1..7]);
            Assert.Equal(new byte[] { 0x7F, 0xF0, 0, 0, 0, 1 }, rdm[7..13]);
            Assert.Equal(7, rdm[13]);                                // transaction number
            Assert.Equal(0x20, rdm[18]);                             // GET_COMMAND
            Assert.Equal(new byte[] { 0x00, 0x60 }, rdm[19..21]);    // DEVICE_INFO
            // The message less its two start codes, then the two checksum bytes.
            Assert.Equal(rdm[0], rdm.Length);
            // E1.20 checksum: the sum of every slot from the start code (0xCC) and sub start code on.
            int sum = 0xCC + 0x01;
            for (int i = 0; i < rdm.Length - 2; i++) sum += rdm[i];
            Assert.Equal(sum & 0xFFFF, (rdm[^2] << 8) | rdm[^1]);
        }

        [Fact]
        public async Task AckTimerAsksToRetryAfterTheDevicesEstimate()
        {
            RdmRequestBroker broker = null;
            broker = new RdmRequestBroker((bytes, ep) =>
            {
                var busy = new RdmAckTimer { EstimatedResponseTime = 25 };
                busy.Header.Command = RdmCommands.GetCommandResponse;
                busy.Header.SourceId = RdmInterop.ToAcnUid(s_uid);
                busy.Header.ParameterId = RdmParameters.SensorValue;
                busy.Header.PortOrResponseType = 1;
                broker.TryComplete(busy, ep);
            });

            var ex = await Assert.ThrowsAsync<RdmAckTimerException>(() =>
                broker.SendAndAwaitAsync(s_uid, RdmParameters.SensorValue, new byte[1], s_gateway, TimeSpan.FromSeconds(5), CancellationToken.None));
            // The estimate is in tenths of a second.
            Assert.Equal(TimeSpan.FromMilliseconds(2500), ex.RetryAfter);
        }

        [Fact]
        public async Task ShortForeignAndBadChecksumRepliesAreIgnoredAndAGoodOneAnswers()
        {
            var ingest = new RdmIngest(new DeviceRegistry());
            var broker = new RdmRequestBroker((bytes, ep) => { });
            ingest.Broker = broker;
            Task<RdmResponse> pending = broker.SendAndAwaitAsync(s_uid, RdmParameters.DeviceLabel, new byte[1], s_gateway, TimeSpan.FromSeconds(10), CancellationToken.None);
            byte[] good = labelReply("Spot 1");
            byte[] badChecksum = (byte[])good.Clone();
            badChecksum[^1] ^= 0xFF;

            ingest.OnRdmReceived(new byte[5], s_gateway);
            ingest.OnRdmReceived(Encoding.ASCII.GetBytes("no Art-Net packet, just some text"), s_gateway);
            ingest.OnRdmReceived(good[..30], s_gateway);   // cut inside the RDM header
            ingest.OnRdmReceived(badChecksum, s_gateway);
            Assert.False(pending.IsCompleted);

            ingest.OnRdmReceived(good, s_gateway);
            RdmResponse response = await pending;
            Assert.Equal("Spot 1", Assert.IsType<Acn.Rdm.Packets.Product.DeviceLabel.GetReply>(response.Packet).Label);
        }

        /// <summary>A device's DEVICE_LABEL answer as a gateway relays it: ArtRdm, RDM message, checksum.</summary>
        private static byte[] labelReply(string label)
        {
            var reply = new Acn.Rdm.Packets.Product.DeviceLabel.GetReply { Label = label };
            reply.Header.SourceId = RdmInterop.ToAcnUid(s_uid);
            reply.Header.DestinationId = RdmInterop.ControllerUid;
            var message = new MemoryStream();
            RdmPacket.WritePacket(reply, new RdmBinaryWriter(message));
            int sum = 0xCC + 0x01;
            foreach (byte b in message.ToArray()) sum += b;
            message.WriteByte((byte)(sum >> 8));
            message.WriteByte((byte)sum);
            return new ArtRdmPacket { RdmData = message.ToArray() }.ToArray();
        }
    }
}
