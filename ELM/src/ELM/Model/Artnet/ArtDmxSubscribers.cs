/*
 * Keeps a lock-guarded table, keyed by node address and single port, that records the sorted sacn
 * ports each entry last reported and when it was last seen. Observe refreshes or replaces an
 * entry, and Expire drops entries older than ExpiryMs. Any change rebuilds an immutable
 * port-to-addresses dictionary and swaps it in with a volatile write, so Lookup reads without the
 * lock. Each rebuild also bumps Version, so readers can detect changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ELM.Model.Artnet
{
    /// <summary>
    /// Thread-safe registry of which physical Node IPs subscribe to each port,
    /// with expiry of entries that have not been seen recently.
    /// </summary>
    internal sealed class ArtDmxSubscribers
    {
        public const long ExpiryMs = 10_000;

        private sealed class Entry
        {
            public IPAddress Ip;
            public int[] Ports;
            public long SeenMs;
        }

        private readonly object m_lock = new object();
        private readonly Dictionary<(uint Ip, byte Port), Entry> m_entries = new();
        private Dictionary<int, IPAddress[]> m_snapshot = new();
        private int m_version;

        public int Version => System.Threading.Volatile.Read(ref m_version);

        public bool Observe(IPAddress node, byte singleport, IReadOnlyList<int> sacnports, long nowMs)
        {
            // Sorting and deduplicating makes the comparison ignore order and repeats, e.g.
            // [3,1,3] and a stored [1,3] count as unchanged and only refresh the timestamp.
            var newPorts = sacnports.Distinct().OrderBy(p => p).ToArray();
            var key = (toUint(node), singleport);

            lock (m_lock)
            {
                if (m_entries.TryGetValue(key, out var existing) &&
                    existing.Ports.SequenceEqual(newPorts))
                {
                    existing.SeenMs = nowMs;
                    return false;
                }

                m_entries[key] = new Entry { Ip = node, Ports = newPorts, SeenMs = nowMs };
                rebuildLocked();
                return true;
            }
        }

        public void Expire(long nowMs)
        {
            lock (m_lock)
            {
                // The test is strictly greater: an entry seen at 0 survives Expire(10000) and is
                // dropped at 10001.
                var stale = m_entries.Where(kv => nowMs - kv.Value.SeenMs > ExpiryMs).Select(kv => kv.Key).ToList();
                if (stale.Count == 0) return;
                foreach (var k in stale) m_entries.Remove(k);
                rebuildLocked();
            }
        }

        public IPAddress[] Lookup(int sacnport)
            => System.Threading.Volatile.Read(ref m_snapshot).TryGetValue(sacnport, out var ips) ? ips : null;

        private void rebuildLocked()
        {
            var dict = new Dictionary<int, IPAddress[]>();
            // Flattens every entry into (port, ip) pairs and groups them by port; each port gets
            // distinct addresses sorted numerically.
            foreach (var grp in m_entries.Values.SelectMany(e => e.Ports.Select(p => (Port: p, e.Ip))).GroupBy(x => x.Port))
                dict[grp.Key] = grp.Select(x => x.Ip).Distinct().OrderBy(toUint).ToArray();
            // The new dictionary is never mutated after this write, so Lookup callers may keep the
            // returned arrays.
            System.Threading.Volatile.Write(ref m_snapshot, dict);
            System.Threading.Interlocked.Increment(ref m_version);
        }

        private static uint toUint(IPAddress ip)
        {
            var b = ip.GetAddressBytes();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }
    }
}
