/*
 * Collects product usage events behind one process-wide static facade and sends them in batches
 * from a background loop. Init builds a single private Engine from the options, and the public
 * methods forward to it through a volatile read, so they do nothing when no engine exists. Each
 * method catches exceptions and logs a warning, so callers never see a failure. Track filters,
 * samples and size-checks each event, then hands it to a durable queue and wakes the pump. The
 * pump leases batches from the queue, sends them through a transport, and deletes, keeps, splits
 * or dead-letters each batch based on the result. StopAsync detaches the engine, waits for the
 * pump to end, then flushes and disposes the queue.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ELM.Model.Diagnostics.Analytics
{
    public static class Analytics
    {
        /// <summary>
        /// Serialises Init and StopAsync so that creating and detaching the engine cannot
        /// interleave; the other methods read the field without taking it.
        /// </summary>
        private static readonly object s_gate = new object();

        /// <summary>
        /// Log category for every warning here; each warning records only the exception's type
        /// name, not its message.
        /// </summary>
        private const string LogCat = "TELEMETRY";

        // Event names and values tracked by the alert rules and notification settings.
        public const string AlertRuleCreated = "AlertRuleCreated";
        public const string AlertRuleDeleted = "AlertRuleDeleted";
        public const string GatewayWizardRuleCreated = "GatewayWizardRuleCreated";
        public const string NotificationChannelEnabled = "NotificationChannelEnabled";
        public const string ChannelEmail = "email";
        public const string ChannelSms = "sms";

        private static Engine? s_engine;

        /// <summary>
        /// Invoked after every tracked event with the truncated name and the filtered properties;
        /// any exception it throws is swallowed inside Track.
        /// </summary>
        public static Action<string, IReadOnlyDictionary<string, object?>?>? BreadcrumbSink;
        /// <summary>
        /// A null options object is ignored. A second call while an engine exists does nothing, but
        /// a call after StopAsync builds a fresh engine. If Engine.Create throws, the failure is
        /// logged and the field stays null, which leaves every other method a no-op.
        /// </summary>
        public static void Init(AnalyticsInitOptions? options)
        {
            if (options is null) return;
            lock (s_gate)
            {
                if (s_engine is not null) return;
                try { s_engine = Engine.Create(options); }
                catch (Exception ex)
                {
                    Log.EventWarn(LogCat, "Analytics init failed", ("exception", ex.GetType().Name));
                    s_engine = null;
                }
            }
        }

        public static void Track(string eventName, IReadOnlyDictionary<string, object?>? properties = null)
        {
            // Volatile.Read makes sure an engine published by Init on another thread is seen; when
            // no engine exists, the null-conditional call simply skips.
            try { Volatile.Read(ref s_engine)?.Track(eventName, properties); }
            catch (Exception ex) { Log.EventWarn(LogCat, "Analytics track failed", ("exception", ex.GetType().Name)); }
        }
        public static void Identify(AnalyticsContext context)
        {
            try { Volatile.Read(ref s_engine)?.Identify(context); }
            catch (Exception ex) { Log.EventWarn(LogCat, "Analytics identify failed", ("exception", ex.GetType().Name)); }
        }

        public static AnalyticsContext CurrentContext
        {
            get
            {
                // When no engine exists, or reading the context throws, this returns
                // AnalyticsContext.Empty, so the With... helpers below always have a value to
                // start from.
                try { return Volatile.Read(ref s_engine)?.Context ?? AnalyticsContext.Empty; }
                catch { return AnalyticsContext.Empty; }
            }
        }

        public static void UpdateLicense(string? licenseFeatures, int maxUniverses)
        {
            // Reads the current context, derives a copy with the license fields set, and installs
            // that copy through Identify. A null feature string is passed on as an empty string.
            try { Identify(CurrentContext.WithLicense(licenseFeatures ?? "", maxUniverses)); }
            catch (Exception ex) { Log.EventWarn(LogCat, "Analytics license update failed", ("exception", ex.GetType().Name)); }
        }

        public static void UpdateRig(int universeCount, int fixtureCount)
        {
            try { Identify(CurrentContext.WithRig(universeCount, fixtureCount)); }
            catch (Exception ex) { Log.EventWarn(LogCat, "Analytics rig update failed", ("exception", ex.GetType().Name)); }
        }

        public static Task FlushAsync(CancellationToken cancellationToken = default)
        {
            // When no engine exists this returns an already-completed task, so awaiting it never
            // blocks.
            try { return Volatile.Read(ref s_engine)?.FlushAsync(cancellationToken) ?? Task.CompletedTask; }
            catch (Exception ex)
            {
                Log.EventWarn(LogCat, "Analytics flush failed", ("exception", ex.GetType().Name));
                return Task.CompletedTask;
            }
        }

        public static void SetConsent(bool enabled)
        {
            try { Volatile.Read(ref s_engine)?.SetConsent(enabled); }
            catch (Exception ex) { Log.EventWarn(LogCat, "Analytics consent update failed", ("exception", ex.GetType().Name)); }
        }

        public static Task StopAsync(CancellationToken cancellationToken = default)
        {
            Engine? eng;
            // The swap happens under the gate, so later calls see null right away and a concurrent
            // Init can attach a new engine while this one is still shutting down.
            lock (s_gate) { eng = s_engine; s_engine = null; }
            if (eng is null) return Task.CompletedTask;
            try { return eng.StopAsync(cancellationToken); }
            catch (Exception ex)
            {
                Log.EventWarn(LogCat, "Analytics stop failed", ("exception", ex.GetType().Name));
                return Task.CompletedTask;
            }
        }

        public static bool IsEnabled
        {
            // Comparing with == true turns the nullable result into false when no engine exists.
            get { try { return Volatile.Read(ref s_engine)?.IsEnabled == true; } catch { return false; } }
        }

        /// <summary>
        /// Owns the identity, transport, queue and pump for one Init-to-Stop lifetime. The send
        /// state (batch size, auth-failure count) is touched only while _drainLock is held.
        /// </summary>
        private sealed class Engine
        {
            private readonly AnalyticsInitOptions _options;
            private readonly TelemetryCaps _caps;
            private readonly TelemetryPaths _paths;
            private readonly string _channel;
            private readonly bool _devSuppressed;
            private readonly bool _testMode;

            /// <summary>
            /// Identity, transport and queue stay null until EnsureProvisioned runs. Values passed
            /// in the options are used as they are.
            /// </summary>
            private InstallIdentity? _identity;
            private IAnalyticsTransport? _transport;
            private DurableEventQueue? _queue;
            /// <summary>
            /// True only when the engine created the transport itself; StopAsync disposes the
            /// transport only in that case.
            /// </summary>
            private bool _ownsTransport;
            /// <summary>
            /// Volatile so the unlocked fast check in EnsureProvisioned sees the flag only after
            /// the fields set before it under the lock.
            /// </summary>
            private volatile bool _provisioned;

            private volatile bool _consent;
            private volatile AnalyticsContext _context;

            private readonly CancellationTokenSource _cts = new();
            /// <summary>
            /// The count is capped at 1, so any number of Signal calls before the pump waits add up
            /// to a single wake-up.
            /// </summary>
            private readonly SemaphoreSlim _signal = new(0, 1);
            /// <summary>
            /// Lets only one drain pass run at a time, whether it comes from the pump or from
            /// FlushAsync.
            /// </summary>
            private readonly SemaphoreSlim _drainLock = new(1, 1);
            private readonly object _provisionGate = new();

            private int _consecutiveAuthFailures;
            private Task? _pump;
            /// <summary>
            /// 0 or 1, switched with Interlocked so StopAsync runs its body only once.
            /// </summary>
            private int _stopped;

            private Engine(AnalyticsInitOptions options)
            {
                _options = options;
                _caps = options.Caps ?? TelemetryCaps.Default;
                _context = options.Context ?? AnalyticsContext.Empty;
                _consent = options.ConsentGranted;
                _testMode = options.IsTestMode;

                // A null or empty channel falls back to the development channel, which also picks
                // the default storage paths.
                _channel = string.IsNullOrEmpty(options.Channel)
                    ? InstallIdentity.DevelopmentChannel
                    : options.Channel!;
                _paths = options.Paths ?? TelemetryPaths.ForChannel(_channel);
                // Suppression applies only when both the option is set and the channel matches the
                // development channel, ignoring case. When it does, IsEnabled stays false for this
                // engine's whole life, whatever the consent.
                _devSuppressed = options.SuppressInDevelopment
                                 && string.Equals(_channel, InstallIdentity.DevelopmentChannel,
                                                  StringComparison.OrdinalIgnoreCase);

                if (options.Transport is not null)
                {
                    _transport = options.Transport;
                    _ownsTransport = false;
                }
                if (options.Identity is not null) _identity = options.Identity;
            }

            // -------- lifecycle ---
            public static Engine Create(AnalyticsInitOptions options)
            {
                // Provisioning (disk identity, queue files, transport) is deferred while disabled.
                // The pump starts anyway so it can drain once consent is later granted.
                var engine = new Engine(options);
                if (engine.IsEnabled) engine.EnsureProvisioned();
                engine._pump = Task.Run(engine.PumpLoopAsync);
                return engine;
            }
            private void EnsureProvisioned()
            {
                // Double-checked locking: the volatile read skips the lock on every call after the
                // first success.
                if (_provisioned) return;
                lock (_provisionGate)
                {
                    if (_provisioned) return;
                    // The identity must be set before the transport, because the HTTP transport
                    // options take it. In test mode every part is ephemeral or in memory.
                    _identity ??= _testMode
                        ? InstallIdentity.CreateEphemeral(Guid.NewGuid(), "test", "test",
                            new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 })
                        : InstallIdentity.LoadOrCreate(_paths);
                    if (_transport is null)
                    {
                        _transport = _testMode
                            ? new NullAnalyticsTransport()
                            : (IAnalyticsTransport)new HttpAnalyticsTransport(new HttpAnalyticsTransportOptions
                            {
                                EventsEndpoint = ELM.Model.Telemetry.TelemetryConstants.EventsEndpoint,
                                Identity = _identity,
                                Clock = _options.Clock,
                            });
                        _ownsTransport = true;
                    }
                    // The queue is built last. _provisioned becomes true only after all three
                    // parts exist, which DrainOnceAsync relies on when it dereferences them.
                    _queue ??= new DurableEventQueue(new DurableEventQueueOptions
                    {
                        Paths = _paths,
                        Caps = _caps,
                        Clock = _options.Clock,
                        InMemoryOnly = _testMode,
                    });
                    _provisioned = true;
                }
            }

            public bool IsEnabled => _consent && !_devSuppressed;

            // -------- public API ----
            public void Track(string eventName, IReadOnlyDictionary<string, object?>? properties)
            {
                if (!IsEnabled) return;
                if (string.IsNullOrEmpty(eventName)) return;
                EnsureProvisioned();

                // A rate of 1.0 or more keeps every event, and 0 or less drops every event. With a
                // rate of 0.25, NextDouble falls in [0,1) and the event is kept only when the draw
                // is below 0.25, so about one in four.
                double rate = _options.SampleRate;
                if (rate < 1.0)
                {
                    if (rate <= 0.0) return;
                    if (Random.Shared.NextDouble() >= rate) return;
                }

                var merged = BuildProperties(properties);

                try
                {
                    // The whole event is dropped, not trimmed, when its serialized properties
                    // exceed MaxEventPropertiesBytes; a serialization exception also drops it.
                    if (merged.Count > 0
                        && System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(merged,
                               ELM.Model.Telemetry.TelemetryConstants.JsonOptions).Length > _caps.MaxEventPropertiesBytes) return;
                }
                catch { return; }

                var evt = new AnalyticsEvent
                {
                    EventId = Guid.NewGuid(),
                    Event = Truncate(eventName, _caps.MaxEventNameLength),
                    Properties = merged.Count == 0 ? null : merged,
                    Timestamp = _options.Clock().UtcDateTime,
                };
                // The result of TryEnqueue is ignored. Signal then wakes the pump so the event
                // does not wait for the next FlushInterval.
                _queue?.TryEnqueue(evt);
                Signal();

                try { Analytics.BreadcrumbSink?.Invoke(evt.Event, evt.Properties); } catch { }
            }

            /// <summary>
            /// A null context is stored as Empty. The context is read both when properties are
            /// built in Track and when each batch is built, so a change affects events that are
            /// already queued.
            /// </summary>
            public void Identify(AnalyticsContext? context) => _context = context ?? AnalyticsContext.Empty;

            public AnalyticsContext Context => _context;

            public void SetConsent(bool enabled)
            {
                // Revoking consent only clears the flag; DrainOnceAsync checks IsEnabled before
                // each batch, so sending stops after the batch in flight. Granting consent
                // provisions the engine if needed and wakes the pump.
                _consent = enabled;
                if (enabled)
                {
                    if (IsEnabled) EnsureProvisioned();
                    Signal();
                }
            }

            // -------- property merging ---
            private Dictionary<string, object?> BuildProperties(IReadOnlyDictionary<string, object?>? perEvent)
            {
                var caps = _caps;
                // The ordinal comparer keeps keys that differ only in case as separate properties.
                var merged = new Dictionary<string, object?>(StringComparer.Ordinal);

                // Context properties are added first, so they take precedence and use up the count
                // cap before per-event ones. For example, with MaxPropertyCount 3 and two accepted
                // context properties, at most one per-event property is kept.
                var rig = _context.ToRigProperties();
                if (rig is not null)
                    foreach (var kv in rig)
                    {
                        if (merged.Count >= caps.MaxPropertyCount) break;
                        if (IsAcceptableProperty(kv.Key, kv.Value, caps)) merged[kv.Key] = kv.Value;
                    }

                if (perEvent is not null)
                    foreach (var kv in perEvent)
                    {
                        if (merged.Count >= caps.MaxPropertyCount) break;
                        // A per-event key that matches a context key is skipped rather than
                        // overwriting the context value.
                        if (merged.ContainsKey(kv.Key)) continue;
                        if (IsAcceptableProperty(kv.Key, kv.Value, caps)) merged[kv.Key] = kv.Value;
                    }

                return merged;
            }
            private static bool IsAcceptableProperty(string key, object? value, TelemetryCaps caps)
                => AnalyticsPropertyFilter.IsAllowed(key, value, caps);

            private static string Truncate(string s, int max)
            {
                // A null string becomes an empty one, and a non-positive limit returns an empty
                // string.
                if (string.IsNullOrEmpty(s)) return s ?? "";
                if (max <= 0) return "";
                return s.Length > max ? s.Substring(0, max) : s;
            }

            // -------- pump ------------
            private async Task PumpLoopAsync()
            {
                // Each cycle drains once and then sleeps until a Signal or FlushInterval passes,
                // whichever comes first. Cancellation, either inside the drain or during the wait,
                // ends the loop.
                while (!_cts.IsCancellationRequested)
                {
                    try { await DrainGuardedAsync(_cts.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                    catch (Exception ex)
                    {
                        Log.EventWarn(LogCat, "Analytics drain failed", ("exception", ex.GetType().Name));
                    }

                    if (_cts.IsCancellationRequested) break;

                    try
                    {
                        await _signal.WaitAsync(_options.FlushInterval, _cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { break; }
                    catch { }
                }
            }

            public async Task FlushAsync(CancellationToken cancellationToken)
            {
                try
                {
                    // Signal wakes the pump; this call then waits for the drain lock, unlike the
                    // pump, which skips when the lock is busy. The linked token ends the wait on
                    // either the caller's cancellation or engine stop.
                    Signal();
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken, _cts.Token);
                    await _drainLock.WaitAsync(linked.Token).ConfigureAwait(false);
                    try { await DrainOnceAsync(linked.Token).ConfigureAwait(false); }
                    finally { _drainLock.Release(); }
                    // After the send pass the queue's own Flush is called; its failure is logged
                    // separately and does not fail the whole call.
                    try { _queue?.Flush(); }
                    catch (Exception ex)
                    {
                        Log.EventWarn(LogCat, "Analytics queue flush failed", ("exception", ex.GetType().Name));
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    Log.EventWarn(LogCat, "Analytics flush failed", ("exception", ex.GetType().Name));
                }
            }

            private async Task DrainGuardedAsync(CancellationToken ct)
            {
                // A zero timeout returns false at once when a drain is already running, so the
                // pump skips this cycle instead of queuing behind FlushAsync.
                if (!await _drainLock.WaitAsync(0, ct).ConfigureAwait(false)) return;
                try
                {
                    await DrainOnceAsync(ct).ConfigureAwait(false);
                }
                finally { _drainLock.Release(); }
            }

            private async Task DrainOnceAsync(CancellationToken ct)
            {
                // Without consent or provisioning there is nothing to send, and the queue and
                // transport fields may still be null.
                if (!IsEnabled) return;
                if (!_provisioned) return;
                var queue = _queue!;
                var transport = _transport!;
                // batchSize is local, so any shrink from Split lasts only for this pass; the next
                // pass starts again at MaxEventsPerBatch, with a minimum of 1.
                int batchSize = _caps.MaxEventsPerBatch;
                if (batchSize < 1) batchSize = 1;

                while (!ct.IsCancellationRequested && IsEnabled)
                {
                    // The pass ends as soon as the queue has nothing to lease.
                    if (!queue.TryLease(batchSize, out var lease) || lease is null) break;

                    TransportResult? result = null;
                    try
                    {
                        var batch = BuildBatch(lease);
                        result = await transport.SendAsync(batch, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { queue.Complete(lease, SegmentDisposition.Keep); break; }
                    catch (Exception ex)
                    {
                        Log.EventWarn(LogCat, "Analytics send failed", ("exception", ex.GetType().Name));
                        // A thrown exception and a null result are both treated as retryable, so
                        // they go through DecideRetryDisposition like a backoff response.
                        result = TransportResult.Retry(null, "send-exception");
                    }
                    if (result is null) result = TransportResult.Retry(null, "null-result");

                    switch (result.Outcome)
                    {
                        case TransportOutcome.Delivered:
                        case TransportOutcome.DropBatch:
                            _consecutiveAuthFailures = 0;
                            queue.Complete(lease, SegmentDisposition.Delete);
                            batchSize = _caps.MaxEventsPerBatch; // standing Split shrink recovers
                            break;
                        case TransportOutcome.Split:
                            _consecutiveAuthFailures = 0;
                            // Split halves the next lease after keeping the current one. For
                            // example, 50 events are retried as 25, then 12, 6, 3 and 1. A lease
                            // of one event or none that still gets Split cannot shrink further, so
                            // it is deleted.
                            if (lease.Events is null || lease.Events.Count <= 1)
                            {
                                queue.Complete(lease, SegmentDisposition.Delete);
                                batchSize = _caps.MaxEventsPerBatch;
                            }
                            else
                            {
                                queue.Complete(lease, SegmentDisposition.Keep);
                                batchSize = Math.Max(1, lease.Events.Count / 2);
                            }
                            break;
                        case TransportOutcome.RetryBackoff:
                        default:
                            {
                                SegmentDisposition disposition = DecideRetryDisposition(lease, result);
                                queue.Complete(lease, disposition);
                                // After a kept retry the engine waits for the delay (RetryAfter if
                                // given, otherwise jittered backoff) and ends the pass; the pump's
                                // next wake-up tries again. A dead-lettered segment instead lets
                                // the loop move on to the next lease at full size.
                                if (disposition == SegmentDisposition.Keep)
                                {
                                    TimeSpan delay = result.RetryAfter ?? ExpBackoff(lease.Attempt);
                                    try { await _options.DelayProvider(delay, ct).ConfigureAwait(false); }
                                    catch (OperationCanceledException) { }
                                    return;
                                }
                                batchSize = _caps.MaxEventsPerBatch;
                                break;
                            }
                    }
                }
            }

            /// <summary>
            /// Checks run in priority order. Age is checked first: a lease whose oldest event is
            /// too old is dead-lettered whatever the failure. Auth failures count across
            /// consecutive batches; with MaxAuthRetries 3, the fourth in a row dead-letters.
            /// Backpressure is always kept, with no attempt limit. Any other failure is
            /// dead-lettered once Attempt reaches MaxAttemptsPerSegment.
            /// </summary>
            private SegmentDisposition DecideRetryDisposition(QueueLease lease, TransportResult result)
            {
                if (OldestAgeExceeded(lease)) { _consecutiveAuthFailures = 0; return SegmentDisposition.DeadLetter; }
                if (result.IsAuthFailure)
                {
                    _consecutiveAuthFailures++;
                    if (_consecutiveAuthFailures > _caps.MaxAuthRetries)
                    {
                        _consecutiveAuthFailures = 0;
                        return SegmentDisposition.DeadLetter;
                    }
                    return SegmentDisposition.Keep;
                }
                _consecutiveAuthFailures = 0;
                if (result.IsBackpressure) return SegmentDisposition.Keep;
                if (lease.Attempt >= _caps.MaxAttemptsPerSegment) return SegmentDisposition.DeadLetter;
                return SegmentDisposition.Keep;
            }
            private bool OldestAgeExceeded(QueueLease lease)
            {
                try
                {
                    long now = _options.Clock().ToUnixTimeMilliseconds();
                    long ageMs = now - lease.OldestEnqueuedUnixMs;
                    // The 24L factor forces long arithmetic. For example, 7 days gives
                    // 7*24*3600*1000 = 604,800,000 ms. A limit of zero or less turns the age check
                    // off.
                    long maxMs = _caps.MaxQueueAgeDays * 24L * 3600L * 1000L;
                    return maxMs > 0 && ageMs > maxMs;
                }
                catch { return false; }
            }
            private TimeSpan ExpBackoff(int attempt)
            {
                double initMs = _caps.InitialBackoff.TotalMilliseconds;
                double maxMs = _caps.MaxBackoff.TotalMilliseconds;
                if (initMs <= 0) initMs = 1000;
                if (maxMs < initMs) maxMs = initMs;
                // The delay doubles with each attempt, and a negative attempt is treated as 0. For
                // example, with an initial backoff of 1000 ms, attempt 3 gives 8000 ms; with a 60
                // s maximum, jitter then yields somewhere from 4000 ms up to just under 8000 ms. A
                // huge attempt makes Math.Pow overflow to infinity, which is clamped to the
                // maximum.
                double raw = initMs * Math.Pow(2.0, Math.Max(0, attempt));
                if (double.IsNaN(raw) || double.IsInfinity(raw) || raw > maxMs) raw = maxMs;
                double jitterFrac = 0.5 + Random.Shared.NextDouble() * 0.5; // [0.5,1.0)
                double jittered = raw * jitterFrac;
                if (jittered > maxMs) jittered = maxMs;
                if (jittered < 0) jittered = 0;
                return TimeSpan.FromMilliseconds(jittered);
            }

            private TelemetryBatch BuildBatch(QueueLease lease)
            {
                Dictionary<string, object?>? personProps = null;
                // Person properties are copied into a new dictionary and sent as null when there
                // are none, so an empty object is never sent.
                var rigProps = _context.ToPersonProperties();
                if (rigProps is not null && rigProps.Count > 0)
                {
                    personProps = new Dictionary<string, object?>(StringComparer.Ordinal);
                    foreach (var kv in rigProps) personProps[kv.Key] = kv.Value;
                }
                // The batch gets its own list rather than the lease's, and a new BatchId each time
                // it is built, so every resend of a kept segment carries a fresh id.
                var events = lease.Events is null
                    ? new List<AnalyticsEvent>()
                    : new List<AnalyticsEvent>(lease.Events);
                return new TelemetryBatch
                {
                    DistinctId = _identity!.DistinctIdString,
                    SchemaVersion = 1,
                    BatchId = Guid.NewGuid(),
                    PersonProperties = personProps,
                    Events = events,
                };
            }
            private void Signal()
            {
                // The count check avoids going over the semaphore's limit of 1; if two callers
                // race past it, the catch absorbs the SemaphoreFullException.
                try { if (_signal.CurrentCount == 0) _signal.Release(); } catch { }
            }

            public async Task StopAsync(CancellationToken cancellationToken)
            {
                // Only the first caller runs the shutdown; later calls return at once.
                if (Interlocked.Exchange(ref _stopped, 1) == 1) return;
                try
                {
                    try { _cts.Cancel(); } catch { }
                    // Releasing the signal wakes a pump that is waiting, and the cancellation then
                    // makes it exit without waiting for FlushInterval.
                    try { if (_signal.CurrentCount == 0) _signal.Release(); } catch { }
                    var pump = _pump;
                    if (pump is not null)
                    {
                        // The pump is awaited before the queue is flushed and disposed, so no
                        // drain pass is still using the queue when it is disposed.
                        try { await pump.ConfigureAwait(false); } catch { }
                    }
                    var q = _queue;
                    if (q is not null)
                    {
                        try { q.Flush(); }
                        catch (Exception ex)
                        {
                            Log.EventWarn(LogCat, "Analytics queue flush on stop failed", ("exception", ex.GetType().Name));
                        }
                        try { q.Dispose(); } catch { }
                    }
                    // A transport supplied through the options is left for its owner to dispose.
                    if (_ownsTransport)
                    {
                        try { (_transport as IDisposable)?.Dispose(); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    Log.EventWarn(LogCat, "Analytics engine stop failed", ("exception", ex.GetType().Name));
                }
                finally
                {
                    // The synchronisation objects are disposed last, in finally, after the pump
                    // that used them has ended.
                    try { _cts.Dispose(); } catch { }
                    try { _signal.Dispose(); } catch { }
                    try { _drainLock.Dispose(); } catch { }
                }
            }

            /// <summary>
            /// Test-mode transport that reports every batch as delivered, so the in-memory queue
            /// drains without network access.
            /// </summary>
            private sealed class NullAnalyticsTransport : IAnalyticsTransport
            {
                public Task<TransportResult> SendAsync(TelemetryBatch batch, CancellationToken cancellationToken)
                    => Task.FromResult(TransportResult.Delivered(204));
            }
        }
    }
}
