using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using ELM.Model.Artnet;
using ELM.Model.Diagnostics;

namespace ELM.Model.Devices;

/// <summary>
/// Raised when a gateway's <c>presence</c> flips to unreachable. Edge-detected by
/// <see cref="GatewayHeartbeat"/>: fires once on the crossing, never per-poll.
/// </summary>
public sealed class GatewayPresenceChangedEventArgs : EventArgs
{
    public GatewayPresenceChangedEventArgs(Gateway gateway, GatewayPresence presence)
    {
        Gateway = gateway;
        Presence = presence;
    }

    public Gateway Gateway { get; }

    public GatewayPresence Presence { get; }
}

/// <summary>
/// Periodic ArtPoll + presence aging. Two jobs, one thread:
///
/// <list type="number">
/// <item><description>Ask the <see cref="ArtnetServer"/> to refresh its nodes
/// on a fixed cadence (default 10s), so replies keep
/// <see cref="Gateway.LastSeenUtc"/> fresh.</description></item>
///
/// <item><description>Age gateways: any <see cref="Gateway"/> whose
/// <see cref="Gateway.LastSeenUtc"/> is older than the offline-after
/// threshold flips to <see cref="GatewayPresence.Unreachable"/> and a
/// best-effort async ICMP probe fills in <see cref="Gateway.RespondsToPing"/>.</description></item>
/// </list>
/// </summary>
public sealed class GatewayHeartbeat : IDisposable
{
    private readonly DeviceRegistry m_registry;
    private readonly Func<ArtnetServer?> m_serverProvider;
    private readonly Func<DateTime> m_nowUtc;
    private readonly object m_lifecycleLock = new();

    // Bound on Start; cleared by Stop.
    private AutoResetEvent? m_signal;
    private Thread? m_worker;
    private volatile bool m_running;
    private bool m_disposed;

    // Observation-window floor. Set on Start and ResetObservationWindow, and
    // lazily by PollOnceForTest when still unset.
    private DateTime m_observingSinceUtc;
    // Test seam: when true, scheduleProbe runs its body on the calling
    // thread instead of Task.Run, so the test store is synchronous.
    private bool m_probeInline;

    /// <summary>
    /// serverProvider may be null; broadcastPoll then skips the broadcast but aging still runs.
    /// </summary>
    public GatewayHeartbeat(DeviceRegistry registry, Func<ArtnetServer?> serverProvider, Func<DateTime>? nowUtc = null)
    {
        if (registry == null)
        {
            throw new ArgumentNullException(nameof(registry));
        }

        m_registry = registry;
        m_serverProvider = serverProvider;
        m_nowUtc = nowUtc ?? (() => DateTime.UtcNow);
        // The lambda reads PingTimeoutMs on each call, so later changes take effect without
        // rewiring the probe.
        PingProbe = ip => PingHost(ip, PingTimeoutMs);
    }

    /// <summary>
    /// When <see langword="true"/>, the heartbeat polls and ages gateways.
    /// Flip this <see langword="false"/> at runtime to quiet the LAN without
    /// disposing — the worker thread keeps running so re-enabling is cheap.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Cadence between ArtPoll broadcasts, seconds (default 10s, clamped to
    /// 1..3600 when waiting).
    /// </summary>
    public int PollIntervalSeconds { get; set; } = 10;

    /// <summary>
    /// Seconds of silence after which a gateway flips to
    /// <see cref="GatewayPresence.Unreachable"/> (default 30s, clamped to
    /// 2..86400 when aging). A gateway not yet seen online counts its silence
    /// from the heartbeat's observation start.
    /// </summary>
    public int OfflineAfterSeconds { get; set; } = 30;

    /// <summary>
    /// Timeout per ping, in milliseconds (default 1000). The default
    /// <see cref="PingProbe"/> reads this on every probe.
    /// </summary>
    public int PingTimeoutMs { get; set; } = defaultPingTimeoutMs;

    private const int defaultPingTimeoutMs = 1000;

