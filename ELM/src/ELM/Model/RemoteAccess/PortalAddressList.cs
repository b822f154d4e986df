using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ELM.Model.RemoteAccess
{
    /// <summary>
    /// A network endpoint an interface reports, with the facts needed to choose among several a machine has.
    /// </summary>
    public sealed class PortalAddress
    {
        public PortalAddress(string url, PortalAddressKind kind, string adapterName)
        {
            Url = url;
            Kind = kind;
            // A null adapter name becomes empty, so callers can compare or display it without a
            // null check.
            AdapterName = adapterName ?? "";
        }

        public string Url { get; }
        public PortalAddressKind Kind { get; }
        public string AdapterName { get; }

        public override string ToString() { return Url; }
    }

    /// <summary>
    /// An address an interface reports, with the adapter it belongs to.
    /// </summary>
    public sealed class AdapterAddress
    {
        public AdapterAddress(IPAddress address, string adapterName, string adapterDescription, NetworkInterfaceType type, OperationalStatus status)
        {
            Address = address;
            AdapterName = adapterName ?? "";
            AdapterDescription = adapterDescription ?? "";
            Type = type;
            Status = status;
        }

        public IPAddress Address { get; }
        public string AdapterName { get; }
        public string AdapterDescription { get; }
        public NetworkInterfaceType Type { get; }
        public OperationalStatus Status { get; }
    }

    /// <summary>
    /// The addresses the remote interface offers freely: every usable IPv4 address of every interface, with the
    /// adapter facts the chooser needs. A host with no usable network simply yields nothing.
    /// </summary>
    public static class PortalAddressList
    {
        /// <summary>
        /// Every unicast address of every interface, with the adapter facts the chooser needs.
        /// </summary>
        public static IReadOnlyList<AdapterAddress> ReadAdapters()
        {
            var addresses = new List<AdapterAddress>();
            try
            {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    IPInterfaceProperties props = n.GetIPProperties();
                    if (props == null) { continue; }
                    foreach (UnicastIPAddressInformation u in props.UnicastAddresses)
                    {
                        // Entries with no address are skipped rather than ending the whole scan.
                        if (u?.Address == null) { continue; }
                        addresses.Add(new AdapterAddress(u.Address, n.Name, n.Description, n.NetworkInterfaceType, n.OperationalStatus));
                    }
                }
            }
            catch (NetworkInformationException)
            {
                // A host with no usable network interface is not a discovery failure.
            }
            return addresses;
        }

        /// <summary>
        /// The endpoints to offer: each offerable address of each entry, real adapters first (see
        /// <see cref="IsVirtual"/>), then an explicit machine name if one was worth offering, then the loopback form
        /// that is always true. Addresses the system reports for several adapters aside, the same URL is offered once;
        /// the kind survives the dedupe because the first (highest-ranked) instance of a URL keeps it.
        /// </summary>
        public static IReadOnlyList<PortalAddress> Build(IEnumerable<AdapterAddress>? adapters, IEnumerable<string>? dnsNames, int port)
        {
            var ranked = new List<(PortalAddressKind kind, string url, string adapter)>();
            if (adapters != null)
            {
                foreach (AdapterAddress a in adapters)
                {
                    if (!IsOfferable(a)) { continue; }
                    ranked.Add((IsVirtual(a) ? PortalAddressKind.VirtualAdapter : PortalAddressKind.PhysicalAdapter,
                                FormatUrl(a.Address.ToString(), port), a.AdapterName));
                }
            }
            // Kinds sort by their numeric value first, then URLs ordinally, so the same input
            // always gives the same order before the dedupe.
            ranked.Sort((x, y) => x.kind == y.kind ? string.CompareOrdinal(x.url, y.url) : ((int)x.kind).CompareTo((int)y.kind));

            var endpoints = new List<PortalAddress>();
            // Case-insensitive, so a machine name differing only in case from an address URL is
            // offered once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in ranked)
            {
                if (seen.Add(r.url)) { endpoints.Add(new PortalAddress(r.url, r.kind, r.adapter)); }
            }

            if (dnsNames != null)
            {
                foreach (string name in dnsNames)
                {
                    // localhost is skipped here because it is added last as the Loopback entry.
                    if (string.IsNullOrWhiteSpace(name) || string.Equals(name, "localhost", StringComparison.OrdinalIgnoreCase)) { continue; }
                    string url = FormatUrl(name, port);
                    if (seen.Add(url)) { endpoints.Add(new PortalAddress(url, PortalAddressKind.MachineName, "")); }
                }
            }

            string loopback = FormatUrl("localhost", port);
            // Always present unless a DNS name produced the same URL, so the list is never empty.
            if (seen.Add(loopback)) { endpoints.Add(new PortalAddress(loopback, PortalAddressKind.Loopback, "")); }

            return endpoints;
        }

        private static string FormatUrl(string host, int port)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "http://{0}:{1}/", host, port);
        }

        /// <summary>
        /// IPv4 (the only family the operator types), administratively up, and a real out-of-host address:
        /// loopback and link-local (169.254/16) addresses are an adapter's referral to itself, never a URL
        /// another machine can use.
        /// </summary>
        internal static bool IsOfferable(AdapterAddress a)
        {
            if (a?.Address == null) { return false; }
            if (a.Address.AddressFamily != AddressFamily.InterNetwork) { return false; }
            if (a.Status != OperationalStatus.Up) { return false; }
            if (a.Type == NetworkInterfaceType.Loopback) { return false; }
            if (IPAddress.IsLoopback(a.Address)) { return false; }
            if (IsApipa(a.Address)) { return false; }
            return true;
        }

        /// <summary>
        /// The link-local block: adapters with no configuration draw these, and no client
        /// behind another set of adapters or a router can reach them.
        /// </summary>
        internal static bool IsApipa(IPAddress ip)
        {
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) { return false; }
            byte[] b = ip.GetAddressBytes();
            // IPv4 address bytes are in network order, so b[0] is the first octet of the dotted
            // form.
            return b[0] == 169 && b[1] == 254;
        }

        /// <summary>
        /// Tunnels, dial-ups, adapters of any type other than a LAN or wireless one, and adapters whose name or
        /// description marks them as virtual or as a VPN.
        /// </summary>
        internal static bool IsVirtual(AdapterAddress a)
        {
            // A null entry counts as virtual, so it is never ranked as a real network address.
            if (a == null) { return true; }

            if (a.Type == NetworkInterfaceType.Tunnel || a.Type == NetworkInterfaceType.Ppp) { return true; }

            bool ordinaryNetwork =
                a.Type == NetworkInterfaceType.Ethernet ||
                a.Type == NetworkInterfaceType.GigabitEthernet ||
                a.Type == NetworkInterfaceType.FastEthernetT ||
                a.Type == NetworkInterfaceType.FastEthernetFx ||
                a.Type == NetworkInterfaceType.Wireless80211;
            // Any type outside these five is treated as virtual, including unknown types.
            if (!ordinaryNetwork) { return true; }

            return Mentions(a.AdapterName, "tap-") || Mentions(a.AdapterName, "openvpn")
                || Mentions(a.AdapterDescription, "virtual") || Mentions(a.AdapterDescription, "vmware")
                || Mentions(a.AdapterDescription, "vmnet") || Mentions(a.AdapterDescription, "hyper-v")
                || Mentions(a.AdapterDescription, "vethernet") || Mentions(a.AdapterDescription, "vbox")
                || Mentions(a.AdapterDescription, "openvpn")
                || Mentions(a.AdapterDescription, "virtualbox") || Mentions(a.AdapterDescription, "tap-")
                || Mentions(a.AdapterDescription, "tunnel") || Mentions(a.AdapterDescription, "vpn");
        }

        private static bool Mentions(string s, string part)
        {
            // Case-insensitive substring match; an empty or null name or description never
            // matches.
            return !string.IsNullOrEmpty(s) && s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
