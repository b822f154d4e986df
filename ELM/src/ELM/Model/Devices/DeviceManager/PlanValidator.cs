using System;
using System.Collections.Generic;
using System.Linq;

namespace ELM.Model.Devices.DeviceManager
{
    /// <summary>
    /// Gate C: collision detection. A field plan's values are *validated* before it may apply — duplicate
    /// IPs, overlapping or out-of-range port/universe blocks, an off-subnet static, and network changes get
    /// precise Notices instead of "apply and hope". This stage turns whatever is unresolvable into Block
    /// verdicts.
    ///
    /// Findings are recorded on the field plan they concern (escalated if an earlier check raised the same
    /// field).
    /// </summary>
    public static class PlanValidator
    {
        /// <summary>
        /// Validate one NIC at a time — the field application path: a field plan came from a single NIC's
        /// pass, so its rows are checked against that NIC's subnet and the Registry as it looked on that
        /// NIC. Without <paramref name="nics"/>, duplicate/range/overlap checks still run.
        /// </summary>
        public static ValidatedPlan Validate(
            Plan plan,
            IEnumerable<Gateway> registryGateways,
            IReadOnlyList<IpSubnet> nics,
            bool allowOffSubnet = false)
            => ValidatePerDevice(plan, registryGateways, _ => nics, allowOffSubnet);