    /// <summary>
    /// Probe used on gateways that went unreachable. Default is an in-process
    /// ICMP ping via <see cref="PingHost"/>. The argument is the IP string;
    /// the return is <see langword="true"/> on reply, <see langword="false"/>
    /// on no-reply, <see langword="null"/> on probe-error.
    /// </summary>
    public Func<string, bool?> PingProbe { get; set; }

    /// <summary>
    /// Optional pre-broadcast hook. Invoked on the heartbeat thread before
    /// each sweep, *before* <see cref="Model.Artnet.ArtnetServer.refreshServerNodes"/>,
    /// so that the reception side is ready before replies can come back.
    /// </summary>
    public Action ArmReceptionHook { get; set; }

    /// <summary>
    /// Fires (on the thread that applies the registry update) on the
    /// online→unreachable crossing per gateway. Subscribers re-marshal to UI
    /// as needed.
    /// </summary>
    public event EventHandler<GatewayPresenceChangedEventArgs> PresenceChanged;

    /// <summary>
    /// Start the background pump. Safe to call before the server exists (the
    /// server provider may return <c>null</c>). No-op when already running or
    /// disposed.
    /// </summary>
    public void Start()
    {
        lock (m_lifecycleLock)
        {
            if (m_disposed || m_running)
            {
                return;
            }

            m_signal = new AutoResetEvent(false);
            m_running = true;
            // Aging of never-seen gateways counts from here, so each Start gives them a fresh
            // threshold.
            m_observingSinceUtc = m_nowUtc();

            m_worker = new Thread(pump)
            {
                IsBackground = true,
                Name = "elm-gateway-heartbeat",
            };
            m_worker.Start();
        }
    }

    /// <summary>
    /// Stop the pump and join (up to 2s). Unless disposed, <see cref="Start"/>
    /// spins a fresh worker afterwards.
    /// </summary>
    public void Stop()
    {
        Thread liveWorker;
        AutoResetEvent liveSignal;
        lock (m_lifecycleLock)
        {
            if (!m_running)
            {
                return;
            }

            // Cleared under the lock before signalling, so the worker sees false as soon as it
            // wakes.
            m_running = false;
            liveWorker = m_worker;
            liveSignal = m_signal;
            m_worker = null;
        }

        // Nudge the worker out of its wait.
        try
        {
            liveSignal?.Set();
        }
        catch
        {
            // Signal may already be disposed.
        }

        if (liveWorker != null && liveWorker.IsAlive)
        {
            try
            {
                // Bounded join: a worker stuck in a sweep is abandoned after 2s rather than
                // blocking the caller; it is a background thread.
                liveWorker.Join(TimeSpan.FromSeconds(2));
            }
            catch
            {
                // Worker may already be gone.
            }
        }

        try
        {
            liveSignal?.Dispose();
        }
        catch
        {
            // Already disposed.
        }

        lock (m_lifecycleLock)
        {
            // Only clear the field if a concurrent Start has not already installed a new signal.
            if (ReferenceEquals(m_signal, liveSignal))
            {
                m_signal = null;
            }
        }
    }

    public void Dispose()
    {
        lock (m_lifecycleLock)
        {
            if (m_disposed)
            {
                return;
            }

            // Flag set before Stop so a racing Start cannot spin up a new worker after disposal.
            m_disposed = true;
        }

        Stop();
    }

    /// <summary>
    /// Push the heartbeat's observation window to "now", so the
    /// <see cref="OfflineAfterSeconds"/> threshold starts counting silence
    /// afresh for gateways not yet seen online.
    /// </summary>
    public void ResetObservationWindow()
    {
        lock (m_lifecycleLock)
        {
            m_observingSinceUtc = m_nowUtc();
        }
    }

    /// <summary>
    /// Wake the pump out of its wait so the next sweep runs immediately.
    /// Safe to call from any thread.
    /// </summary>
    public void PollNow()
    {
        try
        {
            m_signal?.Set();
        }
        catch
        {
            // Signal may already be disposed.
        }
    }

