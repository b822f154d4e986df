// Stands in for the Acn library's ArtTodRequest packet (Art-Net 4, OpCode 0x8000): asks nodes for their table of devices.
namespace Acn.ArtNet.Packets
{
    /// <summary>
    /// ArtTodRequest: Net, command (0 TodFull) and up to 32 universe addresses of that Net.
    /// </summary>
    public class ArtTodRequestPacket : ArtNetPacket
    {
        private const int MaxAddresses = 32;

        public ArtTodRequestPacket() : base(ArtNetOpCodes.TodRequest)
        {
        }

        public byte Net { get; set; }

        public byte Command { get; set; }

        /// <summary>The low bytes of the port addresses whose tables are wanted.</summary>
        public List<byte> RequestedUniverses { get; set; } = new List<byte>();

        protected override int MinimumLength => 24;

        protected override int Length => 24 + MaxAddresses;

        protected override void ReadData(ReadOnlySpan<byte> data)
        {
            Net = data[21];
            Command = data[22];
            int count = Math.Min(Math.Min(data[23], (byte)MaxAddresses), data.Length - 24);
            RequestedUniverses = new List<byte>(data.Slice(24, count).ToArray());
        }

        protected override void WriteData(byte[] data)
        {
            if (RequestedUniverses.Count > MaxAddresses)
                throw new InvalidOperationException("An ArtTodRequest names at most 32 universes.");
            WriteProtocol(data);
            data[21] = Net;
            data[22] = Command;
            data[23] = (byte)RequestedUniverses.Count;
            for (int i = 0; i < RequestedUniverses.Count; i++) data[24 + i] = RequestedUniverses[i];
        }
    }
}