        /// <param name="subnetsFor">the subnets a device is checked against (a static is checked against the
        /// NIC its proposed IP actually landed on); Validate passes one fixed list.</param>
        /// <param name="nicNameFor">display name for a device's checked NIC; Validate leaves it out (one
        /// NIC, already named in the dialog title).</param>
        public static ValidatedPlan ValidatePerDevice(
            Plan plan,
            IEnumerable<Gateway> registryGateways,
            Func<DevicePlan, IReadOnlyList<IpSubnet>> subnetsFor,
            bool allowOffSubnet = false,
            Func<DevicePlan, string> nicNameFor = null)
        {
            // A null plan validates as empty, so the result is always a non-null ValidatedPlan.
            List<DevicePlan> devices = plan?.Devices ?? [];
            subnetsFor ??= _ => [];
            List<Gateway> registry = registryGateways != null ? [.. registryGateways] : [];

            // Unsupported rows and rows with no proposed payload take part in no check, but they
            // still get their verdict recomputed below from devices.
            List<DevicePlan> rows = [.. devices.Where(a => a.Verdict != RowVerdict.Unsupported && a.Proposed != null)];
            // MACs of devices this plan covers; a registry gateway with one of these MACs is being
            // replaced by the plan, so its old IP is not a collision.
            HashSet<string> registered = [.. devices.Where(a => a.Device != null).Select(a => a.Device.Mac)];

            // --- duplicate static IPs among the plan's rows -------------------------------------
            Dictionary<string, List<DevicePlan>> byIp = new(StringComparer.Ordinal);
            foreach (DevicePlan dp in rows)
            {
                // DHCP rows and malformed IPs are left out here; malformed ones are blocked by the
                // value check further down.
                if (IsStatic(dp) && IpMath.IsValidIpv4(StaticIp(dp)))
                    Bucket(byIp, StaticIp(dp)).Add(dp);
            }
            foreach (KeyValuePair<string, List<DevicePlan>> grp in byIp)
            {
                // Every row sharing the address is blocked, not just the later ones, because
                // nothing says which one should keep it.
                if (grp.Value.Count > 1)
                    foreach (DevicePlan dp in grp.Value)
                        MarkDevice(
                            dp,
                            FieldIds.IpAddress,
                            Severity.Block,
                            "Duplicate IP: another device in this plan uses this address.");
            }

            // --- IP collides with a *live* registry entry we did not plan to replace -------------
            foreach (DevicePlan dp in rows)
            {
                // The compare below is plain string equality, so an IP written in another textual
                // form is not counted as a collision.
                if (!IsStatic(dp) || !IpMath.IsValidIpv4(StaticIp(dp)))
                    continue;
                foreach (Gateway gw in registry)
                    if (gw != null && !string.IsNullOrEmpty(gw.Ip)
                        && !registered.Contains(DeviceAssignmentTable.NormalizeMac(gw.MacAddress))
                        && gw.Ip == StaticIp(dp))
                    {
                        // One blocking notice per row is enough; break stops after the first
                        // matching gateway.
                        MarkDevice(
                            dp,
                            FieldIds.IpAddress,
                            Severity.Block,
                            "This address is already used by "
                            + (gw.LongName ?? gw.Ip));
                        break;
                    }
            }

            // --- port/universe blocks: per-value range + cross-row overlap ----------------------
            // keyed by (protocol, universe); overlaps only count within one protocol.
            Dictionary<(int sw, int universe), List<(DevicePlan dp, int port)>> byBlock = new();
            // Each port's span is expanded into single universes, so a block of start 10 and count
            // 4 lands in buckets 10, 11, 12 and 13 of its protocol.
            foreach (DevicePlan dp in rows)
            {
                if (!HasField(dp, FieldIds.CblUniverseStart))
                    continue;
                int ports = PortCount(dp);
                for (int i = 0; i < ports; i++)
                {
                    int proto = PortInt(dp, i, FieldIds.CblProtocol, 0);
                    int start = PortInt(dp, i, FieldIds.CblUniverseStart, 0);
                    // A count of zero or less still claims its start universe, so an empty block
                    // can still overlap.
                    int count = Math.Max(1, PortInt(dp, i, FieldIds.CblUniverseCount, 1));
                    for (int u = start; u < start + count; u++)
                        Bucket(byBlock, (proto, u)).Add((dp, i));
                }
            }
            foreach (KeyValuePair<(int sw, int universe), List<(DevicePlan dp, int port)>> blk in byBlock)
            {
                // Overlaps within one device are skipped; only blocks shared across different
                // devices are blocked.
                if (blk.Value.Count <= 1 || blk.Value.Select(a => a.dp).Distinct().Count() <= 1)
                    continue; // one device, or repeats of its own block — not actionable cross-row
                foreach ((DevicePlan dp, int port) in blk.Value)
                    MarkPort(dp, FieldIds.CblUniverseStart, port, Severity.Block,
                        "Universe block overlaps another port in the plan: " + ProtoName(blk.Key.sw));
            }

            // --- per-row range checks (per value, even outside a fittable span) ------------------
            foreach (DevicePlan dp in rows)
            {
                // A profile without a universe-start field is assumed to have no port blocks to
                // check.
                int ports = HasField(dp, FieldIds.CblUniverseStart) ? PortCount(dp) : 0;
                for (int i = 0; i < ports; i++)
                {
                    int proto = PortInt(dp, i, FieldIds.CblProtocol, 0);
                    int start = PortInt(dp, i, FieldIds.CblUniverseStart, 0);
                    int count = PortInt(dp, i, FieldIds.CblUniverseCount, 1);
                    (int lo, int hi) = UniverseRange(proto);
                    ConfigField universeDef = dp.Schema?.Field(FieldIds.CblUniverseStart);
                    // A positive schema Max narrows the protocol's range but never widens it.
                    if (universeDef != null && universeDef.Max > 0)
                        hi = Math.Min(hi, universeDef.Max);
                    // Example: start 510 with count 4 ends at 513, past a hi of 511, so the block
                    // is out of range.
                    int end = start + Math.Max(1, count) - 1;
                    if (start < lo || end > hi)
                        MarkPort(dp, FieldIds.CblUniverseStart, i, Severity.Block,
                            "Universe block is outside this switch's range.");

                    // Universe count past the profile's range.
                    if (HasField(dp, FieldIds.CblUniverseCount) && (count < 1 || count > MaxUniverseCount(dp)))
                        MarkPort(dp, FieldIds.CblUniverseCount, i, Severity.Block,
                            "Universe count is outside this device's range.");

                    // The fallback of 1 makes a missing or unparsable start code pass.
                    if (HasField(dp, FieldIds.CblStartCode))
                    {
                        int sc = PortInt(dp, i, FieldIds.CblStartCode, 1);
                        if (sc is < 1 or > 512)
                            MarkPort(dp, FieldIds.CblStartCode, i, Severity.Block,
                                "Start code is outside the valid range (1–512).");
                    }
                }
            }

            // --- static IP values outside the proposed payload (paste/field edits downstream) ----
            foreach (DevicePlan dp in rows)
            {
                // These checks cover values that reach the proposed payload directly and so may be
                // malformed even where earlier passes skipped them.
                if (!IsStatic(dp))
                    continue;
                // An empty IP is not flagged here; only a present value that fails to parse is
                // blocked.
                if (!string.IsNullOrEmpty(StaticIp(dp)) && !IpMath.IsValidIpv4(StaticIp(dp)))
                    MarkDevice(dp, FieldIds.IpAddress, Severity.Block, "Static IP is not a valid IPv4 address.");
                string mask = DevStr(dp, FieldIds.SubnetMask);
                if (!string.IsNullOrEmpty(mask) && !IpMath.IsValidIpv4(mask))
                    MarkDevice(dp, FieldIds.SubnetMask, Severity.Block, "Subnet mask is not a valid IPv4 mask.");
            }

            // --- static IP off its effective subnet ---------------------------------------------
            // Each device is checked against the subnets of the NIC that would actually carry it (subnetsFor).
            if (!allowOffSubnet)
            foreach (DevicePlan dp in rows)
            {
                // A device with no subnets to check against is skipped, so the check only runs
                // where a NIC is known.
                IReadOnlyList<IpSubnet> subnets = subnetsFor(dp) ?? [];
                if (subnets.Count == 0 || !IsStatic(dp) || !IpMath.TryToUInt(StaticIp(dp), out uint ip))
                    continue;
                if (!subnets.Any(n => n.Contains(ip)))
                    MarkDevice(
                        dp,
                        FieldIds.IpAddress,
                        Severity.Block,
                        "Not on the NIC's subnet — won't be reachable (unless the network has a router)"
                        + WhereChecked(nicNameFor?.Invoke(dp), subnets));
            }

            // --- IP equals the device's own subnet address or broadcast --------------------------
            foreach (DevicePlan dp in rows)
            {
                // This check runs even when allowOffSubnet is set, but only against a subnet that
                // actually contains the IP.
                if (!IsStatic(dp) || !IpMath.TryToUInt(StaticIp(dp), out uint ip))
                    continue;
                IReadOnlyList<IpSubnet> subnets = subnetsFor(dp) ?? [];
                int owner = -1;
                // The first subnet containing the IP decides which network and broadcast address
                // apply.
                for (int k = 0; k < subnets.Count; k++)
                    if (subnets[k].Contains(ip)) { owner = k; break; }
                if (owner < 0)
                    continue;
                IpSubnet n = subnets[owner];
                uint mask = n.Mask;
                if (mask == 0)
                    continue; // /0 — everything is on it; nothing's address or broadcast
                if ((ip & ~mask) == 0)
                    MarkDevice(dp, FieldIds.IpAddress, Severity.Block, "This is the subnet address, not a host.");
                else if ((ip & ~mask) == ~mask)
                    MarkDevice(dp, FieldIds.IpAddress, Severity.Block,
                        "This is the subnet's broadcast address, not a host.");
            }

            // --- network settings want to change → warn -----------------------------------------
            foreach (DevicePlan dp in rows)
                if (dp.NetworkChanged && dp.Changes.Any(a => a.IsChange && !a.PortIndex.HasValue))
                    MarkDevice(
                        dp,
                        FieldIds.IpAddress,
                        Severity.Warn,
                        "Network settings would change — confirm before flashing (the device reboots and may need a fresh DHCP lease to stay reachable).");

            // --- recompute the per-device verdict from the (possibly escalated) field verdicts ----
            foreach (DevicePlan dp in devices)
            {
                // Unsupported rows keep their verdict; every other row, including those skipped
                // above, is recomputed.
                if (dp.Verdict == RowVerdict.Unsupported)
                    continue;
                // This relies on Severity being ordered so that a larger value means a worse
                // finding.
                int worst = dp.Changes.Count > 0 ? dp.Changes.Max(a => (int)a.Severity) : 0;
                bool anyChanges = dp.Changes.Any(a => a.IsChange);
                // Verdict priority is Block, then Warn, then any real change, otherwise NoChange.
                dp.Verdict = worst >= (int)Severity.Block
                    ? RowVerdict.Blocked
                    : worst >= (int)Severity.Warn ? RowVerdict.Warning
                    : anyChanges ? RowVerdict.Ready
                    : RowVerdict.NoChange;
            }

            // Devices is the full list, not just the checked rows, so unsupported rows stay in the
            // counts.
            ValidatedPlan validated = new() { Devices = devices };
            validated.RecomputeCounts();
            return validated;
        }

