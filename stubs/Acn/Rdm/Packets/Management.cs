// Stands in for the Acn library's RDM control responses: NACK_REASON and ACK_TIMER (ANSI E1.20 section 6.3.1, table A-17).
namespace Acn.Rdm.Packets.Management
{
    /// <summary>The reason a responder gives with a NACK_REASON response.</summary>
    public enum NackReason : ushort
    {
        UnknownPid = 0x0000,
        FormatError = 0x0001,
        HardwareFault = 0x0002,
        ProxyReject = 0x0003,
        WriteProtect = 0x0004,
        UnsupportedCommandClass = 0x0005,
        DataOutOfRange = 0x0006,
        BufferFull = 0x0007,
        PacketSizeUnsupported = 0x0008,
        SubDeviceOutOfRange = 0x0009,
        ProxyBufferFull = 0x000A,
    }

    /// <summary>A response of type NACK_REASON: the request was refused for <see cref="Reason"/>.</summary>
    public class RdmNack : RdmResponsePacket
    {
        public RdmNack() : base(RdmCommands.GetResponse, 0)
        {
        }

        public NackReason Reason { get; set; }

        protected override void ReadData(RdmBinaryReader data)
        {
            Reason = (NackReason)(ushort)data.ReadNetwork16();
        }

        protected override void WriteData(RdmBinaryWriter data)
        {
            data.WriteNetwork((short)Reason);
        }
    }

    /// <summary>A response of type ACK_TIMER: ask again after the estimated time, in tenths of a second.</summary>
    public class RdmAckTimer : RdmResponsePacket
    {
        public RdmAckTimer() : base(RdmCommands.GetResponse, 0)
        {
        }

        public short EstimatedResponseTime { get; set; }

        protected override void ReadData(RdmBinaryReader data)
        {
            EstimatedResponseTime = data.ReadNetwork16();
        }

        protected override void WriteData(RdmBinaryWriter data)
        {
            data.WriteNetwork(EstimatedResponseTime);
        }
    }
}
