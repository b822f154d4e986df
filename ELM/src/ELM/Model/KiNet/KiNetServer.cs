/*
 * Sends universe data as UDP datagrams on port 6038 from a socket bound to the chosen network
 * adapter. Once a second it reports which universes were active. Setting an adapter, either
 * directly or through start, closes any open socket; if the adapter is connected, it binds a new
 * socket and starts the activity timer, and adapter errors are recorded in the shared status.
 * Output goes out one of two ways. The OutputServer route methods hand the transport a sender, a
 * cached destination and a port-stamped copy of the universe buffer. sendOutputAsync and
 * sendSyncPacket send directly with BeginSend and count outstanding sends. stop and initSocket
 * take the same lock, so the socket and its sender change together.
 */
using ELM.Model.Output;
using ELM.Model.Output.Transport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using System.Xml;

namespace ELM.Model.KiNet
{
    public class KiNetServer : OutputServer, ISyncSource
    {
        /// <summary>
        /// Holds the preferred adapter's MAC and IP, is saved and loaded with the preferences, and
        /// picks the adapter in start.
        /// </summary>
        private readonly ServerNetworkBinding m_netBinding = new ServerNetworkBinding("KiNet");
        private NetworkAdapter m_networkAdapter;
        /// <summary>
        /// The universe number from a config is used directly as an index into the stats array.
        /// isOutputUniverseActive checks the 0–511 range; the send paths do not.
        /// </summary>
        private const int NB_OUTPUT_UNIVERSES = 512;
        /// <summary>
        /// Counts BeginSend calls not yet completed. It is incremented before each send,
        /// decremented in SendCallback or when BeginSend throws, and read by AreAllSendsFinished.
        /// </summary>
        private int m_packetsInSendQueue = 0;
        private bool m_isOutputActive = false;
        /// <summary>
        /// Ticks every 1000 ms to turn the per-universe send counters into activity flags. As a
        /// Windows Forms timer, it raises Tick on the thread whose message loop owns it.
        /// </summary>
        private System.Windows.Forms.Timer m_updateTimer;
        private UdpClient m_socket;
        /// <summary>
        /// Sends the transport's datagrams through m_socket; null while the socket is closed.
        /// </summary>
        private IDatagramSender m_sender;
        private readonly SocketAddressCache m_addressCache = new SocketAddressCache();
        /// <summary>
        /// Guards the socket and sender fields while stop and initSocket replace them.
        /// </summary>
        private object m_lockObject = new object();
        private SubsystemStatus m_status = new SubsystemStatus();
        private UniverseStats[] m_outputUniversesStats;
        /// <summary>
        /// Used when a universe has no computed address, and for every sync packet.
        /// </summary>
        IPAddress m_broadcastIp = IPAddress.Broadcast;
        /// <summary>
        /// Built once in the constructor: the 12-byte common header with the sync opcode, followed
        /// by four zero bytes, 16 bytes in all.
        /// </summary>
        private byte[] m_syncPacket;

        /**
         * 
         * KiNet Constants
         * 
         */
        private const int PORT = 6038;
        private const byte VERSION = 1;
        /// <summary>
        /// The port-out header is the 12-byte common header plus 12 bytes of port fields, 24 in
        /// all.
        /// </summary>
        private const int HEADER_SIZE = 12;
        private const int PORTOUT_HEADER_SIZE = 24;
        /// <summary>
        /// Both opcodes are written low byte first into bytes 6 and 7; for example, 0x0108 becomes
        /// 0x08 then 0x01.
        /// </summary>
        private const ushort OPCODE_SYNC = 0x0109;
        private const ushort OPCODE_PORTOUT = 0x0108;

        public KiNetServer()
        {
            createSyncPacket();

            m_outputUniversesStats = new UniverseStats[NB_OUTPUT_UNIVERSES];
            for (int i = 0; i < NB_OUTPUT_UNIVERSES; i++)
            {
                m_outputUniversesStats[i] = new UniverseStats();
            }

            // Created stopped: afterNetworkConfigChanged starts it once a socket binds, and stop
            // stops it.
            m_updateTimer = new System.Windows.Forms.Timer();
            m_updateTimer.Interval = 1000;
            m_updateTimer.Tick += new EventHandler(this.m_updateTimer_Tick);
        }

        public string PreferredNetworkAdapterMAC { get { return m_netBinding.PreferredMAC; } }
        public string PreferredNetworkAdapterIP { get { return m_netBinding.PreferredIP; } }
        public ServerNetworkBinding NetBinding { get { return m_netBinding; } }
        /// <summary>
        /// Only saved and loaded here; nothing else in this class reads it.
        /// </summary>
        public int NbUniversesPerGroup { get; set; }