        // --- helpers ---------------------------------------------------------------------------

        private static string WhereChecked(string nic, IReadOnlyList<IpSubnet> subnets)
        {
            // With no NIC name nothing is appended; Validate never passes one.
            if (string.IsNullOrWhiteSpace(nic))
                return "";
            // At most three subnets are listed to keep the message short; the rest are summed up
            // as a count.
            string nets = string.Join(", ", subnets.Take(3).Select(Describe));
            if (subnets.Count > 3)
                nets += $" (+{subnets.Count - 3} more)";
            return nets.Length == 0 ? "; see " + nic + "." : $"; see {nic} ({nets}).";
        }
        private static string Describe(IpSubnet n)
        {
            // dotted mask as /len when the mask is contiguous
            uint mask = n.Mask;
            int len = 0;
            for (uint m = 0x8000_0000u; len < 32 && (mask & m) != 0; len++, m >>= 1)
            {
            }
            // A mask is contiguous when nothing is left after shifting out the leading ones;
            // otherwise the dotted mask is shown.
            return len == 32 || (mask << len) == 0
                ? $"{IpMath.FromUInt(n.Network & n.Mask)}/{len}"
                : $"{IpMath.FromUInt(n.Network & n.Mask)} mask {IpMath.FromUInt(mask)}";
        }

