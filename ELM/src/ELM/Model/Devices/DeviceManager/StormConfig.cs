/*
 * Holds one STORM unit's settings as read from the device, and turns an edited copy back into
 * settings writes. Parse takes the key/value dictionary from StormConfigCodec.ParseKeyValues. It
 * converts comma-form IPs to dotted form and splits each plural field into PortCount per-port
 * strings, and any unparseable or out-of-range number falls back to a default. DiffTo compares
 * this instance against an edited clone and returns a list shaped for
 * StormConfigCodec.BuildSettingsBody. Status fields such as the Actual* addresses, MacAddress and
 * Uptime are filled by Parse but never compared by DiffTo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ELM.Model.Devices.DeviceManager
{
    // Config snapshot for one STORM. Named network fields are dotted decimal; Ports keeps
    // the device's per-port ordering. Clone() gives a working copy, and DiffTo (below)
    // yields the (key, value) deltas sent to the device.
    public sealed class StormConfig
    {
        public string ConfigName = "";
        public bool DhcpEnable;
        public string StaticIp = "";
        public string Netmask = "";
        public string GatewayIp = "";
        /// <summary>
        /// Ports always holds PortCount non-null entries. Parse and DiffTo index up to
        /// Ports.Length, and DiffTo assumes the proposed config has at least as many ports.
        /// </summary>
        public StormPortConfig[] Ports = NewPorts();
        public string ActualIp = "";
        public string ActualNetmask = "";
        public string ActualGatewayIp = "";
        public string MacAddress = "";
        public string FirmwareVersion = "";
        public string SerialNum = "";
        public string SacnCid = "";
        public int LinkSpeed;
        public long Uptime;
        public long LastUptime;
        public bool DhcpFallback;

        private static StormPortConfig[] NewPorts()
        {
            var a = new StormPortConfig[StormConfigCodec.PortCount];
            for (int i = 0; i < a.Length; i++) a[i] = new StormPortConfig();
            return a;
        }

        public StormConfig Clone()
        {
            // MemberwiseClone shares the Ports array and its elements, so both are replaced with
            // per-port clones. Without this, editing the copy would also change the original, and
            // DiffTo would find no deltas.
            var c = (StormConfig)MemberwiseClone();
            c.Ports = new StormPortConfig[Ports.Length];
            for (int i = 0; i < Ports.Length; i++) c.Ports[i] = Ports[i].Clone();
            return c;
        }

        public static StormConfig Parse(IReadOnlyDictionary<string, string> dict)
        {
            // A missing key reads as "", which each converter below maps to its default.
            string G(string k) => dict.TryGetValue(k, out var v) ? v : "";

            var c = new StormConfig();
            // G is only called after this check, so it never runs TryGetValue on a null
            // dictionary; a null input yields a default config.
            if (dict == null) return c;

            c.ConfigName = G("ConfigName");
            // Only the exact text "1" counts as true, so "true" or "01" read as false.
            c.DhcpEnable = G("DhcpEnable") == "1";
            // Configured addresses arrive as four comma-separated numbers and are stored dotted.
            // The Actual* values below are kept exactly as received.
            c.StaticIp = StormConfigCodec.IpCommaToDotted(G("StaticIpAddress"));
            c.Netmask = StormConfigCodec.IpCommaToDotted(G("NetmaskAddress"));
            c.GatewayIp = StormConfigCodec.IpCommaToDotted(G("GatewayIpAddress"));
            c.ActualIp = G("ActualIpAddress");
            c.ActualNetmask = G("ActualNetmaskAddress");
            c.ActualGatewayIp = G("ActualGatewayIpAddress");
            c.MacAddress = G("MacAddress");
            c.FirmwareVersion = G("Version");
            c.SerialNum = G("SerialNum");
            c.SacnCid = G("SacnCid");
            c.LinkSpeed = Int(G("LinkSpeed"));
            c.Uptime = Long(G("Uptime"));
            c.LastUptime = Long(G("LastUptime"));
            c.DhcpFallback = G("DhcpFallback") == "1";

            // SplitPerPort always returns PortCount entries and pads short lists with "", so
            // indexing by i below stays in range even when the device reports fewer values.
            string[] proto  = StormConfigCodec.SplitPerPort(G("ProtocolType"));
            string[] uni    = StormConfigCodec.SplitPerPort(G("UniverseNum"));
            string[] uniCnt = StormConfigCodec.SplitPerPort(G("UniverseCount"));
            string[] merge  = StormConfigCodec.SplitPerPort(G("MergeType"));
            string[] mergeErr = StormConfigCodec.SplitPerPort(G("MergeError"));
            string[] mode   = StormConfigCodec.SplitPerPort(G("DmxMode"));
            string[] speed  = StormConfigCodec.SplitPerPort(G("DmxSpeed"));
            string[] dmxAdr = StormConfigCodec.SplitPerPort(G("DmxAddress"));
            string[] chan   = StormConfigCodec.SplitPerPort(G("ChannelNum"));
            string[] repeat = StormConfigCodec.SplitPerPort(G("DmxRepeatRate"));
            string[] bcast  = StormConfigCodec.SplitPerPort(G("BroadcastType"));
            string[] tx     = StormConfigCodec.SplitPerPort(G("sACN_TXPriority"));

            for (int i = 0; i < c.Ports.Length; i++)
            {
                var p = c.Ports[i];
                // ClampInt returns the fallback for both unparseable and out-of-range input. For
                // example, ProtocolType "7" or "" becomes 0, and MergeType "5" becomes 1.
                p.InputProtocol = (StormInputProtocol)ClampInt(proto[i], 0, 2, 0);
                p.UniverseNum = Int(uni[i]);
                // IntOr keeps a nonzero default for a missing entry (UniverseCount 1, DmxAddress
                // 1, sACN priority 100), whereas Int gives 0.
                p.UniverseCount = IntOr(uniCnt[i], 1);
                p.Merge = (StormMergeMode)ClampInt(merge[i], 0, 2, 1);
                p.MergeError = mergeErr[i] == "1";
                p.DmxMode = (StormDmxMode)ClampInt(mode[i], 0, 4, 2);
                p.DmxSpeed = (StormDmxSpeed)ClampInt(speed[i], 0, 3, 0);
                p.DmxAddress = IntOr(dmxAdr[i], 1);
                p.ChannelSpacing = Int(chan[i]);
                p.DmxRepeatRate = Int(repeat[i]);
                p.BroadcastType = (StormBroadcastType)ClampInt(bcast[i], 0, 1, 0);
                // Unicast addresses are separate keys numbered from 1 rather than a per-port list,
                // so port index 0 reads UnicastIp1 and index 9 reads UnicastIp10.
                p.UnicastIp = StormConfigCodec.IpCommaToDotted(G($"UnicastIp{i + 1}"));
                p.SacnTxPriority = IntOr(tx[i], 100);
            }
            return c;
        }

        // Returns the deltas to send for an edit from this (current) config to `proposed`, and
        // sets requiresReboot when any network field or the DHCP flag changed. Per-port fields
        // merge into one comma-joined delta per FieldName for the whole bank.
        public IReadOnlyList<KeyValuePair<string, string>> DiffTo(StormConfig proposed, out bool requiresReboot)
        {
            var result = new List<KeyValuePair<string, string>>();
            requiresReboot = false;
            // A null proposal yields an empty list and no reboot.
            if (proposed == null) return result;

            if (ConfigName != proposed.ConfigName)
                result.Add(KV("ConfigName", proposed.ConfigName));
            if (DhcpEnable != proposed.DhcpEnable)
            {
                result.Add(KV("DhcpEnable", proposed.DhcpEnable ? "1" : "0"));
                requiresReboot = true;
            }
            // Network values are converted back to comma form only when they are emitted.
            if (StaticIp != proposed.StaticIp) { result.Add(KV("StaticIpAddress", StormConfigCodec.IpDottedToComma(proposed.StaticIp))); requiresReboot = true; }
            if (Netmask != proposed.Netmask)   { result.Add(KV("NetmaskAddress", StormConfigCodec.IpDottedToComma(proposed.Netmask))); requiresReboot = true; }
            if (GatewayIp != proposed.GatewayIp) { result.Add(KV("GatewayIpAddress", StormConfigCodec.IpDottedToComma(proposed.GatewayIp))); requiresReboot = true; }

            // Per-port fields coalesce into one comma-joined delta per FieldName; unicast is its own per-index key.
            PerPort(result, proposed, "ProtocolType",  p => Inv((int)p.InputProtocol));
            PerPort(result, proposed, "UniverseNum",   p => Inv(p.UniverseNum));
            PerPort(result, proposed, "UniverseCount", p => Inv(p.UniverseCount));
            PerPort(result, proposed, "MergeType",     p => Inv((int)p.Merge));
            PerPort(result, proposed, "DmxMode",       p => Inv((int)p.DmxMode));
            PerPort(result, proposed, "DmxSpeed",      p => Inv((int)p.DmxSpeed));
            PerPort(result, proposed, "DmxAddress",    p => Inv(p.DmxAddress));
            PerPort(result, proposed, "ChannelNum",    p => Inv(p.ChannelSpacing));
            PerPort(result, proposed, "DmxRepeatRate", p => Inv(p.DmxRepeatRate));
            PerPort(result, proposed, "BroadcastType", p => Inv((int)p.BroadcastType));
            PerPort(result, proposed, "sACN_TXPriority", p => Inv(p.SacnTxPriority));
            // Each changed port emits its own key, unlike the bank-wide keys above, so a change on
            // port index 2 alone sends only UnicastIp3. Per-port changes never set requiresReboot.
            for (int i = 0; i < Ports.Length; i++)
                if (Ports[i].UnicastIp != proposed.Ports[i].UnicastIp)
                    result.Add(KV($"UnicastIp{i + 1}", StormConfigCodec.IpDottedToComma(proposed.Ports[i].UnicastIp)));
            return result;
        }

        /// <summary>
        /// Serialises the selected field on both sides for every port, where `a` is the proposed
        /// config. If any port differs, the whole bank from `a` is sent. For example, with
        /// universes 0..9 and index 1 changed to 5, the delta is "0,5,2,3,4,5,6,7,8,9".
        /// </summary>
        private void PerPort(List<KeyValuePair<string, string>> result, StormConfig a,
                             string key, Func<StormPortConfig, string> sel)
        {
            bool dirty = false;
            var parts = new string[Ports.Length];
            for (int i = 0; i < Ports.Length; i++)
            {
                parts[i] = sel(a.Ports[i]);
                if (sel(Ports[i]) != parts[i]) dirty = true;
            }
            if (dirty) result.Add(KV(key, StormConfigCodec.JoinPerPort(parts)));
        }

        /// <summary>
        /// Invariant culture keeps numbers free of locale grouping or sign variants on both the
        /// parse and format sides.
        /// </summary>
        private static string Inv(int v) => v.ToString(CultureInfo.InvariantCulture);
        private static int Int(string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        private static int IntOr(string s, int d) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : d;
        private static long Long(string s) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        /// <summary>
        /// Both bounds are inclusive: with min 0 and max 2, the value 2 is kept and 3 falls back.
        /// </summary>
        private static int ClampInt(string s, int min, int max, int fallback)
            => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v >= min && v <= max ? v : fallback;
        private static KeyValuePair<string, string> KV(string k, string v) => new KeyValuePair<string, string>(k, v);
    }
}
