// Stands in for the Acn library's registry that maps an RDM command class and parameter ID to a packet type.
namespace Acn.Rdm
{
    public static class RdmPacketFactory
    {
        private static readonly object s_lock = new object();
        private static readonly Dictionary<(RdmCommands, RdmParameters), Type> s_types = new Dictionary<(RdmCommands, RdmParameters), Type>();

        static RdmPacketFactory()
        {
            add(RdmCommands.GetRequest, RdmParameters.DeviceInfo, typeof(Packets.Product.DeviceInfo.Get));
            add(RdmCommands.GetResponse, RdmParameters.DeviceInfo, typeof(Packets.Product.DeviceInfo.GetReply));
            add(RdmCommands.GetRequest, RdmParameters.DeviceLabel, typeof(Packets.Product.DeviceLabel.Get));
            add(RdmCommands.GetResponse, RdmParameters.DeviceLabel, typeof(Packets.Product.DeviceLabel.GetReply));
            add(RdmCommands.GetRequest, RdmParameters.ManufacturerLabel, typeof(Packets.Product.ManufacturerLabel.Get));
            add(RdmCommands.GetResponse, RdmParameters.ManufacturerLabel, typeof(Packets.Product.ManufacturerLabel.GetReply));
            add(RdmCommands.GetRequest, RdmParameters.DeviceModelDescription, typeof(Packets.Product.DeviceModelDescription.Get));
            add(RdmCommands.GetResponse, RdmParameters.DeviceModelDescription, typeof(Packets.Product.DeviceModelDescription.GetReply));
            add(RdmCommands.GetRequest, RdmParameters.SoftwareVersionLabel, typeof(Packets.Product.SoftwareVersionLabel.Get));
            add(RdmCommands.GetResponse, RdmParameters.SoftwareVersionLabel, typeof(Packets.Product.SoftwareVersionLabel.GetReply));
            add(RdmCommands.GetRequest, RdmParameters.SupportedParameters, typeof(Packets.Parameters.SupportedParameters.Get));
            add(RdmCommands.GetResponse, RdmParameters.SupportedParameters, typeof(Packets.Parameters.SupportedParameters.GetReply));
            add(RdmCommands.GetRequest, RdmParameters.DmxStartAddress, typeof(Packets.DMX.DmxStartAddress.Get));
            add(RdmCommands.GetResponse, RdmParameters.DmxStartAddress, typeof(Packets.DMX.DmxStartAddress.GetReply));
            add(RdmCommands.SetRequest, RdmParameters.DmxStartAddress, typeof(Packets.DMX.DmxStartAddress.Set));
            add(RdmCommands.SetResponse, RdmParameters.DmxStartAddress, typeof(Packets.DMX.DmxStartAddress.SetReply));
            add(RdmCommands.GetResponse, RdmParameters.DmxPersonality, typeof(Packets.DMX.DmxPersonality.GetReply));
            add(RdmCommands.SetRequest, RdmParameters.IdentifyDevice, typeof(Packets.Control.IdentifyDevice.Set));
            add(RdmCommands.SetResponse, RdmParameters.IdentifyDevice, typeof(Packets.Control.IdentifyDevice.SetReply));
            add(RdmCommands.GetRequest, RdmParameters.SensorDefinition, typeof(Packets.Sensors.SensorDefinition.Get));
            add(RdmCommands.GetRequest, RdmParameters.SensorValue, typeof(Packets.Sensors.SensoreValue.Get));
        }

        /// <summary>Adds a packet type; a command and parameter already taken throw InvalidOperationException.</summary>
        public static void RegisterPacketType(RdmCommands command, RdmParameters parameterId, Type packetType)
        {
            if (packetType == null || !typeof(RdmPacket).IsAssignableFrom(packetType))
                throw new ArgumentException("The packet type must derive from RdmPacket.", nameof(packetType));
            lock (s_lock)
            {
                if (s_types.ContainsKey((command, parameterId)))
                    throw new InvalidOperationException("A packet type is already registered for " + command + " / " + parameterId + ".");
                s_types.Add((command, parameterId), packetType);
            }
        }

        internal static bool TryGetPacketType(RdmCommands command, RdmParameters parameterId, out Type packetType)
        {
            lock (s_lock) return s_types.TryGetValue((command, parameterId), out packetType);
        }

        private static void add(RdmCommands command, RdmParameters parameterId, Type packetType)
        {
            s_types.Add((command, parameterId), packetType);
        }
    }
}
