using System;
using System.Collections.Generic;

namespace ELM.Model.Benchmark;

/// <summary>
/// Turns a CPU benchmark sweep into a stage-count-keyed capacity table: for each stage
/// count, the maximum canvas pixels per stage that still hit the target FPS.
/// </summary>
public static class CapacityTable
{
    /// <summary>Stage counts the settings panel and the calibration dialog both show.</summary>
    public static readonly int[] DEFAULT_STAGE_COUNTS = { 1, 5, 16 };

    /// <summary>Fewest pixels a stage must still get for its stage count to count as reachable.</summary>
    private const double MIN_PIXELS_PER_STAGE = 170;

    public class CapacityRow
    {
        public int Stages;
        /// <summary>Max pixels per stage at this stage count.</summary>
        public long PixelsPerStage;
        public long TotalPixels;
        /// <summary>Effects budget per stage: <c>total ÷ stages</c>, at least 1. 0 when no total was supplied.</summary>
        public int EffectsPerStage;
    }

    public class CapacityEstimate
    {
        /// <summary>The FPS target the table was computed for (the sweep point actually used).</summary>
        public int TargetFps;
        /// <summary>
        /// The stage count from which no row is produced. 0 ⇒ no ceiling was found.
        /// </summary>
        public int CeilingStages;
        public List<CapacityRow> Rows = new();
    }

    /// <summary>
    /// Build the capacity table for a target FPS from the benchmarked ramp point (exact FPS,
    /// or nearest). Returns empty rows when no ramp data exists.
    /// <para><paramref name="totalEffectsBudget"/>: total effects instances to calibrate for. Each
    /// row reports <c>total ÷ stages</c> as <see cref="CapacityRow.EffectsPerStage"/> — 0 leaves
    /// the rows unsized.</para>
    /// </summary>
    public static CapacityEstimate Build(CpuBenchmark.CpuBenchmarkResult cpu,
                                         int targetFps,
                                         double headroomFactor,
                                         int[]? stageCounts = null,
                                         int pixelsPerWorkUnit = 4096,
                                         int totalEffectsBudget = 0)
    {
        var est = new CapacityEstimate { TargetFps = targetFps };
        if (cpu == null) return est;

        var point = RampAt(cpu, targetFps);
        if (point == null) return est;

        // Echo the FPS actually used (the benchmarked point), not the requested one.
        est.TargetFps = point.TargetFps;
        // The ceiling uses the benchmarked FPS, not the requested one, so rows and ceiling come
        // from the same sweep point.
        est.CeilingStages = CeilingStagesFor(cpu, point.TargetFps, pixelsPerWorkUnit);

        // Both a null and an empty stageCounts fall back to the default counts.
        foreach (var stages in stageCounts != null && stageCounts.Length != 0 ? stageCounts : DEFAULT_STAGE_COUNTS)
        {
            var row = RowFor(cpu, point, est.CeilingStages, stages, headroomFactor, pixelsPerWorkUnit);
            if (row != null && totalEffectsBudget > 0)
                row.EffectsPerStage = Math.Max(1, totalEffectsBudget / Math.Max(1, stages));
            if (row != null) est.Rows.Add(row);
        }
        return est;
    }

    /// <summary>
    /// Single-capacity overload for the settings panel: max canvas pixels per stage at a given
    /// stage count and target FPS. Returns null when the data is insufficient or the stage count
    /// is at or beyond the ceiling. <para><paramref name="totalEffectsBudget"/> sizes the
    /// row's effect budget — 0 leaves it unsized.</para>
    /// </summary>
    public static CapacityRow CapacityFor(CpuBenchmark.CpuBenchmarkResult cpu,
                                          int stages,
                                          int targetFps,
                                          double headroomFactor,
                                          int pixelsPerWorkUnit = 4096,
                                          int totalEffectsBudget = 0)
    {
        if (cpu == null) return null;
        var point = RampAt(cpu, targetFps);
        if (point == null) return null;
        int ceiling = CeilingStagesFor(cpu, point.TargetFps, pixelsPerWorkUnit);
        var row = RowFor(cpu, point, ceiling, stages, headroomFactor, pixelsPerWorkUnit);
        if (row != null && totalEffectsBudget > 0)
            row.EffectsPerStage = Math.Max(1, totalEffectsBudget / Math.Max(1, stages));
        return row;
    }

