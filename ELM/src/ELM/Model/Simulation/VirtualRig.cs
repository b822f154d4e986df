/*
 * Builds an in-memory simulated rig as a tree of gateways, ports, devices and sensors from three
 * counts and optional build options. Build runs one nested loop that hands out a universe per port
 * and a serial per device in creation order across the whole rig, so both counters keep running
 * across gateway boundaries. Sensors come either from a fixed set of three, when no options are
 * given, or from the descriptor list in the options, falling back to
 * VirtualSensorCatalog.Defaults. DeviceCount walks the finished tree.
 */
using System;
using System.Collections.Generic;

using ELM.Model.Devices;

namespace ELM.Model.Simulation
{
    public sealed class VirtualRig
    {
        // ESTA manufacturer id used for every simulated gateway and device.
        const ushort ESTA_SHORT = 0x7FF0;
        public bool ReplyLossActive { get; set; }
        public static VirtualRig Build(int gatewayCount, int portsPerGateway, int devicesPerPort)
        {
            return Build(
                gatewayCount,
                portsPerGateway,
                devicesPerPort,
                null);
        }
        // Build with explicit options. Null options give the legacy build: identity defaults + 3 sensors per device.
        public static VirtualRig Build(int gatewayCount, int portsPerGateway, int devicesPerPort, RigBuildOptions options)
        {
            // Negative counts are treated as zero rather than rejected; a gatewayCount of 0 gives
            // a rig with an empty Gateways list, and a zero port or device count gives gateways or
            // ports with nothing under them.
            if (gatewayCount < 0)
            {
                gatewayCount = 0;
            }
            if (portsPerGateway < 0)
            {
                portsPerGateway = 0;
            }
            if (devicesPerPort < 0)
            {
                devicesPerPort = 0;
            }
            VirtualRig rig = new VirtualRig();
            // Port counter shared by every gateway and never reset per gateway, so with 2 gateways
            // of 4 ports each the second gateway's ports get universes 4 to 7.
            int universe = 0;
            // Device serials start at 1 within the fixed ESTA short UID and then increase sequentially across the rig.
            uint serial = 1;
            // With options present, a null ModelName still falls back to the default name, but
            // ModelId is taken exactly as the options carry it.
            string modelName = options == null ? "ELM-VD100" : options.ModelName ?? "ELM-VD100";
            ushort modelId = options != null ? options.ModelId : (ushort)1;
            string manufacturerLabel = options == null ? "" : (options.ManufacturerLabel ?? "");
            bool legacyBuild = options == null;
            // Three sensor cases: null options use SeedSensors; options with a null Sensors list
            // use the catalog defaults; an empty non-null list gives devices with no sensors at
            // all.
            IReadOnlyList<VirtualSensorDescriptor> sensorCatalog = legacyBuild ? null : (options.Sensors ?? VirtualSensorCatalog.Defaults);
            for (int g = 0; g < gatewayCount; g++)
            {
                VirtualGateway gw = new VirtualGateway
                {
                    Ip = "10.66.0." + (g + 1),
                    LongName = "ELM-Gateway-" + g,
                    ShortName = "ELM-GW" + g,
                    BindIndex = (byte)(g + 1),
                    EstaCode = ESTA_SHORT,
                    Oem = ESTA_SHORT,
                    FirmwareVersion = "1.9.4.12",
                    Online = true
                };
                for (int p = 0; p < portsPerGateway; p++)
                {
                    // Universe keeps only the low 8 bits of the counter, so numbering wraps after
                    // 256 ports on net 0: the 300th port overall (counter 299) gets universe 43,
                    // the same as the 44th port.
                    VirtualPort port = new VirtualPort
                    {
                        Index = p + 1,
                        Net = 0,
                        Universe = universe & 255
                    };
                    universe++;
                    for (int d = 0; d < devicesPerPort; d++)
                    {
                        // Post-increment hands out the current serial and then advances it, so in
                        // a 2-gateway, 2-port, 3-device rig the devices carry serials 1 through 12
                        // in build order.
                        uint uid = serial++;
                        // Addresses step by the 3-channel footprint from 1 (1, 4, 7, ...); at d =
                        // 171 the value would be 514, so it and every later device on that port
                        // are held at 512.
                        int dmx = 1 + (d * 3);
                        if (dmx > 512)
                        {
                            dmx = 512;
                        }
                        VirtualDevice dev = new VirtualDevice(new RdmUid(ESTA_SHORT, uid))
                        {
                            Label = "Virtual-Device-" + uid,
                            ManufacturerLabel = manufacturerLabel,
                            ModelName = modelName,
                            ModelId = modelId,
                            DmxAddress = dmx,
                            Footprint = 3,
                            Personality = 1,
                            PersonalityCount = 1,
                            Online = true
                        };
                        if (legacyBuild)
                        {
                            SeedSensors(dev);
                        }
                        else if (sensorCatalog != null && sensorCatalog.Count > 0)
                        {
                            SeedSensorsFrom(dev, sensorCatalog);
                        }
                        port.Devices.Add(dev);
                    }
                    gw.Ports.Add(port);
                }
                rig.Gateways.Add(gw);
            }
            return rig;
        }
        /// <summary>
        /// Each descriptor becomes a sensor whose Number is its list index and whose starting Value
        /// is the descriptor's Nominal, so list order decides numbering; an index past 255 wraps
        /// when cast to byte.
        /// </summary>
        private static void SeedSensorsFrom(VirtualDevice device, IReadOnlyList<VirtualSensorDescriptor> chosen)
        {
            for (int i = 0; i < chosen.Count; i++)
            {
                VirtualSensorDescriptor descriptor = chosen[i];
                device.Sensors.Add(new VirtualSensor
                {
                    Number = (byte)i,
                    Name = descriptor.Name,
                    Type = descriptor.Type,
                    Unit = descriptor.Unit,
                    Value = descriptor.Nominal,
                    Min = descriptor.Min,
                    Max = descriptor.Max,
                    NormalMin = descriptor.NormalMin,
                    NormalMax = descriptor.NormalMax
                });
            }
        }
        public List<VirtualGateway> Gateways { get; } = new List<VirtualGateway>();
        /// <summary>
        /// Recounted on every read by walking each gateway's ports, so it reflects devices added to
        /// or removed from the lists after Build.
        /// </summary>
        public int DeviceCount
        {
            get
            {
                int c = 0;
                for (int g = 0; g < Gateways.Count; g++)
                {
                    VirtualGateway gw = Gateways[g];
                    for (int p = 0; p < gw.Ports.Count; p++)
                    {
                        c += gw.Ports[p].Devices.Count;
                    }
                }
                return c;
            }
        }
        public TimeSpan ReplyLatency { get; set; } = TimeSpan.Zero;
        /// <summary>
        /// Fixed set for the legacy build, numbered 0 to 2, with the same ranges, normal bands and
        /// starting values as the first three catalog entries; the first is named Temp rather than
        /// Temperature, and type and unit come from the SensorDefinition enums.
        /// </summary>
        static void SeedSensors(VirtualDevice device)
        {
            device.Sensors.Add(new VirtualSensor
            {
                Number = 0, Name = "Temp", Type = (byte)Acn.Rdm.Packets.Sensors.SensorDefinition.SensorTypes.Temperature,
                Unit = (byte)Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Centigrade,
                Value = 25, Min = 0, Max = 100, NormalMin = 15, NormalMax = 45
            });
            device.Sensors.Add(new VirtualSensor
            {
                Number = 1, Name = "Voltage", Type = (byte)Acn.Rdm.Packets.Sensors.SensorDefinition.SensorTypes.Voltage,
                Unit = (byte)Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.VoltsDC,
                Value = 230, Min = 0, Max = 300, NormalMin = 210, NormalMax = 250
            });
            device.Sensors.Add(new VirtualSensor
            {
                Number = 2, Name = "Current", Type = (byte)Acn.Rdm.Packets.Sensors.SensorDefinition.SensorTypes.Current,
                Unit = (byte)Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.AmpereDC,
                Value = 2, Min = 0, Max = 50, NormalMin = 0, NormalMax = 10
            });
        }
    }
}