    private void pump()
    {
        // Run a sweep promptly at start, then tick on an AutoResetEvent signal
        // so Stop / PollNow can break the wait without spinning.
        try
        {
            pollOnce();
        }
        catch (Exception ex)
        {
            Log.Error(eventSource, ex);
        }

        while (m_running)
        {
            // Read once into a local: Stop may null the field, and the wait must use the same
            // instance it checked.
            var sig = m_signal;
            if (sig == null)
            {
                break;
            }

            // Clamped to 1..3600 seconds before converting to milliseconds, so a zero or negative
            // setting cannot spin and a huge one cannot overflow the int; e.g. 10 gives a 10000 ms
            // wait.
            var waitMs = Math.Clamp(PollIntervalSeconds, 1, 3600) * 1000;
            try
            {
                sig.WaitOne(waitMs);
            }
            catch
            {
                // m_signal was disposed by another thread.
                break;
            }

            if (!m_running)
            {
                break;
            }

            try
            {
                pollOnce();
            }
            catch (Exception ex)
            {
                Log.Error(eventSource, ex);
            }
        }
    }

    /// <summary>
    /// Internal test seam: run one synchronous poll/age cycle. The
    /// <paramref name="inline"/> flag drives the ICMP probe to run on the
    /// calling thread instead of <c>Task.Run</c>, so the test store sees
    /// the probe's outcome before the call returns.
    /// </summary>
    internal void PollOnceForTest(bool inline = true)
    {
        var prev = m_probeInline;
        m_probeInline = inline;
        try
        {
            // A default value means Start never ran; without this every never-seen gateway would
            // look stale at once.
            if (m_observingSinceUtc == default)
            {
                m_observingSinceUtc = m_nowUtc();
            }

            pollOnce();
        }
        finally
        {
            m_probeInline = prev;
        }
    }

    internal void SetObservingSinceForTest(DateTime utc)
    {
        m_observingSinceUtc = utc;
    }

    private void pollOnce()
    {
        if (!Enabled)
        {
            return;
        }

        broadcastPoll();
        ageGateways();
    }

    private void broadcastPoll()
    {
        ArtnetServer server = null;
        try
        {
            server = m_serverProvider?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Error(eventSource, ex);
        }

        if (server == null)
        {
            return;
        }

        // Arm reception BEFORE refreshing: replies can arrive within the same
        // synchronous refreshServerNodes call.
        try
        {
            ArmReceptionHook?.Invoke();
        }
        catch (Exception ex)
        {
            // The hook is best-effort — log, carry on, do not crash the
            // heartbeat thread.
            Log.Error(eventSource, ex);
        }

        try
        {
            server.refreshServerNodes(verboseLog: false);
        }
        catch (Exception ex)
        {
            Log.Error(eventSource, ex);
        }
    }

    private void ageGateways()
    {
        // Snapshot rather than iterate-while-mutating, and re-check each entry
        // inside the apply call — the catalogue can move under us.
        var now = m_nowUtc();
        DateTime observationStart;
        lock (m_lifecycleLock)
        {
            observationStart = m_observingSinceUtc;
        }

        // Falling back to now means nothing not yet online can go stale on this sweep.
        if (observationStart == default)
        {
            observationStart = now;
        }

        // Live read of the offline threshold, clamped to a sane range.
        var timeout = Math.Clamp(OfflineAfterSeconds, 2, 86400);

        m_registry.SnapshotForSerialization(out var gateways, out _);
        for (var i = 0; i < gateways.Count; i++)
        {
            var gateway = gateways[i];
            if (gateway == null)
            {
                continue;
            }

            var priorPresence = gateway.Presence;
            var lastSeen = gateway.LastSeenUtc;

            // Unreachable is terminal for this loop; only an incoming reply elsewhere can move it
            // back, so no repeat events or probes.
            if (priorPresence == GatewayPresence.Unreachable)
            {
                continue;
            }

            // Stale = "no reply this long". An online gateway counts from its
            // LastSeenUtc; any other gateway counts from the heartbeat's
            // observation start.
            bool wentStale;
            if (priorPresence == GatewayPresence.Online)
            {
                // An online gateway with no LastSeenUtc never ages out here; e.g. timeout 30, last
                // seen 31s ago makes it stale.
                wentStale = lastSeen != default && (now - lastSeen).TotalSeconds > timeout;
            }
            else
            {
                // Not-yet-online gateways count from the observation start, so a gateway never
                // heard from still flips once the window passes the threshold.
                wentStale = (now - observationStart).TotalSeconds > timeout;
            }

            if (!wentStale)
            {
                continue;
            }

            var key = gateway.Key;

            // The snapshot decision is only a hint; the lambda re-reads the live entry so a
            // concurrent reply or flip wins.
            m_registry.ApplyGatewayUpdateOnUI(key, live =>
            {
                // Re-check inside the apply lambda: an ArtPollReply may have
                // landed between snapshot and now and refreshed the entry.
                if (live.Presence == GatewayPresence.Online
                    && live.LastSeenUtc != default
                    && (now - live.LastSeenUtc).TotalSeconds <= timeout)
                {
                    return;
                }

                if (live.Presence == GatewayPresence.Unreachable)
                {
                    // Already flipped elsewhere. No second event.
                    return;
                }

                live.Presence = GatewayPresence.Unreachable;
                Log.EventWarn(eventSource, "gateway-presence-unreachable", (
                    "key", live.Key),
                    ("ip", live.Ip),
                    ("longName", live.LongName),
                    ("lastSeenUtc", live.LastSeenUtc == default ? "never" : live.LastSeenUtc.ToString("o")));
                // The event and probe run only after the presence is set, so a handler reading the
                // gateway already sees Unreachable.
                raisePresenceChanged(live, GatewayPresence.Unreachable);
                scheduleProbe(live);
            });
        }
    }

