using ELM.Model.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ELM.Model
{
    /// <summary>
    /// Per-strip snapshot of mapped points, pixels and pending colour multipliers. Multipliers
    /// accumulate through the multiply methods until applyColorMult folds them into Pixels.
    /// </summary>
    public sealed class MappedString
    {
        private Constants.RGB                                 m_heldPixel;
        private Constants.RGB[]                               m_heldPixels;
        private bool                                          m_pixelsHeld;

        /// <summary>
        /// Unique id for this snapshot value.  MergeSlotTable compares this
        /// monotonically-assigned id to detect a slot whose strip has changed.
        /// </summary>
        internal readonly long Id = Interlocked.Increment(ref s_nextId);
        private static long s_nextId;

        public readonly int Key;
        public readonly StripFixture.ELEDType LEDType;
        public readonly StripFixture.EBitDepth BitDepth;
        public readonly StripFixture.EDMXUniverseType DMXUniverseType;
        public readonly uint UpdateVersion;

        /// <summary>Back-reference to the live source StripFixture.</summary>
        public readonly StripFixture Source;

        /// <summary>Identity of the MergeSlotTable directory that <see cref="MergeSlot"/> belongs to.</summary>
        internal object MergeSlotOwner;

        /// <summary>Cached slot index in the owning MergeSlotTable, or -1.</summary>
        internal int MergeSlot = -1;

        /// <summary>
        /// Correlated temperature for the strip's pixels.
        /// </summary>
        public float TargetCCT;

        public float redMult = 1.0f;
        public float greenMult = 1.0f;
        public float blueMult = 1.0f;
        private float m_heldRedMult = 1.0f;
        private float m_heldGreenMult = 1.0f;
        private float m_heldBlueMult = 1.0f;

        public readonly IntPoint[] Points;
        public readonly int[] MediaZone1BitmapPositions;
        public readonly int[] MediaZone2BitmapPositions;
        public readonly IntPoint[] MediaZone1TransformedPoints;
        public readonly IntPoint[] MediaZone2TransformedPoints;
        public readonly Constants.RGB[] Pixels;
        public readonly DMXAddress[] DMXAddresses;
        public readonly bool AnyUnmappedPoints;

        /// <summary>
        /// CueZone transform state for the two media zones, used to detect when the
        /// cached bitmap positions need to be re-transformed.
        /// </summary>
        public long MediaZone1TransformUpdateCount;
        public long MediaZone2TransformUpdateCount;

        /// <summary>
        /// Per-layer CueZone transform state for the extra layers.  Allocated lazily by
        /// <see cref="ensureExtraLayers"/>.  Each slot mirrors the Z1/Z2 pair above: own
        /// bitmap positions, transformed points and re-transform detection count.
        /// </summary>
        public int[][] ExtraLayerBitmapPositions;
        public IntPoint[][] ExtraLayerTransformedPoints;
        /// <summary>
        /// Per-layer transform count detection, one entry per extra layer.
        /// Parallel to <see cref="ExtraLayerBitmapPositions"/>.
        /// </summary>
        public long[] ExtraLayerTransformUpdateCount;

        /// <summary>
        /// Per-strip scratch buffer sized to the strip's pixel count, allocated
        /// together with the extra layers.
        /// </summary>
        public Constants.RGB[] LayerScratch;

        public MappedString(uint updateVersion, StripFixture source, IntPoint[] points, DMXAddress[] DMXAddresses, bool anyUnmappedPoints)
        {
            // Packs universe type above bit 26, start universe from bit 10 and start address below
            // it. Type 1, universe 3 and address 5 give 67108864 + 3072 + 5 = 67111941. This stays
            // distinct only while the address is below 1024 and the universe below 65536.
            Key = ((int)source.DMXUniverseType << (20 + 6)) + (source.DMXStartUniverse << 10) + source.DMXStartAddress;
            LEDType = source.LEDType;
            BitDepth = source.BitDepth;
            DMXUniverseType = source.DMXUniverseType;
            Source = source;
            Points = points;
            // Every per-point array has the same length as Points. Later loops index them
            // together.
            MediaZone1BitmapPositions = new int[points.Length];
            MediaZone1TransformedPoints = new IntPoint[points.Length];
            MediaZone2BitmapPositions = new int[points.Length];
            MediaZone2TransformedPoints = new IntPoint[points.Length];
            Pixels = new Constants.RGB[points.Length];
            this.DMXAddresses = DMXAddresses;
            UpdateVersion = updateVersion;
            AnyUnmappedPoints = anyUnmappedPoints;
        }

        public void multiplyColorMult(float r, float g, float b)
        {
            redMult *= r;
            greenMult *= g;
            blueMult *= b;
        }

        /// <summary>
        /// Composites the source fixture's colour multipliers and the master opacity
        /// into redMult / greenMult / blueMult.
        /// </summary>
        /// <param name="masterOpacity">The strip's opacity</param>
        public void multiplyColorMultBySource(float masterOpacity)
        {
            redMult *= Source.RedMult * masterOpacity;
            greenMult *= Source.GreenMult * masterOpacity;
            blueMult *= Source.BlueMult * masterOpacity;
        }

        // The master term is multiplied in last, exactly as multiplyColorMultBySource does.
        internal void multiplyColorMultBySource(float r, float g, float b, float m)
        {
            redMult *= r * m;
            greenMult *= g * m;
            blueMult *= b * m;
        }

        /// <summary>
        /// Applies the current redMult/greenMult/blueMult to all cached pixel values
        /// in place, then resets each to 1.0f.  Skips the pixel pass when all three
        /// multipliers are effectively 1.
        /// </summary>
        public void applyColorMult()
        {
            // Only scales when a multiplier is at or below 0.999. A multiplier above 1 is never
            // applied, yet it is still reset to 1 afterwards.
            if (redMult <= 0.999f || greenMult <= 0.999f || blueMult <= 0.999f)
            {
                for (int i = 0; i < Pixels.Length; i++)
                {
                    Pixels[i].mult(Math.Min(redMult, 1f), Math.Min(greenMult, 1f), Math.Min(blueMult, 1f));
                }
            }
            // Resetting even when the pass is skipped stops multipliers from compounding into the
            // next frame.
            resetMultColor();
        }

        public void resetMultColor()
        {
            redMult = greenMult = blueMult = 1.0f;
        }

        /// <summary>
        /// We cache one sample for multiple calls in the snapshot rebuild for speed.
        /// Keep a copy of the original sample (including redMult etc) and reinsert it each pass of the rebuild.
        /// Do not modify the pixels or mults between calling holdSample and restoreHeldSample.
        /// </summary>
        /// <remarks>Not static: the held state is per strip.</remarks>
        /// <param name="pixels">Whether to hold the pixels too (setting false saves some work
        /// if you can do whatever you need to before calling restoreHeldSample)</param>
        internal void holdSample(bool pixels)
        {
            m_heldRedMult = redMult;
            m_heldGreenMult = greenMult;
            m_heldBlueMult = blueMult;
            if (pixels)
            {
                var curP = Pixels;
                // A single-pixel strip is held in a field, so it needs no array allocation.
                if(curP.Length == 1)
                {
                    m_heldPixel = curP[0];
                }
                else
                {
                    // The buffer is allocated once and reused. Its length comes from the first
                    // hold, which is valid because Pixels is readonly and has a fixed length.
                    if (m_heldPixels is null)
                        m_heldPixels = new Constants.RGB[curP.Length];
                    Array.Copy(curP, m_heldPixels, curP.Length);
                }
                m_pixelsHeld = true;
            }
        }

        /// <summary>
        /// The restoring half of <see cref="holdSample"/>: reinstate the colour state
        /// captured at hold time.
        /// </summary>
        /// <param name="pixels">Whether to restore the held pixels too</param>
        internal void restoreHeldSample(bool pixels)
        {
            redMult = m_heldRedMult;
            greenMult = m_heldGreenMult;
            blueMult = m_heldBlueMult;
            if (pixels)
                putBackHeldPixels();
        }

        /// <summary>
        /// Reinstate a held sample's pixels alone, leaving the colour multipliers as they are.
        /// </summary>
        internal void restoreHeldPixels() => putBackHeldPixels();

        private void putBackHeldPixels()
        {
            // Nothing is restored until some holdSample(true) has run. After that the last held
            // pixels are restored every time, because m_pixelsHeld is never cleared.
            if(m_pixelsHeld)
            {
                var retP = Pixels;
                if (retP.Length == 1)
                {
                    retP[0] = m_heldPixel;
                }
                else
                {
                    Array.Copy(m_heldPixels, retP, retP.Length);
                }
            }
        }

        /// <summary>
        /// Idempotent: allocate the per-strip extra-layer arrays for
        /// <paramref name="count"/> extra layers (zero drops the arrays).  Calls
        /// with an unchanged count are free.
        /// </summary>
        public void ensureExtraLayers(int count)
        {
            if (count == 0)
            {
                ExtraLayerBitmapPositions = null;
                ExtraLayerTransformedPoints = null;
                ExtraLayerTransformUpdateCount = null;
                return;
            }
            // When the count is unchanged, the existing arrays and their transform counts are
            // kept, so no re-transform is forced.
            if (ExtraLayerBitmapPositions is { } cur && cur.Length == count)
                return;
            var pointsLen = Points.Length;
            var bitmapPositions = new int[count][];
            var transformedPoints = new IntPoint[count][];
            var transformCounts = new long[count];
            for (int i = 0; i < count; i++)
            {
                bitmapPositions[i] = new int[pointsLen];
                transformedPoints[i] = new IntPoint[pointsLen];
                // -1 is a count no real transform state is assumed to have, so each new layer gets
                // re-transformed on first use.
                transformCounts[i] = -1;
            }
            ExtraLayerBitmapPositions = bitmapPositions;
            ExtraLayerTransformedPoints = transformedPoints;
            ExtraLayerTransformUpdateCount = transformCounts;
            // The scratch buffer shares the extra layers' lifecycle.
            if (LayerScratch == null || LayerScratch.Length != pointsLen)
                LayerScratch = new Constants.RGB[pointsLen];
        }
    }

    /// <summary>
    /// Read-only view of one strip as merged into a frame.
    /// Wraps a slice of the frame's colour pool with the strip's final mults.
    /// </summary>
    public readonly struct MergedStripView
    {
        /// <summary>
        /// The view aliases the frame's pool, so its contents are overwritten when the frame is
        /// recaptured.
        /// </summary>
        private readonly Constants.RGB[] m_pool;
        private readonly int m_offset;
        private readonly int m_length;

        public readonly float redMult;
        public readonly float greenMult;
        public readonly float blueMult;

        internal MergedStripView(Constants.RGB[] pool, int offset, int length,
                                  float red, float green, float blue)
        {
            m_pool = pool;
            m_offset = offset;
            m_length = length;
            redMult = red;
            greenMult = green;
            blueMult = blue;
        }

        /// <summary>The strip's pixels as merged.</summary>
        public ReadOnlySpan<Constants.RGB> Pixels =>
            m_pool.AsSpan(m_offset, m_length);
    }

    /// <summary>
    /// One published merge cycle's result: per-strip merged pixels and colour
    /// multipliers, looked up by strip key.
    /// </summary>
    public sealed class MergedFrame
    {
        // Per-strip slot in the pool; generation stamps make "current frame"
        // set-membership O(1) per query.
        private struct Entry
        {
            public int Offset; public int Length;
            public int Generation;
            public float Red, Green, Blue;
        }

        private Entry[]                m_entries = Array.Empty<Entry>();
        private Constants.RGB[]        m_pool    = Array.Empty<Constants.RGB>();
        private int                    m_generation;
        private IReadOnlyDictionary<int, int> m_slotOfKey = NoSlots;
        private readonly HashSet<int>  m_excluded = new HashSet<int>();
        private static readonly IReadOnlyDictionary<int, int> NoSlots =
            new Dictionary<int, int>();

        public long FrameNumber { get; private set; }

        /// <summary>
        /// The merged view of a strip in THIS frame, or false when the strip is
        /// not part of it.
        /// </summary>
        public bool tryGetMergedStrip(MappedString strip, out MergedStripView view)
        {
            // The directory can know a key whose slot was not captured this frame. Both the range
            // check and the generation check are needed to reject a stale entry.
            if (m_slotOfKey.TryGetValue(strip.Key, out int slot)
                && slot < m_entries.Length && m_entries[slot].Generation == m_generation)
            {
                ref var e = ref m_entries[slot];
                view = new MergedStripView(m_pool, e.Offset, e.Length, e.Red, e.Green, e.Blue);
                return true;
            }
            view = default;
            return false;
        }

        /// <summary>
        /// True when the merge pass deliberately left the strip out of the merged frame.
        /// </summary>
        public bool hasBeenExcluded(MappedString strip)
        {
            return m_excluded.Contains(strip.Key);
        }

        internal void beginCapture(long frame, IReadOnlyDictionary<int, int> slotOfKey)
        {
            FrameNumber = frame;
            // Bumping the generation invalidates every entry from the last frame in one step,
            // without clearing the arrays.
            m_generation++;
            m_slotOfKey = slotOfKey;
        }

        // The pool owns a copy of the strip's pixels afterwards.
        internal void captureStrip(int slot, int offset, MappedString strip)
        {
            var pixels = strip.Pixels;
            // Growth at least doubles the array, so repeated captures cost amortised O(1).
            if (slot >= m_entries.Length)
                Array.Resize(ref m_entries, Math.Max(slot + 1, m_entries.Length * 2));
            int end = offset + pixels.Length;
            if (end > m_pool.Length)
                Array.Resize(ref m_pool, Math.Max(end, m_pool.Length * 2));
            if (pixels.Length == 1)
            {
                m_pool[offset] = pixels[0];
            }
            else
            {
                Array.Copy(pixels, 0, m_pool, offset, pixels.Length);
            }
            ref var e = ref m_entries[slot];
            e.Offset = offset; e.Length = pixels.Length;
            e.Red = strip.redMult; e.Green = strip.greenMult; e.Blue = strip.blueMult;
            e.Generation = m_generation;
        }

        /// <summary>
        /// Size the pool for a known total before a caller's per-strip captures.
        /// Pairs with <see cref="captureStripReserved"/> – <see cref="captureStrip"/>
        /// self-resizes.
        /// </summary>
        internal void reserve(int slotCount, int pixels)
        {
            if (slotCount > m_entries.Length)
                Array.Resize(ref m_entries, Math.Max(slotCount, m_entries.Length * 2));
            if (pixels > m_pool.Length)
                Array.Resize(ref m_pool, Math.Max(pixels, m_pool.Length * 2));
        }

        /// <summary>
        /// Capture for a caller that has already sized the pool/entries via <see cref="reserve"/>.
        /// Bounds-checks and throws on a sizing bug instead of resizing.
        /// </summary>
        internal void captureStripReserved(int slot, int offset, MappedString strip)
        {
            var pixels = strip.Pixels;
            // The cast to uint rejects negative slots as well as ones past the end, in a single
            // comparison.
            if ((uint)slot >= (uint)m_entries.Length || offset < 0 || offset + pixels.Length > m_pool.Length)
                throw new InvalidOperationException(
                    $"captureStripReserved: slot {slot} span [{offset},+{pixels.Length}) outside the pool");
            if (pixels.Length == 1)
            {
                m_pool[offset] = pixels[0];
            }
            else
            {
                Array.Copy(pixels, 0, m_pool, offset, pixels.Length);
            }
            ref var e = ref m_entries[slot];
            e.Offset = offset; e.Length = pixels.Length;
            e.Red = strip.redMult; e.Green = strip.greenMult; e.Blue = strip.blueMult;
            e.Generation = m_generation;
        }

        /// <summary>
        /// The excluded set is replaced wholesale. Keys excluded in an earlier frame do not carry
        /// over.
        /// </summary>
        internal void endCapture(List<int> excludedKeys)
        {
            m_excluded.Clear();
            for (int i = 0; i < excludedKeys.Count; i++)
                m_excluded.Add(excludedKeys[i]);
        }
    }
}
