/*
 * Caches decoded thumbnails under an identity string plus a grayscale flag, and hands back the
 * same frozen ImageSource on every hit. A dictionary maps each key to its node in a linked list
 * kept in most-recently-used-first order. get moves hits to the front and adds new entries there,
 * and evict trims from the back. Index, list and byte-total changes all happen under one lock,
 * while the decode factory runs outside it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace ELM.Model.Media
{
    // Decodes each thumbnail once and shares the frozen result across renders,
    // grayscale variants included. Entries are evicted least-recently-used first
    // once the entry count or the estimated byte size exceeds its limit.
    public sealed class ThumbnailCache
    {
        public const int DefaultDecodeWidth = 128;
        public const int DefaultMaxEntries = 400;
        public const long DefaultMaxBytes = 32L * 1024 * 1024;

        public static ThumbnailCache Shared { get; } = new ThumbnailCache();

        private readonly object m_lock = new object();
        /// <summary>
        /// Maps a key to its list node, so a lookup finds the node to move or unlink without a list
        /// scan. This map and m_lru are always changed together.
        /// </summary>
        private readonly Dictionary<Key, LinkedListNode<Entry>> m_index;
        private readonly LinkedList<Entry> m_lru = new LinkedList<Entry>();
        /// <summary>
        /// Running sum of Bytes over all entries, kept in step by get, remove and clear.
        /// </summary>
        private long m_bytes;

        public ThumbnailCache(int maxEntries = DefaultMaxEntries,
                              long maxBytes = DefaultMaxBytes)
        {
            // Limits below 1 are raised to 1. For example, maxEntries 0 becomes 1, and evict still
            // keeps the newest entry.
            MaxEntries = Math.Max(1, maxEntries);
            MaxBytes = Math.Max(1L, maxBytes);
            m_index = new Dictionary<Key, LinkedListNode<Entry>>();
        }

        public int MaxEntries { get; }
        public long MaxBytes { get; }

        public int Count { get { lock (m_lock) { return m_index.Count; } } }
        public long ApproximateBytes { get { lock (m_lock) { return m_bytes; } } }
        public long Hits { get; private set; }
        public long Misses { get; private set; }

        /// <summary>
        /// Returns the cached image for this item, calling <paramref name="factory"/> on
        /// the caller's thread on a miss. The factory result is frozen and retained until
        /// the LRU evicts it. A null result is never cached (a failed decode stays retryable).
        /// </summary>
        public ImageSource get(string identity, bool grayscale,
                               Func<ImageSource> factory)
        {
            if (identity == null || factory == null) return null;
            var key = new Key(identity, grayscale);
            lock (m_lock)
            {
                // A hit moves the entry to the front and skips the factory. Both counters only
                // change under the lock.
                if (tryTouch(key, out ImageSource hit)) { Hits++; return hit; }
                Misses++;
            }

            // Decode outside the lock; a thread race may decode twice, then one wins.
            ImageSource created = factory();
            if (created == null) return null;
            // A frozen image is read-only and can be used from threads other than the decoding
            // one, which lets one instance be shared.
            freeze(created);

            lock (m_lock)
            {
                // Another thread stored this key while we decoded. Its image is returned and ours
                // is dropped, so only one copy is indexed.
                if (tryTouch(key, out ImageSource raced)) return raced;
                var node = new LinkedListNode<Entry>(
                    new Entry(key, created, estimateBytes(created)));
                m_lru.AddFirst(node);
                m_index[key] = node;
                m_bytes += node.Value.Bytes;
                // The new entry is at the front, so older entries go first. For example, with 400
                // entries already held, adding a 401st drops the least recently used one.
                evict();
                return created;
            }
        }

        public void invalidate(string identity)
        {
            if (identity == null) return;
            lock (m_lock)
            {
                // Drops both the colour and the grayscale variant. A key that is not present is
                // ignored by remove.
                remove(new Key(identity, false));
                remove(new Key(identity, true));
            }
        }

        public void clear()
        {
            lock (m_lock)
            {
                m_index.Clear();
                m_lru.Clear();
                m_bytes = 0;
            }
        }

        private bool tryTouch(Key key, out ImageSource image)
        {
            if (m_index.TryGetValue(key, out LinkedListNode<Entry> node))
            {
                if (!ReferenceEquals(node, m_lru.First))
                {
                    m_lru.Remove(node);
                    m_lru.AddFirst(node);
                }
                image = node.Value.Image;
                return true;
            }
            image = null;
            return false;
        }

        private void remove(Key key)
        {
            if (!m_index.TryGetValue(key, out LinkedListNode<Entry> node)) return;
            m_index.Remove(key);
            m_lru.Remove(node);
            m_bytes -= node.Value.Bytes;
            if (m_bytes < 0) m_bytes = 0;
        }

        private void evict()
        {
            // Never evict the entry we just added — a single thumbnail alone can exceed the
            // byte budget for very large sources.
            while (m_index.Count > 1 && (m_index.Count > MaxEntries || m_bytes > MaxBytes))
            {
                // Last is the least recently used entry. Because the loop needs more than one
                // entry, Last is never the node just placed at First.
                LinkedListNode<Entry> oldest = m_lru.Last;
                if (oldest == null) break;
                remove(oldest.Value.Key);
            }
        }

        private static void freeze(ImageSource image)
        {
            if (image is Freezable freezable && !freezable.IsFrozen && freezable.CanFreeze)
                freezable.Freeze();
        }

        public static long estimateBytes(ImageSource image)
        {
            // Only a BitmapSource has a pixel size. Any other ImageSource adds nothing to the byte
            // total.
            if (!(image is System.Windows.Media.Imaging.BitmapSource bitmap)) return 0;
            try
            {
                int bpp = bitmap.Format.BitsPerPixel;
                if (bpp <= 0) bpp = 32;
                // Counts uncompressed pixel bytes. A 128 x 72 bitmap at 32 bits per pixel gives
                // 128 * 72 * 32 / 8 = 36864. The long cast comes first, so large sizes do not
                // overflow int, and an unknown depth counts as 32.
                return (long)bitmap.PixelWidth * bitmap.PixelHeight * bpp / 8;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Compares identity ordinally and case-sensitively, together with the flag, so the two
        /// variants of one item are separate entries.
        /// </summary>
        private readonly struct Key : IEquatable<Key>
        {
            public Key(string identity, bool grayscale)
            {
                Identity = identity;
                Grayscale = grayscale;
            }

            public string Identity { get; }
            public bool Grayscale { get; }

            public bool Equals(Key other)
            {
                return Grayscale == other.Grayscale &&
                       string.Equals(Identity, other.Identity, StringComparison.Ordinal);
            }

            public override bool Equals(object obj) { return obj is Key other && Equals(other); }
            public override int GetHashCode()
            {
                // The identity hash is multiplied by 397 and then XORed with the flag, so the two
                // variants of one identity get different hash codes.
                return StringComparer.Ordinal.GetHashCode(Identity) * 397 ^
                       (Grayscale ? 1 : 0);
            }
        }

        /// <summary>
        /// Keeps the key so that eviction from the list tail can find the dictionary entry to
        /// remove. The byte estimate is fixed at insertion.
        /// </summary>
        private readonly struct Entry
        {
            public Entry(Key key, ImageSource image, long bytes)
            {
                Key = key;
                Image = image;
                Bytes = bytes;
            }

            public Key Key { get; }
            public ImageSource Image { get; }
            public long Bytes { get; }
        }
    }
}
