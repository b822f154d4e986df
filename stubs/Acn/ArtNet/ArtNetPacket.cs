// Stands in for the Acn library's Art-Net packet base: the "Art-Net" header, OpCode dispatch and serialization (Art-Net 4).
using System.Buffers.Binary;
using System.Text;
using Acn.ArtNet.IO;

namespace Acn.ArtNet.Packets
{
    /// <summary>Art-Net OpCodes of the packets this library reads and writes.</summary>
    public enum ArtNetOpCodes : ushort
    {
        PollReply = 0x2100,
        TodRequest = 0x8000,
        TodData = 0x8100,
        TodControl = 0x8200,
        Rdm = 0x8300,
    }

    /// <summary>
    /// An Art-Net packet: the 8 byte ID "Art-Net\0", the OpCode (low byte first) and, for most packets,
    /// the protocol version (high byte first).
    /// </summary>
    public abstract class ArtNetPacket
    {
        /// <summary>Art-Net protocol revision 14.</summary>
        public const short Protocol = 14;

        internal static readonly byte[] Id = Encoding.ASCII.GetBytes("Art-Net\0");

        protected ArtNetPacket(ArtNetOpCodes opCode)
        {
            OpCode = opCode;
        }

        public ArtNetOpCodes OpCode { get; }

        /// <summary>
        /// Decodes a received datagram. Null for anything that is not Art-Net or whose OpCode this library does
        /// not read; throws <see cref="InvalidDataException"/> for a known packet that is too short.
        /// </summary>
        public static ArtNetPacket Create(ArtNetRecieveData data)
        {
            if (data == null || data.buffer == null) return null;
            int length = Math.Min(data.DataLength, data.buffer.Length);
            if (length < 10) return null;
            ReadOnlySpan<byte> b = data.buffer.AsSpan(0, length);
            if (!b.Slice(0, 8).SequenceEqual(Id)) return null;

            ArtNetPacket packet;
            switch ((ArtNetOpCodes)BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(8)))
            {
                case ArtNetOpCodes.PollReply: packet = new ArtPollReplyPacket(); break;
                case ArtNetOpCodes.TodRequest: packet = new ArtTodRequestPacket(); break;
                case ArtNetOpCodes.TodData: packet = new ArtTodDataPacket(); break;
                case ArtNetOpCodes.TodControl: packet = new ArtTodControlPacket(); break;
                case ArtNetOpCodes.Rdm: packet = new ArtRdmPacket(); break;
                default: return null;
            }
            if (length < packet.MinimumLength) throw new InvalidDataException("Art-Net packet " + packet.OpCode + " is too short: " + length + " bytes.");
            packet.ReadData(b);
            return packet;
        }

        /// <summary>The packet as it goes on the wire.</summary>
        public byte[] ToArray()
        {
            byte[] b = new byte[Length];
            Id.CopyTo(b, 0);
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(8), (ushort)OpCode);
            WriteData(b);
            return b;
        }

        /// <summary>The fewest bytes a received packet of this kind must have.</summary>
        protected abstract int MinimumLength { get; }

        /// <summary>The length of the packet as written.</summary>
        protected abstract int Length { get; }

        protected abstract void ReadData(ReadOnlySpan<byte> data);

        /// <summary>Fills everything after the ID and OpCode.</summary>
        protected abstract void WriteData(byte[] data);

        /// <summary>Writes ProtVerHi/ProtVerLo at bytes 10 and 11.</summary>
        protected static void WriteProtocol(byte[] data)
        {
            BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(10), Protocol);
        }

        protected static void WriteString(byte[] data, int offset, int size, string value)
        {
            byte[] text = Encoding.ASCII.GetBytes(value ?? "");
            // The field is NUL terminated, so at most size - 1 characters go in.
            Array.Copy(text, 0, data, offset, Math.Min(text.Length, size - 1));
        }

        protected static string ReadString(ReadOnlySpan<byte> data, int offset, int size)
        {
            ReadOnlySpan<byte> field = data.Slice(offset, size);
            int end = field.IndexOf((byte)0);
            return Encoding.ASCII.GetString(end < 0 ? field : field.Slice(0, end));
        }

        protected static void Copy(byte[] source, byte[] data, int offset, int size)
        {
            if (source != null) Array.Copy(source, 0, data, offset, Math.Min(source.Length, size));
        }
    }
}
