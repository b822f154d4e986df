using System;
using System.Collections.Generic;
using ELM.Model.Transactions;

namespace ELM.Model.Devices;

public sealed class RdmPollSchedulerOptions
{
    /// <summary>
    /// Maximum queued-or-inflight background polls per gateway before the gateway stops
    /// accepting new enqueues.
    /// </summary>
    public int MaxBacklogPerGateway { get; set; } = 4;
}

/// <summary>
/// A candidate background poll, submitted per polling cycle and kept in ordinary memory.
/// </summary>
public sealed class RdmPollItem
{
    public string GatewayKey { get; set; } = "";
    public RdmPollPriority Priority { get; set; } = RdmPollPriority.Bulk;
    public string CoalesceKey { get; set; } = "";
    public DateTime LastSeenUtc { get; set; }
    public Func<ITransaction>? CreateTransaction { get; set; }
}

/// <summary>
/// Per-gateway, bounded background scheduler. Interactive submissions outrank Bulk on the
/// same gateway and, when they share a non-empty CoalesceKey, coalesce to one candidate
/// instead of queueing the same PID twice.
/// 
/// Each gateway has at most MaxBacklogPerGateway polls enqueued and not yet terminal; a
/// terminal status frees a slot and pumps the next candidate. This class opens no timer;
/// callers drive Submit directly.
/// </summary>
public sealed class RdmPollScheduler : IDisposable
{
    private readonly object m_lock = new();
    private readonly TransactionQueue m_queue;
    private readonly int m_bound;
    /// <summary>
    /// Gateway keys compare case-insensitively here and in m_inflight.
    /// </summary>
    private readonly Dictionary<string, List<RdmPollItem>> m_candidates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keeps gateways in first-submission order so Pump visits them in a stable rotation.
    /// </summary>
    private readonly List<string> m_gatewayOrder = new();
    private readonly Dictionary<Guid, string> m_tracked = new();
    /// <summary>
    /// The Interactive subset of m_tracked. SnapshotDepth uses it to split the in-flight counts.
    /// </summary>
    private readonly HashSet<Guid> m_interactiveTracked = new();
    private readonly Dictionary<string, int> m_inflight = new(StringComparer.OrdinalIgnoreCase);
    private bool m_disposed;

    public RdmPollScheduler(TransactionQueue queue, RdmPollSchedulerOptions? options = null)
    {
        m_queue = queue ?? throw new ArgumentNullException(nameof(queue));
        int requested = (options ?? new RdmPollSchedulerOptions()).MaxBacklogPerGateway;
        // Values below 1 become 1. A bound of 0 would never let anything enqueue.
        m_bound = requested < 1 ? 1 : requested;
        // Sees every record of the shared queue. Ids this class did not enqueue are ignored in the
        // handler.
        m_queue.RecordStatusChanged += OnRecordStatusChanged;
    }

    /// <summary>Idle, not-yet-inflight candidates across all gateways (for tests/diagnostics).</summary>
    public int PendingCandidateCount
    {
        get
        {
            lock (m_lock)
            {
                int total = 0;
                foreach (KeyValuePair<string, List<RdmPollItem>> pair in m_candidates)
                    total += pair.Value.Count;
                return total;
            }
        }
    }