    /// <summary>
    /// Ceiling stage count for a target FPS: the first stage count at which a stage would get
    /// fewer than the minimum pixels at full headroom. Without per-pixel figures, it is the
    /// smallest stage count whose interpolated merge alone meets or exceeds the frame budget
    /// (1000 ÷ fps). 0 when no ceiling was found.
    /// </summary>
    public static int CeilingStagesFor(CpuBenchmark.CpuBenchmarkResult cpu, int targetFps)
        => CeilingStagesFor(cpu, targetFps, 4096);

    internal static int CeilingStagesFor(CpuBenchmark.CpuBenchmarkResult cpu, int targetFps, int pixelsPerWorkUnit)
    {
        if (cpu == null || targetFps <= 0) return 0;

        var model = StageModel.For(cpu, RampAt(cpu, targetFps), pixelsPerWorkUnit);
        if (model != null)
        {
            // Search for the first stage count where a stage gets fewer than the minimum
            // pixels at full headroom.
            if (model.PixelsPerStage(1, 1) < MIN_PIXELS_PER_STAGE) return 1;

            int lo = 1, hi = 2;
            // Doubles hi until a stage count falls below the minimum, so the binary search below
            // gets a bracket. The cap stops the loop when the model never drops below the minimum,
            // and keeps hi * 2 from overflowing int.
            while (hi < 16_777_216 && model.PixelsPerStage(hi, 1) >= MIN_PIXELS_PER_STAGE)
            {
                lo = hi;
                hi *= 2;
            }
            // Invariant: lo still reaches the minimum and hi does not. The loop narrows the gap
            // until hi is the first stage count that fails.
            while (hi - lo > 1)
            {
                int mid = lo + (hi - lo) / 2;
                if (model.PixelsPerStage(mid, 1) >= MIN_PIXELS_PER_STAGE) lo = mid;
                else hi = mid;
            }
            return hi;
        }

        // No per-pixel sample figure but a blend slope: solve for the stage count where the
        // blend leaves fewer than the minimum pixels per stage.
        double blendSlope = BlendMsPerMillionLeds(cpu.MergeSweep);
        if (blendSlope > 0)
        {
            var point = RampAt(cpu, targetFps);
            if (point == null) return 0;
            double frameMs = 1000.0 / point.TargetFps;
            double unitPixels = (double)point.MaxWorkUnits * Math.Max(1, pixelsPerWorkUnit);
            double blendShare = blendSlope / 1e6 / frameMs;
            // Blend-slope fallback: per-stage pixels p = 1 / (stages/unitPixels + blendShare ×
            // (stages − 1)). Setting p equal to the minimum and solving for stages gives this
            // crossing; the ceiling is the next whole stage above it.
            double crossing = (1.0 / MIN_PIXELS_PER_STAGE + blendShare) / (1.0 / unitPixels + blendShare);
            // The +1 makes the ceiling the first stage count at or past the crossing. Clamping
            // keeps the result at least 1 and inside int range before the cast.
            return (int)Math.Max(1, Math.Min(int.MaxValue, Math.Floor(crossing) + 1));
        }

        // Legacy benchmark files: the merge sweep is the wall.
        var sweep = SortedPoints(cpu.MergeSweep);
        // With no usable sweep points, the stored ceiling from the benchmark file is returned
        // unchanged.
        if (sweep.Count == 0) return cpu.MergeCeilingStages;

        // Legacy files: the first stage count whose interpolated merge cost alone fills the frame
        // is the ceiling. Returns 0 if the sweep never reaches the budget.
        double budgetMs = 1000.0 / targetFps;
        int maxStages = sweep[^1].Stages;
        for (int s = 1; s <= maxStages; s++)
        {
            double ms = MergeMsAt(sweep, s);
            if (ms >= budgetMs) return s;
        }
        return 0;
    }

