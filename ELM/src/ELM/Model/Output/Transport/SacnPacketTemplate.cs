using System;
using System.IO;

namespace ELM.Model.Output.Transport;

/// <summary>
/// Templates for the sACN datagrams the transport emits: build the fixed header once, patch the per-frame fields
/// and memcpy, instead of instantiating and reserializing a packet per datagram — which at this transport's
/// packet rates is pure allocation churn.
/// </summary>
internal static class SacnPacketTemplate
{
    /// <summary>Length of a complete data packet carrying a start code and 512 slots. A packet of any other
    /// size came from a serializer whose layout has moved underneath this class.</summary>
    public const int DataPacketLength = 638;

    /// <summary>Byte offset of the DMX512 start code + 512 slot bytes within a data packet.</summary>
    public const int DmxOffset = 125;

    /// <summary>
    /// Byte offset of the per-universe sequence-number byte within a data packet.
    /// </summary>
    public const int SequenceOffset = 111;

    /// <summary>
    /// Byte offset of the per-universe sequence-number byte within a SYNC packet — recovered by a one-time
    /// differential at first use (the byte that differs between two built sync packets).
    /// </summary>
    public static int SyncSequenceOffset => kSyncSequenceOffset.Value;

    // The fixed header of a data packet for one universe: every byte before the DMX slots, with sequence
    // number 0 and the force-synchronization option set.
    public static byte[] BuildDataHeader(Guid senderId, string sourceName,
                                        short universe, byte priority, short sync)
    {
        Acn.Packets.sAcn.DmxPacket p = new Acn.Packets.sAcn.DmxPacket();
        p.Root.SenderId = senderId;

        p.Framing.SourceName = sourceName;
        p.Framing.Universe = universe;
        p.Framing.Priority = priority;
        p.Framing.SynchronizationUniverse = sync;
        p.Framing.SequenceNumber = 0;
        // Option bit 32 is the force-synchronization flag, as the trailing comment marks it; it is
        // baked into every header built from this template.
        p.Framing.Options |= 32;  // force synchronization
        // 513 bytes are the start code plus 512 slots, which gives the full-length packet the
        // length check expects.
        p.Dmx.Data = new byte[513];

        byte[] packet = write(p);
        // A length mismatch means DmxOffset and SequenceOffset would no longer point at the right
        // bytes, so it throws rather than emitting misplaced data.
        if(packet.Length != DataPacketLength)
            throw new InvalidOperationException($"sACN data packet template has length {packet.Length}, expected {DataPacketLength}");

        byte[] header = new byte[DmxOffset];
        // Only the bytes before the DMX data are kept; callers append the start code and slots
        // themselves.
        Array.Copy(packet, header, DmxOffset);
        return header;
    }

    /// <summary>
    /// Lazy runs the differential once, on first use, however many threads ask.
    /// </summary>
    private static readonly Lazy<int> kSyncSequenceOffset = new(computeSyncSequenceOffset);

    // Builds a complete sync packet, sequence number 0.
    public static byte[] BuildSync(Guid senderId, short universe)
    {
        Acn.Packets.sAcn.SyncPacket s = new(universe);
        s.Root.SenderId = senderId;
        s.Sync.SequenceNumber = 0;

        return write(s);
    }

    // Finds the byte (if any) that differs between two sync packets built with different sequence numbers.
    private static int computeSyncSequenceOffset()
    {
        Guid senderId = Guid.NewGuid();
        // Both packets share one sender id and universe, so only the sequence number can make the
        // bytes differ.
        Acn.Packets.sAcn.SyncPacket s1 = new(1);
        s1.Root.SenderId = senderId;
        s1.Sync.SequenceNumber = 1;
        Acn.Packets.sAcn.SyncPacket s2 = new(1);
        s2.Root.SenderId = senderId;
        s2.Sync.SequenceNumber = 2;

        byte[] a1 = write(s1);
        byte[] a2 = write(s2);
        int diff = -1;
        for(int i = 0; i < a1.Length; i++)
            if(a1[i] != a2[i])
            {
                // A second differing byte would make the offset ambiguous, so it fails instead of
                // guessing.
                if(diff >= 0)
                    throw new InvalidOperationException("sACN sync packet: more than one sequence-number candidate byte");
                diff = i;
            }
        if(diff < 0)
            throw new InvalidOperationException("sACN sync packet: could not locate the sequence-number byte");
        return diff;
    }

    // The packet's full bytes, through the library's serializer.
    private static byte[] write(Acn.AcnPacket packet)
    {
        using(MemoryStream ms = new())
        using(Acn.IO.AcnBinaryWriter w = new(ms))
        {
            Acn.AcnPacket.WritePacket(packet, w);
            // The collection expression copies the stream contents into a fresh array.
            return [.. ms.ToArray()];
        }
    }
}
