// Stands in for the Acn library's RDM message header (ANSI E1.20 section 6.2, from message length to parameter data length).
namespace Acn.Rdm
{
    /// <summary>
    /// The 22 bytes of an RDM message after the start code and sub start code.
    /// </summary>
    public class RdmHeader
    {
        /// <summary>The header bytes as read and written here (start code and sub start code travel outside).</summary>
        internal const int Length = 22;

        /// <summary>Counts from the start code to the end of the parameter data: 24 + parameter data length.</summary>
        public byte MessageLength { get; set; }

        public UId DestinationId { get; set; } = new UId(0, 0);

        public UId SourceId { get; set; } = new UId(0, 0);

        public byte TransactionNumber { get; set; }

        /// <summary>The port ID in a request, the response type (0 ACK, 1 ACK_TIMER, 2 NACK_REASON, 3 ACK_OVERFLOW) in a response.</summary>
        public byte PortOrResponseType { get; set; }

        public byte MessageCount { get; set; }

        public short SubDevice { get; set; }

        public RdmCommands Command { get; set; }

        public RdmParameters ParameterId { get; set; }

        public byte ParameterDataLength { get; set; }

        public void ReadData(RdmBinaryReader data)
        {
            MessageLength = data.ReadByte();
            DestinationId = data.ReadUId();
            SourceId = data.ReadUId();
            TransactionNumber = data.ReadByte();
            PortOrResponseType = data.ReadByte();
            MessageCount = data.ReadByte();
            SubDevice = data.ReadNetwork16();
            Command = (RdmCommands)data.ReadByte();
            ParameterId = (RdmParameters)(ushort)data.ReadNetwork16();
            ParameterDataLength = data.ReadByte();
        }

        public void WriteData(RdmBinaryWriter data)
        {
            data.WriteNetwork(MessageLength);
            data.WriteNetwork(DestinationId);
            data.WriteNetwork(SourceId);
            data.WriteNetwork(TransactionNumber);
            data.WriteNetwork(PortOrResponseType);
            data.WriteNetwork(MessageCount);
            data.WriteNetwork(SubDevice);
            data.WriteNetwork((byte)Command);
            data.WriteNetwork((short)ParameterId);
            data.WriteNetwork(ParameterDataLength);
        }
    }
}