        /// <summary>
        /// Any DHCP value other than "1", including a missing one, counts as static.
        /// </summary>
        private static bool IsStatic(DevicePlan dp) => dp.Proposed != null && DevStr(dp, FieldIds.IpDhcp) != "1";
        private static string StaticIp(DevicePlan dp) => DevStr(dp, FieldIds.IpAddress);

        private static string DevStr(DevicePlan dp, string id)
            => dp.Proposed != null && dp.Proposed.Device.TryGetValue(id, out string v) ? v : "";

        private static bool HasField(DevicePlan dp, string id) => dp.Schema?.Field(id) != null;

        /// <summary>
        /// The count is capped by both the device's reported port count and the proposed port rows,
        /// so indexing never goes past either.
        /// </summary>
        private static int PortCount(DevicePlan dp)
            => Math.Min(Math.Max(dp.Device?.PortCount ?? 0, 0), dp.Proposed?.Ports.Count ?? 0);

        /// <summary>
        /// A missing index, missing key or non-integer text gives the fallback; parsing is culture
        /// invariant.
        /// </summary>
        private static int PortInt(DevicePlan dp, int i, string id, int fallback)
            => dp.Proposed != null && i is >= 0 && i < dp.Proposed.Ports.Count
               && dp.Proposed.Ports[i].TryGetValue(id, out string v)
               && int.TryParse(v, System.Globalization.NumberStyles.Integer,
                               System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : fallback;

        private static int MaxUniverseCount(DevicePlan dp)
        {
            ConfigField countField = dp.Schema?.Field(FieldIds.CblUniverseCount);
            // With no positive schema Max, the count limit defaults to 4.
            return countField is { Max: > 0 } ? countField.Max : 4;
        }

        private static (int lo, int hi) UniverseRange(int protocol) => protocol switch
        {
            0 => (0, 32767),
            1 => (1, 63999),
            2 => (0, 255),
            _ => (0, 63999),
        };

        /// <summary>
        /// Only used to label overlap messages; unknown protocol numbers appear as "switch" and the
        /// number.
        /// </summary>
        private static string ProtoName(int sw) => sw switch { 0 => "6000", 1 => "sACN", 2 => "Serial DMX", 3 => "pixel output", _ => "switch " + sw };

        private static List<TVal> Bucket<TKey, TVal>(Dictionary<TKey, List<TVal>> map, TKey key)
        {
            // Creates the list on first use, so callers can add without checking.
            if (!map.TryGetValue(key, out List<TVal> lst))
                map[key] = lst = [];
            return lst;
        }

        private static void MarkDevice(DevicePlan dp, string fieldId, Severity severity, string message)
        {
            // A finding reuses the device's existing change for that field, so it escalates that
            // change instead of duplicating it.
            FieldChange fc = dp.Changes.FirstOrDefault(a => a.FieldId == fieldId)
                             ?? Add(dp, new FieldChange { FieldId = fieldId, Label = fieldId, IsChange = false });
            Escalate(fc, severity, message);
        }

        private static void MarkPort(DevicePlan dp, string fieldBase, int port, Severity severity, string message)
        {
            // Lookup order is the per-port change first, then a device-wide change for the field,
            // then a new entry named like base.port.
            FieldChange fc = dp.Changes.FirstOrDefault(a => a.PortIndex == port && a.FieldId.StartsWith(fieldBase + ".", StringComparison.Ordinal))
                             ?? dp.Changes.FirstOrDefault(a => a.PortIndex == null && a.FieldId == fieldBase)
                             ?? Add(dp, new FieldChange { FieldId = fieldBase + '.' + port, Label = fieldBase, PortIndex = port, IsChange = false });
            Escalate(fc, severity, message);
        }

        private static FieldChange Add(DevicePlan dp, FieldChange fc)
        {
            dp.Changes.Add(fc);
            return fc;
        }

        private static void Escalate(FieldChange fc, Severity severity, string message)
        {
            // A finding only replaces a message when it is worse; an equal one fills the message
            // only if it is empty.
            if (severity > fc.Severity)
            {
                fc.Severity = severity;
                fc.Message = message;
            }
            else if (fc.Severity == severity && string.IsNullOrEmpty(fc.Message))
                fc.Message = message;
        }
    }
}
