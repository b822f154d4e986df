using System.Diagnostics;
using System.Runtime.ExceptionServices;
using ELM.Model.Diagnostics;
using ELM.Model.Output;
using ELM.Model.Rendering;
using ELM.Model.Threading;

namespace ELM.Model;

/// <summary>
/// Mergt alle Outputs der einzelnen Strips in einer Einheit
/// </summary>
public sealed partial class StageMerger
{
    public enum EMergeMode
    {
        /// <summary>
        ///  front überschreibt hintergrund
        /// </summary>
        overwrite, // bh_explicit_alpha

        /// <summary>
        /// front wird auf hintergrund addiert
        /// </summary>
        add, // bh_add

        /// <summary>
        /// front wird von hintergrund subtrahiert
        /// </summary>
        subtract, // bh_clip

        /// <summary>
        /// front wird multipliziert mit hintergrund
        /// </summary>
        multiply,


        screen, 

        /// <summary>
        /// wie vorher nur enger
        /// </summary>
        overlay,

        /// <summary>
        /// Alternative zu multiply - hier wird nur das dunkelste ausgefiltert, muss überall Hintergund voll sein hier mit overwrite sonst versucht multipliziert zu werden
        /// </summary>
        darken, // bh_cam

        lighten, // bh_maxr

        difference,

        blackkey,

        /// <summary>
        /// different kinds of intensity mix, X-fade, W-fade etc
        /// </summary>
        intensity,
        intensityCrossFade,
        intensityWhiteFade
    }

    // ---------------------------------------------------------------------
    // Slot table
    // ---------------------------------------------------------------------

    private MergeSlotTable m_strips = new MergeSlotTable();

    internal int SlotCountForTests => m_strips.SlotCount;

    // ---------------------------------------------------------------------
    // Striped stage-output merge
    // ---------------------------------------------------------------------

    /// <summary>
    /// Stripe merges only happen when the estimate of the deferred work reaches
    /// this many pixel operations.  Below the threshold the serial merge order
    /// is used.
    /// </summary>
    internal int ParallelMergeMinWork = DefaultParallelMergeMinWork;
    internal const int DefaultParallelMergeMinWork = 8192;

    /// <summary>Target pixel operations per stripe — tiny stripes lose to the
    /// dispatch overhead.</summary>
    internal int MergeMinStripeWork = DefaultMergeMinStripeWork;
    internal const int DefaultMergeMinStripeWork = 4096;

    // Pending stage merges, recorded on the evaluating thread in evaluation
    // order; arrays grow once and entries are cleared after the merge so the
    // merger never retains string pixel buffers between frames.
    private MappedString[] m_pendingMapped = System.Array.Empty<MappedString>();
    private MappedString[] m_pendingExisting = System.Array.Empty<MappedString>();
    private int[] m_pendingSlot = System.Array.Empty<int>();
    private EMergeMode[] m_pendingMode = System.Array.Empty<EMergeMode>();
    private float[] m_pendingActivation = System.Array.Empty<float>();
    private int m_pendingCount;
    // High-water mark used only for clearing: entries beyond the live count
    // are already null, so clearing stops there instead of sweeping the
    // allocation (see releasePending).
    private int m_pendingHighWater;
    private long m_pendingWork;
    private bool m_deferring;
    private int m_mergeStripes;
    private ELM.Model.Rendering.StageWorkBatch m_mergeBatch;
    /// <summary>Stripes the last striped merge ran with (1 = serial fallback)</summary>
    internal int MergeStripesForTests { get; private set; }

    /// <summary>Striped merges taken</summary>
    internal int StripeMergesForTests { get; private set; }

    public void beforeEvaluate()
    {
        lock (m_stripsLock)
        {
            m_strips.Clear();
            m_excludedStripKeys.Clear();
        }
    }

    public void exclude(IEnumerable<MappedString> strips)
    {
        lock (m_stripsLock)
        {
            foreach (MappedString strip in strips)
            {
                m_excludedStripKeys.Add(strip.Key);
            }
        }
    }

    public void merge(IEnumerable<MappedString> strips, EMergeMode mode, float activation)
    {
        lock (m_stripsLock)
        {
            // Pending deferred merges precede this one in evaluation order,
            // so they are settled first.
            if (m_deferring) finishPendingInline();

            if (strips is List<MappedString> list)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    merge(list[i], mode, activation);
                }
                return;
            }

            if (strips is MappedString[] array)
            {
                int count = array.Length;
                for (int i = 0; i < count; i++)
                {
                    merge(array[i], mode, activation);
                }
                return;
            }

