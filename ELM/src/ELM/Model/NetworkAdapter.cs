using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using System.Net.Sockets;
using System.Net.Http.Headers;
using ELM.Model.Media;
using ELM.View;

namespace ELM.Model
{
    /// <summary>
    /// Pure decision logic for what a network adapter can and cannot do for
    /// Art-Net / sACN, kept free of WPF and of adapter discovery so it can be
    /// unit-tested directly.
    ///
    /// Tunnelled pseudo-adapters (VPN, virtual, loopback, PPP) cannot carry
    /// broadcast DMX, so the UI shows a one-line, localised, actionable
    /// limitation for them instead.
    /// </summary>
    public static class NetworkAdapterCapabilities
    {
        /// <summary>True when the adapter is a tunnelled pseudo-adapter. Matching
        /// is a conservative substring check on the adapter description so
        /// ordinary Ethernet / Wi-Fi adapters are unaffected.</summary>
        public static bool LooksTunnelled(string description)
        {
            if (string.IsNullOrEmpty(description))
            {
                return false;
            }

            // Lower-casing once lets every pattern below be matched with an ordinal compare; the
            // patterns are therefore written in lower case.
            string d = description.ToLowerInvariant();
            return d.Contains("tap-windows", StringComparison.Ordinal)   // OpenVPN TAP
                || d.Contains("wintun", StringComparison.Ordinal)        // WireGuard
                || d.Contains("hamachi", StringComparison.Ordinal)       // LogMeIn Hamachi
                || d.Contains("zerotier", StringComparison.Ordinal)
                || d.Contains("loopback", StringComparison.Ordinal)
                || d.Contains("isatap", StringComparison.Ordinal)
                || d.Contains("teredo", StringComparison.Ordinal)
                || d.Contains("6to4", StringComparison.Ordinal)
                || d.Contains("ppp adapter", StringComparison.Ordinal);
        }

