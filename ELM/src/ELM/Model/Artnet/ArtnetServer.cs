using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Xml;
using ELM.Model.Diagnostics;
using ELM.Model.Output;
using ELM.Model.Output.Transport;

namespace ELM.Model.Artnet
{
  /// <summary>
  /// Artnet output and input server. Sends Artnet Output packets and handles Art-Poll and Art-Reply.
  /// </summary>
  public class ArtnetServer : OutputServer, ISyncSource
  {
    private static readonly IPEndPoint s_anyEndPoint = new IPEndPoint(IPAddress.Any, 0);

    #region ArtNet definitions
    /// <summary>
    /// The protocol version
    /// </summary>
    private const byte ARTNET_PROTOCOL_VERSION_H = 0;
    private const byte ARTNET_PROTOCOL_VERSION_L = 14;
    private const int ARTNET_MAX_PORTS = 4;
    public const int LAST_OUTPUT_SUBNET = (int)0x0E;
    public const int ARTNET_SUBNET_UNIVERSES = 16;
    public const int ARTNET_OUTPUT_UNIVERSES = 32768;
    public const int ARTNET_INPUT_UNIVERSES = 128;

    private const string LONGNAME = "Dormerel LED Mapper";
    private const string LONGNAME_PRIMARY_TAG = " PRIMARY";
    private const string LONGNAME_BACKUP_TAG = " BACKUP";
    private const string SHORTNAME = "ELM";

    /// <summary>
    /// Artnet packet offsets in an Artnet packet found on the internet.
    /// </summary>
    private const int ARTNET_VERSINFO_OFFSET = 16;
    private const int ARTNET_NETSWITCH_OFFSET = 18;
    private const int ARTNET_SUBSWITCH_OFFSET = 19;
    private const int ARTNET_OEM_OFFSET = 20;
    private const int ARTNET_STATUS1_OFFSET = 23;
    private const int ARTNET_ESTA_OFFSET = 24;
    private const int ARTNET_MAC_OFFSET = 0xC9;
    private const int ARTNET_NBPORTS_OFFSET = 173;
    private const int ARTNET_PORT_TYPE_OFFSET = 174;
    private const int ARTNET_SWIN_OFFSET = 186;
    private const int ARTNET_SWOUT_OFFSET = 190;
    private const int ARTNET_BINDINDEX_OFFSET = 211;
    private const int ARTNET_GOODOUTPUTB_OFFSET = 213;
    private const int ARTNET_GOODOUTPUTB_PORTS = 4;

    /// <summary>
    /// Depending on computer network configuration, some network adapters ignore received packets sent to 255.255.255.255.
    /// It seems the cause may be related to driver's internals. Using another broadcast address like Nodes applications
    /// (e.g. MADRIX) does solves the issue. The 2.255.255.255 range doesn't seem to be reserved in IPv4. Tests show that
    /// 2.255.255.255 don't appear on UDP monitoring applications.
    /// </summary>
    public const int DEFAULT_ARTNET_PORT = 0x1936;
    public const string DEFAULT_ARTNET_IP = "2.255.255.255";

    public const string ARTNET_TAG = "Art-Net\0";
    public const int ARTNET_HEADER_LENGTH = 18;
    private const int DMXPACKET_SEQUENCE_OFFSET = 12;
    private const int DMXPACKET_UNIVERSE_SUBNET_OFFSET = 14;
    private const int DMXPACKET_UNIVERSE_NET_OFFSET = 15;

    private const int POLL_LOG_INTERVAL_SECONDS = 60;
    private const int ReceiveBufferLength = 65536;

    public delegate void RdmSentHandler(byte[] data, IPEndPoint target);
    public delegate void RdmReceivedHandler(byte[] data, IPEndPoint endPoint);
    public delegate void AfterNetworkConfigurationChangeHandler(ArtnetServer server);
    public delegate void ArtnetNodeDetectedHandler(ArtnetServerNode node);
    public delegate void SendPartialFramesChangedHandler(ArtnetServer server);

    #region Data definitions
    public class ArtnetNodeSendException : Exception
    {
      public ArtnetServerNode node;

      public ArtnetNodeSendException(ArtnetServerNode node, Exception innerException)
        : base("Error while sending to " + node.ToString(),
            innerException)
      {
        this.node = node;
      }
    }

    /// <summary>
    /// Art-Net CONTROLLERS only need to send OpPoll and receive OpPollReply
    /// Art-Net NODES don't need to send OpPoll but must be able to receive it and respond with OpPollReply
    /// </summary>
    public enum ArtNetOpCode
    {
      ARTNET_OpPoll = 0x2000,
      ARTNET_OpPollReply = 0x2100,
      ARTNET_OpOutput = 0x5000,
      ARTNET_OpSync = 0x5200,
      ARTNET_OpAddress = 0x6000,
      ARTNET_OpInput = 0x7000,
      ARTNET_OpTodRequest = 0x8000,
      ARTNET_OpTodData = 0x8100,
      ARTNET_OpTodControl = 0x8200,
      ARTNET_OpRdm = 0x8300,
      ARTNET_OpVideoSetup = 0xA010,
      ARTNET_OpVideoPalette = 0xA020,
      ARTNET_OpVideoData = 0xA040,
      ARTNET_OpMacMaster = 0xF000,
      ARTNET_OpMacSlave = 0xF100,
      ARTNET_OpFirmwareMaster = 0xF200,
      ARTNET_OpFirmwareReply = 0xF300,
      ARTNET_OpIpProg = 0xF800,
      ARTNET_OpIpProgReply = 0xF900,
      ARTNET_OpMedia = 0x9000,
      ARTNET_OpMediaPatch = 0x9100,
      ARTNET_OpMediaControl = 0x9200,
      ARTNET_OpMediaContrlReply = 0x9300,
    }

    /// <summary>
    ///		ARTNET_NODE     = 0x00, A DMX to / from Art - Net device
    ///		ARTNET_SERVER   = 0x01, A lighting console
    ///		ARTNET_MEDIASERVER = 0x02, A Media Server
    ///		ARTNET_ROUTE = 0x03, A network routing device
    ///		ARTNET_BACKUP = 0x04, A backup device
    ///		ARTNET_CONFIG = 0x05, A configuration or diagnostic tool
    /// </summary>
    public enum ArtNetServerStyle
    {
      ARTNET_NODE = 0,
      ARTNET_SERVER = 1,
      ARTNET_MEDIASERVER = 2,
      ARTNET_ROUTE = 3,
      ARTNET_BACKUP = 4,
      ARTNET_CONFIG = 5
    }

    public enum EAutomaticTakeoverMode
    {
      disabled, primary, backup
    }
    #endregion


    /// <summary>
    ///	Art-Net server node for servers representing a DMX node on the Art-Net network
    /// </summary>
    public class ArtnetServerNode
    {
      public byte bindIndex = 0;        // Bind index for nodes with multiple IPs, identical for all servers with the same IP (two names with the same IP heve the same bindIdx)
      public int nbPorts = 0;           // Number of ports
      public ushort estaCode = 0;       // ESTA ID
      public int oem = 0;               // OEM ID
      public bool rdmCapable = false;   // Node declares RDM capability (Status1 bit1)
      public bool isNew = true;
      public bool isConnected = true;
      public DateTime lastPoolReply = DateTime.Now;
      public string shortName = "";
      public string longName = "";
      public string ip = "";
      public int port = DEFAULT_ARTNET_PORT;
      public ArtNetServerStyle style = ArtNetServerStyle.ARTNET_SERVER;
      public string report = "";
      public int[] universes = new int[256];        // The network joined by ports
      public int[] subnets = new int[256];          // The subnets joined by ports
      public bool[] rdmDisabled = new bool[256];    // GoodOutputB: port set to Art-Net RDM unsupported
      public string firmwareVersion = "";           // Firmware version
      public string macAddress = "";                // MAC address of the node (set as binary format)

      // MAC of the network card that received this node's poll-reply.
      public string sourceNicMac = "";

      public ArtnetServerNode()
      {
        clearSubscription();
      }

      public string Key
      {
        // Key joins ip, longName and bindIndex with no separator, so two nodes whose
        // concatenations coincide share a key. A node with several ports on one IP is told apart
        // by bindIndex.
        get { return ip + longName + bindIndex.ToString(System.Globalization.CultureInfo.InvariantCulture); }
      }

      public void clearSubscription()
      {
        // All 256 slots are reset to -1, the "unused port" marker that the universe lists and
        // formatInputString check for.
        for (int a = 0; a < universes.Length; a++)
        {
          universes[a] = -1;
          subnets[a] = -1;
          rdmDisabled[a] = false;
        }
        nbPorts=0;
      }

      // Returns list of subscribed universe indexes
      public List<int> SubscribedUniverses
      {
        get
        {
          List<int> indexes = new List<int>();
          for (int a = 0; a < universes.Length; a++)
          {
            if (universes[a] != -1)
            {
              // A port's universe is subnet*16 + universe. For example subnet 2 and universe 5
              // give 37. Unused ports hold -1 and are skipped.
              indexes.Add(subnets[a] * 16 + universes[a]);
            }
          }
          return indexes.OrderBy(a => a).ToList();
        }
      }

      // Subscribed universes with RDM enabled
      public List<int> RdmEnabledUniverses
      {
        get
        {
          List<int> indexes = new List<int>();
          for (int a = 0; a < universes.Length; a++)
          {
            if (universes[a] != -1 && !rdmDisabled[a])
            {
              indexes.Add(subnets[a] * 16 + universes[a]);
            }
          }
          return indexes.OrderBy(a => a).ToList();
        }
      }

