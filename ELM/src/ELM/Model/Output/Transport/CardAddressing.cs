using System.Net;

namespace ELM.Model.Output.Transport;

/// <summary>
/// The numeric IPv4 forms the routing path compares, and which card key means a server's own card.
/// </summary>
internal static class CardAddressing
{
    /// <summary>Dotted IPv4 text as a big-endian number (192.168.1.2 gives 0xC0A80102); 0 when it is no IPv4 address.</summary>
    public static uint Ipv4ToUint(string ip)
    {
        IPAddress parsed;
        if (string.IsNullOrEmpty(ip) || !IPAddress.TryParse(ip, out parsed))
            return 0u;
        return Ipv4ToUint(parsed);
    }

    public static uint Ipv4ToUint(IPAddress ip)
    {
        if (ip == null || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return 0u;
        byte[] b = ip.GetAddressBytes();
        return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    }

    /// <summary>
    /// A route's card key is the MAC of the card it leaves by, empty for a server without a card; that
    /// key or the server's own card MAC names the server's primary socket.
    /// </summary>
    public static bool IsPrimaryCard(string cardKey, NetworkAdapter adapter)
    {
        if (string.IsNullOrEmpty(cardKey))
            return true;
        return adapter != null && string.Equals(cardKey, adapter.mac, System.StringComparison.OrdinalIgnoreCase);
    }
}
