/*
 * Flattens a device plan into one display row for a preview list. The static From factory reads
 * the plan's device, current IP, proposed device and port values, schema and field changes, and
 * turns them into strings and flags. The helpers fall back to an empty string or a default number
 * when the proposal, key or port is missing. Apart from IsSelected, which notifies on change,
 * every property is set only in From.
 */
using System;
using System.Linq;

namespace ELM.ViewModel.DeviceManager
{
    public partial class PreviewRowViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public int Position { get; private set; }
        public string DeviceName { get; private set; } = "";
        public string Mac { get; private set; } = "";
        public string IpCurrent { get; private set; } = "";
        public string IpProposed { get; private set; } = "";
        public string NameProposed { get; private set; } = "";
        public string Protocol { get; private set; } = "";
        public string UniversesProposed { get; private set; } = "";
        public bool IpChanges { get; private set; }
        public ELM.Model.Devices.DeviceManager.RowVerdict Verdict { get; private set; }
        public string VerdictMessage { get; private set; } = "";
        public bool IsChange { get; private set; }

        /// <summary>
        /// Starts true, so each new row begins selected.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool _isSelected = true;

        public static PreviewRowViewModel From(ELM.Model.Devices.DeviceManager.DevicePlan dp)
        {
            // The proposed IP has three cases. With a proposal, no reset and a network source, it
            // shows the proposed ipAddress. With a proposal and reset set to true, it shows
            // "(factory default)". Otherwise it keeps the current IP.
            var isReset = Dev(dp, "reset") == "true";
            var netSrc = Dev(dp, "networkSource");
            var vm = new PreviewRowViewModel
            {
                Position = dp.Device?.Position ?? 0,
                DeviceName = dp.Device?.Device?.LongName ?? "",
                Mac = dp.Device?.Mac ?? "",
                IpCurrent = dp.CurrentIp ?? "",
                IpProposed = (dp.Proposed != null && !isReset && !string.IsNullOrEmpty(netSrc))
                    ? Dev(dp, "ipAddress")
                    : (dp.Proposed != null && isReset ? "(factory default)" : (dp.CurrentIp ?? "")),
                IpChanges = dp.Changes.Any(a => a.IsChange && (a.FieldId == "ipAddress" || a.FieldId == "networkSource")),
                NameProposed = Dev(dp, "deviceName"),
                Protocol = ProtocolOf(dp),
                UniversesProposed = UniverseSummary(dp),
                Verdict = dp.Verdict,
                VerdictMessage = dp.Changes.Select(a => a.Message).FirstOrDefault(a => !string.IsNullOrEmpty(a)) ?? "",
                IsChange = dp.Changes.Any(a => a.IsChange),
            };
            return vm;
        }

        /// <summary>
        /// Returns an empty string when there is no proposal or the key is absent.
        /// </summary>
        private static string Dev(ELM.Model.Devices.DeviceManager.DevicePlan a, string id) => a.Proposed != null && a.Proposed.Device.TryGetValue(id, out var x) ? x : "";

        /// <summary>
        /// Returns d when there is no proposal, the index is outside Ports, the key is missing or
        /// the value does not parse as an int.
        /// </summary>
        private static int PortInt(ELM.Model.Devices.DeviceManager.DevicePlan a, int i, string id, int d)
        {
            if (a.Proposed is null || i < 0 || i >= a.Proposed.Ports.Count || !a.Proposed.Ports[i].TryGetValue(id, out var s) || !int.TryParse(s, out var v))
                return d;
            return v;
        }

        /// <summary>
        /// Only port 0 is read. The raw option value is compared, as an invariant-culture string,
        /// with each schema option's V and replaced by that option's N. If nothing matches, the raw
        /// value is returned.
        /// </summary>
        private static string ProtocolOf(ELM.Model.Devices.DeviceManager.DevicePlan a)
        {
            if (a.Proposed == null || (a.Device?.PortCount ?? 0) == 0 || a.Proposed.Ports.Count == 0) return "";
            var raw = a.Proposed.Ports[0].TryGetValue("pixelTransportProtocolMode", out var t) ? t : "";
            var fld = a.Schema?.Field("pixelTransportProtocolMode");
            if (fld?.Options != null)
            {
                foreach (var o in fld.Options)
                    if (o.V.ToString(System.Globalization.CultureInfo.InvariantCulture) == raw) return o.N;
            }
            return raw;
        }

        private static string UniverseSummary(ELM.Model.Devices.DeviceManager.DevicePlan a)
        {
            if (a.Proposed == null || (a.Device?.PortCount ?? 0) == 0 || a.Proposed.Ports.Count == 0) return "";
            // For example, with PortCount 4 and 4 proposed ports, ports 0 and 3 are read. If their
            // universeStart values are 1 and 10 and universesPerPort is 2, then end = 10+2-1 = 11,
            // giving "1-11". A universesPerPort below 1 counts as 1.
            var n = Math.Min(a.Device.PortCount, a.Proposed.Ports.Count);
            var start = PortInt(a, 0, "universeStart", 0);
            var end = PortInt(a, n - 1, "universeStart", 0) + Math.Max(1, PortInt(a, n - 1, "universesPerPort", 1)) - 1;
            return start != end ? $"{start}-{end}" : $"{start}";
        }
    }
}