      // Subscribed universes where the node declared Art-Net RDM unsupported
      public List<int> RdmDisabledUniverses
      {
        get
        {
          List<int> indexes = new List<int>();
          for (int a = 0; a < universes.Length; a++)
          {
            if (universes[a] != -1 && rdmDisabled[a])
            {
              indexes.Add(subnets[a] * 16 + universes[a]);
            }
          }
          return indexes.OrderBy(a => a).ToList();
        }
      }

      public override string ToString()
      {
        string str = longName + " at " + ip + " ";
        if (nbPorts > 0)
          str += "Nets: " + formatInputString();
        return str;
      }

      public string formatInputString()
      {
        string netStr = "Nets:";

        int count = 0;
        if (nbPorts > 0)
        {
          for (int a = 0; a < universes.Length; a++)
          {
            if (universes[a] != -1)
            {
              if (count > 0)
                netStr += ", ";
              netStr += string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}.{1}", subnets[a], universes[a]);
              count++;
            }
          }
        }
        if (count == 0)
          netStr = "Not configured";
        return netStr;
      }

      /// <summary>
      /// Copies node informations from another node
      /// </summary>
      /// <param name="node"></param>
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
        bindIndex = node.bindIndex;
        estaCode = node.estaCode;
        oem = node.oem;
        firmwareVersion = node.firmwareVersion;
        macAddress = node.macAddress;
        rdmCapable = node.rdmCapable;