    /// <summary>
    /// Diagnostic read of this scheduler's currently outstanding, non-terminal work: queued
    /// (idle, not-yet-enqueued) candidates plus already-enqueued but not-yet-terminal poll
    /// transactions, split into Interactive vs. everything else.
    /// </summary>
    public void SnapshotDepth(out int priority, out int background)
    {
        int pri = 0;
        int bg = 0;
        lock (m_lock)
        {
            foreach (KeyValuePair<string, List<RdmPollItem>> pair in m_candidates)
            {
                List<RdmPollItem> items = pair.Value;
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i].Priority == RdmPollPriority.Interactive) pri++;
                    else bg++;
                }
            }

            // Interactive in-flight polls are also counted in m_inflight, so they move from
            // background to priority. For example, 3 in flight with 1 Interactive gives +1
            // priority and +2 background.
            pri += m_interactiveTracked.Count;

            foreach (KeyValuePair<string, int> pair in m_inflight)
                bg += pair.Value;
            bg -= m_interactiveTracked.Count;
            if (bg < 0) bg = 0;
        }

        priority = pri;
        background = bg;
    }

    /// <summary>
    /// Submits candidate polls. An Interactive submission with a non-empty CoalesceKey
    /// merges into any already-queued idle candidate carrying the same key instead of being
    /// added twice. After the candidates are queued, <see cref="Pump"/> does the bounded
    /// per-gateway enqueue.
    /// </summary>
    public void Submit(IEnumerable<RdmPollItem> items)
    {
        if (items == null) return;

        lock (m_lock)
        {
            if (m_disposed) return;

            HashSet<string>? touched = null;
            foreach (RdmPollItem item in items)
            {
                // Items without a factory are dropped silently.
                if (item == null || item.CreateTransaction == null) continue;

                // A null gateway key is grouped with the empty key.
                string gw = item.GatewayKey ?? "";
                if (!m_candidates.TryGetValue(gw, out List<RdmPollItem>? list))
                {
                    list = new List<RdmPollItem>();
                    m_candidates[gw] = list;
                    m_gatewayOrder.Add(gw);
                }

                RdmPollItem? coalesceTarget = null;
                // Only Interactive items coalesce, and they match any queued candidate with the
                // same key, Bulk included. Bulk duplicates are all kept.
                if (item.Priority == RdmPollPriority.Interactive && !string.IsNullOrEmpty(item.CoalesceKey))
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        // CoalesceKey compares ordinally, unlike the case-insensitive gateway
                        // keys.
                        if (list[i].CoalesceKey == item.CoalesceKey)
                        {
                            coalesceTarget = list[i];
                            break;
                        }
                    }
                }

                if (coalesceTarget != null)
                {
                    // The queued item keeps its own factory and LastSeenUtc. Only its priority can
                    // rise, and the submitted item is discarded.
                    if (item.Priority < coalesceTarget.Priority)
                        coalesceTarget.Priority = item.Priority;
                }
                else
                {
                    list.Add(item);
                }

                (touched ?? (touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase))).Add(gw);
            }

            if (touched != null)
            {
                // Re-sorted because coalescing may have raised a queued item's priority.
                foreach (string gw in touched)
                {
                    if (m_candidates.TryGetValue(gw, out List<RdmPollItem>? list))
                        list.Sort(CompareItems);
                }
            }
        }

        // Called after the lock block ends. Pump takes the lock itself and returns if disposed.
        Pump();
    }

    private static int CompareItems(RdmPollItem a, RdmPollItem b)
    {
        // Ascending order puts Interactive first, then the oldest LastSeenUtc first.
        int pri = a.Priority.CompareTo(b.Priority); // Interactive before Bulk
        if (pri != 0) return pri;
        return a.LastSeenUtc.CompareTo(b.LastSeenUtc);
    }

    private void Pump()
    {
        lock (m_lock)
        {
            if (m_disposed) return;

            bool progress = true;
            // Each pass takes at most one candidate per gateway, so gateways interleave. With a
            // bound of 4, A holding 10 candidates and B holding 2, passes go A,B / A,B / A / A,
            // leaving A at 4 and B at 2.
            while (progress)
            {
                progress = false;
                for (int g = 0; g < m_gatewayOrder.Count; g++)
                {
                    string gw = m_gatewayOrder[g];
                    if (InFlight(gw) >= m_bound) continue;
                    if (!m_candidates.TryGetValue(gw, out List<RdmPollItem>? items) || items.Count == 0) continue;

                    RdmPollItem next = items[0];
                    // Removed before creating the transaction. A failing factory, a null result or
                    // a terminal record drops the item without retry and without using a slot.
                    items.RemoveAt(0);

                    EnqueueTracked(gw, next);
                    progress = true;
                }
            }
        }
    }

    private void EnqueueTracked(string gw, RdmPollItem item)
    {
        ITransaction? txn;
        try
        {
            txn = item.CreateTransaction!();
        }
        catch
        {
            return;
        }

        if (txn == null) return;

        // Enqueued while m_lock is held. A status event raised on this thread during Enqueue finds
        // no tracked id yet.
        TransactionRecord enqueued = m_queue.Enqueue(txn);
        if (enqueued == null)
        {
            return;
        }

        // A record already terminal on return will never raise a later terminal event, so counting
        // it would hold a slot forever.
        if (enqueued.Status.IsTerminal())
        {
            return;
        }

        // The same record returned twice is counted once.
        if (m_tracked.ContainsKey(enqueued.Id))
            return;

        m_tracked[enqueued.Id] = gw;
        if (item.Priority == RdmPollPriority.Interactive)
            m_interactiveTracked.Add(enqueued.Id);
        m_inflight[gw] = InFlight(gw) + 1;
    }

    private int InFlight(string gw)
    {
        return m_inflight.TryGetValue(gw, out int n) ? n : 0;
    }

    /// <summary>
    /// Drops all idle (not-yet-enqueued) candidates without touching anything already
    /// inflight. Intended for cancelling background polling when monitoring stops -- this
    /// class itself only provides the mechanism, not the policy of when to call it.
    /// </summary>
    public void Clear()
    {
        lock (m_lock)
        {
            // In-flight counts stay as they are and drain through status events.
            m_candidates.Clear();
            // Gateways are re-added in order on their next Submit.
            m_gatewayOrder.Clear();
        }
    }

    private void OnRecordStatusChanged(object? sender, TransactionRecordEventArgs e)
    {
        // Only terminal transitions free a slot.
        if (e == null || e.Record == null || !e.NewStatus.IsTerminal()) return;

        bool released = false;
        lock (m_lock)
        {
            if (m_tracked.TryGetValue(e.Record.Id, out string? gw))
            {
                m_tracked.Remove(e.Record.Id);
                m_interactiveTracked.Remove(e.Record.Id);
                int remaining = InFlight(gw) - 1;
                // Clamped so the count never goes below 0.
                m_inflight[gw] = remaining < 0 ? 0 : remaining;
                released = true;
            }
        }

        if (released)
            Pump();
    }

    public void Dispose()
    {
        lock (m_lock)
        {
            if (m_disposed) return;
            // From here Submit and Pump do nothing.
            m_disposed = true;
        }

        try { m_queue.RecordStatusChanged -= OnRecordStatusChanged; }
        catch { }
    }
}
