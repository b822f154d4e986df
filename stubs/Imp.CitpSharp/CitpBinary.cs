// Stands in for CitpSharp's CITP wire coding: little-endian fields, ucs1/ucs2 strings, cookies and the 20 byte CITP header.
using System.Buffers.Binary;
using System.Text;

namespace Imp.CitpSharp
{
    /// <summary>Writes one CITP message; <see cref="ToArray"/> fills in the header's message size.</summary>
    internal sealed class CitpWriter
    {
        private readonly MemoryStream m_stream = new MemoryStream();
        private readonly BinaryWriter m_writer;

        /// <summary>Starts a message with the CITP header and the layer's content type.</summary>
        public CitpWriter(string layerCookie)
        {
            m_writer = new BinaryWriter(m_stream);
            Cookie("CITP");
            m_writer.Write((byte)1);       // CITP version 1.0
            m_writer.Write((byte)0);
            m_writer.Write((ushort)0);     // request index
            m_writer.Write(0u);            // message size, set by ToArray
            m_writer.Write((ushort)1);     // message part count
            m_writer.Write((ushort)0);     // message part
            Cookie(layerCookie);
        }

        public void U8(int v) => m_writer.Write((byte)v);
        public void U16(int v) => m_writer.Write((ushort)v);
        public void U32(uint v) => m_writer.Write(v);
        public void U64(ulong v) => m_writer.Write(v);
        public void Bytes(byte[] v) => m_writer.Write(v);

        public void Cookie(string cookie) => m_writer.Write(Encoding.ASCII.GetBytes(cookie));

        /// <summary>A NUL terminated 8 bit string.</summary>
        public void Ucs1(string s)
        {
            m_writer.Write(Encoding.ASCII.GetBytes(s ?? ""));
            m_writer.Write((byte)0);
        }

        /// <summary>A NUL terminated UTF-16 (little-endian) string.</summary>
        public void Ucs2(string s)
        {
            m_writer.Write(Encoding.Unicode.GetBytes(s ?? ""));
            m_writer.Write((ushort)0);
        }

        public void LibraryId(MsexLibraryId id)
        {
            U8(id.Level); U8(id.SubLevel1); U8(id.SubLevel2); U8(id.SubLevel3);
        }

        public byte[] ToArray()
        {
            m_writer.Flush();
            byte[] b = m_stream.ToArray();
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(8), (uint)b.Length);
            return b;
        }
    }

    /// <summary>Reads the fields of one received CITP message body.</summary>
    internal sealed class CitpReader
    {
        private readonly byte[] m_data;
        private int m_offset;

        public CitpReader(byte[] data, int offset)
        {
            m_data = data;
            m_offset = offset;
        }

        public bool AtEnd => m_offset >= m_data.Length;

        public byte U8()
        {
            need(1);
            return m_data[m_offset++];
        }

        public ushort U16()
        {
            need(2);
            ushort v = BinaryPrimitives.ReadUInt16LittleEndian(m_data.AsSpan(m_offset));
            m_offset += 2;
            return v;
        }

        public string Cookie()
        {
            need(4);
            string s = Encoding.ASCII.GetString(m_data, m_offset, 4);
            m_offset += 4;
            return s;
        }

        public MsexLibraryId LibraryId()
        {
            need(4);
            var id = new MsexLibraryId(m_data[m_offset], m_data[m_offset + 1], m_data[m_offset + 2], m_data[m_offset + 3]);
            m_offset += 4;
            return id;
        }

        public List<byte> U8List(int count)
        {
            need(count);
            var list = new List<byte>(m_data.AsSpan(m_offset, count).ToArray());
            m_offset += count;
            return list;
        }

        private void need(int n)
        {
            if (m_offset + n > m_data.Length) throw new InvalidDataException("CITP message is shorter than its fields.");
        }
    }
}
