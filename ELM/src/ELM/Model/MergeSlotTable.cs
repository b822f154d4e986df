using System;
using System.Collections.Generic;

namespace ELM.Model
{
    /// <summary>
    /// Dense, generation-stamped directory of mapped-string slots for the merge pass.
    /// Every store is flat arrays plus the strip reference and an owner token; a
    /// slot is live only while its stamp equals the current frame.
    /// </summary>
    internal sealed class MergeSlotTable
    {
        // Below this slot count the directory is never worth reclaiming.
        private const int CompactMinSlots = 4096;

        private readonly Dictionary<int, int> m_slotOfKey = new Dictionary<int, int>();
        private MappedString[] m_strip = new MappedString[1024];
        private long[]     m_stripId = new long[1024];
        private long[]     m_stamp  = new long[1024];
        private int[]      m_order  = new int[1024];
        private int        m_orderCount;
        // Set by Clear and latched by Set whenever the visit sequence diverges
        // from the previous frame's.
        private int        m_previousOrderCount;
        private bool       m_orderChanged;
        // Latched by Set whenever a slot receives a different mapped string than
        // it held before.
        private bool       m_anySlotChanged;
        private int m_keyVersion;
        private int m_directoryVersion;
        private IReadOnlyDictionary<int, int> m_directory = new Dictionary<int, int>();
        private long m_frame = 1;
        private object m_owner = new object();

        /// <summary>Distinct slots this table knows about (stale ones included).</summary>
        public int SlotCount => m_slotOfKey.Count;

        /// <summary>Start a new frame: drop every live entry.</summary>
        public void Clear()
        {
            int n = m_slotOfKey.Count;
            // Compact once the directory is large and mostly unused.
            bool compacting = n >= CompactMinSlots && n > 2 * m_orderCount;
            if (compacting)
                compact();
            else
                for (int i = 0; i < m_orderCount; i++)
                    m_strip[m_order[i]] = null;   // unstamped but still referenced – release
            m_frame++;
            // -1 forces OrderChanged for the first frame after compaction, because slot numbers
            // were reassigned.
            m_previousOrderCount = compacting ? -1 : m_orderCount;
            m_orderCount = 0;
            m_orderChanged = false;
            m_anySlotChanged = false;
        }

        /// <summary>
        /// Drops the directory and the strip references so the GC stops scanning
        /// mostly-dead slot arrays.
        /// </summary>
        private void compact()
        {
            m_slotOfKey.Clear();
            Array.Clear(m_strip);
            // m_stamp is left alone: stamps from older frames can never equal the new m_frame.
            Array.Clear(m_stripId);
            // Fresh owner token: every strip's cached slot index is invalidated and
            // must be looked up again on its next visit.
            m_owner = new object();
            m_keyVersion++;
        }

        /// <summary>
        /// Key-to-slot map for <see cref="MergedFrame"/>'s O(1) per-strip lookup,
        /// rebuilt only when the key version changes.  Callers must not mutate it.
        /// </summary>
        public IReadOnlyDictionary<int, int> Directory
        {
            get
            {
                if (m_directoryVersion != m_keyVersion)
                {
                    // A fresh copy is taken so a MergedFrame holding the old directory never sees
                    // it change.
                    m_directory = new Dictionary<int, int>(m_slotOfKey);
                    m_directoryVersion = m_keyVersion;
                }
                return m_directory;
            }
        }

        public bool TryGetValue(MappedString strip, out MappedString existing)
        {
            int slot = slotOf(strip, create: false);
            existing = slot >= 0 ? StripAt(slot) : null;
            return existing is not null;
        }