        // The arrays are copied element by element, so this node keeps its own arrays instead of
        // sharing the source's.
        for (int a = 0; a < universes.Length; a++)
        {
          universes[a] = node.universes[a];
          subnets[a] = node.subnets[a];
          rdmDisabled[a] = node.rdmDisabled[a];
        }
      }
    }
    #endregion

    public DMXUniversesBuffer DMXInBuffer { get; set; }

    // Art-Net universes are zero-indexed externally (0..32767).
    public int FirstUniverseDisplayOffset { get { return 0; } }
    public int FirstOutputUniverseOffset { get { return 0; } }

    // Destination for unmapped output frames.
    public string DefaultOutputIP => DEFAULT_ARTNET_IP;

    public int NbUniversesPerGroup { get; set; }

    #region Automatic take over

    private EAutomaticTakeoverMode m_automaticTakeoverMode = EAutomaticTakeoverMode.disabled;

    public EAutomaticTakeoverMode AutomaticTakeoverMode
    {
      get { return m_automaticTakeoverMode; }
      set
      {
        if (value != m_automaticTakeoverMode)
        {
          m_automaticTakeoverMode = value;
          PrimarySourceDetectedTime = DateTime.Now;
          if (m_automaticTakeoverMode == EAutomaticTakeoverMode.backup)
            registerInputConsumer(this);
          else
            unregisterInputConsumer(this);
        }
      }
    }

    public DateTime PrimarySourceDetectedTime { get; private set; }

    /// <summary>Test seam.</summary>
    internal void SetPrimarySourceDetectedTimeForTests(DateTime t)
    {
      PrimarySourceDetectedTime = t;
    }
    #endregion

    /// <summary>
    /// Saves server's preferences
    /// </summary>
    /// <param name="node"></param>
    public void savePreferences(XmlNode node)
    {
      XmlHelpers.setChildValue(node, "InputUniverseOffset", InputUniverseOffset);
      XmlHelpers.setChildValue(node, "OutputSubnet", OutputSubnet);
      m_netBinding.save(node, CurNetworkAdapter);
      XmlHelpers.setChildValue(node, "ArtnetPort", Port);
      XmlHelpers.setChildValue(node, "NbUniverses", NbUniversesPerGroup);
      XmlHelpers.setAttribute(node, "TakeOverMode", AutomaticTakeoverMode.ToString());
    }

    /// <summary>
    /// Load server's preferences
    /// </summary>
    /// <param name="node"></param>
    public void loadPreferences(XmlNode node, bool isInputServer)
    {
      InputUniverseOffset = XmlHelpers.getOptionalChildAsInt(node, "InputUniverseOffset", InputUniverseOffset);
      OutputSubnet = XmlHelpers.getOptionalChildAsInt(node, "OutputSubnet", OutputSubnet);
      Port = XmlHelpers.getOptionalChildAsInt(node, "ArtnetPort", Port);
      m_netBinding.load(node);
      NbUniversesPerGroup = XmlHelpers.getOptionalChildAsInt(node, "NbUniverses", NbUniversesPerGroup);

      // The Input server is forced to disabled regardless of the persisted attribute.
      AutomaticTakeoverMode = isInputServer
        ? EAutomaticTakeoverMode.disabled
        : XmlHelpers.getOptionalAttributeAsEnum<EAutomaticTakeoverMode>(node, "TakeOverMode", EAutomaticTakeoverMode.disabled);
    }

    public void registerInputConsumer(object o)
    {
      bool wasEmpty = false;
      lock (m_registeredInputConsumers)
      {
        if (!m_registeredInputConsumers.Contains(o))
        {
          wasEmpty = m_registeredInputConsumers.Count == 0;
          m_registeredInputConsumers.Add(o);
        }
      }

      // The receive socket is released when the last consumer leaves, so the first one back
      // must re-open it and restart the receive thread.
      if (wasEmpty)
        restartNetwork();
    }

    public void unregisterInputConsumer(object o)
    {
      bool isEmpty = false;
      lock (m_registeredInputConsumers)
      {
        if (m_registeredInputConsumers.Contains(o))
        {
          m_registeredInputConsumers.Remove(o);
          isEmpty = m_registeredInputConsumers.Count == 0;
        }
      }

      // Stop receiving when nobody consumes input anymore.
      if (isEmpty)
        stopReceiveThread();
    }

    /// <summary>
    ///	Input universes index offset
    /// </summary>
    public int InputUniverseOffset
    {
      get { return m_inputUniverseOffset; }
      set
      {
        if (m_inputUniverseOffset != value)
        {
          m_inputUniverseOffset = value;

          // Send pool reply to signal a change
          safeSendPollReply();
        }
      }
    }

    public int OutputSubnet
    {
      get { return m_outputSubnet; }
      set
      {
        if (m_outputSubnet != value)
        {
          if (value > LAST_OUTPUT_SUBNET)
            value = LAST_OUTPUT_SUBNET;

          m_outputSubnet = value;

          // Send pool reply to signal a change
          safeSendPollReply();
        }
      }
    }

    /// <summary>Indicates whether output is active.</summary>
    public bool IsOutputActive { get { return m_isOutputActive; } }

    /// <summary>
    /// Triggered when the SendPartialFrames property changed.
    /// </summary>
    public event SendPartialFramesChangedHandler SendPartialFramesChanged;

    private bool m_sendPartialFrames = false;

    /// <summary>
    /// Indicates if partial frames have to be sent.
    /// Consider enabling this option when facing lost connection while using a router between 3rd party firmwares and controllers.
    /// </summary>
    public bool SendPartialFrames
    {
      get
      {
        return m_sendPartialFrames;
      }
      set
      {
        if (m_sendPartialFrames != value)
        {
          m_sendPartialFrames = value;
          if (SendPartialFramesChanged != null)
            SendPartialFramesChanged(this);
        }
      }
    }
    #region Output (destination) network cards
    //
    // Selectable send cards for Art-Net output. NicSendChannels owns one socket, local IP and
    // broadcast address per selected card. The server's own m_networkAdapter / m_socket remain
    // the discovery (Poll/PollReply) channel and the DMX input path.

    /// <summary>Test seam: the internal send channels, to feed captured adapters.</summary>
    internal NicSendChannels NicSendForTests { get { return m_nicSend; } }

    /// <summary>
    /// Unicast automatic discovery: while on, the server keeps refreshing server nodes so it knows
    /// every Art-Net receiver and their universes. Each universe frame is then also sent straight to
    /// the nodes subscribed to that universe.
    /// </summary>
    public bool AutomaticUnicast
    {
      get { return m_automaticUnicast; }
      set
      {
        if (m_automaticUnicast == value)
          return;

        m_automaticUnicast = value;
        if (value)
          registerInputConsumer(m_unicastConsumer);
        else
          unregisterInputConsumer(m_unicastConsumer);
      }
    }

    // The cached identity of a network card: its IP, mask and the numeric values derived from
    // them, so the routing path doesn't re-parse them on every frame.
    private sealed class CardAddress
    {
      public readonly NetworkAdapter Adapter;
      public readonly string Ip;
      public readonly string Mask;
      public readonly uint IpValue;
      public readonly uint MaskValue;

      // False when the ip is not in the four-octet form System.Net.IPAddress produces.
      public readonly bool IpIsCanonical;

      public CardAddress(NetworkAdapter adapter)
      {
        Adapter = adapter;
        Ip = adapter.ip;
        Mask = adapter.mask;
        IpValue = CardAddressing.Ipv4ToUint(Ip);
        MaskValue = CardAddressing.Ipv4ToUint(Mask);

        IPAddress canonical;
        // The IP counts as canonical only when it parses and prints back the same string, and it
        // is not the zero address. isFromMyself compares raw socket bytes against IpValue, so a
        // non-canonical string could match the wrong address.
        IpIsCanonical = IpValue != 0 && IPAddress.TryParse(Ip, out canonical) && canonical.ToString() == Ip;
      }

      // Same adapter instance with the same ip and mask instances.
      public bool IsFor(NetworkAdapter a)
      {
        // Reference equality is used on purpose: any new adapter object or new ip/mask string
        // builds a fresh CardAddress. An equal string held in a different instance also triggers a
        // rebuild, which costs only a re-parse.
        return ReferenceEquals(Adapter, a)
          && ReferenceEquals(Ip, a.ip) && ReferenceEquals(Mask, a.mask);
      }
    }

    private volatile CardAddress m_cardAddress;

    private CardAddress cardAddressFor(NetworkAdapter card)
    {
      // The cache is read once into a local and then republished. Concurrent callers at worst each
      // build their own CardAddress, and every result is consistent.
      CardAddress addr = m_cardAddress;
      if (addr == null || !addr.IsFor(card))
        m_cardAddress = addr = new CardAddress(card);
      return addr;
    }

    /// <summary>
    /// Resolves a universe's egress route. A universe stamped with a card other than the server's
    /// own is sent through that card's send channel and broadcast address; otherwise the server's
    /// own socket and broadcast address are used. The same OutputRoute instance is filled in place.
    /// </summary>
    bool OutputServer.tryGetRoute(OutputManager.UniverseOutputConfig u, ref OutputRoute route)
    {
      IDatagramSender sender = m_primarySender;
      IPAddress broadcast = m_artnetBroadcastIp;
      NetworkAdapter card = m_networkAdapter;
      string cardKey = card?.mac ?? "";
      string cardLabel = card?.ip ?? "";
      uint cardIp = 0;
      uint cardMask = 0;

      if (card != null)
      {
        CardAddress addr = cardAddressFor(card);
        cardIp = addr.IpValue;
        cardMask = addr.MaskValue;
      }

      // An explicit per-range card drives this frame's socket directly.
      string stamped = u.NicName;
      // A stamp equal to the server's own card MAC keeps the primary socket. An unknown stamp,
      // where select returns null, also falls back silently to the primary route.
      if (stamped != null && (card == null || stamped != card.mac))
      {
        NicSendChannels.Channel chan = m_nicSend.select(stamped);
        if (chan != null)
        {
          sender = chan.Sender;
          broadcast = chan.BroadcastIp;
          cardKey = chan.Mac;
          cardLabel = chan.Ip;
          cardIp = chan.IpValue;
          cardMask = chan.MaskValue;
        }
      }

      // This is false only while the primary socket is closed and no channel matched, so the
      // caller skips the frame.
      if (sender == null)
        return false;

      route.Sender = sender;
      route.CardKey = cardKey;
      route.CardLabel = cardLabel;
      route.Fanout = null;

      // A universe with a computed destination goes there; otherwise it is broadcast, and with
      // automatic unicast also sent to the subscribed nodes on the card's subnet.
      IPAddress target = u.ComputedIPAddress;

      // On a Loopback card every destination falls back to the broadcast address.
      bool onLoopback = card != null && card.type == NetworkInterfaceType.Loopback;
      // IPAddress.None means the universe has no computed destination.
      if (target == IPAddress.None || onLoopback)
      {
        if (!onLoopback && AutomaticUnicast)
        {
          int version = m_subscribers.Version;
          // The subscriber table bumps Version whenever routing changes. Fanouts cached under an
          // older version could point at nodes that no longer subscribe, so they are dropped
          // before the lookup.
          if (version != m_subscribersVersionSeen)
          {
            m_addressCache.ClearFanouts();   // routing changed: re-derive the fanouts
            m_subscribersVersionSeen = version;
          }

          IPAddress[] unicast = m_subscribers.Lookup(u.Universe);
          if (unicast != null)
            route.Fanout = m_addressCache.OnSubnet(unicast, cardIp, cardMask, m_port);
        }

        target = broadcast;
      }

      route.Destination = m_addressCache.Get(target, m_port);
      return true;
    }

    int OutputServer.buildPacket(OutputManager.UniverseOutputConfig u, UniverseBuffer buffer, byte[] packet)
    {
      byte[] newBuffer = buffer.Buffer;
      // The channel count is always stamped as 512, whatever the buffer holds. For example, 512 is
      // written as byte 2 in offset 16 and byte 0 in offset 17, high byte first.
      setOutputHeaderNbChannels(newBuffer, 512);
      Buffer.BlockCopy(newBuffer, 0, packet, 0, newBuffer.Length);
      return newBuffer.Length;
    }

    void OutputServer.sendPacket(OutputManager.UniverseOutputConfig u, byte[] packet, int length)
    {
      m_isOutputting = true;

      // Once non-zero content has been seen in this tick the check is skipped.
      if (!m_contentNonZeroThisTick)
      {
        // The last 512 bytes are treated as DMX payload. For a full 530-byte frame (18-byte header
        // plus 512) the scan starts at 18.
        int start = length - 512;
        if (start < 0)
          start = 0;
        for (int i = start; i < length; i++)
        {
          if (packet[i] != 0)
          {
            m_contentNonZeroThisTick = true;
            break;
          }
        }
      }

      // Sequence numbers are counted per universe, so each universe cycles through its own 8-bit
      // values independently.
      byte seq = m_outputSequences.Next(u.Universe);
      setOutputHeaderSequenceNumber(packet, seq);

      // One debug line every 1000 packets.
      long sent = System.Threading.Interlocked.Increment(ref m_packetsSentSinceTick);
      // The log level is checked first, so the modulo and the string building are skipped unless
      // debug logging is on.
      if (ELM.Model.Diagnostics.Log.MinLevel <= ELM.Model.Diagnostics.LogLevel.Debug && (sent % 1000) == 0)
      {
        Log.Debug("sendPacket src=" + u.Universe.ToString() + " seq=" + seq);
      }
    }

    /// <summary>This server is its own Art-Sync source.</summary>
    ISyncSource OutputServer.SyncSource { get { return this; } }

    /// <summary>Sends Art-Sync through the socket matching the supplied card.</summary>
    void ISyncSource.Sync(string cardString)
    {
      // Sync on the server's own card uses m_primarySender, which is null while the socket is
      // closed. In that case nothing is sent.
      if (CardAddressing.IsPrimaryCard(cardString, m_networkAdapter))
      {
        IDatagramSender sender = m_primarySender;
        if (sender == null)
          return;
        sender.Send(m_artSyncPacket, m_artSyncPacket.Length, m_addressCache.Get(m_artnetBroadcastIp, m_port));
        return;
      }
      NicSendChannels.Channel chan = m_nicSend.select(cardString);
      if (chan == null)
        return;
      chan.Sender.Send(m_artSyncPacket, m_artSyncPacket.Length, m_addressCache.Get(chan.BroadcastIp, m_port));
    }
    #endregion
    #region Server aspects

    public SubsystemStatus Status { get { return m_status; } }
    public SubsystemStatus InputStatus { get { return m_inputStatus; } }
    public string PreferredNetworkAdapterMAC
    {
      get { return m_netBinding.PreferredMAC; }
    }

    public string PreferredNetworkAdapterIP
    {
      get { return m_netBinding.PreferredIP; }
    }

    public NetworkAdapter CurNetworkAdapter
    {
      get { return m_networkAdapter; }
      set
      {
        try
        {
          // This returns early without a restart only when there are no errors and the same
          // adapter is already bound with the same broadcast. A null value is also ignored unless
          // the status is in error.
          if (!Status.HasErrors && (value == null || (m_socket != null && m_networkAdapter == value
            && m_artnetBroadcastIp.ToString() == value.broadcastIp)))
          {
            return;
          }

          m_networkAdapter = value;
          // The card identity is published before the restart, so routing already sees the new
          // card when the socket reopens.
          m_cardAddress = new CardAddress(value);   // publishes the card identity for routing
          m_artnetBroadcastIp = IPAddress.Parse(m_networkAdapter.broadcastIp);
          restartNetwork();
        }
        catch (Exception ex)
        {
          InputStatus.Error = Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error,
            "Error setting network configuration", ex);
        }
      }
    }

    /// <summary>
    /// Restarts external communication (for example after network configuration change)
    /// </summary>
    private void restartNetwork()
    {
      try
      {
        if (m_networkAdapter != null)
        {
          // stop() also closes the receive and extra-NIC sockets. afterNetworkConfigChanged
          // reopens the main socket and relaunches the receive thread only when input consumers
          // exist.
          stop();

          afterNetworkConfigChanged();
        }
      }
      catch (Exception ex)
      {
        InputStatus.Error = Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error,
          "Error restarting network", ex);
      }
    }

    public int Port
    {
      get { return m_port; }
      set
      {
        if (m_port != value)
        {
          m_port = value;
          restartNetwork();
        }
      }
    }

    public virtual void refreshServerNodes()
    {
      refreshServerNodes(true);
    }

    /// <summary>
    /// Sends an Art-Poll. When verboseLog is false the log lines are limited to one per
    /// POLL_LOG_INTERVAL_SECONDS.
    /// </summary>
    public void refreshServerNodes(bool verboseLog)
    {
      if (m_socket == null)
      {
        if (shouldLogPoll(verboseLog))
          Log.Info("No network interface available (" + CurNetworkAdapter?.ip + " is not available). Please check this computer network card configuration.");
        return;
      }
      if (m_receiveThread == null)
      {
        if (shouldLogPoll(verboseLog))
          Log.Info("The Artnet server is stopped, or firewall restriction?");
        return;
      }

      if (shouldLogPoll(verboseLog))
      {
        string broadcastName = m_artnetBroadcastIp.Equals(IPAddress.Broadcast)
          ? ""
          : " (aka 255.255.255.255)";
        Log.Info("Sending Artnet Poll packet to " + m_artnetBroadcastIp + broadcastName
          + " on udp port " + m_port + " from card '" + CurNetworkAdapter?.ip + "'");
      }

      sendPoll();
    }

    /// <summary>
    /// Returns true when a poll log line may be written: always when verbose, otherwise at most
    /// once per POLL_LOG_INTERVAL_SECONDS.
    /// </summary>
    private bool shouldLogPoll(bool verbose)
    {
      if (verbose)
        return true;
      DateTime now = DateTime.UtcNow;
      // A UTC clock is used so local clock shifts don't stretch or skip the interval. The first
      // call passes because m_lastPollLogUtc starts at its default value.
      if ((now - m_lastPollLogUtc).TotalSeconds < POLL_LOG_INTERVAL_SECONDS)
        return false;
      m_lastPollLogUtc = now;
      return true;
    }

    /// <summary>
    /// Configures which extra network cards the discovery receive should listen on, in addition
    /// to the server's own card. Safe to call repeatedly.
    /// </summary>
    public void setDiscoveryAdapters(IEnumerable<NetworkAdapter> adapters, IEnumerable<string> alsoSkipMacs)
    {
      lock (m_nicReceiveLock)
      {
        // The listen port is fixed when the listener opens, so a change of server port means a
        // fresh set of listeners.
        if (m_nicReceive != null && m_nicReceivePort != m_port)
        {
          m_nicReceive.Dispose();
          m_nicReceive = null;
        }

        if (m_nicReceive == null)
        {
          m_nicReceive = new NicReceiveChannels("Art-Net discovery",
            m_port, 364800);
          m_nicReceivePort = m_port;
          m_nicReceive.PacketReceived += onNicPacketReceived;
        }

        // The server's own card is skipped, because its own receive loop already listens there.
        // alsoSkipMacs covers cards other listeners already use.
        List<string> skipMacs = new List<string>();
        if (!string.IsNullOrEmpty(m_networkAdapter?.mac))
          skipMacs.Add(m_networkAdapter.mac);
        if (alsoSkipMacs != null)
          skipMacs.AddRange(alsoSkipMacs);
        m_nicReceive.Open(adapters, skipMacs);
      }
    }

    /// <summary>
    /// The NIC MACs currently listening for Art-Net discovery (the server's own card plus extras).
    /// Empty when nothing is listening.
    /// </summary>
    public IReadOnlyList<string> DiscoveryListeningMacs
    {
      get
      {
        List<string> macs = new List<string>();
        string own = m_networkAdapter?.mac;
        if (!string.IsNullOrEmpty(own))
          macs.Add(own);
        lock (m_nicReceiveLock)
        {
          IReadOnlyList<string> opened = m_nicReceive?.OpenMacs;
          if (opened != null)
            foreach (string m in opened)
              if (!string.IsNullOrEmpty(m) && !macs.Contains(m, StringComparer.OrdinalIgnoreCase))
                macs.Add(m);
        }
        return macs;
      }
    }

    private void onNicPacketReceived(byte[] data, IPEndPoint from, string localIp)
    {
      // A packet heard on an extra listener is handled exactly as on the server's own listener.
      try
      {
        onDataReceived(data, from, localIp);
      }
      catch (Exception ex)
      {
        Log.Warn("Art-Net discovery packet error: " + ex.Message);
      }
    }

    /// <summary>
    /// Selects the network card and starts the server.
    /// </summary>
    public void start(List<NetworkAdapter> adapters)
    {
      try
      {
        CurNetworkAdapter = m_netBinding.select(adapters);
      }
      catch (Exception ex)
      {
        Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error setting network configuration", ex);
      }

      // Local IPs of every card, used to recognise this computer's own poll replies.
      var localIps = new HashSet<string>(StringComparer.Ordinal);
      if (adapters != null)
        foreach (NetworkAdapter a in adapters)
          if (!string.IsNullOrEmpty(a?.ip))
            localIps.Add(a.ip);
      // The set is built fully and then swapped in as a whole, so readers on the receive thread
      // see either the old set or the complete new one.
      m_localIps = localIps;
      m_nicSend.setAdapters(m_netBinding.OutputSendAdapters(adapters, CurNetworkAdapter));
    }

    public void stop()
    {
      // The timer is a Windows Forms timer, so it is stopped through the WPF dispatcher. This is a
      // no-op when no Application exists.
      System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() => { m_updateTimer.Stop(); });

      m_contentNonZeroThisTick = false;
      m_isContentActive = false;

      closeSocket();

      stopReceiveThread();
      m_nicSend.releaseSockets();
      lock (m_nicReceiveLock)
      {
        m_nicReceive?.Close();
      }
    }

    /// <summary>
    /// Closes the server socket
    /// </summary>
    private void closeSocket()
    {
      lock (m_lockObject)
      {
        // Drop the primary send seam before disposing the socket it wraps.
        m_primarySender = null;

        if (m_socket != null)
        {
          try
          {
            // Shutdown may throw on an unconnected UDP socket. Errors are ignored so Close and the
            // null assignment still happen.
            m_socket.Client.Shutdown(SocketShutdown.Both);
          }
          catch (Exception) { }
          m_socket.Close();
          m_socket = null;
        }
      }
    }

    /// <summary>
    /// Stops the receive thread. Closes the input socket to close up
    /// </summary>
    private void stopReceiveThread()
    {
      // m_end is set before the socket is shut down, so the exception that ReceiveFrom then throws
      // is taken as a normal exit and not reported.
      m_end = true;

      // Cancel any pending wait
      m_cts?.Cancel();

      lock (m_lockObject)
      {
        // Stops waiting for data
        if (m_socket != null)
        {
          // Before shutting down the socket, try to send an Art-Poll-Reply
          try
          {
            // A last PollReply is sent before input shuts down, so peers can see the port count
            // drop to 0 once no consumer remains.
            sendPollReply();
          }
          catch { }

          try
          {
            m_socket.Client.Shutdown(SocketShutdown.Receive);
          }
          catch (Exception) { }
        }
      }

      if (m_receiveThread != null)
      {
        try
        {
          // Join waits up to 5 seconds. After that the thread reference is dropped even if the
          // thread still runs. It is a background thread, so it won't keep the process alive.
          m_receiveThread.Join(5000);
        }
        catch (Exception) { }
      }
      m_receiveThread = null;

      m_cts?.Dispose();
      m_cts = null;
    }

    public byte[] generateOutputHeader()
    {
      byte[] header = new byte[ARTNET_HEADER_LENGTH];
      fillArtnetHeader(header, ArtNetOpCode.ARTNET_OpOutput);
      header[10] = ARTNET_PROTOCOL_VERSION_H;
      header[11] = ARTNET_PROTOCOL_VERSION_L;
      header[DMXPACKET_SEQUENCE_OFFSET] = 0;
      header[13] = 0;
      setOutputHeaderNbChannels(header, 512);
      return header;
    }

    public void setOutputHeaderUniverse(byte[] header, int universe)
    {
      int uniLo = universe & 0xff;
      // Only the low 15 bits are meaningful (0..32767). Bits above 15 are dropped by the 0xff00
      // mask. For example, universe 300 gives 0x2C at offset 14 and 0x01 at offset 15.
      int uniHi = ((universe & 0xff00) >> 8);
      header[DMXPACKET_UNIVERSE_SUBNET_OFFSET] = (byte)uniLo;
      header[DMXPACKET_UNIVERSE_NET_OFFSET] = (byte)uniHi;
    }


    private void setOutputHeaderNbChannels(byte[] header, int nbChannels)
    {
      header[16] = (byte)(nbChannels >> 8);
      header[17] = (byte)(nbChannels & 255);
    }

    private void setOutputHeaderSequenceNumber(byte[] header, byte sequence)
    {
      header[DMXPACKET_SEQUENCE_OFFSET] = sequence;
    }

    /// <summary>
    /// Triggered when network parameters changed and the server restarted
    /// </summary>
    public event AfterNetworkConfigurationChangeHandler AfterNetworkConfigurationChange;

    /// <summary>
    /// Called after network configuration changed (Artnet server restarted)
    /// </summary>
    private void afterNetworkConfigChanged()
    {
      // When the socket cannot open, the error is already on Status, and retryOnErrors restarts
      // later.
      if (!initSocket())
        return;

      if (IsReceiveEnabled && m_registeredInputConsumers.Count > 0)
      {
        launchThread();
      }

      System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() => { m_updateTimer.Start(); });

      if (AfterNetworkConfigurationChange != null)
        AfterNetworkConfigurationChange(this);
    }

    private void launchThread()
    {
      // Only one receive thread runs at a time, and a second launch does nothing.
      if (m_receiveThread != null)
        return;

      m_end = false;
      m_cts = new System.Threading.CancellationTokenSource();
      var token = m_cts.Token;
      m_receiveThread = new System.Threading.Thread(() => receiveThread(token))
      {
        IsBackground = true,
        Name = "Art-Net Input Thread"
      };
      m_receiveThread.Start();
    }

    /// <summary>
    /// Indicates whether input server is started or not
    /// </summary>
    public bool IsReceiveEnabled
    {
      get { return m_isReceiveEnabled; }
      set { m_isReceiveEnabled = value; }
    }

    /// <summary>
    /// Timer for retrying when errors occurred
    /// </summary>
    private void m_updateTimer_Tick(object sender, EventArgs e)
    {
      // Per-tick flags are published here and reset at the end of the tick by resetCounters, so
      // readers see a whole tick's result.
      m_isOutputActive = m_isOutputting;

      // The content flag is published once per tick for readers.
      m_isContentActive = m_contentNonZeroThisTick;

      m_subscribers.Expire(Environment.TickCount64);

      // With automatic unicast on, a quiet poll goes out every third tick. This keeps subscribers
      // fresh before Expire drops them.
      if (m_automaticUnicast && (++m_unicastPollTick) % 3 == 0)
        refreshServerNodes(false);

      // Only a Primary server sends a PollReply on each tick.
      if (AutomaticTakeoverMode == EAutomaticTakeoverMode.primary)
      {
        try
        {
          sendPollReply();
        }
        catch (Exception ex)
        {
          m_status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.Warning, "Error while sending a poll reply", ex);
          Log.Warn("Error while sending a poll reply: " + ex.Message);
        }
      }


      // Emitted before resetCounters() so m_isOutputting reflects the tick that just ended.
      long sentThisTick = System.Threading.Interlocked.Exchange(ref m_packetsSentSinceTick, 0);
      if (m_isOutputting || sentThisTick > 0)
      {
        Log.Info("Art-Net tick summary: output active=" + m_isOutputting
          + ", packets sent=" + sentThisTick
          + ", socket in error=" + m_status.HasErrors);
      }

      if (m_status.HasErrors)
      {
        Log.Warn("Artnet status in error : " + m_status.Error?.Title);
      }

      // Warnings are cleared once per tick, so a warning stays visible for about one tick unless
      // it is raised again.
      m_status.clearWarningOnce(1);
      resetCounters();
    }

    /// <summary>
    /// Set all counters used to monitor output data amount per tick
    /// </summary>
    private void resetCounters()
    {
      m_isOutputting = false;
      m_contentNonZeroThisTick = false;
    }


    #endregion

    public ArtnetServer()
    {
      ARTNET_TAG_BYTES = Encoding.ASCII.GetBytes(ARTNET_TAG);
      createArtSyncPacket();
      m_port = DEFAULT_ARTNET_PORT;
      m_artnetBroadcastIp = IPAddress.Parse(DEFAULT_ARTNET_IP);
      m_status = new SubsystemStatus();
      m_inputStatus = new SubsystemStatus();
      m_lockObject = new object();
      m_registeredInputConsumers = new List<object>();

      m_updateTimer = new System.Windows.Forms.Timer();
      m_updateTimer.Interval = 1000;
      m_updateTimer.Tick += m_updateTimer_Tick;
    }

    bool m_end = false;   // Indicates whether parent application wants to shut down
    System.Windows.Forms.Timer m_updateTimer;  // Timer for inactivity timeout and error monitoring

    Thread m_receiveThread;
    CancellationTokenSource m_cts;

    /// <summary>
    /// Server socket
    /// </summary>
    UdpClient m_socket;

    IPAddress m_artnetBroadcastIp;    // The broadcast IP address as reported by the Windows API.
    int m_port;           // The UDP client port

    private byte[] ARTNET_TAG_BYTES;
    private byte[] m_artSyncPacket;

    private SubsystemStatus m_status;
    private SubsystemStatus m_inputStatus;

    /// <summary>
    /// Artnet input base universe offset. All inputs are offsetted by this value.
    /// </summary>
    int m_inputUniverseOffset = 0;
    /// <summary>
    /// Artnet subnet for all universes
    /// </summary>
    int m_outputSubnet = 0;

    bool m_isReceiveEnabled = false;    // Indicates whether input server core engine is started or not

    // Per-universe 8-bit output sequence counters.
    private readonly SequenceCounters m_outputSequences = new SequenceCounters(DMX.DMX_NB_UNIVERSES, true);

    object m_lockObject;// To lock concurrent calls to input packet processing (generally during restarting while input packets are being processed)

    private List<object> m_registeredInputConsumers;

    bool m_isOutputting = false;    // Indicates wether the output data amount is > 0
    bool m_isOutputActive = false;  // Indicates whether output is still active
    // Packets sent since the last tick, logged by the update timer.
    long m_packetsSentSinceTick = 0;

    private DateTime m_lastPollLogUtc;

    private IDatagramSender m_primarySender;
    private readonly SocketAddressCache m_addressCache = new SocketAddressCache();

    /// <summary>
    ///		Current network card. This is the server subnet. This server receives on this subnet and send discoveries requests on this subnet.
    /// </summary>
    private NetworkAdapter m_networkAdapter;
    public ServerNetworkBinding NetBinding => m_netBinding;
    private readonly ServerNetworkBinding m_netBinding = new ServerNetworkBinding(DEFAULT_ARTNET_IP);
    #region ArtPoll / ArtPollReply

    /// <summary>
    /// Listeners for the NICs beyond the server's own card.
    /// </summary>
    private readonly object m_nicReceiveLock = new object();
    private NicReceiveChannels m_nicReceive;
    private int m_nicReceivePort;

    // Whether universe frames are also unicast to the subscribed nodes.
    private volatile bool m_automaticUnicast = false;
    private readonly object m_unicastConsumer = new object();
    private int m_unicastPollTick = 0;
    // Local IPs of every card of this computer, written in start().
    private volatile HashSet<string> m_localIps;

    // Extra cards the discovery Poll and PollReply are sent on.
    private volatile IReadOnlyList<NetworkAdapter> m_discoveryNics;
    #endregion

    private int m_subscribersVersionSeen = -1;

    private readonly ArtDmxSubscribers m_subscribers = new ArtDmxSubscribers();

    internal ArtDmxSubscribers Subscribers => m_subscribers;

    // Set whenever a sent frame carries non-zero content, read at the end of the tick.
    volatile bool m_contentNonZeroThisTick = false;
    volatile bool m_isContentActive = false;

    /// <summary>Art-Net output content activity.</summary>
    public bool IsContentActive => m_isContentActive;


    /// <summary>
    /// Thread for listening on the Artnet input
    /// </summary>
    private void receiveThread(CancellationToken token)
    {
      try
      {
        // First poll to find nodes. Afterwards the receive loop blocks in ReceiveFrom.
        refreshServerNodes();
      }
      catch (Exception ex)
      {
        InputStatus.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Poll/reply error", ex);
        return;  // Socket error, end thread
      }

      // One preallocated receive buffer, reused for the entire listener lifetime.
      byte[] receiveBuffer = new byte[ReceiveBufferLength];

      // One source address instance, refilled in place on every datagram.
      SocketAddress fromAddress = new SocketAddress(AddressFamily.InterNetwork);

      while (!m_end && !token.IsCancellationRequested)
      {
        try
        {
          // ReceiveFrom refills the same buffer and the same SocketAddress each time. onDatagram
          // copies what it needs before the next call overwrites them.
          int received = m_socket.Client.ReceiveFrom(receiveBuffer, SocketFlags.None, fromAddress);
          onDatagram(receiveBuffer, received, fromAddress);
          InputStatus.clearError();
        }
        catch (Exception ex)
        {
          // Socket closed by stopReceiveThread is the normal ending path; anything else is real
          if (!m_end && !token.IsCancellationRequested)
            InputStatus.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Receiving error", ex);
        }
      }
    }

    /// <summary>
    /// Opens receiving network socket. Returns true on success, false on failure
    /// </summary>
    /// <returns></returns>
    private bool initSocket()
    {
      SubsystemStatus.Event status;
      if (!m_networkAdapter.connected)
      {
        Status.Error = status = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error,
          ELM.View.Localizer.T("ERROR_NETWORK_NOTCONNECTED", "Network card not connected"), "");
        InputStatus.Error = status;
        return false;
      }

      lock (m_lockObject)
      {
        // initSocket runs only after stop() has closed the socket. A live socket here means the
        // restart order was broken.
        if (m_socket != null)
          throw new Exception("Internal error: artnet socket is probably open!");

        bool hasError = false;

        IPEndPoint localEndPoint = null;
        try
        {
          localEndPoint = new IPEndPoint(IPAddress.Parse(CurNetworkAdapter.ip), m_port);
          m_socket = new UdpClient();
          // Non-exclusive socket to be compatible with other protocols like sACN
          m_socket.ExclusiveAddressUse = false;

          // Allow to send messages on broadcast addresses
          m_socket.EnableBroadcast = true;
          // The send and receive buffers are only ever raised, never lowered below the OS default.
          m_socket.Client.SendBufferSize = Math.Max(m_socket.Client.SendBufferSize, 93388800);
          m_socket.Client.ReceiveBufferSize = Math.Max(m_socket.Client.ReceiveBufferSize, 364800);
          // The 100 ms send timeout keeps a blocked send from stalling the output tick for long.
          m_socket.Client.SendTimeout = 100;

          // Allow to send packets out of local network on routers
          m_socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);

          // Binding to the card's own IP and the Art-Net port makes sends leave by this card and
          // makes receives come only from it.
          m_socket.Client.Bind(localEndPoint);

          // Output on the server's own card goes through this sender. Closing the socket clears it.
          m_primarySender = new SocketDatagramSender(m_socket.Client);

          Status.clearError();
          InputStatus.clearError();
        }
        catch (SocketException ex)
        {
          hasError = true;
          Status.Error = InputStatus.Error = status = OutputManager.NetworkExceptionToErrorStatus(ex);
        }
        catch (Exception ex)
        {
          hasError = true;
          Status.Error = InputStatus.Error = status = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error,
            "Internal error (" + CurNetworkAdapter.ip + ")", ex);
        }

        if (hasError)
        {
          m_primarySender = null;
          if (m_socket != null)
          {
            // The error path can call Shutdown on a socket that was never bound. As in
            // closeSocket, a Shutdown error is ignored so Close and the null assignment still happen.
            try
            {
              m_socket.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception) { }
            m_socket.Close();
            m_socket = null;
          }

          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Retry connection when errors occurred
    /// </summary>
    public void retryOnErrors()
    {
      // A retry happens only when the socket is closed, the status is in error and the card
      // reports connected. Otherwise restartNetwork would fail the same way.
      if (m_socket == null && Status.HasErrors && (m_networkAdapter?.connected ?? false))
        restartNetwork();
    }

    /// <summary>
    /// Test seam: feed a synthetic input packet through the same path the network receive
    /// loop uses. Production code never calls this.
    /// </summary>
    public void InjectReceivedPacket(byte[] data, IPEndPoint sourceEndPoint)
    {
      if (data == null)
        throw new ArgumentNullException(nameof(data));
      if (sourceEndPoint == null)
        throw new ArgumentNullException(nameof(sourceEndPoint));
      onDataReceived(data, sourceEndPoint);
    }

    /// <summary>
    /// Generic method when data is received from the network. Check if it's an Artnet data, else discard silently
    /// </summary>
    /// <param name="data"></param>
    private void onDataReceived(byte[] data, IPEndPoint endPoint)
    {
      onDataReceived(data, endPoint, m_networkAdapter?.mac);
    }

    /// <summary>Datagrams forwarded past the receive pre-filter.</summary>
    private long m_datagramsDispatched;
    internal long DatagramsDispatchedForTests => Interlocked.Read(ref m_datagramsDispatched);

    /// <summary>
    /// Handles one received datagram: copies out only the used bytes, as the handlers may retain
    /// the packet past the call, then dispatches.
    /// </summary>
    internal void onDatagram(byte[] buffer, int received, SocketAddress from)
    {
      // Art-Dmx frames that onOutputPacket would reject are dropped here, before the per-datagram
      // array copy.
      if (isDiscardedArtDmx(buffer, received, from))
        return;

      m_datagramsDispatched++;

      // The frame only lives as long as this call; copy the used prefix once.
      onDataReceived(buffer.AsSpan(0, received).ToArray(), (IPEndPoint)s_anyEndPoint.Create(from));
    }

    /// <summary>
    /// Pre-filters a received Art-Dmx datagram so input that would be dropped anyway is discarded
    /// before any copy is made.
    /// </summary>
    private bool isDiscardedArtDmx(byte[] data, int length, SocketAddress from)
    {
      // This return keeps the tag and opcode reads inside the received length. False means "not
      // filtered", so the full path still decides.
      if (length < ARTNET_SUBSWITCH_OFFSET)
        return false;

      for (int i = 0; i < ARTNET_TAG_BYTES.Length; i++)
      {
        if (data[i] != ARTNET_TAG_BYTES[i])
          return false;
      }

      // The opcode is little-endian after the 8-byte tag. For example, bytes 0x00 0x50 give 0x5000
      // (OpOutput).
      if ((data[ARTNET_TAG_BYTES.Length + 1] << 8) + data[ARTNET_TAG_BYTES.Length] != (int)ArtNetOpCode.ARTNET_OpOutput)
        return false;

      // The same checks onOutputPacket runs, in the same order.
      DMXUniversesBuffer input = DMXInBuffer;
      if (input == null)
        return true;   // nothing to write into

      if (!AllowReceivingSameComputer && isFromMyself(from))
        return true;

      int index;
      return artDmxInputUniverse(data, length, input, out index) < 0;
    }

    /// <summary>Returns true when the source address is this server's own card and port. The
    /// IPv4 socket address holds the port in network order at bytes 2..3 and the address at
    /// bytes 4..7.</summary>
    private bool isFromMyself(SocketAddress from)
    {
      NetworkAdapter card = m_networkAdapter;
      if (card == null || from.Family != AddressFamily.InterNetwork || from.Size < 8)
        return false;

      CardAddress addr = cardAddressFor(card);
      if (!addr.IpIsCanonical)
        return false;

      // The port is in network order: bytes 0x19 0x36 give 6454.
      int fromPort = (from[2] << 8) | from[3];
      uint fromIp = ((uint)from[4] << 24) | ((uint)from[5] << 16) | ((uint)from[6] << 8) | from[7];
      return fromPort == m_port && fromIp == addr.IpValue;
    }

    /// <summary>
    /// DataReceveived implementation. Called when some data is received on the input
    /// </summary>
    private void onDataReceived(byte[] data, IPEndPoint endPoint, string localIp)
    {
      if (!isArtnetPacket(data))
        return;

      // The opcode sits low byte first, in the two bytes right after the tag.
      int opcode = (data[ARTNET_TAG_BYTES.Length + 1] << 8) + data[ARTNET_TAG_BYTES.Length];

      switch (opcode)
      {
        case (int)ArtNetOpCode.ARTNET_OpPoll:
          onPoll(data);
          break;
        case (int)ArtNetOpCode.ARTNET_OpPollReply:
          onPollReply(data, endPoint, localIp);
          break;
        case (int)ArtNetOpCode.ARTNET_OpOutput:
          onOutputPacket(data, endPoint);
          break;
        case (int)ArtNetOpCode.ARTNET_OpTodData:
        case (int)ArtNetOpCode.ARTNET_OpTodControl:
        case (int)ArtNetOpCode.ARTNET_OpRdm:
          RdmReceived?.Invoke(data, endPoint);
          break;
        default:
          break;
      }
    }

    private bool isArtnetPacket(byte[] data)
    {
      for (int a = 0; a < ARTNET_TAG_BYTES.Length; a++)
      {
        if (data[a] != ARTNET_TAG_BYTES[a])
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Returns true when a poll reply comes from this computer: its long name carries the
    /// expected prefix and its address is the server's card or one of this computer's cards.
    /// </summary>
    private bool isEndPointMyself(IPEndPoint endPoint, string longName)
    {
      if (CurNetworkAdapter == null)
        return false;

      // The long-name check is needed as well as the address check. Other software on this
      // computer answers polls from local IPs too, and its replies must still be processed.
      if (!longName.StartsWith(LONGNAME, StringComparison.Ordinal))
        return false;

      string address = endPoint.Address.ToString();
      if (address == CurNetworkAdapter.ip)
        return true;

      HashSet<string> localIps = m_localIps;
      return localIps != null && localIps.Contains(address);
    }

    /// <summary>
    /// Returns true when the source endpoint is this server's own card and port
    /// </summary>
    /// <param name="endPoint"></param>
    /// <returns></returns>
    private bool isEndPointMyself(IPEndPoint endPoint)
    {
      if (CurNetworkAdapter == null)
        return false;

      // This endpoint check compares address and port, while the poll-reply overload compares
      // address only and also accepts any local IP.
      return CurNetworkAdapter.ip == endPoint.Address.ToString() && endPoint.Port == m_port;
    }

    /// <summary>
    /// When true, the input can receive Artnet packet from the same computer that the ELM instance.
    /// The default is false.
    /// </summary>
    public bool AllowReceivingSameComputer
    {
      get { return m_allowReceivingSameComputer; }
      set { m_allowReceivingSameComputer = value; }
    }
    private bool m_allowReceivingSameComputer = false;

    // Packet from an external Artnet output has been received
    private void onOutputPacket(byte[] data, IPEndPoint endPoint)
    {
      DMXUniversesBuffer input = DMXInBuffer;
      if (input == null)
        return;

      // Dropping input when packet comes from ourself
      if (!AllowReceivingSameComputer && isEndPointMyself(endPoint))
        return;

      int dmxDataLength;
      // Computing index from the packet
      int arrayIndex = artDmxInputUniverse(data, data.Length, input, out dmxDataLength);

      // Check corresponding lengths to see if the message can be processed
      if (arrayIndex < 0)
        return;

      input.write(arrayIndex, data, ARTNET_HEADER_LENGTH, dmxDataLength);
    }

    /// <summary>
    /// The input universe an Art-Dmx packet writes, or -1 when it is out of range or too short.
    /// </summary>
    /// <param name="dmxDataLength">The packet's declared payload length; 0 denotes the rest of the packet.</param>
    private int artDmxInputUniverse(byte[] data, int length, DMXUniversesBuffer input, out int dmxDataLength)
    {
      dmxDataLength = 0;

      // A packet of exactly header length has no payload and is rejected.
      if (length <= ARTNET_HEADER_LENGTH)
        return -1;

      // Only net 0 is accepted. The input index is subnet*16 + universe. For example, byte 0x23
      // gives 2*16 + 3 = 35, and with an offset of 32 and at least 4 universes it is written to
      // slot 3.
      int universe = data[DMXPACKET_UNIVERSE_SUBNET_OFFSET] & 0x0F;
      int subnet = (data[DMXPACKET_UNIVERSE_SUBNET_OFFSET] & 0xF0) >> 4;
      int net = data[DMXPACKET_UNIVERSE_NET_OFFSET];
      int index = subnet * 16 + universe;

      // Check corresponding lengths for Net, Subnet, and Universe to see if the message can be processed
      if (net != 0 || index < InputUniverseOffset || index >= InputUniverseOffset + input.NbUniverses)
        return -1;

      int arrayIndex = index - InputUniverseOffset;
      if (arrayIndex >= input.NbUniverses)
        return -1;

      dmxDataLength = (data[16] << 8) + data[17];

      // Zero length is a full-length case
      if (dmxDataLength == 0)
        dmxDataLength = length - ARTNET_HEADER_LENGTH;

      // The packet must hold the declared payload
      if (length < ARTNET_HEADER_LENGTH + dmxDataLength)
        return -1;

      return arrayIndex;
    }

    /// <summary>
    /// Poll received from network
    /// </summary>
    private void onPoll(byte[] data)
    {
      safeSendPollReply();
    }

    /// <summary>
    /// PollReply received from network
    /// </summary>
    /// <param name="data"></param>
    /// <param name="endPoint"></param>
    private void onPollReply(byte[] data, IPEndPoint endPoint, string localNic = null)
    {
      // Anything shorter than the MAC offset is ignored. The fixed reads below go up to offset
      // 200, which stays inside that length.
      if (data.Length < (ARTNET_MAC_OFFSET))
        return;

      // Read the short name (18 bytes at offset 26) and the long name (64 bytes at offset 44).
      string shortName = extractStringFromPollReply(data, 26, 18);
      string longName = extractStringFromPollReply(data, 44, 64);

      // Checks a Primary server on the network when on backup
      if (AutomaticTakeoverMode == EAutomaticTakeoverMode.backup
        && longName.Contains(LONGNAME_PRIMARY_TAG, StringComparison.Ordinal)
        && longName.Contains(LONGNAME, StringComparison.Ordinal))
      {
        // A backup's takeover timer is refreshed from any reply tagged as primary, including one
        // from this computer, since this check runs before the self filter.
        PrimarySourceDetectedTime = DateTime.Now;
      }

      // Verify and ignore computer's own messages
      if (isEndPointMyself(endPoint, longName))
        return;

      CultureInfo enCulture = CultureInfo.InvariantCulture;
      string ip = string.Format(enCulture, "{0}.{1}.{2}.{3}", data[10], data[11], data[12], data[13]);

      // Bind index
      byte bindIndex = (data.Length > ARTNET_BINDINDEX_OFFSET) ? data[ARTNET_BINDINDEX_OFFSET] : (byte)0;

      // Net is shifted left 4 and the subswitch added. For example, net 1 and sub 2 give 18. A
      // non-zero value replaces every port's subnet below.
      int nSubSwitch = ((data[ARTNET_NETSWITCH_OFFSET] << 4) + data[ARTNET_SUBSWITCH_OFFSET]);

      ArtnetServerNode node = new ArtnetServerNode();  // The node to be filled with data

      int port = data[14] + (data[15] << 8);

      // A port field of 0 falls back to 0x1936 (6454).
      if (port == 0) port = DEFAULT_ARTNET_PORT;

      node.ip = ip;
      node.bindIndex = bindIndex;
      node.port = port;
      node.isConnected = true;
      node.lastPoolReply = DateTime.Now;
      node.shortName = shortName;
      node.longName = longName;
      node.report = extractStringFromPollReply(data, 108, 64);
      node.firmwareVersion = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.{1}", data[16], data[17]);
      node.oem = (data[ARTNET_OEM_OFFSET] << 8) | data[21];
      // The ESTA code is read low byte first, unlike the OEM code above, which is read high byte
      // first.
      node.estaCode = (ushort)(data[ARTNET_ESTA_OFFSET] | (data[25] << 8));
      node.rdmCapable = (data[ARTNET_STATUS1_OFFSET] & 0x02) != 0;

      if (data.Length >= ARTNET_MAC_OFFSET + 6)
      {
        node.macAddress = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:X}.{1:X}.{2:X}.{3:X}.{4:X}.{5:X}",
          data[ARTNET_MAC_OFFSET], data[ARTNET_MAC_OFFSET + 1], data[ARTNET_MAC_OFFSET + 2],
          data[ARTNET_MAC_OFFSET + 3], data[ARTNET_MAC_OFFSET + 4], data[ARTNET_MAC_OFFSET + 5]);
      }
      int nbStatusPorts = data[ARTNET_NBPORTS_OFFSET];
      // At most four ports are read, since the fixed port fields are four bytes wide.
      if (nbStatusPorts > ARTNET_MAX_PORTS)
        nbStatusPorts = ARTNET_MAX_PORTS;

      node.nbPorts = nbStatusPorts;

      for (int port2 = 0; port2 < ARTNET_MAX_PORTS; port2++)
      {
        int portSubnet = -1;
        int portUniverse = -1;
        bool portRdmDisabled = false;

        if (port2 < nbStatusPorts)
        {
          int subnet = (data[ARTNET_SWOUT_OFFSET + port2] & 0xF0) >> 4;
          int universe = data[ARTNET_SWOUT_OFFSET + port2] & 0x0F;

          // A non-zero net/sub switch overrides the port's subnet.
          if (nSubSwitch != 0)
            subnet = nSubSwitch;

          portSubnet = subnet;
          portUniverse = universe;

          // GoodOutputB: Art-Net RDM disabled on this port
          if (data.Length > ARTNET_GOODOUTPUTB_OFFSET + port2)
            portRdmDisabled = (data[ARTNET_GOODOUTPUTB_OFFSET + port2] & 0x80) != 0;
        }

        node.subnets[port2] = portSubnet;
        node.universes[port2] = portUniverse;
        node.rdmDisabled[port2] = portRdmDisabled;
      }

      node.style = (ArtNetServerStyle)data[200];

      StringBuilder sb = new StringBuilder();
      for (int a2 = 0; a2 < nbStatusPorts; a2++)
      {
        if (node.subnets[a2] >= 0)
        {
          if (sb.Length > 0)
            sb.Append(',');
          int universe = (node.subnets[a2] << 4) | (node.universes[a2] & 0x0F);
          sb.Append(FormattableString.Invariant($"{universe}{(node.rdmDisabled[a2] ? "~RDM" : "")}"));
        }
      }

      // Track the NIC on which this PollReply arrived (falls back to the adapter ELM is bound to).
      node.sourceNicMac = localNic ?? m_networkAdapter?.mac ?? "";

      // Universes the node subscribes to as outputs (port type bit 7).
      List<int> subscribedNets = new List<int>(nbStatusPorts);
      for (int p = 0; p < nbStatusPorts; p++)
      {
        // Only ports with bit 7 of the port type set (output) are registered as unicast
        // subscribers.
        if ((data[ARTNET_PORT_TYPE_OFFSET + p] & 0x80) != 0 && node.subnets[p] >= 0)
          subscribedNets.Add((node.subnets[p] << 4) | (node.universes[p] & 0x0F));
      }

      // Observe reports a node it had not seen yet. Only those log at Info, which keeps periodic
      // polling from flooding the log.
      bool isNew = m_subscribers.Observe(
        IPAddress.Parse(ip),
        bindIndex,
        subscribedNets,
        Environment.TickCount64);

      if (isNew)
        Log.Info(replyLogLine(ip, longName, bindIndex, nbStatusPorts, sb));
      else if (Log.MinLevel <= LogLevel.Debug)
        Log.Debug(replyLogLine(ip, longName, bindIndex, nbStatusPorts, sb));

      ArtnetNodeDetected?.Invoke(node);
    }

    private static string replyLogLine(string ip, string longName, byte bindIndex, int nbPorts, StringBuilder destinations)
    {
      return FormattableString.Invariant($"Artnet: cached remote node at {ip} ({longName}) bindIndex={bindIndex} ports={nbPorts} destinations={destinations}");
    }

    public event ArtnetNodeDetectedHandler ArtnetNodeDetected;

    public event RdmReceivedHandler RdmReceived;

    /// <summary>
    /// Extract a null-terminated ASCII string of fixed maximum length.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="offset"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    private string extractStringFromPollReply(byte[] data, int offset, int length)
    {
      int endOffset = offset + length;
      for (int it = offset; it < offset + length; it++)
      {
        // The read stops at the first NUL or at the field width, whichever comes first. The
        // fixed-width field must lie inside data.
        if (data[it] == 0)
        {
          endOffset = it;
          break;
        }
      }

      // Every name read here is returned as sent, so the primary check and the self check in
      // onPollReply see the full tagged name.
      return Encoding.ASCII.GetString(data, offset, endOffset - offset);
    }

    /// <summary>
    ///	Broadcasts a discovery message to receivers
    /// </summary>
    private void sendPoll()
    {
      byte[] data = new byte[14];
      fillArtnetHeader(data, ArtNetOpCode.ARTNET_OpPoll);

      data[10] = ARTNET_PROTOCOL_VERSION_H;
      data[11] = ARTNET_PROTOCOL_VERSION_L;
      data[DMXPACKET_SEQUENCE_OFFSET] = 0;  // Flags
      data[13] = 0;  // Diag priority

      // Send on broadcast channel
      broadcastDiscovery(data);
    }


    /// <summary>
    /// Fill common part of the artnet header fields
    /// </summary>
    /// <param name="header"></param>
    private void fillArtnetHeader(byte[] header, ArtNetOpCode opCode)
    {
      ARTNET_TAG_BYTES.CopyTo(header, 0);
      header[8] = (byte)((int)opCode & 0xFF);
      header[9] = (byte)((int)opCode >> 8);
    }

    /// <summary>
    /// Send a poll reply while recovering if an exception occurs.
    /// </summary>
    private void safeSendPollReply()
    {
      try
      {
        sendPollReply();
      }
      catch (Exception ex)
      {
        m_status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.Warning, "Error while sending a poll reply", ex);
      }
    }

    /// <summary>
    /// Marks every advertised port as not RDM-capable by setting the GoodOutputB
    /// disabled bit, so Art-Net RDM controllers do not discover or target RDM on
    /// this node.
    /// </summary>
    internal static void MarkRdmUnsupported(byte[] reply)
    {
      if (reply == null)
        return;

      for (int i = 0; i < ARTNET_GOODOUTPUTB_PORTS; i++)
      {
        int offset = ARTNET_GOODOUTPUTB_OFFSET + i;
        if (offset >= reply.Length)
          break;
        reply[offset] |= 0x80;
      }
    }

    /// <summary>
    /// Send a poll reply
    /// </summary>
    private void sendPollReply()
    {
      byte[] data = new byte[239];
      fillArtnetHeader(data, ArtNetOpCode.ARTNET_OpPollReply);

      var network = CurNetworkAdapter;
      if (network is null)
        return;

      network.ipBytes.CopyTo(data, 10);
      data[14] = (byte)(m_port & 0xFF);    // Port LO
      data[15] = (byte)(m_port >> 8);      // Port HI

      data[16] = 0;  // Artnet firmware major = 0
      data[17] = 14; // Artnet firmware minor = 14        

      data[ARTNET_NETSWITCH_OFFSET] = (byte)(InputUniverseOffset >> 8);       // Net address for 256 universes groups
      // Net takes bits 8 and up of the input offset, and the subswitch takes bits 4..7. For
      // example, offset 0x123 gives net 1 and sub 2.
      data[ARTNET_SUBSWITCH_OFFSET] = (byte)((InputUniverseOffset & 0xF0) >> 4);  // Subnet address for 16 universes groups

      data[ARTNET_OEM_OFFSET] = 0xFF;  // OEM code = unknown manufacturer (OEM HI BYTE) (OEM LO BYTE)
      data[21] = 0xFF;

      // Status 1
      data[ARTNET_STATUS1_OFFSET] = 0xF0;

      // Short name
      Encoding.ASCII.GetBytes(SHORTNAME).CopyTo(data, 26);

      // Long name, tagged with the takeover role
      string longNameVal = LONGNAME;
      if (AutomaticTakeoverMode == EAutomaticTakeoverMode.primary)
        longNameVal += LONGNAME_PRIMARY_TAG;
      else if (AutomaticTakeoverMode == EAutomaticTakeoverMode.backup)
        longNameVal += LONGNAME_BACKUP_TAG;

      Encoding.ASCII.GetBytes(longNameVal).CopyTo(data, 44);

      // Report is formatted like it can be read in ELM status
      string report = string.Format(System.Globalization.CultureInfo.InvariantCulture, "#0001 [0000] ELM up (V.{0})", InputUniverseOffset);
      // Add status in info if needed
      if (m_status.HasErrors)
        report += " - ERROR!";
      if (m_status.HasWarnings)
        report += " - WARNING!";
      Encoding.ASCII.GetBytes(report).CopyTo(data, 108);

      data[172] = 0;    // Nb ports Hi

      // Port types
      data[ARTNET_PORT_TYPE_OFFSET] = 0x45;
      data[ARTNET_PORT_TYPE_OFFSET + 1] = 0x45;
      data[ARTNET_PORT_TYPE_OFFSET + 2] = 0x45;
      data[ARTNET_PORT_TYPE_OFFSET + 3] = 0x45;

      int nbPorts = 0;

      // Input cases
      if (m_registeredInputConsumers.Count > 0)  // Disabled when no consumer
      {
        nbPorts++;
        byte baseUniverse = (byte)(InputUniverseOffset & 0xFF);
        data[ARTNET_SWOUT_OFFSET] = data[ARTNET_SWIN_OFFSET] = baseUniverse;
      }

      data[ARTNET_NBPORTS_OFFSET] = (byte)nbPorts;

      MarkRdmUnsupported(data);

      // Implements extended value as shown by chamsys MQ500
      data[200] = (byte)ArtNetServerStyle.ARTNET_SERVER;

      // macAddress
      network.macBytes.CopyTo(data, ARTNET_MAC_OFFSET);

      broadcastDiscovery(data);
    }

    /// <summary>
    /// Sends a raw data buffer to the broadcast address and port
    /// </summary>
    /// <param name="data"></param>
    private void broadcast(byte[] data)
    {
      // Snapshot the client reference so a close from stop() between the null-check and the call can't NRE.
      var sock = m_socket;
      if (sock != null)
        sock.Client.SendTo(data, data.Length, SocketFlags.None,
          new IPEndPoint(m_artnetBroadcastIp, m_port));
    }

    /// <summary>
    /// Sends a discovery packet on the server's card and on each extra discovery card.
    /// </summary>
    private void broadcastDiscovery(byte[] data)
    {
      // Snapshot so the client referenced by m_socket can't become null.
      UdpClient client = m_socket;
      if (client == null)
        return;

      foreach (IPAddress target in DiscoveryBroadcastTargets(m_artnetBroadcastIp))
      {
        try
        {
          client.Client.SendTo(data, data.Length, SocketFlags.None,
            new IPEndPoint(target, m_port));
        }
        catch (Exception ex)
        {
          // If a send fails, log it but continue with the other targets
          Log.Warn($"Artnet PollReply/Discovery send to {target} failed: {ex.Message}");
        }
      }

      broadcastDiscoveryOnExtraNics(data);
    }

    /// <summary>
    /// The same Poll/PollReply on each selected NIC that is not the server's own card. Does
    /// nothing when no extra card is selected.
    /// </summary>
    private void broadcastDiscoveryOnExtraNics(byte[] data)
    {
      var adapters = m_discoveryNics;
      if (adapters == null || adapters.Count == 0)
        return;

      string own = m_networkAdapter?.mac;
      foreach (NetworkAdapter adapter in adapters)
      {
        // The own card is skipped here because broadcastDiscovery has already sent on it through
        // m_socket.
        if (adapter == null || string.IsNullOrEmpty(adapter.mac)
          || string.Equals(adapter.mac, own, StringComparison.OrdinalIgnoreCase))
          continue;

        NicSendChannels.Channel channel = m_nicSend.select(adapter.mac);
        if (channel == null)
          continue;

        foreach (IPAddress target in DiscoveryBroadcastTargets(channel.BroadcastIp))
        {
          try
          {
            channel.Socket.Send(data, data.Length, new IPEndPoint(target, m_port));
          }
          catch (Exception ex)
          {
            Log.Warn($"Artnet discovery on {adapter.ip} to {target} failed: {ex.Message}");
          }
        }
      }
    }

    /// <summary>
    /// Replaces the extra cards the discovery Poll and PollReply are sent on. The server's own card
    /// always takes part, so an empty list restores the single-card path.
    /// </summary>
    public void setDiscoverySendAdapters(IEnumerable<NetworkAdapter> adapters)
    {
      m_discoveryNics = adapters == null ? null : new List<NetworkAdapter>(adapters);
    }

    /// <summary>
    /// Where discovery is sent: the card's broadcast address plus the limited broadcast.
    /// </summary>
    internal static IReadOnlyList<IPAddress> DiscoveryBroadcastTargets(IPAddress broadcastIp)
    {
      if (broadcastIp == null || broadcastIp.Equals(IPAddress.Broadcast))
        return new[] { IPAddress.Broadcast };
      return new[] { broadcastIp, IPAddress.Broadcast };
    }

    /// <summary>
    /// Fired when ELM sends Art-RDM / Art-TodRequest / Art-TodControl unicast to a target node.
    /// Argument is the outgoing packet and the destination endpoint.
    /// </summary>
    public event RdmSentHandler RdmSent;

    public void SendRdm(byte[] artRdmPacket, System.Net.IPEndPoint target, string sourceNicMac = null)
    {
      sendArtnetUnicast(artRdmPacket, target, sourceNicMac);
    }

    /// <summary>Art-TodRequest: ask a node for its Table of Devices.</summary>
    public void SendTodRequest(byte[] artTodRequestPacket, System.Net.IPEndPoint target, string sourceNicMac = null)
    {
      sendArtnetUnicast(artTodRequestPacket, target, sourceNicMac);
    }

    /// <summary>Art-TodControl: ask a node to flush its discovered-device list before a fresh discovery.</summary>
    public void SendTodControl(byte[] artTodControlPacket, System.Net.IPEndPoint target, string sourceNicMac = null)
    {
      sendArtnetUnicast(artTodControlPacket, target, sourceNicMac);
    }

    // Sends through the socket of the NIC given by the caller, falling back to the server's
    // own socket when unknown or unavailable. Observers are raised before the send; a send
    // failure is reported on Warning status but never propagates to the caller.
    private void sendArtnetUnicast(byte[] data, System.Net.IPEndPoint target, string sourceNicMac = null)
    {
      if (data == null || target == null)
        return;
      try
      {
        // Observers run before the send. An observer exception becomes a warning and does not stop
        // the packet.
        RdmSent?.Invoke(data, target);
      }
      catch (Exception ex)
      {
        m_status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.Warning, "Art-Net send aborted by observer", ex);
      }

      UdpClient socket = m_socket;
      if (!string.IsNullOrEmpty(sourceNicMac))
      {
        // A MAC matching the own card, or a MAC without an open channel, keeps the server's own
        // socket.
        if (m_networkAdapter == null || !string.Equals(sourceNicMac, m_networkAdapter.mac, StringComparison.OrdinalIgnoreCase))
        {
          NicSendChannels.Channel chan = m_nicSend.select(sourceNicMac);
          if (chan?.Socket != null)
            socket = chan.Socket;
        }
      }

      // The opcode is read only for logging. Packets shorter than 10 bytes log 0.
      int opcode = data.Length >= 10 ? (data[8] | (data[9] << 8)) : 0;

      if (socket == null)
      {
        Log.Info($"Art-Net: socket closed, dropped packet opcode=0x{opcode:X4} target={target}");
        return;
      }

      try
      {
        socket.Client.SendTo(data, data.Length, SocketFlags.None, target);
        if (opcode == (int)ArtNetOpCode.ARTNET_OpTodControl)
          Log.Info($"Art-Net: sent ArtTodControl to {target} ({data.Length}B)");
        else if (opcode == (int)ArtNetOpCode.ARTNET_OpTodRequest)
          Log.Info($"Art-Net: sent ArtTodRequest to {target} ({data.Length}B)");
        else if (Log.VerboseRdm)
          Log.Debug($"Art-Net: sent ArtRDM packet 0x{opcode:X4} to {target} ({data.Length}B)");
      }
      catch (Exception ex)
      {
        Log.Info($"Art-Net: send of opcode 0x{opcode:X4} to {target} failed: {ex.Message}");
        m_status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.Warning, "Art-Net RDM send failed", ex);
      }
    }

    /// <summary>
    /// Builds the Art-Sync packet
    /// </summary>
    private void createArtSyncPacket()
    {
      m_artSyncPacket = new byte[14];
      fillArtnetHeader(m_artSyncPacket, ArtNetOpCode.ARTNET_OpSync);
      m_artSyncPacket[10] = ARTNET_PROTOCOL_VERSION_H;
      m_artSyncPacket[11] = ARTNET_PROTOCOL_VERSION_L;
      m_artSyncPacket[DMXPACKET_SEQUENCE_OFFSET] = 0;
      m_artSyncPacket[13] = 0;
    }

    // One owned send channel per selectable NIC.
    private readonly ELM.Model.Output.NicSendChannels m_nicSend = new ELM.Model.Output.NicSendChannels("Art-Net", 93388800);
  }
}
