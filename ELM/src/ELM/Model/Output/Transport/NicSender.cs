using System.Threading;
using ELM.Model.Threading;

namespace ELM.Model.Output.Transport;

/// <summary>
/// One network card of the transport: its send lanes, the frame they are sending, the sync that follows
/// the frame and the counters the card reports.
/// </summary>
internal sealed class NicSender
{
    private readonly SendLane[] m_lanes;
    private readonly object m_lock = new object();

    // Per lane: the lane sequence the current frame must reach before the lane counts as finished, 0 when
    // the lane has nothing to send in it.
    private readonly long[] m_awaited;
    private int m_lanesPending;
    private ISyncSource m_syncRequested;
    private ISyncSource m_syncAfterFrame;

    private long m_framesCompleted, m_packetsSent, m_framesSkipped, m_sendFailures;

    public NicSender(string cardKey, string cardLabel, int lanes)
    {
        CardKey = cardKey;
        CardLabel = cardLabel;
        m_awaited = new long[lanes];
        m_lanes = new SendLane[lanes];
        for (int i = 0; i < lanes; ++i)
            m_lanes[i] = new SendLane(this, i);
    }

    public string CardKey { get; }
    public string CardLabel { get; }

    /// <summary>Position of the card in the transport's directory.</summary>
    public int Index { get; set; }

    /// <summary>Transport-wide id of the card's first lane.</summary>
    public int LaneIdBase { get; set; }

    public int LaneCount { get { return m_lanes.Length; } }

    /// <summary>The frame lane <paramref name="chunkIndex"/> maps to writes into, or null when its ring is full.</summary>
    public LaneFrame Slot(int chunkIndex, long frame)
    {
        return SlotAt((int)((uint)chunkIndex % (uint)m_lanes.Length), frame);
    }

    public LaneFrame SlotAt(int lane, long frame)
    {
        return m_lanes[lane].BeginIfNeeded(frame);
    }

    /// <summary>Asks for a sync packet once every lane has sent this frame.</summary>
    public void RequestSync(ISyncSource sync)
    {
        m_syncRequested = sync;
    }

    /// <summary>Drops whatever a lane began but did not publish in the last frame.</summary>
    public void AbandonUnpublished()
    {
        foreach (SendLane lane in m_lanes)
            lane.AbandonIfBegun();
        m_syncRequested = null;
    }

    /// <summary>Publishes every lane's frame to its send thread.</summary>
    public void EndFrame(long frame)
    {
        ISyncSource sync = m_syncRequested;
        m_syncRequested = null;
        lock (m_lock)
        {
            int pending = 0;
            for (int i = 0; i < m_lanes.Length; ++i)
            {
                bool published = m_lanes[i].PublishIfBegun();
                m_awaited[i] = published ? m_lanes[i].PublishedSequence : 0;
                if (published)
                    ++pending;
            }
            m_lanesPending = pending;
            m_syncAfterFrame = pending > 0 ? sync : null;
        }
    }

    /// <summary>Called on a lane's thread once it has sent the frame with that lane sequence.</summary>
    public void OnLaneFinished(int lane, long laneSequence)
    {
        ISyncSource sync = null;
        lock (m_lock)
        {
            if (m_awaited[lane] == 0 || laneSequence < m_awaited[lane])
                return;
            m_awaited[lane] = 0;
            if (--m_lanesPending > 0)
                return;
            ++m_framesCompleted;
            sync = m_syncAfterFrame;
            m_syncAfterFrame = null;
        }
        // The sync goes out only after the last lane has sent its share of the frame.
        if (sync != null)
        {
            try
            {
                sync.Sync(CardKey);
            }
            catch (System.Exception e)
            {
                CountFailure();
                ELM.Model.Diagnostics.Log.Warn("Sync on " + CardLabel + " failed: " + e.Message);
            }
        }
    }

    public void CountSent(int datagrams) { Interlocked.Add(ref m_packetsSent, datagrams); }
    public void CountDropped() { Interlocked.Increment(ref m_framesSkipped); }
    public void CountFailure() { Interlocked.Increment(ref m_sendFailures); }

    public CardStats Stats()
    {
        long completed;
        lock (m_lock)
            completed = m_framesCompleted;
        return new CardStats(CardKey, CardLabel, m_lanes.Length, completed, Interlocked.Read(ref m_packetsSent),
            Interlocked.Read(ref m_framesSkipped), Interlocked.Read(ref m_sendFailures), FrameRing<LaneFrame>.SlotCount);
    }

    /// <summary>Shows the tests each lane's frame and the requested sync before the lanes are released.</summary>
    public void InspectForTests(System.Action<string, int, LaneFrame> lane, System.Action<string, ISyncSource> sync)
    {
        if (lane != null)
            for (int i = 0; i < m_lanes.Length; ++i)
                if (m_lanes[i].Writing != null)
                    lane(CardKey, LaneIdBase + i, m_lanes[i].Writing);
        if (sync != null && m_syncRequested != null)
            sync(CardKey, m_syncRequested);
    }

    public void SignalStop()
    {
        foreach (SendLane lane in m_lanes)
            lane.SignalStop();
    }

    public void JoinUntil(long deadline)
    {
        foreach (SendLane lane in m_lanes)
            lane.JoinUntil(deadline);
    }
}
