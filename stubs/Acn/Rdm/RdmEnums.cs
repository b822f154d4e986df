// Stands in for the Acn library's RDM command classes and parameter IDs (ANSI E1.20 tables ).
namespace Acn.Rdm
{
    /// <summary>The command class byte of an RDM message.</summary>
    public enum RdmCommands : byte
    {
        GetRequest = 0x20,
        GetResponse = 0x21,
        SetRequest = 0x30,
        SetResponse = 0x31,

        GetCommandResponse = GetResponse,
        SetCommand = SetRequest,
        SetCommandResponse = SetResponse,
    }

    /// <summary>The parameter IDs the program asks for or answers.</summary>
    public enum RdmParameters : ushort
    {
        SupportedParameters = 0x0050,
        DeviceInfo = 0x0060,
        DeviceModelDescription = 0x0080,
        ManufacturerLabel = 0x0081,
        DeviceLabel = 0x0082,
        SoftwareVersionLabel = 0x00C0,
        DmxPersonality = 0x00E0,
        DmxStartAddress = 0x00F0,
        SensorDefinition = 0x0200,
        SensorValue = 0x0201,
        IdentifyDevice = 0x1000,
    }
}