    /// <summary>
    /// Linear interpolation of the merge cost at an arbitrary stage count over the measured sweep.
    /// Stage 1 is the implicit zero-cost anchor: a strip with nothing to merge is free.
    /// </summary>
    public static double MergeMsAt(IReadOnlyList<CpuBenchmark.MergeSweepPoint> sweep, double stages)
    {
        var pts = SortedPoints(sweep);
        if (pts.Count == 0) return 0;
        // Outside the measured range the cost is held at the nearest end point, not extrapolated.
        if (stages <= pts[0].Stages) return pts[0].MergeMsPerFrame;
        if (stages >= pts[^1].Stages) return pts[^1].MergeMsPerFrame;

        for (int i = 1; i < pts.Count; i++)
        {
            var hi = pts[i];
            if (stages <= hi.Stages)
            {
                var lo = pts[i - 1];
                double span = hi.Stages - lo.Stages;
                // Two points with the same stage count give a zero span. The later point's cost is
                // used so there is no division by zero.
                if (span <= 0) return hi.MergeMsPerFrame;
                double t = (stages - lo.Stages) / span;
                return lo.MergeMsPerFrame + t * (hi.MergeMsPerFrame - lo.MergeMsPerFrame);
            }
        }
        return pts[^1].MergeMsPerFrame;
    }

    /// <summary>
    /// Slope of the blend cost in ms per million leds per overlapping layer: within each
    /// compositing mode, the summed merge milliseconds over the summed
    /// <c>round((stages − 1) × overlap) × ledsPerLayer</c>, maximum over the modes.
    /// Points without overlap steps are skipped.
    /// </summary>
    public static double BlendMsPerMillionLeds(IReadOnlyList<CpuBenchmark.MergeSweepPoint> sweep)
    {
        if (sweep == null) return 0;
        var groups = new Dictionary<string, (double sum, double work)>(StringComparer.Ordinal);
        foreach (var p in sweep)
        {
            if (p == null || p.LedsPerLayer <= 0 || p.MergeMsPerFrame < 0) continue;
            // Overlap outside (0, 1] counts as full overlap. Every sibling layer then overwrites
            // the whole strip.
            double overlap = p.Overlap > 0 && p.Overlap <= 1 ? p.Overlap : 1.0;
            // A single stage, or overlap rounding to 0, has no blend work, so the point is skipped
            // so it does not add merge cost without work.
            int overlapSteps = (int)Math.Round((p.Stages - 1) * overlap);
            if (overlapSteps <= 0) continue;
            // Points with no mode are grouped as strip compositing.
            string mode = string.IsNullOrEmpty(p.Mode) ? CpuBenchmark.CompositingModes.STRIP : p.Mode;
            var g = groups.TryGetValue(mode, out var e) ? e : (sum: 0.0, work: 0.0);
            g.sum += p.MergeMsPerFrame;
            g.work += overlapSteps * (double)p.LedsPerLayer / 1e6; // million led-overwrites per frame
            groups[mode] = g;
        }
        double best = 0;
        foreach (var (sum, work) in groups.Values)
        {
            // Taking the steepest mode keeps the estimate at the most expensive compositing mode.
            if (work <= 0 || sum <= 0) continue;
            double slope = sum / work;
            if (slope > best) best = slope;
        }
        return best;
    }

    /// <summary>
    /// Predicted blend cost for an arbitrary strip: <paramref name="stages"/> layer
    /// renders folded together, each a strip overwrite of <paramref name="pixelsPerStage"/>
    /// leds. 0 when the benchmark carries no blend figure or the strip merges with nothing.
    /// </summary>
    public static double BlendMsFor(CpuBenchmark.CpuBenchmarkResult cpu, int stages, long pixelsPerStage)
    {
        if (cpu == null || stages <= 1 || pixelsPerStage <= 0) return 0;
        double slope = BlendMsPerMillionLeds(cpu.MergeSweep);
        if (slope <= 0) return 0;
        return slope / 1e6 * (stages - 1) * pixelsPerStage;
    }

