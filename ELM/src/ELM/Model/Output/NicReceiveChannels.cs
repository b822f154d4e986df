/*
 * Keeps one UDP receive socket and one background thread for each connected network adapter, all
 * bound to the same port, and raises PacketReceived with each datagram and the MAC of the adapter
 * it arrived on. Open compares the open channels with a fresh adapter list: it closes channels for
 * adapters no longer wanted, binds new ones, and keeps the ones already open. Every change to the
 * channel map happens under m_lock, but PacketReceived is raised on each channel's own thread
 * outside the lock, so handlers can run at the same time for different adapters.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ELM.Model.Diagnostics;
using ELM.Model.Output.Transport;

namespace ELM.Model.Output
{
    public sealed class NicReceiveChannels : IDisposable
    {  
        /// <summary>
        /// Per-adapter state. Stop is volatile because the owner sets it under m_lock while the
        /// receive thread reads it without the lock.
        /// </summary>
        public sealed class Channel
{
            public UdpClient Socket;
            public string Mac;      
            public string Ip;       
            internal Thread Thread; 
            internal volatile bool Stop; 
        }
  
        /// <summary>
        /// nicMac is the MAC of the local adapter whose socket received the datagram, not the MAC
        /// of the sender.
        /// </summary>
        public delegate void PacketHandler(byte[] data, IPEndPoint from, string nicMac);
        public event PacketHandler PacketReceived;
  
        private readonly string m_label;
        private readonly int m_port;
        private readonly int m_receiveBufferBytes;

        private readonly object m_lock = new object();
        /// <summary>
        /// Keyed by adapter MAC and compared case-insensitively, so MACs that differ only in letter
        /// case name the same channel.
        /// </summary>
        private Dictionary<string, Channel> m_open = new Dictionary<string, Channel>(StringComparer.OrdinalIgnoreCase);
        private bool m_disposed;

        public NicReceiveChannels(string label, int port, int receiveBufferBytes)
        {
            m_label = label ?? "";
            m_port = port;
            m_receiveBufferBytes = receiveBufferBytes;
        } 
        public int OpenCount { get { lock (m_lock) { return m_open.Count; } } }
         
        public IReadOnlyList<string> OpenMacs
        {
            // Returns a copy, so callers can enumerate it while Open or Close change the map.
            get { lock (m_lock) { return new List<string>(m_open.Keys); } }
        }
 
        /// <summary>
        /// Ignores adapters that lack a MAC or IP, are not connected, or are listed in skipMacs. A
        /// later adapter with a duplicate MAC overwrites an earlier one. Returns the number of
        /// channels open afterwards, which is lower than the wanted count when a bind fails.
        /// </summary>
        public int Open(IEnumerable<NetworkAdapter> adapters, IEnumerable<string> skipMacs)
        {
            HashSet<string> skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (skipMacs != null) foreach (string m in skipMacs) if (!string.IsNullOrEmpty(m)) skip.Add(m);

            Dictionary<string, NetworkAdapter> want = new Dictionary<string, NetworkAdapter>(StringComparer.OrdinalIgnoreCase);
            if (adapters != null)
                foreach (NetworkAdapter a in adapters)
                    if (a != null && !string.IsNullOrEmpty(a.mac) && !string.IsNullOrEmpty(a.ip) && a.connected && !skip.Contains(a.mac)) want[a.mac] = a;

            lock (m_lock)
            {
                if (m_disposed) return 0;

                // Stale keys are collected first because removing entries from m_open while
                // enumerating it would throw.
                List<string> stale = new List<string>();
                foreach (KeyValuePair<string, Channel> kv in m_open) if (!want.ContainsKey(kv.Key)) stale.Add(kv.Key);
                foreach (string m in stale) { CloseChannelLocked(m_open[m]); m_open.Remove(m); }

                foreach (KeyValuePair<string, NetworkAdapter> kv in want)
                {
                    // An existing channel is kept even if its adapter's IP has changed, because
                    // only the MAC is compared.
                    if (m_open.ContainsKey(kv.Key)) continue;
                    Channel ch = BindLocked(kv.Value);
                    // A failed bind returns null and adds no entry, so the next Open tries that
                    // adapter again.
                    if (ch != null) m_open[kv.Key] = ch;
                }

                return m_open.Count;
            }
        }
 
        public void Close()
        {
            lock (m_lock)
            {
                foreach (KeyValuePair<string, Channel> kv in m_open) CloseChannelLocked(kv.Value);
                // The closed channels' threads are not awaited; each one leaves its loop once its
                // socket closes.
                m_open = new Dictionary<string, Channel>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// m_disposed is set before Close, so an Open that takes the lock afterwards returns 0
        /// instead of binding again.
        /// </summary>
        public void Dispose() { lock (m_lock) m_disposed = true; Close(); }
 
        private Channel BindLocked(NetworkAdapter a)
{
            try
            {
                UdpClient udp = new UdpClient();
                // With ReuseAddress enabled and exclusive use off, several sockets can bind the
                // same address and port.
                udp.ExclusiveAddressUse = false;   
                udp.EnableBroadcast = true;        
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // Math.Max only ever grows the buffer: if the socket already reports 65536 and
                // 32768 is requested, it stays at 65536.
                if (m_receiveBufferBytes > 0) udp.Client.ReceiveBufferSize = Math.Max(udp.Client.ReceiveBufferSize, m_receiveBufferBytes);
                // IPAddress.Parse and Bind throw on a bad address or a port conflict; the catch
                // below turns either into a logged warning and a null channel.
                udp.Client.Bind(new IPEndPoint(IPAddress.Parse(a.ip), m_port));

				Channel ch = new Channel { Socket = udp, Mac = a.mac, Ip = a.ip };
                // A background thread does not keep the process alive at exit.
                ch.Thread = new Thread(() => ReceiveLoop(ch)) { IsBackground = true, Name = m_label + "-" + a.ip };
                ch.Thread.Start();

                Log.Info("[" + m_label + "] receiver bound " + a.ip + " (" + a.mac + ")");
                return ch;
            }
            catch (Exception ex)
{
                Log.Warn("[" + m_label + "] failed to bind receiver to " + a.ip + " (" + a.mac + "): " + ex.Message);
                return null;
            }
        }
  
        /// <summary>
        /// Sets Stop before closing the socket, so the exception that wakes the blocked Receive is
        /// treated as a deliberate stop in ReceiveLoop rather than as a failure. The caller removes
        /// the map entry.
        /// </summary>
        private void CloseChannelLocked(Channel ch)
{
            if (ch == null) return;
            ch.Stop = true;
            try { ch.Socket?.Close(); } catch (Exception) { }
            ch.Thread = null;
        }

         
        /// <summary>
        /// Runs on the receive thread after an unexpected socket error. Removing the entry lets the
        /// next Open bind that adapter again.
        /// </summary>
        private void dropChannel(string mac)
        {
            if (string.IsNullOrEmpty(mac)) return;
            lock (m_lock)
            {
                Channel ch;
                if (m_open.TryGetValue(mac, out ch)) { m_open.Remove(mac); try { ch.Socket?.Close(); } catch (Exception) { } }
            }
        }
  
        private void ReceiveLoop(Channel ch)
{
            // Receive overwrites this endpoint with each datagram's sender.
            IPEndPoint from = null;
            while (!ch.Stop)
            {
                byte[] data;
                try { data = ch.Socket.Receive(ref from); }
                catch (Exception ex)
                {
                    // A Stop that is already set means the socket was closed on purpose, so the
                    // exception ends the loop silently.
                    if (!ch.Stop)
                    {
                        Log.Warn("[" + m_label + "] receiver " + ch.Ip + " (" + ch.Mac + ") stopped: " + ex.GetType().Name + ": " + ex.Message);
                        dropChannel(ch.Mac);
                    }
                    break;  
                }
                // Handler exceptions are logged and the loop continues, so a failing handler does
                // not stop the channel.
                try { PacketReceived?.Invoke(data, from, ch.Mac); }
                catch (Exception ex) { Log.Warn("[" + m_label + "] receiver " + ch.Ip + " handler: " + ex.Message); }
            }
        }

    }
}
