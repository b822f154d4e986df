// Stands in for the Acn library's RDM packet base: message framing, parameter-data dispatch and the E1.20 checksum.
using Acn.Rdm.Packets.Management;

namespace Acn.Rdm
{
    /// <summary>
    /// One RDM message: a header and the parameter data its type reads and writes.
    /// </summary>
    public abstract class RdmPacket
    {
        /// <summary>The DMX start code of RDM (SC_RDM) and the sub start code (SC_SUB_MESSAGE).</summary>
        internal const int StartCode = 0xCC;
        internal const int SubStartCode = 0x01;

        protected RdmPacket(RdmCommands command, RdmParameters parameterId)
        {
            Header = new RdmHeader { Command = command, ParameterId = parameterId };
        }

        public RdmHeader Header { get; private set; }

        protected abstract void ReadData(RdmBinaryReader data);

        protected abstract void WriteData(RdmBinaryWriter data);

        /// <summary>A packet of the given type around an already read header.</summary>
        public static RdmPacket Create(RdmHeader header, Type packetType)
        {
            RdmPacket packet = (RdmPacket)Activator.CreateInstance(packetType);
            packet.Header = header;
            return packet;
        }

        /// <summary>
        /// Reads one message from its message length byte on. NACK and ACK_TIMER responses become
        /// <see cref="RdmNack"/> and <see cref="RdmAckTimer"/>; other messages the type registered for their
        /// command and parameter. When the two checksum bytes follow the parameter data they must match.
        /// </summary>
        public static RdmPacket ReadPacket(RdmBinaryReader data)
        {
            RdmHeader header = new RdmHeader();
            header.ReadData(data);
            if (header.MessageLength != RdmHeader.Length + 2 + header.ParameterDataLength)
                throw new InvalidDataException("RDM message length " + header.MessageLength + " does not match its parameter data length " + header.ParameterDataLength + ".");

            byte[] parameterData = data.ReadBytes(header.ParameterDataLength);
            if (parameterData.Length != header.ParameterDataLength)
                throw new EndOfStreamException("RDM parameter data is shorter than its declared length.");

            Stream s = data.BaseStream;
            if (!s.CanSeek || s.Length - s.Position >= 2)
            {
                short checksum = data.ReadNetwork16();
                if (checksum != (short)(CalculateChecksum(headerBytes(header)) + CalculateChecksum(parameterData) + StartCode + SubStartCode))
                    throw new InvalidDataException("RDM checksum mismatch.");
            }

            Type type;
            bool isResponse = header.Command == RdmCommands.GetResponse || header.Command == RdmCommands.SetResponse;
            if (isResponse && header.PortOrResponseType == 2) type = typeof(RdmNack);
            else if (isResponse && header.PortOrResponseType == 1) type = typeof(RdmAckTimer);
            else if (!RdmPacketFactory.TryGetPacketType(header.Command, header.ParameterId, out type))
                throw new UnknownRdmPacketException(header.Command, header.ParameterId);

            RdmPacket packet = Create(header, type);
            packet.ReadData(new RdmBinaryReader(new MemoryStream(parameterData)));
            return packet;
        }

        /// <summary>
        /// Writes the header and parameter data (no start codes, no checksum); the message and parameter data
        /// lengths are set from what the packet writes.
        /// </summary>
        public static void WritePacket(RdmPacket packet, RdmBinaryWriter data)
        {
            MemoryStream pd = new MemoryStream();
            RdmBinaryWriter pdWriter = new RdmBinaryWriter(pd);
            packet.WriteData(pdWriter);
            pdWriter.Flush();
            if (pd.Length > 231) throw new InvalidOperationException("RDM parameter data is limited to 231 bytes.");

            packet.Header.ParameterDataLength = (byte)pd.Length;
            packet.Header.MessageLength = (byte)(RdmHeader.Length + 2 + pd.Length);
            packet.Header.WriteData(data);
            data.Write(pd.GetBuffer(), 0, (int)pd.Length);
            data.Flush();
        }

        /// <summary>The 16 bit additive checksum of E1.20: the sum of the bytes, modulo 0x10000.</summary>
        public static short CalculateChecksum(byte[] data)
        {
            int sum = 0;
            if (data != null)
                for (int i = 0; i < data.Length; i++) sum += data[i];
            return (short)sum;
        }

        private static byte[] headerBytes(RdmHeader header)
        {
            MemoryStream ms = new MemoryStream(RdmHeader.Length);
            RdmBinaryWriter w = new RdmBinaryWriter(ms);
            header.WriteData(w);
            w.Flush();
            return ms.ToArray();
        }
    }

    /// <summary>A request a controller sends; <see cref="PortId"/> goes into the header's port field.</summary>
    public abstract class RdmRequestPacket : RdmPacket
    {
        protected RdmRequestPacket(RdmCommands command, RdmParameters parameterId) : base(command, parameterId)
        {
        }

        public byte PortId { get; set; }
    }

    /// <summary>A responder's answer.</summary>
    public abstract class RdmResponsePacket : RdmPacket
    {
        protected RdmResponsePacket(RdmCommands command, RdmParameters parameterId) : base(command, parameterId)
        {
        }

        /// <summary>ACK_OVERFLOW: the data continues in the answer to the next request for it.</summary>
        public bool IsOverflow()
        {
            return Header.PortOrResponseType == 3;
        }
    }

    /// <summary>No packet type is known for the message's command and parameter.</summary>
    public class UnknownRdmPacketException : Exception
    {
        public UnknownRdmPacketException(RdmCommands command, RdmParameters parameterId)
            : base("No RDM packet type for command " + command + ", parameter 0x" + ((ushort)parameterId).ToString("X4") + ".")
        {
        }
    }
}
