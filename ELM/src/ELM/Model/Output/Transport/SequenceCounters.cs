using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ELM.Model.Output.Transport;

/// <summary>One sACN sequence number per registered slot, safe to advance from several threads at once.</summary>
internal sealed class SequenceCounters
{
    // With skipZero the numbers run 1..255 and then wrap back to 1, so 0 is never sent; otherwise they
    // run 0..255.
    public SequenceCounters(int size, bool skipZero) { m_counts = new int[size]; m_skipZero = skipZero; }

    public byte Next(int index)
    {
        // The counter is a 32-bit int, and the uint cast keeps the modulo arithmetic right after
        // the int wraps negative.
        uint value = (uint)Interlocked.Increment(ref m_counts[index]);
        // With skipZero, count 1 gives 1, 255 gives 255 and 256 gives 1 again. Without it, the low
        // byte runs 1, 2, ... 255, 0.
        return m_skipZero ? (byte)((value - 1u) % 255u + 1u) : (byte)(value & 0xFFu);
    }

    private readonly int[] m_counts;
    private readonly bool m_skipZero;
}

/// <summary>
/// Cache of serialized unicast socket addresses, so the send path emits a datagram without allocating.
/// </summary>
internal sealed class SocketAddressCache
{
    /// <summary>The serialized address for <paramref name="ip"/>:<paramref name="port"/>, created on first
    /// use and reused afterwards.</summary>
    public SocketAddress Get(IPAddress ip, int port)
    {
        // Reads a complete map; writers replace the whole map (see the field note), so this never sees a
        // half-updated state.
        Dictionary<(IPAddress ip, int port), SocketAddress> hit = Volatile.Read(ref m_map);
        // Two threads missing the same key at once may each add it; the later write wins and both
        // addresses are equivalent.
        if(hit.TryGetValue((ip, port), out SocketAddress found))
            return found;

        // Copy-on-write rather than mutating the dictionary readers may hold.
        SocketAddress computed = new IPEndPoint(ip, port).Serialize();
        Dictionary<(IPAddress ip, int port), SocketAddress> next =
            new Dictionary<(IPAddress ip, int port), SocketAddress>(hit);
        next[(ip, port)] = computed;
        Volatile.Write(ref m_map, next);
        return computed;
    }

    /// <summary>
    /// Every address of <paramref name="list"/> that is on the subnet, as serialised endpoints on
    /// <paramref name="port"/>. Cached per (address set, subnet, port). <c>null</c> when nothing matches.
    /// </summary>
    public SocketAddress[] OnSubnet(IPAddress[] list, uint network, uint mask, int port)
    {
        (IPAddress[], uint, uint, int) key = (list, network, mask, port);

        // Concurrent on purpose: worker threads warm this from independent slots of one frame, and a hit
        // must not serialise them against each other.
        ConcurrentDictionary<(IPAddress[] list, uint network, uint mask, int port), SocketAddress[]> map = m_fanouts;
        // The key compares the address array by reference, so a new array with the same contents
        // misses and builds a new entry.
        if(map.TryGetValue(key, out SocketAddress[] found))
            return found;
        // Counting first sizes the result exactly, at the cost of testing each address twice.
        int n = 0;
        foreach(IPAddress a in list)
            if(onSubnet(a, network, mask))
                ++n;
        SocketAddress[] computed = null;
        if(n > 0)
        {
            computed = new SocketAddress[n];
            int i = 0;
            foreach(IPAddress a in list)
                if(onSubnet(a, network, mask))
                    computed[i++] = Get(a, port);
        }

        map[key] = computed;   // null cached too: the stable "no match" answer is worth remembering
        return computed;
    }

    /// <returns>True if <paramref name="ip"/> is an IPv4 address on the given subnet
    /// (<paramref name="network"/> under <paramref name="mask"/>); false for an empty mask.</returns>
    private static bool onSubnet(IPAddress ip, uint network, uint mask)
    {
        // Only IPv4 addresses can match; a mask of 0 matches nothing, not everything.
        if(mask == 0u || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return false;
        return (CardAddressing.Ipv4ToUint(ip) & mask) == (network & mask);
    }

    // Replaced WHOLESALE on every write rather than mutated — see Get.
    private Dictionary<(IPAddress ip, int port), SocketAddress> m_map =
        new Dictionary<(IPAddress ip, int port), SocketAddress>();

    // Keyed by the address set's identity; discarded wholesale by ClearFanouts.
    private volatile ConcurrentDictionary<(IPAddress[] list, uint network, uint mask, int port), SocketAddress[]> m_fanouts = newFanouts(0);

    private static ConcurrentDictionary<(IPAddress[] list, uint network, uint mask, int port), SocketAddress[]> newFanouts(int capacity)
    {
        return new ConcurrentDictionary<(IPAddress[] list, uint network, uint mask, int port), SocketAddress[]>(
            Environment.ProcessorCount, Math.Max(31, capacity), ReferenceTupleComparer.Instance);
    }

    public void ClearFanouts()
    {
        // A fresh map replaces the old one instead of clearing it, so a reader holding the old map
        // is never disturbed; capacity is carried over.
        m_fanouts = newFanouts(m_fanouts.Count);
    }

    private sealed class ReferenceTupleComparer : IEqualityComparer<(IPAddress[] list, uint network, uint mask, int port)>
    {
        public static readonly ReferenceTupleComparer Instance = new ReferenceTupleComparer();

        public bool Equals((IPAddress[] list, uint network, uint mask, int port) x, (IPAddress[] list, uint network, uint mask, int port) y)
        {
            // Reference equality on the array matches the field note: entries belong to that array
            // instance.
            return ReferenceEquals(x.list, y.list) && x.network == y.network && x.mask == y.mask && x.port == y.port;
        }

        public int GetHashCode((IPAddress[] list, uint network, uint mask, int port) value)
        {
            return HashCode.Combine(RuntimeHelpers.GetHashCode(value.list), value.network, value.mask, value.port);
        }
    }

}
