/*
 * Keeps one universe buffer and one address config per universe for each of Art-Net, sACN, KiNet
 * v1 and KiNet v2, and owns the protocol servers, the LED channel writers and the packet
 * transport. Each frame, beforeUpdatingDMXBuffers opens a transport frame and evaluate closes it.
 * In between, buffers are taken from universeBuffersFor and filled through the writer LEDWriterFor
 * picks. evaluate applies blackout and locate overrides, counts universes in use, queues the dirty
 * or forced ones on their routes and asks for one sync per card that carried data. The transport
 * then calls back through IPacketSource to build and send each datagram. Any IP or inherit change
 * recomputes that protocol's whole ComputedIP chain, except while load or resetProjectDefaults
 * hold m_isLoadingConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ELM.Model.Artnet;
using ELM.Model.ACN;
using ELM.Model.KiNet;
using ELM.Model.Output.Transport;
using ELM.Model.Rendering;

namespace ELM.Model.Output
{
  /// <summary>
  /// Holds 512 (or the count given) universe buffers and address configs each for Art-Net, sACN, KiNet v1 and KiNet
  /// v2. The config and buffer at the same index belong to the same universe.
  /// </summary>
  public class OutputManager : ILicenceOutputTarget, IPacketSource
  {
    /// <summary>
    /// Address settings for one universe of one protocol. Each setter raises its event only when
    /// the stored value really changes. Universe is the zero-based index shared with the matching
    /// buffer.
    /// </summary>
    public class UniverseOutputConfig
    {
      /// <summary>
      /// Port a new config starts with, the value loadOutputConfig and resetProjectDefaults reset
      /// to, and the value KiNet configs are compared against before being saved.
      /// </summary>
      public const byte DEFAULT_PORT = 1;

      /// <summary>
      /// The card (MAC) this universe leaves by; null sends it by its server's own card.
      /// </summary>
      public string NicName;

      public StripFixture.EDMXUniverseType UniverseType;
      /// <summary>
      /// Builds and routes this universe's packets. The ComputedIP setter reads its
      /// DefaultOutputIP, so it must be set before ComputedIP is first assigned, as createConfig
      /// does.
      /// </summary>
      public OutputServer Server;
      public int Universe;
      
      private byte port = DEFAULT_PORT;
      /// <summary>
      /// Changing the port raises PortChanged only; unlike IP, it does not make OutputManager
      /// recompute addresses.
      /// </summary>
      public byte Port
      {
        get
        {
          return port;
        }
        set
        {
          if(port == value)
          {
            return;
          }

          port = value;

          if(PortChanged != null)
            PortChanged(this);
        }
      }
      public delegate void PortChangedHandler(UniverseOutputConfig config);
      public event PortChangedHandler PortChanged;

      private String ip = "";

      public String IP
      {
        set
        {
          value = value.Trim();

          if (ip == value)
          {
            return;
          }

          ip = value;
          // Assigning through the property raises SameAsPrecendentChanged when the flag flips. Its
          // setter does not clear ip here, because ip is only cleared when the flag turns on and
          // ip is non-empty, which this line never produces.
          SameAsPrecendent = ip == "";

          if (IPChanged != null)
            IPChanged(this);
        }
        get
        {
          return ip;
        }
      }
      public delegate void IPChangedHandler(UniverseOutputConfig config);
      public event IPChangedHandler IPChanged;

      private String computedIp = "";
      /// <summary>
      /// Receives the address updateOutputConfigs derived. An empty value, or one equal to the
      /// server's default output IP, is stored as "" with IPAddress.None, meaning "use the server's
      /// default". An unparsable string sets a status error, which makes evaluateOutputServer skip
      /// the universe. The change check runs before that normalisation, so assigning the default IP
      /// while "" is stored still raises the event.
      /// </summary>
      public String ComputedIP
      {
        set
        {
          if (computedIp == value)
          {
            return;
          }

          computedIp = value;

          if (computedIp == "" || computedIp == Server.DefaultOutputIP)
          {
            computedIp = "";
            computedIpAddress = System.Net.IPAddress.None;
            Status.clear();
          }
          else if(!System.Net.IPAddress.TryParse(computedIp, out computedIpAddress))
          {
            computedIpAddress = System.Net.IPAddress.None;
            // The shown number adds both server offsets to the zero-based index; index 4 with
            // offsets 1 and 0 reads "Universe 005", padded to three digits.
            Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.InTask, String.Format("Universe {0:000} invalid IP address {1}", Universe  + Server.FirstUniverseDisplayOffset + Server.FirstOutputUniverseOffset,  computedIp), "");
          }
          else
          {
            Status.clear();
          }

          if (ComputedIPChanged != null)
            ComputedIPChanged(this);
        }
        get
        {
          return computedIp;
        }
      }

      
      /// <summary>
      /// Stays IPAddress.None until a parsable explicit address is computed.
      /// </summary>
      private System.Net.IPAddress computedIpAddress = System.Net.IPAddress.None;
      public System.Net.IPAddress ComputedIPAddress
      {
        get
        {
          return computedIpAddress;
        }
      }

      public delegate void ComputedIPChangedHandler(UniverseOutputConfig config);
      public event ComputedIPChangedHandler ComputedIPChanged;

      
      private bool sameAsPrecedent = true;
      /// <summary>
      /// Inheriting means taking the computed address of the universe just before this one.
      /// </summary>
      public bool SameAsPrecendent
      {
        get
        {
          // KiNet does not support same as precedent
          return !isKiNet(UniverseType) && sameAsPrecedent;
        }
        // Turning inheritance on drops any explicit IP. The field is written directly, so the IP
        // setter does not run and set this flag again. Turning it off keeps whatever IP is stored.
        set
        {
          if (sameAsPrecedent == value)
          {
            return;
          }

          sameAsPrecedent = value;

          if (sameAsPrecedent && ip != "")
          {
            ip = "";
            if (IPChanged != null)
              IPChanged(this);
          }

          if (SameAsPrecendentChanged != null)
            SameAsPrecendentChanged(this);
        }
      }

      /// <summary>
      /// createConfig parents this to the server's status, so a universe's error or warning also
      /// shows under its server.
      /// </summary>
      private SubsystemStatus m_status = new SubsystemStatus();
      public SubsystemStatus Status
      {
        get
        {
          return m_status;
        }
      }

      public delegate void SameAsPrecendentChangedHandler(UniverseOutputConfig config);
      public event SameAsPrecendentChangedHandler SameAsPrecendentChanged;

      private bool m_isOverLicenceCap;
      /// <summary>
      /// Set while the licence cap keeps this universe dark.
      /// </summary>
      public bool IsOverLicenceCap
      {
        get
        {
          return m_isOverLicenceCap;
        }
        set
        {
          if (m_isOverLicenceCap == value)
          {
            return;
          }

          m_isOverLicenceCap = value;

          if (OverLicenceCapChanged != null)
            OverLicenceCapChanged(this);
        }
      }
      public delegate void OverLicenceCapChangedHandler(UniverseOutputConfig config);
      public event OverLicenceCapChangedHandler OverLicenceCapChanged;
    }

    /// <summary>
    /// Plain KiNet from older files is the version 2 (PortOut) protocol.
    /// </summary>
    private static bool isKiNet(StripFixture.EDMXUniverseType type)
    {
      // Used wherever KiNet universes follow their own rules: they never inherit and are saved by
      // port and IP.
      return type == StripFixture.EDMXUniverseType.KiNet || type == StripFixture.EDMXUniverseType.KiNetV1 || type == StripFixture.EDMXUniverseType.KiNetV2;
    }

    /// <summary>
    /// While true, updateOutputConfigs does nothing. A bulk load can then set many IPs without
    /// recomputing the chain after each one; the chain is rebuilt once the flag is cleared.
    /// </summary>
    private bool m_isLoadingConfig = false;
    /// <summary>
    /// Count from the last evaluate, over all four protocols.
    /// </summary>
    private int m_nbUsedUniverses = 0;

    /// <summary>
    /// A backup server takes over once no primary has answered for this long.
    /// </summary>
    private const int AUTOMATIC_TAKEOVER_DELAY_MS = 3000;

    /// <summary>
    /// Root of this subsystem's status tree: both managers and the shared KiNet status are parented
    /// to it in the constructor.
    /// </summary>
    private SubsystemStatus m_status = new SubsystemStatus();
    public SubsystemStatus Status
    {
      get
      {
        return m_status;
      }
    }

    /// <summary>
    /// Parallel to the buffer arrays declared further down: index i in either array is universe i
    /// of that protocol. m_kinetOutputConfig holds KiNet v2.
    /// </summary>
    private UniverseOutputConfig[] m_artnetOutputConfig;
    private UniverseOutputConfig[] m_sAcnOutputConfig;
    private UniverseOutputConfig[] m_kinetOutputConfig;
    private UniverseOutputConfig[] m_kinetV1OutputConfig;

    /// <summary>
    /// Channel writers per LED type, 8-bit here and 16-bit below. LEDWriterFor indexes them
    /// directly, so a type missing from a map throws KeyNotFoundException.
    /// </summary>
    private Dictionary<StripFixture.ELEDType, LEDWriter>  m_ledWriters = new Dictionary<StripFixture.ELEDType,LEDWriter>();
    private Dictionary<StripFixture.ELEDType, LEDWriter>  m_ledWriters16 = new Dictionary<StripFixture.ELEDType,LEDWriter>();

    /// <summary>
    /// Receive-side buffer handed to both the Art-Net and the sACN manager, separate from the
    /// output buffers.
    /// </summary>
    private DMXUniversesBuffer m_dmxInputUniversesBuffer;

    private bool m_sendArtSync;
    private bool m_sendACNSync;
    /// <summary>
    /// Starts on, matching the default load uses when the attribute is missing.
    /// </summary>
    private bool m_optimizeACNFrames = true;

    private ArtnetManager m_artnetManager;

    private ACNManager m_acnManager;

    private KiNetServer m_kinetServer;

    private KiNetV1Server m_kinetV1Server;

    /// <summary>
    /// Both KiNet servers report here, so the KiNet monitors show either one's trouble.
    /// </summary>
    private SubsystemStatus m_kinetStatus = new SubsystemStatus();

    private NetworkAdapterManager m_networkManager;

    /// <summary>
    /// Replaced by stopStress, so code must reach it through the field rather than keep a
    /// reference.
    /// </summary>
    private OutputTransport m_transport = new OutputTransport();

    /// <param name="universes">Universes per protocol; the benchmarks ask for more than the 512 of a project.</param>
    public OutputManager(NetworkAdapterManager networkManager, int universes = 512)
    {
      // All eight arrays get the same length, which the index pairing relies on.
      m_networkManager = networkManager;
      m_artnetOutputConfig = new UniverseOutputConfig[universes];
      m_sAcnOutputConfig = new UniverseOutputConfig[universes];
      m_kinetOutputConfig = new UniverseOutputConfig[universes];
      m_kinetV1OutputConfig = new UniverseOutputConfig[universes];

      m_dmxInputUniversesBuffer = new DMXUniversesBuffer(16);

      m_artnetBuffers = new UniverseBuffer[universes];
      m_sAcnBuffers = new UniverseBuffer[universes];
      m_kinetBuffers = new UniverseBuffer[universes];
      m_kinetV1Buffers = new UniverseBuffer[universes];

      m_artnetManager = new ArtnetManager(m_dmxInputUniversesBuffer);
      m_artnetManager.Status.Parent = Status;

      m_acnManager = new ACNManager(m_dmxInputUniversesBuffer);
      m_acnManager.Status.Parent = Status;

      m_kinetStatus.Parent = Status;
      m_kinetServer = new KiNetServer();
      m_kinetServer.Status.Parent = m_kinetStatus;
      m_kinetV1Server = new KiNetV1Server();
      m_kinetV1Server.Status.Parent = m_kinetStatus;

      for (int i = 0; i < universes; i++)
      {
        // Each Art-Net buffer carries its own universe in its header: with an output offset of 1,
        // index 0 is stamped as universe 1.
        byte[] artnetHeader = m_artnetManager.OutputServer.generateOutputHeader();
        m_artnetManager.OutputServer.setOutputHeaderUniverse(artnetHeader, i + m_artnetManager.OutputServer.FirstOutputUniverseOffset);
        m_artnetBuffers[i] = new UniverseBuffer(artnetHeader);
        // sACN buffers start with a one-byte header (the DMX start code), while Art-Net and KiNet
        // buffers start with the header their server generates.
        m_sAcnBuffers[i] = new UniverseBuffer(new byte[1]);
        m_kinetBuffers[i] = new UniverseBuffer(m_kinetServer.generateOutputHeader());
        m_kinetV1Buffers[i] = new UniverseBuffer(m_kinetV1Server.generateOutputHeader());

        // Art-Net and sACN configs start inheriting, so universe 0 with an empty IP gives every
        // universe the server's default address until one is set.
        m_artnetOutputConfig[i] = createConfig(StripFixture.EDMXUniverseType.ArtNet, m_artnetManager.OutputServer, i);
        m_sAcnOutputConfig[i] = createConfig(StripFixture.EDMXUniverseType.sACN, m_acnManager.OutputServer, i);
        m_kinetOutputConfig[i] = createConfig(StripFixture.EDMXUniverseType.KiNetV2, m_kinetServer, i);
        m_kinetV1OutputConfig[i] = createConfig(StripFixture.EDMXUniverseType.KiNetV1, m_kinetV1Server, i);
      }

      m_ledWriters.Add(StripFixture.ELEDType.RGB, new RGBLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.RBG, new RBGLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.GRB, new GRBLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.GBR, new GBRLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.BRG, new BRGLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.BGR, new BGRLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.RGBW, new RGBWLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.RGBWmax, new RGBWmaxLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.RBGW, new RBGWLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.GRBW, new GRBWLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.WRGB, new WRGBLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.WBGR, new WBGRLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.RGBA, new RGBALEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.RGBWA, new RGBWALEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.RGBAW, new RGBAWLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.White, new WhiteLEDWriter());
      // The single-colour whites and the legacy two-emitter types take their channels in the
      // component order LedTypeTable gives them.
      m_ledWriters.Add(StripFixture.ELEDType.WhiteCool, new WhiteBlueLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.WhiteNeutral, new WhiteGreenLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.WhiteWarm, new WhiteRedLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.WWA, new BGRLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.WAW, new BRGLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.AWW, new RGBLEDWriter());

      // The 16-bit map repeats the 8-bit one type for type, including the reuse of channel-order
      // writers for the legacy two-emitter types.
      m_ledWriters16.Add(StripFixture.ELEDType.RGB, new RGB16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.RBG, new RBG16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.GRB, new GRB16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.GBR, new GBR16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.BRG, new BRG16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.BGR, new BGR16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.RGBW, new RGBW16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.RGBWmax, new RGBWmax16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.RBGW, new RBGW16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.GRBW, new GRBW16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.WRGB, new WRGB16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.WBGR, new WBGR16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.RGBA, new RGBA16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.RGBWA, new RGBWA16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.RGBAW, new RGBAW16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.White, new White16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.WhiteCool, new WhiteBlue16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.WhiteNeutral, new WhiteGreen16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.WhiteWarm, new WhiteRed16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.WWA, new BGR16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.WAW, new BRG16LEDWriter());
      m_ledWriters16.Add(StripFixture.ELEDType.AWW, new RGB16LEDWriter());
    }

    /// <summary>
    /// SameAsPrecendent is already true on a new config, so this assignment raises nothing. The
    /// handlers are attached after it, and only IP and inherit changes are hooked, not port,
    /// computed IP or cap changes.
    /// </summary>
    private UniverseOutputConfig createConfig(StripFixture.EDMXUniverseType type, OutputServer server, int universe)
    {
      UniverseOutputConfig config = new UniverseOutputConfig();
      config.UniverseType = type;
      config.Server = server;
      config.Universe = universe;
      config.SameAsPrecendent = true;
      config.SameAsPrecendentChanged += new UniverseOutputConfig.SameAsPrecendentChangedHandler(outputConfig_SameAsPrecendentChanged);
      config.Status.Parent = server.Status;
      config.IPChanged += new UniverseOutputConfig.IPChangedHandler(outputConfig_IPChanged);
      return config;
    }

    public DMXUniversesBuffer DMXUniversesBuffer
    {
      get
      {
        return m_dmxInputUniversesBuffer;
      }
    }

    #region - config -

    /// <summary>
    /// Writes each server's own settings under a "config" child of a per-protocol node;
    /// loadPreferences reads back the same layout.
    /// </summary>
    public void savePreferences(XmlNode node)
    {
      XmlNode artnetNode = XmlHelpers.createChild(node, "artnet");
      m_artnetManager.savePreferences(XmlHelpers.createChild(artnetNode, "config"));

      XmlNode sAcnNode = XmlHelpers.createChild(node, "sAcn");
      m_acnManager.savePreferences(XmlHelpers.createChild(sAcnNode, "config"));

      XmlNode kinetNode = XmlHelpers.createChild(node, "kinet");
      m_kinetServer.savePreferences(XmlHelpers.createChild(kinetNode, "config"));

      XmlNode kinetV1Node = XmlHelpers.createChild(node, "kinetV1");
      m_kinetV1Server.savePreferences(XmlHelpers.createChild(kinetV1Node, "config"));
    }

    /// <summary>
    /// The Art-Net and sACN sections are required. The KiNet ones are optional, so a file without
    /// them loads and leaves those servers' settings untouched.
    /// </summary>
    public void loadPreferences(XmlNode node)
    {
      XmlNode artnetNode = XmlHelpers.getMandatoryChild(node, "artnet");
      m_artnetManager.loadPreferences(XmlHelpers.getMandatoryChild(artnetNode, "config"));

      XmlNode sAcnNode = XmlHelpers.getMandatoryChild(node, "sAcn");
      m_acnManager.loadPreferences(XmlHelpers.getMandatoryChild(sAcnNode, "config"));

      XmlNode kinetNode = XmlHelpers.getOptionalChild(node, "kinet");
      if (kinetNode != null)
      {
        m_kinetServer.loadPreferences(XmlHelpers.getMandatoryChild(kinetNode, "config"));
      }
      XmlNode kinetV1Node = XmlHelpers.getOptionalChild(node, "kinetV1");
      if (kinetV1Node != null)
      {
        m_kinetV1Server.loadPreferences(XmlHelpers.getMandatoryChild(kinetV1Node, "config"));
      }
    }

    /// <summary>
    /// Writes the project's universe addresses and protocol options. KiNet v2 is saved under
    /// "kinet" and v1 under "kinetV1", the same names load looks for.
    /// </summary>
    public void save(XmlNode node)
    {
      XmlNode artnetNode = XmlHelpers.createChild(node, "artnet");
      saveOutputConfig(m_artnetOutputConfig, XmlHelpers.createChild(artnetNode, "universes"));
      XmlHelpers.setAttribute(artnetNode, "sendPartialFrames", m_artnetManager.OutputServer.SendPartialFrames);
      XmlHelpers.setAttribute(artnetNode, "sendArtSync", m_sendArtSync);
      XmlHelpers.setAttribute(artnetNode, "automaticUnicast", ArtNetAutomaticUnicast);

      XmlNode sAcnNode = XmlHelpers.createChild(node, "sAcn");
      saveOutputConfig(m_sAcnOutputConfig, XmlHelpers.createChild(sAcnNode, "universes"));
      XmlHelpers.setAttribute(sAcnNode, "outputUniverseOffset", m_acnManager.OutputServer.OutputUniverseOffset);
      XmlHelpers.setAttribute(sAcnNode, "sendSync", m_sendACNSync);
      XmlHelpers.setAttribute(sAcnNode, "optimizeFrames", m_optimizeACNFrames);

      XmlNode kinetNode = XmlHelpers.createChild(node, "kinet");
      saveOutputConfig(m_kinetOutputConfig, XmlHelpers.createChild(kinetNode, "universes"));

      XmlNode kinetV1Node = XmlHelpers.createChild(node, "kinetV1");
      saveOutputConfig(m_kinetV1OutputConfig, XmlHelpers.createChild(kinetV1Node, "universes"));
    }

    /// <summary>
    /// The flag is raised before any IP is assigned, so the many IP events from loadOutputConfig
    /// leave the chains alone. It is cleared before the four recomputes, which would otherwise
    /// return at once. A missing KiNet section leaves those configs as they were, not reset.
    /// </summary>
    public void load(XmlNode node)
    {
      m_isLoadingConfig = true;

      XmlNode artnetNode = XmlHelpers.getMandatoryChild(node, "artnet");
      loadOutputConfig(m_artnetOutputConfig, XmlHelpers.getMandatoryChild(artnetNode, "universes"));
      m_artnetManager.OutputServer.SendPartialFrames = XmlHelpers.getOptionalAttributeAsBool(artnetNode, "sendPartialFrames", false);
      SendArtSync =  XmlHelpers.getOptionalAttributeAsBool(artnetNode, "sendArtSync", false);
      ArtNetAutomaticUnicast = XmlHelpers.getOptionalAttributeAsBool(artnetNode, "automaticUnicast", false);

      XmlNode sAcnNode = XmlHelpers.getMandatoryChild(node, "sAcn");
      loadOutputConfig(m_sAcnOutputConfig, XmlHelpers.getMandatoryChild(sAcnNode, "universes"));
      // A file without the attribute keeps the server's current offset rather than a fixed
      // default.
      m_acnManager.OutputServer.OutputUniverseOffset = XmlHelpers.getOptionalAttributeAsInt(sAcnNode, "outputUniverseOffset", m_acnManager.OutputServer.OutputUniverseOffset);
      SendACNSync = XmlHelpers.getOptionalAttributeAsBool(sAcnNode, "sendSync", false);
      OptimizeACNFrames = XmlHelpers.getOptionalAttributeAsBool(sAcnNode, "optimizeFrames", true);

      XmlNode kinetNode = XmlHelpers.getOptionalChild(node, "kinet");
      if (kinetNode != null)
      {
        loadOutputConfig(m_kinetOutputConfig, XmlHelpers.getMandatoryChild(kinetNode, "universes"));
      }
      XmlNode kinetV1Node = XmlHelpers.getOptionalChild(node, "kinetV1");
      if (kinetV1Node != null)
      {
        loadOutputConfig(m_kinetV1OutputConfig, XmlHelpers.getMandatoryChild(kinetV1Node, "universes"));
      }

      m_isLoadingConfig = false;

      updateOutputConfigs(m_artnetOutputConfig);
      updateOutputConfigs(m_sAcnOutputConfig);
      updateOutputConfigs(m_kinetOutputConfig);
      updateOutputConfigs(m_kinetV1OutputConfig);
    }

    /// <summary>
    /// A new project starts with every universe inheriting on the default card and the project
    /// options off, as a project file without them loads.
    /// </summary>
    public void resetProjectDefaults()
    {
      m_isLoadingConfig = true;
      // Setting SameAsPrecendent true already empties IP and raises IPChanged, which the raised
      // flag keeps from recomputing; the IP line after it then changes nothing.
      foreach (UniverseOutputConfig[] configs in new[] { m_artnetOutputConfig, m_sAcnOutputConfig, m_kinetOutputConfig, m_kinetV1OutputConfig })
      {
        foreach (UniverseOutputConfig c in configs)
        {
          c.SameAsPrecendent = true;
          c.IP = "";
          c.Port = UniverseOutputConfig.DEFAULT_PORT;
          c.NicName = null;
        }
      }
      m_artnetManager.OutputServer.SendPartialFrames = false;
      SendArtSync = false;
      ArtNetAutomaticUnicast = false;
      // Written straight to the server, so no change event is raised for it.
      m_acnManager.OutputServer.OutputUniverseOffset = 0;
      SendACNSync = false;
      OptimizeACNFrames = true;
      m_isLoadingConfig = false;

      updateOutputConfigs(m_artnetOutputConfig);
      updateOutputConfigs(m_sAcnOutputConfig);
      updateOutputConfigs(m_kinetOutputConfig);
      updateOutputConfigs(m_kinetV1OutputConfig);
    }

    /// <summary>
    /// An inheriting Art-Net or sACN universe bound to a card is saved with IP "" plus its nic,
    /// which load reads back as still inheriting.
    /// </summary>
    private void saveOutputConfig(UniverseOutputConfig[] config, XmlNode node)
    {
      foreach (UniverseOutputConfig c in config)
      {
        // KiNet never inherits, so it saves only universes whose port or IP differ from the
        // defaults. The other protocols save only universes that do not inherit or leave by their
        // own card.
        XmlNode subNode = null;
        if (isKiNet(c.UniverseType))
        {
          if(c.Port != UniverseOutputConfig.DEFAULT_PORT || c.IP != String.Empty)
          { 
            subNode = XmlHelpers.createChild(node, "universe");
            XmlHelpers.setAttribute(subNode, "id", c.Universe);
            XmlHelpers.setAttribute(subNode, "IP", c.IP);
            XmlHelpers.setAttribute(subNode, "port", (int)c.Port);
          }
        }
        else if(!c.SameAsPrecendent || !String.IsNullOrEmpty(c.NicName))
        {
          subNode = XmlHelpers.createChild(node, "universe");
          XmlHelpers.setAttribute(subNode, "id", c.Universe);
          XmlHelpers.setAttribute(subNode, "IP", c.IP);
        }
        // The nic attribute rides only on a node created above; a KiNet universe with default port
        // and IP writes no node at all.
        if (subNode != null && !String.IsNullOrEmpty(c.NicName))
        {
          XmlHelpers.setAttribute(subNode, "nic", c.NicName);
        }
      }
    }

    /// <summary>
    /// Writes through the IP setter, so a non-empty IP from the file also turns inheritance off.
    /// Resetting SameAsPrecendent clears the ip field even for KiNet, whose getter always reads
    /// false but whose setter still works on the field.
    /// </summary>
    private void loadOutputConfig(UniverseOutputConfig[] config, XmlNode node)
    {
      foreach(UniverseOutputConfig c in config)
      {
        // Everything is reset to inherit first, so universes absent from the file lose any earlier
        // explicit address and port. Ids at or beyond the list size are ignored.
        c.SameAsPrecendent = true;
        c.Port = UniverseOutputConfig.DEFAULT_PORT;
        c.NicName = null;
      }

      foreach (XmlNode nodeU in node.ChildNodes)
      {
        if (nodeU.Name == "universe")
        {
          int id = XmlHelpers.getMandatoryAttributeAsInt(nodeU, "id");
          String ip = XmlHelpers.getMandatoryAttributeAsString(nodeU, "IP");
          // A missing port reads as 1. The cast to byte wraps larger values, so 257 becomes 1.
          byte port = (byte)XmlHelpers.getOptionalAttributeAsInt(nodeU, "port", 1);
          String nic = XmlHelpers.getOptionalAttributeAsString(nodeU, "nic", "");
          if (config.Length > id)
          {
            config[id].IP = ip;
            config[id].Port = port;
            config[id].NicName = nic == "" ? null : nic;
          }
        }
      }
    }
    
    /// <summary>
    /// A single IP change can alter every later inheriting universe, so the whole array for that
    /// protocol is recomputed.
    /// </summary>
    private void outputConfig_IPChanged(UniverseOutputConfig config)
    {
      updateOutputConfigs(universesConfigFor(config.UniverseType));
    }

    private void outputConfig_SameAsPrecendentChanged(UniverseOutputConfig config)
    {
      updateOutputConfigs(universesConfigFor(config.UniverseType));
    }

    private void updateOutputConfigs(UniverseOutputConfig[] outputConfig)
    {
      if (m_isLoadingConfig)
        return;

      string lastIP = outputConfig.First().IP.Trim().ToLower();
      foreach (UniverseOutputConfig c in outputConfig)
      {
        if (c.SameAsPrecendent)
        {
          c.ComputedIP = lastIP;
        }
        else
        {
          c.ComputedIP = c.IP.Trim().ToLower();
        }
        // Carries the normalised value, so after a universe whose address equals the server
        // default, the next inheriting ones get "" too.
        lastIP = c.ComputedIP;
      }
    }

    #endregion

    #region - Transmissions -

    /// <summary>
    /// Each server receives the same adapter list; stop shuts them down in the same order.
    /// </summary>
    public void start(List<NetworkAdapter> adapters)
    {
      m_artnetManager.start(adapters);
      m_acnManager.start(adapters);
      m_kinetServer.start(adapters);
      m_kinetV1Server.start(adapters);
    }

    public void stop()
    {
      m_artnetManager.stop();
      m_acnManager.stop();
      m_kinetServer.stop();
      m_kinetV1Server.stop();
    }

    /// <summary>
    /// Sends the Art-Net poll again, so the node list and the unicast subscribers are current.
    /// </summary>
    public void refreshDiscovery()
    {
      m_artnetManager.OutputServer.refreshServerNodes();
    }

    /// <summary>
    /// Output buffers, index-paired with the config arrays and filled in the constructor.
    /// </summary>
    private UniverseBuffer[] m_artnetBuffers;
    private UniverseBuffer[] m_sAcnBuffers;
    private UniverseBuffer[] m_kinetBuffers;
    private UniverseBuffer[] m_kinetV1Buffers;
    /// <summary>
    /// KiNetV2, plain KiNet and any other value all fall to the default branch and get the KiNet v2
    /// array; universesConfigFor maps the same way.
    /// </summary>
    public UniverseBuffer[] universeBuffersFor(StripFixture.EDMXUniverseType type)
    {
      switch(type)
      {
        case StripFixture.EDMXUniverseType.ArtNet:
          return m_artnetBuffers;
        case StripFixture.EDMXUniverseType.sACN:
          return m_sAcnBuffers;
        case StripFixture.EDMXUniverseType.KiNetV1:
          return m_kinetV1Buffers;
        default:
          return m_kinetBuffers;
      }
    }
    public UniverseOutputConfig[] universesConfigFor(StripFixture.EDMXUniverseType type)
    {
      switch(type)
      {
        case StripFixture.EDMXUniverseType.ArtNet:
          return m_artnetOutputConfig;
        case StripFixture.EDMXUniverseType.sACN:
          return m_sAcnOutputConfig;
        case StripFixture.EDMXUniverseType.KiNetV1:
          return m_kinetV1OutputConfig;
        default:
          return m_kinetOutputConfig;
      }
    }
    /// <summary>
    /// A 16-bit strip uses its type's 16-bit writer; every other depth writes 8 bits.
    /// </summary>
    public LEDWriter LEDWriterFor(StripFixture.ELEDType type, StripFixture.EBitDepth depth)
    {
      // A type without a 16-bit variant falls back to its 8-bit writer, even when 16-bit depth is
      // asked for.
      if (depth == StripFixture.EBitDepth.Bit16 && StripFixture.has16BitVariant(type))
        return m_ledWriters16[type];
      return m_ledWriters[type];
    }
    /// <summary>
    /// Snapshot from the last evaluate, whereas NbUniversesInUse counts the buffers as they are
    /// now.
    /// </summary>
    public int NbUsedUniverses { get { return m_nbUsedUniverses; } }

    /// <summary>
    /// Universes of all protocols that fixtures write to now.
    /// </summary>
    public int NbUniversesInUse()
    {
      int count = 0;
      foreach (UniverseBuffer[] buffers in allBuffers())
        foreach (UniverseBuffer b in buffers)
          if (b.IsInUse)
            ++count;
      return count;
    }

    /// <summary>
    /// Art-Net universes that fixtures use or that have an address or card of their own.
    /// </summary>
    public IReadOnlyList<int> ConfiguredArtNetUniverses()
    {
      // Indexes are zero-based. A universe appears when fixtures use it, or when it has an
      // explicit IP or card even if nothing writes to it.
      List<int> universes = new List<int>();
      for (int i = 0; i < m_artnetBuffers.Length; i++)
      {
        UniverseOutputConfig c = m_artnetOutputConfig[i];
        if (m_artnetBuffers[i].IsInUse || !String.IsNullOrEmpty(c.IP) || !String.IsNullOrEmpty(c.NicName))
          universes.Add(i);
      }
      return universes;
    }

    /// <summary>
    /// Art-Net universes in use per card MAC; "" counts those on the server's own card.
    /// </summary>
    public Dictionary<string, int> ArtnetUniversesInUseByNic()
    {
      Dictionary<string, int> byNic = new Dictionary<string, int>();
      for (int i = 0; i < m_artnetBuffers.Length; i++)
      {
        if (!m_artnetBuffers[i].IsInUse)
          continue;
        string nic = m_artnetOutputConfig[i].NicName ?? "";
        // For a card not yet seen, TryGetValue leaves n at 0, so its first universe stores 1.
        byNic.TryGetValue(nic, out int n);
        byNic[nic] = n + 1;
      }
      return byNic;
    }

    /// <summary>
    /// Only buffers in use are zeroed; unused ones are left as they are.
    /// </summary>
    public void blackoutAllUniverses()
    {
      foreach (UniverseBuffer[] buffers in allBuffers())
        foreach (UniverseBuffer b in buffers)
          if (b.IsInUse)
            b.setAllChannelsToZero();
    }

    /// <summary>
    /// Universes in use beyond the first maxUniverses, counted Art-Net, sACN, KiNet v1 then KiNet
    /// v2, are blacked out and marked for the config views.
    /// </summary>
    public void capUniverseOutput(int maxUniverses)
    {
      // The && short-circuits, so count advances only for universes in use. With maxUniverses 2
      // and Art-Net 0, Art-Net 5 and sACN 1 in use, the first two pass at counts 0 and 1 and sACN
      // 1 is over at 2. Unused universes are always marked not over.
      int count = 0;
      foreach (StripFixture.EDMXUniverseType type in s_outputTypes)
      {
        UniverseBuffer[] buffers = universeBuffersFor(type);
        UniverseOutputConfig[] configs = universesConfigFor(type);
        for (int i = 0; i < buffers.Length; i++)
        {
          bool over = buffers[i].IsInUse && count++ >= maxUniverses;
          if (over)
            buffers[i].setAllChannelsToZero();
          configs[i].IsOverLicenceCap = over;
        }
      }
    }

    /// <summary>
    /// Clears only the marks. Buffers zeroed by capUniverseOutput keep their zeros until written
    /// again.
    /// </summary>
    public void clearLicenceCapMarks()
    {
      foreach (StripFixture.EDMXUniverseType type in s_outputTypes)
        foreach (UniverseOutputConfig c in universesConfigFor(type))
          c.IsOverLicenceCap = false;
    }

    /// <summary>
    /// This order decides which universes survive the cap. KiNetV2 reaches the v2 arrays through
    /// the default branch of both lookups.
    /// </summary>
    private static readonly StripFixture.EDMXUniverseType[] s_outputTypes =
    {
      StripFixture.EDMXUniverseType.ArtNet, StripFixture.EDMXUniverseType.sACN, StripFixture.EDMXUniverseType.KiNetV1, StripFixture.EDMXUniverseType.KiNetV2
    };

    /// <summary>
    /// Same protocol order as s_outputTypes, so blackout and the in-use count visit universes in
    /// the order the cap counts them.
    /// </summary>
    private IEnumerable<UniverseBuffer[]> allBuffers()
    {
      yield return m_artnetBuffers;
      yield return m_sAcnBuffers;
      yield return m_kinetV1Buffers;
      yield return m_kinetBuffers;
    }

    public delegate void SendArtSyncChangedHandler(OutputManager manager);
    public event SendArtSyncChangedHandler SendArtSyncChanged;
    /// <summary>
    /// Only stored and announced; evaluate passes it to the Art-Net pass as the sync request.
    /// </summary>
    public bool SendArtSync
    {
      set
      {
        if (m_sendArtSync == value)
          return;

        m_sendArtSync = value;

        if (SendArtSyncChanged != null)
          SendArtSyncChanged(this);
      }
      get
      {
        return m_sendArtSync;
      }
    }

    public event EventHandler<bool> SendACNSyncChanged;
    /// <summary>
    /// The sACN server stamps its sync universe into the data packets only while sync is on.
    /// </summary>
    public bool SendACNSync
    {
      // The value is pushed to the sACN server as well as stored, so the packets it builds change
      // with it.
      set
      {
        if (m_sendACNSync == value)
          return;

        m_sendACNSync = value;
        m_acnManager.OutputServer.SyncActive = value;

        if (SendACNSyncChanged != null)
          SendACNSyncChanged(this, value);
      }
      get
      {
        return m_sendACNSync;
      }
    }

    public event EventHandler<bool> OptimizeACNPacketsChanged;
    /// <summary>
    /// On, sACN sends a universe only when its data changed (or its refresh is due); off, every
    /// universe in use goes out each frame.
    /// </summary>
    public bool OptimizeACNFrames
    {
      set
      {
        if (m_optimizeACNFrames == value)
          return;

        m_optimizeACNFrames = value;

        if (OptimizeACNPacketsChanged != null)
          OptimizeACNPacketsChanged(this, value);
      }
      get
      {
        return m_optimizeACNFrames;
      }
    }

    public event SendArtSyncChangedHandler ArtNetAutomaticUnicastChanged;
    /// <summary>
    /// Kept on the Art-Net server itself, with no field here, so the getter reads the server's
    /// current value.
    /// </summary>
    public bool ArtNetAutomaticUnicast
    {
      set
      {
        if (m_artnetManager.OutputServer.AutomaticUnicast == value)
          return;

        m_artnetManager.OutputServer.AutomaticUnicast = value;

        if (ArtNetAutomaticUnicastChanged != null)
          ArtNetAutomaticUnicastChanged(this);
      }
      get
      {
        return m_artnetManager.OutputServer.AutomaticUnicast;
      }
    }

    public event EventHandler<ArtnetServer.EAutomaticTakeoverMode> AutomaticTakeoverModeChanged;
    public ArtnetServer.EAutomaticTakeoverMode AutomaticTakeoverMode
    {
      set
      {
        if (m_artnetManager.OutputServer.AutomaticTakeoverMode == value)
          return;

        m_artnetManager.OutputServer.AutomaticTakeoverMode = value;

        if (AutomaticTakeoverModeChanged != null)
          AutomaticTakeoverModeChanged(this, value);
      }
      get
      {
        return m_artnetManager.OutputServer.AutomaticTakeoverMode;
      }
    }

    /// <summary>
    /// A backup server sends Art-Net only while no primary has been heard from lately.
    /// </summary>
    public bool IsAutomaticTakeoverBackupActive
    {
      get
      {
        // With a primary last heard 2 s ago the backup stays silent (2000 is not above 3000); at
        // 3.5 s it sends. Any other mode returns false.
        return AutomaticTakeoverMode == ArtnetServer.EAutomaticTakeoverMode.backup
          && (DateTime.Now - m_artnetManager.OutputServer.PrimarySourceDetectedTime).TotalMilliseconds > AUTOMATIC_TAKEOVER_DELAY_MS;
      }
    }

    /// <summary>
    /// Set around an RDM discovery window: the universes go out dark meanwhile.
    /// </summary>
    public bool ContentOutputSuspended { get; set; }

    /// <summary>
    /// Set each frame by the licence checks: the universes go out dark while it holds.
    /// </summary>
    public bool ContentSuspendOverride { get; set; }

    private UniverseBuffer m_locatingUniverse;
    /// <summary>
    /// The universe the locate window lights up fully, or null. A universe no longer located is
    /// cleared, so channels without fixtures do not stay lit.
    /// </summary>
    public UniverseBuffer LocatingUniverse
    {
      get
      {
        return m_locatingUniverse;
      }
      // The previous universe is zeroed only on a real change; setting the same buffer again
      // leaves it lit.
      set
      {
        UniverseBuffer previous = m_locatingUniverse;
        m_locatingUniverse = value;
        if (previous != null && previous != value)
        {
          previous.setAllChannelsToZero();
        }
      }
    }

    /// <summary>
    /// The render backend whose workers the stages use; the console and the benchmark hand it
    /// over.
    /// </summary>
    internal IStageWorkRunner OutputWorkRunner { get; set; }

    /// <summary>
    /// Called before the fixtures write this frame's universes: the transport starts the frame.
    /// </summary>
    public void beforeUpdatingDMXBuffers()
    {
      m_transport.BeginFrame();
    }

    internal IReadOnlyList<CardStats> TransportStats()
    {
      return m_transport.Snapshot();
    }

    /// <summary>
    /// Sends one protocol's universes through another server (the benchmark's route).
    /// </summary>
    internal void UseServerForTests(StripFixture.EDMXUniverseType type, OutputServer server)
    {
      foreach (UniverseOutputConfig c in universesConfigFor(type))
        c.Server = server;
    }

    /// <summary>
    /// Stops the send threads a load put on the transport and starts over with an empty one.
    /// </summary>
    public void stopStress()
    {
      // The field is swapped before the old transport is disposed, so anything reaching
      // m_transport afterwards sees the fresh one.
      OutputTransport old = m_transport;
      m_transport = new OutputTransport();
      old.Dispose();
    }

    public static SubsystemStatus.Event NetworkExceptionToErrorStatus(Exception ex)
    {
      // Only two socket error codes get their own message; any other exception, socket or not,
      // maps to the general message with the exception attached.
      System.Net.Sockets.SocketException se = ex as System.Net.Sockets.SocketException;
      if (se != null && se.SocketErrorCode == System.Net.Sockets.SocketError.AddressAlreadyInUse)
        return new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Address Already In Use.", "The address is already used by another service. Make sure OSC or TUIO isn't using it.");
      if (se != null && se.SocketErrorCode == System.Net.Sockets.SocketError.AccessDenied)
        return new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Access Denied", "Looks like another application is using this address and has locked it. You can retry after closing it.");
      return new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error setting network adapter.", ex);
    }

    public void evaluate(bool actuallySend, int framesPerSecond)
    {
      m_artnetManager.OutputServer.Status.clearWarningOnce(60);
      m_acnManager.OutputServer.Status.clearWarningOnce(60);
      m_kinetServer.Status.clearWarningOnce(60);
      m_kinetV1Server.Status.clearWarningOnce(60);

      // Blackout runs before the locate fill, so a located universe stays fully lit even while
      // content is suspended.
      if (ContentOutputSuspended || ContentSuspendOverride)
      {
        blackoutAllUniverses();
      }
      UniverseBuffer located = LocatingUniverse;
      if (located != null)
      {
        // Starts at DataOffset so the protocol header in front of the channel data keeps its
        // bytes.
        for (int i = located.DataOffset; i < located.Buffer.Length; i++)
          located.Buffer[i] = 255;
      }

      // A backup server holds its Art-Net back while a primary answers.
      bool artnetSends = AutomaticTakeoverMode != ArtnetServer.EAutomaticTakeoverMode.backup || IsAutomaticTakeoverBackupActive;

      // Accumulates over all four passes, so the total covers every protocol. It still counts a
      // backup's Art-Net universes while they are held back.
      int countUsedUniverses = 0;
      // Art-Net sends every used universe each frame unless partial frames are enabled; sACN does
      // so unless its frames are optimised. KiNet sends only dirty buffers, followed by a sync
      // packet.
      evaluateOutputServer(m_artnetBuffers, m_artnetOutputConfig, ref countUsedUniverses, actuallySend && artnetSends, !m_artnetManager.OutputServer.SendPartialFrames, m_sendArtSync);
      evaluateOutputServer(m_sAcnBuffers, m_sAcnOutputConfig, ref countUsedUniverses, actuallySend, !m_optimizeACNFrames, m_sendACNSync);
      evaluateOutputServer(m_kinetV1Buffers, m_kinetV1OutputConfig, ref countUsedUniverses, actuallySend, false, true);
      evaluateOutputServer(m_kinetBuffers, m_kinetOutputConfig, ref countUsedUniverses, actuallySend, false, true);
      m_nbUsedUniverses = countUsedUniverses;

      m_transport.EndFrame();
    }

    private void evaluateOutputServer(UniverseBuffer[] buffers, UniverseOutputConfig[] configs, ref int nbUsedUniverses, bool actuallySend, bool forceSendAllUsedUniverses, bool sendSyncPacket)
    {
      // One list is reused for each protocol pass, so each pass's sync covers only the cards that
      // pass used.
      m_syncCards.Clear();
      // Ends as the server of the last universe that reached the route lookup; its sync source is
      // used for the whole pass. If no universe got that far, no sync is sent.
      OutputServer server = null;
      for (int index = 0; index < buffers.Length; index++)
      {
        UniverseBuffer buffer = buffers[index];
        if (buffer.IsInUse)
        {
          ++nbUsedUniverses;
        }

        UniverseOutputConfig config = configs[index];
        // A universe goes out if it is dirty, or if the pass forces every used universe. When
        // actuallySend is false nothing is queued and dirty flags stay set.
        if (actuallySend && ((forceSendAllUsedUniverses && buffer.IsInUse) || buffer.isDirty()))
        {
          try
          {
            // A universe with a status error, such as an unparsable address, is skipped without
            // sending. One with a warning sends nothing this frame and only has
            // clearWarningOnce(30) applied.
            if (!config.Status.HasErrors)
            {
              if (!config.Status.HasWarnings)
              {
                server = config.Server;
                OutputRoute route = default;
                if (server.tryGetRoute(config, ref route))
                {
                  // The universe index picks the lane, so a universe's packets keep their order.
                  m_transport.Enqueue(route, index, this, config);
                  // A null CardKey is stored as "", the server's own card. The Contains check
                  // keeps one sync per card.
                  if (!m_syncCards.Contains(route.CardKey ?? ""))
                    m_syncCards.Add(route.CardKey ?? "");
                  // The dirty flag is cleared only once the packet is queued. A universe without a
                  // route stays dirty, so it is retried next frame.
                  buffer.cleanDirty();
                }
              }
              else
              {
                config.Status.clearWarningOnce(30);
              }
            }
          }
          catch (Exception ex)
          {
            // Failures from route lookup or queuing become a warning on the universe, which holds
            // it back on later frames until the warning clears.
            config.Status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.Network, "Error sending to " + config.ComputedIP, ex);
          }
        }
        else
        {
          if(config.Status.HasWarnings)
          {
            // Universes not sent this frame still have their warning passed to clearWarningOnce.
            config.Status.clearWarningOnce(30);
          }
        }
      }

      // Each card that carried a universe this frame sends the sync after its last lane.
      ISyncSource sync = server?.SyncSource;
      if (sendSyncPacket && sync != null)
      {
        foreach (string card in m_syncCards)
          m_transport.RequestSync(card, sync);
      }
    }

    /// <summary>
    /// Kept as a field so each pass reuses one list instead of allocating a new one.
    /// </summary>
    private readonly List<string> m_syncCards = new List<string>();

    /// <summary>
    /// The universe's server builds its packet from the buffer as it stands now, on the frame
    /// thread.
    /// </summary>
    int IPacketSource.Write(object tag, byte[] destination)
    {
      // The tag is the config queued in evaluateOutputServer. Its type and index pick the buffer,
      // so a server swapped in by UseServerForTests still reads the protocol's own buffers.
      UniverseOutputConfig config = (UniverseOutputConfig)tag;
      // Returns the byte count buildPacket reports writing into destination.
      return config.Server.buildPacket(config, universeBuffersFor(config.UniverseType)[config.Universe], destination);
    }

    /// <summary>
    /// On the lane's thread, right before the datagram goes out: the server stamps its sequence.
    /// </summary>
    void IPacketSource.OnWritten(object tag, byte[] destination, int written)
    {
      UniverseOutputConfig config = (UniverseOutputConfig)tag;
      config.Server.sendPacket(config, destination, written);
    }

    void IPacketSource.OnError(object tag, Exception error)
    {
      UniverseOutputConfig config = (UniverseOutputConfig)tag;
      // Gives a lane's send failure the same warning text a failure while queuing gets.
      config.Status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.Network, "Error sending to " + config.ComputedIP, error);
    }

    #endregion

    // for GUI
    public NetworkAdapterManager NetworkManager { get { return m_networkManager; } }

    public ArtnetManager ArtnetManager { get { return m_artnetManager; } }
    public ACNManager ACNManager { get { return m_acnManager; } }

    /// <summary>
    /// Only the KiNet v2 configs are exposed below; the v1 array has no getter here.
    /// </summary>
    public UniverseOutputConfig[] ArtnetOutputConfig { get { return m_artnetOutputConfig; } }
    public ArtnetServer ArtnetOutputServer { get { return m_artnetManager.OutputServer; } }
    public ArtnetServer ArtnetInputServer { get { return m_artnetManager.InputServer; } }
    /// <summary>
    /// The adapter getters and setters go straight to each server's CurNetworkAdapter, with no
    /// event raised here.
    /// </summary>
    public NetworkAdapter ArtnetNetworkAdapter
    {
      get
      {
        return m_artnetManager.OutputServer.CurNetworkAdapter;
      }
      set
      {
        m_artnetManager.OutputServer.CurNetworkAdapter = value;
      }
    }
    
    public UniverseOutputConfig[] ACNOutputConfig { get { return m_sAcnOutputConfig; } }
    public ACNServer ACNOutputServer { get { return m_acnManager.OutputServer; } }
    public ACNServer ACNInputServer { get { return m_acnManager.InputServer; } }
    public NetworkAdapter ACNNetworkAdapter
    {
      get
      {
        return m_acnManager.OutputServer.CurNetworkAdapter;
      }
      set
      {
        m_acnManager.OutputServer.CurNetworkAdapter = value;
      }
    }
    
    public UniverseOutputConfig[] KinetOutputConfig { get { return m_kinetOutputConfig; } }
    public KiNetServer KiNetServer { get { return m_kinetServer; } }
    public KiNetV1Server KiNetV1Server { get { return m_kinetV1Server; } }
    public SubsystemStatus KiNetStatus { get { return m_kinetStatus; } }
    public NetworkAdapter KiNetNetworkAdapter
    {
      get
      {
        return m_kinetServer.CurNetworkAdapter;
      }
      set
      {
        m_kinetServer.CurNetworkAdapter = value;
      }
    }
    public NetworkAdapter KiNetV1NetworkAdapter
    {
      get
      {
        return m_kinetV1Server.CurNetworkAdapter;
      }
      set
      {
        m_kinetV1Server.CurNetworkAdapter = value;
      }
    }
  }
}
