using System;
using System.Collections.Generic;
using ELM.Model.Devices;

namespace ELM.Model.Simulation
{
    /// <summary>Mutable sensor on a virtual device. Override wins over the factory Value at response time.</summary>
    public sealed class VirtualSensor
    {
        public byte Number { get; set; }
        public byte Type { get; set; }
        public byte Unit { get; set; }
        /// <summary>Initial/factory sensor value; the base value when Override is null.</summary>
        public short Value { get; set; }
        public short Min { get; set; }
        public short Max { get; set; }
        public short NormalMin { get; set; }
        public short NormalMax { get; set; }
        public string Name { get; set; } = "";
        /// <summary>Optional override; when non-null, EffectiveValue returns this instead of Value.</summary>
        public short? Override { get; set; }

        /// <summary>The value a real device would report right now: Override wins, else base Value.</summary>
        public short EffectiveValue { get { return Override.HasValue ? Override.Value : Value; } }
    }

    /// <summary>One virtual device — the UID plus its full emulated descriptor set.</summary>
    public sealed class VirtualDevice
    {
        public VirtualDevice(RdmUid uid) { Uid = uid; }

        /// <summary>
        /// The UID is fixed at construction; the lookups find a device by comparing this value.
        /// </summary>
        public RdmUid Uid { get; }
        public string Label { get; set; } = "";
        /// <summary>RDM 0x0081 manufacturer label (distinct from MODEL_DESCRIPTION).</summary>
        public string ManufacturerLabel { get; set; } = "";
        /// <summary>RDM 0x0080 model description. Empty means no description response is sent during a sweep.</summary>
        public string ModelName { get; set; } = "";
        /// <summary>RDM 0x00C0 SoftwareVersionLabel.</summary>
        public string SoftwareVersionLabel { get; set; } = "";
        /// <summary>Model id, emitted as DeviceInfo's DeviceModelId.</summary>
        public ushort ModelId { get; set; }
        /// <summary>
        /// The DMX address is cast to short and the personality values to byte when sent, so values
        /// beyond those types wrap.
        /// </summary>
        public int DmxAddress { get; set; } = 1;
        public int Footprint { get; set; } = 3;
        public int Personality { get; set; } = 1;
        public int PersonalityCount { get; set; } = 1;
        public bool Online { get; set; } = true;
        /// <summary>RDM IDENTIFY_DEVICE state echo. Set when the controller writes the param.</summary>
        public bool Identifying { get; set; }
        public List<VirtualSensor> Sensors { get; } = new List<VirtualSensor>();
    }

    /// <summary>One DMX port on a gateway; each is its own Art-Net universe with its own UID set.</summary>
    public sealed class VirtualPort
    {
        /// <summary>
        /// Index is sent as the ToD Port byte, and Net and Universe are truncated to a byte in
        /// every packet.
        /// </summary>
        public int Index { get; set; }
        public int Net { get; set; }
        public int Universe { get; set; }
        public List<VirtualDevice> Devices { get; } = new List<VirtualDevice>();
    }

    /// <summary>One virtual Art-Net node. Key matches the gateway registry key so diagnostics flow through unchanged.</summary>
    public sealed class VirtualGateway
    {
        /// <summary>
        /// Ip serves as the gateway's identity for injection endpoints, batching and request
        /// matching, so it must be unique within a rig.
        /// </summary>
        public string Ip { get; set; } = "";
        public string ShortName { get; set; } = "";
        public string LongName { get; set; } = "";
        /// <summary>
        /// BuildPollReply does not read this property and always sends its own fixed EstaCode
        /// value.
        /// </summary>
        public ushort EstaCode { get; set; }
        public int Oem { get; set; }
        /// <summary>PollReply BindIndex (1-based) echoed back in the emulated PollReply.</summary>
        public byte BindIndex { get; set; } = 1;
        /// <summary>Firmware version string of the emulated node.</summary>
        public string FirmwareVersion { get; set; } = "";
        public bool Online { get; set; } = true;
        public List<VirtualPort> Ports { get; } = new List<VirtualPort>();

        /// <summary>Gateway registry key — the same the real discovery pipeline produces (Gateway.MakeKey).</summary>
        public string Key { get { return Devices.Gateway.MakeKey(Ip, LongName); } }
    }

    /// <summary>
    /// Optional inputs for building a configured virtual rig.
    /// </summary>
    public sealed class RigBuildOptions
    {
        public IReadOnlyList<VirtualSensorDescriptor> Sensors { get; set; }
        /// <summary>Manufacturer label emitted by each device.</summary>
        public string ManufacturerLabel { get; set; }
        /// <summary>Model description emitted by each device.</summary>
        public string ModelName { get; set; }
        /// <summary>E1.20 manufacturer-scoped model ID; emitted into DeviceInfo.DeviceModelId.</summary>
        public ushort ModelId { get; set; }
    }
}
