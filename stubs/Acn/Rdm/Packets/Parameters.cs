// Stands in for the Acn library's RDM SUPPORTED_PARAMETERS parameter (ANSI E1.20 section 10.4.1).
namespace Acn.Rdm.Packets.Parameters.SupportedParameters
{
    public class Get : RdmRequestPacket
    {
        public Get() : base(RdmCommands.GetRequest, RdmParameters.SupportedParameters)
        {
        }

        protected override void ReadData(RdmBinaryReader data)
        {
        }

        protected override void WriteData(RdmBinaryWriter data)
        {
        }
    }

    /// <summary>The parameter IDs beyond the required set, two bytes each.</summary>
    public class GetReply : RdmResponsePacket
    {
        public GetReply() : base(RdmCommands.GetResponse, RdmParameters.SupportedParameters)
        {
        }

        public List<RdmParameters> ParameterIds { get; set; } = new List<RdmParameters>();

        protected override void ReadData(RdmBinaryReader data)
        {
            ParameterIds = new List<RdmParameters>();
            for (int i = 0; i + 2 <= Header.ParameterDataLength; i += 2)
                ParameterIds.Add((RdmParameters)(ushort)data.ReadNetwork16());
        }

        protected override void WriteData(RdmBinaryWriter data)
        {
            foreach (RdmParameters p in ParameterIds)
                data.WriteNetwork((short)p);
        }
    }
}