        public void savePreferences(XmlNode node)
        {
            m_netBinding.save(node, CurNetworkAdapter);
            XmlHelpers.setChildValue(node, "nbUniversesPerGroup", NbUniversesPerGroup);
        }

        public void loadPreferences(XmlNode node)
        {
            m_netBinding.load(node);
            // The current value is passed as the fallback for when the node has no such child.
            NbUniversesPerGroup = XmlHelpers.getOptionalChildAsInt(node, "nbUniversesPerGroup", NbUniversesPerGroup);
        }

        /**
         * 
         * Network adapter
         * 
         */
        public NetworkAdapter CurNetworkAdapter { 
            get { return m_networkAdapter; }
            set
            {
                try
                {
                    // A null adapter, or the one whose socket is open, leaves the running socket
                    // alone; a new adapter, or the same one after stop, restarts the network.
                    if (value == null || (m_socket != null && m_networkAdapter == value))
                        return;
                    m_networkAdapter = value;
                    // Runs only for a non-null adapter that is new, or the same one after its
                    // socket was closed.
                    restartNetwork();
                }
                catch (Exception e)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.subsystemAll, "Error setting network adapter.", e);
                }
            }
        }

        private void restartNetwork()
        {
            try
            {
                if (m_networkAdapter == null)
                    return;
                // stop must run first, because initSocket throws if a socket is still set.
                stop();
                if (m_networkAdapter.connected)
                {
                    afterNetworkConfigChanged();
                }
                else
                {
                    // A disconnected adapter leaves the server stopped with this error until an
                    // adapter is set again.
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.subsystemAll, "Network adapter " + m_networkAdapter.ip + " is disconnected.", "");
                }
            }
            catch (Exception e)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.subsystemAll, "Error setting network adapter.", e);
            }
        }

        /**
         * Start the server. Sets the current network adapter to a suitable one
         * from the given list, preferring the saved adapter
         */
        public void start(List<NetworkAdapter> adapters)
        {
            try
            {
                // If select returns null, the setter returns at once and the network stays as it
                // was.
                CurNetworkAdapter = m_netBinding.select(adapters);
            }
            catch (Exception e)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.subsystemAll, "Unable to set network adapter",e);
            }
        }

        public void stop()
        {
            // The timer stops outside the lock. The activity flags keep their last values until it
            // starts again.
            m_updateTimer.Stop();
            lock (m_lockObject)
            {
                try
                {
                    if (m_socket != null)
                    {
                        // Errors from shutdown or close are swallowed, so stop always goes on to
                        // clear the socket. Shutdown throws on this never connected socket; Close
                        // still runs.
                        try
                        {
                            m_socket.Client.Shutdown(SocketShutdown.Both);
                        }
                        catch (SocketException)
                        {
                        }
                        m_socket.Close();
                    }
                }
                catch
                {
                }
                // Stopping drops any earlier error; restartNetwork then sets a new one if the
                // adapter is disconnected.
                Status.clearError();
                m_sender = null;
                m_socket = null;
            }
        }

        private void afterNetworkConfigChanged()
        {
            // On a bind failure, initSocket has already recorded the error and cleared the socket.
            // The timer stays off, and retryOnErrors is the path back.
            if (!initSocket())
                return;
            m_updateTimer.Start();
        }
        
        public string DefaultOutputIP
        {
            get { return "broadcast"; }
        }

        public int FirstOutputUniverseOffset
        {
            get { return 0; }
        }

        public int FirstUniverseDisplayOffset
        {
            get { return 1; }
        }

        public bool AreAllSendsFinished
        {
            // CompareExchange with equal values is an atomic read. Zero or below counts as
            // finished.
            get { return Interlocked.CompareExchange(ref m_packetsInSendQueue,0,0)<=0; }
        }

        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Runs on the completion thread for each BeginSend, for both data and sync
                // packets.
                Interlocked.Decrement(ref m_packetsInSendQueue);
            }
            catch
            {
            }
        }

        public SubsystemStatus Status
        {
            get { return m_status; }
        }

        /// <summary>
        /// Returns a fresh 24-byte port-out header with the port byte at zero. setBufferPort fills
        /// that byte in for each universe.
        /// </summary>
        public virtual byte[] generateOutputHeader()
        {
            byte[] header = new byte[PORTOUT_HEADER_SIZE];
            fillPortOutHeader(header);
            return header;
        }

        private void createSyncPacket()
        {
            m_syncPacket = new byte[HEADER_SIZE + 4];
            fillHeader(m_syncPacket, OPCODE_SYNC);
        }

        protected void fillHeader(byte[] header,ushort opCode)
        {
            // Bytes 0 to 5 are fixed, bytes 6 and 7 carry the opcode, and bytes 8 to 11 are zero.
            header[0] = 0x04;
            header[1] = 0x01;
            header[2] = 0xDC;
            header[3] = 0x4A;
            header[4] = 0x01;
            header[5] = 0x00;
            header[6] = (byte)(opCode & 0xFF);
            header[7] = (byte)(opCode >> 8);
            header[8] = 0;
            header[9] = 0;
            header[10] = 0;
            header[11] = 0;
        }

        private void fillPortOutHeader(byte[] header)
        {
            fillHeader(header, OPCODE_PORTOUT);
            int pos = HEADER_SIZE;

            // Four 0xFF bytes follow the common header, at offsets 12 to 15.
            header[pos++] = 255;
            header[pos++] = 255;
            header[pos++] = 255;
            header[pos++] = 255;

            header[pos++] = 0; // port
            header[pos++] = 0; // pad
            header[pos++] = 0; // flags
            header[pos++] = 0; // pad

            header[pos++] = 0; // option
            header[pos++] = 2; // ProtocolType, apa102
            header[pos++] = 0; // Universe index. There is no universe index on an APA 102
            header[pos++] = 0; // pad
        }

        private void setBufferPort(byte[] buffer, byte port)
        {
            // For this class, PortOffset is 16, the byte after the four 0xFF bytes, which is the
            // port slot written by fillPortOutHeader.
            buffer[PortOffset] = port;
        }

        /// <summary>
        /// Where the packet carries the node's output port; a KiNet version with another header
        /// puts it elsewhere.
        /// </summary>
        protected virtual int PortOffset
        {
            get { return HEADER_SIZE + 4; }
        }

        /// <summary>
        /// Whether this KiNet version has a sync packet to send after a frame.
        /// </summary>
        protected virtual bool SendsSync
        {
            get { return true; }
        }

        public void retryOnErrors()
        {
            // Restarts only after an error; a healthy socket is left untouched.
            if (Status.HasErrors)
                restartNetwork();
        }

        /// <summary>
        /// Every universe leaves by the server's own card, to its computed address or, without
        /// one, to broadcast.
        /// </summary>
        bool OutputServer.tryGetRoute(OutputManager.UniverseOutputConfig config, ref OutputRoute route)
        {
            // Reading the field once means a concurrent stop that sets it to null cannot change
            // the value between the check and its use.
            IDatagramSender sender = m_sender;
            if (sender == null)
                return false;
            IPAddress ipAddress = config.ComputedIPAddress;
            // IPAddress.None marks a universe with no computed address.
            if (ipAddress == IPAddress.None)
                ipAddress = m_broadcastIp;
            route.Sender = sender;
            // With no adapter set, the card key and label are empty strings.
            route.CardKey = m_networkAdapter?.mac ?? "";
            route.CardLabel = m_networkAdapter?.ip ?? "";
            route.Fanout = null;
            route.Destination = m_addressCache.Get(ipAddress, PORT);
            return true;
        }

        /// <summary>
        /// The packet is the universe buffer as it stands (header and the whole universe), with the
        /// node's port stamped into the copy.
        /// </summary>
        int OutputServer.buildPacket(OutputManager.UniverseOutputConfig config, UniverseBuffer buffer, byte[] packet)
        {
            byte[] data = buffer.Buffer;
            // Copies the whole universe buffer, header included, so packet must be at least that
            // long; the returned length equals the buffer length.
            System.Buffer.BlockCopy(data, 0, packet, 0, data.Length);
            // The port is stamped into the copy, so the shared universe buffer is left as it was,
            // unlike sendOutputAsync.
            setBufferPort(packet, config.Port);
            return data.Length;
        }

        void OutputServer.sendPacket(OutputManager.UniverseOutputConfig config, byte[] packet, int length)
        {
            // Sends nothing itself; it only bumps the universe's counter for the activity timer.
            Interlocked.Increment(ref m_outputUniversesStats[config.Universe].counter);
        }

        ISyncSource OutputServer.SyncSource
        {
            // A subclass whose SendsSync is false offers no sync source, so no sync packet follows
            // its frames.
            get { return SendsSync ? this : null; }
        }

        void ISyncSource.Sync(string card)
        {
            IDatagramSender sender = m_sender;
            if (sender == null)
                return;
            // Always goes to the broadcast address; the card argument is not used.
            sender.Send(m_syncPacket, m_syncPacket.Length, m_addressCache.Get(m_broadcastIp, PORT));
        }

        public void sendOutputAsync(OutputManager.UniverseOutputConfig universeConfig, byte[] data, int nbChannelsToSend)
        {
            int universe = universeConfig.Universe;
            IPAddress ipAddress = universeConfig.ComputedIPAddress;
    
            // The counter goes up before the socket check, so a universe counts as active on the
            // next tick even while the socket is closed.
            m_outputUniversesStats[universe].counter++;
            UdpClient socket = m_socket;
            if (m_socket == null)
                return;
            if (ipAddress == IPAddress.None)
                ipAddress = m_broadcastIp;

            try
            {
                // Incremented before BeginSend so the callback cannot drive the count below zero.
                // If BeginSend throws, the increment is undone and the exception goes to the
                // caller.
                Interlocked.Increment(ref m_packetsInSendQueue);
                // Writes the port into the caller's array in place, so the same array is changed
                // for every universe it is sent on.
                setBufferPort(data, universeConfig.Port);
                socket.BeginSend(data, data.Length, new IPEndPoint(ipAddress, PORT), new AsyncCallback(SendCallback), null);

            }
            catch (Exception)
            {
                Interlocked.Decrement(ref m_packetsInSendQueue);
                throw;
            }
            
        }

        public void sendSyncPacket()
        {
            try
            {
                UdpClient socket= m_socket;
                if (socket == null)
                    return;
                Interlocked.Increment(ref m_packetsInSendQueue);
                socket.BeginSend(m_syncPacket, m_syncPacket.Length, new IPEndPoint(m_broadcastIp, PORT), new AsyncCallback(SendCallback), null);

            }
            catch (Exception)
            {
                Interlocked.Decrement(ref m_packetsInSendQueue);
                throw;
            }
        }

        public bool isOutputUniverseActive(int universe)
        {
            // Valid universes are 0 to 511; anything else throws.
            if (universe < 0 || universe >= NB_OUTPUT_UNIVERSES)
                throw new Exception("Bad universe");
            return m_outputUniversesStats[universe].isActive;
        }

        public bool IsOutputActive
        {
            get { return m_isOutputActive; }
        }

        private class UniverseStats
        {
            public int counter = 0;
            public bool isActive = false;
        }

        private void m_updateTimer_Tick(object sender, EventArgs e)
        {
            bool isActive = false;
            for (int i = 0; i < NB_OUTPUT_UNIVERSES; i++)
            {
                // A universe is active if at least one send was counted since the last tick, and
                // output is active if any universe is. A counter of 3 gives true; with no sends
                // before the next tick, it turns false.
                m_outputUniversesStats[i].isActive = m_outputUniversesStats[i].counter > 0;
                isActive |= m_outputUniversesStats[i].isActive;
            }
            m_isOutputActive = isActive;
            // Resetting makes each tick measure only the last interval.
            resetCounters();
        }

        private void resetCounters()
        {
            for (int i = 0; i < m_outputUniversesStats.Length; i++)
            {
                m_outputUniversesStats[i].counter = 0;
            }
        }

        private bool initSocket()
        {
            lock (m_lockObject)
            {
                // Precondition: the socket is closed; restartNetwork ensures this by calling stop
                // first.
                if (m_socket != null) throw new Exception("Socket should be closed");
                try
                {
                    // Binding to the adapter's own IP on port 6038 makes packets leave by that
                    // card. An unparsable IP falls to the general catch below.
                    IPEndPoint LocalIpEndPoint = new IPEndPoint(IPAddress.Parse(CurNetworkAdapter.ip), PORT);

                    m_socket = new UdpClient();
                    // Address sharing is turned on before Bind, so that other sockets may use the
                    // same port.
                    m_socket.ExclusiveAddressUse = false;
                    m_socket.EnableBroadcast = true;
                    m_socket.Client.SendTimeout = 100;
                    m_socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    m_socket.Client.Bind(LocalIpEndPoint);
                    // The sender wraps this same socket; the two are always cleared together.
                    m_sender = new SocketDatagramSender(m_socket.Client);
                    Status.clearError();
                }
                catch (SocketException e)
                {
                    if (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
                    {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.subsystemAll, "Address Already In Use.", "The address " + m_networkAdapter.ip + ":" + PORT + " is already used by another service. Make sure OSC or TUIO isn't using it.");
                    }
                    else if(e.SocketErrorCode == SocketError.AccessDenied)
                    {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.subsystemAll, "Access Denied", "Looks like another application is using this address (" + m_networkAdapter.ip+ ":"+PORT+") and has locked it. You can retry after closing it.");
                    }
                    else
                    {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.subsystemAll, "Error setting network adapter.", e);
                    }
                }
                catch (Exception e)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.subsystemAll, "Error initializing KiNet server. Network adapter ip: " + CurNetworkAdapter.ip + ".", e);

                }
                // Errors recorded by either catch lead to teardown. On success, the clearError
                // above has already emptied the status.
                if (Status.HasErrors)
                {
                    if (m_socket != null)
                    {
                        // Shutdown throws on this never connected socket; Close still runs.
                        try
                        {
                            m_socket.Client.Shutdown(SocketShutdown.Both);
                        }
                        catch (SocketException)
                        {
                        }
                        m_socket.Close();
                        m_socket = null;
                    }
                    m_sender = null;
                    return false;
                }
            }
            return true;
        }
    }
}
