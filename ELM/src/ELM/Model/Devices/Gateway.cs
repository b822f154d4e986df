/*
 * Models one discovered gateway as an observable object and builds it from discovery replies.
 * OnGatewayDiscovered makes a key from IP and long name and filters the disabled port list against
 * the enabled one. It then builds a fresh Gateway, fills gaps from any gateway the registry
 * already holds under that key, and passes the new object to the registry. Gateway's computed text
 * and status properties read the observable fields, and the NotifyPropertyChangedFor attributes
 * raise change events for them when a listed source field changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELM.Model.Devices
{
    // One physical gateway node. Identity lives here; other objects refer to
    // it by Key.
    public partial class Gateway : ObservableObject
    {
        private readonly string m_key;

        public Gateway(string key)
        {
            // A null key becomes empty, so Key is never null. DisplayLabel then falls through to
            // "New Gateway" when no name or IP is set.
            m_key = key ?? "";
        }

        public string Key => m_key;

        public string DisplayLabel
        {
            get
            {
                string name = !string.IsNullOrWhiteSpace(ShortName) ? ShortName : !string.IsNullOrWhiteSpace(LongName) ? LongName : null;
                bool hasIp = !string.IsNullOrWhiteSpace(Ip);
                if (name != null && hasIp) return name + " (" + Ip + ")";
                if (name != null) return name;
                if (hasIp) return Ip;
                // Reached only with no name and no IP. A key built by MakeKey always contains an
                // underscore, so it is never empty here.
                if (!string.IsNullOrEmpty(Key)) return Key;
                return "New Gateway";
            }
        }

        /// <summary>
        /// Each change to the adapter MAC raises notifications for the three NicIdentity-derived
        /// properties, which are recomputed on every read.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(NicLabel))]
        [NotifyPropertyChangedFor(nameof(NicBrush))]
        [NotifyPropertyChangedFor(nameof(NicTag))]
        private string _sourceNicMac = "";

        // Adapter identity derived from SourceNicMac, raised whenever it changes.
        public string NicLabel => NicIdentity.DisplayFor(SourceNicMac);
        public System.Windows.Media.Brush NicBrush => NicIdentity.BrushFor(SourceNicMac);
        public string NicTag => NicIdentity.TagFor(SourceNicMac);

        public bool IsOnline => Presence == GatewayPresence.Online;

        // Status text. An unreachable gateway reads differently depending on
        // whether the last ping answered, failed, or no ping has run at all.
        public string PresenceText
        {
            get
            {
                switch (Presence)
                {
                    case GatewayPresence.Online:
                        return "Online";
                    case GatewayPresence.Unreachable:
                        if (RespondsToPing == true) return "Unreachable";
                        if (RespondsToPing == false) return "Not Found";
                        return "Status unknown";
                    // Every GatewayPresence value other than Online and Unreachable reads
                    // "Pending".
                    default:
                        return "Pending";
                }
            }
        }

        // The operator's installation name when set, otherwise LongName.
        public string DisplayName
        {
            get
            {
                // A whitespace-only InstallName counts as unset, and LongName is returned even
                // when it is itself empty.
                if (string.IsNullOrWhiteSpace(InstallName)) return LongName;
                return InstallName;
            }
        }

        [ObservableProperty]
        private string _ip = "";

        [ObservableProperty]
        private string _macAddress = "";

        [ObservableProperty]
        private string _shortName = "";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayName))]
        private string _longName = "";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayName))]
        private string _installName = "";

        [ObservableProperty]
        private ushort _estaCode;

        [ObservableProperty]
        private int _oem;

        [ObservableProperty]
        private string _firmwareVersion = "";

        [ObservableProperty]
        private DateTime _lastSeenUtc;

        // Number of enabled ports.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RdmStatus))]
        [NotifyPropertyChangedFor(nameof(RdmTotalPortCount))]
        [NotifyPropertyChangedFor(nameof(RdmPortSummary))]
        private int _portCount;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RdmStatus))]
        private bool _rdmCapable;

        // Number of ports reported as installed but not enabled.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RdmStatus))]
        [NotifyPropertyChangedFor(nameof(RdmTotalPortCount))]
        [NotifyPropertyChangedFor(nameof(RdmPortSummary))]
        private int _rdmDisabledPortCount;

        // Per-gateway RDM rollup from RdmCapable, PortCount and RdmDisabledPortCount.
        public GatewayRdmStatus RdmStatus
        {
            get
            {
                // The checks run in order. Not capable overrides any port counts, and a single
                // enabled port gives Enabled even if others are disabled. A capable gateway with
                // both counts at zero is Unknown.
                if (!RdmCapable) return GatewayRdmStatus.NotCapable;
                // At least one enabled port.
                if (PortCount > 0) return GatewayRdmStatus.Enabled;
                if (RdmDisabledPortCount > 0) return GatewayRdmStatus.Disabled;
                return GatewayRdmStatus.Unknown;
            }
        }

        // Enabled plus disabled ports.
        public int RdmTotalPortCount => PortCount + RdmDisabledPortCount;

        public string RdmPortSummary
        {
            get
            {
                // With PortCount 3 and RdmDisabledPortCount 1 this gives "3 of 4 BT DMX Output
                // Ports enabled". With no disabled ports it gives "3 BT DMX Output Ports".
                if (RdmDisabledPortCount > 0)
                    return string.Format(CultureInfo.InvariantCulture, "{0} of {1} BT DMX Output Ports enabled", PortCount, RdmTotalPortCount);
                return string.Format(CultureInfo.InvariantCulture, "{0} BT DMX Output Ports", PortCount);
            }
        }

        // Rounded response time, or empty until a response time has been
        // measured (AvgResponseMs starts at a negative sentinel).
        public string AvgResponseText
        {
            get
            {
                // The negated comparison also rejects NaN, because NaN >= 0 is false.
                if (!(_avgResponseMs >= 0d)) return "";
                // Math.Round rounds midpoints to even by default, so 12.5 becomes "12ms" and 13.5
                // becomes "14ms".
                return ((int)Math.Round(_avgResponseMs)).ToString(CultureInfo.InvariantCulture) + "ms";
            }
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AvgResponseText))]
        private double _avgResponseMs = -1.0;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsOnline))]
        [NotifyPropertyChangedFor(nameof(PresenceText))]
        private GatewayPresence _presence;

        // null = not pinged; true/false = result of the last ping.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PresenceText))]
        private bool? _respondsToPing;

        [ObservableProperty]
        private GatewayHealth _health;

        // Addresses of the enabled ports; never null.
        private IReadOnlyList<int> m_portAddresses = Array.Empty<int>();

        public IReadOnlyList<int> PortAddresses
        {
            get => m_portAddresses;
            // Null is swapped for an empty array so readers can enumerate without checks. These
            // lists raise no change notification when set.
            set => m_portAddresses = value ?? Array.Empty<int>();
        }

        // Addresses of the ports that are installed but not enabled; never null.
        private IReadOnlyList<int> m_rdmDisabledPortAddresses = Array.Empty<int>();

        public IReadOnlyList<int> RdmDisabledPortAddresses
        {
            get => m_rdmDisabledPortAddresses;
            set => m_rdmDisabledPortAddresses = value ?? Array.Empty<int>();
        }

        // Identity token: "<ip>_<longName>".
        public static string MakeKey(string ip, string longName)
            => string.Format(CultureInfo.InvariantCulture, "{0}_{1}", ip ?? "", longName ?? "");
    }

    // Builds Gateway nodes from discovery results and hands them to the
    // DeviceRegistry.
    public sealed class GatewayDiscovery
    {
        private readonly DeviceRegistry m_registry;

        public GatewayDiscovery(DeviceRegistry registry)
        {
            // The registry is required because every discovery both reads from it and writes to
            // it.
            m_registry = registry ?? throw new ArgumentNullException(nameof(registry));
        }

        public DeviceRegistry Registry => m_registry;

        // PortCount follows the length of portAddresses when given. Disabled
        // addresses that also appear among the enabled ones are dropped.
        public string OnGatewayDiscovered(string ip, string longName, string shortName, int bindIndex, int portCount, bool isOnline, DateTime seenUtc, IReadOnlyList<int> portAddresses = null, ushort estaCode = 0, int oem = 0, string firmwareVersion = null, string macAddress = null, bool? rdmCapable = null, IReadOnlyList<int> disabledPortAddresses = null, string sourceNicMac = null)
        {
            // The key uses only IP and long name, so a reply with a changed long name or IP
            // produces a separate entry rather than merging with the old one.
            string key = Gateway.MakeKey(ip, longName);
            // Filtering happens before construction so that RdmDisabledPortCount matches the list
            // actually stored.
            IReadOnlyList<int> disabled = ExcludeEnabled(disabledPortAddresses, portAddresses);
            var gateway = new Gateway(key)
            {
                Ip = ip ?? "",
                LongName = longName ?? "",
                ShortName = shortName ?? "",
                PortCount = portAddresses != null ? portAddresses.Count : portCount,
                Presence = isOnline ? GatewayPresence.Online : GatewayPresence.Unreachable,
                RespondsToPing = null,
                LastSeenUtc = seenUtc,
                PortAddresses = portAddresses,
                RdmDisabledPortAddresses = disabled,
                RdmDisabledPortCount = disabled.Count,
                EstaCode = estaCode,
                Oem = oem,
                FirmwareVersion = firmwareVersion ?? "",
                MacAddress = macAddress ?? "",
                RdmCapable = rdmCapable ?? false,
                SourceNicMac = sourceNicMac ?? "",
            };
            // Keep earlier metadata where this reply left it empty.
            if (m_registry.TryGetGateway(key, out Gateway existing) && existing != null)
            {
                // Only these six fields come from the earlier entry. InstallName, RespondsToPing,
                // Health, AvgResponseMs and the port lists come from this reply or their defaults.
                // Zero and empty count as not reported, so a reply cannot reset known values to
                // zero or empty. RdmCapable uses HasValue, so an explicit false does replace an
                // earlier true.
                if (gateway.EstaCode == 0) gateway.EstaCode = existing.EstaCode;
                if (gateway.Oem == 0) gateway.Oem = existing.Oem;
                if (string.IsNullOrEmpty(gateway.FirmwareVersion)) gateway.FirmwareVersion = existing.FirmwareVersion;
                if (string.IsNullOrEmpty(gateway.MacAddress)) gateway.MacAddress = existing.MacAddress;
                if (!rdmCapable.HasValue) gateway.RdmCapable = existing.RdmCapable;
                if (string.IsNullOrEmpty(gateway.SourceNicMac)) gateway.SourceNicMac = existing.SourceNicMac;
            }
            // The registry receives the new instance, not a mutated copy of the existing one.
            m_registry.AddOrUpdateGateway(gateway);
            // The caller receives the key so it can look the gateway up later.
            return key;
        }

        // Drops disabled addresses that also appear in the enabled list.
        private static IReadOnlyList<int> ExcludeEnabled(IReadOnlyList<int> disabled, IReadOnlyList<int> enabled)
        {
            // With no disabled ports the shared empty array is returned. With no enabled ports the
            // caller's disabled list is returned as is, uncopied and unfiltered.
            if (disabled == null || disabled.Count == 0) return Array.Empty<int>();
            if (enabled == null || enabled.Count == 0) return disabled;
            // The hash set gives constant-time lookups, and the original order of disabled is
            // kept. For example, disabled [3,1,3] with enabled [1] yields [3,3], because
            // duplicates are not removed.
            var enabledSet = new HashSet<int>(enabled);
            var result = new List<int>(disabled.Count);
            for (int i = 0; i < disabled.Count; i++)
            {
                if (!enabledSet.Contains(disabled[i])) result.Add(disabled[i]);
            }
            return result;
        }
    }
}