    private void scheduleProbe(Gateway gateway)
    {
        var probe = PingProbe;
        if (probe == null)
        {
            return;
        }

        // Ip and Key are copied before the probe runs off-thread, so later edits to the gateway do
        // not change what is pinged or updated.
        var ip = gateway.Ip;
        if (string.IsNullOrWhiteSpace(ip))
        {
            return;
        }

        var key = gateway.Key;
        Action runProbeAndApply = () =>
        {
            bool? answered;
            try
            {
                answered = probe(ip);
            }
            catch (Exception ex)
            {
                Log.Error(eventSource, ex);
                return;
            }

            m_registry.ApplyGatewayUpdateOnUI(key, live =>
            {
                // The probe result is written only while the gateway is still Unreachable;
                // otherwise it describes a state that no longer holds.
                if (live.Presence != GatewayPresence.Unreachable)
                {
                    // Presence moved on while the probe was in flight — the
                    // probe's answer is a stale observation. Drop it.
                    return;
                }

                live.RespondsToPing = answered;
            });
        };

        if (m_probeInline)
        {
            runProbeAndApply();
            return;
        }

        // Off the heartbeat thread so a ping timeout up to 10s does not delay the next sweep.
        Task.Run(runProbeAndApply);
    }

    /// <summary>
    /// Real ICMP probe wired as the default <see cref="PingProbe"/>.
    /// Returns <see langword="false"/> on a non-success reply status,
    /// <see langword="true"/> on a successful reply, and <see langword="null"/>
    /// on an empty IP or any error.
    /// </summary>
    internal static bool? PingHost(string ip, int timeoutMs)
    {
        if (string.IsNullOrWhiteSpace(ip))
        {
            return null;
        }

        try
        {
            using var ping = new Ping();
            // The timeout is clamped to 100..10000 ms whatever PingTimeoutMs holds.
            var reply = ping.Send(ip, Math.Clamp(timeoutMs, 100, 10000));
            return reply == null ? null : reply.Status == IPStatus.Success;
        }
        catch
        {
            // PingException, SocketException, ArgumentException — null is
            // the "could not determine" outcome.
            return null;
        }
    }

    private void raisePresenceChanged(Gateway gateway, GatewayPresence presence)
    {
        // Copied to a local so an unsubscribe between the check and the call cannot null the
        // delegate.
        var handler = PresenceChanged;
        if (handler == null)
        {
            return;
        }

        try
        {
            handler(this, new GatewayPresenceChangedEventArgs(gateway, presence));
        }
        catch (Exception ex)
        {
            Log.Error(eventSource, ex);
        }
    }

    // Diagnostics source tag.
    private const string eventSource = "Infrastructure.Artnet:discovery/heartbeat";
}