            foreach (MappedString strip in strips)
            {
                merge(strip, mode, activation);
            }
        }
    }

    /// <summary>
    /// Merges stage outputs.  When the group is large enough and no stage has
    /// after-evaluate handlers, the pixel work of the merges is deferred and run
    /// striped by slot on the runner; otherwise every stage merges serially.
    /// </summary>
    internal void mergeStages(IReadOnlyList<Stage> stages, IStageWorkRunner runner)
    {
        if (!stripeMergeWorthIt(stages, runner))
        {
            for (int i = 0; i < stages.Count; i++)
            {
                stages[i].evaluateMerge(this);
            }
            return;
        }

        StripeMergesForTests++;
        beginStripedMerge();
        try
        {
            for (int i = 0; i < stages.Count; i++)
            {
                stages[i].evaluateMerge(this, true);
            }
        }
        catch
        {
            finishPendingInline();
            throw;
        }

        endStripedMerge(runner);
    }

    /// <summary>
    /// A striped merge needs at least two workers and two stages, no stage with
    /// after-evaluate handlers, and enough LEDs in the stages after the first.
    /// </summary>
    private bool stripeMergeWorthIt( IReadOnlyList<Stage> stages, IStageWorkRunner runner)
    {
        if (runner == null || runner.Workers < 2 || stages.Count < 2)
        {
            return false;
        }

        long work = 0;
        for (int i = 0; i < stages.Count; i++)
        {
            if (stages[i].HasAfterEvaluateHandlers)
            {
                return false;
            }

            // stage 0 is not counted towards the striped work
            if (i > 0) work += stages[i].NbLeds;
        }

        return work >= ParallelMergeMinWork;
    }

    internal void beginStripedMerge()
    {
        if (m_deferring)
        {
            finishPendingInline();
        }

        m_pendingCount = 0;
        m_pendingWork = 0;
        m_deferring = true;
    }

    /// <summary>
    /// Records one stage's strips in evaluation order.  The slot table is
    /// updated immediately; the pixel work is recorded for the striped merge.
    /// Without an active striped merge the strips are merged serially.
    /// </summary>
    internal void mergeDeferred(List<MappedString> strips, EMergeMode mode, float activation)
    {
        lock (m_stripsLock)
        {
            if (!m_deferring)
            {
                // no striped merge started: plain replay, serial order
                for (int i = 0; i < strips.Count; i++)
                {
                    merge(strips[i], mode, activation);
                }
                return;
            }

            for (int i = 0; i < strips.Count; i++)
            {
                MappedString mapped = strips[i];
                if (mergeSlot(mapped, mode, activation,
                        out MappedString existing))
                {
                    record(mapped, existing, mode, activation);
                }
            }
        }
    }

    private void record(MappedString mapped, MappedString existing,
        EMergeMode mode, float activation)
    {
        int count = m_pendingCount;
        if (count == m_pendingMapped.Length)
        {
            int newLength = System.Math.Max(256, count * 2);
            System.Array.Resize(ref m_pendingMapped, newLength);
            System.Array.Resize(ref m_pendingExisting, newLength);
            System.Array.Resize(ref m_pendingSlot, newLength);
            System.Array.Resize(ref m_pendingMode, newLength);
            System.Array.Resize(ref m_pendingActivation, newLength);
        }

        m_pendingMapped[count] = mapped;
        m_pendingExisting[count] = existing;
        m_pendingSlot[count] = mapped.MergeSlot;
        m_pendingMode[count] = mode;
        m_pendingActivation[count] = activation;
        m_pendingCount = count + 1;

        m_pendingWork += mapped.Pixels.Length + existing.Pixels.Length;
    }

    internal void endStripedMerge(IStageWorkRunner runner)
    {
        // Merges are striped by slot, so all merges of one slot run in
        // recorded order on the same stripe.
        m_deferring = false;

        int stripes = runner == null || m_pendingWork < ParallelMergeMinWork
            ? 1
            : (int)System.Math.Min(runner.Workers,
                System.Math.Max(1L, m_pendingWork / System.Math.Max(1,
                    MergeMinStripeWork)));
        MergeStripesForTests = stripes;

        if (stripes <= 1)
        {
            finishPendingInline();
            return;
        }

        m_mergeStripes = stripes;
        m_mergeBatch ??= new StageWorkBatch(mergeStripe);
        m_mergeBatch.Reset(stripes);
        try
        {
            runner.Run(m_mergeBatch);
        }
        finally
        {
            releasePending();
        }

        Exception error = m_mergeBatch.TakeError();
        if (error != null)
        {
            ExceptionDispatchInfo.Throw(error);
        }
    }

    private void mergeStripe(int stripe)
    {
        int stripes = m_mergeStripes;
        int count = m_pendingCount;
        int[] slots = m_pendingSlot;
        for (int i = 0; i < count; i++)
        {
            if (slots[i] % stripes == stripe)
            {
                mergePixels(m_pendingMapped[i], m_pendingExisting[i],
                    m_pendingMode[i], m_pendingActivation[i]);
            }
        }
    }

    /// <summary>
    /// Deferred merges replayed serially in recorded order, so a partly-deferred
    /// frame can never drop merges.
    /// </summary>
    private void finishPendingInline()
    {
        m_deferring = false;
        try
        {
            int count = m_pendingCount;
            for (int i = 0; i < count; i++)
            {
                mergePixels(m_pendingMapped[i], m_pendingExisting[i],
                    m_pendingMode[i], m_pendingActivation[i]);
            }
        }
        finally
        {
            releasePending();
        }
    }

    private void releasePending()
    {
        int count = m_pendingCount;
        // Only the range left over from a larger previous frame can still
        // hold references.
        if (m_pendingHighWater > count)
        {
            System.Array.Clear(m_pendingMapped, count, m_pendingHighWater - count);
            System.Array.Clear(m_pendingExisting, count, m_pendingHighWater - count);
        }

        m_pendingHighWater = count;
        m_pendingCount = 0;
        m_pendingWork = 0;
    }

    private void merge(MappedString mapped, EMergeMode mode, float activation)
    {
        if (!mergeSlot(mapped, mode, activation, out MappedString existing)) return;
        mergePixels(mapped, existing, mode, activation);
    }

    /// <summary>
    /// Table side effects of one merge, identical on the serial and replay
    /// paths: opacity-zero skip, first-seen register, opaque-overwrite store,
    /// larger-buffer store.
    /// Returns true when the slot already has an output — the caller then
    /// runs (or defers) the pixel work.
    /// </summary>
    private bool mergeSlot(MappedString mapped, EMergeMode mode,
        float activation, out MappedString existing)
    {
        m_strips.TryGetValue(mapped, out existing);

        if (existing != null)
        {
            if (activation <= 0.0)
                return false;

            if (mode == EMergeMode.overwrite && !mapped.AnyUnmappedPoints && mapped.Pixels.Length >= existing.Pixels.Length)
            {
                m_strips.Set(mapped);
            }

            if (mapped.Pixels.Length > existing.Pixels.Length)
            {
                m_strips.Set(mapped);
            }

            return true;
        }

        if (mode != EMergeMode.multiply && mode != EMergeMode.subtract && mode != EMergeMode.overlay)
        {
            m_strips.Set(mapped);
        }

        return false;
    }

    private static void mergePixels(MappedString mapped, MappedString existing,
        EMergeMode mode, float activation)
    {
        // Both strips get their colour multiplier applied before blending.
        if (mode != EMergeMode.overwrite) existing.applyColorMult();
        mapped.applyColorMult();

        switch (mode)
        {
            case EMergeMode.overwrite:

                if (mapped.AnyUnmappedPoints)
                {
                    existing.applyColorMult();

                    int m = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                    int n = System.Math.Min(m, mapped.Points.Length);
                    for (int i = 0; i < n; i++)
                    {
                        if (mapped.Points[i].X != ushort.MaxValue)
                        {
                            existing.Pixels[i] = mapped.Pixels[i];
                        }
                    }
                }
                else if (mapped.Pixels.Length < existing.Pixels.Length)
                {
                    existing.applyColorMult();

                    int n = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                    for (int i = 0; i < n; i++)
                    {
                        existing.Pixels[i] = mapped.Pixels[i];
                    }
                }
                break;

            case EMergeMode.add:
            {
                int limit = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                for (int i = 0; i < limit; i++)
                {
                    existing.Pixels[i].@add(mapped.Pixels[i]);
                }

                break;
            }

            case EMergeMode.subtract:
            {
                int limit = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                for (int i = 0; i < limit; i++)
                {
                    existing.Pixels[i].substract(mapped.Pixels[i]);
                }

                break;
            }

            case EMergeMode.darken:
            {
                if (mapped.AnyUnmappedPoints)
                {
                    int m = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                    int n = System.Math.Min(m, mapped.Points.Length);
                    for (int i = 0; i < n; i++)
                    {
                        if (mapped.Points[i].X != ushort.MaxValue)
                        {
                            existing.Pixels[i].min(mapped.Pixels[i]);
                        }
                    }
                }
                else
                {
                    int limit = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                    for (int i = 0; i < limit; i++)
                    {
                        existing.Pixels[i].min(mapped.Pixels[i]);
                    }
                }
                break;
            }

            case EMergeMode.lighten:
            {
                int limit = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                for (int i = 0; i < limit; i++)
                {
                    existing.Pixels[i].max(mapped.Pixels[i]);
                }

                break;
            }

            case EMergeMode.multiply:
            {
                if (mapped.AnyUnmappedPoints)
                {
                    int m = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                    int n = System.Math.Min(m, mapped.Points.Length);
                    for (int i = 0; i < n; i++)
                    {
                        if (mapped.Points[i].X != ushort.MaxValue)
                        {
                            existing.Pixels[i].mult(mapped.Pixels[i]);
                        }
                    }
                }
                else
                {
                    int limit = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                    for (int i = 0; i < limit; i++)
                    {
                        existing.Pixels[i].mult(mapped.Pixels[i]);
                    }
                }
                break;
            }

            case EMergeMode.screen:
            {
                if (mapped.AnyUnmappedPoints)
                {
                    int m = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                    int n = System.Math.Min(m, mapped.Points.Length);
                    for (int i = 0; i < n; i++)
                    {
                        if (mapped.Points[i].X != ushort.MaxValue)
                        {
                            existing.Pixels[i].screen(mapped.Pixels[i]);
                        }
                    }
                }
                else
                {
                    int limit = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                    for (int i = 0; i < limit; i++)
                    {
                        existing.Pixels[i].screen(mapped.Pixels[i]);
                    }
                }
                break;
            }

            case EMergeMode.overlay:
            {
                if (mapped.AnyUnmappedPoints)
                {
                    int m = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                    int n = System.Math.Min(m, mapped.Points.Length);
                    for (int i = 0; i < n; i++)
                    {
                        if (mapped.Points[i].X != ushort.MaxValue)
                        {
                            existing.Pixels[i].overlay(mapped.Pixels[i]);
                        }
                    }
                }
                else
                {
                    int limit = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                    for (int i = 0; i < limit; i++)
                    {
                        existing.Pixels[i].overlay(mapped.Pixels[i]);
                    }
                }
                break;
            }

            case EMergeMode.difference:
            {
                int limit = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                for (int i = 0; i < limit; i++)
                {
                    existing.Pixels[i].difference(mapped.Pixels[i]);
                }

                break;
            }

            case EMergeMode.blackkey:
            {
                int limit = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                for (int i = 0; i < limit; i++)
                {
                    if (mapped.Pixels[i].R != 0 || mapped.Pixels[i].G != 0 || mapped.Pixels[i].B != 0)
                    {
                        existing.Pixels[i] = mapped.Pixels[i];
                    }
                }

                break;
            }

            case EMergeMode.intensity:
            case EMergeMode.intensityCrossFade:
            case EMergeMode.intensityWhiteFade:
                float activ = 1.0f - activation;
                if (mode == EMergeMode.intensityWhiteFade)
                    activ = System.Math.Min(1, 2 - (activation * 2));
                if (mapped.AnyUnmappedPoints)
                {
                    if (activ > 0.0)
                    {
                        int limit = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                        int n = System.Math.Min(limit, mapped.Points.Length);
                        for (int i = 0; i < n; i++)
                        {
                            if (mapped.Points[i].X != ushort.MaxValue)
                            {
                                existing.Pixels[i].blend(activ, mapped.Pixels[i]);
                            }
                        }
                    }
                    else
                    {
                        int limit = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                        int n = System.Math.Min(limit, mapped.Points.Length);
                        for (int i = 0; i < n; i++)
                        {
                            if (mapped.Points[i].X != ushort.MaxValue)
                            {
                                existing.Pixels[i] = mapped.Pixels[i];
                            }
                        }
                    }
                }
                else
                {
                    if (activ > 0.0)
                    {
                        int limit = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                        for (int i = 0; i < limit; i++)
                        {
                            existing.Pixels[i].blend(activ, mapped.Pixels[i]);
                        }
                    }
                    else
                    {
                        int limit = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
                        for (int i = 0; i < limit; i++)
                        {
                            existing.Pixels[i] = mapped.Pixels[i];
                        }
                    }
                }

                break;
        }

        // A longer incoming strip replaced the slot's output: copy the merged
        // prefix back into it.
        if (mapped.Pixels.Length > existing.Pixels.Length && (mode != EMergeMode.overwrite || mapped.AnyUnmappedPoints))
        {
            int limit = System.Math.Min(existing.Pixels.Length, mapped.Pixels.Length);
            for (int i = 0; i < limit; i++)
            {
                mapped.Pixels[i] = existing.Pixels[i];
            }
        }
    }

    internal void applyExclusions()
    {
        lock (m_stripsLock)
        {
            int count = m_excludedStripKeys.Count;
            for (int index = 0; index < count; ++index)
            {
                m_strips.Remove(m_excludedStripKeys[index]);
            }
        }
    }

    internal int MergedOrderCount => m_strips.OrderCount;

    internal MappedString MergedOrderAt(int index) => m_strips.OrderAt(index);

    // ---------------------------------------------------------------------
    // Final merged output / strip monitor
    // ---------------------------------------------------------------------
    //
    // Each frame the merged strips are written into the output buffers; the
    // monitor capture of the same frame goes into a reusable MergedFrame that
    // is published to the FrameRing and taken by readers through a
    // non-blocking acquire-latest lease.

    private readonly FrameRing<MergedFrame> m_monitorFrames = new(
        () => new MergedFrame());

    private Action<MergedFrame> m_mergedFrameReady;

    public event Action<MergedFrame> MergedFrameReady
    {
        add
        {
            Action<MergedFrame> a = m_mergedFrameReady;
            while (true)
            {
                Action<MergedFrame> oldHandler = a;
                Action<MergedFrame> newHandler = (Action<MergedFrame>)System.Delegate.Combine(oldHandler, value);
                a = Interlocked.CompareExchange(ref m_mergedFrameReady, newHandler, oldHandler);
                if ((object)a == oldHandler)
                    return;
            }
        }
        remove
        {
            Action<MergedFrame> a = m_mergedFrameReady;
            while (true)
            {
                Action<MergedFrame> oldHandler = a;
                Action<MergedFrame> newHandler = (Action<MergedFrame>)System.Delegate.Remove(oldHandler, value);
                a = Interlocked.CompareExchange(ref m_mergedFrameReady, newHandler, oldHandler);
                if ((object)a == oldHandler)
                    return;
            }
        }
    }

    /// <summary>
    /// Lets the strip monitor take the latest completed frame.  The call never
    /// blocks the rendering thread.
    /// </summary>
    public FrameRing<MergedFrame>.Lease acquireLatestMergedFrame()
    {
        // Demand hint read by MonitorsWanted.
        Volatile.Write(ref m_lastAcquireMs, NowMs());
        return m_monitorFrames.AcquireLatest();
    }

    /// <summary>
    /// Overridable
    /// </summary>
    internal Func<long> NowMsForTests = null;
    private long NowMs()
    {
        if (NowMsForTests == null)
            return Environment.TickCount64;
        return NowMsForTests();
    }

    /// <summary>
    /// True when a MergedFrameReady handler is subscribed or a reader acquired
    /// a frame within the last 1000 ms.
    /// </summary>
    internal bool MonitorsWanted
    {
        get
        {
            if (m_mergedFrameReady != null)
                return true;
            long last = Volatile.Read(in m_lastAcquireMs); // single aligned read, no tearing
            return last != NEVER_ACQUIRED && NowMs() - last <= 1000;
        }
    }

    internal bool MarkExcludedStrips(IReadOnlyDictionary<int, int> directory,
        Span<uint> mask)
    {
        bool anyExcluded = false;
        lock (m_stripsLock)
        {
            List<int> list = m_excludedStripKeys;
            int count = list.Count;
            for (int index = 0; index < count; ++index)
            {
                if (directory.TryGetValue(list[index], out int slot))
                {
                    mask[slot >> 5] |= 1U << (slot & 31);
                    anyExcluded = true;
                }
            }
        }

        return anyExcluded;
    }

    /// <summary>
    /// Marker for acquireLatestMergedFrame: never equal to a real timestamp,
    /// so "never acquired" and "acquired at time 0" differ.
    /// </summary>
    private const long NEVER_ACQUIRED = long.MinValue;
    private long m_lastAcquireMs = NEVER_ACQUIRED;

    // --- Capture orchestration (rendering thread only) ---

    private long m_frameNumber;
    private long m_monitorFramesSkipped;
    private MergedFrame m_externalFrame;

    internal int WriteGroupCountForTests => m_groupCount;
    internal int WriteItemCountForTests => m_itemCount;

    // ---------------------------------------------------------------------
    // Monitor frame capture
    // ---------------------------------------------------------------------

    internal MergedFrame TryBeginExternalMonitorFrame(
        IReadOnlyDictionary<int, int> directory)
    {
        long frame = ++m_frameNumber;
        MergedFrame monitor = m_monitorFrames.TryBeginWrite();
        if (monitor == null)
        {
            Interlocked.Increment(ref m_monitorFramesSkipped);
            return null;
        }

        monitor.beginCapture(frame, directory);
        m_externalFrame = monitor;
        return monitor;
    }

    internal void PublishExternalMonitorFrame(List<int> excludedStrips)
    {
        MergedFrame monitor = m_externalFrame;
        m_externalFrame = null;
        if (monitor == null)
            return;

        try
        {
            monitor.endCapture(excludedStrips);
        }
        catch (Exception ex)
        {
            m_monitorFrames.AbandonWrite();
            logCaptureError(ex);
            return;
        }

        m_monitorFrames.Publish();

        if (Volatile.Read(in m_monitorPump) == null
            && !m_pumpStopped
            && m_mergedFrameReady != null)
        {
            startMonitorPump();
        }

        if (Volatile.Read(in m_monitorPump) != null
            && !m_pumpStopped)
        {
            m_monitorWake.Set();
        }
    }

    internal void AbandonExternalMonitorFrame()
    {
        m_externalFrame = null;
        m_monitorFrames.AbandonWrite();
    }

    /// <summary>Monitor frames skipped because the output frame ring had no
    /// free slot.</summary>
    public long MonitorFramesSkipped => Interlocked.Read(in m_monitorFramesSkipped);

    /// <summary>
    /// Begins the monitor frame for this output frame, or returns null when
    /// the ring has no free slot.
    /// </summary>
    private MergedFrame beginMonitorFrame()
    {
        long frame = ++m_frameNumber;
        IReadOnlyDictionary<int, int> directory = m_strips.Directory;
        MergedFrame monitor = m_monitorFrames.TryBeginWrite();
        if (monitor == null)
        {
            // strip monitor slower than render: snapshots skipped, render
            // continuity unaffected
            Interlocked.Increment(ref m_monitorFramesSkipped);
            return null;
        }

        monitor.beginCapture(frame, directory);
        return monitor;
    }

    /// <summary>
    /// True when the strip was captured; false when the capture faulted — the
    /// frame is then abandoned so the monitor keeps its last complete frame.
    /// </summary>
    private bool captureForMonitor(MergedFrame frame, int slot, int a, MappedString strip)
    {
        try
        {
            frame.captureStrip(slot, a, strip);
            return true;
        }
        catch (Exception ex)
        {
            m_monitorFrames.AbandonWrite();
            logCaptureError(ex);
            return false;
        }
    }

    /// <summary>
    /// Ends the capture and publishes the frame; returns true once the frame
    /// was either published or abandoned.
    /// </summary>
    private bool publishMonitorFrame(MergedFrame frame)
    {
        try
        {
            frame.endCapture(m_excludedStripKeys);
        }
        catch (Exception ex)
        {
            m_monitorFrames.AbandonWrite();
            logCaptureError(ex);

            return true;
        }

        m_monitorFrames.Publish();
        if (Volatile.Read(in m_monitorPump) == null
            && !m_pumpStopped
            && m_mergedFrameReady != null)
        {
            startMonitorPump();
        }

        if (Volatile.Read(in m_monitorPump) != null
            && !m_pumpStopped)
        {
            m_monitorWake.Set();
        }

        return true;
    }

    /// <summary>
    /// Lets other capture call sites share the rate-limited capture error log.
    /// </summary>
    internal void LogMonitorCaptureError(Exception ex) => logCaptureError(ex);

    private const long ERROR_LOG_INTERVAL_MS = 60000L;
    private long m_pumpErrorLastLoggedTicks;
    private long m_pumpErrorSuppressedCount;
    private long m_captureErrorLastLoggedTicks;
    private long m_captureErrorSuppressedCount;

    private void logCaptureError(Exception ex)
    {
        Interlocked.Increment(ref m_captureErrorSuppressedCount);
        if (LogRateLimiter.shouldLog(ref m_captureErrorLastLoggedTicks,
                Environment.TickCount64, ERROR_LOG_INTERVAL_MS))
        {
            // Exchange keeps the summary exact even when two callers pass the
            // gate together: each reads a disjoint share of the count.
            long suppressed = Interlocked.Exchange(
                ref m_captureErrorSuppressedCount, 0);
            Log.Error($"monitor frame capture failed and was abandoned (+{suppressed} similar errors in last {ERROR_LOG_INTERVAL_MS / 1000}s)", ex);
        }
    }

    // ---------------------------------------------------------------------
    // Monitor frame pipeline pump
    // ---------------------------------------------------------------------
    //
    // The pump wakes whenever a frame is published, takes the latest frame
    // and hands it to the MergedFrameReady handlers.  The thread is created
    // lazily once a handler is subscribed.

    private readonly object m_pumpLock = new();
    private readonly AutoResetEvent m_monitorWake = new(false);
    private Thread m_monitorPump;
    private volatile bool m_pumpStopped;
    private long m_pumpHandlerStartedAt;
    private long m_pumpWindowStart;
    private long m_pumpWindowHandlerTicks;
    private long m_pumpWindowMaxTicks;
    private int m_pumpWindowFrames;
    private MonitorPumpStats m_pumpStats = MonitorPumpStats.Empty;

    private void startMonitorPump()
    {
        lock (m_pumpLock)
        {
            if (m_pumpStopped || m_monitorPump != null)
                return;

            var thread = new System.Threading.Thread(monitorPumpLoop)
            {
                IsBackground = true,
                Name = "LEDMapper Stage Merge Monitor",
                Priority = ThreadPriority.Normal
            };
            thread.Start();
            Volatile.Write(ref m_monitorPump, thread);
        }
    }

    public void stopMonitorPump()
    {
        Thread pump;
        lock (m_pumpLock)
        {
            if (m_pumpStopped)
                return;
            m_pumpStopped = true;
            pump = m_monitorPump;
        }

        if (pump == null)
            return;

        m_monitorWake.Set();
        if (pump != Thread.CurrentThread)
            pump.Join(TimeSpan.FromSeconds(2)); // monitor backends are best-effort
    }

    private void monitorPumpLoop()
    {
        long handled = 0;
        while (true)
        {
            m_monitorWake.WaitOne();
            if (m_pumpStopped)
                return;

            Action<MergedFrame> handlers = m_mergedFrameReady;
            if (handlers == null)
                continue;

            using var lease = m_monitorFrames.AcquireLatest();
            if (!lease.HasFrame || lease.Frame.FrameNumber == handled)
                continue;
            handled = lease.Frame.FrameNumber;

            // Start stamp for PumpStats: a handler that has not returned yet
            // shows up as a live duration.
            long handlerStartedAt = Stopwatch.GetTimestamp();
            Volatile.Write(ref m_pumpHandlerStartedAt, handlerStartedAt);
            foreach (Action<MergedFrame> handler
                in Delegate.EnumerateInvocationList(handlers))
            {
                try
                {
                    handler(lease.Frame);
                }
                catch (Exception ex)
                {
                    // A faulty monitor handler must not take the pump thread
                    // down; faults are logged as a rate-limited summary.
                    Interlocked.Increment(ref m_pumpErrorSuppressedCount);
                    if (LogRateLimiter.shouldLog(ref m_pumpErrorLastLoggedTicks,
                            Environment.TickCount64, ERROR_LOG_INTERVAL_MS))
                    {
                        long suppressed = Interlocked.Exchange(
                            ref m_pumpErrorSuppressedCount, 0);
                        Log.Error($"monitor frame observer faulted (+{suppressed} similar errors in last {ERROR_LOG_INTERVAL_MS / 1000}s)", ex);
                    }
                }
            }

            Volatile.Write(ref m_pumpHandlerStartedAt, 0L);
            recordPumpHandlers(handlerStartedAt);
        }
    }

    private void recordPumpHandlers(long handlerStartedAt)
    {
        long now = Stopwatch.GetTimestamp();
        if (m_pumpWindowStart == 0)
            m_pumpWindowStart = handlerStartedAt;
        long ticks = now - handlerStartedAt;
        m_pumpWindowHandlerTicks += ticks;
        if (ticks > m_pumpWindowMaxTicks)
            m_pumpWindowMaxTicks = ticks;
        m_pumpWindowFrames++;

        long span = now - m_pumpWindowStart;
        if (span < Stopwatch.Frequency)
            return; // less than a second — window keeps accumulating

        double ms = 1000.0 / Stopwatch.Frequency;
        Volatile.Write(ref m_pumpStats, new MonitorPumpStats(
            m_pumpWindowFrames * (double)Stopwatch.Frequency / span,
            m_pumpWindowMaxTicks * ms,
            m_pumpWindowHandlerTicks * ms / m_pumpWindowFrames)
        { ClosedAtTicks = now });

        m_pumpWindowStart = now; // restart the window at close
        m_pumpWindowFrames = 0;
        m_pumpWindowHandlerTicks = 0;
        m_pumpWindowMaxTicks = 0;
    }

    /// <summary>
    /// Snapshot of the monitor pump's handling rate, worst handler time and
    /// mean handler time, closed once a second.
    /// </summary>
    public MonitorPumpStats PumpStats => PumpStatsAt(Stopwatch.GetTimestamp());

    internal MonitorPumpStats PumpStatsAt(long now)
    {
        // A window closes only on handled frames; stale stats are aged out.
        MonitorPumpStats stats = MonitorPumpStats.AgeOut(
            Volatile.Read(in m_pumpStats), now);
        long started = Volatile.Read(in m_pumpHandlerStartedAt);
        if (started != 0)
        {
            // A handler that has not returned counts with its duration so
            // far, so a stuck handler is visible while it hangs.
            double liveMs = System.Math.Max(0L, now - started) * 1000.0 / Stopwatch.Frequency;
            if (liveMs > stats.MaxHandlerMs)
                stats = stats with { MaxHandlerMs = liveMs };
        }

        return stats;
    }

    private readonly object m_stripsLock = new();
    private List<int> m_excludedStripKeys = new();

    private readonly StripWriteCache m_writeCache = new();

    private void prepareWrite(int colorVersion, long frame)
    {
        MergeSlotTable slots = m_strips;
        StripWriteCache cache = m_writeCache;
        if (m_prepassCleanFrame == frame - 1
            && !slots.OrderChanged
            && !slots.AnySlotChanged
            && colorVersion == m_prepassColorVersion
            && cache.Generation == m_prepassGeneration)
        {
            // Still the previous frame's table: every entry is current.
            m_prepassCleanFrame = frame;
            m_prepassColorVersion = colorVersion;
            m_prepassGeneration = cache.Generation;
            return;
        }

        // A rebuild can throw partway; this clear runs before any entry is
        // rebuilt, so a torn table costs only rebuild work.
        m_prepassCleanFrame = 0;

        bool stillClean = true;
        int count = slots.OrderCount;
        for (int i = 0; i < count; i++)
        {
            int slot = slots.SlotAt(i);
            if (!slots.IsLive(slot))
            {
                stillClean = false;
            }
            else if (!cache.isCurrent(slot, slots.StripIdAt(slot),
                         colorVersion))
            {
                cache.entryFor(slot, slots.StripAt(slot), colorVersion);
            }
        }

        if (stillClean)
        {
            m_prepassCleanFrame = frame;
            m_prepassColorVersion = colorVersion;
            m_prepassGeneration = cache.Generation;
        }
    }

    private int[] m_groupSlots = System.Array.Empty<int>();

    // ---------------------------------------------------------------------
    // Striped, node-based write building
    // ---------------------------------------------------------------------
    //
    // Write items that share output buffers are grouped with a union-find
    // pass, so every buffer is written by exactly one stripe worker.

    private int[] m_ufParent = System.Array.Empty<int>();
    private int[] m_groupOf = System.Array.Empty<int>();
    private int[] m_groupStart = new int[1];
    private int[] m_itemGroupStart = new int[1];
    private int[] m_positionWork = System.Array.Empty<int>();
    private long[] m_groupWork = System.Array.Empty<long>();
    private readonly Dictionary<UniverseBuffer, int> m_bufferNode =
        new(ReferenceEqualityComparer.Instance);
    private int m_groupCount;
    private int m_itemCount;

    /// <summary>
    /// Writes run striped only once the frame uses at least this many output
    /// addresses.</summary>
    internal int ParallelWriteMinAddresses = DefaultParallelWriteMinAddresses;
    internal const int DefaultParallelWriteMinAddresses = 8192;

    /// <summary>Minimum item work per stripe — see
    /// <see cref="DefaultWriteMinItemWork"/>.</summary>
    internal int WriteMinItemWork = DefaultWriteMinItemWork;
    private const int WriteItemsPerWorker = 4;
    internal const int DefaultWriteMinItemWork = 1024;

    private long m_writeFrame;
    private long m_prepassCleanFrame;
    private int m_prepassColorVersion;
    private int m_prepassGeneration;

    private long m_groupsFrame;
    private int m_groupsGeneration;
    private int m_groupsWorkers;

    private ELM.Model.Rendering.StageWorkBatch m_writeBatch;
    private MergedFrame m_writeMonitor;
    private float m_writeMaster;
    private int m_captureFailed;
    private Exception m_captureError;

    public void evaluate(OutputManager output, float masterOpacity)
    {
        evaluate(output, masterOpacity, null);
    }

    internal void evaluate(OutputManager output, float masterOpacity, IStageWorkRunner runner)
    {
        // Drop excluded strips before writing.
        applyExclusions();

        m_writeCache.beginFrame(output, m_strips.Owner);

        int colorVersion = StripFixture.ColorMultVersion;

        long frame = ++m_writeFrame;

        // Below this number of output addresses the whole write runs inline.
        if (runner != null && runner.Workers > 1 && m_writeCache.AddressesUsed >=
            ParallelWriteMinAddresses)
        {
            evaluateParallel(runner, masterOpacity, colorVersion, frame);
            return;
        }

        // Each strip is captured for the monitor and written in the same pass.
        MergedFrame monitor = beginMonitorFrame();
        bool committed = monitor == null;
        try
        {
            int count = m_strips.OrderCount;
            for (int i = 0; i < count; i++)
            {
                MappedString strip = m_strips.OrderAt(i, out int slot);
                if (strip == null)
                    continue;

                ref StripWriteCache.Entry entry =
                    ref m_writeCache.entryFor(slot, strip, colorVersion);

                if (monitor != null &&
                    !captureForMonitor(monitor, slot,
                        entry.PixelOffset, strip))
                {
                    // The capture failed and the monitor frame was abandoned;
                    // the output write goes on.
                    monitor = null;
                    committed = true;
                }

                strip.multiplyColorMultBySource(
                    entry.SourceRed, entry.SourceGreen, entry.SourceBlue, masterOpacity);
                write(in entry, strip);
            }

            if (monitor != null)
                committed = publishMonitorFrame(monitor);
        }
        finally
        {
            if (!committed)
                m_monitorFrames.AbandonWrite();
        }
    }

    private void evaluateParallel(IStageWorkRunner runner, float masterOpacity, int colorVersion, long frame)
    {
        MergedFrame monitor = beginMonitorFrame();
        bool committed = monitor == null;
        try
        {
            prepareWrite(colorVersion, frame);
            ensureWriteGroups(runner.Workers, frame);
            // Reserve room for every slot and pixel this frame can capture.
            if (monitor != null)
                monitor.reserve(m_strips.SlotCount, m_writeCache.PixelTotal);

            m_writeMonitor = monitor;
            m_writeMaster = masterOpacity;
            m_captureFailed = 0;
            m_captureError = null;
            m_writeBatch ??= new ELM.Model.Rendering.StageWorkBatch(writeItem);
            int itemCount = m_itemCount;
            m_writeBatch.Reset(itemCount);
            runner.Run(m_writeBatch);
            m_writeMonitor = null;

            Exception error = m_writeBatch.TakeError();

            if (monitor != null && m_captureFailed != 0)
            {
                // A capture failed on a stripe: the partly filled monitor
                // frame is abandoned, the output itself is intact.
                m_monitorFrames.AbandonWrite();
                committed = true;
                monitor = null;
                logCaptureError(m_captureError);
            }

            m_captureError = null; // single-use per call: no retained reference
            if (error != null)
            {
                ExceptionDispatchInfo.Throw(error);
            }

            if (monitor != null)
                committed = publishMonitorFrame(monitor);
        }
        finally
        {
            m_writeMonitor = null;
            if (!committed)
                m_monitorFrames.AbandonWrite();
        }
    }

    private void ensureWriteGroups(int workers, long frame)
    {
        if (m_groupsFrame != frame - 1
            || m_strips.OrderChanged
            || m_groupsGeneration != m_writeCache.Generation
            || m_groupsWorkers != workers)
        {
            buildWriteGroups(workers);
            WriteGroupBuildsForTests++;
        }

        m_groupsFrame = frame;
        m_groupsGeneration = m_writeCache.Generation;
        m_groupsWorkers = workers;
    }

    /// <summary>
    /// Joins the strips that write into a common universe buffer into one group, so a
    /// buffer is only ever written by one stripe, then cuts the groups, in strip order, into
    /// items of at least WriteMinItemWork addresses, up to WriteItemsPerWorker per worker.
    /// </summary>
    private void buildWriteGroups(int workers)
    {
        int count = m_strips.OrderCount;
        int colorVersion = StripFixture.ColorMultVersion;
        ensureLength(ref m_ufParent, count);
        ensureLength(ref m_groupOf, count);
        ensureLength(ref m_positionWork, count);
        for (int i = 0; i < count; i++)
            m_ufParent[i] = i;

        m_bufferNode.Clear();
        for (int i = 0; i < count; i++)
        {
            MappedString strip = m_strips.OrderAt(i, out int slot);
            if (strip == null)
                continue;
            ref StripWriteCache.Entry entry = ref m_writeCache.entryFor(slot, strip, colorVersion);
            if (entry.Buffers == null)
                continue;
            foreach (DMXAddress address in m_writeCache.addresses(in entry))
            {
                UniverseBuffer buffer = entry.Buffers[address.Universe];
                if (m_bufferNode.TryGetValue(buffer, out int node))
                    union(i, node);
                else
                    m_bufferNode.Add(buffer, i);
            }
        }

        // Number the groups by their root (the lowest position) and sum each group's work.
        ensureLength(ref m_groupWork, count);
        ensureLength(ref m_groupStart, count + 1);
        m_groupCount = 0;
        long totalWork = 0;
        for (int i = 0; i < count; i++)
        {
            int root = find(i);
            int group = root == i ? m_groupCount++ : m_groupOf[root];
            m_groupOf[i] = group;
            if (root == i)
                m_groupWork[group] = 0;
            MappedString strip = m_strips.OrderAt(i, out int slot);
            int work = strip == null ? 0 : m_writeCache.entryFor(slot, strip, colorVersion).AddressCount;
            m_groupWork[group] += work;
            totalWork += work;
        }

        // Positions sorted by group: m_groupStart[g] is where group g's positions begin.
        System.Array.Clear(m_groupStart, 0, m_groupCount + 1);
        for (int i = 0; i < count; i++)
            m_groupStart[m_groupOf[i] + 1]++;
        for (int g = 0; g < m_groupCount; g++)
            m_groupStart[g + 1] += m_groupStart[g];
        ensureLength(ref m_itemGroupStart, m_groupCount + 1);
        System.Array.Copy(m_groupStart, m_itemGroupStart, m_groupCount);
        for (int i = 0; i < count; i++)
            m_positionWork[m_itemGroupStart[m_groupOf[i]]++] = i;

        // Cut the groups into items of about equal work.
        long maxItems = System.Math.Max(1, System.Math.Min((long)workers * WriteItemsPerWorker, totalWork / System.Math.Max(1, WriteMinItemWork)));
        long perItem = System.Math.Max(1, (totalWork + maxItems - 1) / maxItems);
        m_itemCount = 0;
        long itemWork = 0;
        for (int g = 0; g < m_groupCount; g++)
        {
            if (itemWork == 0)
                m_itemGroupStart[m_itemCount++] = g;
            itemWork += m_groupWork[g];
            if (itemWork >= perItem)
                itemWork = 0;
        }
        m_itemGroupStart[m_itemCount] = m_groupCount;
    }

    /// <summary>
    /// Writes one item's groups: each strip is captured for the monitor and written, as the
    /// inline path does. A failed capture is recorded for evaluateParallel.
    /// </summary>
    private void writeItem(int item)
    {
        int colorVersion = StripFixture.ColorMultVersion;
        MergedFrame monitor = m_writeMonitor;
        int from = m_groupStart[m_itemGroupStart[item]];
        int to = m_groupStart[m_itemGroupStart[item + 1]];
        for (int p = from; p < to; p++)
        {
            MappedString strip = m_strips.OrderAt(m_positionWork[p], out int slot);
            if (strip == null)
                continue;

            ref StripWriteCache.Entry entry = ref m_writeCache.entryFor(slot, strip, colorVersion);
            if (monitor != null && Volatile.Read(ref m_captureFailed) == 0)
            {
                try
                {
                    monitor.captureStrip(slot, entry.PixelOffset, strip);
                }
                catch (Exception ex)
                {
                    if (Interlocked.Exchange(ref m_captureFailed, 1) == 0)
                        m_captureError = ex;
                }
            }

            strip.multiplyColorMultBySource(
                entry.SourceRed, entry.SourceGreen, entry.SourceBlue, m_writeMaster);
            write(in entry, strip);
        }
    }

    private static void ensureLength<T>(ref T[] array, int length)
    {
        if (array.Length < length)
            array = new T[System.Math.Max(length, array.Length * 2)];
    }

    private int find(int x)
    {
        int[] parent = m_ufParent;
        while (parent[x] != x)
        {
            parent[x] = parent[parent[x]]; // path halving
            x = parent[x];
        }

        return x;
    }

    // The lower index always becomes the root.
    private void union(int a, int b)
    {
        int ra = find(a), rb = find(b);
        if (ra == rb) return;
        if (ra < rb) m_ufParent[rb] = ra;
        else m_ufParent[ra] = rb;
    }

    internal int WriteGroupBuildsForTests { get; private set; }

    // ---------------------------------------------------------------------
    // Per-strip write dispatch
    // ---------------------------------------------------------------------

    private void write(in StripWriteCache.Entry entry, MappedString strip)
    {
        switch (entry.Kind)
        {
            default:
                break;

            case StripWriteCache.WriteKind.Baked:
                // Bake the colour multiplier into the strip and write the
                // baked data.
                strip.applyColorMult();
                entry.Writer.write(entry.Buffers,
                    m_writeCache.addresses(in entry), strip.Pixels.AsSpan());
                break;

            case StripWriteCache.WriteKind.ColorMult:
                entry.Writer.write(entry.Buffers,
                    m_writeCache.addresses(in entry), strip.Pixels.AsSpan(),
                    strip.redMult, strip.greenMult, strip.blueMult);
                break;

            case StripWriteCache.WriteKind.WhiteMix:
                writeWhiteEmitterMix(entry.Buffers, strip);
                break;
        }
    }

    /// <summary>
    /// Blends a mixed strip's RGB into one intensity per white emitter via
    /// WhiteMixer.  Per pixel: luma of the strip pixel (after ColorMult), then
    /// one solve per DMXAddress entry, written as 8 or 16 bit per emitter.
    /// </summary>
    internal static void writeWhiteEmitterMix(UniverseBuffer[] buffers, MappedString strip)
    {
        float[] ccts =
            strip.Source.WhiteEmitterCCTs;
        int count = StripFixture.whiteEmitterCount(strip.LEDType);
        if (count == 0 || ccts.Length != count)
            return; // emitter-less strip or mismatching emitter list: write nothing

        strip.applyColorMult();
        // Read the setting, strip CCT and bit depth once for the pixel loop.
        StripFixture.EWhiteDimBehaviour behaviour = strip.Source.WhiteDimBehaviour;
        double target = strip.TargetCCT;
        bool bit16 = strip.BitDepth == StripFixture.EBitDepth.Bit16;

        Span<float> intensities = stackalloc float[count];
        DMXAddress[] addresses = strip.DMXAddresses;
        Constants.RGB[] pixels = strip.Pixels;
        for (int i = 0; i < addresses.Length; i++)
        {
            Constants.RGB pixel = pixels[i];
            float luma = (pixel.R * 0.3f + pixel.G * 0.59f + pixel.B * 0.11f) / 255;
            ELM.Model.Output.WhiteMixer.solve(ccts, target, luma, behaviour, intensities);

            int address = addresses[i].Address;
            int universe = addresses[i].Universe;
            if (bit16)
            {
                for (int e = 0; e < count; e++)
                {
                    int word = (int)(intensities[e] * 65535f + 0.5f);
                    if (word < 0)
                        word = 0;
                    else if (word > 65535)
                        word = 65535;
                    buffers[universe].setShort((ushort)(address + e * 2), (ushort)word);
                }
            }
            else
            {
                for (int e = 0; e < count; e++)
                {
                    int value = (int)(intensities[e] * 255f + 0.5f);
                    if (value < 0)
                        value = 0;
                    else if (value > 255)
                        value = 255;
                    buffers[universe].setByte((ushort)(address + e), (byte)value);
                }
            }
        }
    }
}
