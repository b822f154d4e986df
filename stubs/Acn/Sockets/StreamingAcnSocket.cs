// Stands in for the Acn library's sACN (ANSI E1.31) UDP socket: universe multicast groups and data packet reception.
using System.Net;
using System.Net.Sockets;
using Acn.Packets.sAcn;

namespace Acn.Sockets
{
    /// <summary>
    /// A UDP socket on the sACN port that joins universe multicast groups and raises <see cref="NewPacket"/> for
    /// each E1.31 data packet it receives. Output goes through the socket itself (SendTo).
    /// </summary>
    public class StreamingAcnSocket : Socket
    {
        /// <summary>The E1.31 UDP port.</summary>
        public const int Port = 5568;

        private readonly Guid m_senderId;
        private readonly string m_sourceName;
        private IPAddress m_localIp = IPAddress.Any;
        private Thread m_receiveThread;
        private volatile bool m_closed;

        public StreamingAcnSocket(Guid senderId, string sourceName)
            : base(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        {
            m_senderId = senderId;
            m_sourceName = sourceName;
        }

        public Guid SenderId => m_senderId;

        public string SourceName => m_sourceName;

        public event EventHandler<NewPacketEventArgs<DmxPacket>> NewPacket;

        public event UnhandledExceptionEventHandler UnhandledException;

        /// <summary>
        /// The multicast group of a universe: 239.255.{universe high byte}.{universe low byte}.
        /// </summary>
        public static IPAddress GetUniverseAddress(int universe)
        {
            if (universe < 1 || universe > 63999) throw new ArgumentOutOfRangeException(nameof(universe));
            return new IPAddress(new byte[] { 239, 255, (byte)(universe >> 8), (byte)(universe & 0xFF) });
        }

        /// <summary>
        /// Binds the socket on the adapter. A receiving socket binds the sACN port (shared with other
        /// receivers) and starts its receive thread; a send-only socket binds an ephemeral port on the adapter.
        /// The universe counts size the socket buffers for a full frame of each direction.
        /// </summary>
        public void Open(IPAddress localIp, bool receive, int inputUniverses, int outputUniverses)
        {
            m_localIp = localIp ?? IPAddress.Any;
            SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, m_localIp.GetAddressBytes());
            SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 16);
            // 638 bytes is a full data packet; the sizes are capped where the OS would refuse them anyway.
            SendBufferSize = (int)Math.Min(4L * 1024 * 1024, 638L * Math.Max(1, outputUniverses));
            if (receive)
            {
                ReceiveBufferSize = (int)Math.Min(4L * 1024 * 1024, 638L * Math.Max(1, inputUniverses) * 4);
                // Multicast traffic only reaches a socket bound to the wildcard address.
                Bind(new IPEndPoint(IPAddress.Any, Port));
                m_receiveThread = new Thread(receiveLoop) { IsBackground = true, Name = "sACN receive" };
                m_receiveThread.Start();
            }
            else
            {
                Bind(new IPEndPoint(m_localIp, 0));
            }
        }

        public void JoinDmxUniverse(int universe)
        {
            SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                new MulticastOption(GetUniverseAddress(universe), m_localIp));
        }

        public void DropDmxUniverse(int universe)
        {
            SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership,
                new MulticastOption(GetUniverseAddress(universe), m_localIp));
        }

        private void receiveLoop()
        {
            byte[] buffer = new byte[1500];
            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (!m_closed)
            {
                int n;
                try
                {
                    n = ReceiveFrom(buffer, ref remote);
                }
                catch (ObjectDisposedException) { return; }
                catch (SocketException ex)
                {
                    if (m_closed) return;
                    // A datagram bounced by the network (ICMP) is not fatal for the stream.
                    if (ex.SocketErrorCode == SocketError.ConnectionReset || ex.SocketErrorCode == SocketError.MessageSize) continue;
                    UnhandledException?.Invoke(this, new UnhandledExceptionEventArgs(ex, false));
                    return;
                }

                DmxPacket packet = DmxPacket.TryRead(buffer, n);
                if (packet == null) continue;
                try
                {
                    NewPacket?.Invoke(this, new NewPacketEventArgs<DmxPacket>((IPEndPoint)remote, packet));
                }
                catch (Exception ex)
                {
                    UnhandledException?.Invoke(this, new UnhandledExceptionEventArgs(ex, false));
                }
            }
        }

        /// <summary>
        /// Ends the stream: stops raising packets and shuts the socket down. An unconnected UDP socket may refuse
        /// the shutdown itself (not connected); that is no error for a stream that is closing.
        /// </summary>
        public new void Shutdown(SocketShutdown how)
        {
            m_closed = true;
            try
            {
                base.Shutdown(how);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.NotConnected)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            m_closed = true;
            base.Dispose(disposing);
        }
    }
}
