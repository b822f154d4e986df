// Stands in for the Acn library's RDM product information parameters (ANSI E1.20 section 10.5: DEVICE_INFO, labels, descriptions).
namespace Acn.Rdm.Packets.Product
{
    /// <summary>Product categories of DEVICE_INFO (ANSI E1.20 table A-5).</summary>
    public enum ProductCategories : short
    {
        FixtureFixed = 0x0101,
    }

    /// <summary>RDM text fields are at most 32 characters.</summary>
    internal static class RdmText
    {
        internal const int MaxLength = 32;

        internal static string Clip(string value)
        {
            value ??= "";
            return value.Length > MaxLength ? value.Substring(0, MaxLength) : value;
        }
    }
}

namespace Acn.Rdm.Packets.Product.DeviceInfo
{
    public class Get : RdmRequestPacket
    {
        public Get() : base(RdmCommands.GetRequest, RdmParameters.DeviceInfo)
        {
        }

        protected override void ReadData(RdmBinaryReader data)
        {
        }

        protected override void WriteData(RdmBinaryWriter data)
        {
        }
    }

    /// <summary>The 19 bytes of DEVICE_INFO.</summary>
    public class GetReply : RdmResponsePacket
    {
        public GetReply() : base(RdmCommands.GetResponse, RdmParameters.DeviceInfo)
        {
        }

        /// <summary>0x0100 for E1.20 version 1.0.</summary>
        public short RdmProtocolVersion { get; set; }

        public short DeviceModelId { get; set; }

        public ProductCategories ProductCategory { get; set; }

        public int SoftwareVersionId { get; set; }

        public short DmxFootprint { get; set; }

        public byte DmxPersonality { get; set; }

        public byte DmxPersonalityCount { get; set; }

        public short DmxStartAddress { get; set; }

        public short SubDeviceCount { get; set; }

        public byte SensorCount { get; set; }

        protected override void ReadData(RdmBinaryReader data)
        {
            RdmProtocolVersion = data.ReadNetwork16();
            DeviceModelId = data.ReadNetwork16();
            ProductCategory = (ProductCategories)data.ReadNetwork16();
            SoftwareVersionId = data.ReadNetwork32();
            DmxFootprint = data.ReadNetwork16();
            DmxPersonality = data.ReadByte();
            DmxPersonalityCount = data.ReadByte();
            DmxStartAddress = data.ReadNetwork16();
            SubDeviceCount = data.ReadNetwork16();
            SensorCount = data.ReadByte();
        }

        protected override void WriteData(RdmBinaryWriter data)
        {
            data.WriteNetwork(RdmProtocolVersion);
            data.WriteNetwork(DeviceModelId);
            data.WriteNetwork((short)ProductCategory);
            data.WriteNetwork(SoftwareVersionId);
            data.WriteNetwork(DmxFootprint);
            data.WriteNetwork(DmxPersonality);
            data.WriteNetwork(DmxPersonalityCount);
            data.WriteNetwork(DmxStartAddress);
            data.WriteNetwork(SubDeviceCount);
            data.WriteNetwork(SensorCount);
        }
    }
}

namespace Acn.Rdm.Packets.Product.DeviceLabel
{
    public class Get : RdmRequestPacket
    {
        public Get() : base(RdmCommands.GetRequest, RdmParameters.DeviceLabel)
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
        public GetReply() : base(RdmCommands.GetResponse, RdmParameters.DeviceLabel)
        {
        }

        public string Label { get; set; }

        protected override void ReadData(RdmBinaryReader data)
        {
            Label = data.ReadNetworkString(Header.ParameterDataLength);
        }

        protected override void WriteData(RdmBinaryWriter data)
        {
            data.WriteNetwork(RdmText.Clip(Label));
        }
    }
}

namespace Acn.Rdm.Packets.Product.ManufacturerLabel
{
    public class Get : RdmRequestPacket
    {
        public Get() : base(RdmCommands.GetRequest, RdmParameters.ManufacturerLabel)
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
        public GetReply() : base(RdmCommands.GetResponse, RdmParameters.ManufacturerLabel)
        {
        }

        public string Label { get; set; }

        protected override void ReadData(RdmBinaryReader data)
        {
            Label = data.ReadNetworkString(Header.ParameterDataLength);
        }

        protected override void WriteData(RdmBinaryWriter data)
        {
            data.WriteNetwork(RdmText.Clip(Label));
        }
    }
}

namespace Acn.Rdm.Packets.Product.DeviceModelDescription
{
    public class Get : RdmRequestPacket
    {
        public Get() : base(RdmCommands.GetRequest, RdmParameters.DeviceModelDescription)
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
        public GetReply() : base(RdmCommands.GetResponse, RdmParameters.DeviceModelDescription)
        {
        }

        public string Description { get; set; }

        protected override void ReadData(RdmBinaryReader data)
        {
            Description = data.ReadNetworkString(Header.ParameterDataLength);
        }

        protected override void WriteData(RdmBinaryWriter data)
        {
            data.WriteNetwork(RdmText.Clip(Description));
        }
    }
}

namespace Acn.Rdm.Packets.Product.SoftwareVersionLabel
{
    public class Get : RdmRequestPacket
    {
        public Get() : base(RdmCommands.GetRequest, RdmParameters.SoftwareVersionLabel)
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
        public GetReply() : base(RdmCommands.GetResponse, RdmParameters.SoftwareVersionLabel)
        {
        }

        public string VersionLabel { get; set; }

        protected override void ReadData(RdmBinaryReader data)
        {
            VersionLabel = data.ReadNetworkString(Header.ParameterDataLength);
        }

        protected override void WriteData(RdmBinaryWriter data)
        {
            data.WriteNetwork(RdmText.Clip(VersionLabel));
        }
    }
}
