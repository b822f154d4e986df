using System;
using Acn.Rdm;
using ELM.Model.Artnet;

namespace ELM.Model.Devices;

/// <summary>
/// Thin bridge between ELM's device models and the existing Acn RDM stack in <see cref="RDM"/>.
/// Converts identifiers, registers the sensor response packets the generic factory does not
/// know about, and hands out the controller identity used as the validity-check source address.
/// Deliberately does not open its own UDP receive path: ArtRdm traffic is produced by
/// <see cref="ArtnetServer"/> and reaches this layer through its RdmReceived event.
/// </summary>
public static class RdmInterop
{
    /// <summary>
    /// RDM manufacturer ID reserved by ANSI E1.20 for experimental use.
    /// </summary>
    public const ushort SimulatorManufacturerId = 0x7FF0;

    /// <summary>
    /// Guards s_registered so the two registrations run only once per process, even with concurrent
    /// first callers.
    /// </summary>
    static readonly object s_registerLock = new();
    static bool s_registered;

    /// <summary>
    /// UID the controller presents as the source of its validity checks: a fixed simulator UID,
    /// so operation does not depend on any particular network interface being present.
    /// </summary>
    public static UId ControllerUid
    {
        // A new UId is built on every read, so callers never share one instance.
        get => new(SimulatorManufacturerId, 0x00000001);
    }

    public static UId ToAcnUid(RdmUid uid) => new(uid.ManufacturerId, uid.DeviceId);

    public static RdmUid ToRdmUid(UId? uid)
    {
        // A null Acn UId maps to the default RdmUid.
        return uid == null ? default : new RdmUid(uid.ManufacturerId, uid.DeviceId);
    }

    /// <summary>
    /// Registers the two packet types the generic factory does not recognise (the sensor value
    /// response, command 33 / param 0x0201, and the sensor definition response, command 33 /
    /// param 0x0200) so decoding does not bucket them as "unknown".
    /// Safe to call more than once.
    /// </summary>
    public static void EnsureSensorPacketsRegistered()
    {
        lock (s_registerLock)
        {
            if (s_registered) return;

            // An InvalidOperationException here is taken to mean the type is already registered,
            // so it is ignored rather than failing the caller.
            try { RdmPacketFactory.RegisterPacketType(RdmCommands.GetResponse, RdmParameters.SensorValue, typeof(ElmSensorValueResponse)); }
            catch (InvalidOperationException) { /* already registered by another caller */ }

            try { RdmPacketFactory.RegisterPacketType(RdmCommands.GetResponse, RdmParameters.SensorDefinition, typeof(ElmSensorDefinitionResponse)); }
            catch (InvalidOperationException) { }

            // Set even when either registration threw, so later calls return at once without
            // retrying.
            s_registered = true;
        }
    }
}

/// <summary>
/// GET SENSOR_DEFINITION response: sensor number(1), type(1), unit(1), prefix(1), range min/max(2+2),
/// normal min/max(2+2), recorded value support(1), description with no length byte.
/// The description is taken from whatever remains of the declared parameter length rather than
/// scanned for a terminator, so it cannot bleed into the rest of a combined packet.
/// </summary>
public sealed class ElmSensorDefinitionResponse : RdmResponsePacket
{
    public byte SensorNumber { get; set; }
    public byte SensorType { get; set; }
    public byte Unit { get; set; }
    public byte Prefix { get; set; }
    public short RangeMin { get; set; }
    public short RangeMax { get; set; }
    public short NormalMin { get; set; }
    public short NormalMax { get; set; }
    public string? Description { get; set; }

    public ElmSensorDefinitionResponse() : base(RdmCommands.GetResponse, RdmParameters.SensorDefinition)
    {
    }

    protected override void ReadData(RdmBinaryReader data)
    {
        SensorNumber = data.ReadByte();
        SensorType = data.ReadByte();
        Unit = data.ReadByte();
        Prefix = data.ReadByte();
        RangeMin = data.ReadNetwork16();
        RangeMax = data.ReadNetwork16();
        NormalMin = data.ReadNetwork16();
        NormalMax = data.ReadNetwork16();
        // Read only to keep the description aligned at offset 13.
        data.ReadByte();                                           // recorded value support -- not used by this reader

        // 1+1+1+1+2+2+2+2+1 = 13. For example, a parameter length of 20 leaves a 7-byte
        // description. A reply shorter than 13 gives an empty read instead of a negative length.
        int remaining = Header.ParameterDataLength - 13;           // 13 = bytes consumed above
        if (remaining < 0) remaining = 0;
        Description = data.ReadNetworkString(remaining);
    }

    protected override void WriteData(RdmBinaryWriter data)
    {
        data.WriteNetwork(SensorNumber);
        data.WriteNetwork(SensorType);
        data.WriteNetwork(Unit);
        data.WriteNetwork(Prefix);
        data.WriteNetwork(RangeMin);
        data.WriteNetwork(RangeMax);
        data.WriteNetwork(NormalMin);
        data.WriteNetwork(NormalMax);
        // Always writes 0, so the value read at decode is not carried back out.
        data.WriteNetwork((byte)0);                                // recorded value support
        // A null Description is written as an empty string.
        data.WriteNetwork(Description ?? "");
    }
}

/// <summary>
/// GET SENSOR_VALUE response: sensor number(1), present value(2), lowest(2), highest(2) and
/// recorded value(2), as ANSI E1.20 lays them out.
/// </summary>
public sealed class ElmSensorValueResponse : RdmResponsePacket
{
    public byte SensorNumber { get; set; }
    public short PresentValue { get; set; }
    public short MinValue { get; set; }
    public short MaxValue { get; set; }
    public short RecordedValue { get; set; }

    public ElmSensorValueResponse() : base(RdmCommands.GetResponse, RdmParameters.SensorValue)
    {
    }

    protected override void ReadData(RdmBinaryReader data)
    {
        SensorNumber = data.ReadByte();
        PresentValue = data.ReadNetwork16();
        MinValue = data.ReadNetwork16();
        MaxValue = data.ReadNetwork16();
        RecordedValue = data.ReadNetwork16();
    }

    protected override void WriteData(RdmBinaryWriter data)
    {
        data.WriteNetwork(SensorNumber);
        data.WriteNetwork(PresentValue);
        data.WriteNetwork(MinValue);
        data.WriteNetwork(MaxValue);
        data.WriteNetwork(RecordedValue);
    }
}
