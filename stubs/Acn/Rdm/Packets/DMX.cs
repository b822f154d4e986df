// Stands in for the Acn library's RDM DMX setup parameters (ANSI E1.20 section 10.6: DMX_PERSONALITY, DMX_START_ADDRESS).
namespace Acn.Rdm.Packets.DMX.DmxPersonality
{
    public class GetReply : RdmResponsePacket
    {
        public GetReply() : base(RdmCommands.GetResponse, RdmParameters.DmxPersonality)
        {
        }

        public byte CurrentPersonalityIndex { get; set; }

        public byte PersonalityCount { get; set; }

        protected override void ReadData(RdmBinaryReader data)
        {
            CurrentPersonalityIndex = data.ReadByte();
            PersonalityCount = data.ReadByte();
        }

        protected override void WriteData(RdmBinaryWriter data)
        {
            data.WriteNetwork(CurrentPersonalityIndex);
            data.WriteNetwork(PersonalityCount);
        }
    }
}

namespace Acn.Rdm.Packets.DMX.DmxStartAddress
{
    public class Get : RdmRequestPacket
    {
        public Get() : base(RdmCommands.GetRequest, RdmParameters.DmxStartAddress)
        {
        }

        protected override void ReadData(RdmBinaryReader data)
        {
        }

        protected override void WriteData(RdmBinaryWriter data)
        {
        }
    }

    public class GetReply : RdmResponsePacket
    {
        public GetReply() : base(RdmCommands.GetResponse, RdmParameters.DmxStartAddress)
        {
        }

        /// <summary>1-512, or 0xFFFF for a device with no footprint.</summary>
        public short DmxAddress { get; set; }

        protected override void ReadData(RdmBinaryReader data)
        {
            DmxAddress = data.ReadNetwork16();
        }

        protected override void WriteData(RdmBinaryWriter data)
        {
            data.WriteNetwork(DmxAddress);
        }
    }

    public class Set : RdmRequestPacket
    {
        public Set() : base(RdmCommands.SetRequest, RdmParameters.DmxStartAddress)
        {
        }

        public short DmxAddress { get; set; }

        protected override void ReadData(RdmBinaryReader data)
        {
            DmxAddress = data.ReadNetwork16();
        }

        protected override void WriteData(RdmBinaryWriter data)
        {
            data.WriteNetwork(DmxAddress);
        }
    }

    public class SetReply : RdmResponsePacket
    {
        public SetReply() : base(RdmCommands.SetResponse, RdmParameters.DmxStartAddress)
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
