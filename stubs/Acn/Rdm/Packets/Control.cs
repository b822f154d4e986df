// Stands in for the Acn library's RDM IDENTIFY_DEVICE parameter (ANSI E1.20 section 10.11.1).
namespace Acn.Rdm.Packets.Control.IdentifyDevice
{
    public class Set : RdmRequestPacket
    {
        public Set() : base(RdmCommands.SetRequest, RdmParameters.IdentifyDevice)
        {
        }

        public bool IdentifyEnabled { get; set; }

        protected override void ReadData(RdmBinaryReader data)
        {
            IdentifyEnabled = data.ReadByte() != 0;
        }

        protected override void WriteData(RdmBinaryWriter data)
        {
            data.WriteNetwork((byte)(IdentifyEnabled ? 1 : 0));
        }
    }

    public class SetReply : RdmResponsePacket
    {
        public SetReply() : base(RdmCommands.SetResponse, RdmParameters.IdentifyDevice)
        {
        }

        protected override void ReadData(RdmBinaryReader data)
        {
        }

        protected override void WriteData(RdmBinaryWriter data)
        {
        }
    }
}
