// Stands in for the Acn library's E1.31 (sACN) data packet: root, framing and DMP layers, written and parsed per ANSI E1.31.
using System.Buffers.Binary;
using System.Text;
using Acn.IO;

namespace Acn.Packets.sAcn
{
    /// <summary>
    /// An E1.31 data packet carrying the start code and slots of one universe.
    /// </summary>
    public class DmxPacket : AcnPacket
    {
        /// <summary>Root layer (38) + framing layer (77) + DMP header (10): where the property values start.</summary>
        internal const int HeaderLength = 125;

        public DmxPacket()
        {
            Root = new RootLayer(RootLayer.VectorData);
            Framing = new FramingLayer();
            Dmx = new DmxLayer();
        }

        public RootLayer Root { get; }

        public FramingLayer Framing { get; }

        public DmxLayer Dmx { get; }

        protected override void WriteData(AcnBinaryWriter data)
        {
            byte[] values = Dmx.Data ?? Array.Empty<byte>();
            int length = HeaderLength + values.Length;
            Root.Write(data, length);
            Framing.Write(data, length - RootLayer.Length);
            Dmx.Write(data, values);
        }

        /// <summary>
        /// Parses a received datagram. Null when it is not a well formed E1.31 data packet (a sync or discovery
        /// packet, a truncated one, or anything foreign).
        /// </summary>
        internal static DmxPacket TryRead(byte[] buffer, int length)
        {
            if (buffer == null || length < HeaderLength || length > buffer.Length) return null;
            ReadOnlySpan<byte> b = buffer.AsSpan(0, length);
            if (BinaryPrimitives.ReadInt16BigEndian(b) != 0x0010) return null;
            if (!b.Slice(4, 12).SequenceEqual(RootLayer.PacketIdentifier)) return null;
            if (BinaryPrimitives.ReadInt32BigEndian(b.Slice(18)) != RootLayer.VectorData) return null;
            if (BinaryPrimitives.ReadInt32BigEndian(b.Slice(40)) != FramingLayer.VectorData) return null;
            if (b[117] != DmxLayer.VectorSetProperty || b[118] != 0xA1) return null;
            int count = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(123));
            if (count > 513 || HeaderLength + count > length) return null;

            DmxPacket p = new DmxPacket();
            p.Root.SenderId = new Guid(b.Slice(22, 16), true);
            p.Framing.SourceName = Encoding.UTF8.GetString(b.Slice(44, 64)).TrimEnd('\0');
            p.Framing.Priority = b[108];
            p.Framing.SynchronizationUniverse = BinaryPrimitives.ReadInt16BigEndian(b.Slice(109));
            p.Framing.SequenceNumber = b[111];
            p.Framing.Options = b[112];
            p.Framing.Universe = BinaryPrimitives.ReadInt16BigEndian(b.Slice(113));
            p.Dmx.Data = b.Slice(HeaderLength, count).ToArray();
            return p;
        }
    }

    /// <summary>
    /// The E1.31 framing layer of a data packet: source name, priority, sync universe, sequence, options, universe.
    /// </summary>
    public class FramingLayer
    {
        /// <summary>VECTOR_E131_DATA_PACKET.</summary>
        internal const int VectorData = 0x00000002;

        public string SourceName { get; set; } = "";

        public short Universe { get; set; } = 1;

        /// <summary>0-200; 100 is the E1.31 default.</summary>
        public byte Priority { get; set; } = 100;

        public short SynchronizationUniverse { get; set; }

        public byte SequenceNumber { get; set; }

        /// <summary>Bit 7 preview data, bit 6 stream terminated, bit 5 force synchronization.</summary>
        public byte Options { get; set; }

        internal void Write(AcnBinaryWriter data, int length)
        {
            data.WriteOctet(RootLayer.FlagsAndLength(length));
            data.WriteOctet(VectorData);
            data.WriteUtf8String(SourceName, 64);
            data.Write(Priority);
            data.WriteOctet(SynchronizationUniverse);
            data.Write(SequenceNumber);
            data.Write(Options);
            data.WriteOctet(Universe);
        }
    }

    /// <summary>
    /// The DMP layer of a data packet; <see cref="Data"/> holds the start code followed by the slots.
    /// </summary>
    public class DmxLayer
    {
        /// <summary>VECTOR_DMP_SET_PROPERTY.</summary>
        internal const byte VectorSetProperty = 0x02;

        public byte[] Data { get; set; } = new byte[1];

        internal void Write(AcnBinaryWriter data, byte[] values)
        {
            data.WriteOctet(RootLayer.FlagsAndLength(10 + values.Length));
            data.Write(VectorSetProperty);
            data.Write((byte)0xA1);          // address type and data type
            data.WriteOctet((short)0x0000);  // first property address
            data.WriteOctet((short)0x0001);  // address increment
            data.WriteOctet((short)values.Length);
            data.Write(values);
        }
    }
}
