/*
 * Runs an Art-Net endpoint over UDP. It sends DMX and sync packets to output devices, discovers
 * devices through polls and their replies, answers other pollers, and writes received DMX into a
 * shared input buffer. Choosing an adapter through start or CurNetworkAdapter leads to
 * restartNetwork, which stops everything and then opens a socket bound to the adapter's IP and
 * port. It also starts a once-a-second activity timer and, only while input consumers are
 * registered, a receive thread that dispatches incoming packets by opcode. Devices live in one
 * registry keyed by IP, long name and bind index, holding both manual and discovered entries, plus
 * per-universe lists derived from their port bindings and OutputSubnet; m_lockObject guards the
 * socket, the registry and those lists, and pending asynchronous sends are counted with
 * interlocked operations. Preferences should be loaded before start, since start selects the
 * adapter from the saved MAC and IP.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Threading;
using System.Net.NetworkInformation;
using Common;
using System.Linq;
using TalmeZa.Model.Output;

namespace TalmeZa.Model.Artnet
{
    public class ArtnetServer : OutputServer
    {
        #region Fields and Constants

        // Protocol revision
        private const byte ARTNET_PROTOCOL_VERSION_H = 0;
        private const byte ARTNET_PROTOCOL_VERSION_L = 14;

        // Max nb of artnet ports exposed on one artnet device. This depends on the cluster configuration
        // We allow 4 ports, pixcon has 2
        // Resolume uses only 1 port per device
        private const int ARTNET_MAX_PORTS = 4;

        /// <summary>
        /// Upper bound applied by the OutputSubnet setter, which keeps OutputSubnet + 1 at most 15
        /// so the second mapped subnet in computeOutputUniverseIndex still fits a four-bit value.
        /// The same constant is also written into byte 11 of polls, sync and DMX headers and byte
        /// 17 of poll replies.
        /// </summary>
        public const int LAST_OUTPUT_SUBNET = 14;

        /// <summary>
        /// Universes per subnet. computeOutputUniverseIndex offsets the second subnet by this count
        /// and SubscribedUniverses multiplies the subnet by it. onOutputPacket also uses it as the
        /// index of byte 16, the high length byte.
        /// </summary>
        public const int ARTNET_SUBNET_UNIVERSES = 16;
        public const int ARTNET_INPUT_UNIVERSES = 256;
        /// <summary>
        /// Sizes the per-universe stats and node lists, and doubles as the full DMX channel count
        /// of an output frame: sendOutputAsync trims the packet relative to it and
        /// generateOutputHeader writes it as the default length.
        /// </summary>
        public const int ARTNET_OUTPUT_UNIVERSES = 512;

        /// <summary>
        /// Written into the long-name field of every poll reply, and compared against the long
        /// names of incoming replies so that this server's own broadcasts are dropped.
        /// </summary>
        private const string LONGNAME = "Dormerel LED Mapper";
        private const string SHORTNAME = "ELM";

        #region Art-Net packet definitions

        /// <summary>
        /// Byte offsets inside an ArtPollReply, used both when parsing replies in onPollReply and
        /// when building this server's reply in sendPollReply. Port type, SwIn and SwOut each span
        /// ARTNET_MAX_PORTS consecutive bytes.
        /// </summary>
        private const int ARTNET_NETSWITCH_OFFSET = 18;
        private const int ARTNET_SUBSWITCH_OFFSET = 19;
        private const int ARTNET_NBPORTS_OFFSET = 173;
        private const int ARTNET_PORT_TYPE_OFFSET = 174;
        private const int ARTNET_SWIN_OFFSET = 186;
        private const int ARTNET_SWOUT_OFFSET = 190;
        /// <summary>
        /// onPollReply needs the packet to reach this offset, which is why it rejects replies
        /// shorter than 212 bytes.
        /// </summary>
        private const int ARTNET_BINDINDEX_OFFSET = 211;

        public const int DEFAULT_ARTNET_PORT = 6454;

        public const string DEFAULT_ARTNET_IP = "2.255.255.255";
        /// <summary>
        /// Eight ASCII bytes including the trailing NUL. Every packet sent starts with them, and
        /// isArtnetPacket compares received data against them.
        /// </summary>
        public const string ARTNET_TAG = "Art-Net\0";

        /// <summary>
        /// DMX channel data begins at this offset in an ArtDmx packet; bytes 16 and 17 before it
        /// hold the channel count, high byte first.
        /// </summary>
        public const int ARTNET_HEADER_LENGTH = 18;
        #endregion

        /// <summary>
        /// Numeric values are the 16-bit opcodes. fillArtnetHeader writes them low byte first and
        /// onDataReceived reassembles them the same way, so OpPoll 0x2000 travels as bytes 0x00,
        /// 0x20. Only OpPoll, OpPollReply and OpOutput are handled on receive; other opcodes are
        /// ignored.
        /// </summary>
        public enum ArtNetOpCode
        {
            ARTNET_OpPoll = 0x2000,                 // This is an ArtPoll packet
            ARTNET_OpPollReply = 0x2100,            // This is an ArtPollReply packet
            ARTNET_OpOutput = 0x5000,               // This is an ArtDmx pole
            ARTNET_OpSync = 0x5200,                 // This is an ArtSync packet
            ARTNET_OpAddress = 0x6000,              // Sets network port parameters
            ARTNET_OpInput = 0x7000,                // Enable/Disable DMX inputs
            ARTNET_OpTodRequest = 0x8000,           // Requests Table of Devices (ToD).
            ARTNET_OpTodData = 0x8100,              // Tod data packet.
            ARTNET_OpTodControl = 0x8200,           // Tod control packet.
            ARTNET_OpRdm = 0x8300,                  // RDM sub message in an IP frame.
            ARTNET_OpVideoSetup = 0xA010,		    /// ArtVideoSetup packet
            ARTNET_OpVideoPalette = 0xA020,		    /// ArtVideoPalette packet
            ARTNET_OpVideoData = 0xA040,		    /// ArtVideoData packet
            ARTNET_OpMacMaster = 0xF000,            /// Set/Read node MAC address
            ARTNET_OpMacSlave = 0xF100,             /// Read node MAC address response
            ARTNET_OpFirmwareMaster = 0xF200,       /// Firmware upload packet
            ARTNET_OpFirmwareReply = 0xF300,        /// Firmware upload reply
            ARTNET_OpIpProg = 0xF800,               /// IP address change
            ARTNET_OpIpProgReply = 0xF900,          /// IP address change response
            ARTNET_OpMedia = 0x9000,                /// ArtMedia packet
            ARTNET_OpMediaPatch = 0x9100,           /// ArtMediaPatch packet
            ARTNET_OpMediaControl = 0x9200,         /// ArtMediaControl packet
            ARTNET_OpMediaContrlReply = 0x9300,     /// ArtMediaControlReply packet
        }

        /// <summary>
        /// Values run from 0 in declaration order. onPollReply casts byte 200 of a reply to this
        /// type, and sendPollReply writes ARTNET_SERVER, which is 1.
        /// </summary>
        public enum ArtNetServerStyle
        {
            ARTNET_NODE,
            ARTNET_SERVER,
            ARTNET_MEDIASERVER,
            ARTNET_ROUTE,
            ARTNET_BACKUP,
            ARTNET_CONFIG
        }
        #endregion

        /// <summary>
        /// Set in the constructor before createArtSyncPacket, which relies on it through
        /// fillArtnetHeader.
        /// </summary>
        private byte[] ARTNET_TAG_BYTES;

        /// <summary>
        /// Built once and reused by every sendSyncPacket call.
        /// </summary>
        private byte[] m_artSyncPacket;

        /// <summary>
        /// Read by the receive thread on each loop pass; volatile so that a write from
        /// stopReceiveThread on another thread is seen. Set back to false only in launchThread.
        /// </summary>
        private volatile bool m_end = false;

        /// <summary>
        /// Windows Forms timer, so ticks run on the thread that pumps messages for it. Started in
        /// afterNetworkConfigChanged and stopped in stop.
        /// </summary>
        private System.Windows.Forms.Timer m_updateTimer;

        private Thread m_receiveThread;
        /// <summary>
        /// Null whenever the network is stopped or initSocket failed. Replaced only by initSocket,
        /// which throws if one still exists; guarded by m_lockObject where it is opened or closed.
        /// </summary>
        private UdpClient m_socket;


        /// <summary>
        /// When false, sendOutputAsync always sends the full 512 channels, whatever count the
        /// caller asks for.
        /// </summary>
        private bool m_sendPartialFrames = false;
        /// <summary>
        /// Number of counted asynchronous sends not yet completed. Incremented before each
        /// BeginSend in sendOutputAsync and sendSyncPacket, and decremented in SendCallback or when
        /// BeginSend throws; sends made through broadcast are not counted.
        /// </summary>
        private int m_packetsInSendQueue;
        /// <summary>
        /// Recomputed by the timer each second: true if any output universe had a send since the
        /// previous tick.
        /// </summary>
        private bool m_isOutputActive;
        private bool m_allowReceivingSameComputer;

        /// <summary>
        /// Receives decoded ArtDmx input in onOutputPacket. When null, incoming DMX is dropped.
        /// </summary>
        private DMXUniversesBuffer m_dmxDataBuffer;

        /// <summary>
        /// One entry per output universe. sendOutputAsync bumps counter, and the timer turns it
        /// into isActive.
        /// </summary>
        private UniverseStats[] m_outputUniversesStats;
        private int[] m_subscribedUniverses;
        private DateTime m_pollStart;
        /// <summary>
        /// First Art-Net universe mapped to local input universe 0 in onOutputPacket; also
        /// advertised in poll replies.
        /// </summary>
        private int m_inputUniverseOffset;
        /// <summary>
        /// First of the two consecutive subnets whose ports are indexed into m_universeArtnetNodes;
        /// see computeOutputUniverseIndex.
        /// </summary>
        private int m_outputSubnet;

        /// <summary>
        /// Loaded from preferences and passed to NetworkAdapter.findSuitableFromList by start.
        /// Saved back unchanged only while no adapter is selected.
        /// </summary>
        private string m_preferredNetworkAdapterMAC = "";
        private string m_preferredNetworkAdapterIP = ""; // fallback on MAC if not found
        private NetworkAdapter m_networkAdapter;

        /// <summary>
        /// All known nodes, manual and discovered, keyed by keyForNode. SortedList keeps the keys
        /// ordered, so ServerNodes returns nodes sorted by that key string.
        /// </summary>
        private SortedList<string, ArtnetServerNode> m_serverNodes = new SortedList<string, ArtnetServerNode>();
        /// <summary>
        /// Subset of m_serverNodes entered by the user. These are the nodes savePreferences writes,
        /// and poll replies never overwrite them.
        /// </summary>
        private List<ArtnetServerNode> m_manualNodes = new List<ArtnetServerNode>();
        /// <summary>
        /// Index from output universe to the nodes with a port on it. The constructor creates 512
        /// lists, but computeOutputUniverseIndex only yields 0 to 31, so only those lists are
        /// filled.
        /// </summary>
        private List<List<ArtnetServerNode>> m_universeArtnetNodes = new List<List<ArtnetServerNode>>();

        /// <summary>
        /// Destination for polls, poll replies, sync packets and any output without a usable host
        /// address. The adapter setter replaces it with the adapter's broadcast address.
        /// </summary>
        private IPAddress m_artnetBroadcastIp = IPAddress.Broadcast;
        private int m_port = DEFAULT_ARTNET_PORT;

        private SubsystemStatus m_status = new SubsystemStatus();

        /// <summary>
        /// Checked only in afterNetworkConfigChanged, so changing it takes effect at the next
        /// network restart.
        /// </summary>
        private bool m_isReceiveEnabled = true;   // if the user enabled art receiving (uses UDP)

        /// <summary>
        /// Guards m_socket, m_serverNodes and m_universeArtnetNodes. Monitor locks are re-entrant,
        /// so helpers such as removeNode can run from code already holding it, as
        /// clearArtnetServerNodes does.
        /// </summary>
        private object m_lockObject = new object();

        /// <summary>
        /// Locked on itself in registerInputConsumer and unregisterInputConsumer. Its count also
        /// decides whether poll replies advertise an input port.
        /// </summary>
        private List<Object> m_registeredInputConsumers = new List<object>();   // the services that need ArtNet input (the input loop is started only if at least one is present)

        /// <summary>
        /// Builds the fixed per-instance tables: four unsubscribed port slots, and a stats entry
        /// and node list for each of the 512 output universes. No socket is opened here; networking
        /// starts only once an adapter is set through start or CurNetworkAdapter.
        /// </summary>
        public ArtnetServer(DMXUniversesBuffer dmxInBuffer)
        {
            // Must run before createArtSyncPacket, which copies these bytes into the sync packet.
            ARTNET_TAG_BYTES = Encoding.ASCII.GetBytes(ARTNET_TAG);
            createArtSyncPacket();
            m_dmxDataBuffer = dmxInBuffer;

            m_subscribedUniverses = new int[ARTNET_MAX_PORTS];
            for (int i = 0; i < ARTNET_MAX_PORTS; i++)
            {
                m_subscribedUniverses[i] = -1;
            }

            m_outputUniversesStats = new UniverseStats[ARTNET_OUTPUT_UNIVERSES];
            for (int u = 0; u < ARTNET_OUTPUT_UNIVERSES; u++)
            {
                m_universeArtnetNodes.Add(new List<ArtnetServerNode>());
                m_outputUniversesStats[u] = new UniverseStats();
            }

            // The one-second interval is the activity window: a universe counts as active if it
            // was sent at least once within a tick.
            m_updateTimer = new System.Windows.Forms.Timer();
            m_updateTimer.Interval = 1000;
            m_updateTimer.Tick += m_updateTimer_Tick;
        }

        public int FirstUniverseDisplayOffset
        {
            get { return 0; }
        }

        public int FirstOutputUniverseOffset
        {
            get { return 0; }
        }

        public string DefaultOutputIP
        {
            get { return "broadcast"; }
        }

        /// <summary>
        /// Writes settings as child values and manual nodes as attributes. When an adapter is
        /// active its MAC and IP are saved; otherwise the preferred values loaded earlier are kept,
        /// so a missing adapter doesn't erase the preference. Discovered nodes are never saved, and
        /// each manual node stores one input element per port below nbPorts.
        /// </summary>
        public void savePreferences(XmlNode node)
        {
            XmlHelpers.setChildValue(node, "inputUniverseOffset", InputUniverseOffset);
            XmlHelpers.setChildValue(node, "outputSubnet", OutputSubnet);
            XmlHelpers.setChildValue(node, "networkAdapter", CurNetworkAdapter != null ? CurNetworkAdapter.mac : m_preferredNetworkAdapterMAC);
            XmlHelpers.setChildValue(node, "networkAdapterIP", CurNetworkAdapter != null ? CurNetworkAdapter.ip : m_preferredNetworkAdapterIP);
            XmlHelpers.setChildValue(node, "port", Port);

            // The manualNodes element is written only when at least one manual node exists;
            // loadPreferences creates it when it is absent.
            if (m_manualNodes.Count > 0)
            {
                XmlNode manualNodesNode = XmlHelpers.createChild(node, "manualNodes");
                foreach (ArtnetServerNode serverNode in m_manualNodes)
                {
                    XmlNode serverNodeNode = XmlHelpers.createChild(manualNodesNode, "artnetNode");
                    XmlHelpers.setAttribute(serverNodeNode, "ip", serverNode.ip);
                    XmlHelpers.setAttribute(serverNodeNode, "port", serverNode.port);
                    XmlHelpers.setAttribute(serverNodeNode, "shortname", serverNode.shortName);
                    XmlHelpers.setAttribute(serverNodeNode, "longname", serverNode.longName);

                    XmlNode inputsNode = XmlHelpers.createChild(serverNodeNode, "inputs");
                    for (int iInput = 0; iInput < serverNode.nbPorts; iInput++)
                    {
                        XmlNode inputNode = XmlHelpers.createChild(inputsNode, "input");
                        XmlHelpers.setAttribute(inputNode, "subnet", serverNode.subnets[iInput]);
                        XmlHelpers.setAttribute(inputNode, "universe", serverNode.universes[iInput]);
                    }
                }
            }
        }

        /// <summary>
        /// Reads what savePreferences wrote. Assigning InputUniverseOffset, OutputSubnet and Port
        /// goes through their setters, so a changed value can broadcast a poll reply or, for Port
        /// with an adapter already set, restart the network. Adapter MAC and IP are only stored
        /// here; start uses them to pick the adapter, so call this before start.
        /// </summary>
        public void loadPreferences(XmlNode node)
        {
            InputUniverseOffset = XmlHelpers.getOptionalChildAsInt(node, "inputUniverseOffset", InputUniverseOffset);
            OutputSubnet = XmlHelpers.getOptionalChildAsInt(node, "outputSubnet", OutputSubnet);
            Port = XmlHelpers.getOptionalChildAsInt(node, "port", Port);
            m_preferredNetworkAdapterMAC = XmlHelpers.getOptionalChildAsString(node, "networkAdapter", "");
            m_preferredNetworkAdapterIP = XmlHelpers.getOptionalChildAsString(node, "networkAdapterIP", "");

            // getOrCreateChild adds an empty manualNodes element to the XML when it is missing, so
            // the loop below simply sees no children.
            XmlNode manualNodesNode = XmlHelpers.getOrCreateChild(node, "manualNodes");
            XmlNodeList serverNodesList = manualNodesNode.ChildNodes;
            foreach (XmlNode serverNodeNode in serverNodesList)
            {
                if (serverNodeNode.Name == "artnetNode")
                {
                    ArtnetServerNode serverNode = new ArtnetServerNode();
                    serverNode.ip = XmlHelpers.getMandatoryAttributeAsString(serverNodeNode, "ip");
                    serverNode.port = XmlHelpers.getMandatoryAttributeAsInt(serverNodeNode, "port");
                    serverNode.shortName = XmlHelpers.getMandatoryAttributeAsString(serverNodeNode, "shortname");
                    serverNode.longName = XmlHelpers.getMandatoryAttributeAsString(serverNodeNode, "longname");

                    XmlNode inputsNode = XmlHelpers.getMandatoryChild(serverNodeNode, "inputs");
                    foreach (XmlNode inputNode in inputsNode.ChildNodes)
                    {
                        if (inputNode.Name == "input")
                        {
                            // Inputs fill port slots in document order starting at 0, with nbPorts
                            // serving as the write index.
                            serverNode.subnets[serverNode.nbPorts] = XmlHelpers.getMandatoryAttributeAsInt(inputNode, "subnet");
                            serverNode.universes[serverNode.nbPorts] = XmlHelpers.getMandatoryAttributeAsInt(inputNode, "universe");
                            serverNode.nbPorts++;
                        }
                    }

                    // Adds the node as a manual entry. This throws if a node with the same ip,
                    // long name and bind index is already known, for example when preferences are
                    // loaded twice.
                    addNode(serverNode);
                }
            }
        }

        /// <summary>
        /// Only adding the first consumer triggers restartNetwork, because
        /// afterNetworkConfigChanged launches the receive thread only when the consumer list is
        /// non-empty. Registering an object already present, or a further one, changes nothing
        /// else. The restart runs after the lock is released.
        /// </summary>
        public void registerInputConsumer(Object o)
        {
            bool restartRequired = false;
            lock (m_registeredInputConsumers)
            {
                if (!m_registeredInputConsumers.Contains(o))
                {
                    restartRequired = m_registeredInputConsumers.Count == 0;
                    m_registeredInputConsumers.Add(o);
                }
            }

            if (restartRequired)
            {
                restartNetwork();
            }
        }


        /// <summary>
        /// Removing the last consumer stops only the receive thread; the socket stays open, so
        /// output keeps working. Objects that were never registered are ignored.
        /// </summary>
        public void unregisterInputConsumer(Object o)
        {
            bool stopInput = false;
            lock (m_registeredInputConsumers)
            {
                if (m_registeredInputConsumers.Contains(o))
                {
                    m_registeredInputConsumers.Remove(o);
                    stopInput = m_registeredInputConsumers.Count == 0;
                }
            }

            // stopReceiveThread broadcasts a poll reply before shutting down; with the list now
            // empty, that reply advertises no input port.
            if (stopInput)
            {
                stopReceiveThread();
            }
        }

        /// <summary>
        /// A new value is announced at once with a broadcast poll reply, so other devices see the
        /// new input universe; an equal value does nothing.
        /// </summary>
        public int InputUniverseOffset
        {
            get { return m_inputUniverseOffset; }
            set
            {
                if (m_inputUniverseOffset == value)
                {
                    return;
                }
                m_inputUniverseOffset = value;
                sendPollReply();
            }
        }

        /// <summary>
        /// Values above LAST_OUTPUT_SUBNET are clamped to it, so setting 20 stores 14. A real
        /// change rebuilds every universe-to-node list, because computeOutputUniverseIndex depends
        /// on this value, and then announces it with a poll reply.
        /// </summary>
        public int OutputSubnet
        {
            get { return m_outputSubnet; }
            set
            {
                if (m_outputSubnet == value)
                {
                    return;
                }
                if (value > LAST_OUTPUT_SUBNET)
                {
                    value = LAST_OUTPUT_SUBNET;
                }
                m_outputSubnet = value;
                populateUniverseArtnetNodes();
                sendPollReply();
            }
        }

        /// <summary>
        /// Reports the activity flag computed at the last timer tick, not live traffic. Universes
        /// outside 0..511 throw.
        /// </summary>
        public bool isOutputUniverseActive(int universe)
        {
            if (universe < 0 || universe >= ARTNET_OUTPUT_UNIVERSES)
            {
                throw new Exception("Bad universe");
            }
            return m_outputUniversesStats[universe].isActive;
        }



        public bool IsOutputActive
        {
            get
            {
                return m_isOutputActive;
            }
        }

        public delegate void SendPartialFramesChangedHandler(ArtnetServer server);
        /// <summary>
        /// Raised only on an actual change of SendPartialFrames, on the thread that set it.
        /// </summary>
        public event SendPartialFramesChangedHandler SendPartialFramesChanged;

        public bool SendPartialFrames
        {
            get { return m_sendPartialFrames; }
            set
            {
                if (m_sendPartialFrames == value)
                {
                    return;
                }
                m_sendPartialFrames = value;
                if (SendPartialFramesChanged != null)
                {
                    SendPartialFramesChanged(this);
                }
            }
        }

        public class ArtnetNodeSendException : Exception
        {
            public ArtnetServerNode node;
            /// <summary>
            /// Carries the node whose send failed; the message is built from node.ToString().
            /// </summary>
            public ArtnetNodeSendException(ArtnetServerNode node, Exception innerException) : base("Unable to send data to " + node.ToString(), innerException)
            {
                this.node = node;
            }
        }

        /// <summary>
        /// Checks by reference among the current nodes, so a node object that was removed or
        /// replaced returns false.
        /// </summary>
        public bool isValidNode(ArtnetServerNode node)
        {
            lock (m_lockObject)
            {
                return m_serverNodes.ContainsValue(node);
            }
        }

        /// <summary>
        /// Sends one ArtDmx packet for a universe without waiting. The send length data.Length -
        /// (512 - n) equals the 18-byte header plus n channels when data holds 18 + 512 bytes; the
        /// length bytes of data are overwritten here. With no socket it returns silently, but the
        /// universe has already been counted as active for the timer.
        /// </summary>
        public void sendOutputAsync(TalmeZa.Model.Output.OutputManager.UniverseOutputConfig universeConfig, byte[] data, int nbChannelsToSend)
        {
            int universe = universeConfig.Universe;
            IPAddress curHostAddress = universeConfig.ComputedIPAddress;

            m_outputUniversesStats[universe].counter++;

            UdpClient client = m_socket;
            // Without partial frames the count is forced to 512, so the whole buffer goes out.
            if (!m_sendPartialFrames)
            {
                nbChannelsToSend = ARTNET_OUTPUT_UNIVERSES;
            }

            if (m_socket == null)
            {
                return;
            }

            // An address of IPAddress.None, or a loopback adapter, falls back to the adapter's
            // broadcast address.
            if (curHostAddress == IPAddress.None || m_networkAdapter.type == NetworkInterfaceType.Loopback)
            {
                curHostAddress = m_artnetBroadcastIp;
            }

            try
            {
                Interlocked.Increment(ref m_packetsInSendQueue);


                // Odd counts are rounded up to even. Example: 101 channels becomes 102, and with a
                // 530-byte buffer the send length is 530 - (512 - 102) = 120, that is 18 header
                // bytes plus 102 channels.
                if (nbChannelsToSend % 2 == 1)
                {
                    nbChannelsToSend++;
                }

                setBufferNbChannels(data, nbChannelsToSend);
                // Completion is reported to SendCallback, which balances the increment above. If
                // BeginSend throws, the catch below balances it instead and rethrows.
                client.BeginSend(data, data.Length - (ARTNET_OUTPUT_UNIVERSES - nbChannelsToSend), new IPEndPoint(curHostAddress, m_port), SendCallback, null);
            }
            catch (Exception)
            {
                Interlocked.Decrement(ref m_packetsInSendQueue);
                throw;
            }
        }

        /// <summary>
        /// Broadcasts the prebuilt ArtSync packet and counts it like a DMX send. Unlike
        /// sendOutputAsync it has no null check, so it expects an open socket.
        /// </summary>
        public void sendSyncPacket()
        {
            try
            {
                Interlocked.Increment(ref m_packetsInSendQueue);
                m_socket.BeginSend(m_artSyncPacket, m_artSyncPacket.Length, new IPEndPoint(m_artnetBroadcastIp, m_port), SendCallback, null);
            }
            catch (Exception)
            {
                Interlocked.Decrement(ref m_packetsInSendQueue);
                throw;
            }
        }

        /// <summary>
        /// CompareExchange with equal values is an atomic read of the counter. Returns true once
        /// every counted send has completed.
        /// </summary>
        public bool AreAllSendsFinished
        {
            get
            {
                return Interlocked.CompareExchange(ref m_packetsInSendQueue, 0, 0) <= 0;
            }
        }


        /// <summary>
        /// Only decrements the pending-send counter raised by sendOutputAsync and sendSyncPacket.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                Interlocked.Decrement(ref m_packetsInSendQueue);
            }
            catch
            {
                // silently close
            }
        }


        public SubsystemStatus Status
        {
            get { return m_status; }
        }

        public string PreferredNetworkAdapterMAC
        {
            get
            {
                return m_preferredNetworkAdapterMAC;
            }
        }

        public string PreferredNetworkAdapterIP
        {
            get
            {
                return m_preferredNetworkAdapterIP;
            }
        }

        /// <summary>
        /// A null value, or the same adapter with an unchanged broadcast address, is ignored.
        /// Otherwise the broadcast address is parsed from the adapter and the network restarted. If
        /// parsing fails, the adapter is already assigned but the previous broadcast address and
        /// socket remain, and the failure is only recorded in Status.
        /// </summary>
        public NetworkAdapter CurNetworkAdapter
        {
            get { return m_networkAdapter; }
            set
            {
                try
                {
                    if (value == null || (m_networkAdapter == value && m_artnetBroadcastIp.ToString() == value.broadcastIp))
                    {
                        return;
                    }
                    m_networkAdapter = value;
                    m_artnetBroadcastIp = IPAddress.Parse(m_networkAdapter.broadcastIp);
                    restartNetwork();
                }
                catch (Exception ex)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Network, "Error setting network adapter.", ex);
                }
            }
        }


        /// <summary>
        /// Always stops first, so the socket and receive thread are torn down even when the adapter
        /// turns out to be disconnected; in that case the server stays stopped with an error in
        /// Status. Without an adapter it does nothing.
        /// </summary>
        private void restartNetwork()
        {
            try
            {
                if (m_networkAdapter == null)
                {
                    return;
                }
                stop();
                if (!m_networkAdapter.connected)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Network, "Network adapter " + m_networkAdapter.ip + " is disconnected.", "");
                    return;
                }

                afterNetworkConfigChanged();
            }
            catch (Exception ex)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Network, "Error setting network adapter.", ex);
            }

        }

        /// <summary>
        /// The new port is stored even without an adapter and is used at the next initSocket; with
        /// an adapter the socket is rebound at once. The socket binds locally to this port, and all
        /// sends target the same port.
        /// </summary>
        public int Port
        {
            get { return m_port; }
            set
            {
                if (m_port == value)
                {
                    return;
                }
                m_port = value;
                if (m_networkAdapter == null)
                {
                    return;
                }
                try
                {
                    stop();
                    afterNetworkConfigChanged();
                }
                catch (Exception ex)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Network, "Error setting port.", ex);
                }
            }
        }




        /// <summary>
        /// Returns a snapshot copy, so callers can enumerate it while the receive thread adds
        /// nodes.
        /// </summary>
        public List<ArtnetServerNode> ServerNodes
        {
            get
            {
                lock (m_lockObject)
                {
                    return new List<ArtnetServerNode>(m_serverNodes.Values);
                }
            }
        }

        /// <summary>
        /// Copies discovered nodes from another server instance. The lookup in the condition
        /// inserts a fresh entry for nodes not yet known here; addNode then finds that entry as
        /// new, fills it and raises ArtnetNodeDetected. Nodes that are manual on either side are
        /// skipped.
        /// </summary>
        public void addAutoNodesFromServer(ArtnetServer server)
        {
            foreach (ArtnetServerNode node in server.ServerNodes)
            {
                if (!node.isAManualEntry && !getServerNodeByIp(node.ip, node.longName, node.bindIndex).isAManualEntry)
                {
                    addNode(node, false);
                }
            }
        }

        /// <summary>
        /// Public entry point that adds a manual node; throws if the key already exists.
        /// </summary>
        public ArtnetServerNode addNode(ArtnetServerNode newNode)
        {
            return addNode(newNode, true);
        }

        /// <summary>
        /// Looks up or creates the entry for the node's key, copies newNode into it and indexes its
        /// ports. The stored object is the looked-up entry, not newNode, so callers should keep the
        /// returned reference. New entries raise ArtnetNodeDetected and existing ones
        /// ArtnetNodeChange; isNew is cleared last so the check above sees the original state.
        /// </summary>
        private ArtnetServerNode addNode(ArtnetServerNode newNode, bool addAsAManualEntry)
        {
            ArtnetServerNode node = getServerNodeByIp(newNode.ip, newNode.longName, newNode.bindIndex);
            if (!node.isNew)
            {
                if (addAsAManualEntry)
                {
                    throw new Exception("Node with this ip already exists.");
                }
                // Clears the old port mapping before copyFrom overwrites subnets and universes, so
                // no stale universe entries remain.
                removeServerNodeFromAllUniverses(node);
            }
            node.copyFrom(newNode);
            if (addAsAManualEntry)
            {
                node.isAManualEntry = true;
                m_manualNodes.Add(node);
            }

            addServerNodeToUniverses(node);

            if (node.isNew)
            {
                if (ArtnetNodeDetected != null)
                {
                    ArtnetNodeDetected(node);
                }
            }
            else
            {
                if (ArtnetNodeChange != null)
                {
                    ArtnetNodeChange(node);
                }
            }
            node.isNew = false;
            return node;
        }

        /// <summary>
        /// Plain concatenation without a separator. For a given ip, long name Node and bind index
        /// 3, the key is the ip followed by Node3.
        /// </summary>
        private string keyForNode(string ip, string longName, byte bindIndex)
        {
            return ip + longName + bindIndex.ToString();
        }

        /// <summary>
        /// Re-keys a node after its ip, long name or bind index changed. removeNode drops it by
        /// reference and raises one ArtnetNodeChange; it is then inserted under the key built from
        /// its current fields, its ports are reindexed, and a second ArtnetNodeChange is raised.
        /// SortedList.Add throws if another node already holds the new key.
        /// </summary>
        public void modifyNode(ArtnetServerNode node)
        {
            removeNode(node);
            lock (m_lockObject)
            {
                if (node.isAManualEntry)
                {
                    m_manualNodes.Add(node);
                }
                m_serverNodes.Add(keyForNode(node.ip, node.longName, node.bindIndex), node);
            }
            addServerNodeToUniverses(node);

            if (ArtnetNodeChange != null)
            {
                ArtnetNodeChange(node);
            }
        }

        /// <summary>
        /// Collects matches under the lock and removes them afterwards, because removeNode modifies
        /// m_serverNodes and cannot run while it is being enumerated. Passing both flags removes
        /// every node.
        /// </summary>
        public void removeAllNodes(bool removeManuallyEnteredNodes, bool removeAutoDetectedNodes)
        {
            List<ArtnetServerNode> nodesToRemove = new List<ArtnetServerNode>();

            lock (m_lockObject)
            {
                foreach (ArtnetServerNode node in m_serverNodes.Values)
                {
                    if (removeManuallyEnteredNodes && node.isAManualEntry)
                    {
                        nodesToRemove.Add(node);
                    }

                    if (removeAutoDetectedNodes && !node.isAManualEntry)
                    {
                        nodesToRemove.Add(node);
                    }
                }
            }

            foreach (ArtnetServerNode node in nodesToRemove)
            {
                removeNode(node);
            }
        }

        /// <summary>
        /// Works on any node, known or not: it is dropped from the manual list, every universe list
        /// and the registry by reference, marked disconnected and reported through
        /// ArtnetNodeChange.
        /// </summary>
        public void removeNode(ArtnetServerNode node)
        {
            if (node.isAManualEntry)
            {
                m_manualNodes.Remove(node);
            }

            removeServerNodeFromAllUniverses(node);

            node.isConnected = false;

            lock (m_lockObject)
            {
                int index = m_serverNodes.IndexOfValue(node);
                if (index != -1)
                {
                    m_serverNodes.RemoveAt(index);
                }
            }

            if (ArtnetNodeChange != null)
            {
                ArtnetNodeChange(node);
            }
        }

        /// <summary>
        /// Acts only while both a socket and a receive thread exist, since only that thread
        /// processes replies to the poll. Discovered nodes are dropped first, so only devices that
        /// answer this poll reappear; manual nodes stay.
        /// </summary>
        public void refreshServerNodes()
        {
            if (m_socket == null)
            {
                return;
            }
            if (m_receiveThread == null)
            {
                return;
            }

            clearArtnetServerNodes();
            sendPoll();
        }

        /// <summary>
        /// Selects an adapter from the list using the preferred MAC and IP; the CurNetworkAdapter
        /// setter then starts the network. The setter records its own errors in Status, so the
        /// catch here covers failures of the selection itself.
        /// </summary>
        public void start(List<NetworkAdapter> adapters)
        {
            try
            {
                CurNetworkAdapter = NetworkAdapter.findSuitableFromList(adapters, m_preferredNetworkAdapterMAC, m_preferredNetworkAdapterIP);
            }
            catch (Exception ex)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Network, "Unable to set network adapter", ex);
            }
        }

        /// <summary>
        /// The timer stops first, then closeSocket clears m_socket, so stopReceiveThread finds no
        /// socket and skips its closing poll reply before ending the receive thread.
        /// </summary>
        public void stop()
        {
            m_updateTimer.Stop();

            closeSocket();

            stopReceiveThread();
        }

        /// <summary>
        /// Shutdown and close errors are ignored, and m_socket is cleared either way, so initSocket
        /// can create a new socket.
        /// </summary>
        private void closeSocket()
        {
            lock (m_lockObject)
            {
                if (m_socket != null)
                {
                    try
                    {
                        m_socket.Client.Shutdown(SocketShutdown.Both);
                        m_socket.Close();
                    }
                    catch (Exception)
                    { }
                    m_socket = null;
                }
            }
        }
        /// <summary>
        /// Sets m_end before anything else, so the receive loop stops reporting errors. While a
        /// socket is open it broadcasts a poll reply and shuts down receiving, which unblocks
        /// Receive. The thread is then aborted and joined for up to 5 seconds, and m_receiveThread
        /// is cleared even if the thread has not finished.
        /// </summary>
        private void stopReceiveThread()
        {
            m_end = true;

            lock (m_lockObject)
            {
                if (m_socket != null)
                {
                    try { sendPollReply(); }
                    catch { }
                    try { m_socket.Client.Shutdown(SocketShutdown.Receive); }
                    catch (Exception) { }
                }
            }


            if (m_receiveThread != null)
            {
                try
                {
                    m_receiveThread.Abort();
                    m_receiveThread.Join(5000);
                }
                catch (Exception) { }
            }

            m_receiveThread = null;
        }

        /// <summary>
        /// Builds the 18-byte ArtDmx header for a universe. The port address is split low byte
        /// first into bytes 14 and 15, so universe 300 (0x012C) gives 0x2C then 0x01. The length is
        /// preset to 512, which is 0x02, 0x00 in bytes 16 and 17; sendOutputAsync rewrites it for
        /// each send.
        /// </summary>
        public byte[] generateOutputHeader(int universe)
        {
            byte[] header = new byte[ARTNET_HEADER_LENGTH];
            fillArtnetHeader(header, ArtNetOpCode.ARTNET_OpOutput);
            header[10] = 0;
            header[11] = LAST_OUTPUT_SUBNET;
            header[12] = 0;
            header[13] = 0;

            int portAddress = universe;
            int port15Bit_Lsb = portAddress & 0xFF;
            int port15Bit_Mst = (portAddress & 0xFF00) >> 8;
            header[14] = (byte)port15Bit_Lsb;     /* Low Byte of 15Bit Port-Address      */
            header[15] = (byte)port15Bit_Mst;     /* High Byte of 15Bit Port-Address     */

            setBufferNbChannels(header, ARTNET_OUTPUT_UNIVERSES);
            return header;
        }

        /// <summary>
        /// Writes the channel count high byte first into bytes 16 and 17 of an ArtDmx buffer.
        /// Example: 102 gives 0x00, 0x66.
        /// </summary>
        private void setBufferNbChannels(byte[] buffer, int nbChannels)
        {
            buffer[16] = (byte)(nbChannels >> 8);
            buffer[17] = (byte)(nbChannels & 0xFF);

        }

        public delegate void AfterNetworkConfigurationChangeHandler(ArtnetServer server);
        public event AfterNetworkConfigurationChangeHandler AfterNetworkConfigurationChange;

        /// <summary>
        /// Second half of every restart, after stop. It opens the socket, launches the receive
        /// thread only when receiving is enabled and a consumer is registered, starts the activity
        /// timer, then notifies listeners. If the socket cannot be opened it stops here, with the
        /// error already in Status and the timer and thread left off.
        /// </summary>
        private void afterNetworkConfigChanged()
        {
            if (!initSocket())
            {
                return;
            }

            if (IsReceiveEnabled && m_registeredInputConsumers.Count > 0)
            {
                launchThread();
            }

            m_updateTimer.Start();

            if (AfterNetworkConfigurationChange != null)
            {
                AfterNetworkConfigurationChange(this);
            }
        }

        /// <summary>
        /// Does nothing while a thread exists. m_end is reset before the start, so the new loop
        /// doesn't exit immediately after a previous stop. The thread is a background thread and
        /// does not keep the process alive.
        /// </summary>
        private void launchThread()
        {
            if (m_receiveThread != null)
            {
                return;
            }
            m_end = false;

            // Start ArtNet receive thread
            ThreadStart threadStart = delegate() { receiveThread(); };
            m_receiveThread = new Thread(threadStart);
            m_receiveThread.IsBackground = true;
            m_receiveThread.Name = "ArtNet receive";
            m_receiveThread.Start();
        }

        public bool IsReceiveEnabled
        {
            get { return m_isReceiveEnabled; }
            set
            {
                m_isReceiveEnabled = value;
            }
        }

        /// <summary>
        /// Turns the send counts of the past second into activity flags, then zeroes them for the
        /// next interval. A universe sent 30 times since the last tick becomes active; one sent
        /// zero times becomes inactive.
        /// </summary>
        private void m_updateTimer_Tick(object sender, EventArgs e)
        {
            bool oneIsActive = false;
            for (int u = 0; u < ARTNET_OUTPUT_UNIVERSES; u++)
            {
                m_outputUniversesStats[u].isActive = m_outputUniversesStats[u].counter > 0;
                oneIsActive |= m_outputUniversesStats[u].isActive;
            }
            m_isOutputActive = oneIsActive;
            resetCounters();
        }

        private void resetCounters()
        {
            for (int u = 0; u < ARTNET_OUTPUT_UNIVERSES; u++)
            {
                m_outputUniversesStats[u].counter = 0;
            }
        }

        /// <summary>
        /// Runs on the receive thread. It first clears discovered nodes and polls the network, then
        /// blocks on Receive and dispatches each datagram until m_end is set. A failure of the
        /// initial refresh ends the thread. Each handled packet clears the error status, and
        /// receive errors are reported only while not stopping.
        /// </summary>
        private void receiveThread()
        {
            try
            {
                refreshServerNodes();
            }
            catch (Exception ex)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Network, "Error refreshing nodes.", ex);
                return;
            }

            IPEndPoint ipEndPoint = null;
            while (!m_end)
            {
                try
                {
                    // ipEndPoint is overwritten with the sender of each datagram.
                    Byte[] receiveBytes = m_socket.Receive(ref ipEndPoint);

                    onDataReceived(receiveBytes, ipEndPoint);
                    Status.clearError();
                }
                catch (ThreadAbortException)
                { }
                catch (Exception ex)
                {
                    if (!m_end)
                    {
                        Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Network, "Error receiving ArtNet.", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Precondition: no socket is open, otherwise it throws. Binds to the adapter's own IP and
        /// the configured port with address reuse and broadcast enabled, so other programs can bind
        /// the same port and broadcasts can be sent. A 100 ms send timeout bounds blocking sends.
        /// Known socket errors get specific messages, and on any error the partly built socket is
        /// closed and false returned.
        /// </summary>
        private bool initSocket()
        {
            lock (m_lockObject)
            {
                if (m_socket != null)
                {
                    throw new Exception("Socket should be closed");
                }

                try
                {
                    IPEndPoint localClient = new IPEndPoint(IPAddress.Parse(CurNetworkAdapter.ip), m_port);
                    m_socket = new UdpClient();
                    m_socket.ExclusiveAddressUse = false;
                    m_socket.EnableBroadcast = true;
                    m_socket.Client.SendTimeout = 100;
                    m_socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    m_socket.Client.Bind(localClient);
                    Status.clearError();
                }
                catch (SocketException ex)
                {
                    if (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
                    {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Network, "Address Already In Use.",
                            "The address " + m_networkAdapter.ip + ":" + m_port + " is already used by another service. Make sure OSC or TUIO isn't using it.");
                    }
                    else if (ex.SocketErrorCode == SocketError.AccessDenied)
                    {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Network, "Access Denied", "Looks like another application is using this address (" + m_networkAdapter.ip + ":" + m_port + ") and has locked it. You can retry after closing it.");
                    }
                    else
                    {
                        m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Network, "Error setting network adapter.", ex);
                    }
                }
                catch (Exception ex)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Network, "Error initializing ArtNet server. Network adapter ip: " + CurNetworkAdapter.ip + ".", ex);
                }

                // clearError runs only after a successful bind, so an error here means this
                // attempt failed.
                if (Status.HasErrors)
                {
                    if (m_socket != null)
                    {
                        m_socket.Client.Shutdown(SocketShutdown.Both);
                        m_socket.Close();
                        m_socket = null;
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Dispatches by opcode, read from bytes 8 and 9 low byte first. The tag check comes first,
        /// so foreign datagrams arriving on the port are dropped.
        /// </summary>
        private void onDataReceived(Byte[] data, IPEndPoint endPoint)
        {
            if (!isArtnetPacket(data))
            {
                return;
            }

            ArtNetOpCode opCode = (ArtNetOpCode)((data[ARTNET_TAG_BYTES.Length + 1] << 8) + data[ARTNET_TAG_BYTES.Length]);
            switch (opCode)
            {
                case ArtNetOpCode.ARTNET_OpPoll:
                    onPoll(data);
                    break;
                case ArtNetOpCode.ARTNET_OpPollReply:
                    onPollReply(data, endPoint);
                    break;
                case ArtNetOpCode.ARTNET_OpOutput:
                    onOutputPacket(data, endPoint);
                    break;
            }

        }

        /// <summary>
        /// Compares the first eight bytes with the tag, including its trailing NUL.
        /// </summary>
        private bool isArtnetPacket(Byte[] data)
        {
            for (int i = 0; i < ARTNET_TAG_BYTES.Length; i++)
            {
                if (data[i] != ARTNET_TAG_BYTES[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Recognises this server's own broadcasts, which come back on the same socket: same source
        /// IP and port as the bound socket and, for poll replies, the same long name.
        /// </summary>
        private bool isEndPointMyself(IPEndPoint endPoint, string longName)
        {
            return endPoint.Address.ToString() == CurNetworkAdapter.ip && endPoint.Port == m_port && longName == LONGNAME;
        }

        private bool isEndPointMyself(IPEndPoint endPoint)
        {
            return endPoint.Address.ToString() == CurNetworkAdapter.ip && endPoint.Port == m_port;
        }

        public bool AllowReceivingSameComputer
        {
            get { return m_allowReceivingSameComputer; }
            set { m_allowReceivingSameComputer = value; }
        }

        

        /// <summary>
        /// Decodes an incoming ArtDmx packet into the shared input buffer; own packets are skipped
        /// unless AllowReceivingSameComputer is set. The universe comes from byte 14 (low nibble
        /// subnet, high nibble net), and byte 15 must be zero. For example, byte 14 = 0x23 gives
        /// net 2, subnet 3, universe 35, which with InputUniverseOffset 32 lands in local universe
        /// 3 if the buffer holds at least 4 universes.
        /// </summary>
        private void onOutputPacket(Byte[] data, IPEndPoint endPoint)
        {
            if (m_dmxDataBuffer == null)
            {
                return;
            }
            if (!AllowReceivingSameComputer && isEndPointMyself(endPoint))
            {
                return;
            }
            if (data.Length <= ARTNET_HEADER_LENGTH)
            {
                return;
            }

            int subnet = data[14] & 0x0f;
            int net = (data[14] & 0xf0) >> 4;
            int universe = data[15];
            int artNetUniverse = net * 16 + subnet;
            if (universe != 0 || artNetUniverse < InputUniverseOffset || artNetUniverse >= InputUniverseOffset + m_dmxDataBuffer.NbUniverses)
            {
                return;
            }
            int localUniverse = artNetUniverse - InputUniverseOffset;
            if (localUniverse >= m_dmxDataBuffer.NbUniverses)
            {
                return;
            }

            // The length is high byte first in bytes 16 and 17 (ARTNET_SUBNET_UNIVERSES equals
            // 16). A zero length takes all remaining bytes, and packets shorter than the stated
            // length are dropped rather than partly written.
            int nbChannels = (data[ARTNET_SUBNET_UNIVERSES] << 8) + data[17];
            if (nbChannels == 0)
            {
                nbChannels = data.Length - ARTNET_HEADER_LENGTH;
            }

            if (data.Length < ARTNET_HEADER_LENGTH + nbChannels)
            {
                return;
            }

            m_dmxDataBuffer.write(localUniverse, data, ARTNET_HEADER_LENGTH, nbChannels);
        }

        /// <summary>
        /// Every poll, including this server's own broadcast poll, is answered with a broadcast
        /// poll reply.
        /// </summary>
        private void onPoll(Byte[] data)
        {
            m_pollStart = DateTime.Now;
            sendPollReply();
        }

        /// <summary>
        /// Creates or updates a discovered node from an ArtPollReply. The key uses the IP written
        /// inside the packet (bytes 10–13) rather than the UDP source, plus long name and bind
        /// index, so several logical nodes behind one address stay separate. Manual entries with
        /// the same key are left untouched. Port bindings are compared slot by slot to move the
        /// node between universe lists.
        /// </summary>
        private void onPollReply(Byte[] data, IPEndPoint endPoint)
        {
            // 212 bytes reach the bind index at offset 211, the last field read.
            if (data.Length < 212)
            {
                return;
            }

            // Names are NUL-terminated fields: the short name is 18 bytes from offset 26, the long
            // name 64 bytes from offset 44.
            string newShortName = extractStringFromPollReply(data, 26, 18);
            string newLongName = extractStringFromPollReply(data, 44, 64);

            // Check if the packet is sent by my computer (since the packet is sent in broadcast mode)
            if (this.isEndPointMyself(endPoint, newLongName))
            {
                return;
            }

            // For some reason the remote ip can't be extracted properly, we need to extract ourself from the raw data
            string remoteOriginIp = String.Format("{0}.{1}.{2}.{3}", (int)data[10], (int)data[11], (int)data[12], (int)data[13]);
            byte remoteBindIndex = data[ARTNET_BINDINDEX_OFFSET];
            // Combines NetSwitch and SubSwitch into one value; when non-zero it replaces the
            // per-port subnet below. Example: NetSwitch 1 and SubSwitch 3 give 19.
            int newRemoteNetSwitchBit7To4 = (data[ARTNET_NETSWITCH_OFFSET] << 4) + data[ARTNET_SUBSWITCH_OFFSET];
            // Inserts a new node into the registry when the key is unseen; its isNew stays true
            // until the events at the end.
            ArtnetServerNode node = getServerNodeByIp(remoteOriginIp, newLongName, remoteBindIndex);

            if (node.isAManualEntry)
            {
                return;
            }

            // UDP port from bytes 14 (low) and 15 (high); zero means the default 6454.
            int port = data[14] + (data[15] << 8);
            if (port == 0)
            {
                port = DEFAULT_ARTNET_PORT;
            }
            node.port = port;

            bool wasEdited = false;
            node.isConnected = true;
            node.lastPoolReply = DateTime.Now;
            string newReport = extractStringFromPollReply(data, 108, 64);

            if (newShortName != node.shortName ||
                newLongName != node.longName || newReport != node.report)
            {
                wasEdited = true;
            }

            node.shortName = newShortName;
            node.longName = newLongName;
            node.report = newReport;

            // The port count is capped at ARTNET_MAX_PORTS. The loop still visits all four slots,
            // so slots beyond the reported count are reset to -1 and removed from their universes.
            int nbPorts = data[ARTNET_NBPORTS_OFFSET];
            if (nbPorts > ARTNET_MAX_PORTS)
            {
                nbPorts = ARTNET_MAX_PORTS;
            }
            node.nbPorts = nbPorts;
            for (int iPort = 0; iPort < ARTNET_MAX_PORTS; iPort++)
            {
                int newSubnet = -1, newUniverse = -1;
                if (iPort < nbPorts)
                {
                    int portType = data[ARTNET_PORT_TYPE_OFFSET + iPort];
                    // SwOut holds the subnet in the high nibble and the universe in the low
                    // nibble; 0x25 gives subnet 2, universe 5, which computeOutputUniverseIndex
                    // then maps.
                    int subnet = (data[ARTNET_SWOUT_OFFSET + iPort] & 0xf0) >> 4;
                    int universe = (data[ARTNET_SWOUT_OFFSET + iPort] & 0x0f);

                    if (newRemoteNetSwitchBit7To4 != 0)
                    {
                        subnet = newRemoteNetSwitchBit7To4;
                    }
                    newSubnet = subnet;
                    newUniverse = universe;
                }

                // Only changed slots touch the universe lists: the old mapping is removed and the
                // new one added, each skipped when it falls outside the two mapped subnets.
                if (node.subnets[iPort] != newSubnet || node.universes[iPort] != newUniverse)
                {
                    int oldUniverseIndex = computeOutputUniverseIndex(node.subnets[iPort], node.universes[iPort]);
                    if (oldUniverseIndex != -1)
                    {
                        removeServerNodeFromUniverses(node, oldUniverseIndex);
                    }
                    int newUniverseIndex = computeOutputUniverseIndex(newSubnet, newUniverse);
                    if (newUniverseIndex != -1)
                    {
                        addServerNodeToUniverses(node, newUniverseIndex);
                    }
                    wasEdited = true;
                }

                node.subnets[iPort] = newSubnet;
                node.universes[iPort] = newUniverse;
            }

            // Style byte at offset 200.
            node.style = (ArtNetServerStyle)data[200];

            // A first reply raises ArtnetNodeDetected even when nothing was edited; later replies
            // raise ArtnetNodeChange only when wasEdited.
            if (node.isNew)
            {
                if (ArtnetNodeDetected != null)
                {
                    ArtnetNodeDetected(node);
                }
                node.isNew = false;
            }
            else if (wasEdited)
            {
                if (ArtnetNodeChange != null)
                {
                    ArtnetNodeChange(node);
                }
            }
        }

        /// <summary>
        /// Removes the node from every universe list by reference; used before its bindings are
        /// rewritten and when it is deleted.
        /// </summary>
        private void removeServerNodeFromAllUniverses(ArtnetServerNode serverNode)
        {
            lock (m_lockObject)
            {
                foreach (List<ArtnetServerNode> universeNodes in m_universeArtnetNodes)
                {
                    universeNodes.Remove(serverNode);
                }
            }
        }

        private void removeServerNodeFromUniverses(ArtnetServerNode serverNode, int universe)
        {
            // -1, the no-mapping result of computeOutputUniverseIndex, is ignored.
            if (universe == -1)
            {
                return;
            }
            lock (m_lockObject)
            {
                m_universeArtnetNodes[universe].Remove(serverNode);
            }
        }

        /// <summary>
        /// Indexes each of the node's ports below nbPorts; the overload below prevents duplicate
        /// list entries.
        /// </summary>
        private void addServerNodeToUniverses(ArtnetServerNode serverNode)
        {
            lock (m_lockObject)
            {
                for (int i = 0; i < serverNode.nbPorts; i++)
                {
                    int universe = computeOutputUniverseIndex(serverNode.subnets[i], serverNode.universes[i]);
                    if (universe != -1)
                    {
                        addServerNodeToUniverses(serverNode, universe);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a port binding to an index 0..31 in m_universeArtnetNodes. Universes 0..15 on
        /// OutputSubnet map directly, and those on OutputSubnet + 1 are shifted by 16. Anything
        /// else, including the -1 of an empty slot, gives -1. Example: with OutputSubnet 3, subnet
        /// 4 universe 5 gives 21, while subnet 2 gives -1.
        /// </summary>
        private int computeOutputUniverseIndex(int subnet, int universe)
        {
            if (universe < 0 || universe >= ARTNET_SUBNET_UNIVERSES)
            {
                return -1;
            }
            if (subnet < OutputSubnet || subnet > OutputSubnet + 1)
            {
                return -1;
            }
            if (subnet == OutputSubnet + 1)
            {
                universe += ARTNET_SUBNET_UNIVERSES;
            }

            return universe;
        }

        /// <summary>
        /// Adds a node to one universe list only if it isn't already there.
        /// </summary>
        private void addServerNodeToUniverses(ArtnetServerNode serverNode, int universe)
        {
            if (universe == -1)
            {
                return;
            }

            lock (m_lockObject)
            {
                if (!m_universeArtnetNodes[universe].Contains(serverNode))
                {
                    m_universeArtnetNodes[universe].Add(serverNode);
                }
            }
        }

        /// <summary>
        /// Rebuilds every list from scratch after OutputSubnet changes, since every existing index
        /// depends on it.
        /// </summary>
        private void populateUniverseArtnetNodes()
        {
            lock (m_lockObject)
            {
                foreach (List<ArtnetServerNode> universeEntry in m_universeArtnetNodes)
                {
                    universeEntry.Clear();
                }

                foreach (ArtnetServerNode node in m_serverNodes.Values)
                {
                    for (int i = 0; i < node.nbPorts; i++)
                    {
                        int universe = computeOutputUniverseIndex(node.subnets[i], node.universes[i]);
                        if (universe != -1)
                        {
                            m_universeArtnetNodes[universe].Add(node);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes discovered nodes while keeping manual ones. It iterates by index because
        /// removeNode shrinks m_serverNodes; i-- revisits the slot the next node shifted into.
        /// removeNode takes m_lockObject again, which the re-entrant lock allows.
        /// </summary>
        private void clearArtnetServerNodes()
        {
            lock (m_lockObject)
            {
                for (int i = 0; i < m_serverNodes.Count; i++)
                {
                    ArtnetServerNode node = m_serverNodes.Values[i];

                    // make sure we don't remove manual entries
                    if (!node.isAManualEntry)
                    {
                        removeNode(node);
                        i--;
                    }
                }
            }
        }



        public delegate void ArtnetNodeDetectedHandler(ArtnetServerNode node);
        public event ArtnetNodeDetectedHandler ArtnetNodeDetected;

        public delegate void ArtnetNodeChangeHandler(ArtnetServerNode node);
        public event ArtnetNodeChangeHandler ArtnetNodeChange;

        /// <summary>
        /// Returns the existing node for the key, or creates one with only ip, long name and bind
        /// index set and inserts it at once; isNew on the result tells the two cases apart.
        /// </summary>
        private ArtnetServerNode getServerNodeByIp(string ip, string longName, byte bindIndex)
        {

            ArtnetServerNode node = null;
            string key = keyForNode(ip, longName, bindIndex);
            // Lookup and insert are done under the same lock.
            lock (m_lockObject)
            {
                if (m_serverNodes.ContainsKey(key))
                {
                    node = m_serverNodes[key];
                }
                else
                {
                    node = new ArtnetServerNode();
                    node.ip = ip;
                    node.longName = longName;
                    node.bindIndex = bindIndex;

                    m_serverNodes.Add(key, node);
                }
            }
            return node;
        }

        /// <summary>
        /// Reads a fixed-size ASCII field up to its first NUL. Bytes A, B, 0 at the offset return a
        /// two-character string, and a field without a NUL returns all length bytes.
        /// </summary>
        private string extractStringFromPollReply(Byte[] data, int offset, int length)
        {
            int binaryEndIndex = offset + length;
            for (int i = offset; i < offset + length; i++)
            {
                if (data[i] == 0)
                {
                    binaryEndIndex = i;
                    break;
                }
            }
            return Encoding.ASCII.GetString(data, offset, binaryEndIndex - offset).Replace("\0", "");
        }


        /// <summary>
        /// 14-byte ArtPoll broadcast. Devices answer on the receive thread, where onPollReply
        /// handles the replies.
        /// </summary>
        private void sendPoll()
        {
            byte[] data = new byte[14];

            fillArtnetHeader(data, ArtNetOpCode.ARTNET_OpPoll);
            data[10] = 0;
            data[11] = LAST_OUTPUT_SUBNET;
            data[12] = 0;
            data[13] = 0;
            broadcast(data);

        }

        /// <summary>
        /// Writes the tag into bytes 0–7 and the opcode into bytes 8 and 9, so the buffer must be
        /// at least 10 bytes long.
        /// </summary>
        private void fillArtnetHeader(byte[] header, ArtNetOpCode opCode)
        {
            ARTNET_TAG_BYTES.CopyTo(header, 0);			// id of artnet
            header[8] = (byte)((int)opCode & 0xFF);		// OpCode is actually defined as Little Endian
            header[9] = (byte)((int)opCode >> 8);       // Low Byte, High Byte.
        }

        /// <summary>
        /// Builds and broadcasts this server's 236-byte ArtPollReply: adapter IP and port, the
        /// input universe offset, names, a report text, port types, style and MAC. Does nothing
        /// without an adapter, and broadcast skips the send when no socket is open.
        /// </summary>
        private void sendPollReply()
        {
            byte[] header = new byte[ARTNET_HEADER_LENGTH + 218];

            fillArtnetHeader(header, ArtNetOpCode.ARTNET_OpPollReply);

            NetworkAdapter adapter = CurNetworkAdapter;
            if (adapter == null)
            {
                return;
            }

            // Table "2 Poll Reply"
            adapter.ipBytes.CopyTo(header, 10);
            header[14] = (byte)(m_port & 0xff);         // UDP port
            header[15] = (byte)(m_port >> 8);   // UDP port

            header[16] = 0;
            header[17] = LAST_OUTPUT_SUBNET;
            
            // The input offset is split into NetSwitch, SubSwitch and the low byte of the first
            // port's SwIn and SwOut. Example: InputUniverseOffset 291 (0x123) gives NetSwitch 1,
            // SubSwitch 2 and, when inputs are advertised, SwIn and SwOut 0x23.
            header[ARTNET_NETSWITCH_OFFSET] = (byte)(InputUniverseOffset >> 8);
            header[ARTNET_SUBSWITCH_OFFSET] = (byte)((InputUniverseOffset & 0xF0) >> 4);

            // OEM value
            header[20] = 0xFF;  // OemCode high byte
            header[21] = 0xFF;  // OemCode low byte
            header[23] = 0xF0;  //= Status1
            Encoding.ASCII.GetBytes(SHORTNAME).CopyTo(header, 26);     // ShortName
            Encoding.ASCII.GetBytes(LONGNAME).CopyTo(header, 44);      // LongName

            // The report text carries the offset and flags errors or warnings; other instances
            // read it into the node's report field in onPollReply.
            string infoString = String.Format("Input universe: {0}", InputUniverseOffset);
            if (m_status.HasErrors)
            {
                infoString += " Has errors.";
            }
            if (m_status.HasWarnings)
            {
                infoString += " Has warnings.";
            }
            Encoding.ASCII.GetBytes(infoString).CopyTo(header, 108);  // Node Report          
            int nbInputs = 0;
            header[ARTNET_PORT_TYPE_OFFSET + 0] = 0x45;
            header[ARTNET_PORT_TYPE_OFFSET + 1] = 0x45;
            header[ARTNET_PORT_TYPE_OFFSET + 2] = 0x45;
            header[ARTNET_PORT_TYPE_OFFSET + 3] = 0x45;
            // One input port is advertised only while an input consumer is registered; otherwise
            // the port count stays 0.
            if (m_registeredInputConsumers.Count > 0)
            {
                nbInputs = 1;
                header[ARTNET_SWOUT_OFFSET + 0] = header[ARTNET_SWIN_OFFSET + 0] = (byte)(InputUniverseOffset & 0xff);
            }


            // Bytes 172 and 173 form the port count, high byte first, so at most one port is
            // announced here.
            header[ARTNET_NBPORTS_OFFSET - 1] = 0;
            header[ARTNET_NBPORTS_OFFSET] = (byte)(nbInputs);

            header[200] = (byte)ArtNetServerStyle.ARTNET_SERVER;
            adapter.macBytes.CopyTo(header, 201);	// mac address of network adapter (lowest bytes)

            broadcast(header);
        }



        /// <summary>
        /// Fire-and-forget send to the broadcast address with no callback, so these packets are not
        /// counted in m_packetsInSendQueue. Skipped when no socket is open.
        /// </summary>
        private void broadcast(Byte[] data)
        {
            lock (m_lockObject)
            {
                if (m_socket != null)
                {
                    m_socket.BeginSend(data, data.Length, new IPEndPoint(m_artnetBroadcastIp, m_port), null, null);
                }
            }
        }

        /// <summary>
        /// Same 14-byte layout as sendPoll but with the sync opcode; built once in the constructor.
        /// </summary>
        private void createArtSyncPacket()
        {
            m_artSyncPacket = new byte[14];
            fillArtnetHeader(m_artSyncPacket, ArtNetOpCode.ARTNET_OpSync);
            m_artSyncPacket[10] = 0;
            m_artSyncPacket[11] = LAST_OUTPUT_SUBNET;
            m_artSyncPacket[12] = 0;
            m_artSyncPacket[13] = 0;
        }

        /// <summary>
        /// Describes a remote device, either typed in by the user or learned from a poll reply.
        /// subnets and universes are parallel per-port arrays in which -1 marks an empty slot. Only
        /// the first nbPorts slots feed the universe index, while SubscribedUniverses and
        /// formatInputString scan every slot.
        /// </summary>
        public class ArtnetServerNode
        {
            /// <summary>
            /// True until the server has raised ArtnetNodeDetected for it.
            /// </summary>
            public Boolean isNew = true;
            public Boolean isAManualEntry = false;
            /// <summary>
            /// Set by poll replies and cleared by removeNode.
            /// </summary>
            public Boolean isConnected = true;
            public string shortName = "";
            public string longName = "";
            public string ip = "";
            public int port = DEFAULT_ARTNET_PORT;
            public ArtNetServerStyle style = ArtNetServerStyle.ARTNET_SERVER;
            public string report = "";
            /// <summary>
            /// 256 slots, though the server fills at most ARTNET_MAX_PORTS of them from poll
            /// replies.
            /// </summary>
            public int[] universes = new int[ARTNET_INPUT_UNIVERSES];
            public int[] subnets = new int[ARTNET_INPUT_UNIVERSES];
            public byte bindIndex;
            public DateTime lastPoolReply = DateTime.Now;
            public int nbPorts = 0;

            public ArtnetServerNode()
            {
                clearSubscription();
            }

            /// <summary>
            /// Empties every slot and resets the port count; the constructor calls it so new nodes
            /// start unbound.
            /// </summary>
            public void clearSubscription()
            {
                for (int i = 0; i < universes.Length; i++)
                {
                    universes[i] = -1;
                    subnets[i] = -1;
                }
                nbPorts = 0;
            }

            /// <summary>
            /// Flattens each bound slot to subnet * 16 + universe, sorted ascending. Example: slots
            /// 2:5 and 0:3 give 3 and 37.
            /// </summary>
            public List<int> SubscribedUniverses
            {
                get
                {
                    List<int> subscribedUniverses = new List<int>();
                    for (int i = 0; i < universes.Length; i++)
                    {
                        if (universes[i] != -1)
                        {
                            subscribedUniverses.Add(subnets[i] * ARTNET_SUBNET_UNIVERSES + universes[i]);
                        }
                    }
                    return subscribedUniverses.OrderBy(s => s).ToList();
                }
            }

            public override string ToString()
            {
                string ret = longName + " (" + ip + ")";
                if (nbPorts > 0)
                {
                    ret += ". Inputs: " + formatInputString();
                } 
                return ret;
            }

            /// <summary>
            /// Lists bound slots as subnet:universe after Unicast, for example Unicast 2:5, 3:0. A
            /// node with no ports or no bound slot shows as Broadcast Mode.
            /// </summary>
            public string formatInputString()
            {
                string inputString = "Unicast ";
                int nbSubscriptions = 0;
                if (nbPorts > 0)
                {
                    for (int i = 0; i < universes.Length; i++)
                    {
                        if (universes[i] != -1)
                        {
                            if (nbSubscriptions > 0)
                            {
                                inputString += ", ";
                            }
                            inputString += String.Format("{0}:{1}", subnets[i], universes[i]);
                            nbSubscriptions++;
                        }
                    }
                }
                if (nbSubscriptions == 0)
                {
                    inputString = "Broadcast Mode";
                }
                return inputString;
            }

            /// <summary>
            /// Copies every field except isNew and lastPoolReply. The port arrays are copied
            /// element by element, so the two nodes don't share them.
            /// </summary>
            public void copyFrom(ArtnetServerNode node)
            {
                shortName = node.shortName;
                longName = node.longName;
                isConnected = node.isConnected;
                ip = node.ip;
                port = node.port;
                style = node.style;
                report = node.report;
                nbPorts = node.nbPorts;
                isAManualEntry = node.isAManualEntry;
                bindIndex = node.bindIndex;
                for (int i = 0; i < universes.Length; i++)
                {
                    universes[i] = node.universes[i];
                    subnets[i] = node.subnets[i];
                }
            }
        }

        /// <summary>
        /// Per-universe send counter, plus the activity flag the timer derives from it at each
        /// tick.
        /// </summary>
        private class UniverseStats
        {
            public int counter = 0;
            public bool isActive = false;

            public bool subscribed = false;

            public UniverseStats()
            {
            }
        }
    }



}
