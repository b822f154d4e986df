/*
 * Simulates a rig of Art-Net gateways and RDM devices held in a VirtualRig model, by building
 * ArtPollReply, ArtTodData and ArtRdm datagrams from it and injecting each into an ArtnetServer as
 * if it came from that gateway's IP on port 6454. SimulateSweep and SimulateSweepDelta run
 * discovery, then ToD, then RDM replies under one lock. While a BatchIngestHook is set, the ToD
 * and RDM replies are grouped per gateway IP and passed to the hook at the end of the sweep.
 * Captured outgoing requests reach OnRequestCaptured, which parses them and answers ToD requests
 * and RDM Set/Get requests straight into the server. The public setters change the rig at run time
 * by toggling gateways or devices offline, overriding sensor values and suppressing replies.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Acn.ArtNet.IO;
using Acn.ArtNet.Packets;
using Acn.Rdm;
using Acn.Rdm.Packets.Control.IdentifyDevice;
using Acn.Rdm.Packets.DMX.DmxPersonality;
using Acn.Rdm.Packets.DMX.DmxStartAddress;
using Acn.Rdm.Packets.Parameters.SupportedParameters;
using Acn.Rdm.Packets.Product.DeviceInfo;
using Acn.Rdm.Packets.Product.DeviceLabel;
using Acn.Rdm.Packets.Product.DeviceModelDescription;
using Acn.Rdm.Packets.Product.ManufacturerLabel;
using Acn.Rdm.Packets.Product.SoftwareVersionLabel;
using ELM.Model.Artnet;
using ELM.Model.Devices;

namespace ELM.Model.Simulation
{
    /// <summary>
    /// Holds one rig and one target server at a time; LoadRig and RebindServer swap either without
    /// rebuilding the simulator.
    /// </summary>
    public sealed class ArtnetRigSimulator
    {
        /// <summary>
        /// Used both as the source port of every injected datagram (endpointFor) and as the Port
        /// field announced in each PollReply.
        /// </summary>
        private const int ArtnetPort = 6454;

        /// <summary>
        /// Not readonly, because RebindServer can replace it after construction.
        /// </summary>
        private ArtnetServer m_server;

        /// <summary>
        /// Serialises SimulateSweep and SimulateSweepDelta, so that m_batching, m_batchBuffer and
        /// m_fullSweepDone are touched by one sweep at a time.
        /// </summary>
        private readonly object m_sweepLock = new object();

        /// <summary>True once the cold-enumeration full sweep has run; switches the delta path to live values only.</summary>
        private bool m_fullSweepDone;

        /// <summary>
        /// When non-null, the simulator batches each sweep's inbound packets
        /// per destination endpoint and hands the batch here instead of
        /// injecting them into the server one by one. Null for standalone use.
        /// </summary>
        public Action<List<byte[]>, IPEndPoint> BatchIngestHook { get; set; }

        /// <summary>The datagrams captured while batching, keyed by gateway IP.</summary>
        private Dictionary<string, KeyValuePair<IPEndPoint, List<byte[]>>> m_batchBuffer;

        /// <summary>True while packets are being buffered for one batch ingestion.</summary>
        private bool m_batching;

        /// <summary>
        /// Requires a server and starts with a new, default-constructed rig, so Rig is set before
        /// any LoadRig call.
        /// </summary>
        public ArtnetRigSimulator(ArtnetServer server)
        {
            if (server == null) throw new ArgumentNullException(nameof(server));
            m_server = server;
            // Called here so it runs before this instance builds or parses any packet.
            RdmInterop.EnsureSensorPacketsRegistered();
            Rig = new VirtualRig();
        }

        public VirtualRig Rig { get; private set; }

        /// <summary>Replace the rig the simulator serves; the next delta sweep runs a full sweep again.</summary>
        public void LoadRig(VirtualRig rig)
        {
            if (rig == null) throw new ArgumentNullException(nameof(rig));
            Rig = rig;
            // Clearing the flag makes the next SimulateSweepDelta send the full device-info set
            // again, which the new rig's devices need for cold enumeration.
            m_fullSweepDone = false;
        }

        /// <summary>
        /// Re-points the simulator at a fresh <see cref="ArtnetServer"/>, so the replies it
        /// produces go into the new server rather than the old closed one.
        /// </summary>
        public void RebindServer(ArtnetServer server)
        {
            // A null argument is ignored, and the simulator keeps injecting into the previous
            // server.
            if (server != null)
                m_server = server;
        }

        /// <summary>Emulates RootDeviceDiscovery: a PollReply per online gateway.</summary>
        public void SimulateDiscovery()
        {
            // Reads Rig once into a local so that the whole loop works on one rig, even if LoadRig
            // replaces it meanwhile.
            VirtualRig rig = Rig;
            if (rig == null) return;
            for (int g = 0; g < rig.Gateways.Count; g++)
            {
                VirtualGateway gw = rig.Gateways[g];
                if (!gw.Online) continue;
                // PollReplies go straight to the server even during a batched sweep, so they are
                // ingested before the ToD and RDM batch is flushed at the end of the sweep.
                InjectThroughServer(gw, BuildPollReply(gw));
            }
        }

        /// <summary>Emulates TodFlush: a TodData per (gateway, port), carrying that port's UIDs.</summary>
        public void SimulateTods()
        {
            VirtualRig rig = Rig;
            if (rig == null) return;
            for (int g = 0; g < rig.Gateways.Count; g++)
            {
                VirtualGateway gw = rig.Gateways[g];
                // Offline gateways are not skipped here. BuildTodData gets their Online flag and
                // sends an empty UID list for each of their ports.
                for (int p = 0; p < gw.Ports.Count; p++)
                    InjectFrom(gw, BuildTodData(gw.Ports[p], gw.Online));
            }
        }

        /// <summary>Emulates ResponseListener answering a discovery sweep: the RDM frames a device
        /// returns while being enumerated (device info, labels, start address, personality, sensor
        /// descriptors, …). Skipped while reply loss is injected.</summary>
        public void SimulateRdmResponses()
        {
            VirtualRig rig = Rig;
            if (rig == null) return;
            // While reply loss is on, no RDM frames are sent at all, but discovery and ToD still
            // run.
            if (rig.ReplyLossActive) return;
            for (int g = 0; g < rig.Gateways.Count; g++)
            {
                VirtualGateway gw = rig.Gateways[g];
                if (!gw.Online) continue;
                for (int p = 0; p < gw.Ports.Count; p++)
                {
                    VirtualPort port = gw.Ports[p];
                    for (int d = 0; d < port.Devices.Count; d++)
                    {
                        VirtualDevice device = port.Devices[d];
                        // Offline devices are skipped here, and BuildTodData also drops them from
                        // the ToD.
                        if (!device.Online) continue;
                        foreach (byte[] packet in BuildRdmResponses(port, device))
                            InjectFrom(gw, packet);
                    }
                }
            }
        }

        /// <summary>Emulates a value-dwell response: current + Min/Max/Recorded for every sensor of
        /// every online device, using override-or-base. Cheap enough for per-cycle use.</summary>
        public void SimulateSensorValues()
        {
            VirtualRig rig = Rig;
            if (rig == null) return;
            if (rig.ReplyLossActive) return;
            for (int g = 0; g < rig.Gateways.Count; g++)
            {
                VirtualGateway gw = rig.Gateways[g];
                if (!gw.Online) continue;
                for (int p = 0; p < gw.Ports.Count; p++)
                {
                    VirtualPort port = gw.Ports[p];
                    for (int d = 0; d < port.Devices.Count; d++)
                    {
                        VirtualDevice device = port.Devices[d];
                        if (!device.Online) continue;
                        for (int s = 0; s < device.Sensors.Count; s++)
                        {
                            VirtualSensor sensor = device.Sensors[s];
                            // Each sensor's response is a separate ArtRdm packet. PresentValue is
                            // the override when one is set, Min and Max are reused as the lowest
                            // and highest values, and RecordedValue is always 0.
                            ElmSensorValueResponse r = new ElmSensorValueResponse
                            {
                                SensorNumber = sensor.Number,
                                PresentValue = sensor.EffectiveValue,
                                MinValue = sensor.Min,
                                MaxValue = sensor.Max,
                                RecordedValue = 0
                            };
                            InjectFrom(gw, BuildRdmPacket(r, device.Uid, port));
                        }
                    }
                }
            }
        }

        /// <summary>Full refresh: discovery + ToD + device-info responses. The timer
        /// path calls <see cref="SimulateSweepDelta"/>.</summary>
        public void SimulateSweep()
        {
            // flushBatch runs in finally, so the packets buffered so far are still delivered and
            // m_batching is cleared even if one step throws.
            lock (m_sweepLock)
            {
                beginBatch();
                try { SimulateDiscovery(); SimulateTods(); SimulateRdmResponses(); }
                finally { flushBatch(); }
            }
        }

        /// <summary>
        /// Timer-path refresh. The first call after a rig load runs the FULL sweep
        /// (SimulateRdmResponses) — cold enumeration needs the device-info responses. Every
        /// later call sends only the cheap per-device value-dwell responses.
        /// </summary>
        public void SimulateSweepDelta()
        {
            lock (m_sweepLock)
            {
                // Captured before any step runs, so a cold sweep is decided once per call.
                bool cold = !m_fullSweepDone;
                beginBatch();
                try
                {
                    SimulateDiscovery();
                    SimulateTods();
                    // After the first call for a rig, later calls send only sensor values. Label,
                    // address or personality changes are then seen only through Get requests or a
                    // full SimulateSweep.
                    if (cold) { SimulateRdmResponses(); m_fullSweepDone = true; }
                    else SimulateSensorValues();
                }
                finally { flushBatch(); }
            }
        }

        /// <summary>Request hook: answers a TodRequest / TodControl with that gateway's ToD, and ArtRdm Set/Get requests.</summary>
        public void OnRequestCaptured(byte[] artnetRequest, IPEndPoint dest)
        {
            // Anything shorter than the 12-byte Art-Net header is dropped without parsing.
            if (artnetRequest == null || artnetRequest.Length < 12) return;   // Art-Net header = 12 bytes
            if (Rig == null) return;
            // Parse once, dispatch on type.
            ArtNetPacket parsed;
            // Any exception from parsing is treated as an unknown packet and the request is
            // dropped.
            try { parsed = ArtNetPacket.Create(new ArtNetRecieveData { buffer = artnetRequest, DataLength = artnetRequest.Length }); }
            catch { return; }
            if (parsed == null) return;
            // An ArtRdm packet is first tried as a Set. Only when RespondRdmSet returns false (not
            // a Set request, or an unhandled parameter) is it handled as a Get.
            if (parsed is ArtTodRequestPacket || parsed is ArtTodControlPacket) RespondTodRequest(dest);
            else if (parsed is ArtRdmPacket rdm) { if (!RespondRdmSet(rdm)) RespondRdmGet(rdm); }
        }

        private bool RespondRdmSet(ArtRdmPacket packet)
        {
            // Returning false here lets OnRequestCaptured pass the packet on to the Get path.
            if (packet.RdmData == null || packet.RdmData.Length == 0) return false;
            VirtualRig rig = Rig;
            if (rig == null) return false;
            RdmUid uid; RdmParameters param; int value;
            // TryParseSet accepts only SetRequest commands for IdentifyDevice or DmxStartAddress.
            // Anything else falls through to the Get path.
            if (!TryParseSet(packet.RdmData, out uid, out param, out value)) return false;
            // Returning true stops the Get path from answering the same packet, so the Set is lost
            // entirely.
            if (rig.ReplyLossActive) return true;          // swallow the request — simulate loss, parsed but not answered
            for (int g = 0; g < rig.Gateways.Count; g++)
            {
                VirtualGateway gw = rig.Gateways[g]; if (!gw.Online) continue;
                for (int p = 0; p < gw.Ports.Count; p++)
                {
                    VirtualPort port = gw.Ports[p];
                    for (int d = 0; d < port.Devices.Count; d++)
                    {
                        VirtualDevice device = port.Devices[d];
                        // Matches on UID, and only on online devices of online gateways. The first
                        // match wins.
                        if (device.Uid != uid || !device.Online) continue;
                        RdmPacket reply;
                        // Since TryParseSet accepts only these two parameters, the else branch
                        // always handles DmxStartAddress. For example, body bytes 0x01 0x00 store
                        // DmxAddress 256.
                        if (param == RdmParameters.IdentifyDevice) { device.Identifying = value != 0; reply = new Acn.Rdm.Packets.Control.IdentifyDevice.SetReply(); }
                        else { device.DmxAddress = value; reply = new Acn.Rdm.Packets.DMX.DmxStartAddress.SetReply(); }
                        // Set replies skip the sweep batch so that they reach the server at once.
                        InjectThroughServer(gw, BuildRdmPacket(reply, device.Uid, port));
                        return true;
                    }
                }
            }
            // Returning true here also keeps the Get path from handling a Set request that matched
            // no device.
            return true;  // valid Set but no such device; consume anyway
        }

        /// <summary>Decode an ArtRdm Set request's RDM bytes into (targetUid, param, value).</summary>
        private static bool TryParseSet(byte[] rdmData, out RdmUid uid, out RdmParameters param, out int value)
        {
            // The out values are set to zero first, so a false return leaves defined values.
            uid = default(RdmUid); param = (RdmParameters)0; value = 0;
            try
            {
                // The header is read from the start of rdmData, and the parameter body follows
                // from the reader's current position.
                RdmBinaryReader r = new RdmBinaryReader(new System.IO.MemoryStream(rdmData));
                RdmHeader h = new RdmHeader();
                h.ReadData(r);
                // A well-formed Get request returns false here, which sends OnRequestCaptured on
                // to RespondRdmGet.
                if (h.Command != RdmCommands.SetRequest) return false;
                param = h.ParameterId;
                // The device being addressed is the request's destination UID, converted to the
                // model's RdmUid type.
                uid = RdmInterop.ToRdmUid(h.DestinationId);
                if (param == RdmParameters.IdentifyDevice)
                {
                    // IdentifyDevice carries one byte: 0=off, non-zero=on
                    if (r.BaseStream.Position < r.BaseStream.Length) value = r.ReadByte();
                    return true;
                }
                // DMX Start Address carries a network-order 16-bit value; ReadNetwork16 is big-endian.
                // Guard the remaining length so a truncated body leaves the value at 0.
                if (param == RdmParameters.DmxStartAddress)
                {
                    // For example, body bytes 0x00 0x2A give a start address of 42.
                    if (r.BaseStream.Position + 2 <= r.BaseStream.Length) value = r.ReadNetwork16();
                    return true;
                }
                // Returning false for any other Set parameter lets the caller try the Get path
                // instead.
                return false;
            }
            catch { return false; }
        }

        private void RespondTodRequest(IPEndPoint dest)
        {
            // The gateway is matched by the request's destination IP, compared as a string with
            // gw.Ip.
            VirtualGateway gw = FindGatewayByEndpoint(dest);
            if (gw == null) return;
            // Every port gets a TodData, even on an offline gateway (with an empty UID list).
            // Reply loss is not checked on this path.
            for (int p = 0; p < gw.Ports.Count; p++) InjectThroughServer(gw, BuildTodData(gw.Ports[p], gw.Online));
        }

        private void RespondRdmGet(ArtRdmPacket packet)
        {
            if (packet.RdmData == null || packet.RdmData.Length == 0) return;
            VirtualRig rig = Rig;
            // Under reply loss, Get requests get no answer at all.
            if (rig == null || rig.ReplyLossActive) return;

            RdmUid targetUid;
            RdmParameters param;
            byte sensorNumber;
            if (!TryParseRdmGet(packet.RdmData, out targetUid, out param, out sensorNumber)) return;

            for (int g = 0; g < rig.Gateways.Count; g++)
            {
                VirtualGateway gw = rig.Gateways[g];
                if (!gw.Online) continue;
                for (int p = 0; p < gw.Ports.Count; p++)
                {
                    VirtualPort port = gw.Ports[p];
                    for (int d = 0; d < port.Devices.Count; d++)
                    {
                        VirtualDevice device = port.Devices[d];
                        // Only the first online device with this UID is answered. The method
                        // returns even when BuildGetReply gives null, so no other device is tried.
                        if (device.Uid != targetUid || !device.Online) continue;
                        byte[] reply = BuildGetReply(port, device, param, sensorNumber);
                        if (reply != null) InjectThroughServer(gw, reply);
                        return;
                    }
                }
            }
        }

        /// <summary>Decode an ArtRdm Get request's RDM bytes into (targetUid, param, sensorNumber). Only Sensor Value and Sensor Definition requests read the trailing SensorNumber byte.</summary>
        private static bool TryParseRdmGet(byte[] rdmData, out RdmUid uid, out RdmParameters param, out byte sensorNumber)
        {
            // The outs are zeroed first, so a false return leaves defined values.
            uid = default(RdmUid);
            param = (RdmParameters)0;
            sensorNumber = 0;
            try
            {
                RdmBinaryReader r = new RdmBinaryReader(new System.IO.MemoryStream(rdmData));
                RdmHeader h = new RdmHeader();
                h.ReadData(r);
                // Set requests fail here and are handled by TryParseSet instead.
                if (h.Command != RdmCommands.GetRequest) return false;
                uid = RdmInterop.ToRdmUid(h.DestinationId);
                param = h.ParameterId;
                // Any other Get parameter reads no body, so sensorNumber stays 0.
                if ((param == RdmParameters.SensorValue || param == RdmParameters.SensorDefinition) && r.BaseStream.Position < r.BaseStream.Length)
                    sensorNumber = r.ReadByte();
                // Returns true for any Get parameter. Parameters that BuildGetReply does not
                // handle then produce no reply.
                return true;
            }
            catch { return false; }
        }

        /// <summary>Map a get-parameter code to the matching Acn.Rdm typed get-reply, populated from the virtual device. Null for unsupported parameters.</summary>
        private byte[] BuildGetReply(VirtualPort port, VirtualDevice device, RdmParameters param, byte sensorNumber)
        {
            // Each case wraps a typed reply addressed from the device to the controller UID. Null
            // means nothing is sent.
            switch (param)
            {
                // These field values match the DeviceInfo reply that BuildRdmResponses sends
                // during a sweep. The casts keep the low 16 or 8 bits, so a ModelId of 40000 is
                // sent as the short -25536 with the same bit pattern.
                case RdmParameters.DeviceInfo: return BuildRdmPacket(new Acn.Rdm.Packets.Product.DeviceInfo.GetReply
                {
                    RdmProtocolVersion = 0x0100,      // major 1 / minor 0
                    DeviceModelId = (short)device.ModelId,
                    ProductCategory = Acn.Rdm.Packets.Product.ProductCategories.FixtureFixed,   // 0x0101
                    SoftwareVersionId = 0x00010000,
                    DmxFootprint = (short)device.Footprint,
                    DmxPersonality = (byte)device.Personality,
                    DmxPersonalityCount = (byte)device.PersonalityCount,
                    DmxStartAddress = (short)device.DmxAddress,
                    SubDeviceCount = 0,
                    SensorCount = (byte)device.Sensors.Count
                }, device.Uid, port);
                // A null label is sent as an empty string rather than suppressed, unlike the sweep
                // path, which leaves out empty manufacturer and model labels.
                case RdmParameters.DeviceLabel: return BuildRdmPacket(new Acn.Rdm.Packets.Product.DeviceLabel.GetReply { Label = device.Label ?? "" }, device.Uid, port);
                case RdmParameters.ManufacturerLabel: return BuildRdmPacket(new Acn.Rdm.Packets.Product.ManufacturerLabel.GetReply { Label = device.ManufacturerLabel ?? "" }, device.Uid, port);
                case RdmParameters.DeviceModelDescription: return BuildRdmPacket(new Acn.Rdm.Packets.Product.DeviceModelDescription.GetReply { Description = device.ModelName ?? "" }, device.Uid, port);
                case RdmParameters.SoftwareVersionLabel: return BuildRdmPacket(new Acn.Rdm.Packets.Product.SoftwareVersionLabel.GetReply { VersionLabel = device.SoftwareVersionLabel ?? "" }, device.Uid, port);
                case RdmParameters.SupportedParameters:
                {
                    // Lists seven parameter IDs, and the order they are added is the order they
                    // are written.
                    Acn.Rdm.Packets.Parameters.SupportedParameters.GetReply sp = new Acn.Rdm.Packets.Parameters.SupportedParameters.GetReply();
                    sp.ParameterIds.Add(RdmParameters.DeviceModelDescription);
                    sp.ParameterIds.Add(RdmParameters.ManufacturerLabel);
                    sp.ParameterIds.Add(RdmParameters.DeviceLabel);
                    sp.ParameterIds.Add(RdmParameters.DmxStartAddress);
                    sp.ParameterIds.Add(RdmParameters.DmxPersonality);
                    sp.ParameterIds.Add(RdmParameters.SensorDefinition);
                    sp.ParameterIds.Add(RdmParameters.SensorValue);
                    return BuildRdmPacket(sp, device.Uid, port);
                }
                case RdmParameters.DmxStartAddress: return BuildRdmPacket(new Acn.Rdm.Packets.DMX.DmxStartAddress.GetReply { DmxAddress = (short)device.DmxAddress }, device.Uid, port);
                case RdmParameters.DmxPersonality: return BuildRdmPacket(new Acn.Rdm.Packets.DMX.DmxPersonality.GetReply { CurrentPersonalityIndex = (byte)device.Personality, PersonalityCount = (byte)device.PersonalityCount }, device.Uid, port);
                case RdmParameters.SensorValue:
                {
                    // The sensor is looked up by the number the request carried, or 0 if the
                    // request had no body byte.
                    VirtualSensor sv = FindSensorOnDevice(device, sensorNumber);
                    // An unknown sensor number gives null, so RespondRdmGet sends no reply.
                    if (sv == null) return null;
                    ElmSensorValueResponse vresp = new ElmSensorValueResponse { SensorNumber = sv.Number, PresentValue = sv.EffectiveValue, MinValue = sv.Min, MaxValue = sv.Max, RecordedValue = 0 };
                    return BuildRdmPacket(vresp, device.Uid, port);
                }
                case RdmParameters.SensorDefinition:
                {
                    VirtualSensor sd = FindSensorOnDevice(device, sensorNumber);
                    if (sd == null) return null;
                    // Carries the same fields as the sensor definitions sent during a full sweep.
                    ElmSensorDefinitionResponse dresp = new ElmSensorDefinitionResponse { SensorNumber = sd.Number, SensorType = sd.Type, Unit = sd.Unit, RangeMin = sd.Min, RangeMax = sd.Max, NormalMin = sd.NormalMin, NormalMax = sd.NormalMax, Description = sd.Name ?? "" };
                    return BuildRdmPacket(dresp, device.Uid, port);
                }
                // Unhandled parameters give null, and the request then goes unanswered.
                default: return null;
            }
        }

        /// <summary>
        /// Returns null for a null endpoint, a missing rig or no IP match, and RespondTodRequest
        /// then sends nothing.
        /// </summary>
        private VirtualGateway FindGatewayByEndpoint(IPEndPoint dest)
        {
            if (dest == null || dest.Address == null) return null;
            // Uses the address's text form, so gw.Ip must be written the same way for the match to
            // succeed.
            string ip = dest.Address.ToString();
            VirtualRig rig = Rig;
            if (rig == null) return null;
            for (int g = 0; g < rig.Gateways.Count; g++)
                if (rig.Gateways[g].Ip == ip) return rig.Gateways[g];
            return null;
        }

        /// <summary>
        /// Takes the first sensor with this number when several share it.
        /// </summary>
        private static VirtualSensor FindSensorOnDevice(VirtualDevice device, byte number)
        {
            for (int s = 0; s < device.Sensors.Count; s++)
                if (device.Sensors[s].Number == number) return device.Sensors[s];
            return null;
        }

        // ---------------------------------------------------------------------
        // Timeout scenarios
        // ---------------------------------------------------------------------

        public void SetDeviceOffline(RdmUid uid, bool offline)
        {
            // Does nothing for an unknown UID. The lookup searches every gateway, online or not.
            VirtualDevice device = FindDevice(uid);
            if (device != null) device.Online = !offline;
        }

        /// <summary>
        /// The key is the one VirtualGateway.Key builds from Ip and LongName, compared with exact
        /// string equality.
        /// </summary>
        public void SetGatewayOffline(string gatewayKey, bool offline)
        {
            VirtualGateway gw = FindGateway(gatewayKey);
            if (gw != null) gw.Online = !offline;
        }

        /// <summary>
        /// The override is used from then on by every response built from EffectiveValue: delta
        /// sweeps, full sweeps and SensorValue Gets.
        /// </summary>
        public void SetSensorValue(RdmUid uid, byte sensorNumber, short value)
        {
            VirtualSensor sensor = FindSensor(uid, sensorNumber);
            if (sensor != null) sensor.Override = value;
        }

        /// <summary>
        /// Setting Override to null makes EffectiveValue fall back to the base Value.
        /// </summary>
        public void ClearSensorOverride(RdmUid uid, byte sensorNumber)
        {
            VirtualSensor sensor = FindSensor(uid, sensorNumber);
            if (sensor != null) sensor.Override = null;
        }

        /// <summary>
        /// The flag silences RDM sweeps, sensor value sweeps and Set/Get replies, but not
        /// PollReplies or ToD.
        /// </summary>
        public void SetReplyLoss(bool active) { if (Rig != null) Rig.ReplyLossActive = active; }

        /// <summary>
        /// Only stores the latency on the rig.
        /// </summary>
        public void SetReplyLatency(TimeSpan latency) { if (Rig != null) Rig.ReplyLatency = latency; }

        // ---------------------------------------------------------------------
        // Packet builders
        // ---------------------------------------------------------------------

        /// <summary>ArtPollReply representing the gateway: its identity and a port description per universe.</summary>
        internal byte[] BuildPollReply(VirtualGateway gw)
        {
            // PortTypes and SwOut always hold four entries, and ports beyond the fourth get no
            // entry. PortCount still reports the full count.
            int portCount = gw.Ports.Count;
            byte[] portTypes = new byte[4];   // 0x80 = port can output DMX
            byte[] swOut = new byte[4];
            // SwOut carries only the low byte of each universe, so universe 0x112 is announced as
            // 0x12.
            for (int i = 0; i < Math.Min(portCount, 4); i++) { portTypes[i] = 0x80; swOut[i] = (byte)(gw.Ports[i].Universe & 0xFF); }
            // Serialised into bytes right away, so the packet object is not kept.
            return new ArtPollReplyPacket
            {
                IpAddress = IpToBytes(gw.Ip),
                Port = (short)ArtnetPort,
                FirmwareVersion = 0x0100,
                SubSwitch = 0,
                Oem = (short)gw.Oem,
                Status = PollReplyStatus.RdmCapable,
                EstaCode = 0x7FF0,
                ShortName = gw.ShortName ?? "",
                LongName = gw.LongName ?? "",
                NodeReport = "",
                PortCount = (short)portCount,
                PortTypes = portTypes,
                GoodInput = new byte[4],
                GoodOutput = new byte[4],
                SwIn = new byte[4],
                SwOut = swOut,
                Style = 0,    // plain node
                MacAddress = MacFor(gw.Ip),
                BindIpAddress = IpToBytes(gw.Ip),
                BindIndex = gw.BindIndex,
                Status2 = 0x80
            }.ToArray();
        }

        /// <summary>TodData for a port, listing its full UID set.</summary>
        internal byte[] BuildTodData(VirtualPort port) { return BuildTodData(port, true); }

        /// <summary>TodData for a port; when <paramref name="online"/> is false the port emits an empty UID list.</summary>
        internal byte[] BuildTodData(VirtualPort port, bool online)
        {
            // When online is false the list stays empty, so an offline gateway reports every port
            // as having no devices.
            List<Acn.Rdm.UId> uids = new List<Acn.Rdm.UId>();
            if (online)
                for (int d = 0; d < port.Devices.Count; d++)
                {
                    VirtualDevice dev = port.Devices[d];
                    if (dev.Online) uids.Add(RdmInterop.ToAcnUid(dev.Uid));
                }
            // Port, Net and Universe are cut to a byte (universe 300 becomes 44). All UIDs go in
            // one packet, with BlockCount 0.
            return new ArtTodDataPacket
            {
                RdmVersion = 1,
                Port = (byte)port.Index,
                Net = (byte)port.Net,
                Command = 0,
                Universe = (byte)port.Universe,
                UIdTotal = (short)uids.Count,
                BlockCount = 0,
                Devices = uids
            }.ToArray();
        }

        /// <summary>The full device-info response set a sweep elicits for one device, as ordered GetReply packets.</summary>
        internal IEnumerable<byte[]> BuildRdmResponses(VirtualPort port, VirtualDevice device)
        {
            // The order is DeviceInfo, label, start address, personality, then the optional
            // manufacturer and model labels, then a definition and a value for each sensor. A
            // device with two sensors and both labels set yields 10 packets.
            List<byte[]> packets = new List<byte[]>();
            packets.Add(BuildRdmPacket(new Acn.Rdm.Packets.Product.DeviceInfo.GetReply
            {
                RdmProtocolVersion = 0x0100,      // major 1 / minor 0
                DeviceModelId = (short)device.ModelId,
                ProductCategory = Acn.Rdm.Packets.Product.ProductCategories.FixtureFixed,  // 0x0101
                SoftwareVersionId = 0x00010000,
                DmxFootprint = (short)device.Footprint,
                DmxPersonality = (byte)device.Personality,
                DmxPersonalityCount = (byte)device.PersonalityCount,
                DmxStartAddress = (short)device.DmxAddress,
                SubDeviceCount = 0,
                SensorCount = (byte)device.Sensors.Count
            }, device.Uid, port));
            packets.Add(BuildRdmPacket(new Acn.Rdm.Packets.Product.DeviceLabel.GetReply { Label = device.Label ?? "" }, device.Uid, port));
            packets.Add(BuildRdmPacket(new Acn.Rdm.Packets.DMX.DmxStartAddress.GetReply { DmxAddress = (short)device.DmxAddress }, device.Uid, port));
            packets.Add(BuildRdmPacket(new Acn.Rdm.Packets.DMX.DmxPersonality.GetReply { CurrentPersonalityIndex = (byte)device.Personality, PersonalityCount = (byte)device.PersonalityCount }, device.Uid, port));
            // Empty or null labels are left out here, whereas the Get path answers them with an
            // empty string.
            if (!string.IsNullOrEmpty(device.ManufacturerLabel))
                packets.Add(BuildRdmPacket(new Acn.Rdm.Packets.Product.ManufacturerLabel.GetReply { Label = device.ManufacturerLabel }, device.Uid, port));
            if (!string.IsNullOrEmpty(device.ModelName))
                packets.Add(BuildRdmPacket(new Acn.Rdm.Packets.Product.DeviceModelDescription.GetReply { Description = device.ModelName }, device.Uid, port));
            for (int s = 0; s < device.Sensors.Count; s++)
            {
                VirtualSensor sensor = device.Sensors[s];
                ElmSensorDefinitionResponse sd = new ElmSensorDefinitionResponse
                {
                    SensorNumber = sensor.Number, SensorType = sensor.Type, Unit = sensor.Unit,
                    RangeMin = sensor.Min, RangeMax = sensor.Max, NormalMin = sensor.NormalMin, NormalMax = sensor.NormalMax,
                    Description = sensor.Name ?? ""
                };
                packets.Add(BuildRdmPacket(sd, device.Uid, port));
                // Emit the current value: the override when set, else the base value.
                ElmSensorValueResponse sval = new ElmSensorValueResponse
                {
                    SensorNumber = sensor.Number,
                    PresentValue = sensor.EffectiveValue,
                    MinValue = sensor.Min,
                    MaxValue = sensor.Max,
                    RecordedValue = 0
                };
                packets.Add(BuildRdmPacket(sval, device.Uid, port));
            }
            return packets;
        }

        /// <summary>Wraps one RDM response packet in an ArtRdm carrying the right RdmData + routing for that port.</summary>
        internal byte[] BuildRdmPacket(RdmPacket inner, RdmUid sourceUid, VirtualPort port)
        {
            // This changes the passed packet's header: the source is the device and the
            // destination is the controller UID, as in a device response.
            inner.Header.SourceId = RdmInterop.ToAcnUid(sourceUid);
            inner.Header.DestinationId = RdmInterop.ControllerUid;
            // Response type 0: plain acknowledgement.
            inner.Header.PortOrResponseType = 0;
            inner.Header.MessageCount = 0;
            inner.Header.SubDevice = 0;

            // The RDM frame is serialised on its own first, and its bytes become the ArtRdm
            // payload.
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            RdmBinaryWriter w = new RdmBinaryWriter(ms);
            RdmPacket.WritePacket(inner, w);
            byte[] rdmData = ms.ToArray();

            // Routing comes from the port. Address is only the low byte of Universe, matching the
            // ToD packets for that port.
            return new ArtRdmPacket
            {
                Net = (byte)port.Net,
                Command = 0,
                Address = (byte)port.Universe,
                RdmData = rdmData
            }.ToArray();
        }

        /// <summary>
        /// While a sweep is batching, packets are grouped by gateway IP in arrival order. Otherwise
        /// each one goes straight into the server.
        /// </summary>
        private void InjectFrom(VirtualGateway gw, byte[] packet)
        {
            IPEndPoint ep = endpointFor(gw);
            if (m_batching)
            {
                KeyValuePair<IPEndPoint, List<byte[]>> kv;
                // The key is compared without regard to case (set in beginBatch). The endpoint
                // stored is the one worked out for the first packet from that IP.
                if (!m_batchBuffer.TryGetValue(gw.Ip, out kv))
                {
                    kv = new KeyValuePair<IPEndPoint, List<byte[]>>(ep, new List<byte[]>());
                    m_batchBuffer[gw.Ip] = kv;
                }
                kv.Value.Add(packet);
                return;
            }
            m_server.InjectReceivedPacket(packet, ep);
        }

        /// <summary>Reply path that always injects directly into the server, never into the sweep batch.</summary>
        private void InjectThroughServer(VirtualGateway gw, byte[] packet)
        {
            // Used for PollReplies and request replies, so they are ingested at once whether or
            // not a sweep is batching.
            m_server.InjectReceivedPacket(packet, endpointFor(gw));
        }

        private static IPEndPoint endpointFor(VirtualGateway gw)
        {
            IPAddress addr;
            if (!IPAddress.TryParse(gw.Ip, out addr)) addr = IPAddress.Loopback;
            return new IPEndPoint(addr, ArtnetPort);
        }

        /// <summary>Start buffering this sweep's inbound packets instead of ingesting them per-packet. No-op (stays unbatched) when no BatchIngestHook is registered.</summary>
        private void beginBatch()
        {
            // With no hook registered, the sweep injects each packet directly, and flushBatch then
            // does nothing.
            if (BatchIngestHook == null) { m_batching = false; return; }
            m_batchBuffer = new Dictionary<string, KeyValuePair<IPEndPoint, List<byte[]>>>(StringComparer.OrdinalIgnoreCase);
            m_batching = true;
        }

        private void flushBatch()
        {
            // m_batching is cleared before the hook runs, so packets injected meanwhile go
            // straight to the server.
            if (!m_batching) return;
            m_batching = false;
            Dictionary<string, KeyValuePair<IPEndPoint, List<byte[]>>> batch = m_batchBuffer;
            m_batchBuffer = null;
            Action<List<byte[]>, IPEndPoint> hook = BatchIngestHook;
            // The hook is read again here, so a hook cleared during the sweep discards the
            // buffered packets.
            if (hook == null || batch == null) return;
            foreach (KeyValuePair<string, KeyValuePair<IPEndPoint, List<byte[]>>> kv in batch)
            {
                // The hook gets each gateway's packets as one list together with its endpoint. An
                // exception is ignored so that the remaining gateways still get their lists.
                try { hook(kv.Value.Value, kv.Value.Key); }
                catch { /* one bad endpoint must not lose the rest of the batch */ }
            }
        }

        /// <summary>Parse a dotted IPv4 into its 4 bytes, or four zeros when unparseable (simulator-only identity field).</summary>
        private static byte[] IpToBytes(string ip)
        {
            if (!string.IsNullOrEmpty(ip))
            {
                IPAddress addr;
                if (IPAddress.TryParse(ip, out addr))
                {
                    byte[] b = addr.GetAddressBytes();
                    // Only IPv4 addresses are used. An IPv6 address (16 bytes) falls through to
                    // four zeros.
                    if (b.Length == 4) return b;
                }
            }
            return new byte[4];
        }

        /// <summary>A plausible locally-administered MAC derived from the IP (the node has no emulated NIC).</summary>
        private static byte[] MacFor(string ip)
        {
            byte[] ipb = IpToBytes(ip);
            return new byte[] { 0x02, 0x00, ipb[0], ipb[1], ipb[2], ipb[3] };
        }

        private VirtualGateway FindGateway(string key)
        {
            VirtualRig rig = Rig;
            // A null key or missing rig gives null, so the caller does nothing.
            if (rig == null || key == null) return null;
            for (int g = 0; g < rig.Gateways.Count; g++)
                if (rig.Gateways[g].Key == key) return rig.Gateways[g];
            return null;
        }

        /// <summary>
        /// Online flags are ignored here, so offline devices can be found and brought back online.
        /// The first UID match wins.
        /// </summary>
        private VirtualDevice FindDevice(RdmUid uid)
        {
            VirtualRig rig = Rig;
            if (rig == null) return null;
            for (int g = 0; g < rig.Gateways.Count; g++)
            {
                VirtualGateway gw = rig.Gateways[g];
                for (int p = 0; p < gw.Ports.Count; p++)
                {
                    VirtualPort port = gw.Ports[p];
                    for (int d = 0; d < port.Devices.Count; d++)
                        if (port.Devices[d].Uid == uid) return port.Devices[d];
                }
            }
            return null;
        }

        private VirtualSensor FindSensor(RdmUid uid, byte number)
        {
            // Uses the same first-match rule for sensor numbers as FindSensorOnDevice.
            VirtualDevice device = FindDevice(uid);
            if (device == null) return null;
            for (int s = 0; s < device.Sensors.Count; s++)
                if (device.Sensors[s].Number == number) return device.Sensors[s];
            return null;
        }
    }
}
