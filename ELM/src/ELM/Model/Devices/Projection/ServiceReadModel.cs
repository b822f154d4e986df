/*
 * Turns device, gateway and sensor objects into plain settable DTO classes for the embedded HTTP
 * service, and answers list and page queries against a DeviceRegistry. Each query method calls the
 * registry, copies the result into a local list, sorts that list, and converts each element
 * through the matching ToDto overload. A null registry gives an empty list or empty page and does
 * not throw. The class holds no state. Sensor bounds are scaled with the same prefix as the value,
 * so clients can compare them directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ELM.Model.Devices;

namespace ELM.Model.Devices.Projection;

/// <summary>
/// Serializable projection of the device/gateway registries for the embedded
/// HTTP service.
/// </summary>
public static class ServiceReadModel
{
    public sealed class SensorDto
    {
        public byte Number { get; set; }
        public string? Name { get; set; }
        public byte Unit { get; set; }
        public bool HasValue { get; set; }
        public double Value { get; set; }
        public string? ValueText { get; set; }
        public double Lowest { get; set; }
        public double Highest { get; set; }
        public bool HasRange { get; set; }
        public double RangeMin { get; set; }
        public double RangeMax { get; set; }
        public bool HasNormalBand { get; set; }
        public double NormalMin { get; set; }
        public double NormalMax { get; set; }
        public bool IsOutsideNormal { get; set; }
        public DateTime TimestampUtc { get; set; }
    }

    public sealed class DeviceDto
    {
        public string? Uid { get; set; }
        public string? GatewayKey { get; set; }
        public string? Label { get; set; }
        public string? DisplayLabel { get; set; }
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        public bool ModelIsFallback { get; set; }
        public string? SoftwareVersion { get; set; }
        public int DmxAddress { get; set; }
        public int DmxFootprint { get; set; }
        public int Personality { get; set; }
        public int PersonalityCount { get; set; }
        public int Universe { get; set; }
        public string? Port { get; set; }
        public string? Presence { get; set; }
        public bool IsOnline { get; set; }
        public bool IsIdentifying { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public int SensorCount { get; set; }
        public bool HasComplianceFault { get; set; }
        /// <summary>Rich fault explanation for GUIs.</summary>
        public string? ComplianceFaultTooltip { get; set; }
        /// <summary>Populated only when sensors are requested.</summary>
        public List<SensorDto>? Sensors { get; set; }
    }

    public sealed class GatewayDto
    {
        public string? Key { get; set; }
        public string? Name { get; set; }
        public string? LongName { get; set; }
        public string? InstallName { get; set; }
        public string? Ip { get; set; }
        public string? Mac { get; set; }
        public string? FirmwareVersion { get; set; }
        public int Oem { get; set; }
        public int EstaCode { get; set; }
        public bool RdmCapable { get; set; }
        public int PortCount { get; set; }
        public int RdmDisabledPortCount { get; set; }
        public string? RdmPortSummary { get; set; }
        public string? RdmStatus { get; set; }
        public bool IsOnline { get; set; }
        public string? Presence { get; set; }
        public string? Health { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public int DeviceCount { get; set; }
    }

    /// <summary>Paged device list. <see cref="Total"/> is the full filtered count.</summary>
    public sealed class DevicePageDto
    {
        public int Total { get; set; }
        public int Offset { get; set; }
        public int Limit { get; set; }
        public string? CapacityNotice { get; set; }
        public List<DeviceDto> Items { get; set; } = new();
    }

    /// <summary>
    /// ClampLimit enforces this upper bound on page size. For example, a request for 1000 items
    /// returns a page whose Limit is 500.
    /// </summary>
    public const int MaxPageSize = 500;

    public static SensorDto ToDto(SensorReading s)
    {
        // This compares raw values against raw bounds, so the result matches a comparison of the
        // scaled values. A definition-only row, or a 0/0 band, never counts as outside. Example:
        // band 10..40 with Value 45 gives true, and Value 40 gives false.
        var outside = s.HasNormalBand && s.HasValue && (s.Value < s.NormalMin || s.Value > s.NormalMax);
        // RangeMin/Max and NormalMin/Max go through RdmSensorPrefix.Apply with the reading's
        // prefix. This puts them in the same units as Value, Lowest and Highest. A null Name
        // becomes an empty string.
        return new SensorDto
        {
            Number = s.SensorNumber,
            Name = s.Name ?? "",
            Unit = s.Unit,
            HasValue = s.HasValue,
            Value = s.ScaledValue,
            ValueText = s.ValueText,
            Lowest = s.ScaledLowest,
            Highest = s.ScaledHighest,
            HasRange = s.HasDeclaredRange,
            RangeMin = RdmSensorPrefix.Apply(s.RangeMin, s.Prefix),
            RangeMax = RdmSensorPrefix.Apply(s.RangeMax, s.Prefix),
            HasNormalBand = s.HasNormalBand,
            NormalMin = RdmSensorPrefix.Apply(s.NormalMin, s.Prefix),
            NormalMax = RdmSensorPrefix.Apply(s.NormalMax, s.Prefix),
            IsOutsideNormal = outside,
            TimestampUtc = s.TimestampUtc,
        };
    }

    public static DeviceDto? ToDto(Device? d, bool includeSensors = false)
    {
        // A null device gives a null DTO, so callers can pass a lookup result straight in.
        if (d is null) return null;
        var dto = new DeviceDto
        {
            Uid = d.UidText,
            GatewayKey = d.GatewayKey,
            Label = d.Label,
            DisplayLabel = d.DisplayLabel,
            Manufacturer = d.ManufacturerLabel,
            Model = d.ModelDisplay,
            ModelIsFallback = d.ModelIsFallback,
            SoftwareVersion = d.SoftwareVersion,
            DmxAddress = d.DmxAddress,
            DmxFootprint = d.DmxFootprint,
            Personality = d.Personality,
            PersonalityCount = d.PersonalityCount,
            Universe = d.Universe,
            Port = d.PortText,
            Presence = d.Presence.ToString(),
            IsOnline = d.Presence == DevicePresence.Online,
            IsIdentifying = d.IsIdentifying,
            LastSeenUtc = d.LastSeenUtc,
            SensorCount = d.SensorCount,
            HasComplianceFault = d.HasComplianceFault,
            ComplianceFaultTooltip = d.ComplianceFaultTooltip,
        };
        // Without includeSensors, Sensors stays null. With it, a device that has no sensors gets
        // an empty list, so clients can tell "not requested" from "none present".
        if (includeSensors)
        {
            // d.Sensors is read once into a local, so the capacity, the count check and the
            // indexing all use the same list.
            var sensors = d.Sensors;
            // The list is sized to the sensor count. A null sensor list gives an empty, non-null
            // list.
            dto.Sensors = new List<SensorDto>(sensors?.Count ?? 0);
            if (sensors is not null)
                for (var i = 0; i < sensors.Count; i++)
                    dto.Sensors.Add(ToDto(sensors[i]));
        }
        return dto;
    }

    public static GatewayDto? ToDto(Gateway? g, int deviceCount)
    {
        if (g is null) return null;
        return new GatewayDto
        {
            Key = g.Key,
            Name = g.DisplayName,
            LongName = g.LongName,
            InstallName = g.InstallName,
            Ip = g.Ip,
            Mac = g.MacAddress,
            FirmwareVersion = g.FirmwareVersion,
            Oem = g.Oem,
            EstaCode = g.EstaCode,
            RdmCapable = g.RdmCapable,
            PortCount = g.PortCount,
            RdmDisabledPortCount = g.RdmDisabledPortCount,
            RdmPortSummary = g.RdmPortSummary,
            RdmStatus = g.RdmStatus.ToString(),
            IsOnline = g.IsOnline,
            Presence = g.Presence.ToString(),
            Health = g.Health.ToString(),
            LastSeenUtc = g.LastSeenUtc,
            DeviceCount = deviceCount,
        };
    }

    /// <summary>
    /// Query a page from a device registry. Sorted by UID for stable paging.
    /// </summary>
    public static DevicePageDto QueryDevicePage(DeviceRegistry? registry, string? filter, int offset, int limit)
    {
        // The normalized paging values are echoed back in the page. A negative offset becomes 0.
        // ClampLimit maps 0 to 50 and 1000 to 500.
        var page = new DevicePageDto
        {
            Offset = Math.Max(0, offset),
            Limit = ClampLimit(limit),
        };
        // A null registry returns a page with Total 0 and no items, but it still carries the
        // normalized Offset and Limit.
        if (registry is null) return page;

        // The registry is asked for every match (offset 0, no limit). This lets the UID sort apply
        // across the whole filtered set before the page is cut. Total comes back through the out
        // parameter.
        var all = registry.QueryDevices(filter, 0, int.MaxValue, out var total);
        page.Total = total;

        // The registry's result is copied before sorting, so the sort never reorders the
        // registry's own collection.
        var ordered = new List<Device>(all);
        ordered.Sort(CompareByUid);

        // The loop walks from Offset until the list ends or Limit items are taken. Example: 120
        // matches, offset 100, limit 50 gives items 100–119, so 20 items with Total 120. An offset
        // past the end gives an empty Items list.
        for (var i = page.Offset; i < ordered.Count && page.Items.Count < page.Limit; i++)
            page.Items.Add(ToDto(ordered[i])!);
        return page;
    }

    public static List<GatewayDto> QueryGateways(DeviceRegistry? registry)
    {
        var list = new List<GatewayDto>();
        if (registry is null) return list;
        // Each gateway's DeviceCount comes from DevicesForGateway. A null child list counts as 0.
        foreach (var g in registry.GatewaySnapshot())
        {
            var kids = registry.DevicesForGateway(g.Key);
            var count = kids?.Count ?? 0;
            list.Add(ToDto(g, count)!);
        }

        // Gateways sort by display name, ignoring case. Ties fall back to an ordinal comparison of
        // Key, so gateways that share a name still come out in a fixed order.
        list.Sort((a, b) =>
        {
            var cmp = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            return cmp != 0 ? cmp : string.CompareOrdinal(a.Key, b.Key);
        });
        return list;
    }

    /// <summary>Children of one gateway (all fields, no sensor bodies), sorted by DMX then UID.</summary>
    public static List<DeviceDto> QueryDevicesForGateway(DeviceRegistry? registry, string? gatewayKey)
    {
        var list = new List<DeviceDto>();
        // A null registry, or a null or empty gateway key, returns an empty list without querying.
        if (registry is null || string.IsNullOrEmpty(gatewayKey)) return list;
        var kids = registry.DevicesForGateway(gatewayKey);
        if (kids == null) return list;
        var ordered = new List<Device>(kids);
        // Children sort by ascending DMX address. Devices on the same address are ordered by UID,
        // and no sensor lists are included.
        ordered.Sort((a, b) =>
        {
            var dmx = a.DmxAddress.CompareTo(b.DmxAddress);
            return dmx != 0 ? dmx : CompareByUid(a, b);
        });
        for (var i = 0; i < ordered.Count; i++)
            list.Add(ToDto(ordered[i])!);
        return list;
    }

    public static int ClampLimit(int limit)
    {
        // Zero or a negative limit selects the default page size of 50. Values from 1 to
        // MaxPageSize pass through unchanged.
        if (limit <= 0) return 50;
        return limit > MaxPageSize ? MaxPageSize : limit;
    }

    /// <summary>
    /// The same reference, including both null, compares as equal. A null device sorts before any
    /// non-null one. Otherwise the two UIDs' Value fields are compared with CompareTo.
    /// </summary>
    private static int CompareByUid(Device? a, Device? b)
    {
        if (ReferenceEquals(a, b)) return 0;
        if (a is null) return -1;
        if (b is null) return 1;
        return a.Uid.Value.CompareTo(b.Uid.Value);
    }
}
