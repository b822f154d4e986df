// Stands in for the Acn library's E1.31 root layer (ANSI E1.31 section 5: preamble, ACN packet identifier, vector, CID).
using Acn.IO;

namespace Acn.Packets.sAcn
{
    /// <summary>
    /// The root layer every E1.31 packet starts with; the CID names the sender.
    /// </summary>
    public class RootLayer
    {
        /// <summary>VECTOR_ROOT_E131_DATA.</summary>
        internal const int VectorData = 0x00000004;
        /// <summary>VECTOR_ROOT_E131_EXTENDED, carried by synchronization packets.</summary>
        internal const int VectorExtended = 0x00000008;
        /// <summary>Preamble (4) + packet identifier (12) + flags/length (2) + vector (4) + CID (16).</summary>
        internal const int Length = 38;

        internal static readonly byte[] PacketIdentifier = { 0x41, 0x53, 0x43, 0x2D, 0x45, 0x31, 0x2E, 0x31, 0x37, 0x00, 0x00, 0x00 };

        public RootLayer(int vector)
        {
            Vector = vector;
        }

        public int Vector { get; set; }

        public Guid SenderId { get; set; }

        internal void Write(AcnBinaryWriter data, int packetLength)
        {
            data.WriteOctet((short)0x0010);   // preamble size
            data.WriteOctet((short)0x0000);   // post-amble size
            data.Write(PacketIdentifier);
            data.WriteOctet(FlagsAndLength(packetLength - 16));
            data.WriteOctet(Vector);
            data.WriteOctet(SenderId);
        }

        /// <summary>The PDU flags (0x7) in the top nibble and the 12 bit PDU length below.</summary>
        internal static short FlagsAndLength(int length)
        {
            return (short)(0x7000 | (length & 0x0FFF));
        }
    }
}
