// Stands in for OSC.NET's UDP receiver: decodes incoming OSC datagrams and can echo them back as feedback.
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace OSC.NET
{
    public delegate void OSCPacketReceivedHandler(OSCPacket packet);

    /// <summary>
    /// Listens on a UDP endpoint and raises <see cref="PacketReceived"/> for each well formed OSC packet, on its
    /// own thread. With <see cref="SendFeedback"/> on, each packet is sent back to its sender's address on
    /// <see cref="FeedbackPort"/>, so a control surface shows the values it set.
    /// </summary>
    public class OSCReceiver
    {
        private readonly IPEndPoint m_localEndPoint;
        private UdpClient m_client;
        private Thread m_thread;
        private volatile bool m_closed;
        private HashSet<IPAddress> m_ownAddresses;

        public OSCReceiver(IPEndPoint localEndPoint)
        {
            m_localEndPoint = localEndPoint ?? throw new ArgumentNullException(nameof(localEndPoint));
        }

        public event OSCPacketReceivedHandler PacketReceived;

        public bool SendFeedback { get; set; }

        public int FeedbackPort { get; set; }

        public void StartReceive()
        {
            if (m_client != null) return;
            m_client = new UdpClient(m_localEndPoint);
            m_ownAddresses = ownAddresses();
            m_thread = new Thread(receiveLoop) { IsBackground = true, Name = "OSC receive" };
            m_thread.Start();
        }

        public void Close()
        {
            m_closed = true;
            m_client?.Close();
            m_client = null;
        }

        private static HashSet<IPAddress> ownAddresses()
        {
            var set = new HashSet<IPAddress> { IPAddress.Loopback, IPAddress.IPv6Loopback };
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
                        set.Add(a.Address);
            }
            catch (NetworkInformationException) { }
            return set;
        }

        private void receiveLoop()
        {
            UdpClient client = m_client;
            while (!m_closed)
            {
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = client.Receive(ref remote);
                }
                catch (ObjectDisposedException) { return; }
                catch (SocketException)
                {
                    if (m_closed) return;
                    continue;
                }

                // Feedback this receiver sent to its own port comes back from its own socket: it is no input.
                if (remote.Port == m_localEndPoint.Port && m_ownAddresses.Contains(remote.Address)) continue;

                OSCPacket packet;
                try
                {
                    packet = OSCPacket.Unpack(data, data.Length);
                }
                catch (FormatException) { continue; }   // not OSC

                PacketReceived?.Invoke(packet);

                if (SendFeedback && FeedbackPort > 0)
                {
                    try { client.Send(data, data.Length, new IPEndPoint(remote.Address, FeedbackPort)); }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { return; }
                }
            }
        }
    }
}
