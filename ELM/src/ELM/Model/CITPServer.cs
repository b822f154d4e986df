/*
 * Publishes the console's stages as CITP media server layers and video sources for lighting
 * consoles on the network. Enabling starts a background thread that runs a CitpMediaServerService
 * bound to the chosen adapter's IP, with this object passed in as its device, and pumps its
 * messages about every 25 ms. Slot and input-manager events only raise dirty flags. evaluate()
 * later rebuilds the media library and the layer list from those flags, then refreshes each layer.
 * Stage previews are drawn by VideoStream objects, created on demand per stage, size and format,
 * and dropped after 10 s without a request. Stopping detaches the handlers, signals the loop and
 * joins it; the thread itself disposes the server and the streams.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.Xml;
using ELM.Model.Input;
using ELM.Model.Media;
using ELM.View;
using Imp.CitpSharp;

namespace ELM.Model;

/// <summary>
/// At most one server thread exists at a time: m_serverThread is non-null from startServer until
/// stopServer clears it.
/// </summary>
public class CITPServer:
    ICitpMediaServerDevice,
    IDisposable
{
    /// <summary>
    /// Becomes true only through the IsEnabled setter, which first requires IsEntitled to return
    /// true.
    /// </summary>
    private bool                            m_isEnabled   = false;
    private NetworkAdapter                  m_networkAdapter;
    /// <summary>
    /// Keyed "CITP". It stores the preferred adapter's MAC and IP in preferences and picks one of
    /// the available adapters in start().
    /// </summary>
    private readonly ServerNetworkBinding   m_netBinding  = new ("CITP");
    /// <summary>
    /// Volatile because stopServer writes it on the caller's thread while the server loop reads it
    /// on its own thread.
    /// </summary>
    private volatile bool                   m_end         = false;
    /// <summary>
    /// Replaced as a whole by updateLayers: one layer per stage in basic DMX mode, and two per
    /// stage in extended mode.
    /// </summary>
    private IEnumerable<ILayer>             m_layers;
    private IReadOnlyList<Stage>            m_stages;
    /// <summary>
    /// Keyed by ElementNumber. It is rebuilt by updateElementLibraries and read by the library,
    /// media-info and thumbnail callbacks.
    /// </summary>
    private Dictionary<byte,  CitpMediaInformation> m_mediaInformation = [];
    /// <summary>
    /// Incremented on each library rebuild and sent as the serial number of both the library and
    /// its elements.
    /// </summary>
    private uint                            m_mediaSerialNumber = 0;
    /// <summary>
    /// Keyed by SourceIdentifier, which updateLayers sets to the stage index 0..n-1, so evaluate()
    /// can index it by i alongside m_stages.
    /// </summary>
    private Dictionary<int, CitpVideoSourceInformation> m_videoSources = [];
    /// <summary>
    /// Never changed in place; additions and removals build a new list and swap the reference, so a
    /// loop already walking the old list is not disturbed.
    /// </summary>
    private List<VideoStream>               m_videoStreams = [];
    /// <summary>
    /// Restarted when the server starts; its elapsed time stamps each stream request and drives the
    /// 10 s stream expiry.
    /// </summary>
    private Stopwatch                       m_stopWatch    = new Stopwatch();
    private Console                         m_console;
    private Thread  m_serverThread;
    /// <summary>
    /// The console hands the server its media slots, inputs and stages. The UUID is made from the machine
    /// name, so lighting consoles see the same host after a restart.
    /// </summary>
    public CITPServer(Console console)
    {
        m_console               = console;
        m_layers                = [];
        m_stages                = [];
        Status                  = new SubsystemStatus();
        var assembly            = typeof(CITPServer).Assembly.GetName();
        // MD5 gives exactly the 16 bytes that the Guid constructor needs. Hashing the assembly
        // name and the machine name gives the same UUID on every run on that host.
        Uuid                    = new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(assembly.Name + "/" + Environment.MachineName)));
        PeerName                = Environment.MachineName;
        ProductName             = assembly.Name;
        ProductVersionMajor     = assembly.Version?.Major ?? 0;
        ProductVersionMinor     = assembly.Version?.Minor ?? 0;
        // Version.Build is -1 when the version has no build part, so Math.Max clamps it to 0.
        ProductVersionBugfix    = Math.Max(0, assembly.Version?.Build ?? 0);
    }
    /// <summary>
    /// Saves the adapter currently in use, not only the preferred one loaded earlier.
    /// </summary>
    public void savePreferences (XmlNode node) => m_netBinding.save(node, CurNetworkAdapter);
    public void loadPreferences (XmlNode node) => m_netBinding.load(node);
    #region IsEnabled

    /// <summary>
    /// When this is null or returns false, attempts to enable the server are ignored.
    /// </summary>
    public Func<bool> IsEntitled {get; set;}

    public bool IsEnabled
    {
        get => m_isEnabled;
        set
        {
            // Setting the current value again does nothing, so it never restarts a running server.
            if (m_isEnabled == value)   return;

            if (value)
            {
                // A refused entitlement returns before m_isEnabled changes, so the property stays
                // false and no error is recorded.
                if (!(IsEntitled?.Invoke() ?? false))   return;
            }

            m_isEnabled = value;

            // Cases are (new enabled state, no thread). Disabling with a thread stops it. Enabling
            // with no thread starts one via restartServer, which needs an adapter. Disabling with
            // no thread only clears status. Enabling while a thread exists leaves it alone.
            switch ((m_isEnabled     , m_serverThread == null))
            {
                case (false, false):    { stopServer  (         ); Status.clear(); } break;
                case (true , true ):    { restartServer  (      ); } break;
                case (false, true ):    { Status.clear();             } break;
                case (true,  false):    { /* nothing to do */     } break;
            };
        }
    }
    #endregion
    #region Network adapter

    public string PreferredNetworkAdapterMAC => m_netBinding.PreferredMAC;
    public string PreferredNetworkAdapterIP  => m_netBinding.PreferredIP;
    public NetworkAdapter CurNetworkAdapter
    {
        get => m_networkAdapter;
        set
        {
            try
            {
                // Null adapters are ignored. Re-assigning the same adapter is skipped only while a
                // thread runs, so with no thread the same adapter can trigger a start again.
                if (value == null || (m_serverThread != null && m_networkAdapter == value))   return;
                
                m_networkAdapter = value;
            
                // While disabled, the adapter is only stored; it is used the next time the server
                // is enabled.
                if (IsEnabled       )   restartServer();
            }
            catch (Exception e)
            {
                // Failures are recorded in Status instead of being thrown to the caller.
                Status.Error = Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.NETWORK, $"Config issue: ", e);
            }                       
        }
    }
    /// <summary>
    /// Without an adapter this returns quietly, so enabling before start() has picked an adapter
    /// launches nothing until an adapter is assigned. Any running thread is stopped first, so a
    /// restart never leaves two threads.
    /// </summary>
    private void restartServer()
    {
        try
        {
            if (m_networkAdapter == null)   return;
            
            stopServer();

            // A disconnected adapter leaves the server stopped and reports a network error.
            if (m_networkAdapter.connected) startServer();
            else                            Status.Error = Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.NETWORK, "No network connection", "");
        }
        catch (Exception e)
        {
            Status.Error = Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.NETWORK, $"Error when restarting CITP server: ", e);
        }
    }
    /// <summary>
    /// Lets the binding choose among the given adapters. Assigning CurNetworkAdapter then restarts
    /// the server if it is enabled.
    /// </summary>
    public void start(List<NetworkAdapter> adapters)
    {
        try
        {
            CurNetworkAdapter	= m_netBinding.select(adapters);
        }
        catch (Exception e)
        {
            Status.Error =  new SubsystemStatus.Event(SubsystemStatus.EventClass.NETWORK, "Can't get IP address", e);
        }                   
    }
    #endregion
    #region Server thread

    /// <summary>
    /// Guards against a second thread and against starting while disabled, because restartServer
    /// may call this after IsEnabled has changed.
    /// </summary>
    private void startServer()
    {
        if (m_serverThread != null || !IsEnabled)    return;
        
        // Attach listeners
        foreach (var s in m_console.MediaManager.Slots)
            s.SourceChange += Slot_SourceChange;
        
        m_console.InputManager.DMXInputModeChange            += InputManager_DMXInputModeChange;
        m_console.InputManager.DMXControlModeChange          += InputManager_DMXControlModeChange;
        m_console.InputManager.DMXRemotelyControlledStagesChanged += InputManager_DMXRemotelyControlledStagesChanged;
        // Both tables are built before the thread starts, so the first client requests already see
        // layers and media.
        updateLayers();
        updateElementLibraries();

        // Must be reset before the new thread runs; a previous stopServer left it true, and the
        // loop would exit at once.
        m_end           = false;
        // A background thread, so it does not keep the process alive on exit.
        m_serverThread = new Thread(()=> serverThread()) {IsBackground = true, Name="CITP server thread"};
        
        // Restarted before the thread starts, so stream timestamps and the 10 s expiry in the loop
        // share the same time origin.
        m_stopWatch.Restart();
        m_serverThread.Start();
    }
    /// <summary>
    /// Detaches the handlers first so no more dirty flags are raised, then signals and joins the
    /// thread. Handler exceptions are swallowed so that the thread is always told to stop.
    /// </summary>
    private void stopServer()
    {
        // unregister all event handlers
        try
        {
            foreach (var s in m_console.MediaManager.Slots)
                s.SourceChange -= Slot_SourceChange;
            
            m_console.InputManager.DMXInputModeChange            -= InputManager_DMXInputModeChange;
            m_console.InputManager.DMXControlModeChange          -= InputManager_DMXControlModeChange;
            m_console.InputManager.DMXRemotelyControlledStagesChanged -= InputManager_DMXRemotelyControlledStagesChanged;
        }
        catch (Exception e) {}

        // The loop checks m_end once per pass of roughly 25 ms plus message handling. Join waits
        // up to 5 s, and the reference is dropped even if the thread has not ended by then.
        m_end = true;
        m_serverThread?.Join(5000); 
        m_serverThread = null;
        Status.clear();
    }
    public bool IsActive {get; set;}


    /// <summary>
    /// Runs on the background thread for the server's whole life. It starts the service, loops
    /// until m_end, then releases the service and every video stream and clears status.
    /// </summary>
    private void serverThread()
    {
        CitpMediaServerService server = null;
        try
        {
            // create and start the CITP server engine
            server = new CitpMediaServerService(CurNetworkAdapter.ip, true, this, true);
            server.Status = "Server Starting";
            // Blocks until the service has started, so the loop below never pumps a half-started
            // service.
            server.StartAsync().Wait();     // sychronous
        }
        catch (Exception e)
        {
            Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.INTERNAL, "Failed to start CITP server", e);
            // The thread ends here but m_serverThread stays set; only stopServer or a restart
            // clears it.
            return;
        }


        while (!m_end)
        {
            try
            {
                // Paces the loop at about 40 passes per second at most.
                Thread.Sleep(25);

                // Passes the subsystem's error state on as the status text that the service
                // reports.
                server.Status = Status.HasErrors ? "Error" : "Running";
                
                
                // Communicate with remote end and handle requests/status updates.
                try                                     { server.SendAndReceiveMessagesAsync().Wait(); }
                catch (Exception e)                     { Status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.INTERNAL, "Failed to communicate with client", e);}

                // Handle any outstanding client requests for thumbnails/viewports. Done separately since it can involve IO operations.
                try                                     { server.ProcessStreamRequestsAsync().Wait();    }
                catch (Exception e)                     { Status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.INTERNAL, "Failed to handle thumbnails/viewports Requests.", e);}
                
                // Streams not requested for more than 10 s are expired. For example, a stream last
                // requested at 3000 ms is removed on the first pass after 13000 ms.
                long timeMs = m_stopWatch.ElapsedMilliseconds;
                var streamsToRemove = m_videoStreams.FindAll(s => timeMs - s.LastUpdateTimeMs > 10000).ToList();
                if (streamsToRemove.Any())
                {
                    // The shorter list is swapped in before the removed streams are disposed, so
                    // GetVideoSourceFrame no longer finds them.
                    m_videoStreams = m_videoStreams.Except(streamsToRemove).ToList();
                    foreach (VideoStream s in streamsToRemove) s.Dispose();
                }
                
                // Copies the service's activity flag for code outside the thread to read.
                IsActive = server.IsActive;

                Status.clearErrorOnce(60);
                Status.clearWarningOnce(60);

            }
            catch (ThreadAbortException e)
            {
                // An abort ends the loop but still runs the disposal below.
                break;
            }
            catch (Exception e)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.INTERNAL, "Unknonwn Exception", e);
            }           
        }
        // Runs after the loop ends, whether by m_end or by abort.
        try {server?.Dispose(); } catch {}
        try
        {
            // Dispose video streams
            List<VideoStream> tmp = m_videoStreams;
            m_videoStreams = new List<VideoStream>();
            foreach (VideoStream s in tmp) s.Dispose();
        }
        catch {}
        Status.clear();
    }
    #endregion
    #region Event listeners

    /// <summary>
    /// The handlers only raise flags; evaluate() does the rebuild on its own caller's thread.
    /// </summary>
    private void InputManager_DMXControlModeChange   (         object sender, InputManager.EDMXControlMode e) {HasLayersBeenUpdated = true;}
    public SubsystemStatus Status {get; private set;}
    private void InputManager_DMXRemotelyControlledStagesChanged(              object                        sender, IReadOnlyList<Stage> e) => HasLayersBeenUpdated = true;
    private void InputManager_DMXInputModeChange     (         object sender, InputManager.EInputMode e) {HasLayersBeenUpdated = true;}   
    private void Slot_SourceChange(MediaSlot slot, MediaSlot.ESourceChangeReason reason) {HasLibraryBeenUpdated = true;}

    /// <summary>
    /// Adds evaluate() so the server can refresh each layer's current media before clients read it.
    /// </summary>
    interface ILayer: ICitpMediaServerLayer
    {
        void evaluate();
    }
    #endregion
    #region ICitpMediaServerDevice Implementation


    /// <summary>
    /// Host device UUID (should be constant)
    /// </summary>
    public Guid     Uuid { get; }
    /// <summary>
    /// Human-friendly (user) peer name.
    /// </summary>
    public string   PeerName { get; }

    /// <summary>
    /// Human-friendly state annotation.
    /// </summary>
    /// <remarks>Should implement INotifyPropertyChanged for better integration.</remarks>
    public string State { get; set; }

    /// <summary>
    /// The name and software version of the product.
    /// </summary>
    public string ProductName { get; }
    
    /// <summary>
    /// Gets the version major.
    /// </summary>
    public int ProductVersionMajor { get; }
    /// <summary>
    /// Gets the version minor.
    /// </summary>
    public int ProductVersionMinor { get; }
    /// <summary>
    /// Gets the version bugfix.
    /// </summary>
    public int ProductVersionBugfix { get; }

    /// <summary>
    /// All thumbnail formats supported by this host.
    /// </summary>
    public IEnumerable<MsexImageFormat> SupportedThumbnailFormats => [MsexImageFormat.BMP,MsexImageFormat.JPEG,MsexImageFormat.PNG];

    /// <summary>
    /// Layers controlled by DMX.
    /// </summary>
    public IEnumerable<ICitpMediaServerLayer> Layers => m_layers;
    /// <summary>
    /// Does nothing while disabled. Otherwise it rebuilds whichever tables were flagged and clears
    /// each flag only after its rebuild has succeeded. It then copies the stage names and sizes
    /// into the video sources and refreshes every layer. Any exception becomes a status error.
    /// </summary>
    public void  evaluate()
    {
        if (!IsEnabled)  return;
        
        try
        {
            if (HasLibraryBeenUpdated)
            {
                updateElementLibraries();
                HasLibraryBeenUpdated = false;
            }
            if (HasLayersBeenUpdated)
            {
                updateLayers();
                HasLayersBeenUpdated = false;
            }

            // Update video source info
            for (int i = 0; i < m_stages.Count && i < m_videoSources.Count ; ++i)
            {
                CitpVideoSourceInformation s = m_videoSources[i];
                Stage stage = m_stages[i];
                s.SourceName  = stage.Name;
                s.Width       = (ushort)stage.Width;
                s.Height      = (ushort)stage.Height;
            }

            // Each layer re-reads its stage and picks its current media and media info.
            foreach (var l in m_layers) 
                l.evaluate();
        }
        catch(Exception e)
        {
            Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.INTERNAL, "Unexpected internal error", e);
        }
    }
    /// <summary>
    /// Rebuilds the layers and video sources from the remotely controlled stages that are not
    /// managed, keeping their input order. Basic mode makes one layer per stage and extended mode
    /// makes two. With 3 stages in extended mode there are 6 layers, and the video sources carry
    /// layer numbers 0, 2 and 4.
    /// </summary>
    private void updateLayers()
    {
        // Render stages in output order
        List<Stage> stages = m_console.InputManager.DMXRemotelyControlledStages.Where(a => !a.IsManaged).ToList();

        var count = stages.Count;
        var layers = new List<Layer>(count);
        var videoSources = new List<CitpVideoSourceInformation>(count);
        // Also spaces the video sources' layer numbers: 1 per stage in basic mode, 2 per stage in
        // extended mode.
        int physicalLayerStep = m_console.InputManager.DMXControlMode == InputManager.EDMXControlMode.basic?1:2;
        for (int i = 0; i < count; ++i)
        {
            Stage stage         = stages[i];
            videoSources.Add(new CitpVideoSourceInformation
                {
                    SourceName  = stage.Name,
                    Width       = (ushort)stage.Width,
                    Height      = (ushort)stage.Height,
                    LayerNumber = (byte)(i*physicalLayerStep), // odd layers are guardians
                    PhysicalOutput = 255, // not supported
                    SourceIdentifier  = (ushort)i,
                    Flags = MsexVideoSourcesFlags.None, // not supported
                });
            if (m_console.InputManager.DMXControlMode == InputManager.EDMXControlMode.basic)
            {
                layers.Add(new LayerBasicMode(this, m_console, stages[i], i));
            }
            else
            {
                // Side 0 follows media zone 1 and side 1 follows media zone 2. Both layers share
                // the stage index, so both report the same DMX address.
                layers.Add(new LayerExtendedMode(this, m_console, stages[i], i, 0));
                layers.Add(new LayerExtendedMode(this, m_console, stages[i], i, 1));
            }
        }
        // All three tables are replaced together at the end, so readers never see a half-built
        // list.
        m_videoSources  = videoSources.ToDictionary(a => a.SourceIdentifier);
        m_layers        = layers;
        m_stages        = stages;
    }
    /// <summary>
    /// Lists one element per slot that has a source, numbered 0, 1, 2 in slot order, and bumps the
    /// serial so clients can notice the change.
    /// </summary>
    private void updateElementLibraries()
    {
        var result = new List<CitpMediaInformation>();

        // Cycles from 0 to 0xFFFFFFFD: the value after 0xFFFFFFFD is 0xFFFFFFFE % 0xFFFFFFFE = 0.
        m_mediaSerialNumber = (m_mediaSerialNumber + 1) % (0xFFFFFFFF-1);

        var            dateTime       = DateTime.Now;
        // A byte counter: a 257th element would wrap to 0, and ToDictionary throws on the
        // duplicate key.
        byte           elementNumber  = 0;
        var            framesPerSecond = m_console.Player.DesiredFramesPerSecond;
        foreach (var sourceItem in m_console.MediaManager.Slots)
        {
            MediaSource source = sourceItem.Source;
            if (source == null)  continue;
            
            // Width, height and length are forced to at least 1.
            var width      = Math.Max(1, source.Dimensions.Width);
            var height     = Math.Max(1, source.Dimensions.Height);
            // The length is in frames, rounded up. For example, 1500 ms at 25 fps is 37.5,
            // reported as 38.
            var duration   = Math.Max(1, (int)Math.Ceiling(source.DurationMs * framesPerSecond / 1000.0));
            var position   = source.PositionMs * framesPerSecond / 1000;

            // DmxRangeMin and DmxRangeMax both hold the slot Id plus 1, which the layers and
            // thumbnails use to map back to the slot. Slot 0 is DMX value 1 and gets the name
            // "001:clip". The byte cast keeps only the low 8 bits.
            result.Add(new CitpMediaInformation
            {
                ElementNumber = elementNumber,
                DmxRangeMin = (byte)(sourceItem.Id + 1),
                DmxRangeMax = (byte)(sourceItem.Id + 1),
                Name = string.Format(CultureInfo.InvariantCulture, "{0:000}:{1}", sourceItem.Id + 1, source.Name), // Prefix with start key
                MediaVersionTimestamp = dateTime,
                MediaWidth = (ushort)width,
                MediaHeight = (ushort)height,
                MediaLength = (uint)duration,
                MediaFps = (byte)framesPerSecond,
                SerialNumber = m_mediaSerialNumber,
            });
            elementNumber++;
        }
        // Replaces the whole table at once, so an element of a slot that has lost its source
        // disappears.
        m_mediaInformation = result.ToDictionary(a => a.ElementNumber);
    }
    /// <summary>
    /// A linear search over the elements. When no element has that DMX value, FirstOrDefault yields
    /// a default pair, so the result is null.
    /// </summary>
    public CitpMediaInformation getMediaInfoByDMXMin(int dmxMin)
    {
        return (m_mediaInformation.FirstOrDefault(a => a.Value.DmxRangeMin == dmxMin)).Value;
    }
    
    private IEnumerable<CitpElementLibraryUpdatedInformation>   GetLibraryUpdateMessages() => []; // not supported
    IEnumerable<CitpElementLibraryUpdatedInformation> ICitpMediaServerDevice.GetLibraryUpdateMessages() => []; // not supported
    
    /// <summary>
    /// Get information about element libraries (i.e. folders with elements and subfolders).
    /// </summary>
    /// <param name="libraryType"></param>
    /// <param name="parentLibraryId"></param>
    /// <param name="libraryIndices"></param>
    /// <returns></returns>
    public IEnumerable<CitpElementLibraryInformation>           GetElementLibraryInformation  (MsexLibraryType libraryType, MsexLibraryId? parentLibraryId, IEnumerable<byte> libraryIndices)
    {
        return
        [
            new CitpElementLibraryInformation
            {
                Id = new MsexLibraryId(0, 0, 0, 0),
                DmxRangeMin = 1, // not supported
                DmxRangeMax = 0xFF, // not supported
                ElementCount = (ushort)m_mediaInformation.Count,
                LibraryCount = 0,
                Name = "Media",
                Number = 0, // not supported (used with DMX input)
                SerialNumber = m_mediaSerialNumber,
            }
        ];
    }
    
    
    /// <summary>
    /// Returns media information about the required elements.
    /// </summary>
    /// <param name="libraryId"></param>
    /// <param name="elementNumbers"></param>
    /// <returns></returns>
    public IEnumerable<CitpMediaInformation>                    GetMediaElementInformation    (MsexId libraryId, IEnumerable<byte> elementNumbers)
    {
        // An empty request means every element, in dictionary order. The iterator is lazy, so it
        // reads the table current when the caller enumerates it.
        if (!elementNumbers.Any()) elementNumbers = m_mediaInformation.Select(a => a.Key);
        foreach (byte e in elementNumbers)
        {
            // Unknown element numbers are skipped instead of failing the request.
            if (!m_mediaInformation.TryGetValue(e, out var r)) continue;
            yield return r;
        }
    }
    /// <summary>
    /// Returns FX information about the required elements.
    /// </summary>
    /// <param name="libraryId"></param>
    /// <param name="elementNumbers"></param>
    /// <returns></returns>
    IEnumerable<CitpEffectInformation>                          GetEffectElementInformation   (MsexId libraryId, IEnumerable<byte> elementNumbers) => []; // not suported
    /// <summary>
    /// Effects are not offered, so both the public method and the explicit interface method return
    /// nothing.
    /// </summary>
    IEnumerable<CitpEffectInformation> ICitpMediaServerDevice.GetEffectElementInformation(MsexId libraryId, IEnumerable<byte> elementNumbers) => []; // not supported
    /// <summary>
    /// Returns video source information about the required number.
    /// </summary>
    /// <param name="libraryType"></param>
    /// <param name="libraryId"></param>
    /// <param name="elementNumbers"></param>
    /// <returns></returns>
    public IEnumerable<CitpGenericInformation>                  GetGenericElementInformation  (MsexLibraryType libraryType, MsexLibraryId libraryId, IEnumerable<byte> elementNumbers) => []; //not supported

    /// <summary>
    /// Returns thumbnails for the required elements.
    /// </summary>
    /// <param name="request"></param>
    /// <param name="libraryType"></param>
    /// <param name="libraryIds"></param>
    /// <returns></returns>
    public IEnumerable<Tuple<MsexId, CitpImage>>                GetElementLibraryThumbnails   (CitpImageRequest request, MsexLibraryType libraryType, IEnumerable<MsexId> libraryIds) => []; // not supported

    /// <summary>
    /// Returns thumbnails for the required elements.
    /// </summary>
    /// <param name="request"></param>
    /// <param name="libraryType"></param>
    /// <param name="libraryId"></param>
    /// <param name="elementNumbers"></param>
    /// <returns></returns>
    public IEnumerable<Tuple<byte, CitpImage>>                  GetElementThumbnails          (CitpImageRequest request, MsexLibraryType libraryType, MsexId libraryId, IEnumerable<byte> elementNumbers)
    {
        // Same selection rules as GetMediaElementInformation. DmxRangeMin-1 turns the element back
        // into its slot Id for the thumbnail lookup.
        if (!elementNumbers.Any()) elementNumbers = m_mediaInformation.Select(a => a.Key);
        foreach (byte e in elementNumbers)
        {
            if (!m_mediaInformation.TryGetValue (e, out var c)) continue;
            yield return new Tuple<byte, CitpImage>(e, getMediaThumbnail (c.DmxRangeMin-1, request));
        }
    }
    #endregion
    #region Video sources implementation

    /// <summary>
    /// Set by the slot events and cleared by evaluate() after a library rebuild.
    /// </summary>
    public bool HasLibraryBeenUpdated {get; set;}
    /// <summary>
    /// Set by the DMX input events and cleared by evaluate() after a layer rebuild.
    /// </summary>
    public bool HasLayersBeenUpdated  {get; set;}
    public IReadOnlyDictionary<int, CitpVideoSourceInformation> VideoSources => m_videoSources;
    /// <summary>
    /// Get frame from stage. Stage are considered as vide sources since it use the same property: width and height.
    /// </summary>
    /// <param name="sourceId"></param>
    /// <param name="request"></param>
    /// <returns></returns>
    public CitpImage GetVideoSourceFrame(int sourceId, CitpImageRequest request)
    {
        (int requestWidth, int requestHeight) =  (request.FrameWidth, request.FrameHeight);

        // For BMP, the requested size goes through BitmapHelpers.restrainSize with 120 before the
        // lookup, so the stream is keyed and rendered at that size.
        if (request.Format == MsexImageFormat.BMP)
        {
            Size restrainedSize = BitmapHelpers.restrainSize(requestWidth, requestHeight, 120);
            (requestWidth, requestHeight) = (restrainedSize.Width, restrainedSize.Height);
        }

        // A stream is reused only when stage index, size and format all match; any other
        // combination gets its own stream.
        VideoStream stream = m_videoStreams.FirstOrDefault(s => s.StageIndex == sourceId && s.Width == requestWidth && s.Height == requestHeight && s.Format == request.Format);
        if (stream == null)
        {
            // A source id beyond the current stages gets no stream and falls through to the 1x1
            // placeholder.
            Stage stage = m_stages.Count > sourceId ? m_stages[sourceId] : null;
            if (stage != null)
            {
                stream = new VideoStream(sourceId, stage, m_console, m_console.StageMerger, requestWidth, requestHeight, request.Format, request.IsBgrOrder);
                // Copy and swap, so the server loop can scan or expire the previous list at the
                // same time.
                var newList = new List<VideoStream>(m_videoStreams);
                newList.Add(stream);
                m_videoStreams = newList;
            }

        }
        if (stream != null)
        {
            // Marking the request keeps the stream alive past the 10 s expiry in the server loop.
            stream.LastUpdateTimeMs = m_stopWatch.ElapsedMilliseconds;
            // Both JPEG members of the enum are treated alike, as are both PNG members below.
            if (stream.Format == MsexImageFormat.JPEG || stream.Format == MsexImageFormat.Jpeg)
            {
                return new CitpImage(request, stream.computeImageData(System.Drawing.Imaging.ImageFormat.Jpeg), stream.Width, stream.Height);
            }
            else if (stream.Format == MsexImageFormat.PNG || stream.Format == MsexImageFormat.Png)
            {
                return new CitpImage(request, stream.computeImageData(System.Drawing.Imaging.ImageFormat.Png), stream.Width, stream.Height);
            }
            else if (stream.Format == MsexImageFormat.BMP)
            {
                // BMP is the stream's raw pixel buffer, with no encoding.
                return new CitpImage(request, stream.snapshotBuffer(), stream.Width, stream.Height);
            }
        }
        // Placeholder for unknown sources and unhandled formats: a 1x1 image of 3 zero bytes.
        return new CitpImage(request, new byte[3], 1, 1);
    }

    /// <summary>
    /// Loads the slot's preview image and resizes or converts it to 24-bit RGB. It returns that
    /// image encoded as JPEG or PNG, or as raw pixels for BMP. Missing images, other formats and
    /// any exception all produce the 1x1 placeholder; exceptions also raise a status warning.
    /// </summary>
    public CitpImage getMediaThumbnail(int slotId, CitpImageRequest request)
    {
        Bitmap resized          = null;
        try
        {
            // A slot with no image, or an image that is not a BitmapSource, gets the placeholder.
            BitmapSource original     = ViewConstants.imageForMediaSlot(m_console.MediaManager.getSlot(slotId)) as BitmapSource;
            if (original == null)
            {
                return new CitpImage(request, new byte[3], 1, 1);
            }

            // The converted bitmap is only needed until the resized copy exists, so it is disposed
            // at the end of this block.
            using (Bitmap bitmap = BitmapHelpers.convertToBitmap(original))
            {
                Size restrainedSize = BitmapHelpers.restrainSize(request.FrameWidth, request.FrameHeight, 120);
                if (restrainedSize.Width != bitmap.Size.Width || restrainedSize.Height != bitmap.Size.Height)
                {
                    // Only a size mismatch triggers a resize. Both branches produce a 24bpp image,
                    // so getPixels always returns 3 bytes per pixel.
                    resized = BitmapHelpers.resizeUniformFill(bitmap, restrainedSize.Width, restrainedSize.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                }
                else
                {
                    resized = BitmapHelpers.convertToFormat(bitmap, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                }
            }

            using (MemoryStream ms = new MemoryStream() )
            {
                if (request.Format == MsexImageFormat.JPEG)
                {
                    resized.Save(ms, ImageFormat.Jpeg);

                    // ToArray copies the encoded bytes, so disposing resized in finally does not
                    // affect the returned image.
                    return new CitpImage(request, ms.ToArray(), resized.Width, resized.Height);
                }
                else if (request.Format == MsexImageFormat.PNG)
                {
                    resized.Save(ms, ImageFormat.Png);

                    return new CitpImage(request, ms.ToArray(), resized.Width, resized.Height);
                }
                else if (request.Format == MsexImageFormat.BMP)
                {
                    // A 24bpp GDI bitmap stores each pixel as B, G, R in memory, so raw pixels can
                    // be sent unchanged when the client asks for BGR.
                    if (request.IsBgrOrder)
                    {
                        return new CitpImage(request, getPixels(resized), resized.Width, resized.Height);
                    }
                    else
                    {
                        byte[] bgrData = getPixels(resized);
                        // The pixel count is width times height, which matches the tightly packed
                        // rows that getPixels returns.
                        swapBGRtoRGB(bgrData, resized.Width * resized.Height);
                        return new CitpImage(request, bgrData, resized.Width, resized.Height);
                    }

                }
                // Formats other than JPEG, PNG and BMP get the placeholder.
                return new CitpImage(request, new byte[3], 1, 1);
            }
        }
        catch (Exception ex)
        {
            Status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.INTERNAL, "Error when getting media thumbnail", ex);
            return new CitpImage(request, new byte[3], 1, 1);
        }
        finally
        {
            // Runs on every path, including the early returns, so resized is always released.
            resized?.Dispose();
        }
    }

    /// <summary>
    /// Copies only each row's pixel bytes and drops the stride padding. For example, width 5 at 24
    /// bpp gives rowBytes (5*24+7)/8 = 15, while the stride may be 16. The result is tightly
    /// packed, rowBytes times height bytes, top row first.
    /// </summary>
    public static byte[] getPixels(Bitmap source)
    {
        // lock bitmap
        System.Drawing.Imaging.BitmapData bmpData = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, source.PixelFormat );
        // copy to r,g,b arrays
        int         rowBytes = (source.Width * System.Drawing.Image.GetPixelFormatSize(source.PixelFormat) + 7) / 8;
        byte[]      bmpBytes = new byte[rowBytes * bmpData.Height];
        for (int y = 0; y < bmpData.Height; ++y)
            Marshal.Copy(IntPtr.Add(bmpData.Scan0, y * bmpData.Stride), bmpBytes, y * rowBytes, rowBytes);
        // unlock bitmap
        source.UnlockBits(bmpData);

        return bmpBytes;
    }

    /// <summary>
    /// Expects tightly packed 3-byte pixels and exchanges the first and third byte of each pixel in
    /// place. It throws if nbPixels*3 exceeds the array length.
    /// </summary>
    public static void swapBGRtoRGB(byte[] data, int nbPixels)
    {
        for (int i = 0, nbBytes = nbPixels * 3; i < nbBytes; i += 3)
        {
            byte orgB = data[i];
            data[i] = data[i + 2];
            data[i + 2] = orgB;
        }
    }


    /// <summary>
    /// Information about each video source (stage). Must be thread-safe.
    /// </summary>
    private class VideoStream : IDisposable
    {
        /// <summary>
        /// A 1-pixel margin kept clear around the drawn points.
        /// </summary>
        private const int       PREVIEW_BLACK_BORDER_SIZE = 1;
        public byte[] Buffer {get; private set;}
        private byte[] BackBuffer        {get; set;}
        private Bitmap Bitmap  {get; set;}
        /// <summary>
        /// Unmanaged memory that backs Bitmap; it is allocated only for non-BMP formats.
        /// </summary>
        private IntPtr BufferPtr {get; set;} = IntPtr.Zero;
        private readonly object      m_bufferLock = new object();
        /// <summary>
        /// When true, pixels come from the merged frame instead of the strip's own pixel data.
        /// </summary>
        private bool            m_showMerge  = true;
        private Stage                 m_stage;
        private StageMerger           m_stageMerger;
        private Console               m_console;
        private int                   m_stride;
        private bool                  m_isBGR;
        public VideoStream(int stageIndex, Stage stage, Console console , StageMerger stageMerger, int width, int height, MsexImageFormat format, bool isBgr)
        {
            StageIndex    = stageIndex;
            Width         = width;
            Height        = height;
            Format        = format;
            m_stage       = stage;
            m_stageMerger = stageMerger;
            m_console     = console;
            m_isBGR       = isBgr;

            // BMP uses a tight 3-bytes-per-pixel stride and no Bitmap. Other formats use the GDI
            // stride from BitmapHelpers.Stride, with an unmanaged buffer wrapped by a Bitmap for
            // encoding.
            if (format == MsexImageFormat.BMP)
            {
                m_stride = width*3;
            }
            else
            {
                m_stride = BitmapHelpers.Stride(width, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                int bufferSize = height*m_stride;
                BufferPtr = Marshal.AllocHGlobal(bufferSize);
                Bitmap = new Bitmap(width, height, m_stride, System.Drawing.Imaging.PixelFormat.Format24bppRgb, BufferPtr);
            }

            // Both buffers have the same size, so swapping them never changes the frame layout.
            Buffer = new byte[height * m_stride];
            BackBuffer = new byte[height * m_stride];
            
            // Allocate buffers and attach listeners
            m_stageMerger.MergedFrameReady += M_stageMerger_ValuesReadyForMonitor;
        }

        /// <summary>
        /// Only valid for non-BMP streams, which have a Bitmap. The front buffer is copied into the
        /// Bitmap's memory under the lock, then encoded outside it so that rendering is not held
        /// up.
        /// </summary>
        public byte[] computeImageData(ImageFormat format)
        {
            lock (m_bufferLock)
                Marshal.Copy(Buffer, 0, BufferPtr, Buffer.Length);
            
            using (MemoryStream ms = new MemoryStream() )
            {
                Bitmap.Save(ms, format);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns a copy, so later swaps or clears cannot change bytes already handed to the
        /// client.
        /// </summary>
        public byte[] snapshotBuffer()
        {
            lock (m_bufferLock)
                return  (byte[]) Buffer.Clone();     
        }
        
        /// <summary>
        /// Called for each merged frame. A stage with no mapped strips is shown black at once.
        /// Otherwise the frame is drawn into BackBuffer and swapped in only when the drawing is
        /// valid, so a rejected frame leaves the previous one visible.
        /// </summary>
        private void M_stageMerger_ValuesReadyForMonitor(MergedFrame frame)
        {
            // Shortcut case
            if (m_stage.MappedStrips.Count == 0)
            {
                lock (m_bufferLock)
                    Array.Clear(Buffer, 0, Buffer.Length);
                return;
            }

            int  stride = m_stride;
            // GDI bitmaps need BGR, so non-BMP streams always draw in BGR; BMP streams follow the
            // client's requested byte order.
            if (updateBitmap(m_stage, frame, BackBuffer, stride, Format != MsexImageFormat.BMP || m_isBGR))
            {
                lock (m_bufferLock)
                    (Buffer, BackBuffer) = (BackBuffer, Buffer);
            }
        }
        /// <summary>
        /// Clears data and plots each strip point as a 5-pixel cross, scaled from stage coordinates
        /// into the preview inside the border. For example, Width 100 and stage.Width 51 give width
        /// 98 and dw 97/50 = 1.94, so stage x 50 lands at 97. With the cross and the border it
        /// reaches column 99 at most. The result is true only if at least one strip was drawn and
        /// no active strip lacked merged data.
        /// </summary>
        private bool updateBitmap(Stage stage, MergedFrame frame, byte[] data, int stride, bool isBGR)
        {
            bool valid           = false;
            Array.Clear(data, 0, data.Length);

            int width            = Width  - 1 - PREVIEW_BLACK_BORDER_SIZE;
            int height           = Height - 1 - PREVIEW_BLACK_BORDER_SIZE;

            double   dw            = (width  - 1) / (double) (stage.Width  - 1);
            // The vertical scale subtracts the border once more than the horizontal scale. Height
            // 100 with stage.Height 51 gives dh 96/50 = 1.92.
            double   dh            = (height - 1 - PREVIEW_BLACK_BORDER_SIZE) / (double) (stage.Height - 1);
            
            Console console       = m_console;
            foreach (MappedString strip in stage.MappedStrips)
            {
                IntPoint[]      points           = strip.Points;
                ReadOnlySpan<Constants.RGB>  pixels           = strip.Pixels;
                float                        redMult          = strip.redMult;
                float                        greenMult        = strip.greenMult;
                float                        blueMult         = strip.blueMult;
                
                if (m_showMerge)
                {
                    // Without merged data, an inactive stage just skips the strip. An active stage
                    // rejects the whole frame, even if earlier strips were drawn.
                    if (!frame.tryGetMergedStrip(strip, out var merged))
                    {
                        // if no merged data, then stage is not active
                        if (!stage.IsActive) continue;
                        valid = false;
                        break;
                    }

                    var        mergedPixels = merged.Pixels;
                    pixels    = mergedPixels;
                    redMult   = merged.redMult;
                    greenMult = merged.greenMult;
                    blueMult  = merged.blueMult;
                }

                valid = true;
                // The console supplies per-strip LED preview colour components, which the R, G and
                // B values scale below.
                console.LEDPreviewColorCompsFor(strip, out var lr, out var lg, out var lb);

                for (int n = 0; n < points.Length && n < pixels.Length; n++)
                {
                    // An X of 0xFFFF marks a point that is not drawn.
                    if (points[n].X == 0xFFFF)    continue;

                    // Adding 0.5 before the int cast rounds to the nearest pixel for the
                    // non-negative coordinates.
                    var yPos = (int) (points[n].Y * dh + 0.5);
                    var xPos = (int) (points[n].X * dw + 0.5);
                    
                    Constants.RGB multiplier = new();
                    multiplier.add(lr.multRet(pixels[n].R / 255f * redMult));
                    multiplier.add(lg.multRet(pixels[n].G / 255f * greenMult));
                    multiplier.add(lb.multRet(pixels[n].B / 255f * blueMult));
                    
                    byte b = multiplier.B;
                    byte g = multiplier.G;
                    byte r = multiplier.R;
                    // Swaps red and blue when the output must be RGB, so setPixelBGR writes them
                    // in the right order.
                    if (!isBGR)        Constants.swap(ref b, ref r);
                    
                    // Draws the top, left, centre, right and bottom pixels of the cross around the
                    // point.
                    setPixelBGR(data, xPos   ,  yPos-1 , stride, b ,g,r);
                    setPixelBGR(data, xPos-1,  yPos+0  , stride, b ,g,r);
                    setPixelBGR(data, xPos,    yPos+0  , stride, b ,g,r);
                    setPixelBGR(data, xPos+1,  yPos+0  , stride, b ,g,r);
                    setPixelBGR(data, xPos   ,  yPos+1   , stride, b ,g,r);
                    
                }
            }

            return valid;
        }

        /// <summary>
        /// Offsets x and y by the border and writes 3 bytes at that spot. For x 0, y 0 and stride
        /// 300, that is pos 303. Math.Max keeps the brighter value per channel where dots overlap.
        /// </summary>
        private void setPixelBGR(byte[] data, int x, int y, int stride, byte b, byte g, byte r)
        {
            int pos   = ((y+PREVIEW_BLACK_BORDER_SIZE) * stride) + ((x+PREVIEW_BLACK_BORDER_SIZE) * 3);

            data[pos]   = Math.Max(data[pos] , b);
            data[pos+1] = Math.Max(data[pos+1] , g);
            data[pos+2] = Math.Max(data[pos+2] , r);
        }

        /// <summary>
        /// Detaches from the merger before freeing memory, so no later frame is drawn by this
        /// stream. BufferPtr is zeroed so a second call does not free it twice.
        /// </summary>
        public void Dispose()
        {
            m_stageMerger.MergedFrameReady -= M_stageMerger_ValuesReadyForMonitor;
                        
            Bitmap?.Dispose();
            if (BufferPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(BufferPtr);
            }
            BufferPtr = IntPtr.Zero;
        }
        /// <summary>
        /// Elapsed milliseconds on the server stopwatch at the last request; the server loop
        /// compares it against 10 s.
        /// </summary>
        public long    LastUpdateTimeMs {get; set;}
        public int     StageIndex {get; private set;}
        public int     Width {get;}
        public int     Height {get;}
        public MsexImageFormat Format {get; private set;}
    }
    #endregion
    #region Media/source implementation

    /// <summary>
    /// Base for the layers reported to clients. evaluate() in a subclass sets m_curMedia and
    /// m_curMediaInfo, and the properties below derive the layer's reported status from them, the
    /// stage and the DMX input settings.
    /// </summary>
    public abstract class Layer : ILayer
    {
        protected Console    m_console;
        protected CITPServer m_server;
        protected Stage      m_stage;
        protected CitpMediaInformation m_curMediaInfo;
        protected MediaSource        m_curMedia;
        protected int        m_stageIndex;

        public abstract void evaluate();
        public Layer(CITPServer server, Console console, Stage stage, int stageIndex)
        {
            m_server    = server;
            m_console   = console;
            m_stage     = stage;
            m_stageIndex = stageIndex;
        }


        public CitpDmxConnectionString DmxSource 
        {
            get 
            {
                // Each stage takes 8 DMX channels in basic mode and 15 in extended mode. For
                // example, address 0, extended mode and stage index 2 give channel 0 + 30 + 1 =
                // 31.
                int step = m_console.InputManager.DMXControlMode == InputManager.EDMXControlMode.basic? 8 : 15;
                int channel = m_console.InputManager.DMXAddress + step * m_stageIndex + 1;
                if (m_console.InputManager.DMXInputMode == InputManager.EInputMode.ArtNet)
                {
                    // Art-Net gets the universe split into high and low bytes; universe 0x0102
                    // becomes 1 and 2.
                    int network = m_console.InputManager.DMXUniverse;
                    int univerMSB = (network & 0xff00) >> 8;
                    int univerLSB = network & 0x00FF;
                    return CitpDmxConnectionString.FromArtNet(univerMSB, univerLSB, channel);
                }
                else if (m_console.InputManager.DMXInputMode == InputManager.EInputMode.sACN)
                {
                    return CitpDmxConnectionString.FromBsre131(m_console.InputManager.DMXUniverse, channel);
                }
                // Input modes other than Art-Net and sACN report a default connection string.
                return default;            
            }
        }
        public int  PhysicalOutput => 0xFF;
        public MsexLibraryType MediaLibraryType => MsexLibraryType.MEDIA;
        public int MediaLibraryIndex => 0;// not supported
        public MsexLibraryId MediaLibraryId => new MsexLibraryId(0, 0, 0, 0);
        /// <summary>
        /// Reports element 0 when no media is selected.
        /// </summary>
        public int       MediaIndex => m_curMediaInfo?.ElementNumber ?? 0;
        public string    MediaName
        {
            get
            {
                string name = m_curMediaInfo?.Name ?? "(None)";
                // Appends the count of extra layers, for example "003:Clip (+2)".
                if (m_stage.HasExtraLayers)
                    name = name + " (+" + m_stage.ExtraLayers.Count.ToString() + ")";
                return name;
            }
        }
        /// <summary>
        /// Converts the playback position to frames; 2000 ms at 30 fps is frame 60.
        /// </summary>
        public uint      MediaFrame => (uint) ((m_curMedia?.PositionMs ?? 0) * m_console.Player.DesiredFramesPerSecond / 1000);
        /// <summary>
        /// Reports 1 frame when no media is selected.
        /// </summary>
        public uint      MediaNumFrames => m_curMediaInfo?.MediaLength ?? 1;
        /// <summary>
        /// Fixed at 30, independent of the player's desired frame rate.
        /// </summary>
        public int       MediaFps => 30;
        public MsexLayerStatusFlags LayerStatusFlags
        {
            get
            {
                // Playing if the layer's own media plays. If it does not and the stage has extra
                // layers, the layer counts as playing when any enabled extra layer's source plays.
                // The console's evaluate lock, when present, is held while the extra layers are
                // enumerated.
                bool isPlaying = m_curMedia?.IsPlaying ?? false;
                if (!isPlaying && m_stage.HasExtraLayers)
                {
                    object evaluateLock = m_console?.EvaluateLock;
                    bool   lockTaken    = evaluateLock != null;
                    if (lockTaken) Monitor.Enter(evaluateLock);
                    try
                    {
                        foreach (EffectLayer layer in m_stage.ExtraLayers)
                        {
                            if (layer != null && layer.IsEnabled && (layer.Media?.Source?.IsPlaying ?? false))
                            {
                                isPlaying = true;
                                break;
                            }
                        }
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(evaluateLock);
                    }
                }
                return isPlaying ? MsexLayerStatusFlags.isPlaying : MsexLayerStatusFlags.isEmpty;
            }
        }
    }
    /// <summary>
    /// One layer per stage, showing whichever media zone is more visible.
    /// </summary>
    public class LayerBasicMode: Layer
    {
        public LayerBasicMode(CITPServer server, Console console, Stage stage, int stageIndex) : base(server, console, stage, stageIndex)
        {
        }

        public override void evaluate()
        {
            // Find out which zone is visible
            var selectedSlot = (m_stage.MediaZone1.Opacity > m_stage.MediaZone2.Opacity ? m_stage.MediaZone1 : m_stage.MediaZone2).Media;
            m_curMedia = selectedSlot?.Source;
            if (m_curMedia != null)
            {
                // Id + 1 matches the DmxRangeMin given to the slot's element; the result is null
                // if the slot is not in the current library.
                m_curMediaInfo = m_server.getMediaInfoByDMXMin(selectedSlot.Id + 1);
            }
            else
            {
                m_curMediaInfo = null;
            }
        }
    }
    /// <summary>
    /// One of the two layers per stage in extended mode; each one follows a fixed media zone.
    /// </summary>
    public class LayerExtendedMode: Layer
    {
        private int m_sideIndex;
        public LayerExtendedMode(CITPServer server, Console console, Stage stage, int stageIndex, int sideIndex) : base(server, console, stage, stageIndex)
        {
            m_sideIndex = sideIndex;
        }
        public override void evaluate()
        {
            bool leftSide = m_sideIndex == 0;
            // Side 0 reads media zone 1 and any other side reads zone 2, whatever their opacity.
            var selectedSlot = (leftSide? m_stage.MediaZone1 : m_stage.MediaZone2).Media;
            m_curMedia = selectedSlot?.Source;
            if (m_curMedia != null )
            {
                m_curMediaInfo = m_server.getMediaInfoByDMXMin(selectedSlot.Id + 1);
            }
            else
            {
                m_curMediaInfo = null;
            }
        }
    }
    #endregion

    /// <summary>
    /// Stops the server thread, which disposes the service and the video streams.
    /// </summary>
    public void Dispose()
    {
        stopServer();
        Status.clear();
    }
}
