/*
 * Describes each editable STORM setting once: its wire key, section, label, control kind, bounds,
 * and get/set delegates that reach into a StormConfig or one of its Ports. Build runs once, when
 * StormConfigSchema is first used, and Descriptors returns that same list afterwards. Network rows
 * are built inline or through Ip. Port rows are built through PInt, PEnum and PIp, whose delegates
 * index c.Ports by the given port index, so callers must pass 0 to PortCount-1. Setters take boxed
 * values: strings are null-coalesced to "", and numbers go through Convert.ToInt32.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ELM.Model.Devices.DeviceManager
{
    // Data-driven parameter model for the STORM config editor. Each descriptor keeps
    // the FieldName on the wire, the label text and the control kind. Descriptors reach a
    // StormConfig only through get/set bridges, so the view can bind to plain descriptors.
    public sealed class StormParamDescriptor
    {
        /// <summary>
        /// These Ids match the keys StormConfig.Parse reads and DiffTo emits, so a descriptor's Id
        /// also names the delta its edit produces.
        /// </summary>
        public string Id;                 // FieldName, e.g. "ProtocolType", "sACN_TXPriority"
        public string Group;              // section: Network or port
        public string LabelKey;           // label text shown on the row

        /// <summary>
        /// Kind decides which extra fields apply: Min and Max for Int, EnumType for Enum.
        /// </summary>
        public StormFieldKind Kind;
        /// <summary>
        /// When true, Get and Set index c.Ports with the port argument; when false, that argument
        /// is ignored.
        /// </summary>
        public bool PerPort;              // value is held per port
        public bool ReadOnly;

        /// <summary>
        /// Only PInt sets these; the setter itself does not check them.
        /// </summary>
        public int Min;                   // Int bounds
        public int Max;
        public Type EnumType;             // Kind == Enum
        public string VisibleWhen;        // FieldName the row's visibility depends on

        /// <summary>
        /// Rows that do not set a policy keep the enum's default value.
        /// </summary>
        public StormBulkPolicy BulkPolicy;

        // Value read or write; portIndex is ignored for network-level fields.
        public Func<StormConfig, int, object> Get;
        /// <summary>
        /// Set unboxes or converts its object argument; a string row given a non-string value
        /// throws on the cast.
        /// </summary>
        public Action<StormConfig, int, object> Set;
    }

    public static class StormConfigSchema
    {
        /// <summary>
        /// The list is created once during type initialisation, and every caller shares it.
        /// </summary>
        public static IReadOnlyList<StormParamDescriptor> Descriptors { get; } = Build();

        private static List<StormParamDescriptor> Build()
        {
            // List order is network rows first, then port rows, in the order shown.
            return new List<StormParamDescriptor>
            {
                new StormParamDescriptor { Id = "ConfigName", Group = "Network", LabelKey = "ConfigName",
                    Kind = StormFieldKind.String, BulkPolicy = StormBulkPolicy.AutoIncrement,
                    Get = (c, _) => c.ConfigName, Set = (c, _, v) => c.ConfigName = (string)v ?? "" },

                new StormParamDescriptor { Id = "DhcpEnable", Group = "Network", LabelKey = "DhcpMode",
                    Kind = StormFieldKind.Bool,
                    Get = (c, _) => c.DhcpEnable, Set = (c, _, v) => c.DhcpEnable = (bool)v },

                Ip("StaticIpAddress", "IpAddress", c => c.StaticIp, (c, v) => c.StaticIp = v, "DhcpEnable"),
                Ip("NetmaskAddress", "SubnetMask", c => c.Netmask, (c, v) => c.Netmask = v, "DhcpEnable"),
                Ip("GatewayIpAddress", "GatewayIpAddress", c => c.GatewayIp, (c, v) => c.GatewayIp = v, "DhcpEnable"),

                PEnum("ProtocolType", "ProtocolType", typeof(StormInputProtocol), p => (int)p.InputProtocol, (p, v) => p.InputProtocol = (StormInputProtocol)v),
                PInt("UniverseNum", "Universe", 0, 63999, p => p.UniverseNum, (p, v) => p.UniverseNum = v, StormBulkPolicy.AutoFill),
                PInt("UniverseCount", "UniverseCount", 1, 4, p => p.UniverseCount, (p, v) => p.UniverseCount = v, StormBulkPolicy.Constant),
                PEnum("MergeType", "Merge", typeof(StormMergeMode), p => (int)p.Merge, (p, v) => p.Merge = (StormMergeMode)v),
                PEnum("DmxMode", "DmxMode", typeof(StormDmxMode), p => (int)p.DmxMode, (p, v) => p.DmxMode = (StormDmxMode)v),
                PEnum("DmxSpeed", "DmxSpeed", typeof(StormDmxSpeed), p => (int)p.DmxSpeed, (p, v) => p.DmxSpeed = (StormDmxSpeed)v),
                PInt("DmxAddress", "DmxAddress", 1, 512, p => p.DmxAddress, (p, v) => p.DmxAddress = v, StormBulkPolicy.Constant),
                PInt("ChannelNum", "ChannelSpacing", 0, 512, p => p.ChannelSpacing, (p, v) => p.ChannelSpacing = v, StormBulkPolicy.Constant),
                PInt("DmxRepeatRate", "DmxRepeatRate", 0, 60, p => p.DmxRepeatRate, (p, v) => p.DmxRepeatRate = v, StormBulkPolicy.Constant),
                PEnum("BroadcastType", "BroadcastType", typeof(StormBroadcastType), p => (int)p.BroadcastType, (p, v) => p.BroadcastType = (StormBroadcastType)v),
                PIp("UnicastIp", "UnicastIpAddress", p => p.UnicastIp, (p, v) => p.UnicastIp = v, visibleWhen: "BroadcastType"),
                PInt("sACN_TXPriority", "sACN_TXPriority", 0, 200, p => p.SacnTxPriority, (p, v) => p.SacnTxPriority = v, StormBulkPolicy.Constant),
            };
        }

        // Network-level fields (PerPort == false); get/set act on the config itself.
        private static StormParamDescriptor Ip(string id, string label,
            Func<StormConfig, string> get, Action<StormConfig, string> set, string visibleWhen = null)
            => new StormParamDescriptor
            {
                Id = id, Group = "Network", LabelKey = label,
                Kind = StormFieldKind.Ip, VisibleWhen = visibleWhen,
                Get = (c, _) => get(c), Set = (c, _, v) => set(c, (string)v ?? "") };

        /// <summary>
        /// The setter converts with Convert.ToInt32 under invariant culture, so both "12" and 12.0
        /// become 12.
        /// </summary>
        private static StormParamDescriptor PInt(string id, string label, int min, int max,
            Func<StormPortConfig, int> get, Action<StormPortConfig, int> set, StormBulkPolicy bulk = StormBulkPolicy.Constant)
            => new StormParamDescriptor
            {
                Id = id, Group = "port", LabelKey = label,
                Kind = StormFieldKind.Int, PerPort = true, Min = min, Max = max, BulkPolicy = bulk,
                Get = (c, i) => get(c.Ports[i]), Set = (c, i, v) => set(c.Ports[i], Convert.ToInt32(v, CultureInfo.InvariantCulture)) };

        /// <summary>
        /// The value crosses the descriptor as an int, not as an EnumType instance; EnumType only
        /// carries the type for callers that need its names.
        /// </summary>
        private static StormParamDescriptor PEnum(string id, string label, Type enumType,
            Func<StormPortConfig, int> get, Action<StormPortConfig, int> set)
            => new StormParamDescriptor
            {
                Id = id, Group = "port", LabelKey = label,
                Kind = StormFieldKind.Enum, PerPort = true, EnumType = enumType,
                Get = (c, i) => get(c.Ports[i]), Set = (c, i, v) => set(c.Ports[i], Convert.ToInt32(v, CultureInfo.InvariantCulture)) };

        /// <summary>
        /// Stores the dotted text as given; conversion to the device's comma form happens only in
        /// DiffTo.
        /// </summary>
        private static StormParamDescriptor PIp(string id, string label,
            Func<StormPortConfig, string> get, Action<StormPortConfig, string> set, string visibleWhen = null)
            => new StormParamDescriptor
            {
                Id = id, Group = "port", LabelKey = label,
                Kind = StormFieldKind.Ip, PerPort = true, VisibleWhen = visibleWhen,
                Get = (c, i) => get(c.Ports[i]), Set = (c, i, v) => set(c.Ports[i], (string)v ?? "") };
    }
}
