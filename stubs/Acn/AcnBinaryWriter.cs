// Stands in for the Acn library's big-endian binary writer used to serialize ACN packets.
using System.Buffers.Binary;
using System.Text;

namespace Acn.IO
{
    /// <summary>
    /// A BinaryWriter whose multi-byte values go out in network (big-endian) order, as ACN requires.
    /// </summary>
    public class AcnBinaryWriter : BinaryWriter
    {
        public AcnBinaryWriter(Stream output) : base(output)
        {
        }

        public void WriteOctet(short value)
        {
            Span<byte> b = stackalloc byte[2];
            BinaryPrimitives.WriteInt16BigEndian(b, value);
            Write(b);
        }

        public void WriteOctet(int value)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(b, value);
            Write(b);
        }

        public void WriteOctet(Guid value)
        {
            // The CID is an RFC 4122 UUID, sent in its big-endian byte order.
            Write(value.ToByteArray(true));
        }

        /// <summary>Writes text as a fixed-size, NUL-padded UTF-8 field.</summary>
        public void WriteUtf8String(string value, int size)
        {
            byte[] field = new byte[size];
            byte[] text = Encoding.UTF8.GetBytes(value ?? "");
            // The last byte stays NUL so the field is always terminated.
            Array.Copy(text, field, Math.Min(text.Length, size - 1));
            Write(field);
        }
    }
}
