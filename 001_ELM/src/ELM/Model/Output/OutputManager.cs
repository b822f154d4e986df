using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ELM.Model.Artnet;
using ELM.Model.ACN;

namespace ELM.Model.Output
{
  /// <summary>
  /// Holds 512 universe buffers and 512 address configs each for Art-Net, sACN and KiNet. The
  /// config and buffer at the same index belong to the same universe.
  /// </summary>
  public class OutputManager
  {
    /// <summary>
    /// Target address of one output universe. An empty IP means it inherits the address computed
    /// for the universe before it.
    /// </summary>
    public class UniverseOutputConfig
    {
      public const byte DEFAULT_PORT = 1;

      public StripFixture.EDMXUniverseType UniverseType;
      public OutputServer Server;
      public int Universe;
      
      private byte port = DEFAULT_PORT;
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
          // Setting IP trims the value. Setting an empty IP turns inheritance on, and setting a
          // non-empty one turns it off.
          value = value.Trim();

          if (ip == value)
          {
            return;
          }

          ip = value;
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
      public String ComputedIP
      {
        set
        {
          if (computedIp == value)
          {
            return;
          }

          computedIp = value;

          // An empty address or the server default leaves the universe with no explicit target and
          // clears any error. An unparseable address sets an error, and universes with errors are
          // skipped when sending.
          if (computedIp == "" || computedIp == Server.DefaultOutputIP)
          {
            computedIp = "";
            computedIpAddress = System.Net.IPAddress.None;
            Status.clear();
          }
          else if(!System.Net.IPAddress.TryParse(computedIp, out computedIpAddress))
          {
            computedIpAddress = System.Net.IPAddress.None;
            // The universe number shown here adds both server offsets to the internal zero-based
            // index.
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
      public bool SameAsPrecendent
      {
        get
        {
          // KiNet does not support same as precedent
          return UniverseType != StripFixture.EDMXUniverseType.KiNet && sameAsPrecedent;
        }
        set
        {
          if (sameAsPrecedent == value)
          {
            return;
          }

          sameAsPrecedent = value;

          // Turning inheritance on drops the explicit IP. That raises IPChanged without going
          // through the IP setter, so SameAsPrecendent is not set again.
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
    }

    private bool m_isLoadingConfig = false;
    private int m_nbUsedUniverses = 0;

    private SubsystemStatus m_status = new SubsystemStatus();
    public SubsystemStatus Status
    {
      get
      {
        return m_status;
      }
    }

    private List<UniverseOutputConfig> m_artnetOutputConfig = new List<UniverseOutputConfig>(512);
    private List<UniverseOutputConfig> m_sAcnOutputConfig = new List<UniverseOutputConfig>(512);
    private List<UniverseOutputConfig> m_kinetOutputConfig = new List<UniverseOutputConfig>(512);

    private Dictionary<StripFixture.ELEDType, LEDWriter>  m_ledWriters = new Dictionary<StripFixture.ELEDType,LEDWriter>();

    private DMXUniversesBuffer m_dmxInputUniversesBuffer;

    private bool m_sendArtSync;

    private ArtnetManager m_artnetManager;

    private ACNServer m_sAcnServer;

    private KiNet.KiNetServer m_kinetServer;

    private NetworkAdapterManager m_networkManager;
    

    public OutputManager(NetworkAdapterManager networkManager)
    {
      m_networkManager = networkManager;

      // The input buffer is shared by the Art-Net manager and the sACN server that read from it.
      m_dmxInputUniversesBuffer = new DMXUniversesBuffer(16);

      m_artnetBuffers = new UniverseBuffer[512];
      m_sAcnBuffers = new UniverseBuffer[512];
      m_kinetBuffers = new UniverseBuffer[512];

      m_artnetManager = new ArtnetManager(m_dmxInputUniversesBuffer);
      m_artnetManager.Status.Parent = Status;

      m_sAcnServer = new ACNServer(m_dmxInputUniversesBuffer);
      m_sAcnServer.Status.Parent = Status;

      m_kinetServer = new KiNet.KiNetServer();
      m_kinetServer.Status.Parent = Status;

      // Every universe of every protocol starts out inheriting, and its status feeds its server's
      // status. Any IP or inheritance change recomputes the whole chain for that protocol.
      for (int i = 0; i < 512; i++)
      {
        m_artnetBuffers[i] = new UniverseBuffer(m_artnetManager.OutputServer.generateOutputHeader(i));
        // sACN buffers start with a one-byte header, while Art-Net and KiNet buffers start with
        // the header their server generates.
        m_sAcnBuffers[i] = new UniverseBuffer(new byte[1]);
        m_kinetBuffers[i] = new UniverseBuffer(m_kinetServer.generateOutputHeader());

        UniverseOutputConfig config;        

        config = new UniverseOutputConfig();
        config.UniverseType = StripFixture.EDMXUniverseType.ArtNet;
        config.Server = m_artnetManager.OutputServer;
        config.Universe = i;
        config.SameAsPrecendent = true;
        config.SameAsPrecendentChanged += new UniverseOutputConfig.SameAsPrecendentChangedHandler(outputConfig_SameAsPrecendentChanged);
        config.Status.Parent = m_artnetManager.OutputServer.Status;
        config.IPChanged += new UniverseOutputConfig.IPChangedHandler(outputConfig_IPChanged);
        m_artnetOutputConfig.Add(config);

        config = new UniverseOutputConfig();
        config.UniverseType = StripFixture.EDMXUniverseType.sACN;
        config.Server = m_sAcnServer;
        config.Universe = i;
        config.SameAsPrecendent = true;
        config.SameAsPrecendentChanged += new UniverseOutputConfig.SameAsPrecendentChangedHandler(outputConfig_SameAsPrecendentChanged);
        config.Status.Parent = m_sAcnServer.Status;
        config.IPChanged += new UniverseOutputConfig.IPChangedHandler(outputConfig_IPChanged);
        m_sAcnOutputConfig.Add(config);

        config = new UniverseOutputConfig();
        config.UniverseType = StripFixture.EDMXUniverseType.KiNet;
        config.Server = m_kinetServer;
        config.Universe = i;
        config.SameAsPrecendent = true;
        config.SameAsPrecendentChanged += new UniverseOutputConfig.SameAsPrecendentChangedHandler(outputConfig_SameAsPrecendentChanged);
        config.Status.Parent = m_kinetServer.Status;
        config.IPChanged += new UniverseOutputConfig.IPChangedHandler(outputConfig_IPChanged);
        m_kinetOutputConfig.Add(config);

      }

      m_ledWriters.Add(StripFixture.ELEDType.RGB, new RGBLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.RBG, new RBGLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.GRB, new GRBLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.GBR, new GBRLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.BRG, new BRGLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.BGR, new BGRLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.RGBW, new RGBWLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.GRBW, new GRBWLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.RGBA, new RGBALEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.RGBWA, new RGBWALEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.RGBAW, new RGBAWLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.White, new WhiteLEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.White16, new White16LEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.RGB16, new RGB16LEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.RGBW16, new RGBW16LEDWriter());
      m_ledWriters.Add(StripFixture.ELEDType.RGBA16, new RGBA16LEDWriter());
    }

    public DMXUniversesBuffer DMXUniversesBuffer
    {
      get
      {
        return m_dmxInputUniversesBuffer;
      }
    }

    #region - config -

    public void savePreferences(XmlNode node)
    {
      XmlNode artnetNode = XmlHelpers.createChild(node, "artnet");
      m_artnetManager.savePreferences(XmlHelpers.createChild(artnetNode, "config"));

      XmlNode sAcnNode = XmlHelpers.createChild(node, "sAcn");
      m_sAcnServer.savePreferences(XmlHelpers.createChild(sAcnNode, "config"));

      XmlNode kinetNode = XmlHelpers.createChild(node, "kinet");
      m_kinetServer.savePreferences(XmlHelpers.createChild(kinetNode, "config"));
    }

    public void loadPreferences(XmlNode node)
    {
      XmlNode artnetNode = XmlHelpers.getMandatoryChild(node, "artnet");
      m_artnetManager.loadPreferences(XmlHelpers.getMandatoryChild(artnetNode, "config"));

      XmlNode sAcnNode = XmlHelpers.getMandatoryChild(node, "sAcn");
      m_sAcnServer.loadPreferences(XmlHelpers.getMandatoryChild(sAcnNode, "config"));

      // KiNet settings are optional here, so files without a kinet node still load. Art-Net and
      // sACN settings are mandatory.
      XmlNode kinetNode = XmlHelpers.getOptionalChild(node, "kinet");
      if (kinetNode != null)
      {
        m_kinetServer.loadPreferences(XmlHelpers.getMandatoryChild(kinetNode, "config"));
      }
    }

    public void save(XmlNode node)
    {
      XmlNode artnetNode = XmlHelpers.createChild(node, "artnet");
      saveOutputConfig(m_artnetOutputConfig, XmlHelpers.createChild(artnetNode, "universes"));
      XmlHelpers.setAttribute(artnetNode, "sendPartialFrames", m_artnetManager.OutputServer.SendPartialFrames);
      XmlHelpers.setAttribute(artnetNode, "sendArtSync", m_sendArtSync);

      XmlNode sAcnNode = XmlHelpers.createChild(node, "sAcn");
      saveOutputConfig(m_sAcnOutputConfig, XmlHelpers.createChild(sAcnNode, "universes"));
      XmlHelpers.setAttribute(sAcnNode, "outputUniverseOffset", m_sAcnServer.OutputUniverseOffset);

      XmlNode kinetNode = XmlHelpers.createChild(node, "kinet");
      saveOutputConfig(m_kinetOutputConfig, XmlHelpers.createChild(kinetNode, "universes"));
    }

    public void load(XmlNode node)
    {
      // Change events are muted during load, so address chains are computed once at the end
      // instead of after every universe.
      m_isLoadingConfig = true;

      XmlNode artnetNode = XmlHelpers.getMandatoryChild(node, "artnet");
      loadOutputConfig(m_artnetOutputConfig, XmlHelpers.getMandatoryChild(artnetNode, "universes"));
      m_artnetManager.OutputServer.SendPartialFrames = XmlHelpers.getOptionalAttributeAsBool(artnetNode, "sendPartialFrames", false);
      SendArtSync =  XmlHelpers.getOptionalAttributeAsBool(artnetNode, "sendArtSync", false);

      XmlNode sAcnNode = XmlHelpers.getMandatoryChild(node, "sAcn");
      loadOutputConfig(m_sAcnOutputConfig, XmlHelpers.getMandatoryChild(sAcnNode, "universes"));
      m_sAcnServer.OutputUniverseOffset = XmlHelpers.getOptionalAttributeAsInt(sAcnNode, "outputUniverseOffset", m_sAcnServer.OutputUniverseOffset);

      XmlNode kinetNode = XmlHelpers.getOptionalChild(node, "kinet");
      if (kinetNode != null)
      {
        loadOutputConfig(m_kinetOutputConfig, XmlHelpers.getMandatoryChild(kinetNode, "universes"));
      }

      m_isLoadingConfig = false;

      updateOutputConfigs(m_artnetOutputConfig);
      updateOutputConfigs(m_sAcnOutputConfig);
      updateOutputConfigs(m_kinetOutputConfig);
    }

    private void saveOutputConfig(List<UniverseOutputConfig> config, XmlNode node)
    {
      foreach (UniverseOutputConfig c in config)
      {
        // KiNet never inherits, so it saves only universes whose port or IP differ from the
        // defaults. The other protocols save only universes that do not inherit.
        if (c.UniverseType == StripFixture.EDMXUniverseType.KiNet)
        {
          if(c.Port != UniverseOutputConfig.DEFAULT_PORT || c.IP != String.Empty)
          { 
            XmlNode subNode = XmlHelpers.createChild(node, "universe");
            XmlHelpers.setAttribute(subNode, "id", c.Universe);
            XmlHelpers.setAttribute(subNode, "IP", c.IP);
            XmlHelpers.setAttribute(subNode, "port", (int)c.Port);
          }
        }
        else if(!c.SameAsPrecendent)
        {
          XmlNode subNode = XmlHelpers.createChild(node, "universe");
          XmlHelpers.setAttribute(subNode, "id", c.Universe);
          XmlHelpers.setAttribute(subNode, "IP", c.IP);
        }
      }
    }

    private void loadOutputConfig(List<UniverseOutputConfig> config, XmlNode node)
    {
      foreach(UniverseOutputConfig c in config)
      {
        // Everything is reset to inherit first, so universes absent from the file lose any earlier
        // explicit address. Ids at or beyond the list size are ignored.
        c.SameAsPrecendent = true;
      }

      foreach (XmlNode nodeU in node.ChildNodes)
      {
        if (nodeU.Name == "universe")
        {
          int id = XmlHelpers.getMandatoryAttributeAsInt(nodeU, "id");
          String ip = XmlHelpers.getMandatoryAttributeAsString(nodeU, "IP");
          // The port is cast to byte, so values above 255 wrap.
          byte port = (byte)XmlHelpers.getOptionalAttributeAsInt(nodeU, "port", 1);
          if (config.Count > id)
          {
            config[id].IP = ip;
            config[id].Port = port;
          }
        }
      }
    }
    
    private void outputConfig_IPChanged(UniverseOutputConfig config)
    {
      if (config.UniverseType == StripFixture.EDMXUniverseType.ArtNet)
        updateOutputConfigs(m_artnetOutputConfig);
      if (config.UniverseType == StripFixture.EDMXUniverseType.sACN)
        updateOutputConfigs(m_sAcnOutputConfig);
      if (config.UniverseType == StripFixture.EDMXUniverseType.KiNet)
        updateOutputConfigs(m_kinetOutputConfig);
    }

    private void outputConfig_SameAsPrecendentChanged(UniverseOutputConfig config)
    {
      if (config.UniverseType == StripFixture.EDMXUniverseType.ArtNet)
        updateOutputConfigs(m_artnetOutputConfig);
      if (config.UniverseType == StripFixture.EDMXUniverseType.sACN)
        updateOutputConfigs(m_sAcnOutputConfig);
      if (config.UniverseType == StripFixture.EDMXUniverseType.KiNet)
        updateOutputConfigs(m_kinetOutputConfig);
    }

    /// <summary>
    /// Walks the universes in order. An inheriting universe copies the previous universe's computed
    /// address, so one explicit IP applies to every following inheriting universe. The first
    /// universe inherits its own IP.
    /// </summary>
    private void updateOutputConfigs(List<UniverseOutputConfig> outputConfig)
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
        // Computed addresses equal to the server default become empty, so the chain continues with
        // an empty address.
        lastIP = c.ComputedIP;
      }
    }

    #endregion

    #region - Transmissions -

    public void start(List<NetworkAdapter> adapters)
    {
      m_artnetManager.start(adapters);
      m_sAcnServer.start(adapters);
      m_kinetServer.start(adapters);
    }

    public void stop()
    {
      m_artnetManager.stop();
      m_sAcnServer.stop();
      m_kinetServer.stop();
    }

    private UniverseBuffer[] m_artnetBuffers;
    private UniverseBuffer[] m_sAcnBuffers;
    private UniverseBuffer[] m_kinetBuffers;
    public UniverseBuffer[] universeBuffersFor(StripFixture.EDMXUniverseType type)
    {
      switch(type)
      {
        case StripFixture.EDMXUniverseType.ArtNet:
          return m_artnetBuffers;
        case StripFixture.EDMXUniverseType.sACN:
          return m_sAcnBuffers;
        default:
          return m_kinetBuffers;
      }
    }
    public LEDWriter LEDWriterFor(StripFixture.ELEDType type)
    {
      return m_ledWriters[type];
    }
    public int NbUsedUniverses { get { return m_nbUsedUniverses; } }

    public delegate void SendArtSyncChangedHandler(OutputManager manager);
    public event SendArtSyncChangedHandler SendArtSyncChanged;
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
    
    public void evaluate(bool actuallySend)
    {
      m_artnetManager.OutputServer.Status.clearWarningOnce(60);
      m_sAcnServer.Status.clearWarningOnce(60);
      m_kinetServer.Status.clearWarningOnce(60);

      int countUsedUniverses = 0;
      // Art-Net sends every used universe each frame unless partial frames are enabled. sACN and
      // KiNet send only dirty buffers, followed by a sync packet.
      evaluateOutputServer(m_artnetManager.OutputServer, m_artnetBuffers, m_artnetOutputConfig, ref countUsedUniverses, actuallySend, !m_artnetManager.OutputServer.SendPartialFrames, m_sendArtSync); 
      evaluateOutputServer(m_sAcnServer, m_sAcnBuffers, m_sAcnOutputConfig, ref countUsedUniverses, actuallySend, false, true);
      evaluateOutputServer(m_kinetServer, m_kinetBuffers, m_kinetOutputConfig, ref countUsedUniverses, actuallySend, false, true);
      m_nbUsedUniverses = countUsedUniverses;
    }

    private void evaluateOutputServer(OutputServer server, UniverseBuffer[] buffers, List<UniverseOutputConfig> configs, ref int nbUsedUniverses, bool actuallySend, bool forceSendAllUsedUniverses, bool sendSyncPacket)
    {
      // If earlier sends are still pending, the whole frame is skipped for this protocol, and the
      // used-universe count stays at its earlier total.
      if (!server.AreAllSendsFinished)
      {
        server.Status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.InTask, "The network is too slow.", "Skipping frames");
        return;
      }

      int index = 0;
      bool oneSent = false;
      foreach (UniverseBuffer buffer in buffers)
      {
        if (buffer.IsInUse)
        {
          ++nbUsedUniverses;
        }

        // The index must advance for every buffer, even ones not sent, to keep buffers aligned
        // with their configs.
        UniverseOutputConfig config = configs[index++];
        if (actuallySend && ((forceSendAllUsedUniverses && buffer.IsInUse) || buffer.isDirty()))
        {
          try
          {
            if (!config.Status.HasErrors)
            {
              if (!config.Status.HasWarnings)
              {
                // send only the most possible minimum of bytes
                int packetLength = Math.Min(512, buffer.NbChannels + 8 - 1);
                
                // packet should be at least 24 bytes
                packetLength = Math.Max(24, packetLength);

                server.sendOutputAsync(config, buffer.Buffer, packetLength);
                oneSent = true;
                // The dirty flag is cleared only after the send has started. A failing send leaves
                // the buffer dirty, so it is retried next frame.
                buffer.cleanDirty();
              }
              else
              {
                // A universe with a warning skips sending until its warning expires after 30.
                config.Status.clearWarningOnce(30);
              }
            }
          }
          catch (Exception ex)
          {
            config.Status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.Network, "Error sending to " + config.ComputedIP, ex);
          }
        }
        else
        {
          if(config.Status.HasWarnings)
          {
            config.Status.clearWarningOnce(30);
          }
        }
      }

      if (oneSent && sendSyncPacket)
      {
        try
        {
          server.sendSyncPacket();
        }
        catch (Exception ex)
        {
          server.Status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.InTask, "Error sending sync packet", ex);
        }
      }
    }

    #endregion

    // for GUI
    public NetworkAdapterManager NetworkManager { get { return m_networkManager; } }

    public List<UniverseOutputConfig> ArtnetOutputConfig { get { return m_artnetOutputConfig; } }
    public ArtnetServer ArtnetOutputServer { get { return m_artnetManager.OutputServer; } }
    public ArtnetServer ArtnetInputServer { get { return m_artnetManager.InputServer; } }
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
    
    public List<UniverseOutputConfig> ACNOutputConfig { get { return m_sAcnOutputConfig; } }
    public ACNServer ACNServer { get { return m_sAcnServer; } }
    public NetworkAdapter ACNNetworkAdapter
    {
      get
      {
        return m_sAcnServer.CurNetworkAdapter;
      }
      set
      {
        m_sAcnServer.CurNetworkAdapter = value;
      }
    }
    
    public List<UniverseOutputConfig> KinetOutputConfig { get { return m_kinetOutputConfig; } }
    public KiNet.KiNetServer KiNetServer { get { return m_kinetServer; } }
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
  }
}
