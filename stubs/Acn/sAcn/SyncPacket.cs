// Stands in for the Acn library's E1.31 universe synchronization packet (ANSI E1.31 section 6.3).
using Acn.IO;

namespace Acn.Packets.sAcn
{
    /// <summary>
    /// Tells receivers to act on the data they hold for the universes synchronized on this address.
    /// </summary>
    public class SyncPacket : AcnPacket
    {
        public SyncPacket(short synchronizationUniverse)
        {
            Root = new RootLayer(RootLayer.VectorExtended);
            Sync = new SyncFramingLayer { SynchronizationAddress = synchronizationUniverse };
        }

        public RootLayer Root { get; }

        public SyncFramingLayer Sync { get; }

        protected override void WriteData(AcnBinaryWriter data)
        {
            int length = RootLayer.Length + SyncFramingLayer.Length;
            Root.Write(data, length);
            Sync.Write(data);
        }
    }

    /// <summary>
    /// The framing layer of a sync packet: sequence number and synchronization address.
    /// </summary>
    public class SyncFramingLayer
    {
        /// <summary>VECTOR_E131_EXTENDED_SYNCHRONIZATION.</summary>
        internal const int VectorSync = 0x00000001;
        /// <summary>Flags/length (2) + vector (4) + sequence (1) + sync address (2) + reserved (2).</summary>
        internal const int Length = 11;

        public byte SequenceNumber { get; set; }

        public short SynchronizationAddress { get; set; }

        internal void Write(AcnBinaryWriter data)
        {
            data.WriteOctet(RootLayer.FlagsAndLength(Length));
            data.WriteOctet(VectorSync);
            data.Write(SequenceNumber);
            data.WriteOctet(SynchronizationAddress);
            data.WriteOctet((short)0);
        }
    }
}
