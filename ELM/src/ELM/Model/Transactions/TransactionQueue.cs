/*
 * Runs submitted transactions on a pool of worker tasks that read from an unbounded channel,
 * tracking each one as a record whose status moves from Pending through Running and Retrying to a
 * terminal state. Enqueue registers the record's bookkeeping under _lock, adds it to the
 * observable collection (directly on the UI thread, otherwise batched through a dispatcher timer)
 * and writes it to the channel. Workers claim a record, take its concurrency-key semaphore,
 * throttle globally and per key, then execute and retry. Every terminal change goes through
 * FinishTerminal, which raises the event, releases the coalesce key, trims history and lets
 * DrainAsync complete. Nothing runs until Start is called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ELM.Model.Threading;
using ELM.ViewModel;

namespace ELM.Model.Transactions
{
    /// <summary>
    /// The transaction queue/recorder. Every submitted <see cref="ITransaction"/> is wrapped in a
    /// <see cref="TransactionRecord"/> and pushed through a producer/consumer channel processed by a
    /// fixed pool of workers.
    /// <para>
    /// Features: bounded retries with exponential backoff, <see cref="RetryAfterException"/>
    /// rescheduling, global operation rate control, per-gateway concurrency limits, per-key spacing,
    /// cancellation of a single record or the whole queue, drain awaiting, coalesce keys, and a live
    /// observable record history.
    /// </para>
    /// </summary>
    public sealed class TransactionQueue : IDisposable
    {
        /// <summary>
        /// Chains to the main constructor with default options.
        /// </summary>
        public TransactionQueue() : this(new TransactionQueueOptions()) { }

        /// <summary>
        /// Multiple readers and writers are allowed because every worker reads and any thread may
        /// call Enqueue. With synchronous continuations disabled, a TryWrite from Enqueue does not
        /// run a waiting worker's continuation inline on the caller's thread.
        /// </summary>
        private readonly Channel<TransactionRecord> _channel = Channel.CreateUnbounded<TransactionRecord>(
            new UnboundedChannelOptions { SingleReader = false, SingleWriter = false, AllowSynchronousContinuations = false });

        /// <summary>
        /// Mutated only under _recordsMutationLock; adds made off the UI thread are buffered in
        /// _pendingAdds first.
        /// </summary>
        private readonly FastObservableCollection<TransactionRecord> _records = new FastObservableCollection<TransactionRecord>();

        /// <summary>
        /// One semaphore per concurrency key, with a null key mapped to "". Each is created on
        /// first use and keeps the capacity it was created with.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _gatewaySemaphores = new ConcurrentDictionary<string, SemaphoreSlim>();

        private readonly object _perKeyRateLock = new object();
        /// <summary>
        /// Earliest permitted start time for the next attempt on each concurrency key. Entries are
        /// overwritten but never removed.
        /// </summary>
        private readonly Dictionary<string, DateTime> _nextStartByKey = new Dictionary<string, DateTime>();

        /// <summary>
        /// Guards the status, claim, index and coalesce dictionaries, the counters, the start/stop
        /// flags, _globalCts and _drainTcs.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Dictionary<Guid, TransactionStatus> _status = new Dictionary<Guid, TransactionStatus>();
        /// <summary>
        /// An id enters this set when a worker claims the record or when TryCancelPending cancels
        /// it. Whichever adds it first wins, so a record is either run or cancelled-while-pending,
        /// never both.
        /// </summary>
        private readonly HashSet<Guid> _claimed = new HashSet<Guid>();
        private readonly Dictionary<Guid, TransactionRecord> _recordIndex = new Dictionary<Guid, TransactionRecord>();
        /// <summary>
        /// Maps a coalesce key to the id of the newest record enqueued under it, until that record
        /// finishes.
        /// </summary>
        private readonly Dictionary<string, Guid> _inFlightByKey = new Dictionary<string, Guid>();
        /// <summary>
        /// Replaced by CancelAll. Each record's token source is linked to whichever instance was
        /// current when that record was enqueued.
        /// </summary>
        private CancellationTokenSource _globalCts = new CancellationTokenSource();
        /// <summary>
        /// A concurrent dictionary because GetToken, SignalRecordCancellation and CleanupRecordCts
        /// read it without taking _lock.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _ctsByRecord = new ConcurrentDictionary<Guid, CancellationTokenSource>();

        private readonly object _recordsMutationLock = new object();

        private readonly object _rateLock = new object();
        /// <summary>
        /// Next free start slot for the global rate limit, guarded by _rateLock.
        /// </summary>
        private DateTime _nextStartUtc = DateTime.MinValue;

        public TransactionQueue(TransactionQueueOptions options)
        {
            // A null options argument falls back to defaults.
            Options = options ?? new TransactionQueueOptions();
        }

        public TransactionQueueOptions Options { get; }

        /// <summary>Live, observable record of every submitted transaction. Bound by the UI.</summary>
        public FastObservableCollection<TransactionRecord> Records => _records;

        /// <summary>
        /// Counters are read under _lock because AdjustCounts changes them only while that lock is
        /// held.
        /// </summary>
        public int PendingCount { get { lock (_lock) { return _pendingCount; } } }
        public int RunningCount { get { lock (_lock) { return _runningCount; } } }
        public bool IsRunning { get { lock (_lock) { return _started && !_stopped; } } }

        /// <summary>
        /// Number of records that still own a token source. It falls as records finish or are
        /// removed.
        /// </summary>
        internal int TrackedCancellationCount => _ctsByRecord.Count;

        public event EventHandler<TransactionRecordEventArgs> RecordEnqueued;
        public event EventHandler<TransactionRecordEventArgs> RecordStatusChanged;

        private int _pendingCount;
        private int _runningCount;
        /// <summary>
        /// Records enqueued but not yet through FinishTerminal. It is incremented in Enqueue and
        /// decremented only in FinishTerminal's finally block, and DrainAsync waits for it to reach
        /// zero.
        /// </summary>
        private int _activeCount;
        /// <summary>
        /// Created lazily by DrainAsync and shared by every caller waiting at that moment.
        /// SignalDrainIfIdle resolves it and clears it.
        /// </summary>
        private TaskCompletionSource<bool> _drainTcs;
        private bool _started;
        private bool _stopped;
        private Task[] _workers;
        /// <summary>
        /// Caps how many buffered records one timer tick appends. For example, 5,000 adds from
        /// background threads are spread over three ticks: 2000, 2000 and 1000.
        /// </summary>
        private const int MaxAddsPerFlush = 2000;
        private Queue<TransactionRecord> _pendingAdds;
        private bool _trimRequested;
        private System.Windows.Threading.DispatcherTimer _recordsFlushTimer;
        /// <summary>
        /// Set only when the dispatcher callback in EnsureRecordsFlush runs, and cleared when
        /// FlushRecords finds nothing left to do. While it is true, producers only buffer work and
        /// do not post another callback.
        /// </summary>
        private bool _recordsFlushActive;
        /// <summary>
        /// Cancelled by StopAsync. Every worker loop and every record token observes it.
        /// </summary>
        private readonly CancellationTokenSource _shutdownCts = new CancellationTokenSource();
        private readonly object _recordsFlushLock = new object();

        /// <summary>
        /// Enqueues a transaction without awaiting its completion.
        /// </summary>
        public TransactionRecord Enqueue(ITransaction transaction)
        {
            if (transaction == null) throw new ArgumentNullException("transaction");

            // The key is read once so the coalescing check and the stored value agree.
            string coalesceKey = transaction.CoalesceKey;
            bool isCoalescable = !string.IsNullOrEmpty(coalesceKey);

            var rec = new TransactionRecord(transaction);
            rec.EnqueuedUtc = Options.UtcNow();
            rec.CoalesceKey = coalesceKey;

            lock (_lock)
            {
                // Coalescing: if a record with the same key is still non-terminal, no new record
                // is created. The existing record is flagged and returned instead. For example,
                // three Enqueue calls with key "k" while the first is Running yield one record,
                // and that record runs once more after it finishes unless it ends Cancelled.
                if (isCoalescable && _inFlightByKey.TryGetValue(coalesceKey, out var inFlightId) &&
                    _recordIndex.TryGetValue(inFlightId, out var existing) &&
                    _status.TryGetValue(inFlightId, out var st) && !st.IsTerminal())
                {
                    existing.RequestedAgain = true;
                    return existing;
                }

                // The record's token is cancelled by CancelAll (through the current global
                // source), by StopAsync (through the shutdown source) or by Cancel (directly).
                var cts = CancellationTokenSource.CreateLinkedTokenSource(_globalCts.Token, _shutdownCts.Token);
                _ctsByRecord[rec.Id] = cts;
                _status[rec.Id] = TransactionStatus.Pending;
                _recordIndex[rec.Id] = rec;
                if (isCoalescable) _inFlightByKey[coalesceKey] = rec.Id;
                // Both counters rise together. _pendingCount moves with status changes, while
                // _activeCount drops only once finishing work is done.
                _pendingCount++;
                _activeCount++;
            }

            // All bookkeeping is in place before the channel write, so a worker that reads the
            // record immediately finds its status and token source.
            RecordsAdd(rec);
            RaiseEnqueued(rec);
            // An unbounded channel's TryWrite fails only once the writer has been completed by
            // StopAsync. The record is then cancelled on the spot so the counters balance and
            // DrainAsync is not left waiting.
            if (!_channel.Writer.TryWrite(rec))
            {
                TryCancelPending(rec);
            }
            return rec;
        }

        /// <summary>Starts the worker pool. Safe to call more than once; only the first call has an effect.</summary>
        public void Start()
        {
            int workers;
            lock (_lock)
            {
                if (_started) return;
                _started = true;
                // Each worker handles one record at a time, so the worker count of
                // MaxGlobalConcurrency, clamped to at least 1, is the global limit on concurrent
                // records.
                workers = Math.Max(1, Options.MaxGlobalConcurrency);
                _workers = new Task[workers];
            }
            for (int i = 0; i < workers; i++)
            {
                // All workers share the shutdown token, so StopAsync ends every loop.
                _workers[i] = Task.Run(() => WorkerLoopAsync(_shutdownCts.Token));
            }
        }

        /// <summary>Resolves once every transaction submitted so far has reached a terminal state.</summary>
        public async Task DrainAsync()
        {
            // After each wake the count is checked again, because new records may be enqueued
            // between the resolution and the check. With no workers started, pending records only
            // finish when they are cancelled.
            while (true)
            {
                Task drained;
                lock (_lock)
                {
                    if (_activeCount <= 0) return;
                    // Continuations run asynchronously, so awaiting callers do not resume inline
                    // on the worker thread that finished the last record.
                    if (_drainTcs == null) _drainTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    drained = _drainTcs.Task;
                }
                await drained.ConfigureAwait(false);
            }
        }

        /// <summary>Signals cancellation of a record; if it has not started yet it is marked cancelled immediately.</summary>
        public bool Cancel(Guid recordId)
        {
            TransactionRecord rec;
            // An id that was never enqueued, or was removed by ClearTerminal or history trimming,
            // returns false.
            lock (_lock) { if (!_recordIndex.TryGetValue(recordId, out rec)) return false; }
            // The token is signalled first so a running attempt sees cancellation.
            // TryCancelPending then finalises the record at once only if no worker has claimed it.
            // The method returns true even when the record was already terminal.
            SignalRecordCancellation(recordId);
            TryCancelPending(rec);
            return true;
        }

        /// <summary>
        /// Re-enqueues a FRESH record from a previously failed/cancelled record. Does NOT reset
        /// attempts/status on the old record; returns <c>null</c> if the id is unknown or not terminal.
        /// </summary>
        public TransactionRecord Retry(Guid recordId)
        {
            TransactionRecord rec;
            lock (_lock)
            {
                if (!_recordIndex.TryGetValue(recordId, out rec)) return null;
                if (!_status.TryGetValue(recordId, out TransactionStatus st) || !st.IsTerminal()) return null;
            }
            // The same transaction object goes through the normal Enqueue path. If another active
            // record shares its coalesce key, that record is flagged and returned instead of a new
            // one.
            return Enqueue(rec.Transaction);
        }

        /// <summary>
        /// Cancels every unstarted pending record, immediately raises a cancelled status for each, and
        /// replaces the internal root <see cref="CancellationTokenSource"/> so transactions dequeued
        /// afterwards run normally.
        /// </summary>
        public void CancelAll()
        {
            CancellationTokenSource old;
            var pending = new List<TransactionRecord>();

            lock (_lock)
            {
                // The swap happens under the lock, so records enqueued after this point link to
                // the new source and are unaffected.
                old = _globalCts;
                _globalCts = new CancellationTokenSource();

                foreach (var kv in _status)
                {
                    // Only unclaimed Pending records are collected. A record a worker has already
                    // claimed is stopped through its token instead.
                    if (kv.Value == TransactionStatus.Pending && !_claimed.Contains(kv.Key)
                        && _recordIndex.TryGetValue(kv.Key, out var r))
                    {
                        pending.Add(r);
                    }
                }
            }

            // Cancelling the old source reaches every record token linked to it, so running
            // attempts, semaphore waits and retry delays end as Cancelled inside their workers.
            try { old.Cancel(); } catch (ObjectDisposedException) { }

            // A worker may have claimed some of these records since the lock was released;
            // TryCancelPending checks the claim again and skips them.
            foreach (var rec in pending) TryCancelPending(rec);
            try { old.Dispose(); } catch { }
        }

        /// <summary>
        /// Drops every terminal record, failed ones included, from the UI model. Pending/Running
        /// records are never touched - this does not cancel or interrupt the queue.
        /// </summary>
        public void ClearTerminal()
        {
            ClearTerminal(true);
        }

        public void ClearTerminal(bool includeFailed)
        {
            UiDispatch.CheckBeginInvokeOnUI(delegate
            {
                var removed = new List<TransactionRecord>();
                lock (_recordsMutationLock)
                {
                    // The loop runs backwards so RemoveAt does not shift entries not yet visited.
                    // With includeFailed false, Failed records stay while Succeeded and Cancelled
                    // ones go.
                    for (int i = _records.Count - 1; i >= 0; i--)
                    {
                        var r = _records[i];
                        if (r.Status.IsTerminal() && (includeFailed || r.Status != TransactionStatus.Failed))
                        {
                            _records.RemoveAt(i);
                            removed.Add(r);
                        }
                    }
                }
                if (removed.Count > 0)
                {
                    // Dropping the bookkeeping means Cancel and Retry return false and null for
                    // these ids afterwards.
                    lock (_lock)
                    {
                        foreach (var r in removed)
                        {
                            _status.Remove(r.Id);
                            _claimed.Remove(r.Id);
                            _recordIndex.Remove(r.Id);
                        }
                    }
                    // Disposes any token source still held by a removed record.
                    foreach (var r in removed) CleanupRecordCts(r.Id);
                }
            });
        }

        /// <summary>Stops accepting new work, cancels and waits for the workers, and cancels all remaining pending work.</summary>
        public async Task StopAsync()
        {
            Task[] workers;
            lock (_lock)
            {
                // Makes IsRunning false. Start will not start workers again because _started
                // remains set.
                _stopped = true;
                workers = _workers;
            }

            // Completing the writer makes WaitToReadAsync return false once the channel is empty,
            // and makes later Enqueue writes fail so those records are cancelled immediately.
            try { _channel.Writer.TryComplete(); } catch { }
            // The shutdown token is linked into every record token, so in-flight attempts,
            // semaphore waits and delays observe cancellation, and the worker loops exit.
            try { _shutdownCts.Cancel(); } catch (ObjectDisposedException) { }

            // Worker exceptions are ignored. Once the workers have stopped, any records still in
            // the channel are cancelled so their counters and drain waiters settle.
            if (workers != null)
            {
                try { await Task.WhenAll(workers).ConfigureAwait(false); } catch { }
            }

            while (_channel.Reader.TryRead(out var rec)) TryCancelPending(rec);
        }

        /// <summary>Best-effort shutdown. Prefer <see cref="StopAsync"/> when you need to await the result.</summary>
        public void Dispose()
        {
            // Blocks the calling thread until StopAsync finishes, ignoring any exception.
            try { StopAsync().GetAwaiter().GetResult(); } catch { }
            CancellationTokenSource globalCts;
            // Read under the lock because CancelAll may replace the global source.
            lock (_lock) { globalCts = _globalCts; }
            try { globalCts.Dispose(); } catch { }
            try { _shutdownCts.Dispose(); } catch { }
            // Disposes the token sources and gateway semaphores still held, then empties both
            // maps.
            foreach (var kv in _ctsByRecord) { try { kv.Value.Dispose(); } catch { } }
            _ctsByRecord.Clear();
            foreach (var kv in _gatewaySemaphores) { try { kv.Value.Dispose(); } catch { } }
            _gatewaySemaphores.Clear();
        }

        private async Task WorkerLoopAsync(CancellationToken shutdown)
        {
            try
            {
                // Returns false once the writer is completed and the channel is drained.
                // Cancelling the shutdown token throws instead, which ends the loop quietly. The
                // inner loop takes every available record, one at a time.
                while (await _channel.Reader.WaitToReadAsync(shutdown).ConfigureAwait(false))
                {
                    while (_channel.Reader.TryRead(out var rec))
                    {
                        await ProcessRecordAsync(rec).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        private async Task ProcessRecordAsync(TransactionRecord record)
        {
            // Claiming fails when the record was cancelled while pending, or is already claimed or
            // terminal. Its token source is released and nothing runs.
            if (!TryClaim(record))
            {
                CleanupRecordCts(record.Id);
                return;
            }

            // Falls back to the shutdown token if the record's own source has already been
            // removed.
            CancellationToken token = GetToken(record);
            // Records without a concurrency key all share the "" semaphore.
            string concurrencyKey = record.ConcurrencyKey ?? "";
            SemaphoreSlim sem = GetConcurrencySemaphore(concurrencyKey);
            bool acquired = false;

            try
            {
                try
                {
                    // Waiting for a gateway slot can be cancelled. A cancelled wait ends the
                    // record as Cancelled without running it.
                    await sem.WaitAsync(token).ConfigureAwait(false);
                    acquired = true;
                }
                catch (OperationCanceledException)
                {
                    ApplyTransition(record, TransactionStatus.Cancelled, null);
                    return;
                }

                // attempts counts every execution. scheduledRetries counts reschedules requested
                // through RetryAfterException, which do not use up the backoff budget.
                int attempts = 0;
                int scheduledRetries = 0;
                while (true)
                {
                    if (token.IsCancellationRequested)
                    {
                        ApplyTransition(record, TransactionStatus.Cancelled, null);
                        return;
                    }

                    attempts++;
                    record.Attempts = attempts;
                    // Set to Running on every attempt, including after Retrying, so listeners see
                    // each retry start.
                    ApplyTransition(record, TransactionStatus.Running, null);

                    Exception failure = null;
                    try
                    {
                        // The throttle waits happen after the semaphore is taken and the status is
                        // Running, so a throttled record holds its gateway slot while it waits.
                        await ThrottleAsync(token).ConfigureAwait(false);
                        await ThrottlePerKeyAsync(concurrencyKey, token).ConfigureAwait(false);
                        // Reset on every attempt after throttling, so the final Duration covers
                        // only the last attempt.
                        record.StartedUtc = DateTime.UtcNow;
                        await record.Transaction.ExecuteAsync(token).ConfigureAwait(false);
                        ApplyTransition(record, TransactionStatus.Succeeded, null);
                        return;
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        ApplyTransition(record, TransactionStatus.Cancelled, null);
                        return;
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }

                    // A failure raised while cancellation is pending is reported as Cancelled
                    // rather than retried.
                    if (token.IsCancellationRequested)
                    {
                        ApplyTransition(record, TransactionStatus.Cancelled, null);
                        return;
                    }

                    // RetryAfterException is honoured up to MaxScheduledRetries times, waiting its
                    // Delay capped at MaxScheduledRetryDelay. Once that budget is spent, such
                    // failures fall through to normal backoff.
                    if (failure is RetryAfterException ra && scheduledRetries < Options.MaxScheduledRetries)
                    {
                        scheduledRetries++;
                        ApplyTransition(record, TransactionStatus.Retrying, failure.Message);
                        TimeSpan delay = ra.Delay;
                        if (delay > Options.MaxScheduledRetryDelay) delay = Options.MaxScheduledRetryDelay;
                        try { await Options.DelayProvider(delay, token).ConfigureAwait(false); }
                        catch (OperationCanceledException)
                        {
                            ApplyTransition(record, TransactionStatus.Cancelled, null);
                            return;
                        }
                        continue;
                    }

                    // Counts the failed attempts that were not scheduled retries. With MaxRetries
                    // 3 and plain failures, attempts 1, 2 and 3 give values 1, 2 and 3 and are
                    // retried; attempt 4 gives 4, which exceeds 3, so the record fails after four
                    // executions.
                    int backoffRetry = attempts - scheduledRetries;
                    if (backoffRetry <= Options.MaxRetries)
                    {
                        ApplyTransition(record, TransactionStatus.Retrying, failure.Message);
                        TimeSpan delay = ComputeBackoff(backoffRetry);
                        try { await Options.DelayProvider(delay, token).ConfigureAwait(false); }
                        catch (OperationCanceledException)
                        {
                            ApplyTransition(record, TransactionStatus.Cancelled, null);
                            return;
                        }
                        continue;
                    }

                    // The last failure's message becomes the record's error.
                    ApplyTransition(record, TransactionStatus.Failed, failure.Message);
                    return;
                }
            }
            finally
            {
                // The semaphore is released only if it was actually acquired. The token source is
                // removed on every exit path.
                if (acquired) sem.Release();
                CleanupRecordCts(record.Id);
            }
        }

        private async Task ThrottleAsync(CancellationToken token)
        {
            double maxOps = Options.MaxOperationsPerSecond;
            // A rate of zero or less turns global throttling off.
            if (maxOps <= 0) return;

            // Each caller reserves the next slot under the lock and waits outside it. At 4 ops/s
            // the spacing is 250 ms, so three callers at the same instant t wait 0, 250 and 500
            // ms, leaving _nextStartUtc at t+750 ms. A wait that is cancelled does not give its
            // slot back, and every retry attempt reserves another slot.
            TimeSpan spacing = TimeSpan.FromSeconds(1.0 / maxOps);
            DateTime now;
            DateTime start;
            TimeSpan wait;
            lock (_rateLock)
            {
                now = Options.UtcNow();
                start = now > _nextStartUtc ? now : _nextStartUtc;
                wait = start - now;
                _nextStartUtc = start + spacing;
            }
            if (wait > TimeSpan.Zero)
            {
                await Options.DelayProvider(wait, token).ConfigureAwait(false);
            }
        }

        private async Task ThrottlePerKeyAsync(string key, CancellationToken token)
        {
            TimeSpan spacing = Options.PerKeySpacing;
            // Zero or negative spacing turns per-key throttling off.
            if (spacing <= TimeSpan.Zero) return;

            key = key ?? "";
            DateTime now;
            DateTime start;
            TimeSpan wait;
            lock (_perKeyRateLock)
            {
                now = Options.UtcNow();
                // Same reservation scheme, keyed by concurrency key. With 1 s spacing, two
                // attempts on key "a" at time t start at t and t+1 s, while an attempt on key "b"
                // is not delayed.
                start = _nextStartByKey.TryGetValue(key, out DateTime nextForKey) && nextForKey > now
                    ? nextForKey : now;
                wait = start - now;
                _nextStartByKey[key] = start + spacing;
            }
            if (wait > TimeSpan.Zero)
            {
                await Options.DelayProvider(wait, token).ConfigureAwait(false);
            }
        }

        private TimeSpan ComputeBackoff(int retryIndex)
        {
            // A non-positive multiplier is treated as 1, which gives a constant InitialRetryDelay.
            double multiplier = Options.RetryBackoffMultiplier;
            if (multiplier <= 0) multiplier = 1.0;
            // The delay is InitialRetryDelay × multiplier^(retryIndex−1), capped at MaxRetryDelay
            // and floored at zero. With 500 ms and ×2, retries 1, 2 and 3 wait 500, 1000 and 2000
            // ms; a 1500 ms cap turns the third into 1500 ms.
            double factor = Math.Pow(multiplier, retryIndex - 1);
            double ms = Options.InitialRetryDelay.TotalMilliseconds * factor;
            double maxMs = Options.MaxRetryDelay.TotalMilliseconds;
            if (ms > maxMs) ms = maxMs;
            if (ms < 0) ms = 0;
            return TimeSpan.FromMilliseconds(ms);
        }

        /// <returns><c>true</c> if this worker now owns the record; <c>false</c> if it was cancelled while pending.</returns>
        private bool TryClaim(TransactionRecord record)
        {
            lock (_lock)
            {
                // A claimed id belongs to a worker or to a pending cancellation already. A
                // terminal status means the record has finished and must not run again.
                if (_claimed.Contains(record.Id)) return false;
                if (_status.TryGetValue(record.Id, out var st) && st.IsTerminal()) return false;
                _claimed.Add(record.Id);
                return true;
            }
        }

        private void ApplyTransition(TransactionRecord record, TransactionStatus newStatus, string error)
        {
            bool terminal = false;
            TransactionStatus old;
            DateTime now = Options.UtcNow();
            lock (_lock)
            {
                // An id with no status entry is treated as Pending.
                if (!_status.TryGetValue(record.Id, out old)) old = TransactionStatus.Pending;
                // Terminal states are final: later transitions are ignored, so each record
                // finishes and decrements _activeCount exactly once.
                if (old.IsTerminal()) return;

                AdjustCounts(old, newStatus);
                _status[record.Id] = newStatus;

                if (newStatus == TransactionStatus.Running || newStatus == TransactionStatus.Retrying)
                {
                    // Only the first start is kept here; the attempt loop resets StartedUtc itself
                    // before each execution.
                    if (!record.StartedUtc.HasValue) record.StartedUtc = now;
                }
                // An empty error never overwrites a stored one, so a record cancelled after a
                // failed attempt keeps that failure's message.
                if (!string.IsNullOrEmpty(error)) record.Error = error;

                if (newStatus.IsTerminal())
                {
                    terminal = true;
                    record.CompletedUtc = now;
                    record.Duration = record.StartedUtc.HasValue ? now - record.StartedUtc.Value : TimeSpan.Zero;
                }

                record.Status = newStatus;
            }

            // Events and finishing work run after the lock is released, so handlers never run
            // while _lock is held by this thread.
            if (terminal)
            {
                FinishTerminal(record, old, newStatus, null);
            }
            else
            {
                RaiseStatusChanged(record, old, newStatus);
            }
        }

        private void FinishTerminal(TransactionRecord record, TransactionStatus old, TransactionStatus finalStatus, Action dispatcherCleanup)
        {
            try
            {
                // Listeners hear about the terminal status before the coalesce key is released and
                // before history is trimmed.
                RaiseStatusChanged(record, old, finalStatus);

                if (dispatcherCleanup != null) dispatcherCleanup();
                // Any re-enqueue happens here, before the decrement in the finally block. Enqueue
                // raises _activeCount first, so DrainAsync never sees zero between a coalesced
                // record and its rerun.
                ReleaseCoalesceKey(record, finalStatus);

                TrimHistory();
            }
            finally
            {
                // Runs even if a handler throws, so a failing listener cannot leave DrainAsync
                // waiting forever.
                lock (_lock) _activeCount--;
                SignalDrainIfIdle();
            }
        }

        private void ReleaseCoalesceKey(TransactionRecord record, TransactionStatus finalStatus)
        {
            string key = record.CoalesceKey;
            if (string.IsNullOrEmpty(key)) return;

            bool reEnqueue;
            lock (_lock)
            {
                // The mapping is removed only while it still points to this record.
                if (_inFlightByKey.TryGetValue(key, out Guid id) && id == record.Id)
                {
                    _inFlightByKey.Remove(key);
                }
                // A record asked for again reruns unless it ended Cancelled. The rerun gets a
                // fresh record whose RequestedAgain flag is clear.
                reEnqueue = record.RequestedAgain && finalStatus != TransactionStatus.Cancelled;
            }

            if (reEnqueue)
            {
                // Called after the lock is released, because Enqueue takes _lock itself.
                Enqueue(record.Transaction);
            }
        }

        private void TryCancelPending(TransactionRecord record)
        {
            bool applied = false;
            TransactionStatus old = TransactionStatus.Pending;
            DateTime now = Options.UtcNow();
            lock (_lock)
            {
                // A claimed record is running or already cancelled, so it is left to its worker's
                // token.
                if (_claimed.Contains(record.Id)) return;
                if (_status.TryGetValue(record.Id, out old) && old.IsTerminal()) return;

                // Claiming here makes a later TryClaim by a worker fail, so this record never
                // executes.
                _claimed.Add(record.Id);
                AdjustCounts(old, TransactionStatus.Cancelled);
                _status[record.Id] = TransactionStatus.Cancelled;
                record.CompletedUtc = now;
                record.Duration = record.StartedUtc.HasValue ? now - record.StartedUtc.Value : TimeSpan.Zero;
                record.Status = TransactionStatus.Cancelled;
                applied = true;
            }
            if (applied)
            {
                // The token source is disposed only after the Cancelled status event has been
                // raised.
                FinishTerminal(record, old, TransactionStatus.Cancelled, delegate { CleanupRecordCts(record.Id); });
            }
        }

        /// <summary>
        /// Statuses fall into two buckets: Pending, and Running or Retrying. Terminal states count
        /// in neither. Pending to Running moves one from pending to running; Running to Retrying
        /// changes nothing. Callers must hold _lock.
        /// </summary>
        private void AdjustCounts(TransactionStatus from, TransactionStatus to)
        {
            if (from == TransactionStatus.Pending) _pendingCount--;
            else if (from == TransactionStatus.Running || from == TransactionStatus.Retrying) _runningCount--;

            if (to == TransactionStatus.Pending) _pendingCount++;
            else if (to == TransactionStatus.Running || to == TransactionStatus.Retrying) _runningCount++;
        }

        private void SignalDrainIfIdle()
        {
            TaskCompletionSource<bool> toResolve = null;
            lock (_lock)
            {
                // Clearing the field means the next DrainAsync call at a nonzero count creates a
                // fresh completion source.
                if (_activeCount <= 0)
                {
                    toResolve = _drainTcs;
                    _drainTcs = null;
                }
            }
            // Resolved outside the lock; TrySetResult makes a repeated resolution harmless.
            if (toResolve != null) toResolve.TrySetResult(true);
        }

        private void TrimHistory()
        {
            // A non-positive MaxRecordHistory means history is never trimmed.
            if (Options.MaxRecordHistory <= 0) return;
            System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
            // With no WPF application, or when already on its UI thread, trimming happens
            // immediately. Otherwise a trim flag is set for the next flush.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                TrimHistoryCore();
                return;
            }
            bool shouldFlush;
            lock (_recordsFlushLock)
            {
                _trimRequested = true;
                shouldFlush = !_recordsFlushActive;
            }
            if (shouldFlush) EnsureRecordsFlush(dispatcher);
        }

        private void TrimHistoryCore()
        {
            int maxHistory = Options.MaxRecordHistory;
            if (maxHistory <= 0) return;

            List<TransactionRecord> evicted = null;
            lock (_recordsMutationLock)
            {
                // Only terminal records are evicted, oldest first, so the collection can stay
                // above the limit while many records are active. With a limit of 100 and 105
                // records whose first three are Running, the five oldest terminal ones go.
                int toEvict = _records.Count - maxHistory;
                if (toEvict <= 0) return;
                evicted = new List<TransactionRecord>(toEvict);
                var newItems = new List<TransactionRecord>(_records.Count);
                int remaining = toEvict;
                for (int i = 0; i < _records.Count; i++)
                {
                    TransactionRecord r = _records[i];
                    if (remaining > 0 && r.Status.IsTerminal())
                    {
                        evicted.Add(r);
                        remaining--;
                    }
                    else
                    {
                        newItems.Add(r);
                    }
                }
                if (evicted.Count == 0) return;
                // The kept records replace the collection in a single ReplaceItems call rather
                // than one removal per record.
                _records.ReplaceItems(newItems);
            }

            // Dropping the bookkeeping makes Cancel and Retry treat evicted ids as unknown.
            lock (_lock)
            {
                foreach (var r in evicted)
                {
                    _status.Remove(r.Id);
                    _claimed.Remove(r.Id);
                    _recordIndex.Remove(r.Id);
                }
            }
            foreach (var r in evicted) CleanupRecordCts(r.Id);
        }

        private void RecordsAdd(TransactionRecord record)
        {
            System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Off the UI thread the record is buffered and appended by the flush timer, keeping
            // cross-thread changes away from the bound collection.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                lock (_recordsMutationLock) _records.Add(record);
                return;
            }

            bool shouldFlush;
            lock (_recordsFlushLock)
            {
                if (_pendingAdds == null) _pendingAdds = new Queue<TransactionRecord>();
                _pendingAdds.Enqueue(record);
                shouldFlush = !_recordsFlushActive;
            }
            if (shouldFlush) EnsureRecordsFlush(dispatcher);
        }

        private void EnsureRecordsFlush(System.Windows.Threading.Dispatcher dispatcher)
        {
            // Posted at Background priority. The timer is created on the UI thread the first time
            // and reused afterwards.
            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                if (_recordsFlushTimer == null)
                {
                    _recordsFlushTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
                    {
                        Interval = TimeSpan.FromMilliseconds(150)
                    };
                    _recordsFlushTimer.Tick += delegate { FlushRecords(); };
                }
                lock (_recordsFlushLock) _recordsFlushActive = true;
                if (!_recordsFlushTimer.IsEnabled) _recordsFlushTimer.Start();
                // Flushes once right away, then on each 150 ms tick until FlushRecords finds
                // nothing left and stops the timer.
                FlushRecords();
            }));
        }

        private void FlushRecords()
        {
            List<TransactionRecord> toAppend = null;
            bool didTrim;
            lock (_recordsFlushLock)
            {
                int n = _pendingAdds != null ? _pendingAdds.Count : 0;
                if (n > 0)
                {
                    // At most MaxAddsPerFlush records per call; the rest wait for later ticks.
                    int take = Math.Min(n, MaxAddsPerFlush);
                    toAppend = new List<TransactionRecord>(take);
                    for (int i = 0; i < take; i++) toAppend.Add(_pendingAdds.Dequeue());
                }
                didTrim = _trimRequested;
                _trimRequested = false;

                // Checked after dequeuing, so leftovers keep the timer running. Only when nothing
                // was appended, no trim was requested and nothing remains does the cycle end and
                // the flag clear.
                bool hasMore = _pendingAdds != null && _pendingAdds.Count > 0;
                if (toAppend == null && !didTrim && !hasMore)
                {
                    _recordsFlushTimer?.Stop();
                    _recordsFlushActive = false;
                    return;
                }
            }

            if (toAppend != null)
            {
                lock (_recordsMutationLock)
                {
                    // Appended outside the flush lock, so producers buffering new records are not
                    // blocked by collection change notifications.
                    for (int i = 0; i < toAppend.Count; i++) _records.Add(toAppend[i]);
                }
            }

            // Trimming comes after appending, so new records are counted against the history
            // limit.
            if (didTrim) TrimHistoryCore();
        }

        /// <summary>Drains pending-add records into the observable collection synchronously on the calling (UI) thread.</summary>
        public void FlushPendingRecordsNow()
        {
            while (true)
            {
                List<TransactionRecord> toAppend;
                lock (_recordsFlushLock)
                {
                    int n = _pendingAdds != null ? _pendingAdds.Count : 0;
                    // Unlike FlushRecords, this takes the whole buffer without the per-flush cap,
                    // loops until it is empty and runs no requested trim.
                    if (n == 0) break;
                    toAppend = new List<TransactionRecord>(n);
                    while (_pendingAdds.Count > 0) toAppend.Add(_pendingAdds.Dequeue());
                }

                lock (_recordsMutationLock)
                {
                    for (int i = 0; i < toAppend.Count; i++) _records.Add(toAppend[i]);
                }
            }

        }

        private SemaphoreSlim GetConcurrencySemaphore(string key)
        {
            // The capacity is read on every call but used only when a key's semaphore is first
            // created.
            int cap = Math.Max(1, Options.MaxConcurrencyPerGateway);
            return _gatewaySemaphores.GetOrAdd(key ?? "", delegate { return new SemaphoreSlim(cap, cap); });
        }

        private CancellationToken GetToken(TransactionRecord record)
        {
            // Records that already finished have no entry, and the shutdown token is used instead.
            if (_ctsByRecord.TryGetValue(record.Id, out CancellationTokenSource cts))
            {
                return cts.Token;
            }
            return _shutdownCts.Token;
        }

        private void SignalRecordCancellation(Guid id)
        {
            if (_ctsByRecord.TryGetValue(id, out CancellationTokenSource cts))
            {
                // A source disposed concurrently by cleanup is ignored.
                try { cts.Cancel(); } catch (ObjectDisposedException) { }
            }
        }

        private void CleanupRecordCts(Guid id)
        {
            if (_ctsByRecord.TryRemove(id, out CancellationTokenSource cts))
            {
                // Removal comes before disposal, so only one caller ever disposes a given source.
                try { cts.Dispose(); } catch { }
            }
        }

        private void RaiseEnqueued(TransactionRecord record)
        {
            // Both statuses are Pending, because the event marks arrival rather than a change.
            RecordEnqueued?.Invoke(this, new TransactionRecordEventArgs(record, TransactionStatus.Pending, TransactionStatus.Pending));
        }

        private void RaiseStatusChanged(TransactionRecord record, TransactionStatus oldStatus, TransactionStatus newStatus)
        {
            // Handlers run on whatever thread made the transition, often a worker thread rather
            // than the UI thread.
            RecordStatusChanged?.Invoke(this, new TransactionRecordEventArgs(record, oldStatus, newStatus));
        }
    }
}
