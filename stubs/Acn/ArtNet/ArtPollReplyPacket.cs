// Stands in for the Acn library's ArtPollReply packet (Art-Net 4, OpCode 0x2100): a node's identity and ports.
using System.Buffers.Binary;

namespace Acn.ArtNet.Packets
{
    /// <summary>Status1 bits of an ArtPollReply.</summary>
    [Flags]
    public enum PollReplyStatus : byte
    {
        None = 0x00,
        UbeaPresent = 0x01,
        RdmCapable = 0x02,
        RomBoot = 0x04,
    }

    /// <summary>
    /// ArtPollReply, 239 bytes: address, port, firmware, switches, OEM, status, ESTA code, names, node report,
    /// port descriptions, style, MAC, bind address and index, Status2.
    /// </summary>
    public class ArtPollReplyPacket : ArtNetPacket
    {
        public ArtPollReplyPacket() : base(ArtNetOpCodes.PollReply)
        {
        }

        public byte[] IpAddress { get; set; } = new byte[4];

        /// <summary>Always 0x1936; the one Art-Net field sent low byte first besides the OpCode.</summary>
        public short Port { get; set; } = 0x1936;

        public short FirmwareVersion { get; set; }

        public byte SubSwitch { get; set; }

        public short Oem { get; set; }

        public PollReplyStatus Status { get; set; }

        public short EstaCode { get; set; }

        public string ShortName { get; set; } = "";

        public string LongName { get; set; } = "";

        public string NodeReport { get; set; } = "";

        public short PortCount { get; set; }

        public byte[] PortTypes { get; set; } = new byte[4];

        public byte[] GoodInput { get; set; } = new byte[4];

        public byte[] GoodOutput { get; set; } = new byte[4];

        public byte[] SwIn { get; set; } = new byte[4];

        public byte[] SwOut { get; set; } = new byte[4];

        /// <summary>0 StNode: a DMX to / from Art-Net device.</summary>
        public byte Style { get; set; }

        public byte[] MacAddress { get; set; } = new byte[6];

        public byte[] BindIpAddress { get; set; } = new byte[4];

        public byte BindIndex { get; set; }

        public byte Status2 { get; set; }

        protected override int MinimumLength => 207;

        protected override int Length => 239;

        protected override void ReadData(ReadOnlySpan<byte> data)
        {
            IpAddress = data.Slice(10, 4).ToArray();
            Port = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(14));
            FirmwareVersion = BinaryPrimitives.ReadInt16BigEndian(data.Slice(16));
            SubSwitch = data[19];
            Oem = BinaryPrimitives.ReadInt16BigEndian(data.Slice(20));
            Status = (PollReplyStatus)data[23];
            EstaCode = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(24));
            ShortName = ReadString(data, 26, 18);
            LongName = ReadString(data, 44, 64);
            NodeReport = ReadString(data, 108, 64);
            PortCount = BinaryPrimitives.ReadInt16BigEndian(data.Slice(172));
            PortTypes = data.Slice(174, 4).ToArray();
            GoodInput = data.Slice(178, 4).ToArray();
            GoodOutput = data.Slice(182, 4).ToArray();
            SwIn = data.Slice(186, 4).ToArray();
            SwOut = data.Slice(190, 4).ToArray();
            Style = data[200];
            MacAddress = data.Slice(201, 6).ToArray();
            // Bind address, index and Status2 came with later revisions; older nodes stop before them.
            if (data.Length >= 213)
            {
                BindIpAddress = data.Slice(207, 4).ToArray();
                BindIndex = data[211];
                Status2 = data[212];
            }
        }

        protected override void WriteData(byte[] data)
        {
            Copy(IpAddress, data, 10, 4);
            BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(14), Port);
            BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(16), FirmwareVersion);
            data[19] = SubSwitch;
            BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(20), Oem);
            data[23] = (byte)Status;
            // EstaManLo comes first.
            BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(24), EstaCode);
            WriteString(data, 26, 18, ShortName);
            WriteString(data, 44, 64, LongName);
            WriteString(data, 108, 64, NodeReport);
            BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(172), PortCount);
            Copy(PortTypes, data, 174, 4);
            Copy(GoodInput, data, 178, 4);
            Copy(GoodOutput, data, 182, 4);
            Copy(SwIn, data, 186, 4);
            Copy(SwOut, data, 190, 4);
            data[200] = Style;
            Copy(MacAddress, data, 201, 6);
            Copy(BindIpAddress, data, 207, 4);
            data[211] = BindIndex;
            data[212] = Status2;
        }
    }
}
