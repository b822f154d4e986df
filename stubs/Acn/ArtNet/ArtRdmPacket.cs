// Stands in for the Acn library's ArtRdm packet (Art-Net 4, OpCode 0x8300): an RDM message carried over Art-Net.
namespace Acn.ArtNet.Packets
{
    /// <summary>
    /// ArtRdm: RDM version, Net, command, universe address, then the RDM message without its DMX start code
    /// (sub start code first).
    /// </summary>
    public class ArtRdmPacket : ArtNetPacket
    {
        public ArtRdmPacket() : base(ArtNetOpCodes.Rdm)
        {
        }

        /// <summary>1 for devices that follow ANSI E1.20.</summary>
        public byte RdmVersion { get; set; } = 1;

        public byte Net { get; set; }

        /// <summary>0 ArProcess: process the packet.</summary>
        public byte Command { get; set; }

        /// <summary>The low byte of the 15 bit port address (sub-net and universe).</summary>
        public byte Address { get; set; }

        /// <summary>SC_SUB_MESSAGE (0x01) for RDM.</summary>
        public byte SubStartCode { get; set; } = 1;

        /// <summary>The RDM message from its message length byte on.</summary>
        public byte[] RdmData { get; set; }

        protected override int MinimumLength => 25;

        protected override int Length => 25 + (RdmData?.Length ?? 0);

        protected override void ReadData(ReadOnlySpan<byte> data)
        {
            RdmVersion = data[12];
            Net = data[21];
            Command = data[22];
            Address = data[23];
            SubStartCode = data[24];
            RdmData = data.Slice(25).ToArray();
        }

        protected override void WriteData(byte[] data)
        {
            WriteProtocol(data);
            data[12] = RdmVersion;
            data[21] = Net;
            data[22] = Command;
            data[23] = Address;
            data[24] = SubStartCode;
            Copy(RdmData, data, 25, data.Length - 25);
        }
    }
}
