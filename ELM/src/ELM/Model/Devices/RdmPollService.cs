/*
 * Runs a background worker thread that performs RDM discovery and device polling through Art-Net
 * gateways. Work is built as scheduler items or transactions and executed by a TransactionQueue,
 * either directly or via an RdmPollScheduler; RDM packets go out through an RdmRequestBroker.
 * Public triggers such as ForceDiscoverNow, RefreshKnownNow and the ManualHold setter set flags
 * and wake an AutoResetEvent. The pump thread then checks entitlement and runs, in order, pending
 * force discovery, a pending quiet poll and the gated scheduled monitor. Terminal queue records
 * feed smoothed per-gateway response statistics that classify gateway health and publish it to the
 * registry, and failed liveness probes mark devices offline. Start must run before the pump does
 * anything; Stop cancels waits, empties the queue, joins the worker briefly and releases the
 * output and reception hooks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Acn.Rdm;
using ELM.Model.Artnet;
using ELM.Model.Diagnostics;
using ELM.Model.Transactions;

namespace ELM.Model.Devices
{
    /// <summary>
    /// Owns the monitor queue, scheduler and broker for its whole lifetime. Dispose disposes the
    /// scheduler and queue, while the broker is only cleared by Stop and ResetState.
    /// </summary>
    public sealed class RdmPollService : IDisposable
    {
        private readonly DeviceRegistry m_registry;
        /// <summary>
        /// Invoked on every send and sweep rather than cached, so a replaced or absent server is
        /// picked up immediately; a null result makes most operations return without doing
        /// anything.
        /// </summary>
        private readonly Func<ArtnetServer> m_serverProvider;
        private readonly RdmPollConfigStore m_config;
        /// <summary>
        /// Injectable UTC clock used for all interval arithmetic, so tests can drive the schedule
        /// without real time passing.
        /// </summary>
        private readonly Func<DateTime> m_nowUtc;

        /// <summary>
        /// Created by Start and disposed and nulled by Stop, so triggers call it with ?. and are
        /// harmless while the service is stopped.
        /// </summary>
        private AutoResetEvent m_signal;
        /// <summary>
        /// Serialises the Start, Stop and Dispose transitions and the replacement of m_signal and
        /// m_cts.
        /// </summary>
        private readonly object m_lifecycleLock = new object();
        private Thread m_worker;
        /// <summary>
        /// Cancelled by Stop so that settle waits and queue drains on the pump thread return
        /// promptly.
        /// </summary>
        private CancellationTokenSource m_cts;
        /// <summary>
        /// Volatile because the pump loop and the sweep loops read it while Start and Stop write it
        /// from other threads.
        /// </summary>
        private volatile bool m_running;
        private bool m_disposed;
        /// <summary>
        /// A 0/1 flag consumed with Interlocked.Exchange, so any number of requests made before the
        /// pump wakes collapse into one run.
        /// </summary>
        private int m_forceDiscoverPending;
        /// <summary>
        /// Same 0/1 consumption pattern as the force-discover flag, but it triggers a quiet poll of
        /// known devices.
        /// </summary>
        private int m_quietPollPending;

        /// <summary>
        /// Raw counter behind nextTxn; only the value folded into 1..255 ever goes on the wire.
        /// </summary>
        private int m_txn;

        /// <summary>
        /// Incremented per SendInteractiveAsync call so each interactive request gets a distinct
        /// sub-id.
        /// </summary>
        private int m_interactiveSeq;

        /// <summary>
        /// DateTime.MinValue makes the scheduled interval count as elapsed, so the first gate-open
        /// pass sweeps at once.
        /// </summary>
        private DateTime m_lastKnownPollUtc = DateTime.MinValue;

        /// <summary>
        /// Discovery sends counted for the current sweep and reported by logPollSweep.
        /// </summary>
        private int m_sweepTodCount;
        /// <summary>
        /// Device GET items submitted in the current sweep; discovery sends are deliberately not
        /// counted here.
        /// </summary>
        private int m_sweepGetCount;

        private readonly RdmRequestBroker m_broker;
        private readonly Action<byte[], IPEndPoint> m_sendRdm;

        private readonly TransactionQueue m_queue;
        private readonly RdmPollScheduler m_scheduler;

        /// <summary>
        /// Wait after the ArtPoll send before the gateway list is read back from the registry.
        /// </summary>
        private const int POLL_REPLY_SETTLE_MS = 500;
        /// <summary>
        /// Wait after the TOD flush and request sends have drained, before device reads begin.
        /// </summary>
        private const int FLUSH_SETTLE_MS = 2500;
        /// <summary>
        /// Used three ways: as the pump's maximum wait while scheduled polling is on, as the
        /// fallback interval when reading config fails, and as Stop's join timeout.
        /// </summary>
        private const int GATE_CHECK_MS = 2000;

        // ------------------------------------------------------------------
        // Per-gateway RDM response stats (gateway health), fed from the
        // monitor queue's record status changes. Only records that carry
        // their own GatewayKey are counted; records without one are
        // skipped rather than attributed to a guessed gateway.
        // ------------------------------------------------------------------
        private const double HealthAlpha = 0.3;       // new-sample weight in the EMA
        private const int    HealthMinSamples = 3;      // evidence floor before Warning/Bad is shown
        private const double HealthBadMissRate = 0.5;   // miss rate at/above which a gateway is Bad
        private const double HealthWarnMissRate = 0.15; // miss rate at/above which a gateway is Warning
        private const double HealthWarnAvgMs = 500.0;   // avg response at/above which a gateway is Warning

        /// <summary>
        /// Smoothed response state for one gateway. AvgMs -1 means no answered sample yet.
        /// LastHealth starts at an out-of-range enum value so the first classification always
        /// counts as a change and is published.
        /// </summary>
        private sealed class GatewayResponseStats
        {
            public double AvgMs = -1.0;
            public double MissRate;
            public int Samples;
            public GatewayHealth LastHealth = (GatewayHealth)(-1);
            // Last UI-published 10 ms avg bucket. int.MinValue is an
            // unreachable seed (avg bucket is bounded below by -1).
            public int LastAvgBucket = int.MinValue;
        }

        /// <summary>
        /// Keyed by the record's GatewayKey with ordinal, case-sensitive comparison.
        /// </summary>
        private readonly Dictionary<string, GatewayResponseStats> m_gatewayStats =
            new Dictionary<string, GatewayResponseStats>(StringComparer.Ordinal);

        /// <summary>
        /// Guards the dictionary and every entry's fields; only snapshots taken under it leave the
        /// lock.
        /// </summary>
        private readonly object m_statsLock = new object();

        // Entitlement gate checked by the pump before any automatic RDM
        // work; defaults to true until the app wires the real check.
        public Func<bool> IsEntitled { get; set; } = () => true;

        // Selection cap for the monitored device set.
        public Func<int> MaxMonitoredDevices { get; set; }
            = () => int.MaxValue;

        // Asked only by the scheduled-monitor gate.
        public Func<bool> IsContentActive { get; set; } = () => false;

        // Local clock for the monitoring window.
        public Func<DateTime> NowLocal { get; set; } = () => DateTime.Now;

        /// <summary>
        /// Optional arguments fall back to the system UTC clock, the default monitoring queue
        /// options and whatever defaults the scheduler and broker apply to a null argument.
        /// </summary>
        public RdmPollService(
            DeviceRegistry registry,
            Func<ArtnetServer> serverProvider,
            RdmPollConfigStore config,
            Func<DateTime> nowUtc = null,
            TransactionQueueOptions monitorQueueOptions = null,
            RdmPollSchedulerOptions schedulerOptions = null,
            Func<TimeSpan, CancellationToken, Task> brokerDelay = null)
        {
            m_registry = registry ?? throw new ArgumentNullException(nameof(registry));
            m_serverProvider = serverProvider ?? throw new ArgumentNullException(nameof(serverProvider));
            m_config = config ?? throw new ArgumentNullException(nameof(config));
            m_nowUtc = nowUtc ?? (() => DateTime.UtcNow);
            // Resolves the server on each send, so an RDM packet sent while the provider returns
            // null is silently dropped.
            m_sendRdm = (bytes, ep) =>
            {
                var server = m_serverProvider();
                server?.SendRdm(bytes, ep, null);
            };
            m_broker = new RdmRequestBroker(m_sendRdm, brokerDelay);
            m_queue = new TransactionQueue(monitorQueueOptions ?? DefaultMonitorOptions());
            // The scheduler feeds items into the same queue that direct Enqueue calls use, so both
            // paths share one execution order and one drain.
            m_scheduler = new RdmPollScheduler(m_queue, schedulerOptions);

            // Subscribe only after the scheduler is live.
            m_queue.RecordStatusChanged += OnQueueRecordStatusChanged;
        }

        /// <summary>
        /// Per-record gateway-response accounting, plus marking a device
        /// offline when its liveness probe fails without any answer.
        /// </summary>
        private void OnQueueRecordStatusChanged(object sender, TransactionRecordEventArgs a)
        {
            // Malformed event arguments are ignored rather than thrown back into the queue's event
            // chain.
            if (a == null || a.Record == null)
            {
                return;
            }

            var newStatus = a.NewStatus;
            // Only the two terminal outcomes Succeeded and Failed are counted; any other status
            // change is ignored here.
            if (newStatus != TransactionStatus.Succeeded &&
                newStatus != TransactionStatus.Failed)
            {
                return;
            }

            try
            {
                UpdateGatewayStats(a.Record, newStatus);
            }
            catch
            {
                // Stats accounting must never throw into the queue event chain.
            }

            // A liveness probe that failed with no NACK or ACK-timer reply means the device did
            // not answer. It is marked Offline unless it is already Missing, which is left
            // unchanged.
            if (newStatus == TransactionStatus.Failed)
            {
                var query = a.Record.Transaction as RdmQueryTransaction;
                if (query != null && query.IsLivenessProbe && !IsAnsweredError(a.Record.Error))
                {
                    try
                    {
                        // Applied through the registry's UI path; any exception is swallowed so
                        // the queue event chain never sees it.
                        m_registry.ApplyDeviceUpdateOnUI(query.Uid, dev =>
                        {
                            if (dev.Presence != DevicePresence.Missing)
                            {
                                dev.Presence = DevicePresence.Offline;
                            }
                        });
                    }
                    catch
                    {
                    }
                }
            }
        }

        // An answered RDM error (NACK or ACK-timer) means the gateway responded.
        private static bool IsAnsweredError(string error)
        {
            // Both NACK and ACK-timer failures count as the gateway having responded, both for
            // health statistics and for the liveness decision.
            return IsNackError(error) || IsAckTimerError(error);
        }

        private static bool IsNackError(string error)
        {
            // Matches on the text Log.Key returns for the key, so the error strings of failed
            // transactions must start with exactly that text for a NACK to be recognised.
            return !string.IsNullOrEmpty(error)
                && error.StartsWith(Log.Key("RdmPdl_nackPrefix"), StringComparison.Ordinal);
        }

        private static bool IsAckTimerError(string error)
        {
            return !string.IsNullOrEmpty(error)
                && error.StartsWith(Log.Key("RdmPdl_ackTimerPrefix"), StringComparison.Ordinal);
        }

        /// <summary>
        /// Worked example with HealthAlpha 0.3. A 40 ms success sets AvgMs to 40 and MissRate to 0.
        /// A following miss sets MissRate to 0.3. A 60 ms success then gives AvgMs 40*0.7+60*0.3 =
        /// 46 and MissRate 0.21. With Samples now 3, 0.21 &gt;= 0.15 classifies the gateway as
        /// Warning.
        /// </summary>
        private void UpdateGatewayStats(TransactionRecord record, TransactionStatus newStatus)
        {
            // Records without their own gateway identity are skipped.
            var gatewayKey = record.GatewayKey;
            if (string.IsNullOrEmpty(gatewayKey))
            {
                return;
            }

            // Answered RDM errors count as successes, so their duration also feeds the response
            // average.
            bool success = newStatus == TransactionStatus.Succeeded
                           || IsAnsweredError(record.Error);
            // A record without a duration contributes 0 ms, which pulls the average down.
            double avgMs = record.Duration.HasValue
                ? record.Duration.Value.TotalMilliseconds
                : 0.0;

            GatewayHealth health;
            double avgForUi;
            bool avgBucketChanged;
            lock (m_statsLock)
            {
                if (!m_gatewayStats.TryGetValue(gatewayKey, out var stats))
                {
                    stats = new GatewayResponseStats();
                    m_gatewayStats[gatewayKey] = stats;
                }

                if (success)
                {
                    // The first answered sample seeds the average directly instead of blending it
                    // with the -1 seed.
                    stats.AvgMs = stats.AvgMs < 0.0
                        ? avgMs
                        : stats.AvgMs * (1.0 - HealthAlpha) + avgMs * HealthAlpha;
                    stats.MissRate *= (1.0 - HealthAlpha);
                }
                else
                {
                    // A miss only moves MissRate toward 1 and leaves AvgMs untouched.
                    stats.MissRate = stats.MissRate * (1.0 - HealthAlpha) + HealthAlpha;
                }
                stats.Samples += 1;

                // Snapshot under the lock so publication uses point-in-time values.
                avgForUi = stats.AvgMs;
                health = ClassifyGatewayHealth(stats);
                // 10 ms dedupe bucket keeps the UI updates bounded.
                int avgBucket = avgForUi < 0.0 ? -1 : (int)Math.Truncate(avgForUi / 10.0);
                // Despite its name, this flag is also set when only the health state changes.
                avgBucketChanged = health != stats.LastHealth
                                   || avgBucket != stats.LastAvgBucket;
                stats.LastHealth = health;
                stats.LastAvgBucket = avgBucket;
            }

            if (!avgBucketChanged)
            {
                return;
            }

            try
            {
                // Published outside the lock, using the values snapshotted under it.
                m_registry.ApplyGatewayUpdateOnUI(gatewayKey, g =>
                {
                    g.AvgResponseMs = avgForUi;
                    g.Health = health;
                });
            }
            catch
            {
                // UI-bridge publication is best-effort.
            }
        }

        // Below HealthMinSamples a gateway stays Unknown; otherwise the
        // smoothed miss rate and average response time decide the state.
        private static GatewayHealth ClassifyGatewayHealth(GatewayResponseStats s)
        {
            // Checks run in order, so Bad wins over Warning. Three straight misses give MissRate
            // 0.3, then 0.51, then 0.657. The second miss would already be Bad, but it still shows
            // Unknown until the third sample.
            if (s.Samples < HealthMinSamples)
            {
                return GatewayHealth.Unknown;
            }
            if (s.MissRate >= HealthBadMissRate)
            {
                return GatewayHealth.Bad;
            }
            if (s.MissRate >= HealthWarnMissRate ||
                (s.AvgMs >= 0.0 && s.AvgMs >= HealthWarnAvgMs))
            {
                return GatewayHealth.Warning;
            }
            return GatewayHealth.Good;
        }

        /// <summary>
        /// Dropping the entries means the next record for each gateway starts from fresh seeds and
        /// republishes its health.
        /// </summary>
        private void ClearGatewayStats()
        {
            lock (m_statsLock)
            {
                m_gatewayStats.Clear();
            }
        }

        /// <summary>
        /// Exposes the same broker instance that every query transaction built here uses.
        /// </summary>
        public RdmRequestBroker Broker => m_broker;
        public TransactionQueue MonitorQueue => m_queue;

        /// <summary>
        /// Snapshot of the monitor queue's Priority / Background hopper depths.
        /// </summary>
        public void GetPollActivity(out int priority, out int background)
        {
            // Delegates to the scheduler; both counts are point-in-time values and may change
            // immediately.
            m_scheduler.SnapshotDepth(out priority, out background);
        }

        private static TransactionQueueOptions DefaultMonitorOptions()
        {
            // Used only when the constructor receives no queue options.
            return RdmMonitoringQueueOptions.Create();
        }

        // --- lifecycle ---

        /// <summary>Suspend DMX output while a monitor sweep runs.</summary>
        public Action<bool> ContentSuspendHook { get; set; }

        /// <summary>Arm loopback reception before polling.</summary>
        public Action ArmReceptionHook { get; set; }

        /// <summary>Disarm discovery reception when the service stops.</summary>
        public Action DisarmReceptionHook { get; set; }

        /// <summary>
        /// Configured output universes. When non-empty, discovery targets these.
        /// </summary>
        public Func<IReadOnlyList<int>> ConfiguredUniversesProvider { get; set; }

        // Pinned Monitor set source; null/empty -> selector auto mode.
        public Func<ISet<string>> PinnedMonitorUids { get; set; }

        /// <summary>Manual hold: scheduled monitoring paused.</summary>
        public bool ManualHold
        {
            // Read by evaluateGate on every pump pass and by the live abort predicate during a
            // sweep.
            get => m_manualHold;
            set
            {
                m_manualHold = value;
                // Wake the pump so the change is evaluated promptly.
                try { m_signal?.Set(); } catch { }
            }
        }

        private volatile bool m_manualHold;

        public MonitoringStatus Status => m_status;

        private volatile MonitoringStatus m_status = MonitoringStatus.Idle;
        public event EventHandler StatusChanged;

        /// <summary>
        /// Raises StatusChanged synchronously, only on an actual change, on the calling thread (the
        /// pump in normal operation). Handler exceptions are swallowed.
        /// </summary>
        private void setStatus(MonitoringStatus s)
        {
            if (m_status == s) return;
            m_status = s;
            try { StatusChanged?.Invoke(this, EventArgs.Empty); } catch { }
        }

        /// <summary>
        /// Does nothing after Dispose or while already running. Each run gets a new signal and
        /// cancellation source, because Stop disposes the previous ones.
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
                m_cts = new CancellationTokenSource();
                m_running = true;
                // A background thread, so it does not keep the process alive if Stop is never
                // called.
                m_worker = new Thread(pump)
                {
                    IsBackground = true,
                    Name = "ELM.RdmPollService"
                };
                m_worker.Start();
            }
        }

        /// <summary>
        /// Captures the worker, signal and cancellation source under the lock, then tears them down
        /// outside it so the join does not hold the lifecycle lock.
        /// </summary>
        public void Stop()
        {
            Thread worker;
            AutoResetEvent signal;
            CancellationTokenSource cts;

            lock (m_lifecycleLock)
            {
                if (!m_running)
                {
                    return;
                }

                // Cleared first so the pump and the sweep loops see it at their next check.
                m_running = false;
                worker = m_worker;
                signal = m_signal;
                cts = m_cts;
                m_worker = null;
            }

            // Cancelling before clearing lets any settle or drain the pump is blocked in return
            // instead of waiting out its timeout.
            try { cts?.Cancel(); } catch { }
            try { m_scheduler?.Clear(); } catch { }
            try { m_queue?.CancelAll(); } catch { }
            try { m_broker?.Clear(); } catch { }
            // A later run starts with fresh per-gateway stats.
            try { ClearGatewayStats(); } catch { }

            // Wakes the pump from WaitOne so it re-reads m_running and exits.
            try { signal?.Set(); } catch { }

            // Join with a modest bound so shutdown is never blocked indefinitely.
            if (worker != null && worker.IsAlive)
            {
                // Waits at most GATE_CHECK_MS; teardown continues even if the worker is still
                // running.
                try { worker.Join(GATE_CHECK_MS); } catch { }
            }

            try { signal?.Dispose(); } catch { }
            try { cts?.Dispose(); } catch { }

            lock (m_lifecycleLock)
            {
                // Fields are nulled only if a Start made during teardown has not already installed
                // replacements.
                if (ReferenceEquals(m_signal, signal))
                {
                    m_signal = null;
                }
                if (ReferenceEquals(m_cts, cts))
                {
                    m_cts = null;
                }
            }

            // Releases output suspension and reception arming even when no sweep was in progress.
            try { ContentSuspendHook?.Invoke(false); } catch { }
            try { DisarmReceptionHook?.Invoke(); } catch { }
        }

        /// <summary>
        /// Marks the service disposed before stopping so a concurrent Start cannot restart it, then
        /// unsubscribes from the queue and disposes the scheduler and queue.
        /// </summary>
        public void Dispose()
        {
            lock (m_lifecycleLock)
            {
                if (m_disposed)
                {
                    return;
                }

                m_disposed = true;
            }

            Stop();

            try
            {
                if (m_queue != null)
                {
                    m_queue.RecordStatusChanged -= OnQueueRecordStatusChanged;
                }
            }
            catch { }
            try { m_scheduler?.Dispose(); } catch { }
            try { m_queue?.Dispose(); } catch { }
        }

        private void EnsureMonitorStarted()
        {
            try
            {
                // Called before every enqueue or submit. A start failure is logged, and the caller
                // still submits its work.
                m_queue.Start();
            }
            catch (Exception ex)
            {
                Log.Error(Log.Key("RdmPdl_qStart"), ex);
            }
        }

        /// <summary>
        /// Clears pending requests, counters and stats without stopping the worker or touching the
        /// registry.
        /// </summary>
        public void ResetState()
        {
            Interlocked.Exchange(ref m_forceDiscoverPending, 0);
            Interlocked.Exchange(ref m_quietPollPending, 0);
            // After this, the next nextTxn call returns 1 again.
            Interlocked.Exchange(ref m_txn, 0);
            // Forget the last known poll time so the next activation sweeps immediately.
            m_lastKnownPollUtc = DateTime.MinValue;
            // Each step is wrapped separately, so a failure in one does not skip the rest.
            try { m_broker.Clear(); } catch { }
            try { ClearGatewayStats(); } catch { }
        }

        /// <summary>
        /// Manual force discovery. Sets the pending flag so the pump runs
        /// runForceDiscoveryWindow() on its next pass.
        /// </summary>
        public void ForceDiscoverNow()
        {
            // If the service is not running, the flag stays set and the work runs on the first
            // pump pass after Start.
            Interlocked.Exchange(ref m_forceDiscoverPending, 1);
            try { m_signal?.Set(); } catch { }
        }

        /// <summary>Cancel pending force discovery and queued poll work.</summary>
        public void AbortActivePoll()
        {
            // Leaves a pending quiet poll in place; only force discovery and already queued work
            // are dropped.
            Interlocked.Exchange(ref m_forceDiscoverPending, 0);
            try { m_scheduler.Clear(); } catch { }
            try { m_queue.CancelAll(); } catch { }
            try { m_signal?.Set(); } catch { }
        }

        /// <summary>
        /// Refresh of already-known devices without a registry Clear or a
        /// fresh discovery scan.
        /// </summary>
        public void RefreshKnownNow()
        {
            // Consumed by the pump, which runs an on-demand poll of the devices already in the
            // registry.
            Interlocked.Exchange(ref m_quietPollPending, 1);
            try { m_signal?.Set(); } catch { }
        }

        /// <summary>
        /// Queue an interactive re-read of one device. Never clears the
        /// device; on a miss the cached data stays.
        /// </summary>
        public void RefreshDevice(RdmUid uid)
        {
            // Runs on the caller's thread and only submits work; the reads complete later on the
            // queue.
            try { refreshDeviceCore(uid); }
            catch (Exception e) { Log.Error(Log.Key("RdmPdl_refreshErr"), e); }
        }

        // Monitor pump.

        private void pump()
        {
            // Each pass waits, then runs the flagged work followed by the scheduled monitor, so
            // scheduled sweeps never overlap manual ones.
            while (m_running)
            {
                // A local copy, because Stop may null the field while this pass is still using it.
                var signal = m_signal;
                if (signal == null)
                {
                    break;
                }

                int interval;
                try
                {
                    // Re-read every pass, so config changes take effect without a restart.
                    interval = currentIntervalMs();
                }
                catch (Exception ex)
                {
                    Log.Error(Log.Key("RdmPdl_cfgErr"), ex);
                    interval = GATE_CHECK_MS;
                }

                try
                {
                    // A signal and a timeout are handled the same way: both lead into one pass
                    // over the pending work.
                    signal.WaitOne(interval);
                }
                catch
                {
                    break;
                }
                if (!m_running)
                {
                    break;
                }

                try
                {
                    // Entitlement gate: no automatic RDM work without entitlement.
                    if (IsEntitled?.Invoke() != false)
                    {
                        // Force discovery runs before the quiet poll, so a poll requested at the
                        // same time reads the freshly discovered registry.
                        if (Interlocked.Exchange(
                                ref m_forceDiscoverPending, 0) != 0)
                        {
                            runForceDiscoveryWindow();
                        }

                        if (Interlocked.Exchange(
                                ref m_quietPollPending, 0) != 0)
                        {
                            runQuietSensorPoll();
                        }

                        // Runs on every entitled pass; the gate and the interval check decide
                        // whether it actually sweeps.
                        serviceScheduledMonitor();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(
                        Log.Key("RdmPdl_tickErr"), ex);
                }
            }
        }

        // While scheduled polling is enabled the pump wakes at least every
        // GATE_CHECK_MS to re-evaluate the gate.
        private int currentIntervalMs()
        {
            // IntervalSeconds 0 becomes 1000 ms and 7200 becomes 3,600,000 ms. With scheduled
            // polling enabled, a 60-second interval still wakes the pump every 2000 ms to re-check
            // the gate.
            var cfg = m_config.Snapshot();
            int chosen = Math.Clamp(cfg.IntervalSeconds, 1, 3600) * 1000;
            if (cfg.Enabled && cfg.ScheduledPollingEnabled)
            {
                chosen = Math.Min(chosen, GATE_CHECK_MS);
            }
            return chosen;
        }

        // --- scheduled monitoring ---
        private bool serviceScheduledMonitor()
        {
            // Returns true only when a sweep actually ran. Status then shows the gate's reason,
            // Idle while waiting for the interval, or Monitoring during the sweep.
            var cfg = m_config.Snapshot();
            var gate = evaluateGate(cfg);
            if (gate != MonitoringStatus.Idle)
            {
                setStatus(gate);
                return false;
            }

            if (!scheduledIntervalDue(cfg))
            {
                setStatus(MonitoringStatus.Idle);
                return false;
            }

            // Stamped before the sweep and again in finally, so the next interval is measured from
            // the end of the sweep.
            m_lastKnownPollUtc = m_nowUtc();
            setStatus(MonitoringStatus.Monitoring);
            // When configured, the sweep aborts between steps once the gate closes.
            System.Func<bool> abort = cfg.CancelQueuedOnStop
                ? () => evaluateGate(cfg) != MonitoringStatus.Idle
                : (System.Func<bool>)null;
            // The abort predicate reuses this config snapshot, so only ManualHold, the time window
            // and content activity are re-evaluated live during the sweep.
            try
            {
                if (cfg.RediscoverWhileMonitoring)
                {
                    runScheduledRediscovery(cfg, abort);
                }
                else
                {
                    runQuietSensorPoll(
                        RdmPollPriority.Stale, abort);
                }
                return true;
            }
            finally
            {
                // Status is refreshed after the sweep (success or abort).
                m_lastKnownPollUtc = m_nowUtc();
                // Exceptions from the sweep still reach this status update, then propagate to the
                // pump, which logs them.
                setStatus(evaluateGate(cfg));
            }
        }

        // Gate precedence (first matching status wins):
        // Disabled > ManualHold > OutsideWindow > ContentActive > Idle.
        private MonitoringStatus evaluateGate(RdmPollConfig cfg)
        {
            // Reads ManualHold and content activity at call time, so calling it again mid-sweep
            // reflects changes made since the sweep began.
            if (!cfg.Enabled || !cfg.ScheduledPollingEnabled)
            {
                return MonitoringStatus.Disabled;
            }
            if (ManualHold) return MonitoringStatus.ManualHold;
            if (cfg.MonitoringWindowEnabled && !withinWindow(cfg))
            {
                return MonitoringStatus.OutsideWindow;
            }
            if (isContentActiveSafe()) return MonitoringStatus.ContentActive;
            return MonitoringStatus.Idle;
        }

        private bool isContentActiveSafe()
        {
            // A throwing or null callback counts as no content active.
            try { return IsContentActive?.Invoke() ?? false; }
            catch { return false; }
        }

        // Daily window relative to local time. Wraparound (start>end)
        // covers 22:00–06:00; start==end means "always on".
        private bool withinWindow(RdmPollConfig cfg)
        {
            DateTime now;
            // If NowLocal is null or throws, the system local time is used instead.
            try { now = NowLocal(); }
            catch { now = DateTime.Now; }
            // Only hour and minute matter. For example, with start 480 and end 1020, 17:00 gives
            // 1020 and falls outside, because the end is exclusive.
            int minutes = now.Hour * 60 + now.Minute;
            int start = Math.Clamp(cfg.WindowStartMinutes, 0, 1439);
            int end = Math.Clamp(cfg.WindowEndMinutes, 0, 1439);
            if (start == end) return true;
            if (start < end) return minutes >= start && minutes < end;
            // Wraparound: 22:00–06:00 -> evening OR morning
            return minutes >= start || minutes < end;
        }

        // Interval elapsed since last known sweep.
        private bool scheduledIntervalDue(RdmPollConfig cfg)
        {
            // Compared against m_lastKnownPollUtc, so the MinValue seed always counts as due.
            int secs = Math.Clamp(cfg.IntervalSeconds, 1, 3600);
            var elapsed = m_nowUtc() - m_lastKnownPollUtc;
            return elapsed >= TimeSpan.FromSeconds(secs);
        }

        /// <summary>
        /// Sequence: arm reception, suspend output, clear the registry, rescan, release output,
        /// then run full on-demand reads. The registry is cleared even if no server is available,
        /// and nothing here can be aborted.
        /// </summary>
        private void runForceDiscoveryWindow()
        {
            try { ArmReceptionHook?.Invoke(); }
            catch (Exception e) { Log.Error(Log.Key("RdmPdl_armHookErr"), e); }

            // Hold DMX output only around the discovery rescan.
            var suspend = ContentSuspendHook;
            ArtnetServer server = null;
            try
            {
                if (suspend != null)
                {
                    Log.Event(Log.Key("RdmPdl_suspendOnCat")
                              , Log.Key("RdmPdl_suspend")
                              , ("outputSuspended"
                                 , Log.Key("RdmPdl_true")));
                    suspend(true);
                }

                // Force discovery starts from an empty registry.
                m_registry.Clear();
                server = m_serverProvider();
                if (server != null)
                {
                    runForceDiscoveryRescan(server);
                }
            }
            finally
            {
                if (suspend != null)
                {
                    Log.Event(Log.Key("RdmPdl_suspendOnCat")
                              , Log.Key("RdmPdl_suspend")
                              , ("outputSuspended"
                                 , Log.Key("RdmPdl_false")));
                    suspend(false);
                }
            }

            // Device reads happen after the DMX suspension is released.
            if (server != null)
            {
                pollKnownDevices(server
                                 , Log.Key("RdmPdl_fsweep")
                                 , RdmPollPriority.OnDemand
                                 , null
                                 , true);
            }
        }

        /// <summary>
        /// The same rescan-plus-full-read sequence without arming, output suspension or clearing
        /// the registry.
        /// </summary>
        private void runForceDiscoverySweep()
        {
            var server = m_serverProvider();
            if (server == null)
            {
                return;
            }
            runForceDiscoveryRescan(server);
            pollKnownDevices(
                server
                , Log.Key("RdmPdl_fextra")
                , RdmPollPriority.OnDemand
                , null
                , true);
        }

        /// <summary>
        /// Phases: send ArtPoll, drain, settle 500 ms, read gateways from the registry, send TOD
        /// flushes or requests, drain, settle 2500 ms. An abort or stop ends it between phases.
        /// </summary>
        private void runForceDiscoveryRescan(
            ArtnetServer server
            , Func<bool> abort = null)
        {
            // Reset here so the sweep log reports only this run's sends.
            m_sweepTodCount = 0;
            m_sweepGetCount = 0;

            // Bail between phases when the caller asks to abort.
            if (abort != null && abort())
            {
                return;
            }

            var sends = new List<ITransaction>
            {
                new RdmSendTransaction("", Log.Key("RdmPdl_artPollLabel"), () =>
                {
                    try
                    {
                        server.refreshServerNodes();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(Log.Key("RdmPdl_artPollErr"), ex);
                    }
                })
            };
            // A false result means a stop or abort, so the remaining phases are skipped.
            if (!sendDiscoveryAndDrain(sends, abort))
            {
                return;
            }
            // Waits before the gateway list is read back from the registry.
            settleOrAbort(POLL_REPLY_SETTLE_MS, abort);

            m_registry.SnapshotForSerialization(out var gateways, out _);
            IReadOnlyList<int> configured = null;
            try
            {
                configured = ConfiguredUniversesProvider?.Invoke();
            }
            catch (Exception ex)
            {
                Log.Error(Log.Key("RdmPdl_universesErr"), ex);
            }
            var discoverySends = new List<ITransaction>();

            foreach (var gw in gateways)
            {
                // Gateways whose IP is missing or unparseable are skipped.
                var ep = tryEndpoint(gw.Ip);
                if (ep == null) continue;
                var byNet = buildUniversesByNet(gw, configured);
                // With no universes known for a gateway, a single TOD request for net 0 is sent
                // instead of per-universe flushes.
                if (byNet.Count == 0)
                {
                    // no known universes -> TOD request for net 0
                    discoverySends.Add(makeTodRequestSend(
                        server
                        , gw.Key
                        , ep
                        , 0
                        , sourceNicMac: gw.SourceNicMac));

                    continue;
                }

                foreach (var kv in byNet)
                {
                    var net = kv.Key;
                    var universes = kv.Value;
                    for (int i = 0; i < universes.Count; i++)
                    {
                        // One TOD_Control flush per distinct net and universe pair found for this
                        // gateway.
                        discoverySends.Add(makeFlushSend(
                            server
                            , gw.Key
                            , ep
                            , net
                            , universes[i]
                            , sourceNicMac: gw.SourceNicMac));
                    }
                }
            }

            // Counts every discovery send, flushes and TOD requests alike, but not the ArtPoll
            // send.
            m_sweepTodCount = discoverySends.Count;

            if (!sendDiscoveryAndDrain(discoverySends, abort))
            {
                return;
            }
            settleOrAbort(FLUSH_SETTLE_MS, abort);
        }

        // Interruptible settle. Callers without an abort callback wait the
        // full time; Stop wakes the wait immediately by cancelling m_cts.
        private void settleOrAbort(int ms, Func<bool> abort)
        {
            // Without an abort predicate it defers to settle. Otherwise it waits in 100 ms steps,
            // so 500 ms becomes five checks of m_running, abort and cancellation. With no
            // cancellation source (not started) it returns at once.
            if (abort == null)
            {
                settle(ms);
                return;
            }

            var cts = m_cts;
            if (cts == null)
            {
                return;
            }

            int waited = 0;
            while (waited < ms && m_running && !abort())
            {
                int step = Math.Min(100, ms - waited);
                try
                {
                    // Returns true when the token is cancelled, which ends the settle immediately.
                    if (cts.Token.WaitHandle.WaitOne(step))
                    {
                        break;
                    }
                }
                catch
                {
                    break;
                }
                waited += step;
            }
        }

        // --- scheduled sweep with rediscovery ---
        private void runScheduledRediscovery(
            RdmPollConfig cfg
            , Func<bool> abort)
        {
            // Arms reception, optionally holds output around the rescan, then reads known devices
            // at Stale priority with the live abort predicate.
            try { ArmReceptionHook?.Invoke(); }
            catch (Exception e)
            { Log.Error(Log.Key("RdmPdl_armHookErr"), e); }

            var server = m_serverProvider();
            if (server == null) return;

            // Output is held only when the config asks for it.
            var suspend = cfg.HoldOutputWhileMonitoring
                ? ContentSuspendHook
                : null;
            // The abort predicate reaches the rescan only when output is not held; with output
            // held, the rescan runs to completion before output is released.
            var fabric = suspend == null ? abort : null;
            try
            {
                if (suspend != null)
                {
                    Log.Event(Log.Key("RdmPdl_suspendOnCat")
                              , Log.Key("RdmPdl_suspend")
                              , ("outputSuspended"
                                 , Log.Key("RdmPdl_true"))
                              , (Log.Key("RdmPdl_suspendSrc")
                                 , Log.Key("RdmPdl_suspendSrcScheduled")));
                    suspend(true);
                }

                runForceDiscoveryRescan(server, fabric);
            }
            finally
            {
                if (suspend != null)
                {
                    Log.Event(Log.Key("RdmPdl_suspendOnCat")
                              , Log.Key("RdmPdl_suspend")
                              , ("outputSuspended"
                                 , Log.Key("RdmPdl_false"))
                              , (Log.Key("RdmPdl_suspendSrc")
                                 , Log.Key("RdmPdl_suspendSrcScheduled")));
                    suspend(false);
                }
            }

            // Stale priority limits each device to DEVICE_INFO plus sensor reads.
            pollKnownDevices(server, Log.Key("RdmPdl_fsweepNoDisc")
                             , RdmPollPriority.Stale, abort);
        }

        /// <summary>
        /// The default OnDemand priority serves RefreshKnownNow; the scheduled path passes Stale
        /// together with its abort predicate.
        /// </summary>
        private void runQuietSensorPoll(
            RdmPollPriority priority = RdmPollPriority.OnDemand
            , Func<bool> abort = null)
        {
            var server = m_serverProvider();
            if (server == null)
            {
                return;
            }

            // Reset so the sweep log shows zero discovery sends for a poll-only run.
            m_sweepTodCount = 0;
            m_sweepGetCount = 0;

            try
            {
                ArmReceptionHook?.Invoke();
            }
            catch (Exception e)
            {
                Log.Error(Log.Key("RdmPdl_armHookErr"), e);
            }

            pollKnownDevices(server, Log.Key("RdmPdl_qlist"), priority, abort);
        }

        /// <summary>
        /// Maps each selected device to its gateway endpoint, builds device and sensor reads,
        /// submits them as one batch, drains, then logs the sweep. With full true, every identity
        /// read is forced.
        /// </summary>
        private void pollKnownDevices(
            ArtnetServer server
            , string reason
            , RdmPollPriority priority
            , Func<bool> abort = null
            , bool full = false)
        {
            // Stamped at the start too, so the interval also counts from a manual poll.
            m_lastKnownPollUtc = m_nowUtc();

            // Devices are clamped by the selector before any gateway lookup, so devices skipped
            // later still use up selector slots.
            m_registry.SnapshotForSerialization(out var gateways, out var devices);
            // Clamp the monitored set to the selector's bounded list
            // (pinned devices first, auto fills the rest).
            devices = MonitoredDeviceSelector.Select(
                devices
                , MaxMonitoredDevices?.Invoke() ?? int.MaxValue
                , PinnedMonitorUids?.Invoke());

            // Device-to-gateway lookup ignores case, unlike the ordinal keys used for health
            // statistics.
            var gatewayByKey = new Dictionary<string, Gateway>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < gateways.Count; i++)
            {
                var g = gateways[i];
                if (g.Key == null) continue;
                gatewayByKey[g.Key] = g;
            }

            var targets = new List<KeyValuePair<Device, IPEndPoint>>(devices.Count);
            for (int i = 0; i < devices.Count; i++)
            {
                // Stopping mid-build returns without submitting or logging anything.
                if (!m_running) return;
                var d = devices[i];

                if (d.GatewayKey == null ||
                    !gatewayByKey.TryGetValue(d.GatewayKey, out var gw))
                {
                    continue;
                }

                var ep = tryEndpoint(gw.Ip);
                if (ep == null) continue;
                // A device with a negative universe has no usable address and is skipped.
                if (d.Universe < 0) continue;
                targets.Add(new KeyValuePair<Device, IPEndPoint>(d, ep));
            }
            m_sweepGetCount = 0;
            var batch = new List<RdmPollItem>(targets.Count * 8);
            foreach (var kv in targets)
            {
                batch.AddRange(buildDeviceQueryItems(
                    kv.Key, kv.Value, priority, full));
                batch.AddRange(buildSensorQueryItems(kv.Key, kv.Value, priority));
            }

            // The drain result is ignored, so a sweep that was aborted or stopped is still logged
            // if the build finished.
            submitAndDrain(batch, abort);
            // The gateway count covers every registry gateway; the device count is the selector's
            // output, including devices skipped for lacking an endpoint.
            logPollSweep(reason, gateways.Count, devices.Count);
        }

        // Enqueue pre-built RDM query items and drain the monitor queue
        // (off the UI thread, serially on this pump).
        private bool submitAndDrain(List<RdmPollItem> items, Func<bool> abort)
        {
            // An empty batch succeeds without starting the queue or touching counters.
            if (items == null || items.Count == 0)
            {
                return true;
            }

            // Accumulates, because a discovery path may already have reset it and other batches in
            // the same sweep add to it.
            m_sweepGetCount += items.Count;
            EnsureMonitorStarted();

            m_scheduler.Submit(items);
            return drainWithAbort(abort);
        }

        // Enqueue discovery sends (TOD_Control flush + TOD_Request)
        // WITHOUT changing m_sweepGetCount — these are not device GETs.
        private bool sendDiscoveryAndDrain(List<ITransaction> sends, Func<bool> abort)
        {
            // Enqueues sends one at a time, checking stop and abort before each. Queued sends are
            // drained even after an early stop, and true is returned only if nothing was skipped
            // and the drain completed.
            if (sends == null || sends.Count == 0)
            {
                return true;
            }

            EnsureMonitorStarted();
            bool manuallyStopped = false;
            for (int i = 0; i < sends.Count; i++)
            {
                if (!m_running || (abort != null && abort()))
                {
                    manuallyStopped = true;
                    break;
                }
                m_queue.Enqueue(sends[i]);
            }
            // Always drain, even after abort, so already queued sends complete.
            bool drained = drainWithAbort(abort);
            return drained && !manuallyStopped;
        }

        // Waits for the queue to drain. With an abort predicate the wait is
        // polled every 250 ms so the worker can leave quickly.
        private bool drainWithAbort(Func<bool> abort)
        {
            // Without Start there is no cancellation source, and the wait can then only end by
            // completion or abort.
            var token = m_cts != null
                ? m_cts.Token
                : CancellationToken.None;
            var drain = m_queue.DrainAsync();
            try
            {
                if (abort == null)
                {
                    // Blocks until the queue drains; cancellation by Stop raises
                    // OperationCanceledException and yields false.
                    drain.Wait(token);
                    return true;
                }

                while (!drain.IsCompleted && !token.IsCancellationRequested)
                {
                    // An abort clears the scheduler and cancels queued records, so the queue does
                    // not keep sending after the gate closes.
                    if (abort())
                    {
                        try { m_scheduler.Clear(); }
                        catch { }
                        try { m_queue.CancelAll(); }
                        catch (Exception e)
                        { Log.Error(Log.Key("RdmPdl_queueCancelErr"), e); }
                        Log.Event(Log.Key("RdmPdl_pollAborted")
                                  , Log.Key("RdmPdl_pollAbortedMsg")
                                  , ("reason", Log.Key("RdmPdl_abortCancelA")));
                        return false;
                    }
                    try
                    {
                        // Returns false on a 250 ms timeout; the loop then re-checks abort,
                        // completion and cancellation.
                        drain.Wait(250, token);
                    }
                    catch (OperationCanceledException)
                    {
                        return false;
                    }
                }

                // False here means the loop ended because the token was cancelled before the drain
                // finished.
                return drain.IsCompleted;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (AggregateException)
            {
                // The queue still completed; faulted records count as finished.
                return true;
            }
        }

        private void logPollSweep(string reason, int gatewayCount, int deviceCount)
        {
            // Sweep counters are read when this runs, so any later reset does not affect this
            // entry.
            Log.Event(
                Log.Key("RdmPdl_sweepCat"),
                Log.Key("RdmPdl_sweepMsg"),
                ("reason", reason),
                ("gateways", gatewayCount),
                ("devices", deviceCount),
                ("todSends", m_sweepTodCount),
                ("getSends", m_sweepGetCount));
        }

        // --- query ladder (one RDM read per round trip) ---

        /// <summary>
        /// Builds one scheduler item for a single PID read of a device.
        /// The transaction is created lazily when the scheduler dispatches it.
        /// </summary>
        private RdmPollItem makeQueryItem(
            Device d
            , IPEndPoint ep
            , RdmPollPriority priority
            , RdmParameters pid
            , Func<RdmRequestPacket> make
            , string label
            , string sub
            )
        {
            // Device fields are copied now, so later registry edits do not change an item already
            // submitted.
            var uid = d.Uid;
            var gatewayKey = d.GatewayKey ?? "";
            var universe = d.Universe;

            // Items for the same device, PID and sub-id share one coalesce key, built from the
            // UID, the PID number in invariant culture and the sub-id.
            return new RdmPollItem
            {
                GatewayKey = gatewayKey,
                Priority = priority,
                LastSeenUtc = d.LastSeenUtc,
                CoalesceKey = $"{uid}{Log.Key("RdmPdl_coalGet")}{((int)pid).ToString(CultureInfo.InvariantCulture)}{Log.Key("RdmPdl_coalSub")}{sub}",
                CreateTransaction = () => new RdmQueryTransaction(
                    target: uid,
                    gatewayKey: gatewayKey,
                    universe: universe,
                    broker: m_broker,
                    endpoint: ep,
                    buildPacket: make,
                    label: label,
                    subId: sub,
                    timeout: RdmMonitoringQueueOptions.RequestTimeout,
                    nextTransactionNumber: nextTxn)
            };
        }

        private static void addIfNotNull(System.Collections.Generic.List<RdmPollItem> list, RdmPollItem item)
        {
            // Guards every add made through makeQueryItem.
            if (item != null)
                list.Add(item);
        }

        // DEVICE_INFO is read every cycle; stale (scheduled) sweeps stop
        // there. SUPPORTED_PARAMETERS and the identity reads are first-use
        // or gap only unless the caller forces a full read.
        private List<RdmPollItem> buildDeviceQueryItems(
            Device d
            , IPEndPoint ep
            , RdmPollPriority priority
            , bool full)
        {
            // For an uncached device at OnDemand priority, up to seven items result: DEVICE_INFO,
            // SUPPORTED_PARAMETERS and five identity reads. At Stale priority exactly one item
            // results.
            var uid = d.Uid;
            var list = new List<RdmPollItem>(6);

            addIfNotNull(list, makeQueryItem(d, ep, priority, RdmParameters.DeviceInfo
                , () => new Acn.Rdm.Packets.Product.DeviceInfo.Get()
                , label: $"{Log.Key("RdmPdl_getDevInfo")}{uid}", sub: ""));

            if (priority == RdmPollPriority.Stale)
            {
                return list;
            }

            // SUPPORTED_PARAMETERS is read once per device unless forced, and never after the
            // device is marked as not supporting it.
            if (full
                || (d.SupportedPids == null
                    && !d.SupportedPidsQueried
                    && !d.ContainsUnsupportedPid(RdmParameters.SupportedParameters)))
            {
                addIfNotNull(list, makeQueryItem(d, ep, priority, RdmParameters.SupportedParameters
                    , () => new Acn.Rdm.Packets.Parameters.SupportedParameters.Get()
                    , label: $"{Log.Key("RdmPdl_getSupported")}{uid}", sub: ""));
            }

            if (shouldQueryIdentity(d, RdmParameters.DeviceLabel
                , string.IsNullOrEmpty(d.Label), full))
            {
                addIfNotNull(list, makeQueryItem(d, ep, priority, RdmParameters.DeviceLabel
                        , () => new Acn.Rdm.Packets.Product.DeviceLabel.Get()
                        , label: $"{Log.Key("RdmPdl_getLabel")}{uid}" , sub: ""));
            }
            // A DMX address of zero or below counts as unknown.
            if (shouldQueryIdentity(d, RdmParameters.DmxStartAddress
                , d.DmxAddress <= 0, full))
            {
                addIfNotNull(list, makeQueryItem(d, ep, priority, RdmParameters.DmxStartAddress
                        , () => new Acn.Rdm.Packets.DMX.DmxStartAddress.Get()
                        , label: $"{Log.Key("RdmPdl_getAddr")}{uid}", sub: ""));
            }
            if (shouldQueryIdentity(d, RdmParameters.ManufacturerLabel
                , string.IsNullOrEmpty(d.ManufacturerLabel), full))
            {
                addIfNotNull(list, makeQueryItem(d, ep, priority, RdmParameters.ManufacturerLabel
                        , () => new Acn.Rdm.Packets.Product.ManufacturerLabel.Get()
                        , label: $"{Log.Key("RdmPdl_getMfr")}{uid}", sub: ""));
            }
            if (shouldQueryIdentity(d, RdmParameters.DeviceModelDescription
                , string.IsNullOrEmpty(d.ModelName), full))
            {
                addIfNotNull(list, makeQueryItem(d, ep, priority, RdmParameters.DeviceModelDescription
                        , () => new Acn.Rdm.Packets.Product.DeviceModelDescription.Get()
                        , label: $"{Log.Key("RdmPdl_getModel")}{uid}", sub: ""));
            }
            if (shouldQueryIdentity(d, RdmParameters.SoftwareVersionLabel
                , string.IsNullOrEmpty(d.SoftwareVersion), full))
            {
                addIfNotNull(list, makeQueryItem(d, ep, priority, RdmParameters.SoftwareVersionLabel
                        , () => new Acn.Rdm.Packets.Product.SoftwareVersionLabel.Get()
                        , label: $"{Log.Key("RdmPdl_getFw")}{uid}", sub: ""));
            }

            return list;
        }

        // A forced read always queries; otherwise only a missing value is
        // queried, and never for a PID the device is known not to support.
        private static bool shouldQueryIdentity(
            Device d, RdmParameters pid, bool unknownValue, bool forced)
        {
            // For example, a device with an empty label whose supported-PID list excludes
            // DEVICE_LABEL gets no label read. DMX_START_ADDRESS and SOFTWARE_VERSION_LABEL are
            // skipped only through ContainsUnsupportedPid, because they are not in the optional
            // set.
            if (forced)
            {
                return true;
            }
            if (!unknownValue)
            {
                return false;
            }
            if (d.ContainsUnsupportedPid(pid))
            {
                return false;
            }
            if (isOptionalIdentityPid(pid) && d.SupportedPidsExclude(pid))
            {
                return false;
            }
            return true;
        }

        private static bool isOptionalIdentityPid(RdmParameters pid)
        {
            // The identity reads that can be skipped when the device's supported-PID list excludes
            // them.
            return pid == RdmParameters.DeviceModelDescription
                || pid == RdmParameters.ManufacturerLabel
                || pid == RdmParameters.DeviceLabel;
        }

        /// <summary>
        /// For example, SensorCount 3 with one cached definition gives three definition reads, all
        /// re-read from sensor 0, plus three value reads. SensorCount 0 with two cached sensors
        /// gives two value reads and no definitions.
        /// </summary>
        private List<RdmPollItem> buildSensorQueryItems(Device d, IPEndPoint ep, RdmPollPriority priority)
        {
            var list = new List<RdmPollItem>();
            var uid = d.Uid;
            var known = d.Sensors;
            int defCount = known != null ? known.Count : 0;
            int declared = d.SensorCount;

            // SENSOR_DEFINITION reads when DEVICE_INFO advertises more
            // sensors than the cached vector holds.
            if (declared > defCount)
            {
                for (int n = 0; n < declared; n++)
                {
                    // Copied per iteration so each deferred packet builder captures its own sensor
                    // number.
                    var sn = (byte)n;
                    addIfNotNull(list, makeQueryItem(d, ep, priority
                        , RdmParameters.SensorDefinition
                        , () => new Acn.Rdm.Packets.Sensors.SensorDefinition.Get { SensorNumber = sn }
                        , label: $"{Log.Key("RdmPdl_getSensorDef")}{n}{Log.Key("RdmPdl_getMid")}{uid}"
                        , sub: Log.Key("RdmPdl_defSub") + $"{n}"));
                }
            }

            // One SENSOR_VALUE GET per cached or declared sensor.
            int valueMax = Math.Max(declared, defCount);
            // Uses the larger of the declared and cached counts, so cached sensors keep being read
            // even if DEVICE_INFO reports fewer.
            for (int n = 0; n < valueMax; n++)
            {
                var sn = (byte)n;
                addIfNotNull(list, makeQueryItem(d, ep, priority
                    , RdmParameters.SensorValue
                    , () => new Acn.Rdm.Packets.Sensors.SensoreValue.Get { SensorNumber = sn }
                    , label: $"{Log.Key("RdmPdl_getSensorVal")}{n}{Log.Key("RdmPdl_getMid")}{uid}"
                    , sub: Log.Key("RdmPdl_valSub") + $"{n}"));
            }

            return list;
        }

        private void refreshDeviceCore(RdmUid uid)
        {
            // Every unresolved prerequisite (server, device, universe, gateway, IP) returns
            // silently, leaving the cached device data as it is.
            if (m_serverProvider() == null)
            {
                return;
            }

            if (!m_registry.TryGetDevice(uid, out var d) || d == null)
            {
                return;
            }

            if (d.Universe < 0)
            {
                return;
            }

            if (d.GatewayKey == null ||
                !m_registry.TryGetGateway(d.GatewayKey, out var gw) || gw == null)
            {
                return;
            }

            var ep = tryEndpoint(gw.Ip);
            if (ep == null)
            {
                return;
            }

            try { ArmReceptionHook?.Invoke(); }
            catch (Exception e) { Log.Error(Log.Key("RdmPdl_armHookRErr"), e); }

            Log.Event(
                Log.Key("RdmPdl_refreshCat"),
                Log.Key("RdmPdl_refreshMsg"),
                (Log.Key("RdmPdl_refreshUid"), uid),
                (Log.Key("RdmPdl_refreshUniverse"), d.Universe),
                (Log.Key("RdmPdl_refreshSensors"), d.Sensors != null ? d.Sensors.Count : 0));

            // Interactive priority, without forcing, so only DEVICE_INFO, missing identity values
            // and sensors are read.
            var items = buildDeviceQueryItems(d, ep, RdmPollPriority.Interactive, false);
            items.AddRange(buildSensorQueryItems(d, ep, RdmPollPriority.Interactive));
            EnsureMonitorStarted();
            // Submits without draining; results arrive as the queue runs.
            m_scheduler.Submit(items);
        }

        /// <summary>Queue interactive SENSOR_VALUE reads for the given sensors of one device.</summary>
        public void RefreshSensors(RdmUid uid, IReadOnlyList<byte> sensorNumbers)
        {
            // Sensor numbers are not checked against the device's sensor count; each one becomes a
            // SENSOR_VALUE read.
            if (sensorNumbers == null || sensorNumbers.Count == 0)
            {
                return;
            }

            if (m_serverProvider() == null)
            {
                return;
            }

            if (!m_registry.TryGetDevice(uid, out var d) || d == null)
            {
                return;
            }

            if (d.Universe < 0)
            {
                return;
            }

            if (d.GatewayKey == null ||
                !m_registry.TryGetGateway(d.GatewayKey, out var gw) || gw == null)
            {
                return;
            }

            var ep = tryEndpoint(gw.Ip);
            if (ep == null)
            {
                return;
            }

            try { ArmReceptionHook?.Invoke(); }
            catch (Exception e) { Log.Error(Log.Key("RdmPdl_armHookSErr"), e); }

            // Uses its own label and sub-id keys, so these items do not share coalesce keys with
            // the sweep's sensor reads.
            var items = new List<RdmPollItem>(sensorNumbers.Count);
            for (int i = 0; i < sensorNumbers.Count; i++)
            {
                var sn = sensorNumbers[i];
                addIfNotNull(items, makeQueryItem(d, ep, RdmPollPriority.Interactive
                    , RdmParameters.SensorValue
                    , () => new Acn.Rdm.Packets.Sensors.SensoreValue.Get { SensorNumber = sn }
                    , label: $"{Log.Key("RdmPdl_getSensorValI")}{sn}{Log.Key("RdmPdl_getMidI")}{uid}"
                    , sub: Log.Key("RdmPdl_valSubI") + $"{sn}"));
            }

            EnsureMonitorStarted();
            m_scheduler.Submit(items);
        }

        /// <summary>
        /// Sends one interactive RDM request to a known device through the
        /// monitor queue and waits until its record reaches a terminal state.
        /// </summary>
        public async Task<RdmInteractiveOutcome> SendInteractiveAsync(
            RdmUid uid
            , RdmParameters pid
            , Func<RdmRequestPacket> make
            , string label
            , string coalesceSub
            , TimeSpan timeout
            , CancellationToken ct = default(CancellationToken))
        {
            // Goes straight into the queue rather than through the scheduler. Any missing
            // prerequisite returns Unaddressable without sending anything.
            if (make == null || m_serverProvider() == null)
            {
                return RdmInteractiveOutcome.Unaddressable();
            }

            if (!m_registry.TryGetDevice(uid, out var d) || d == null || d.Universe < 0)
            {
                return RdmInteractiveOutcome.Unaddressable();
            }

            if (d.GatewayKey == null ||
                !m_registry.TryGetGateway(d.GatewayKey, out var gw) || gw == null)
            {
                return RdmInteractiveOutcome.Unaddressable();
            }

            var ep = tryEndpoint(gw.Ip);
            if (ep == null)
            {
                return RdmInteractiveOutcome.Unaddressable();
            }

            try { ArmReceptionHook?.Invoke(); }
            catch (Exception e) { Log.Error(Log.Key("RdmPdl_armHookIErr"), e); }

            var seq = Interlocked.Increment(ref m_interactiveSeq);
            // For example, coalesceSub "x" with sequence 5 yields "x", the mid key and "5", so
            // concurrent calls for one PID never share a sub-id.
            var subId = (coalesceSub ?? Log.Key("RdmPdl_subInt")) + Log.Key("RdmPdl_intMid") + seq.ToString(CultureInfo.InvariantCulture);
            var lbl = label ?? $"{Log.Key("RdmPdl_getPrefix")}{pid}{Log.Key("RdmPdl_getMid")}{uid}";

            var analysis = new RdmQueryTransaction(
                target: uid
                , gatewayKey: d.GatewayKey
                , universe: d.Universe
                , broker: m_broker
                , endpoint: ep
                , buildPacket: make
                , label: lbl
                , subId: subId
                , timeout: timeout
                , nextTransactionNumber: nextTxn);

            EnsureMonitorStarted();
            // The record returned by the queue is what awaitRecordTerminal watches.
            var record = m_queue.Enqueue(analysis);

            await awaitRecordTerminal(record, ct).ConfigureAwait(false);

            // Every terminal status other than Succeeded reports as Failed, carrying the record's
            // error text.
            return record.Status == TransactionStatus.Succeeded
                ? RdmInteractiveOutcome.Success()
                : RdmInteractiveOutcome.Failed(record.Error);
        }

        /// <summary>
        /// Completes when the record reaches a terminal status. Cancelling ct makes the await
        /// throw, and the queued transaction is left running.
        /// </summary>
        private async Task awaitRecordTerminal(TransactionRecord record, CancellationToken ct)
        {
            if (record == null || record.Status.IsTerminal())
            {
                return;
            }

            // RunContinuationsAsynchronously keeps the caller's continuation off the thread that
            // raises the queue event.
            var tcs = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            EventHandler<TransactionRecordEventArgs> handler = (_, a) =>
            {
                if (a == null || a.Record == null) return;
                // The queue event fires for every record, so this filters by Id.
                if (a.Record.Id != record.Id) return;
                if (a.NewStatus.IsTerminal()) tcs.TrySetResult(true);
            };

            m_queue.RecordStatusChanged += handler;
            try
            {
                // Re-checked after subscribing, closing the gap between the first status check and
                // the subscription.
                if (record.Status.IsTerminal())
                {
                    return;
                }

                CancellationTokenRegistration reg = default(CancellationTokenRegistration);
                if (ct.CanBeCanceled)
                {
                    // Cancellation completes the task as cancelled, so the await above throws
                    // OperationCanceledException.
                    reg = ct.Register(() => tcs.TrySetCanceled());
                }

                try
                {
                    await tcs.Task.ConfigureAwait(false);
                }
                finally
                {
                    reg.Dispose();
                }
            }
            finally
            {
                // Always unsubscribed, so handlers do not build up on the shared queue.
                m_queue.RecordStatusChanged -= handler;
            }
        }

        // Universes to discover on a gateway, grouped by net: configured
        // universes first, then the gateway's port addresses, then the
        // universes of its known devices.
        private Dictionary<byte, List<byte>> buildUniversesByNet(Gateway gw, IReadOnlyList<int> configured)
        {
            // Only the first non-empty source is used: configured universes, otherwise the
            // gateway's port addresses, otherwise its known devices' universes. Later sources are
            // fallbacks, not additions.
            var byNet = new Dictionary<byte, List<byte>>();
            if (configured != null && configured.Count > 0)
            {
                for (int i = 0; i < configured.Count; i++)
                {
                    addUniverse(byNet, configured[i]);
                }
                return byNet;
            }

            var ports = gw.PortAddresses;
            if (ports != null && ports.Count > 0)
            {
                for (int i = 0; i < ports.Count; i++)
                {
                    addUniverse(byNet, ports[i]);
                }
                return byNet;
            }

            var devices = m_registry.DevicesForGateway(gw.Key);
            for (int i = 0; i < devices.Count; i++)
            {
                addUniverse(byNet, devices[i].Universe);
            }
            return byNet;
        }

        private static void addUniverse(Dictionary<byte, List<byte>> byNet, int portAddress)
        {
            if (portAddress < 0)
            {
                return;
            }

            // Splits a port address into a 7-bit net and an 8-bit low byte; for example, 291
            // (0x123) gives net 1 and universe 35. Negative values are ignored and duplicates are
            // kept once.
            byte net = (byte)((portAddress >> 8) & 0x7F);
            byte universe = (byte)(portAddress & 0xFF);
            if (!byNet.TryGetValue(net, out var universes))
            {
                universes = new List<byte>();
                byNet[net] = universes;
            }
            if (!universes.Contains(universe))
            {
                universes.Add(universe);
            }
        }

        private RdmSendTransaction makeFlushSend(
            ArtnetServer server
            , string gatewayKey
            , IPEndPoint target
            , byte net
            , byte universe
            , string sourceNicMac = null)
        {
            // Send errors are logged inside the action and not rethrown.
            return new RdmSendTransaction(
                gatewayKey ?? ""
                , Log.Key("RdmPdl_flushLabel") + universe.ToString() + Log.Key("RdmPdl_flushMid") + target.Address?.ToString()
                , () =>
                {
                    try
                    {
                        server.SendTodControl(RdmRequestBuilder.BuildTodControlFlush(net, universe), target, sourceNicMac);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(Log.Key("RdmPdl_flushErr"), ex);
                    }
                });
        }

        private RdmSendTransaction makeTodRequestSend(
            ArtnetServer server
            , string gatewayKey
            , IPEndPoint target
            , byte net
            , string sourceNicMac = null)
        {
            // One TOD request per gateway for the given net, used when no universes are known;
            // send errors are logged, not rethrown.
            return new RdmSendTransaction(
                gatewayKey ?? ""
                , Log.Key("RdmPdl_todLabel") + target.Address?.ToString()
                , () =>
                {
                    try
                    {
                        server.SendTodRequest(RdmRequestBuilder.BuildTodRequest(net, null), target, sourceNicMac);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(Log.Key("RdmPdl_todErr"), ex);
                    }
                });
        }

        private byte nextTxn()
        {
            var n = Interlocked.Increment(ref m_txn);
            // Folds the counter into 1..255, skipping 0: n = 1 gives 1, 255 gives 255 and 256
            // wraps back to 1.
            return (byte)(((n - 1) % 255) + 1);
        }

        private void settle(int ms)
        {
            // Returns immediately when there is no cancellation source, so runs without Start skip
            // every settle delay; otherwise Stop's cancel ends the wait early.
            if (ms <= 0) return;
            // Cancellable wait so shutdown interrupts the settle window.
            var cts = m_cts;
            if (cts == null) return;
            try { cts.Token.WaitHandle.WaitOne(ms); }
            catch { }
        }

        private static IPEndPoint tryEndpoint(string ip)
        {
            // A missing or unparseable IP yields null, and callers skip that gateway or device.
            if (string.IsNullOrEmpty(ip))
            {
                return null;
            }

            if (!IPAddress.TryParse(ip, out var address))
            {
                return null;
            }

            // Always targets the default Art-Net port, whatever port the gateway was discovered
            // on.
            return new IPEndPoint(address, ArtnetServer.DEFAULT_ARTNET_PORT);
        }

        // Test seam: discovery leg plus device reads, without the suspension hooks.
        internal void ForceDiscoverOnceForTest()
        {
            // Sets m_running without Start, so there is no signal or cancellation source: settles
            // are skipped and drains wait without a cancel token.
            m_running = true;
            runForceDiscoverySweep();
        }

        // Test seam: one quiet sensor poll without discovery/reset.
        internal void QuietPollOnceForTest()
        {
            // Runs an OnDemand poll of known devices with no abort predicate.
            m_running = true;
            runQuietSensorPoll();
        }

        /// <summary>Test seam: one refresh of a named device.</summary>
        internal void RefreshDeviceForTest(RdmUid uid)
        {
            m_running = true;
            // Unlike RefreshDevice, this waits up to 10 seconds for the queue to drain, and any
            // error from the wait is ignored.
            refreshDeviceCore(uid);
            try
            {
                m_queue.DrainAsync().Wait(
                    TimeSpan.FromSeconds(10));
            }
            catch { }
        }

        /// <summary>
        /// Mirrors one pump pass without the wait or the entitlement check, and reports whether any
        /// work ran.
        /// </summary>
        internal bool TickOnceForTest()
        {
            m_running = true;
            bool worked = false;
            if (Interlocked.Exchange(ref m_forceDiscoverPending, 0) != 0)
            {
                runForceDiscoveryWindow();
                worked = true;
            }
            if (Interlocked.Exchange(ref m_quietPollPending, 0) != 0)
            {
                runQuietSensorPoll();
                worked = true;
            }
            if (serviceScheduledMonitor())
            {
                worked = true;
            }
            return worked;
        }

        internal void RunForceDiscoveryWindowForTest()
        {
            // Runs the full window sequence, hooks and registry clear included, without starting
            // the worker.
            m_running = true;
            runForceDiscoveryWindow();
        }
    }
}