        public void Set(MappedString strip)
        {
            int slot = slotOf(strip, create: true);
            // The first Set of a slot in a frame appends it to the visit order. A repeat Set only
            // replaces the strip.
            // A slot removed earlier in this frame is already in the visit order; it is only re-stamped.
            if (m_stamp[slot] == -m_frame)
                m_stamp[slot] = m_frame;
            else if (m_stamp[slot] != m_frame)
            {
                m_stamp[slot] = m_frame;
                if (m_orderCount == m_order.Length)
                    Array.Resize(ref m_order, m_order.Length * 2);
                // The order differs once it grows past last frame's length, or once a slot differs
                // at the same position.
                if (m_orderCount >= m_previousOrderCount || m_order[m_orderCount] != slot)
                    m_orderChanged = true;
                m_order[m_orderCount++] = slot;
            }
            m_strip[slot] = strip;
            // Comparing Ids spots a new snapshot object even when it has the same key.
            if (m_stripId[slot] != strip.Id)
            {
                m_stripId[slot] = strip.Id;
                m_anySlotChanged = true;
            }
        }

        /// <summary>
        /// Unstamp the slot of <paramref name="key"/> if it is live this frame.
        /// </summary>
        public void Remove(int key)
        {
            if (m_slotOfKey.TryGetValue(key, out int slot) && m_stamp[slot] == m_frame)
                m_stamp[slot] = -m_frame;   // no live frame is ever negative; marks "removed this frame"
        }

        /// <summary>Live entries this frame.</summary>
        public int OrderCount => m_orderCount;

        /// <summary>True when the visit order of this frame differs from the previous frame's.</summary>
        public bool OrderChanged => m_orderChanged || m_orderCount != m_previousOrderCount;

        /// <summary>
        /// Some slot received a different mapped string than it held before.
        /// </summary>
        public bool AnySlotChanged => m_anySlotChanged;

        public int SlotAt(int i) => m_order[i];

        /// <summary>The strip THIS frame last Set on a slot, or null when the slot is
        /// stale (not visited since the last Clear).</summary>
        public MappedString StripAt(int slot) => m_stamp[slot] == m_frame ? m_strip[slot] : null;

        /// <summary>True when the slot was visited (live) this frame.</summary>
        public bool IsLive(int slot) => m_stamp[slot] == m_frame;

        /// <summary>Id of a slot's current occupant.</summary>
        public long StripIdAt(int slot) => m_stripId[slot];

        /// <summary>Identity token that changes with every new slot directory.</summary>
        public object Owner => m_owner;

        /// <summary>
        /// A live entry by position, or null when the position was not stamped this
        /// frame.  <paramref name="slot"/> is the entry's slot index.
        /// </summary>
        public MappedString OrderAt(int i, out int slot)
        {
            slot = m_order[i];
            return m_stamp[slot] == m_frame ? m_strip[slot] : null;
        }

        /// <summary>Live entry by position, or null if that position was never stamped.</summary>
        public MappedString OrderAt(int i) =>
            OrderAt(i, out _);

        /// <summary>
        /// The strip's own cached slot when it belongs to this directory, otherwise
        /// the key lookup (optionally creating the slot) and the cache update.
        /// </summary>
        private int slotOf(MappedString strip, bool create)
        {
            // Fast path: the strip's cached slot is trusted only when its owner token matches the
            // current directory.
            if (strip.MergeSlotOwner == m_owner)
                return strip.MergeSlot;
            if (!m_slotOfKey.TryGetValue(strip.Key, out int found))
            {
                if (!create)
                    return -1;
                // Slots are handed out densely in insertion order, so the new index always equals
                // the current count.
                found = m_slotOfKey.Count;
                m_slotOfKey.Add(strip.Key, found);
                m_keyVersion++;
                // The three per-slot arrays grow together. m_order grows separately in Set.
                if (found == m_strip.Length)
                {
                    Array.Resize(ref m_strip,   found * 2);
                    Array.Resize(ref m_stripId, found * 2);
                    Array.Resize(ref m_stamp,   found * 2);
                }
            }
            strip.MergeSlot = found;
            strip.MergeSlotOwner = m_owner;
            return found;
        }
    }
}
