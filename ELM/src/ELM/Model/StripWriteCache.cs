/*
 * Keeps per-slot write descriptions in parallel arrays that live across frames. beginFrame wipes
 * every slot only when the output or change owner differs by reference, and it bumps Generation.
 * entryFor then describes a slot when it holds a different strip id and rereads colour multipliers
 * when the colour version differs. describe picks a WriteKind and copies the strip's DMX addresses
 * into one flat shared array. It only counts pixel ranges. beginFrame must run before the first
 * entryFor, since describe asks m_output for buffers and writers.
 */
using System;
using System.Runtime.CompilerServices;
using ELM.Model.Output;

namespace ELM.Model
{
    //The per frame description of every patched strip, flattened into arrays
    //indexed by slot.
    internal sealed class StripWriteCache
    {
        private int m_addressesUsed;
        private int m_pixelsUsed;
        /// <summary>
        /// Increases on each reset in beginFrame, so a caller can compare it with a stored value to
        /// tell that every slot was cleared.
        /// </summary>
        private int m_generation;

        public int Generation => m_generation;
        public int PixelTotal => m_pixelsUsed;
        public int AddressesUsed => m_addressesUsed;

        internal enum WriteKind : byte
        {
            //strip without a DMX universe type
            NotPatched = 0,
            //writer that does not support colour multipliers
            Baked = 1,
            //writer that supports colour multipliers
            ColorMult = 2,
            //multi emitter white LED type
            WhiteMix = 3,
        }

        internal struct Entry
        {
            public float SourceRed;
            public float SourceGreen;
            public float SourceBlue;
            public WriteKind Kind;
            public LEDWriter Writer;
            public UniverseBuffer[] Buffers;
            public int AddressOffset;
            public int AddressCount;
            public int AddressCapacity;
            public int PixelOffset;
            public int PixelCapacity;
        }

        /// <summary>
        /// These three arrays are indexed by slot and resized together in grow. A strip id of 0
        /// marks a slot that has not been described yet.
        /// </summary>
        private StripWriteCache.Entry[] m_entries = new StripWriteCache.Entry[1024];
        private long[] m_stripIds = new long[1024];
        private int[] m_colorVersions = new int[1024];
        private DMXAddress[] m_addresses = new DMXAddress[4096];

        //the output and change owner the slot table was built for
        private object m_slotTableOwner;
        private ELM.Model.Output.OutputManager m_output;

        public void beginFrame(ELM.Model.Output.OutputManager output, object changeOwner)
        {
            // Reference equality is used, so an equal but distinct object still counts as a change
            // and resets every slot.
            if (object.ReferenceEquals(output, m_output) && object.ReferenceEquals(changeOwner, m_slotTableOwner))
            {
                return;
            }
            //a new output or change owner invalidates every slot
            m_output = output;
            m_slotTableOwner = changeOwner;
            Array.Clear(m_entries, 0, m_entries.Length);
            Array.Clear(m_stripIds, 0, m_stripIds.Length);
            Array.Clear(m_colorVersions, 0, m_colorVersions.Length);

            // Resetting the counters lets new ranges reuse the start of m_addresses; the old
            // contents are overwritten as strips are described again.
            m_addressesUsed = 0;
            m_pixelsUsed = 0;

            m_generation++;
        }

        /// <summary>
        /// Returns false for a slot past the arrays instead of indexing out of range; a is compared
        /// with the stored strip id and b with the stored colour version.
        /// </summary>
        public bool isCurrent(int slot, long a, int b)
        {
            return slot < m_entries.Length
                && m_stripIds[slot] == a
                && m_colorVersions[slot] == b;
        }

        public bool isDescribed(int slot)
        {
            return slot < m_entries.Length && m_stripIds[slot] != 0;
        }

        public System.ReadOnlySpan<DMXAddress> addresses(in Entry a)
        {
            return new System.ReadOnlySpan<DMXAddress>(m_addresses, a.AddressOffset, a.AddressCount);
        }

