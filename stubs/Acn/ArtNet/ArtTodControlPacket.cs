// Stands in for the Acn library's ArtTodControl packet (Art-Net 4, OpCode 0x8200): commands a node's RDM discovery.
namespace Acn.ArtNet.Packets
{
    /// <summary>The ArtTodControl commands.</summary>
    public enum ArtTodControlCommand : byte
    {
        AtcNone = 0x00,
        /// <summary>Flush the table of devices and run full discovery.</summary>
        AtcFlush = 0x01,
    }

    /// <summary>
    /// ArtTodControl: Net, command and the universe address it applies to.
    /// </summary>
    public class ArtTodControlPacket : ArtNetPacket
    {
        public ArtTodControlPacket() : base(ArtNetOpCodes.TodControl)
        {
        }

        public byte Net { get; set; }

        public ArtTodControlCommand Command { get; set; }

        public byte Address { get; set; }

        protected override int MinimumLength => 24;

        protected override int Length => 24;

        protected override void ReadData(ReadOnlySpan<byte> data)
        {
            Net = data[21];
            Command = (ArtTodControlCommand)data[22];
            Address = data[23];
        }

        protected override void WriteData(byte[] data)
        {
            WriteProtocol(data);
            data[21] = Net;
            data[22] = (byte)Command;
            data[23] = Address;
        }
    }
}
