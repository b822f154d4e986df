using Acn.ArtNet.Packets;
using Acn.Rdm;
using System.Collections.Generic;
using System.IO;
using System;

namespace ELM.Model.Devices
{
    /// <summary>
    /// Pure builders for the Art-Net packets a gateway exchanges. No socket, no clock.
    /// </summary>
    public static class RdmRequestBuilder
    {
        /// <summary>
        /// ArtTodRequest for the given universes on one Net: asks the gateway for its full
        /// table of discovered devices.
        /// </summary>
        public static byte[] BuildTodRequest(byte net, IList<byte> universes)
        {
            // A null list sends a request naming no universes.
            var request = new ArtTodRequestPacket
            {
                Net = net,
                Command = 0 // TodFull
            };

            if (universes != null)
            {
                for (int i = 0; i < universes.Count; i++)
                {
                    request.RequestedUniverses.Add(universes[i]);
                }
            }

            return request.ToArray();
        }

        /// <summary>
        /// ArtTodControl with the flush command: the gateway drops its table of discovered
        /// devices for the universe and runs a fresh discovery.
        /// </summary>
        public static byte[] BuildTodControlFlush(byte net, byte universe)
        {
            var control = new ArtTodControlPacket
            {
                Net = net,
                Command = ArtTodControlCommand.AtcFlush,
                Address = universe
            };

            return control.ToArray();
        }

        /// <summary>Header, UIDs, transaction number, payload and checksum, wrapped in an ArtRdm packet.</summary>
        public static byte[] BuildArtRdmRequest(
            RdmRequestPacket request,
            RdmUid destUid,
            byte net,
            byte universe,
            byte transactionNumber)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Port 0 is not a valid RDM port, so an unset port becomes 1; it is also echoed in the
            // header's port field below.
            if (request.PortId == (byte) 0) request.PortId = (byte) 1;

            request.Header.SourceId = RdmInterop.ControllerUid;
            request.Header.DestinationId = RdmInterop.ToAcnUid(destUid);

            // Transaction numbers are the one way a controller can recognise its own response.
            request.Header.TransactionNumber = transactionNumber;
            request.Header.PortOrResponseType = request.PortId;
            // Requests always go to the root device with a zero message count, whatever the packet
            // had set.
            request.Header.MessageCount = (byte) 0;
            request.Header.SubDevice = (short) 0;

            var data = new MemoryStream();
            var writer = new RdmBinaryWriter(data);
            RdmPacket.WritePacket(request, writer);

            // The checksum also covers the start code (0xCC) and the sub start code (0x01),
            // which travel outside the RDM data.
            writer.WriteNetwork((short) (RdmPacket.CalculateChecksum(data.GetBuffer()) + 1 + 0xCC));

            return new ArtRdmPacket
            {
                Net = net,
                Command = 0,
                Address = universe,
                SubStartCode = (byte) 1,
                RdmData = data.ToArray()
            }.ToArray();
        }
    }
}
