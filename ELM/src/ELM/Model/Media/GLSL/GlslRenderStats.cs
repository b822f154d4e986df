using System.Diagnostics;

namespace ELM.Model.Media.GLSL
{
    /// <summary>
    /// Lock-free accumulators feeding the periodic gpu-health line. The render loop adds
    /// each cycle with Interlocked operations; the health ticker drains them through
    /// TakeSnapshot.
    /// </summary>
    public sealed class GlslRenderStats
    {
        /// <summary>The process-wide instance.</summary>
        public static readonly GlslRenderStats Shared = new GlslRenderStats();

        /// <summary>Cached Stopwatch.Frequency per-tick -> ms conversion.</summary>
        private readonly double m_msPerTick;

        private long m_frames;
        private long m_planes;
        private long m_draw;
        private long m_mapWait;
        private long m_deliver;
        private long m_interopPlanes;
        private long m_readbackPlanes;
        // Shared-context lock wait: total and worst for the current window.
        private long m_wglLock;
        private long m_wglLockMax;

        /// <summary>Most recent snapshot, so readers never race the drain.</summary>
        private GlslRenderSnapshot m_latest = GlslRenderSnapshot.Empty;

        public GlslRenderStats()
          : this(Stopwatch.Frequency)
        {
        }

        /// <summary>Test seam: an injectable tick frequency makes the ms conversion deterministic.</summary>
        public GlslRenderStats(long ticksPerSecond)
        {
            // Converts ticks to milliseconds. At 10,000,000 ticks per second, one tick is 0.0001
            // ms.
            m_msPerTick = 1000.0 / ticksPerSecond;
        }

        /// <summary>The renderer's most recent snapshot.</summary>
        public GlslRenderSnapshot Latest
        {
            get { return System.Threading.Volatile.Read(ref m_latest); }
        }

        /// <summary>Account one rendered cycle; all planes count as readback planes.</summary>
        /// <param name="planes">0, or the number of planes drawn that cycle.</param>
        /// <param name="drawTicks">Shader draw pass.</param>
        /// <param name="mapWaitTicks">Buffer fetch + map + copy wait.</param>
        /// <param name="deliverTicks">Hand-off to the downstream consumer.</param>
        public void AddFrame(int planes, long drawTicks, long mapWaitTicks, long deliverTicks)
        {
            AddFrame(planes, drawTicks, mapWaitTicks, deliverTicks, 0, planes);
        }

        /// <summary>Account a cycle separating interop planes from readback planes.</summary>
        public void AddFrame(
          int planes,
          long drawTicks,
          long mapWaitTicks,
          long deliverTicks,
          int interopPlanes,
          int readbackPlanes)
        {
            AddFrame(planes, drawTicks, mapWaitTicks, deliverTicks, interopPlanes, readbackPlanes, 0L, 0L);
        }

        /// <summary>Account a cycle including the shared-context lock wait.</summary>
        public void AddFrame(
          int planes,
          long drawTicks,
          long mapWaitTicks,
          long deliverTicks,
          int interopPlanes,
          int readbackPlanes,
          long wglLockTicks,
          long wglLockMaxTicks)
        {
            // An add of zero is skipped, since most cycles report no lock wait.
            if (wglLockTicks != 0)
                System.Threading.Interlocked.Add(ref m_wglLock, wglLockTicks);
            // Lock-free max: the loop retries until the stored value is at least the new one, so a
            // concurrent larger max is never overwritten.
            long seen = System.Threading.Volatile.Read(ref m_wglLockMax);
            while (wglLockMaxTicks > seen)
            {
                long previous = System.Threading.Interlocked.CompareExchange(ref m_wglLockMax, wglLockMaxTicks, seen);
                if (previous == seen)
                    break;
                seen = previous;
            }

            // Each counter is added separately; a snapshot taken between these adds may split one
            // cycle across two windows.
            System.Threading.Interlocked.Increment(ref m_frames);
            System.Threading.Interlocked.Add(ref m_interopPlanes, interopPlanes);
            System.Threading.Interlocked.Add(ref m_readbackPlanes, readbackPlanes);
            System.Threading.Interlocked.Add(ref m_planes, planes);
            System.Threading.Interlocked.Add(ref m_draw, drawTicks);
            System.Threading.Interlocked.Add(ref m_mapWait, mapWaitTicks);
            System.Threading.Interlocked.Add(ref m_deliver, deliverTicks);
        }

        /// <summary>
        /// Drain the window into an immutable snapshot and publish it. The counters are cleared
        /// with <see cref="System.Threading.Interlocked.Exchange(ref long,long)"/>: a cycle can
        /// still be in flight on the render thread (Interlocked.Add), and a plain store would
        /// race it and silently drop its addend. The stores stay individual — each field is
        /// an independent counter with no cross-field invariant, so a drain that lands
        /// mid-cycle is at worst skewed by one cycle.
        /// </summary>
        public GlslRenderSnapshot TakeSnapshot(double windowSeconds)
        {
            long frames = System.Threading.Interlocked.Exchange(ref m_frames, 0);
            long planes = System.Threading.Interlocked.Exchange(ref m_planes, 0);
            long draw = System.Threading.Interlocked.Exchange(ref m_draw, 0);
            long mapWait = System.Threading.Interlocked.Exchange(ref m_mapWait, 0);
            long deliver = System.Threading.Interlocked.Exchange(ref m_deliver, 0);
            long interopPlanes = System.Threading.Interlocked.Exchange(ref m_interopPlanes, 0);
            long readbackPlanes = System.Threading.Interlocked.Exchange(ref m_readbackPlanes, 0);
            long wglLock = System.Threading.Interlocked.Exchange(ref m_wglLock, 0);
            long wglLockMax = System.Threading.Interlocked.Exchange(ref m_wglLockMax, 0);
            // An empty window, or a window length of zero or less, publishes Empty instead of
            // dividing by zero.
            var snapshot = frames == 0 || windowSeconds <= 0
              ? GlslRenderSnapshot.Empty
              : new GlslRenderSnapshot(
                (int)frames,
                planes / (double)frames,
                draw * m_msPerTick / frames,
                mapWait * m_msPerTick / frames,
                deliver * m_msPerTick / frames,
                (draw + mapWait + deliver) * m_msPerTick / windowSeconds,
                interopPlanes / (double)frames,
                readbackPlanes / (double)frames,
                wglLock * m_msPerTick / windowSeconds,
                wglLockMax * m_msPerTick);
            // The snapshot is published with a volatile write, so Latest readers see a fully built
            // object.
            System.Threading.Volatile.Write(ref m_latest, snapshot);
            return snapshot;
        }
    }
}