        /// <summary>
        /// The slot's entry, described again when the slot now holds another strip and its source
        /// colour read again when the colour version moved on.
        /// </summary>
        public ref Entry entryFor(int slot, MappedString strip, int colorVersion)
        {
            if (slot >= m_entries.Length)
                grow(slot);
            ref Entry e = ref m_entries[slot];
            // A new strip id triggers a full describe and always a colour reread, even if the
            // colour version matches the old one.
            if (m_stripIds[slot] != strip.Id)
            {
                describe(ref e, strip);
                m_stripIds[slot] = strip.Id;
                readSource(ref e, slot, strip, colorVersion);
            }
            else if (m_colorVersions[slot] != colorVersion)
            {
                readSource(ref e, slot, strip, colorVersion);
            }
            return ref e;
        }

        private void grow(int slot)
        {
            // Grows to at least double the current size: with 1024 slots, slot 5000 gives
            // Max(5001, 2048) = 5001.
            int count = Math.Max(slot + 1, m_entries.Length * 2);
            Array.Resize(ref m_entries, count);
            Array.Resize(ref m_stripIds, count);
            Array.Resize(ref m_colorVersions, count);
        }

        private void readSource(ref Entry e, int slot, MappedString strip, int version)
        {
            StripFixture f = strip.Source;
            e.SourceRed = f.RedMult;
            e.SourceGreen = f.GreenMult;
            e.SourceBlue = f.BlueMult;
            m_colorVersions[slot] = version;
        }

        private void describe(ref Entry e, MappedString strip)
        {
            WriteKind kind;
            LEDWriter writer = null;
            UniverseBuffer[] buffers = null;
            if (strip.DMXUniverseType == StripFixture.EDMXUniverseType.none)
            {
                kind = WriteKind.NotPatched;
            }
            else
            {
                // Patched strips get the output's universe buffers. A multi-emitter white type
                // gets no LEDWriter, and any other type gets one whose SupportColorMult picks
                // ColorMult or Baked.
                buffers = m_output.universeBuffersFor(strip.DMXUniverseType);
                if (StripFixture.isMultiEmitterWhite(strip.LEDType))
                {
                    kind = WriteKind.WhiteMix;
                }
                else
                {
                    writer = m_output.LEDWriterFor(strip.LEDType, strip.BitDepth);
                    kind = writer.SupportColorMult ? WriteKind.ColorMult : WriteKind.Baked;
                }
            }

            DMXAddress[] ds = strip.DMXAddresses;
            // A slot keeps its address range while the new strip fits. Otherwise a new range is
            // appended: capacity 10 with used 40 and a 12-address strip gives offset 40, capacity
            // 12 and used 52, and the old range is not reused.
            if (ds.Length > e.AddressCapacity)
            {
                if (m_addressesUsed + ds.Length > m_addresses.Length)
                {
                    // The array grows to the larger of the exact need or double its size;
                    // Array.Resize keeps addresses already copied for other slots.
                    Array.Resize(ref m_addresses, Math.Max(m_addressesUsed + ds.Length, m_addresses.Length * 2));
                }
                e.AddressOffset = m_addressesUsed;
                e.AddressCapacity = ds.Length;
                m_addressesUsed += ds.Length;
            }
            Array.Copy(ds, 0, m_addresses, e.AddressOffset, ds.Length);
            e.AddressCount = ds.Length;

            //pixel capacity is kept per entry and never shrunk
            int n = strip.Pixels.Length;
            // Only offsets into a pixel space are handed out here; PixelTotal reports how much of
            // it the described slots reserve.
            if (n > e.PixelCapacity)
            {
                e.PixelOffset = m_pixelsUsed;
                e.PixelCapacity = n;
                m_pixelsUsed += n;
            }

            e.Kind = kind;
            e.Writer = writer;
            e.Buffers = buffers;
        }
    }
}
