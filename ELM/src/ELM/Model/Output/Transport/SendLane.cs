using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using ELM.Model.Diagnostics;
using ELM.Model.Threading;

namespace ELM.Model.Output.Transport;

/// <summary>
/// One (card, lane) pair: its own daemon thread and its own ring of frames.
/// </summary>
internal sealed class SendLane : IDisposable
{
    private readonly NicSender m_owner;
    private readonly int m_index;
    private readonly Thread m_thread;
    private volatile bool m_stop;
    private LaneFrame m_writing;

    // The lane sequence of the last frame leased for writing, and of the last frame sent.
    private long m_published, m_lastSentSequence;

    private readonly FrameRing<LaneFrame> m_ring = new(() => new LaneFrame());
    private readonly AutoResetEvent m_wake = new(false);

    public SendLane(NicSender owner, int index)
    {
        m_owner = owner;
        m_index = index;
        m_thread = new Thread(run)
        {
            IsBackground = true,
            Name = "ELM output " + owner.CardLabel + " lane " + index.ToString(),
            Priority = ThreadPriority.Highest
        };
        m_thread.Start();
    }

    public LaneFrame Writing { get => m_writing; }
    public long PublishedSequence { get => m_published; }

    /// <summary>The frame this lane is authoring for <paramref name="sequence"/> (<c>m_writing</c> if that frame
    /// is under way, else a freshly leased slot), or <c>null</c> when the ring has no free slot — the caller
    /// records a skip.</summary>
    public LaneFrame BeginIfNeeded(long sequence)
    {
        if(m_writing != null)
            return m_writing;                 // >1 output per card: don't re-lease within a frame

        LaneFrame leased = m_ring.TryBeginWrite();
        if(leased == null)
            return null;

        // The lane sequence rises once per lease; AbandonIfBegun undoes the increment, so
        // abandoned frames leave no gap.
        leased.Reset(sequence, ++m_published);
        m_writing = leased;
        return leased;
    }

    /// <summary>Publishes the frame begun for this batch to the send thread, however much of it arrived;
    /// <c>false</c> when no frame was begun.</summary>
    public bool PublishIfBegun()
    {
        if(m_writing == null)
            return false;
        m_writing = null;
        m_ring.Publish();
        // The wake is signalled after Publish, so the thread always finds the frame when it wakes.
        m_wake.Set();
        return true;
    }

    /// <summary>Return an unpublished frame, undoing its sequence registration.</summary>
    public void AbandonIfBegun()
    {
        if(m_writing == null)
            return;
        m_writing = null;
        m_ring.AbandonWrite();
        --m_published;
    }

    // Waits for a published frame, takes the latest one and sends it, skipping a frame already sent. The
    // lease is held for the whole send, so the slot is not reused while its datagrams go out.
    private void run()
    {
        FrameRing<LaneFrame>.Lease lease = default;
        using(MmcssScope.Enter("Pro Audio"))
        {
            while(!m_stop)
            {
                m_wake.WaitOne();
                if(m_stop)
                    return;
                // Only the latest published frame is taken; older frames left unsent are dropped
                // rather than queued.
                lease = m_ring.AcquireLatest();

                try
                {
                    if(!lease.HasFrame)
                        continue;
                    LaneFrame frame = lease.Frame;
                    // An AutoResetEvent can wake the thread again with no new frame published; the
                    // sequence check stops the same frame going out twice.
                    if(frame.LaneSequence <= m_lastSentSequence)
                        continue;
                    m_lastSentSequence = frame.LaneSequence;
                    sendAll(frame);
                    // A stop during sendAll skips the finish report, so a partly sent frame is
                    // never counted as complete.
                    if(m_stop)
                        return;
                    m_owner.OnLaneFinished(m_index, frame.LaneSequence);
                } finally
                {
                    // The lease is released even on continue or return, so the slot always goes
                    // back to the ring.
                    lease.Dispose();
                }
            }
        }
    }

    // The one lane's datagram stream for one frame.
    private void sendAll(LaneFrame frame)
    {
        for(int i = 0; i < frame.Count; ++i)
        {
            if(m_stop)
                return;
            byte[] buffer = frame.Packets[i];
            int length = frame.Lengths[i];
            try
            {
                // Once per datagram, not per fan-out address.
                frame.Sources[i].OnWritten(frame.Tags[i], buffer, length);

                System.Net.SocketAddress[] fanout = frame.Fanouts[i];

                if(fanout == null)
                {
                    // With no fan-out list the datagram goes once to its unicast destination.
                    frame.Senders[i].Send(buffer, length, frame.Destinations[i]);
                    m_owner.CountSent(1);
                    continue;
                }

                for(int j = 0; j < fanout.Length; ++j)
                    frame.Senders[i].Send(buffer, length, fanout[j]);
                // Each fan-out address counts as one datagram sent, matching PacketsSent.
                m_owner.CountSent(fanout.Length);
            } catch (Exception e) when(SocketDatagramSender.IsRetiredSocket(e))
            {
                // The socket was retired while this send held it: nothing to count or report.
            } catch (Exception e) {
                // A failure is counted and reported per datagram; the loop goes on with the rest
                // of the frame.
                m_owner.CountFailure();
                try
                {
                    frame.Sources[i].OnError(frame.Tags[i], e);
                } catch (Exception sourceException) {
                    Log.Error("Packet source failure handler threw.", sourceException);
                }
            }
        }
    }

    public void SignalStop()
    {
        m_stop = true;
        // The wake is set so a thread blocked in WaitOne sees the stop flag.
        m_wake.Set();
    }

    /// <summary>Block until this lane's send thread has exited, or hits
    /// <paramref name="deadline"/> (a <see cref="Stopwatch"/> timestamp) — the transport passes the same
    /// deadline to every card's lanes.</summary>
    public bool JoinUntil(long deadline)
    {
        // The remaining ticks are turned into milliseconds, floored at 0. A past deadline gives
        // Join(0), which only polls.
        long milliseconds = Math.Max(0, (deadline - Stopwatch.GetTimestamp()) * 1000 / Stopwatch.Frequency);
        if(!m_thread.Join((int)Math.Min(milliseconds, int.MaxValue)))
        {
            Log.Warn("Send thread failed to quit: " + m_thread.Name + ".");
            return false;
        }
        // The event is disposed only once the thread has exited; a thread still running could
        // still wait on it.
        m_wake.Dispose();
        return true;
    }

    public void Dispose()
    {
        SignalStop();
        JoinUntil(Stopwatch.GetTimestamp() + Stopwatch.Frequency);
    }
}
