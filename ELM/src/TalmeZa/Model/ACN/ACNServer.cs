/*
 * Sends and receives DMX data as streaming ACN (sACN) over one socket bound to the chosen network
 * adapter. Local output indices 0-511 and input indices 0-15 map to wire universes index + 1 +
 * offset, with separate offsets for output and input. Setting CurNetworkAdapter, directly or
 * through start, closes any old socket via stop, opens a new one and starts a one-second timer;
 * received packets are handled only while at least one input consumer is registered and are
 * written into the shared DMX buffer. Per-universe packet counters, bumped by sends and receives,
 * become activity flags on each timer tick.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Acn.Packets;
using Acn.Packets.sAcn;
using Acn.Sockets;
using System.Net;
using Acn;
using System.Net.Sockets;
using System.Windows.Forms;
using TalmeZa.Model.Output;

namespace TalmeZa.Model.ACN
{
    public class ACNServer : OutputServer
    {
        #region Static part

        public const int ACN_OUT_UNIVERSES = 512;
        public const int ACN_IN_UNIVERSES = 16;
        public const int ACN_LAST_UNIVERSE_INDEX = 63999;

        #endregion

        #region Private data
        /// <summary>
        /// Set by the timer tick: true when any universe of that direction moved a packet in the
        /// last second.
        /// </summary>
        private bool m_isInputActive, m_isOutputActive;
        /// <summary>
        /// Added, together with one, to each local input index to form the wire universe number
        /// used for joins, drops and received packets.
        /// </summary>
        private int m_inputUniverseOffset;
        private int m_outputUniverseOffset;
        /// <summary>
        /// Receives the data of incoming packets, indexed by local input universe.
        /// </summary>
        private DMXUniversesBuffer m_dmxDataBuffer;

        /// <summary>
        /// Reference-counted set of input consumers; received packets are handled only while it is
        /// non-empty. Locked on itself, separately from m_streamerLock.
        /// </summary>
        private List<object> m_registeredInputConsumers = new List<object>();

        private System.Windows.Forms.Timer m_updateTimer;

        /// <summary>
        /// Sent as this server's sender id; incoming packets carrying this id are its own and are
        /// dropped.
        /// </summary>
        private Guid m_sessionGuid = Guid.NewGuid();

        private List<UniverseInfo> m_outputUniversesInfo = new List<UniverseInfo>();
        private List<UniverseInfo> m_inputUniversesInfo = new List<UniverseInfo>();

        private StreamingAcnSocket m_streamerSocket;
        /// <summary>
        /// Guards creation, teardown and subscription changes on m_streamerSocket; the send paths
        /// instead read the field once into a local.
        /// </summary>
        private object m_streamerLock = new object();
        private NetworkAdapter m_networkAdapter;

        private SubsystemStatus m_status = new SubsystemStatus();
        /// <summary>
        /// Adapter identity from preferences, used by start to pick an adapter and written back on
        /// save while no adapter is set.
        /// </summary>
        private string m_preferredNetworkAdapterMAC = "";
        private string m_preferredNetworkAdapterIP = "";

        #endregion
        #region Construction

        public ACNServer(DMXUniversesBuffer dmxInBuffer)
        {
            m_dmxDataBuffer = dmxInBuffer;
            // One info slot per local universe, created once, so indices stay valid for the life
            // of the server.
            for(int i = 0; i < ACN_OUT_UNIVERSES; ++i)
                m_outputUniversesInfo.Add(new UniverseInfo());

            for(int i = 0; i < ACN_IN_UNIVERSES; ++i)
                m_inputUniversesInfo.Add(new UniverseInfo());

            // Windows Forms timer, so Tick runs on the UI message loop; it starts only after a
            // socket opens and stops in stop.
            m_updateTimer = new Timer();
            m_updateTimer.Interval = 1000;
            m_updateTimer.Tick += new EventHandler(m_updateTimer_Tick);
        }
        #endregion

        public int FirstUniverseDisplayOffset
        {
            // Universe numbers shown to users start at 1, matching the +1 in the wire mapping.
            get { return 1; }
        }
        public int FirstOutputUniverseOffset
        {
            get { return m_outputUniverseOffset; }
        }
        public string DefaultOutputIP
        {
            get { return "multicast"; }
        }

        #region OutputServer implementation

        public void savePreferences(XmlNode node)
        {
            // If no adapter has been set yet, the preferred adapter values are written instead.
            XmlHelpers.setChildValue(node, "networkAdapter", CurNetworkAdapter != null ? CurNetworkAdapter.mac : m_preferredNetworkAdapterMAC);
            XmlHelpers.setChildValue(node, "networkAdapterIP", CurNetworkAdapter != null ? CurNetworkAdapter.ip : m_preferredNetworkAdapterIP);
            XmlHelpers.setChildValue(node, "outputUniverseOffset", m_outputUniverseOffset);
            XmlHelpers.setChildValue(node, "inputUniverseOffset", m_inputUniverseOffset);
            saveOutputUniverses(XmlHelpers.createChild(node, "universes"));
            saveInputUniverses(XmlHelpers.createChild(node, "inputUniverses"));
        }
        public void loadPreferences(XmlNode node)
        {
            m_preferredNetworkAdapterMAC = XmlHelpers.getOptionalChildAsString(node, "networkAdapter", "");
            m_preferredNetworkAdapterIP = XmlHelpers.getOptionalChildAsString(node, "networkAdapterIP", "");
            // Offsets are read as numbers and truncated to int; a missing node keeps the current
            // offset.
            m_outputUniverseOffset = (int)XmlHelpers.getOptionalChildAsDouble(node, "outputUniverseOffset", m_outputUniverseOffset);
            m_inputUniverseOffset = (int)XmlHelpers.getOptionalChildAsDouble(node, "inputUniverseOffset", m_inputUniverseOffset);
            // A missing universes section leaves the current per-universe settings untouched.
            XmlNode universesNode = XmlHelpers.getOptionalChild(node, "universes");
            if (universesNode != null)
                loadOutputUniverses(universesNode);
            XmlNode inputUniversesNode = XmlHelpers.getOptionalChild(node, "inputUniverses");
            if (inputUniversesNode != null)
                loadInputUniverses(inputUniversesNode);
        }

        public int NbOutUniverses
        {
            get { return ACN_OUT_UNIVERSES; }
        }

        public int NbInUniverses
        {
            get { return ACN_IN_UNIVERSES; }
        }

        public IPAddress getUniverseUnicastAddress(int universe)
        {
            // No range check here; an index outside 0-511 throws from the list indexer.
            return m_outputUniversesInfo[universe].unicastAddress;
        }
        public IPAddress setUniverseUnicastAddress(int universe, IPAddress address)
        {
            return m_outputUniversesInfo[universe].unicastAddress = address;
        }

        public SubsystemStatus Status
        {
            get { return m_status; }
        }

        public bool isOutputUniverseActive(int universe)
        {
            if (universe < 0 || universe >= ACN_OUT_UNIVERSES)
                throw new Exception("Bad universe");
            return m_outputUniversesInfo[universe].isActive;
        }

        public bool IsOutputActive
        {
            get { return m_isOutputActive; }
        }

        public bool isInputUniverseActive(int universe)
        {
            if (universe < 0 || universe >= ACN_IN_UNIVERSES)
                throw new Exception("Bad universe");
            return m_inputUniversesInfo[universe].isActive;
        }

        public bool IsInputActive
        {
            get { return m_isInputActive; }
        }

        public bool isInputUniverseSubscribed(int universe)
        {
            if (universe < 0 || universe >= ACN_IN_UNIVERSES)
                throw new Exception("Bad universe");
            return m_inputUniversesInfo[universe].subscribed;
        }

        /// <summary>
        /// Example: offset 10, universe 2 joins wire universe 13. The flag is updated before the
        /// socket call, so it keeps the new value even when the join or drop throws; that error is
        /// reported through Status instead.
        /// </summary>
        public void setInputUniverseSubscribed(int universe, bool subscribed)
        {
            if (universe < 0 || universe >= ACN_IN_UNIVERSES)
                throw new Exception("Bad universe");
            if (m_inputUniversesInfo[universe].subscribed == subscribed)
                return;
            m_inputUniversesInfo[universe].subscribed = subscribed;
            lock(m_streamerLock)
            {
                try
                {
                    if (subscribed)
                        m_streamerSocket.JoinDmxUniverse(universe + 1 + m_inputUniverseOffset);
                    else
                        m_streamerSocket.DropDmxUniverse(universe + 1 + m_inputUniverseOffset);
                }
                catch (Exception ex)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OUTPUT, "Error subscribing to input universe", ex);
                }
            }
        }

        public event OutputUniverseOffsetChangeHandler OutputUniverseOffsetChange;
        /// <summary>
        /// Only changes the number added when sending; the change event fires only when the value
        /// actually differs.
        /// </summary>
        public int OutputUniverseOffset
        {
            get { return m_outputUniverseOffset; }
            set
            {
                if (m_outputUniverseOffset == value)
                    return;
                m_outputUniverseOffset = value;
                if (OutputUniverseOffsetChange != null)
                    OutputUniverseOffsetChange(this, m_outputUniverseOffset);
            }
        }

        /// <summary>
        /// Only the first distinct consumer hooks the packet handler and joins the subscribed
        /// universes; registering the same object twice is ignored. With no socket open yet,
        /// initSocket does the hooking later because the list is non-empty.
        /// </summary>
        public void registerInputConsumer(object o)
        {
            bool first = false;
            lock (m_registeredInputConsumers)
            {
                if (!m_registeredInputConsumers.Contains(o))
                {
                    first = m_registeredInputConsumers.Count == 0;
                    m_registeredInputConsumers.Add(o);
                }
            }
            if (first)
            {
                lock (m_streamerLock)
                {
                    if (m_streamerSocket != null)
                    {
                        m_streamerSocket.NewPacket += new EventHandler<NewPacketEventArgs<DmxPacket>>(m_streamerSocket_NewPacket);
                        internalSubscribeToAllInputUniverses();
                    }
                }
            }
        }
        /// <summary>
        /// Only removing the last consumer unhooks the handler and drops the joined universes.
        /// Removing with a new delegate instance works because C# delegate equality compares target
        /// and method.
        /// </summary>
        public void unregisterInputConsumer(object o)
        {
            bool last = false;
            lock (m_registeredInputConsumers)
            {
                if (m_registeredInputConsumers.Contains(o))
                {
                    m_registeredInputConsumers.Remove(o);
                    last = m_registeredInputConsumers.Count == 0;
                }
            }
            if(last)
            {
                lock (m_streamerLock)
                {
                    if (m_streamerSocket != null)
                    {
                        m_streamerSocket.NewPacket -= new EventHandler<NewPacketEventArgs<DmxPacket>>(m_streamerSocket_NewPacket);
                        internalUnsubscribeToAllInputUniverses();
                    }
                }
            }
        }

        public int InputUniverseOffset
        {
            get { return m_inputUniverseOffset; }
            // Drops every subscribed universe under the old offset, changes it, then rejoins under
            // the new one, all under the lock so no join or drop sees a mixed offset. Example:
            // offset 0 to 16 moves input universe 0 from wire universe 1 to 17.
            set
            {
                if (m_inputUniverseOffset == value)
                    return;
                lock (m_streamerLock)
                {
                    if (m_streamerSocket != null)
                        internalUnsubscribeToAllInputUniverses();
                    m_inputUniverseOffset = value;
                    if (m_streamerSocket != null)
                        internalSubscribeToAllInputUniverses();
                }
            }
        }

        public string PreferredNetworkAdapterMAC
        {
            get { return m_preferredNetworkAdapterMAC; }
        }
        public string PreferredNetworkAdapterIP
        {
            get { return m_preferredNetworkAdapterIP; }
        }
        public NetworkAdapter CurNetworkAdapter
        {
            get { return m_networkAdapter; }
            // Null or the current adapter is ignored. Otherwise the old socket is shut via stop
            // before the new adapter is stored; a disconnected adapter is still kept, but no
            // socket opens and the status reports it.
            set
            {
                try
                {
                    if (value == null || m_networkAdapter == value)
                        return;
                    stop();
                    m_networkAdapter = value;
                    if (m_networkAdapter.connected)
                    {
                        initSocket();
                        m_updateTimer.Start();
                        Status.clearError();
                    }
                    else
                    {
                        Status.Error = new SubsystemStatus.Event(
                            SubsystemStatus.EventClass.OUTPUT,
                            "Network adapter "+m_networkAdapter.ip+" is disconnected.", "");
                    }
                }
                catch(SocketException ex)
                {
                    // Socket errors are mapped to specific status messages by error code; other
                    // failures get a generic one.
                    if (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
                        Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OUTPUT,
                            "Address Already In Use.", 
                            "The address " + m_networkAdapter.ip + " is already used by another service. Make sure OSC or TUIO isn't using it.");
                    else if (ex.SocketErrorCode == SocketError.AccessDenied)
                        Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OUTPUT,
                            "Access Denied", "Looks like another application is using this address ("+
                            m_networkAdapter.ip+") and has locked it. You can retry after closing it.");
                    else 
                        Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OUTPUT,
                            "Error setting network adapter.", ex);
                }
                catch(Exception ex)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OUTPUT, "Error setting network adapter.", ex);
                }
            }
        }
        /// <summary>
        /// Opens a new socket bound to the adapter's IP and replaces the field without closing any
        /// previous socket, so callers stop first, as the adapter setter does. Input is hooked only
        /// when consumers are already registered.
        /// </summary>
        private void initSocket()
        {
            lock(m_streamerLock)
            {
                m_streamerSocket = new StreamingAcnSocket(m_sessionGuid, "ELM");
                m_streamerSocket.Open(IPAddress.Parse(m_networkAdapter.ip), true);

                if (m_registeredInputConsumers.Count > 0)
                {
                    m_streamerSocket.NewPacket += new EventHandler<NewPacketEventArgs<DmxPacket>>(m_streamerSocket_NewPacket);
                    internalSubscribeToAllInputUniverses();
                }
            }
        }

        public bool AreAllSendsFinished
        {
            get
            {
                // Reads the field once so a concurrent stop cannot null it between the check and
                // the call; with no socket nothing is pending, so it reports true.
                StreamingAcnSocket socket = m_streamerSocket;
                return socket == null || socket.AreAllSendsFinished;
            }
        }

        public int SynchronizationUniverse
        {
            // Wire universe used for sync packets, equal to the wire number of output universe 0;
            // offset 0 gives 1.
            get { return FirstOutputUniverseOffset + 1; }
        }

        /// <summary>
        /// Counts the packet for activity and sends to wire universe index + 1 + offset; index 3
        /// with offset 0 sends universe 4. An address of None or Broadcast sends without a target
        /// address, any other sends to that address. With no socket open nothing is sent or
        /// counted.
        /// </summary>
        public void sendOutputAsync(OutputManager.UniverseOutputConfig universeConfig, byte[] data, int nbChannelsToSend)
        {
            StreamingAcnSocket socket = m_streamerSocket;
            if (socket != null)
            {
                int universeIdx = universeConfig.Universe;
                UniverseInfo uinfo = m_outputUniversesInfo[universeIdx];
                IPAddress ip = universeConfig.ComputedIPAddress;
                ++(uinfo.counter);
                if (ip == IPAddress.None || ip == IPAddress.Broadcast)
                    socket.SendDmxAsync(universeIdx + 1 + m_outputUniverseOffset, data, SynchronizationUniverse);
                else
                    socket.SendDmxAsync(universeIdx + 1 + m_outputUniverseOffset, data, 100, ip, SynchronizationUniverse);
            }
        }

        public void sendSyncPacket()
        {
            // SynchronizationUniverse is zero only when the output offset is -1.
            if (SynchronizationUniverse == 0)
                return;
            if (m_streamerSocket != null)
                m_streamerSocket.SendSyncPacketAsync(SynchronizationUniverse);
        }

        public void start(List<NetworkAdapter> adapters)
        {
            try
            {
                // Picks an adapter matching the saved MAC and IP; the adapter setter then opens
                // the socket. Failures are reported through Status rather than thrown.
                CurNetworkAdapter = NetworkAdapter.findSuitableFromList(adapters,m_preferredNetworkAdapterMAC, m_preferredNetworkAdapterIP);
            }
            catch(Exception ex)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OUTPUT, "Unable to set network adapter", ex);
            }
        }

        /// <summary>
        /// Unhooks the handler only when consumers exist, matching how initSocket hooked it, then
        /// shuts down and closes the socket. Socket errors are swallowed and the field is nulled
        /// regardless, so a later adapter change starts from no socket. The status is cleared even
        /// if nothing was open.
        /// </summary>
        public void stop()
        {
            m_updateTimer.Stop();
            if (m_streamerSocket != null)
            {
                lock (m_streamerLock)
                {
                    try
                    {
                        if (m_registeredInputConsumers.Count > 0)
                            m_streamerSocket.NewPacket -= new EventHandler<NewPacketEventArgs<DmxPacket>>(m_streamerSocket_NewPacket);
                        m_streamerSocket.Shutdown(SocketShutdown.Both);
                        m_streamerSocket.Close(500);
                    }
                    catch (Exception)
                    {
                    }
                    m_streamerSocket = null;
                }
            }
            Status.clearError();
        }

        #endregion


        /// <summary>
        /// Writes only universes with a unicast address, tagged with their local index; universes
        /// without one are omitted.
        /// </summary>
        private void saveOutputUniverses(XmlNode universesNode)
        {
            int univ = 0;
            foreach (UniverseInfo ui in m_outputUniversesInfo)
            {
                if (ui.unicastAddress != null)
                {
                    XmlNode uNode = XmlHelpers.createChild(universesNode, "universe");
                    XmlHelpers.setAttribute(uNode, "id", univ);
                    XmlHelpers.setAttribute(uNode, "unicastIP", ui.unicastAddress.ToString());
                }
                ++univ;
            }
        }
        /// <summary>
        /// Writes only subscribed input universes, so on load the others keep whatever flag they
        /// already have.
        /// </summary>
        private void saveInputUniverses(XmlNode universesNode)
        {
            int univ = 0;
            foreach (UniverseInfo ui in m_inputUniversesInfo)
            {
                if (ui.subscribed)
                {
                    XmlNode uNode = XmlHelpers.createChild(universesNode, "universe");
                    XmlHelpers.setAttribute(uNode, "id", univ);
                    XmlHelpers.setAttribute(uNode, "subscribed", true);
                }
                ++univ;
            }
        }

        /// <summary>
        /// Ids outside the list are skipped. An unparsable address leaves the slot null, since
        /// IPAddress.TryParse assigns null on failure.
        /// </summary>
        private void loadOutputUniverses(XmlNode universesNode)
        {
            foreach (XmlNode child in universesNode.ChildNodes)
            {
                if (child.Name == "universe")
                {
                    int id = XmlHelpers.getMandatoryAttributeAsInt(child, "id");
                    if (id >= 0 && id < m_outputUniversesInfo.Count)
                    {
                        string str = XmlHelpers.getOptionalAttributeAsString(child, "unicastIP", null);
                        if(str != null)
                            IPAddress.TryParse(str, out m_outputUniversesInfo[id].unicastAddress);
                    }
                }
            }
        }
        /// <summary>
        /// Only sets the flags; the actual joins happen when the socket subscribes all input
        /// universes, as in initSocket or on the first consumer.
        /// </summary>
        private void loadInputUniverses(XmlNode universesNode)
        {
            foreach (XmlNode child in universesNode.ChildNodes)
            {
                if (child.Name == "universe")
                {
                    int id = XmlHelpers.getMandatoryAttributeAsInt(child, "id");
                    if (id >= 0 && id < m_inputUniversesInfo.Count)
                    {
                        m_inputUniversesInfo[id].subscribed = XmlHelpers.getOptionalAttributeAsBool(child, "subscribed", m_inputUniversesInfo[id].subscribed);
                    }
                }
            }
        }
        #region Receve callbacks

        private void m_streamerSocket_NewPacket(object sender, NewPacketEventArgs<Acn.Packets.sAcn.DmxPacket> e)
        {
            if (e.Packet.Root.SenderId == m_sessionGuid)
                return;
            // Example: with offset 10, a packet for wire universe 12 becomes 11, lies within
            // 10-25, and lands in local input universe 1. Universes outside that window are
            // ignored.
            int universe = e.Packet.Framing.Universe - 1;
            if (universe < m_inputUniverseOffset || universe >= m_inputUniverseOffset + ACN_IN_UNIVERSES)
                return;
            universe -= m_inputUniverseOffset;
            // Copies the received data, skipping its first byte, into the buffer for that local
            // universe.
            m_dmxDataBuffer.write(universe, e.Packet.Dmx.Data, 1, e.Packet.Dmx.Data.Length - 1);
            ++m_inputUniversesInfo[universe].counter;
        }
        /// <summary>
        /// Runs each second: a universe is active when its counter moved since the last tick, so 44
        /// packets gives active and 0 gives inactive; counters are then reset. The overall flags
        /// are true when any universe is active.
        /// </summary>
        private void m_updateTimer_Tick(object sender, EventArgs e)
        {
            bool isInputActive = false;
            bool isOutputActive = false;
            for (int u = 0; u < ACN_IN_UNIVERSES; ++u)
            {
                m_inputUniversesInfo[u].isActive = m_inputUniversesInfo[u].counter > 0;
                isInputActive |= m_inputUniversesInfo[u].isActive;
                m_inputUniversesInfo[u].counter = 0;
            }
            for (int u = 0; u < ACN_OUT_UNIVERSES; ++u)
            {
                m_outputUniversesInfo[u].isActive = m_outputUniversesInfo[u].counter > 0;
                isOutputActive |= m_outputUniversesInfo[u].isActive;
                m_outputUniversesInfo[u].counter = 0;
            }
            m_isInputActive = isInputActive;
            m_isOutputActive = isOutputActive;
        }

        #endregion
        /// <summary>
        /// Uses the current offset, so the input offset setter calls this before changing it. Every
        /// caller holds m_streamerLock and has a non-null socket.
        /// </summary>
        private void internalUnsubscribeToAllInputUniverses()
        {
            for(int i=0; i<m_inputUniversesInfo.Count; ++i)
            {
                if(isInputUniverseSubscribed(i))
                    m_streamerSocket.DropDmxUniverse(i+1+m_inputUniverseOffset);
            }
        }
        private void internalSubscribeToAllInputUniverses()
        {
            for (int i = 0; i < m_inputUniversesInfo.Count; ++i)
            {
                if (isInputUniverseSubscribed(i))
                    m_streamerSocket.JoinDmxUniverse(i + 1 + m_inputUniverseOffset);
            }
        }

        #region Private classes

        /// <summary>
        /// Per-universe state: counter counts packets since the last tick, isActive holds that
        /// tick's result, unicastAddress is the saved per-universe address, and subscribed marks
        /// input universes to join.
        /// </summary>
        private class UniverseInfo
        {
            public int counter = 0;
            public bool isActive = false;

            public IPAddress unicastAddress = null;

            public bool subscribed;
        };
        #endregion

        public delegate void OutputUniverseOffsetChangeHandler(ACNServer server, int offset);
    };
};
