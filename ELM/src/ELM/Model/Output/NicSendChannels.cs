/*
 * Lazily opens one UDP send socket per adapter MAC, bound to that adapter's IP on a port the OS
 * chooses, and hands out a Channel holding the socket, the broadcast address and the parsed IP and
 * mask. setAdapters supplies the known adapters and closes every built socket, so channels are
 * rebuilt on the next select. select reads m_built without a lock, because every write under
 * m_lock replaces the whole dictionary rather than changing it in place. A failed bind is
 * remembered per MAC and is not retried until BindRetryMs have passed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using ELM.Model.Diagnostics;
using ELM.Model.Output.Transport;

namespace ELM.Model.Output
{
    public sealed class NicSendChannels
    {
        public sealed class Channel
{
            public UdpClient Socket;
            public IPAddress BroadcastIp;
            public string Mac;   
            public string Ip;    
            public string Mask;  
  
            internal IDatagramSender Sender;
            internal uint IpValue;
            internal uint MaskValue;
        }

        private readonly int m_sendBufferBytes;
        private readonly string m_label;

 
        /// <summary>
        /// Retry window in milliseconds, measured against Environment.TickCount64.
        /// </summary>
        private const int BindRetryMs = 5000;
        private int m_bindAttempts;
        internal int BindAttemptsForTests { get { return m_bindAttempts; } }
        /// <summary>
        /// Copy-on-write: readers take the current reference and never see a half-updated map.
        /// </summary>
        private volatile Dictionary<string, Channel> m_built = new Dictionary<string, Channel>();
        private volatile Dictionary<string, NetworkAdapter> m_adapters = new Dictionary<string, NetworkAdapter>();
        private readonly object m_lock = new object();
        /// <summary>
        /// MACs already warned about. setAdapters does not clear this set, so each unknown MAC is
        /// logged at most once.
        /// </summary>
        private readonly HashSet<string> m_warnedUnknown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Environment.TickCount64 of the most recent failed bind for each MAC.
        /// </summary>
        private readonly Dictionary<string, long> m_failedAt = new Dictionary<string, long>();

        public NicSendChannels(string label, int sendBufferBytes)
{
            m_label = label;
            m_sendBufferBytes = sendBufferBytes;
        }

        public int BuiltCount { get { return m_built.Count; } }
  
        public void setAdapters(IEnumerable<NetworkAdapter> adapters)
{
            // Uses the default case-sensitive comparer, so select must be given a MAC in the same
            // letter case as the adapter list.
            Dictionary<string, NetworkAdapter> byMac = new Dictionary<string, NetworkAdapter>();
            if (adapters != null)
                foreach (NetworkAdapter a in adapters)
                    if (a != null && !string.IsNullOrEmpty(a.mac) && !string.IsNullOrEmpty(a.ip)) byMac[a.mac] = a;
            // Closing the built channels forces rebinding against the new IPs. It also clears
            // m_failedAt, so earlier failures are retried at once.
            lock (m_lock) { m_adapters = byMac; closeBuiltLocked(); }
        }

		public Channel select(string nicMac)
{
            if (string.IsNullOrEmpty(nicMac)) return null;
            Channel c;
  
            // Lock-free fast path for channels that are already built.
            if (m_built.TryGetValue(nicMac, out c)) return c;
            return buildOne(nicMac);
        }
 
        private Channel buildOne(string mac)
        {
            lock (m_lock)
            {
                Channel c;
                // Checks again under the lock, so when two threads both miss the fast path only
                // the first one binds.
                if (m_built.TryGetValue(mac, out c)) return c;
                NetworkAdapter a;
                if (!m_adapters.TryGetValue(mac, out a))
                {
       
                    if (m_warnedUnknown.Add(mac)) Log.Warn("[" + m_label + "] no adapter known for NIC " + mac + " - dropping its outbound packets");
                    return null;
                }
                long failed;
                // Example: a bind failed at tick 10000; a call at 12000 gives 2000 < 5000 and
                // returns null without binding, while a call at 15000 gives 5000 and retries.
                if (m_failedAt.TryGetValue(mac, out failed) && Environment.TickCount64 - failed < BindRetryMs) return null;
                try
                {
                    m_bindAttempts++;
                    UdpClient udp = new UdpClient();
                    udp.ExclusiveAddressUse = false;  
                    udp.EnableBroadcast = true;    
                    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    if (m_sendBufferBytes > 0) udp.Client.SendBufferSize = Math.Max(udp.Client.SendBufferSize, m_sendBufferBytes);
                    // A 100 ms send timeout limits how long a send can block on this socket.
                    udp.Client.SendTimeout = 100;
                    // Port 0 lets the OS choose the local port.
                    udp.Client.Bind(new IPEndPoint(IPAddress.Parse(a.ip), 0));
                    IPAddress bcast;
                    if (!IPAddress.TryParse(a.broadcastIp, out bcast)) bcast = IPAddress.Broadcast;
                    Channel built = newChannel(udp, a, bcast, new SocketDatagramSender(udp.Client));
                    m_built = new Dictionary<string, Channel>(m_built) { [mac] = built };
					m_failedAt.Remove(mac);
                    Log.Info("[" + m_label + "] opened behind-the-NIC output channel on " + a.ip + " (" + a.mac + ")");
                    return built;
                }
                catch (Exception ex)
                {
                    // Only the first failure for a MAC is logged. Later failures stay silent until
                    // a success removes the entry or closeBuiltLocked clears the table.
                    bool first = !m_failedAt.ContainsKey(mac);
                    m_failedAt[mac] = Environment.TickCount64;   
                    if (first) Log.Warn("[" + m_label + "] failed to open output channel on " + a.ip + " (" + a.mac + "): " + ex.Message);
                    return null;
                }
            }
        }
 
        private static Channel newChannel(UdpClient udp, NetworkAdapter a, IPAddress broadcast, IDatagramSender sender)
        {
            return new Channel
            {
                Socket = udp,
                BroadcastIp = broadcast,
                Mac = a.mac,
                Ip = a.ip,
                Mask = a.mask,
                Sender = sender,
                IpValue = CardAddressing.Ipv4ToUint(a.ip),
                MaskValue = CardAddressing.Ipv4ToUint(a.mask),
            };
        }
 
        /// <summary>
        /// Adds a channel with no socket, which closeBuiltLocked tolerates through its
        /// null-conditional close.
        /// </summary>
        internal Channel InjectChannelForTests(NetworkAdapter a, IDatagramSender sender)
        {
            lock (m_lock)
            {
                IPAddress bcast; if (!IPAddress.TryParse(a.broadcastIp, out bcast)) bcast = IPAddress.Broadcast;
                Channel c = newChannel(null, a, bcast, sender);
                m_built = new Dictionary<string, Channel>(m_built) { [a.mac] = c };
                return c;
            }
        }

        /// <summary>
        /// Keeps the adapter list, so the next select for each MAC binds a fresh socket.
        /// </summary>
        public void releaseSockets()
{
            lock (m_lock) { closeBuiltLocked(); }
        }

        public void close()
{
            lock (m_lock)
{
                // With no adapters known, select returns null for every MAC that is not already
                // built.
                m_adapters = new Dictionary<string, NetworkAdapter>();
                closeBuiltLocked();
            }
        }

        private void closeBuiltLocked()
        {
            Dictionary<string, Channel> old = m_built;
            m_built = new Dictionary<string, Channel>();
            // Close failures are swallowed so that one bad socket does not stop the rest from
            // closing.
            foreach (Channel c in old.Values) { try { c.Socket?.Close(); } catch { } } 
            m_failedAt.Clear();
        }
    }
}
