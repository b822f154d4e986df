using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Xml;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ELM.Model
{
    /// <summary>
    /// Network interface binding for a server protocol. It follows a preferred NIC (by MAC, with the
    /// configured IP as a tie-breaker) and optionally declares a set of enabled MACs.
    /// </summary>
    public sealed class ServerNetworkBinding
    {
        /// <summary>How enabled NICs are used, independent of the selected/output network interface.</summary>
        public enum ENicMode
        {
            /// <summary>Follow the selected NIC only.</summary>
            Single = 0,
            /// <summary>Use the adapters whose MACs are enabled.</summary>
            Multiple = 1
        }

        private readonly string m_label;
        private string m_preferredMac = "";
        private string m_preferredIp = "";
        private readonly List<string> m_enabledMacs = new List<string>();

        public ServerNetworkBinding(string label)
        {
            m_label = label ?? "";
        }

        public string PreferredMAC { get { return m_preferredMac; } }
        public string PreferredIP { get { return m_preferredIp; } }
        public ENicMode Mode { get; set; }
        public IReadOnlyList<string> EnabledMacs { get { return m_enabledMacs; } }

        /// <summary>
        /// Establish the binding preference. When <paramref name="ip"/> is supplied it replaces the
        /// preferred address. Passing null leaves the preferred address untouched (or cleared when the MAC changed).
        /// </summary>
        public void setPreferred(string mac, string ip)
        {
            string m = mac ?? "";
            // A MAC that only differs in case counts as unchanged, so a null ip keeps the stored
            // address in that case.
            bool macChanged = !string.Equals(m, m_preferredMac, StringComparison.OrdinalIgnoreCase);
            m_preferredMac = m;
            if (ip != null)
            {
                m_preferredIp = ip;
            }
            else if (macChanged)
            {
                // A stale address from the previous card must not act as a tie-breaker for a
                // different MAC.
                m_preferredIp = "";
            }
        }

        /// <summary>Replace the declared MAC set. Empty MACs and duplicates are ignored.</summary>
        public void setEnabledMacs(IEnumerable<string> macs)
        {
            m_enabledMacs.Clear();
            if (macs == null)
            {
                return;
            }
            foreach (string mac in macs)
            {
                if (string.IsNullOrWhiteSpace(mac))
                {
                    continue;
                }
                string normalized = mac.Trim();
                // Duplicate detection ignores case, and the first spelling seen is the one kept.
                if (!m_enabledMacs.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                {
                    m_enabledMacs.Add(normalized);
                }
            }
        }

        /// <summary>
        /// Map the declared MAC bindings to present adapters. In single mode, or if none match,
        /// the selected adapter is used.
        /// </summary>
        public IReadOnlyList<NetworkAdapter> EffectiveAdapters(IReadOnlyList<NetworkAdapter> present, NetworkAdapter selected)
        {
            // Single mode ignores the enabled MAC set entirely, so the result is either empty or
            // exactly the selected adapter.
            if (Mode == ENicMode.Single)
            {
                return selected == null ? (IReadOnlyList<NetworkAdapter>)Array.Empty<NetworkAdapter>() : new[] { selected };
            }
            var list = new List<NetworkAdapter>();
            if (present != null)
            {
                // Order follows the enabled MAC list, not the present list, and each MAC yields at
                // most one adapter: the first present card with that MAC.
                foreach (string mac in m_enabledMacs)
                {
                    for (int i = 0; i < present.Count; i++)
                    {
                        var adapter = present[i];
                        if (adapter != null && string.Equals(adapter.mac, mac, StringComparison.OrdinalIgnoreCase))
                        {
                            list.Add(adapter);
                            break;
                        }
                    }
                }
            }
            // When no enabled MAC is present (or none are declared), the selected adapter is the
            // fallback so multiple mode never ends up with nothing while a selection exists.
            if (list.Count == 0 && selected != null)
            {
                list.Add(selected);
            }
            return list;
        }

        /// <summary>
        /// Multiple mode sends on the effective adapters. Single mode sends on the selected adapter
        /// followed by every other present adapter.
        /// </summary>
        public IReadOnlyList<NetworkAdapter> OutputSendAdapters(IReadOnlyList<NetworkAdapter> present, NetworkAdapter selected)
        {
            if (Mode != ENicMode.Single)
            {
                return EffectiveAdapters(present, selected);
            }

            var list = new List<NetworkAdapter>();
            if (selected != null)
            {
                list.Add(selected);
            }
            if (present != null)
            {
                for (int i = 0; i < present.Count; i++)
                {
                    var adapter = present[i];
                    // The selected card is skipped both by reference and by MAC, so a second
                    // object describing the same card is not sent on twice.
                    if (adapter != null && !ReferenceEquals(adapter, selected) && !sameCard(adapter, selected))
                    {
                        list.Add(adapter);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Map the preferred MAC to an adapter from <paramref name="effective"/>.
        /// </summary>
        public NetworkAdapter fallbackFor(IReadOnlyList<NetworkAdapter> effective)
        {
            if (effective == null || effective.Count == 0)
            {
                return null;
            }
            // Outside multiple mode the first effective adapter is used, which from
            // EffectiveAdapters is the selected one.
            if (Mode != ENicMode.Multiple)
            {
                return effective[0];
            }
            // In multiple mode only the preferred MAC counts; if it is not among the effective
            // adapters the result is null rather than the first entry.
            for (int i = 0; i < effective.Count; i++)
            {
                if (string.Equals(effective[i]?.mac, m_preferredMac, StringComparison.OrdinalIgnoreCase))
                {
                    return effective[i];
                }
            }
            return null;
        }

        // -- persistence: element order (macAddress, ipv4, bindingMode, adapterMacs) --

        public void save(XmlNode node, NetworkAdapter current)
        {
            // The live adapter wins over the stored preference, so saving writes what is actually
            // in use and the next load prefers that card.
            XmlHelpers.setChildValue(node, "macAddress", current?.mac ?? m_preferredMac ?? "");
            XmlHelpers.setChildValue(node, "ipv4", current?.ip ?? m_preferredIp ?? "");
            // Any mode other than Multiple is written as "single", matching how load treats
            // unknown values.
            XmlHelpers.setChildValue(node, "bindingMode", Mode == ENicMode.Multiple ? "multiple" : "single");
            XmlHelpers.setChildValue(node, "adapterMacs", string.Join(",", m_enabledMacs));
        }

        public void load(XmlNode node)
        {
            m_preferredMac = XmlHelpers.getOptionalChildAsString(node, "macAddress", "");
            m_preferredIp = XmlHelpers.getOptionalChildAsString(node, "ipv4", "");
            string mode = XmlHelpers.getOptionalChildAsString(node, "bindingMode", "single");
            // Anything but "multiple" (case-insensitive), including a missing element, loads as
            // Single.
            Mode = string.Equals(mode, "multiple", StringComparison.OrdinalIgnoreCase) ? ENicMode.Multiple : ENicMode.Single;
            m_enabledMacs.Clear();
            // The MAC set is stored as one comma-joined string; splitting "aa, ,bb,aa" keeps "aa"
            // and "bb" once each after trimming and dropping blanks.
            foreach (string mac in XmlHelpers.getOptionalChildAsString(node, "adapterMacs", "").Split(',', StringSplitOptions.None))
            {
                string normalized = mac.Trim();
                if (normalized.Length > 0 && !m_enabledMacs.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                {
                    m_enabledMacs.Add(normalized);
                }
            }
        }

        /// <summary>
        /// Select an adapter, passing the preferred MAC and the configured IP as a tie-breaker.
        /// </summary>
        public NetworkAdapter select(List<NetworkAdapter> adapters)
        {
            return NetworkAdapter.findSuitableFromList(adapters, m_preferredMac, m_preferredIp);
        }

        public override string ToString()
        {
            return $"{m_label} mac={m_preferredMac} ip={m_preferredIp}";
        }

        private static bool sameCard(NetworkAdapter a, NetworkAdapter b)
        {
            // An adapter without a MAC never matches, so such adapters are all kept in the send
            // list.
            if (!string.IsNullOrEmpty(a.mac) && b != null)
            {
                return string.Equals(a.mac, b.mac, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }
    }
}