    private static CapacityRow RowFor(CpuBenchmark.CpuBenchmarkResult cpu,
                                      CpuBenchmark.TargetFpsResult point,
                                      int ceiling,
                                      int stages,
                                      double headroomFactor,
                                      int pixelsPerWorkUnit)
    {
        if (stages < 1) return null;
        // A ceiling of 0 means no ceiling was found, so every stage count of at least 1 gets a
        // row.
        if (ceiling > 0 && stages >= ceiling) return null;
        // Clamps headroom to [0, 1]. Values of 0 or below give rows with 0 pixels rather than
        // negative ones.
        double headroom = headroomFactor <= 0 ? 0 : headroomFactor > 1 ? 1 : headroomFactor;
        double budgetMs = 1000.0 / point.TargetFps;
        double unitPixels = (double)point.MaxWorkUnits * Math.Max(1, pixelsPerWorkUnit); // total canvas px the cores can drive at target FPS

        // Prefer the stage model when the benchmark carries per-pixel sample figures.
        var model = StageModel.For(cpu, point, pixelsPerWorkUnit);
        if (model != null)
        {
            double ppf = model.PixelsPerStage(stages, headroom);
            // Rounds the total down and derives the per-stage figure from it. PixelsPerStage ×
            // Stages therefore never exceeds TotalPixels.
            long pps = (long)Math.Floor(ppf * stages);
            if (pps < 0) pps = 0;
            return new CapacityRow { Stages = stages, TotalPixels = pps, PixelsPerStage = pps / stages };
        }

        // Per-led frame cost plus the blend slope, scaled to the headroom the user asked for.
        double blendSlope = BlendMsPerMillionLeds(cpu.MergeSweep);
        if (blendSlope > 0)
        {
            // Solves headroom × budget = p × (stages × budget/unitPixels + blendSlope/1e6 ×
            // (stages − 1)) for p. For example, at 60 FPS the budget is about 16.67 ms, and the
            // blend term vanishes at 1 stage, leaving p = unitPixels × headroom.
            double samplePpf = budgetMs * headroom / (budgetMs / unitPixels * stages + blendSlope / 1e6 * (stages - 1));
            long sampledTotal = (long)Math.Floor(samplePpf * stages);
            if (sampledTotal < 0) sampledTotal = 0;
            return new CapacityRow { Stages = stages, TotalPixels = sampledTotal, PixelsPerStage = sampledTotal / stages };
        }

        // Legacy: the share of the frame the measured merge leaves free.
        double freeShare = 1 - MergeMsAt(cpu.MergeSweep, stages) / budgetMs;
        if (freeShare < 0) freeShare = 0;
        long total = (long)Math.Floor(unitPixels * freeShare * headroom);
        if (total < 0) total = 0;
        return new CapacityRow { Stages = stages, TotalPixels = total, PixelsPerStage = total / stages };
    }

    private static CpuBenchmark.TargetFpsResult RampAt(CpuBenchmark.CpuBenchmarkResult cpu, int targetFps)
    {
        if (cpu.PerTargetFps == null) return null;

        CpuBenchmark.TargetFpsResult best = null;
        int bestDist = int.MaxValue;

        foreach (var r in cpu.PerTargetFps)
        {
            // Entries with no FPS or no work units are ignored, so a null result means no usable
            // ramp data.
            if (r == null || r.TargetFps <= 0 || r.MaxWorkUnits <= 0) continue;
            // An exact FPS match returns at once. Otherwise the nearest point wins, and ties go to
            // the lower FPS.
            if (r.TargetFps == targetFps) return r;

            int dist = Math.Abs(r.TargetFps - targetFps);
            if (dist < bestDist || (dist == bestDist && best != null && r.TargetFps < best.TargetFps))
            {
                bestDist = dist;
                best = r;
            }
        }
        return best;
    }

