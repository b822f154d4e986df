/*
 * Keeps a cached list of the indices of non-null, in-use entries of a UniverseBuffer array,
 * versioned by a change counter. Callers invoke markChanged after any subscription changes.
 * snapshot compares the cached version with that counter and rescans under a lock only when they
 * differ. It then publishes a new immutable Snapshot, so lock-free readers never see an index list
 * paired with the wrong version.
 */
using System.Threading;

namespace ELM.Model.Output
{
    /// <summary>
    /// Caches which indices of a controller's UniverseBuffer[] currently hold a subscription, so per-frame consumers need not re-scan
    /// all entries when the answer has not changed.
    /// </summary>
    internal sealed class InUseUniverseIndex
    {
        public void markChanged()
        {
            Interlocked.Increment(ref m_changes);
        }
        public int[] snapshot(UniverseBuffer[] buffers)
        {
            if (buffers == null)
            {
                return System.Array.Empty<int>();
            }
            // Snapshot is immutable, so one volatile read yields a matching Indices/BuiltAt pair;
            // the counter starts at 1 against BuiltAt 0, so the first call always scans.
            Snapshot current = Volatile.Read(ref m_snapshot);
            if (current.BuiltAt == Interlocked.Read(ref m_changes))
            {
                return current.Indices;
            }
            lock (m_rebuildLock)
            {
                // The version is read before scanning, so a markChanged during the scan lifts the
                // counter above it and the next call rescans instead of keeping stale indices.
                long version = Interlocked.Read(ref m_changes);
                current = m_snapshot;
                if (current.BuiltAt == version)
                {
                    return current.Indices;
                }
                System.Collections.Generic.List<int> inUse = new System.Collections.Generic.List<int>();
                for (int i = 0; i < buffers.Length; i++)
                {
                    UniverseBuffer buffer = buffers[i];
                    if (buffer != null && buffer.IsInUse)
                    {
                        inUse.Add(i);
                    }
                }
                Snapshot rebuilt = new Snapshot(inUse.ToArray(), version);
                Volatile.Write(ref m_snapshot, rebuilt);
                // The same array goes to every caller until the next rebuild, so callers must not
                // write into it.
                return rebuilt.Indices;
            }
        }
        private sealed class Snapshot
        {
            public readonly int[] Indices;
            public readonly long BuiltAt;

            public Snapshot(int[] indices, long builtAt)
            {
                Indices = indices;
                BuiltAt = builtAt;
            }
        }
        private readonly object m_rebuildLock = new object();
        private long m_changes = 1;
        private Snapshot m_snapshot = new Snapshot(System.Array.Empty<int>(), 0);
    }
}
