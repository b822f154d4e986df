using System;
using System.Net;
using ELM.Model.Artnet;
using ELM.Model.Diagnostics;

namespace ELM.Model.Devices;

/// <summary>
/// Owns RDM's lifecycle and subscription to the application's existing ArtnetServer.
/// Deliberately owns no socket: receive is refcounted through registerInputConsumer /
/// unregisterInputConsumer so an ArtRdm-only RDM user still gets a running input dispatch loop.
/// </summary>
public sealed class RdmManager : IDisposable
{
    /// <summary>
    /// Guards m_server, m_liveServer and m_disposed.
    /// </summary>
    readonly object m_lock = new();
    readonly GatewayDiscovery m_discovery;
    readonly RdmIngest m_ingest;

    ArtnetServer? m_server;
    /// <summary>
    /// The server currently registered as an input consumer. It can differ from m_server after a
    /// re-Attach until EnableLiveReception runs again.
    /// </summary>
    ArtnetServer? m_liveServer;
    bool m_disposed;

    public RdmManager(DeviceRegistry registry)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        m_discovery = new GatewayDiscovery(registry);
        m_ingest = new RdmIngest(registry);
    }

    public GatewayDiscovery Discovery => m_discovery;
    public RdmIngest Ingest => m_ingest;
    public ArtnetServer? AttachedServer { get { lock (m_lock) { return m_server; } } }

    /// <summary>Attach to an already-running ArtnetServer and start depending on its receive path.</summary>
    public void Attach(ArtnetServer server)
    {
        if (server == null) throw new ArgumentNullException(nameof(server));

        lock (m_lock)
        {
            // Attach after Dispose is ignored.
            if (m_disposed) return;
            // Unhooks any previous server first, so attaching the same server twice does not
            // double the handlers and an old server stops delivering events.
            detachCore_NoLock();
            m_server = server;
            server.ArtnetNodeDetected += OnArtnetNodeDetected;
            server.RdmReceived += OnRdmReceived;
        }
    }

    /// <summary>Detach from the server without taking ownership of it.</summary>
    public void Detach()
    {
        lock (m_lock) { detachCore_NoLock(); }
    }

    /// <summary>
    /// Turn on real socket reception for RDM (through registerInputConsumer so it stacks with
    /// other consumers). Separate from Attach/Detach because object lifetime and receive
    /// lifetime are not the same thing.
    /// </summary>
    public void EnableLiveReception()
    {
        ArtnetServer? oldServer = null;
        ArtnetServer? newServer = null;

        lock (m_lock)
        {
            if (m_disposed || m_server == null) return;
            // Already registered with this server. Registering again would add a second reference
            // that one unregister would not release.
            if (ReferenceEquals(m_liveServer, m_server)) return;

            if (m_liveServer != null) { oldServer = m_liveServer; m_liveServer = null; }
            newServer = m_server;
            m_liveServer = m_server;
        }

        // The register and unregister calls are made outside m_lock so the server's own code never
        // runs under this lock.
        oldServer?.unregisterInputConsumer(this);
        newServer?.registerInputConsumer(this);
    }

    public void DisableLiveReception()
    {
        ArtnetServer? oldServer = null;

        lock (m_lock)
        {
            if (m_liveServer != null) { oldServer = m_liveServer; m_liveServer = null; }
        }

        oldServer?.unregisterInputConsumer(this);
    }

    public void Dispose()
    {
        lock (m_lock)
        {
            if (m_disposed) return;
            // Only the first Dispose proceeds. Detach and DisableLiveReception take the lock
            // themselves, so they run after it is released.
            m_disposed = true;
        }

        Detach();
        DisableLiveReception();
    }

    void OnArtnetNodeDetected(ArtnetServer.ArtnetServerNode node)
    {
        if (node == null) return;

        try
        {
            // Feed discovery from the Artnet node already being tracked rather than opening
            // a second receive path; called outside m_lock.
            string gatewayMac = string.IsNullOrEmpty(node.sourceNicMac)
                ? m_server?.CurNetworkAdapter?.mac
                : node.sourceNicMac;

            // The key returned here is handed to ingest, so replies from this ip and bindIndex map
            // to the same gateway.
            string key = m_discovery.OnGatewayDiscovered(node.ip, node.longName, node.shortName, node.bindIndex, node.nbPorts, node.isConnected, DateTime.UtcNow, node.RdmEnabledUniverses, node.estaCode, node.oem, node.firmwareVersion, node.macAddress, node.rdmCapable, node.RdmDisabledUniverses, gatewayMac);
            m_ingest.NoteGateway(node.ip, node.bindIndex, key);
        }
        catch (Exception ex)
        {
            // Logged and swallowed so a failure never propagates back into the event that raised
            // it.
            Log.Error("RdmManager.OnArtnetNodeDetected", ex);
        }
    }

    void OnRdmReceived(byte[] data, IPEndPoint? remote)
    {
        try
        {
            m_ingest.OnRdmReceived(data, remote);
        }
        catch (Exception ex)
        {
            // Logged and swallowed, for the same reason as node detection.
            Log.Error("RdmManager.OnRdmReceived", ex);
        }
    }

    void detachCore_NoLock()
    {
        if (m_server != null)
        {
            m_server.ArtnetNodeDetected -= OnArtnetNodeDetected;
            m_server.RdmReceived -= OnRdmReceived;
            m_server = null;
        }
    }
}