        /// <summary>True when broadcast DMX can be carried on this adapter: it is
        /// not a tunnelled pseudo-adapter and its mask is not a single-host mask.</summary>
        public static bool SupportsBroadcast(NetworkAdapter a)
        {
            if (a == null)
            {
                return false;
            }

            // The adapter description is stored in name, so that is what the tunnel patterns are
            // matched against.
            if (LooksTunnelled(a.name))
            {
                return false;
            }

            // A single-host mask leaves no host bits, so the broadcast address equals the
            // adapter's own address and reaches no other device. The scan also assigns this mask
            // when the OS reports none.
            if (string.Equals(a.mask, "255.255.255.255", StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        /// <summary>True only when the adapter has a hardware (MAC) address, which
        /// is what identifies it for per-universe adapter assignment.</summary>
        public static bool SupportsPerUniverseAssignment(NetworkAdapter a)
        {
            return a != null && !string.IsNullOrEmpty(a.mac);
        }

        /// <summary>The single most actionable limitation for an adapter, or empty
        /// when there is none. Wording is imperative ("Choose X to use Y") rather
        /// than descriptive, so a non-expert knows what to do next.</summary>
        public static string LimitationFor(NetworkAdapter a)
        {
            if (a == null)
            {
                return "";
            }

            // The tunnel check comes first, so a VPN adapter gets the more specific tunnel message
            // rather than the generic broadcast one.
            if (LooksTunnelled(a.name))
            {
                return Localizer.T("NetCap.TunnelBroadcast",
                    "Choose a physical network adapter (Wi-Fi or Ethernet) to receive broadcast DMX. " +
                    "VPN and virtual adapters cannot carry Art-Net/sACN broadcast.");
            }

            if (!SupportsBroadcast(a))
            {
                return Localizer.T("NetCap.NoBroadcast",
                    "Choose an adapter with a broadcast address to receive broadcast DMX.");
            }

            if (!SupportsPerUniverseAssignment(a))
            {
                return Localizer.T("NetCap.NoMacIdentity",
                    "This adapter has no hardware (MAC) address, so per-universe adapter assignment is unavailable.");
            }

            return "";
        }
    }

    public class NetworkAdapter
    {
		public string name;
		public string ip;
		public byte[] ipBytes;
		public string mac;
		public byte[] macBytes;
		public string mask;
		public byte[] maskBytes;
		public string broadcastIp;
		public NetworkInterfaceType type;
        public bool connected = true;

        /// <summary>Single-line, localised limitation for this adapter, or empty
        /// when it supports everything.</summary>
        public string Limitation => NetworkAdapterCapabilities.LimitationFor(this);

        /// <summary>True when this adapter has a limitation. See
        /// <see cref="NetworkAdapterCapabilities"/>.</summary>
        public bool HasLimitation => !string.IsNullOrEmpty(Limitation);

        public string Display
        {
            get
            {
                return ToString();
            }
        }

        public override bool Equals(object obj)
        {
            NetworkAdapter otherObject = obj as NetworkAdapter;
            if (otherObject == null)
            {
                return false;
            }

            // Equality needs both IP and MAC to match, because one card can appear several times,
            // once per IPv4 address.
            return this.ip == otherObject.ip && this.mac == otherObject.mac;
        }

        public override int GetHashCode()
        {
            // Hashing on MAC alone agrees with Equals, since equal adapters share a MAC. This
            // throws when mac is null.
            return this.mac.GetHashCode(StringComparison.Ordinal);
        }

        public bool isIpSameSubnet(string ip)
        {
            IPAddress addr;
            if (IPAddress.TryParse(ip, out addr))
            {
                byte[] bs = addr.GetAddressBytes();

                // An IPv6 string never matches, because its 16 bytes differ from the 4 stored IPv4
                // bytes.
                if (bs.Length != ipBytes.Length)
                {
                    return false;
                }

                for (var i = 0; i < ipBytes.Length; i++)
                {
                    if ((maskBytes[i] & bs[i]) != (maskBytes[i] & ipBytes[i]))
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        public override string ToString()
        {
            return this.ip + " (" + this.name + ")";
        }

        public static NetworkAdapter findSuitableFromList(List<NetworkAdapter> adapters, string preferredMAC, string preferredIP)
        {
            if (adapters.Count == 0)
            {
                throw new Exception(Localizer.T("Apps.MsgNoAdapters", "No network adapter found to act as the network egress"));
            }

            // The first adapter is the fallback when nothing better matches. A matching IP
            // anywhere in the list outranks everything, even an earlier MAC match.
            NetworkAdapter result = adapters[0];
            int level = 0; // 0 = any adapter, 1 = best physical adapter, 2 = preferred mac, 3 = preferred ip

            foreach (NetworkAdapter na in adapters)
            {
                // The IP match has no level guard, so a later adapter with the same IP replaces an
                // earlier one.
                if (!String.IsNullOrEmpty(preferredIP) && preferredIP == na.ip)
                {
                    result = na;
                    level = 3;
                    continue;
                }

                if (level < 2 && !String.IsNullOrEmpty(preferredMAC) && na.mac == preferredMAC)
                {
                    result = na;
                    level = 2;
                    continue;
                }

                // Without a resolved MAC/IP preference, prefer the first adapter
                // that supports broadcast over a tunnelled pseudo-adapter.
                if (level < 2 && !NetworkAdapterCapabilities.SupportsBroadcast(result) && NetworkAdapterCapabilities.SupportsBroadcast(na))
                {
                    result = na;
                    level = 1;
                }
            }

            // When both a MAC and an IP were saved and neither matched, a disconnected placeholder
            // keeps that saved choice visible instead of silently switching adapters.
            if (level < 2 && !String.IsNullOrEmpty(preferredMAC) && !String.IsNullOrEmpty(preferredIP))
            {
                result = new NetworkAdapter();
                result.broadcastIp = "UNKNOWN";
                result.ip = preferredIP;
                result.mac = preferredMAC;
                result.macBytes = new byte[3];
                result.ipBytes = new byte[4];
                result.mask = "UNKNOWN";
                result.type = NetworkInterfaceType.Unknown;
                result.name = Localizer.T("Apps.LblSavedAdapterDisappeared", "<saved adapter has disappeared>");
                result.connected = false;
            }

            return result;
        }
    }
}
