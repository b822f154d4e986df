// Stands in for the Acn library's ArtTodData packet (Art-Net 4, OpCode 0x8100): one block of a node's table of RDM devices.
using System.Buffers.Binary;
using Acn.Rdm;

namespace Acn.ArtNet.Packets
{
    /// <summary>
    /// ArtTodData: the RDM version, port, bind index, port address, the total number of UIDs on the port and
    /// one block of them.
    /// </summary>
    public class ArtTodDataPacket : ArtNetPacket
    {
        /// <summary>The UIDs one packet can carry.</summary>
        private const int MaxDevicesPerBlock = 200;

        public ArtTodDataPacket() : base(ArtNetOpCodes.TodData)
        {
        }

        public byte RdmVersion { get; set; } = 1;

        /// <summary>The physical port, 1-4.</summary>
        public byte Port { get; set; }

        /// <summary>Which of a node's bound IP addresses sent the packet (1 based; 0 for the root).</summary>
        public byte BindIndex { get; set; }

        public byte Net { get; set; }

        /// <summary>0 TodFull, 0xFF TodNak.</summary>
        public byte Command { get; set; }

        /// <summary>The low byte of the port address.</summary>
        public byte Universe { get; set; }

        /// <summary>All UIDs on the port, over every block.</summary>
        public short UIdTotal { get; set; }

        /// <summary>The index of this block, from 0.</summary>
        public byte BlockCount { get; set; }

        public List<UId> Devices { get; set; } = new List<UId>();

        protected override int MinimumLength => 28;

        protected override int Length => 28 + 6 * (Devices?.Count ?? 0);

        protected override void ReadData(ReadOnlySpan<byte> data)
        {
            RdmVersion = data[12];
            Port = data[13];
            BindIndex = data[20];
            Net = data[21];
            Command = data[22];
            Universe = data[23];
            UIdTotal = BinaryPrimitives.ReadInt16BigEndian(data.Slice(24));
            BlockCount = data[26];
            int count = data[27];
            if (data.Length < 28 + 6 * count) throw new InvalidDataException("ArtTodData announces more UIDs than it carries.");
            Devices = new List<UId>(count);
            for (int i = 0; i < count; i++) Devices.Add(UId.Read(data.Slice(28 + 6 * i)));
        }

        protected override void WriteData(byte[] data)
        {
            int count = Devices?.Count ?? 0;
            if (count > MaxDevicesPerBlock) throw new InvalidOperationException("An ArtTodData block carries at most 200 UIDs.");
            WriteProtocol(data);
            data[12] = RdmVersion;
            data[13] = Port;
            data[20] = BindIndex;
            data[21] = Net;
            data[22] = Command;
            data[23] = Universe;
            BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(24), UIdTotal);
            data[26] = BlockCount;
            data[27] = (byte)count;
            for (int i = 0; i < count; i++) Devices[i].Write(data.AsSpan(28 + 6 * i));
        }
    }
}
