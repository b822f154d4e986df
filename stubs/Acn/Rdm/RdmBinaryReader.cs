// Stands in for the Acn library's RDM binary reader: network-order (big-endian) fields of an RDM message.
using System.Buffers.Binary;
using System.Text;

namespace Acn.Rdm
{
    public class RdmBinaryReader : BinaryReader
    {
        public RdmBinaryReader(Stream input) : base(input)
        {
        }

        public short ReadNetwork16()
        {
            return BinaryPrimitives.ReadInt16BigEndian(ReadExactly(2));
        }

        public int ReadNetwork32()
        {
            return BinaryPrimitives.ReadInt32BigEndian(ReadExactly(4));
        }

        public UId ReadUId()
        {
            return UId.Read(ReadExactly(6));
        }

        /// <summary>Reads a text field of the given length; RDM text is ASCII, not terminated, NULs dropped.</summary>
        public string ReadNetworkString(int length)
        {
            if (length <= 0) return "";
            byte[] b = ReadExactly(length);
            return Encoding.ASCII.GetString(b).TrimEnd('\0');
        }

        private byte[] ReadExactly(int count)
        {
            byte[] b = ReadBytes(count);
            if (b.Length != count) throw new EndOfStreamException();
            return b;
        }
    }
}
