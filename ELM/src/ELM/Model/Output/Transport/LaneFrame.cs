using System;
using System.Net;

namespace ELM.Model.Output.Transport;

/// <summary>
/// One lane's datagrams for one rendered frame. The producing thread fills it through Add and Commit;
/// the lane's send thread reads it once it is published, so its arrays are reused, never shared.
/// </summary>
internal sealed class LaneFrame
{
    private const int InitialCapacity = 16;

    public byte[][] Packets = new byte[InitialCapacity][];
    public int[] Lengths = new int[InitialCapacity];
    public IPacketSource[] Sources = new IPacketSource[InitialCapacity];
    public object[] Tags = new object[InitialCapacity];
    public IDatagramSender[] Senders = new IDatagramSender[InitialCapacity];
    public SocketAddress[] Destinations = new SocketAddress[InitialCapacity];
    /// <summary>Per datagram: the fan-out addresses, or null for the single destination.</summary>
    public SocketAddress[][] Fanouts = new SocketAddress[InitialCapacity][];

    /// <summary>Datagrams committed so far.</summary>
    public int Count;

    /// <summary>The transport frame this lane frame belongs to.</summary>
    public long Sequence;

    /// <summary>Rises once per lease of the lane, so the send thread can tell a frame it already sent.</summary>
    public long LaneSequence;

    /// <summary>Empties the frame for a new lease; the packet buffers are kept for reuse.</summary>
    public void Reset(long sequence, long laneSequence)
    {
        Sequence = sequence;
        LaneSequence = laneSequence;
        for (int i = 0; i < Count; ++i)
        {
            Sources[i] = null;
            Tags[i] = null;
        }
        Count = 0;
    }

    /// <summary>
    /// Reserves the next datagram of the frame for the route and returns the buffer the source writes
    /// into; Commit then records how many bytes it wrote.
    /// </summary>
    public byte[] Add(in OutputRoute route, IPacketSource source, object tag)
    {
        if (Count == Packets.Length)
            grow();
        byte[] buffer = Packets[Count] ??= new byte[OutputTransport.MaxPacketLength];
        Sources[Count] = source;
        Tags[Count] = tag;
        Senders[Count] = route.Sender;
        Destinations[Count] = route.Destination;
        Fanouts[Count] = route.Fanout;
        return buffer;
    }

    /// <summary>Keeps the datagram reserved by the last Add; a length of 0 or less drops it.</summary>
    public void Commit(int length)
    {
        if (length <= 0)
            return;
        Lengths[Count] = length;
        ++Count;
    }

    private void grow()
    {
        int size = Packets.Length * 2;
        Array.Resize(ref Packets, size);
        Array.Resize(ref Lengths, size);
        Array.Resize(ref Sources, size);
        Array.Resize(ref Tags, size);
        Array.Resize(ref Senders, size);
        Array.Resize(ref Destinations, size);
        Array.Resize(ref Fanouts, size);
    }
}
