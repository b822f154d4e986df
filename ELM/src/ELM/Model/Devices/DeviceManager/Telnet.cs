namespace ELM.Model.Devices.DeviceManager
{
    /// <summary>
    /// Names of the gateway commands the portal sends through the driver's command call.
    /// </summary>
    public static class Telnet
    {
        public static class Command
        {
            /// <summary>Resets the gateway's active link so it takes its outputs back.</summary>
            public const string SetGatewayActiveMode = "SetGatewayActiveMode";
        }
    }
}