    // The sweep is not guaranteed to be in stage order. Sort a copy with stage 1 anchored at zero cost.
    private static List<CpuBenchmark.MergeSweepPoint> SortedPoints(IReadOnlyList<CpuBenchmark.MergeSweepPoint> sweep)
    {
        var pts = new List<CpuBenchmark.MergeSweepPoint>();
        if (sweep == null) return pts;

        foreach (var p in sweep)
        {
            if (p == null || p.Stages < 1) continue;
            if (p.MergeMsPerFrame < 0) continue;
            pts.Add(p);
        }
        pts.Sort((a, b) => a.Stages.CompareTo(b.Stages));

        // Stage 1 is anchored at zero merge cost when the sweep starts higher, so interpolation
        // from 1 stage begins at free.
        if (pts.Count > 0 && pts[0].Stages > 1)
        {
            pts.Insert(0, new CpuBenchmark.MergeSweepPoint { Stages = 1, Overlap = 0, MergeMsPerFrame = 0 });
        }
        return pts;
    }

    // -------------------------------------------------------------------------
    // Per-stage cost model: the frame budget spread over the work the benchmark packed in,
    // split into a sample share and a rest share by the measured sample/frame ratio, with
    // a floor from the single-worker sample figure and the blend slope for each overlap.
    // -------------------------------------------------------------------------
    internal sealed class StageModel
    {
        public double RestPerLed;          // ms per led per stage outside sampling
        public double SamplePerLed;        // ms per led per stage spent sampling
        public double OneWorkerSamplePerLed; // ms per led a single worker needs to sample
        public double BlendPerLed;         // ms per led for each overlapping sibling
        public int Workers;                // EngineEvaluatorPoolSize captured at benchmark time
        public double BudgetMs;            // frame budget in ms

        public static StageModel For(CpuBenchmark.CpuBenchmarkResult cpu,
                                     CpuBenchmark.TargetFpsResult point, int pixelsPerWorkUnit)
        {
            if (cpu == null || point == null || point.MaxWorkUnits <= 0) return null;
            // Benchmarks without per-pixel sample figures have no model.
            if (!(cpu.SingleWorkerSampleMsPerMillionLeds > 0) || !(point.FrameMsAtMax > 0) || !(point.SampleMsAtMax > 0)) return null;

            double budgetMs = 1000.0 / point.TargetFps;
            double unitPixels = (double)point.MaxWorkUnits * Math.Max(1, pixelsPerWorkUnit);
            // The frame budget per pixel the benchmark packed in, split by the sample share.
            double perLed = budgetMs / unitPixels;
            // Capped at 1, so a sample time above the frame time cannot make the rest share
            // negative.
            double sampleShare = Math.Min(1.0, point.SampleMsAtMax / point.FrameMsAtMax);
            return new StageModel
            {
                BudgetMs              = budgetMs,
                SamplePerLed          = perLed * sampleShare,
                RestPerLed            = perLed * (1.0 - sampleShare),
                OneWorkerSamplePerLed = cpu.SingleWorkerSampleMsPerMillionLeds / 1e6,
                BlendPerLed           = BlendMsPerMillionLeds(cpu.MergeSweep) / 1e6,
                Workers               = Math.Max(1, cpu.EngineEvaluatorPoolSize)
            };
        }

        /// <summary>Cost per led of one stage at the given stage count: the rest path for every
        /// stage, the sampling — at least one single-worker sample per wave of workers — and
        /// the blend for each overlapping sibling.</summary>
        
        public double CostPerStageLed(int stages)
        {
            // Ceiling division: with 8 workers, 9 stages need 2 waves. Sampling can never cost
            // less than one single-worker pass per wave.
            int waves = (stages + Workers - 1) / Workers;
            // The sample cost is whichever is larger, the spread share of the benchmark or the
            // single-worker floor. With few stages on many workers, the floor wins.
            double sample = Math.Max(SamplePerLed * stages, waves * OneWorkerSamplePerLed);
            return RestPerLed * stages + sample + BlendPerLed * (stages - 1);
        }

        public double PixelsPerStage(int stages, double headroom)
            => headroom * BudgetMs / CostPerStageLed(stages);

        public bool OneWorkerBound(int stages)
        {
            var waves = (stages + Workers - 1) / Workers;
            return waves * OneWorkerSamplePerLed > SamplePerLed * stages;
        }
    }
}
