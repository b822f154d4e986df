using System;
using System.Threading;

namespace ELM.Model.Threading
{
    /// <summary>
    /// A 3-slot host-side frame ring. One slot is the published (read) copy, consumers pin
    /// the slots they read, and the single writer fills the oldest-published slot that is
    /// neither published nor pinned.
    /// </summary>
    public sealed class FrameRing<T> where T : class
    {
        /// <summary>
        /// Three slots let one be published, one be written and one be held by a reader without
        /// blocking the writer.
        /// </summary>
        public const int SlotCount = 3;

        // Publication state: written by the single writer, read lock-free by consumers.
        private long m_publishCount;
        private readonly T[] m_slots = new T[SlotCount];
        private readonly int[] m_pins = new int[SlotCount];
        /// <summary>
        /// Publish sequence number per slot (0 means never published), so unused slots are chosen
        /// before ones holding older frames.
        /// </summary>
        private readonly long[] m_publishedAt = new long[SlotCount];
        /// <summary>
        /// -1 means nothing has been published yet; readers then get an empty lease.
        /// </summary>
        private int m_published = -1;
        /// <summary>
        /// Writer-only state; not thread-safe, so begin, publish and abandon must stay on one
        /// thread.
        /// </summary>
        private int m_writing = -1;

        public FrameRing(Func<T> factory)
        {
            if (factory == null) throw new ArgumentNullException(nameof(factory));
            // All slots are allocated up front and reused; the ring never replaces a frame object.
            for (int i = 0; i < SlotCount; i++) m_slots[i] = factory();
        }

        // ---- writer side: single owner ----

        /// <summary>Begin a frame write: selects the oldest-published unpinned slot
        /// (the published slot and every pinned one are skipped). Null when every
        /// other slot is pinned by consumers.</summary>
        public T TryBeginWrite()
        {
            if (m_writing != -1) throw new InvalidOperationException("TryBeginWrite called again before Publish/AbandonWrite.");
            int published = Volatile.Read(ref m_published);

            int best = -1;
            for (int i = 0; i < SlotCount; i++)
            {
                // A pin taken just after this check can still land on the chosen slot;
                // AcquireLatest only pins the published slot, which is always skipped here.
                if (i == published || Volatile.Read(ref m_pins[i]) != 0) continue;
                if (best < 0 || m_publishedAt[i] < m_publishedAt[best]) best = i;
            }
            // Both non-published slots are pinned by readers of earlier frames; the caller must
            // skip or retry this frame.
            if (best < 0) return null;
            m_writing = best;
            return m_slots[best];
        }

        /// <summary>Make the just-written slot the published (read) copy and advance
        /// the publish counter. Must follow a successful <see cref="TryBeginWrite"/>.</summary>
        public void Publish()
        {
            if (m_writing == -1) throw new InvalidOperationException("Publish without a successful TryBeginWrite.");
            // m_publishedAt (the slot's age for selection) is only used by the writer;
            // the consumer-visible publication point is the Exchange below.
            m_publishedAt[m_writing] = Interlocked.Read(ref m_publishCount) + 1;
            // Publication point: after this, readers pin the new slot and the previous published
            // slot becomes a write candidate.
            Interlocked.Exchange(ref m_published, m_writing);
            m_writing = -1;
            // Incremented after the exchange, so a reader seeing the new count also sees the new
            // slot.
            Interlocked.Increment(ref m_publishCount);
        }

        /// <summary>Release a write slot without publishing.</summary>
        public void AbandonWrite() => m_writing = -1;

        // ---- consumer side: any thread ----

        /// <summary>Count of published frames.</summary>
        public long PublishCount => Interlocked.Read(ref m_publishCount);

        /// <summary>
        /// Pin and return the current published frame; dispose the lease when done with
        /// it. A pinned slot is never chosen as a write target.
        /// </summary>
        /// <returns>A lease over the published frame; check HasFrame, which is false
        /// before the first publication.</returns>
        public Lease AcquireLatest()
        {
            while (true)
            {
                int index = Volatile.Read(ref m_published);
                if (index < 0) return new Lease(null, -1);
                // Pinned before the recheck so the writer cannot reuse the slot between the check
                // and the pin.
                Interlocked.Increment(ref m_pins[index]);
                // If still published after pinning, the writer will skip it until the lease is
                // disposed.
                if (Volatile.Read(ref m_published) == index) return new Lease(this, index);
                Interlocked.Decrement(ref m_pins[index]);
                // Raced a publication: the slot is no longer latest; retry.
            }
        }

        /// <summary>A pinned read view of one published slot. Released exactly once;
        /// holding it keeps the slot from being chosen as a write target.</summary>
        public readonly struct Lease : IDisposable
        {
            private readonly FrameRing<T> m_ring;
            private readonly int m_index;

            internal Lease(FrameRing<T> ring, int index)
            {
                m_ring = ring;
                m_index = index;
            }

            /// <summary>
            /// False for the empty lease returned before the first publish; Frame is then null.
            /// </summary>
            public bool HasFrame => m_ring != null;
            public T Frame => m_ring?.m_slots[m_index];

            public void Dispose()
            {
                var ring = m_ring;
                // Disposing the same copy twice, or copies of one lease, decrements more than once
                // and can unpin a slot another reader holds, since a struct cannot track its
                // release.
                if (ring != null) Interlocked.Decrement(ref ring.m_pins[m_index]);
            }
        }
    }
}
