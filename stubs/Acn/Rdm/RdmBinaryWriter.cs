// Stands in for the Acn library's RDM binary writer: network-order (big-endian) fields of an RDM message.
using System.Buffers.Binary;
using System.Text;

namespace Acn.Rdm
{
    public class RdmBinaryWriter : BinaryWriter
    {
        public RdmBinaryWriter(Stream output) : base(output)
        {
        }

        public void WriteNetwork(byte value)
        {
            Write(value);
        }

        public void WriteNetwork(short value)
        {
            Span<byte> b = stackalloc byte[2];
            BinaryPrimitives.WriteInt16BigEndian(b, value);
            Write(b);
        }

        public void WriteNetwork(int value)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(b, value);
            Write(b);
        }

        public void WriteNetwork(UId value)
        {
            Span<byte> b = stackalloc byte[6];
            (value ?? new UId(0, 0)).Write(b);
            Write(b);
        }

        /// <summary>Writes RDM text: ASCII, no length byte, no terminator.</summary>
        public void WriteNetwork(string value)
        {
            Write(Encoding.ASCII.GetBytes(value ?? ""));
        }
    }
}
