/*
 * Measures how much rendering work this machine can sustain and returns it as a
 * CpuBenchmarkResult. Run builds one ShowWorkload and first times it unpaced at several worker
 * counts to pick a recommended count. It then takes each target frame rate, highest first, and
 * ramps the work units under a PacedShow until frames miss their period. Last, it times stage
 * merging at growing stage counts. One Stopwatch budget and one cancellation token are shared by
 * all phases, so a later phase can be skipped or cut short, leaving its result fields at their
 * defaults. The LimitingPart overloads classify a measured point by which part dominated its worst
 * frame, and WorkerPool runs strip sampling and merge batches on dedicated threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ELM.Model.Rendering;

namespace ELM.Model.Benchmark
{
    public static class CpuBenchmark
    {
        public const int DEFAULT_PIXELS_PER_WORK_UNIT = 4096;
        /// <summary>
        /// Serves three purposes: the fraction of the held unit count used for the soak run, the
        /// headroom reported when a soak is clean, and the ratio LimitingPart compares its stage
        /// estimate against.
        /// </summary>
        public const double SOAK_HEADROOM = 0.8;
        public const double UNMEASURED_HEADROOM = 0.6;
        /// <summary>
        /// Lower clamp for MeasuredHeadroom, so a badly overrunning soak still reports 0.2 rather
        /// than a smaller factor.
        /// </summary>
        public const double MIN_HEADROOM = 0.2;
        /// <summary>
        /// SweepStrips clamps a derived strip count into the range between this value and
        /// MERGE_SWEEP_MAX_STRIPS. A count set explicitly in MergeOverlappingStrips bypasses that
        /// clamp.
        /// </summary>
        public const int MERGE_SWEEP_MIN_STRIPS = 4000;
        public const int MERGE_SWEEP_MAX_STRIPS = 8000;
        /// <summary>
        /// Upper cap on EnginePoolSize. For example, 300 cores gives 256 evaluators, not 299.
        /// </summary>
        private const int MAX_EVALUATORS = 256;
        /// <summary>
        /// The binary refinement stops once the gap between held and failed units is within 3% of
        /// the held count. The gap must also be at least 1 unit.
        /// </summary>
        private const double REFINE_TOLERANCE = 0.03;
        private const int MAX_REFINE_STEPS = 10;
        /// <summary>
        /// Passed as the last argument to PacedShow.Measure during ramp probes. The soak
        /// measurement passes 0 instead.
        /// </summary>
        private const int EARLY_FRAMES = 10;
        public const string LIMIT_SAMPLE = "sample";
        /// <summary>
        /// The LimitingPart overloads return literals equal to LIMIT_WRITE, LIMIT_MERGE,
        /// LIMIT_OUTPUT and LIMIT_STAGE.
        /// </summary>
        public const string LIMIT_WRITE = "write";
        public const string LIMIT_MERGE = "merge";
        public const string LIMIT_OUTPUT = "output";
        public const string LIMIT_STAGE = "stage";

        /// <summary>Names the merge sweep points group under when they carry no blend mode.</summary>
        public static class CompositingModes
        {
            public const string STRIP = "strip";
        }

        public class Options
        {
            /// <summary>
            /// Run drops non-positive and duplicate entries from this array. If nothing remains, it
            /// falls back to 30, 44 and 60.
            /// </summary>
            public int[] TargetFps = new int[] { 30, 44, 60 };
            /// <summary>
            /// When null, the ceiling is ShowWorkload.MaxUnits. A set value is clamped to the range
            /// from 1 to that maximum.
            /// </summary>
            public int? MaxWorkUnitsCeiling;

            public int PixelsPerWorkUnit = DEFAULT_PIXELS_PER_WORK_UNIT;
            public int Stages = 16;
            public int LayersPerStage = 2;
            public bool PreviewOpen = true;
            public bool FeedEffects = true;

            public int WarmupFrames = 8;
            public int MeasureFrames = 30;
            public double SoakSeconds = 4.0;
            /// <summary>
            /// Wall-clock budget in milliseconds, shared by the scaling sweep, every frame-rate
            /// ramp and the merge sweep. Each phase checks it between steps, not mid-measurement,
            /// so a run can overshoot it by one measurement.
            /// </summary>
            public int MaxTotalDurationMs = 4000;
            public int ThreadScalingWorkUnits = 64;

            public int[] MergeStageCounts = new int[] { 2, 4, 8, 16, 32, 48, 64 };
            /// <summary>
            /// RunMergeSweep clamps this into the range (0, 1]; a non-positive value becomes 1. A
            /// stage count of N is merged with round((N-1) * factor) overlay layers.
            /// </summary>
            public double MergeOverlapFactor = 1.0;
            /// <summary>
            /// When zero, the merge sweep strip count is derived from the frame-rate results. When
            /// positive, it is used directly, capped at the workload's maximum strips.
            /// </summary>
            public int MergeOverlappingStrips;
            public int MergeCeilingTargetFps = 60;
        }

        public class TargetFpsResult
        {
            public int TargetFps;
            /// <summary>
            /// The highest unit count whose paced window held cadence, found by doubling and then
            /// bisecting. It is zero when even one unit failed or nothing was measured.
            /// </summary>
            public int MaxWorkUnits;
            /// <summary>
            /// Percentage of the period left after the worst frame at the held count, clamped at 0
            /// when that frame exceeded the period.
            /// </summary>
            public double FreeCpuPercentAtMax;
            public double FrameMsAtMax;
            public double MedianFrameMsAtMax;
            /// <summary>
            /// This and the following per-part timings come from the window's Worst frame, not from
            /// an average.
            /// </summary>
            public double SampleMsAtMax;
            public double MergeMsAtMax;
            public double WriteMsAtMax;
            public double OutputMsAtMax;
            public double ShowMsAtMax;
            public int PeriodMs;
            public int FramesAtMax;
            /// <summary>
            /// Ends as one of the following: "time budget", "cancelled", "error", "missed cadence"
            /// or "reached throughput ceiling". Run may also set "error: " followed by the
            /// exception message when an exception stops the run.
            /// </summary>
            public string StopReason;
            /// <summary>
            /// Zero unless a soak at SOAK_HEADROOM of the held units produced frames. Otherwise, it
            /// is the result of MeasuredHeadroom for that soak.
            /// </summary>
            public double HeadroomFactor;
            public int SoakUnits;
            public int SoakFrames;
            public double SoakWorstFrameMs;
            public int SoakOverruns;
        }

        public class ThreadScalingPoint
        {
            public int Workers;
            /// <summary>
            /// Throughput divided by the one-worker throughput measured first in the same sweep.
            /// </summary>
            public double RelativeThroughput;
            public double WorkUnitsPerSecond;
        }

        public class MergeSweepPoint
        {
            public int Stages;
            public double Overlap;
            public double MergeMsPerFrame;
            public int Strips;
            public long LedsPerLayer;
            public string Mode;
        }

        public class CpuBenchmarkResult
        {
            public int LogicalCores;
            public int EngineEvaluatorPoolSize;
            public List<TargetFpsResult> PerTargetFps = new List<TargetFpsResult>();
            public List<ThreadScalingPoint> ThreadScaling = new List<ThreadScalingPoint>();
            public double ThreadScalingFactor;
            /// <summary>
            /// Starts as the engine pool size and is replaced by PickRecommendedWorkers only if the
            /// scaling sweep produced points.
            /// </summary>
            public int RecommendedWorkers;
            public List<MergeSweepPoint> MergeSweep = new List<MergeSweepPoint>();
            public int MergeCeilingStages;
            public int MergeCeilingTargetFps;
            public double MergeMsPerMillionLeds;
            public int Stages;
            public int LayersPerStage;

            public int DistinctEffects;

            public bool PreviewOpen;

            /// <summary>
            /// Median sample time of the one-worker scaling frames, scaled to one million LEDs.
            /// LimitingPart uses it to estimate the cost of the largest stage.
            /// </summary>
            public double SingleWorkerSampleMsPerMillionLeds;

            public bool UnoptimisedBuild;

            public bool? ObfuscatedBuild;
            public long PeakManagedHeapMb;
            public int Gen2Collections;
            public double RunSeconds;
            public DateTime TimestampUtc;
        }

        /// <summary>
        /// A null options argument runs with all defaults. Exceptions other than
        /// OutOfMemoryException are caught and recorded as stop reasons, so a partial result is
        /// still returned with heap, collection and duration figures.
        /// </summary>
        public static CpuBenchmarkResult Run(Options options, DateTime timestampUtc, CancellationToken cancellationToken)
        {
            if (options == null) options = new Options();

            // ProcessorCount is clamped to at least 1 so that EnginePoolSize and the worker counts
            // never start from zero.
            int cores = Math.Max(1, Environment.ProcessorCount);
            int poolSize = EnginePoolSize(cores);
            CpuBenchmarkResult result = new CpuBenchmarkResult
            {
                LogicalCores = cores,
                EngineEvaluatorPoolSize = poolSize,
                TimestampUtc = timestampUtc,
                RecommendedWorkers = poolSize,
                Stages = Math.Max(1, options.Stages),
                LayersPerStage = Math.Max(0, options.LayersPerStage),
                PreviewOpen = options.PreviewOpen,
                UnoptimisedBuild = !BuildProvenance.IsOptimised,
                ObfuscatedBuild = BuildProvenance.IsObfuscated
            };

            int pixelsPerUnit = Math.Max(1, options.PixelsPerWorkUnit);
            int showCeiling = ShowWorkload.MaxUnits(pixelsPerUnit);
            // Clamps any caller-supplied ceiling into the range [1, showCeiling], so ramps never
            // request more units than the show can build.
            int ceiling = (int)Constants.restrainValue(
                options.MaxWorkUnitsCeiling.GetValueOrDefault(showCeiling),
                1, showCeiling);

            int budgetMs = Math.Max(1, options.MaxTotalDurationMs);

            int gen2Start = GC.CollectionCount(2);
            // runClock includes ShowWorkload setup and feeds RunSeconds. The separate budget
            // stopwatch starts only after setup, so setup time does not consume
            // MaxTotalDurationMs.
            Stopwatch runClock = Stopwatch.StartNew();
            HeapWatch heap = new HeapWatch();
            // The filtered targets keep their input order. The ramp loop sorts them descending
            // itself, and results are reported back in this order.
            int[] targetsAsc = (options.TargetFps ?? Array.Empty<int>()).Where(f => f > 0).Distinct().ToArray();
            if (targetsAsc.Length == 0) targetsAsc = [30, 44, 60];

            Stopwatch budget = new Stopwatch();
            Dictionary<int, TargetFpsResult> byFps = new Dictionary<int, TargetFpsResult>();
            try
            {
                // The show is built once at the highest target rate and the full pool size. The
                // phases below change its fps, worker count and strip count rather than building
                // new shows.
                using (ShowWorkload show = new ShowWorkload(new ShowWorkload.Options
                {
                    Stages = result.Stages,
                    LayersPerStage = result.LayersPerStage,
                    Fps = targetsAsc.Max(),
                    Workers = poolSize,
                    PreviewOpen = options.PreviewOpen,
                    FeedEffects = options.FeedEffects
                }))
                {
                    result.DistinctEffects = show.DistinctEffects;

                    heap.Sample();
                    budget.Start();
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        RunThreadScalingSweep(result, options, show, poolSize, pixelsPerUnit, ceiling, budget, budgetMs, heap, cancellationToken);
                    }

                    int floor = 0;
                    // Runs the highest rate first so its held unit count becomes the starting
                    // probe for lower rates, which have longer periods. For example, if 60 fps
                    // holds 40 units, the 44 fps ramp starts probing at 40 instead of 1.
                    foreach (int fps in targetsAsc.OrderByDescending(f => f))
                    {
                        // A target skipped here gets no row at all, unlike a target whose ramp was
                        // interrupted.
                        if (cancellationToken.IsCancellationRequested || budget.ElapsedMilliseconds >= budgetMs) break;
                        show.Fps = fps;
                        // This placeholder has no stop reason until the ramp replaces it.
                        byFps[fps] = new TargetFpsResult { TargetFps = fps };
                        using (PacedShow pacedShow = new PacedShow(show, fps, null))
                        {
                            pacedShow.Start();
                            TargetFpsResult row = RampForFps(pacedShow, fps, ceiling, floor, pixelsPerUnit,
                                options, budget, budgetMs, heap, cancellationToken);
                            byFps[fps] = row;
                            // The floor only grows, so a lower rate never starts below the best
                            // count held so far.
                            floor = Math.Max(floor, row.MaxWorkUnits);
                        }
                    }
                    foreach (int fps in targetsAsc)
                    {
                        if (byFps.TryGetValue(fps, out TargetFpsResult row)) result.PerTargetFps.Add(row);
                    }

                    if (!cancellationToken.IsCancellationRequested && budget.ElapsedMilliseconds < budgetMs)
                    {
                        // Drops the show to zero strips and runs one frame before its Runner is
                        // handed to the merge sweep.
                        show.RequestStrips(0);
                        show.RunFrame();
                        RunMergeSweep(result, options, show.Runner, budget, budgetMs, heap, cancellationToken);
                    }
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // The rows are copied only if the exception came before the normal copy. Rows
                // already copied keep any stop reason their ramp set, and only empty reasons (such
                // as the placeholder's) are filled with the error text.
                if (result.PerTargetFps.Count == 0)
                {
                    foreach (int fps in targetsAsc)
                    {
                        if (byFps.TryGetValue(fps, out TargetFpsResult row)) result.PerTargetFps.Add(row);
                    }
                }
                foreach (TargetFpsResult pending in result.PerTargetFps)
                {
                    if (string.IsNullOrEmpty(pending.StopReason)) pending.StopReason = "error: " + ex.Message;
                }
            }

            result.PeakManagedHeapMb = heap.PeakMb;
            result.Gen2Collections = GC.CollectionCount(2) - gen2Start;
            result.RunSeconds = runClock.Elapsed.TotalSeconds;

            return result;
        }

        /// <summary>
        /// Refines a "cpu" verdict only. It estimates the sample cost of the largest stage from the
        /// one-worker rate. If that estimate reaches 80% of the point's sample time, the point is
        /// reported as stage-bound. Any other verdict, or a result without a one-worker rate, is
        /// returned unchanged.
        /// </summary>
        public static string LimitingPart(CpuBenchmarkResult result, TargetFpsResult point)
        {
            string stored = LimitingPart(point);
            if (stored != "cpu" || result == null || !(result.SingleWorkerSampleMsPerMillionLeds > 0)) return stored;
            // A non-positive stage count falls back to 16. A single stage is reported as "stage"
            // without any estimate.
            int stages = result.Stages > 0 ? result.Stages : 16;
            if (stages <= 1) return "stage";
            // The strip count is derived with DEFAULT_PIXELS_PER_WORK_UNIT, not the run's
            // PixelsPerWorkUnit. It is then scaled into overlayLeds as a long, so large unit
            // counts do not overflow int.
            long overlayLeds = ShowWorkload.StripsForUnits(point.MaxWorkUnits, DEFAULT_PIXELS_PER_WORK_UNIT) * 170L;
            double measurementNoiseMs = ShowWorkload.LargestStageShare(stages) * overlayLeds / 1e6 * result.SingleWorkerSampleMsPerMillionLeds;
            return measurementNoiseMs >= SOAK_HEADROOM * point.SampleMsAtMax ? "stage" : stored;
        }

        public static string LimitingPart(TargetFpsResult point)
        {
            // Returns an empty string for a point that held no units, because its timings describe
            // no sustained load.
            if (point == null || point.MaxWorkUnits <= 0) return "";
            return LimitingPart(point.SampleMsAtMax, point.MergeMsAtMax, point.WriteMsAtMax, point.OutputMsAtMax);
        }

        public static string LimitingPart(double sampleMs, double mergeMs, double writeMs)
        {
            return LimitingPart(sampleMs, mergeMs, writeMs, 0);
        }

        /// <summary>
        /// Negative part timings count as zero. The verdict is "cpu" when sampling exceeds merge,
        /// write and output combined. Otherwise, the largest of the three parts wins. For example,
        /// sample 10, merge 3, write 2 and output 1 give "cpu". Sample 4 with the same parts gives
        /// "merge". Equal merge and write give "write", and "output" wins only when it is strictly
        /// greater than both.
        /// </summary>
        public static string LimitingPart(double sampleMs, double mergeMs, double writeMs, double outputMs)
        {
            double merge = mergeMs > 0 ? mergeMs : 0;
            double write = writeMs > 0 ? writeMs : 0;
            double output = outputMs > 0 ? outputMs : 0;
            double mergeWrite = merge + write + output;
            if (sampleMs <= 0 && mergeWrite <= 0) return "";
            if (mergeWrite < sampleMs) return "cpu";
            if (output > merge && output > write) return "output";
            return merge > write ? "merge" : "write";
        }

        internal static int EnginePoolSize(int cores)
        {
            // Leaves one core for the calling thread. For example, 8 cores give 7 evaluators. A
            // single core still gives 1, because cores - 1 = 0 is clamped up.
            return (int)Constants.restrainValue(cores - 1, 1, MAX_EVALUATORS);
        }

        /// <summary>
        /// Returns SOAK_HEADROOM only when the soak had no overruns, no skipped lane frames and no
        /// frame longer than the period. Otherwise, it scales SOAK_HEADROOM by period over worst
        /// frame, capped at 0.9 and floored at MIN_HEADROOM. For example, a 20 ms period with a 25
        /// ms worst frame gives 0.8 * 0.8 = 0.64, and a 100 ms worst frame would give 0.16, raised
        /// to 0.2.
        /// </summary>
        public static double MeasuredHeadroom(int periodMs, int frames, double worstMs, int overruns, long laneFramesSkipped)
        {
            if (frames <= 0 || periodMs <= 0) return 0;
            if (overruns == 0 && laneFramesSkipped == 0 && worstMs <= periodMs)
            {
                return SOAK_HEADROOM;
            }
            // A non-positive worst frame with overruns present uses the 0.9 cap, giving 0.72.
            double stretch = worstMs > 0 ? Math.Min(0.9, periodMs / worstMs) : 0.9;
            return Math.Max(MIN_HEADROOM, SOAK_HEADROOM * stretch);
        }

        /// <summary>
        /// Finds the largest unit count that holds cadence at this rate in three phases. It doubles
        /// from lowerBound until a failure, or halves until a success, then bisects the bracket,
        /// then soaks at 80% of the result. The returned row's timings come from the last window
        /// that held.
        /// </summary>
        private static TargetFpsResult RampForFps(PacedShow show, int fps, int ceiling, int lowerBound,
            int pixelsPerUnit, Options options, Stopwatch budget, int budgetMs, HeapWatch heap,
            CancellationToken cancellationToken)
        {
            int periodMs = show.PeriodMs;
            TargetFpsResult best = new TargetFpsResult
            {
                TargetFps = fps,
                PeriodMs = periodMs,
                StopReason = "time budget"
            };

            // Probing starts at the count carried over from a higher rate, clamped to the ceiling,
            // so lower rates skip the doublings already proven.
            int probeUnits = (int)Constants.restrainValue(lowerBound > 0 ? lowerBound : 1, 1, ceiling);
            int floor = 0;
            int firstFailure = 0;
            PacedShow.Window atMax = null;
            while (true)
            {
                if (cancellationToken.IsCancellationRequested) { best.StopReason = "cancelled"; break; }
                if (budget.ElapsedMilliseconds >= budgetMs) { best.StopReason = "time budget"; break; }

                PacedShow.Window w = MeasureUnits(show, probeUnits, pixelsPerUnit, options, heap, cancellationToken);
                if (w == null) { best.StopReason = cancellationToken.IsCancellationRequested ? "cancelled" : "error"; break; }

                if (w.Held)
                {
                    floor = probeUnits;
                    atMax = w;
                    // A success after a failure means the halving phase has found a bracket, so
                    // the search moves on to bisection.
                    if (firstFailure > 0) break;
                    if (probeUnits >= ceiling) { best.StopReason = "reached throughput ceiling"; break; }
                    // Doubles the probe, but at least by one and never past the ceiling. For
                    // example, 1 goes to 2, 2 to 4, and 4 to 8. With a ceiling of 6, 4 goes to 6.
                    probeUnits = Math.Min(ceiling, Math.Max(probeUnits + 1, probeUnits * 2));
                }
                else
                {
                    firstFailure = probeUnits;
                    best.StopReason = "missed cadence";
                    // Stops once a held count exists below this failure, or when even 1 unit
                    // failed. The latter leaves floor at 0 and MaxWorkUnits at zero.
                    if (floor > 0 || probeUnits <= 1) break;
                    probeUnits = Math.Max(1, probeUnits / 2);
                }
            }

            int refineSteps = 0;
            // Bisects while the gap exceeds the tolerance, for at most 10 steps. For example,
            // floor 20 and failure 40 give a tolerance of max(1, 0) = 1, so the next probe is 30.
            // With floor 100 and failure 200, the search stops once the gap is 3 or less.
            while (firstFailure > 0 && floor > 0
                   && firstFailure - floor > Math.Max(1, (int)(floor * REFINE_TOLERANCE))
                   && refineSteps < MAX_REFINE_STEPS)
            {
                if (cancellationToken.IsCancellationRequested) { best.StopReason = "cancelled"; break; }
                if (budget.ElapsedMilliseconds >= budgetMs) { best.StopReason = "time budget"; break; }
                refineSteps++;
                int mid = floor + (firstFailure - floor) / 2;
                PacedShow.Window w = MeasureUnits(show, mid, pixelsPerUnit, options, heap, cancellationToken);
                if (w == null) break;
                if (w.Held) { floor = mid; atMax = w; } else { firstFailure = mid; }
            }

            best.MaxWorkUnits = floor;
            if (atMax != null)
            {
                best.FrameMsAtMax = atMax.MaxMs;
                best.MedianFrameMsAtMax = atMax.MedianMs;
                best.FramesAtMax = atMax.Frames;
                // The free percentage is measured against the worst frame, not the median, and is
                // clamped at 0 when that frame exceeded the period.
                best.FreeCpuPercentAtMax = Math.Max(0, (periodMs - atMax.MaxMs) / periodMs * 100.0);
                best.SampleMsAtMax = atMax.Worst.SampleMs;
                best.MergeMsAtMax = atMax.Worst.MergeMs;
                best.WriteMsAtMax = atMax.Worst.WriteMs;
                best.OutputMsAtMax = atMax.Worst.OutputMs;
                best.ShowMsAtMax = atMax.Worst.ShowMs;
            }

            if (floor > 0 && options.SoakSeconds > 0
                && !cancellationToken.IsCancellationRequested && budget.ElapsedMilliseconds < budgetMs)
            {
                // The soak runs below the held maximum. For example, floor 50 gives 40 units, and
                // floor 1 gives floor(0.8) = 0, which is raised to 1.
                int soakUnits = Math.Max(1, (int)Math.Floor(floor * SOAK_HEADROOM));
                // At least MeasureFrames frames, or enough frames to cover SoakSeconds. For
                // example, 60 fps for 4 s gives 240 frames.
                int soakFrames = Math.Max(options.MeasureFrames,
                    (int)Math.Ceiling(fps * options.SoakSeconds));
                if (show.Resize(ShowWorkload.StripsForUnits(soakUnits, pixelsPerUnit),
                                options.WarmupFrames, cancellationToken))
                {
                    heap.Sample();
                    PacedShow.Window soak = show.Measure(soakFrames, cancellationToken, 0);
                    if (soak != null && soak.Frames > 0)
                    {
                        best.SoakUnits = soakUnits;
                        best.SoakFrames = soak.Frames;
                        best.SoakWorstFrameMs = soak.MaxMs;
                        best.SoakOverruns = soak.Overruns;
                        best.HeadroomFactor = MeasuredHeadroom(periodMs, soak.Frames, soak.MaxMs,
                            soak.Overruns, soak.LaneFramesSkipped);
                    }
                }
            }

            return best;
        }

        private static PacedShow.Window MeasureUnits(PacedShow show, int units, int pixelsPerUnit,
            Options options, HeapWatch heap, CancellationToken cancellationToken)
        {
            // Warmup is at least two frames even if WarmupFrames is smaller. A failed resize
            // returns null, which the ramp treats as cancellation or error.
            if (!show.Resize(ShowWorkload.StripsForUnits(units, pixelsPerUnit), Math.Max(2, options.WarmupFrames), cancellationToken))
                return null;
            heap.Sample();
            int frames = Math.Max(1, options.MeasureFrames);
            PacedShow.Window w = show.Measure(frames, cancellationToken, EARLY_FRAMES);
            // A miss whose median frame used at most half the period is measured once more, and
            // the second window replaces the first. For example, with a 16 ms period and a 6 ms
            // median, the probe is retried.
            if (w != null && !w.Held && w.MedianMs <= 0.5 * show.PeriodMs)
            {
                w = show.Measure(frames, cancellationToken, EARLY_FRAMES);
            }
            return w;
        }

        /// <summary>
        /// Times unpaced frames at a fixed unit count for an increasing set of worker counts. It
        /// records throughput relative to one worker, then restores the full pool. Because the set
        /// is sorted, one worker always runs first and sets the baseline.
        /// </summary>
        private static void RunThreadScalingSweep(CpuBenchmarkResult result, Options options, ShowWorkload show, int maxWorkers, int pixelsPerUnit, int ceiling, Stopwatch budget, int budgetMs, HeapWatch heap, CancellationToken cancellationToken)
        {
            // Uses at least one unit per worker, unless the ceiling is lower.
            int units = Math.Min(ceiling, Math.Max(maxWorkers, options.ThreadScalingWorkUnits));
            show.RequestStrips(ShowWorkload.StripsForUnits(units, pixelsPerUnit));

            SortedSet<int> counts = new SortedSet<int> { 1 };
            if (maxWorkers >= 2) counts.Add(2);
            // For example, 7 workers give the counts {1, 2, 3, 7}, 3 workers give {1, 2, 3}, and 1
            // worker gives {1}.
            if (maxWorkers >= 4) counts.Add(maxWorkers / 2);
            counts.Add(maxWorkers);

            double baseline = 0;
            foreach (int workers in counts)
            {
                if (cancellationToken.IsCancellationRequested) break;
                if (budget.ElapsedMilliseconds >= budgetMs) break;
                show.UseWorkers(workers);
                ShowWorkload.FrameTiming timing = MeasureUnpaced(show, cancellationToken);
                heap.Sample();
                // A zero total means cancellation during warmup, or no timed frames, so the sweep
                // stops rather than dividing by zero.
                if (timing.TotalMs <= 0) break;
                // For example, 64 units in a 20 ms frame give 3200 units per second.
                double throughput = units / (timing.TotalMs / 1000.0);
                if (workers == 1)
                {
                    baseline = throughput;
                    if (show.Leds > 0) result.SingleWorkerSampleMsPerMillionLeds = timing.SampleMs / (show.Leds / 1e6);
                }
                result.ThreadScaling.Add(new ThreadScalingPoint
                {
                    Workers = workers,
                    WorkUnitsPerSecond = throughput,
                    RelativeThroughput = baseline > 0 ? throughput / baseline : 1
                });
            }

            show.UseWorkers(maxWorkers);
            if (result.ThreadScaling.Count > 0)
            {
                // The factor is the relative throughput of the last point measured. That is the
                // full pool only if the sweep was not cut short.
                result.ThreadScalingFactor = result.ThreadScaling[result.ThreadScaling.Count - 1].RelativeThroughput;
                result.RecommendedWorkers = PickRecommendedWorkers(result.ThreadScaling, maxWorkers);
            }
        }

        private static ShowWorkload.FrameTiming MeasureUnpaced(ShowWorkload show, CancellationToken cancellationToken)
        {
            // Returns the median of up to five timed frames after two warmup frames. Cancellation
            // during warmup returns a zeroed timing. Cancellation later takes the median of the
            // frames already run.
            const int warmup = 2;
            const int frames = 5;
            for (int i = 0; i < warmup; i++)
            {
                if (cancellationToken.IsCancellationRequested) return default;
                // A frame that resized the show triggers a full collection and finalizer wait, so
                // the resize's garbage is collected before the timed frames start.
                if (show.RunFrame().Resized)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            List<double> totals = new List<double>(frames);
            List<double> samples = new List<double>(frames);
            for (int i = 0; i < frames; i++)
            {
                if (cancellationToken.IsCancellationRequested) break;
                ShowWorkload.FrameTiming t = show.RunFrame();
                totals.Add(t.TotalMs);
                samples.Add(t.SampleMs);
            }
            return new ShowWorkload.FrameTiming { TotalMs = Median(totals), SampleMs = Median(samples) };
        }

        /// <summary>
        /// Walks the curve in sweep order and moves to the next worker count only if it beats the
        /// current choice by at least 5%. It stops at the first step that does not. For example,
        /// 1000, then 1900, then 1950 units per second picks the second point, since 1950 is only
        /// 2.6% more, even if a later point is faster.
        /// </summary>
        private static int PickRecommendedWorkers(List<ThreadScalingPoint> curve, int maxWorkers)
        {
            const double TIE_BAND = 0.05;
            if (curve == null || curve.Count == 0) return maxWorkers;
            int chosenWorkers = curve[0].Workers;
            double chosenThroughput = curve[0].WorkUnitsPerSecond;
            for (int i = 1; i < curve.Count; i++)
            {
                double throughput = curve[i].WorkUnitsPerSecond;
                // A zero chosen throughput gives a gain of zero, which ends the walk at the
                // current choice.
                double gain = chosenThroughput > 0 ? (throughput - chosenThroughput) / chosenThroughput : 0;
                if (gain < TIE_BAND) break;
                chosenWorkers = curve[i].Workers;
                chosenThroughput = throughput;
            }
            return chosenWorkers;
        }

        /// <summary>
        /// The stage-count sweep uses intensityCrossFade only. The remaining modes are each timed
        /// once at the first stage count that had overlays.
        /// </summary>
        internal static readonly StageMerger.EMergeMode[] MERGE_SWEEP_MODES =
        {
            StageMerger.EMergeMode.intensityCrossFade,
            StageMerger.EMergeMode.add,
            StageMerger.EMergeMode.multiply,
            StageMerger.EMergeMode.screen,
            StageMerger.EMergeMode.overlay,
            StageMerger.EMergeMode.difference,
            StageMerger.EMergeMode.lighten,
        };

        /// <summary>
        /// Times merging of overlapping strip layers on a separate StripWorkload for each stage
        /// count, stopping after the first count whose merge time exceeds the frame period. It then
        /// times the other blend modes at the first stage count with overlays. Finally, it derives
        /// the per-million-LED rate and the ceiling stage count from the collected points.
        /// </summary>
        private static void RunMergeSweep(CpuBenchmarkResult result, Options options, IStageWorkRunner runner, Stopwatch budget, int budgetMs, HeapWatch heap, CancellationToken cancellationToken)
        {
            double overlapFactor = options.MergeOverlapFactor;
            if (overlapFactor <= 0) overlapFactor = 1;
            if (overlapFactor > 1) overlapFactor = 1;
            int ceilingFps = options.MergeCeilingTargetFps > 0 ? options.MergeCeilingTargetFps : 60;
            result.MergeCeilingTargetFps = ceilingFps;
            // The limit is the longest period among the ceiling rate and every positive target.
            // For example, a ceiling of 60 with a 30 fps target gives 33.3 ms, not 16.7 ms.
            double framePeriodMs = 1000.0 / ceilingFps;
            if (options.TargetFps != null)
            {
                foreach (int f in options.TargetFps)
                {
                    if (f > 0) framePeriodMs = Math.Max(framePeriodMs, 1000.0 / f);
                }
            }

            int pixelsPerUnit = Math.Max(1, options.PixelsPerWorkUnit);
            int strips = SweepStrips(result, options, pixelsPerUnit);
            StripWorkload workload = new StripWorkload(pixelsPerUnit, 1, seed: 9113);
            int perUnit = StripWorkload.StripsPerUnit(pixelsPerUnit);
            // Builds enough units to cover the strips, rounding up. For example, 4000 strips at 64
            // per unit gives 63 units, capped at the workload maximum. The strip count is then
            // reread from the workload, because it may differ from the request.
            workload.EnsureUnits(Math.Min(StripWorkload.MaxUnits(pixelsPerUnit), (strips + perUnit - 1) / perUnit));
            workload.EnsureOverlays(strips);
            strips = workload.OverlayStrips;
            long ledsPerLayer = workload.LedsInStrips(strips);

            heap.Sample();
            int[] stageCounts = (options.MergeStageCounts != null && options.MergeStageCounts.Length > 0)
                ? options.MergeStageCounts
                : new int[] { 2, 4, 8, 16, 32, 48, 64 };

            int firstOverBudget = 0;
            foreach (int stages in stageCounts)
            {
                if (cancellationToken.IsCancellationRequested) break;
                if (budget.ElapsedMilliseconds >= budgetMs) break;
                if (stages < 1) continue;
                // Overlays are round((stages - 1) * factor) with .NET's default
                // round-half-to-even. For example, with factor 0.5, 8 stages give round(3.5) = 4,
                // and 2 stages give round(0.5) = 0.
                int overlays = Math.Max(0, (int)Math.Round((stages - 1) * overlapFactor));
                // Records the first stage count with at least one overlay. The other blend modes
                // are measured at that count later.
                if (firstOverBudget == 0 && overlays > 0) firstOverBudget = stages;
                double mergeMs = MeasureMergeMs(workload, strips, overlays, StageMerger.EMergeMode.intensityCrossFade, runner, cancellationToken);
                result.MergeSweep.Add(new MergeSweepPoint
                {
                    Stages = stages,
                    Overlap = overlapFactor,
                    MergeMsPerFrame = mergeMs,
                    Strips = strips,
                    LedsPerLayer = ledsPerLayer,
                    Mode = StageMerger.EMergeMode.intensityCrossFade.ToString()
                });
                // The point that exceeded the period is kept, and then the sweep stops.
                if (mergeMs > framePeriodMs) break;
            }

            if (firstOverBudget > 0)
            {
                // Forces at least one overlay so that each blend mode actually merges something.
                int overlays = Math.Max(1, (int)Math.Round((firstOverBudget - 1) * overlapFactor));
                foreach (StageMerger.EMergeMode mode in MERGE_SWEEP_MODES)
                {
                    if (mode == StageMerger.EMergeMode.intensityCrossFade) continue;
                    if (cancellationToken.IsCancellationRequested) break;
                    if (budget.ElapsedMilliseconds >= budgetMs) break;
                    double mergeMs = MeasureMergeMs(workload, strips, overlays, mode, runner, cancellationToken);
                    result.MergeSweep.Add(new MergeSweepPoint
                    {
                        Stages = firstOverBudget,
                        Overlap = overlapFactor,
                        MergeMsPerFrame = mergeMs,
                        Strips = strips,
                        LedsPerLayer = ledsPerLayer,
                        Mode = mode.ToString()
                    });
                }
            }

            result.MergeMsPerMillionLeds = CapacityTable.BlendMsPerMillionLeds(result.MergeSweep);
            result.MergeCeilingStages = CapacityTable.CeilingStagesFor(result, ceilingFps);

            // Keeps the workload reachable until after the last merge measurement.
            GC.KeepAlive(workload);
        }

        /// <summary>
        /// An explicit MergeOverlappingStrips value is returned as given. Otherwise, the derived
        /// count is clamped into [4000, 8000] and then capped at the workload maximum. For example,
        /// 1200 gives 4000, 20000 gives 8000, and a maximum of 3000 gives 3000.
        /// </summary>
        internal static int SweepStrips(CpuBenchmarkResult result, Options options, int pixelsPerUnit)
        {
            int picked = MergeSweepStrips(result, options, pixelsPerUnit);
            if (options.MergeOverlappingStrips > 0) return picked;
            int maxSweep = Math.Min(StripWorkload.MaxUnits(pixelsPerUnit) * StripWorkload.StripsPerUnit(pixelsPerUnit),
                Math.Max(MERGE_SWEEP_MIN_STRIPS, Math.Min(MERGE_SWEEP_MAX_STRIPS, picked)));
            return maxSweep;
        }

        /// <summary>
        /// Sizes the sweep from the measured row closest to MergeCeilingTargetFps (60 when unset),
        /// skipping rows that held no units. Ties go to the lower rate; for example, with rows at
        /// 44 and 76 against 60, the 44 row is used. With no usable row, one unit's strips are
        /// used.
        /// </summary>
        internal static int MergeSweepStrips(CpuBenchmarkResult result, Options options, int pixelsPerUnit)
        {
            int perUnit = StripWorkload.StripsPerUnit(pixelsPerUnit);
            int maxStrips = StripWorkload.MaxUnits(pixelsPerUnit) * perUnit;

            if (options.MergeOverlappingStrips > 0)
            {
                return Math.Min(options.MergeOverlappingStrips, maxStrips);
            }

            int sampleFps = options.MergeCeilingTargetFps > 0 ? options.MergeCeilingTargetFps : 60;
            TargetFpsResult near = null;
            foreach (TargetFpsResult pt in result.PerTargetFps)
            {
                if (pt == null || pt.MaxWorkUnits <= 0 || pt.TargetFps <= 0) continue;
                int diff = Math.Abs(pt.TargetFps - sampleFps);
                if (near == null
                    || diff < Math.Abs(near.TargetFps - sampleFps)
                    || (diff == Math.Abs(near.TargetFps - sampleFps) && pt.TargetFps < near.TargetFps))
                {
                    near = pt;
                }
            }
            // The product is computed as a long so a large unit count cannot overflow before it is
            // capped at the maximum strips.
            long nearUnits = (near != null ? near.MaxWorkUnits : 1) * (long)perUnit;
            nearUnits = Math.Max(1L, Math.Min(nearUnits, maxStrips));
            return (int)nearUnits;
        }

        /// <summary>
        /// Makes one untimed merge call and then takes the median of up to five timed calls.
        /// Cancellation before the first call returns 0.
        /// </summary>
        private static double MeasureMergeMs(StripWorkload workload, int strips, int overlays, StageMerger.EMergeMode mode, IStageWorkRunner runner, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return 0;
            workload.MergeOverlappingLayers(strips, overlays, runner, mode);
            List<double> ms = new List<double>(5);
            for (int i = 0; i < 5; i++)
            {
                if (cancellationToken.IsCancellationRequested) break;
                ms.Add(workload.MergeOverlappingLayers(strips, overlays, runner, mode));
            }
            return Median(ms);
        }

        /// <summary>
        /// Sorts a copy so the caller's list keeps its order. An even count averages the two middle
        /// values; for example, [3, 1, 2, 5] gives 2.5. An empty or null list gives 0.
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values == null || values.Count == 0) return 0;
            List<double> sorted = new List<double>(values);
            sorted.Sort();
            int mid = sorted.Count / 2;
            return (sorted.Count % 2 == 1) ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
        }

        /// <summary>
        /// Runs per-frame sampling on its own threads, each taking every m_workers-th unit. As an
        /// IStageWorkRunner, it also splits merge batches between those threads and the caller.
        /// m_batch decides which of the two jobs a woken worker does.
        /// </summary>
        internal sealed class WorkerPool : IDisposable, IStageWorkRunner
        {
            private readonly int m_workers;

            private readonly StripWorkload m_workload;

            private readonly Thread[] m_threads;

            private readonly AutoResetEvent[] m_go;

            private readonly CountdownEvent m_done = new CountdownEvent(0);

            private readonly ManualResetEvent m_end = new ManualResetEvent(false);

            /// <summary>
            /// Checked by RunFrame, Run and every worker wakeup, so calls made after Dispose do no
            /// threaded work.
            /// </summary>
            private volatile bool m_ended;

            /// <summary>
            /// Written by the caller before the go events are set and read by workers after they
            /// wake, so each frame's values must be stored before signalling.
            /// </summary>
            private int m_frameUnits;

            private long m_frame;

            private StageWorkBatch m_batch;

            public WorkerPool(int workers, StripWorkload workload)
            {
                m_workers = Math.Max(1, workers);
                m_workload = workload ?? throw new ArgumentNullException("workload");
                m_threads = new Thread[m_workers];
                m_go = new AutoResetEvent[m_workers];
                for (int i = 0; i < m_workers; i++)
                {
                    int idx = i;
                    m_go[i] = new AutoResetEvent(false);
                    // Workers are background threads, so they do not keep the process alive if
                    // Dispose is never called.
                    m_threads[i] = new Thread(delegate () { WorkerLoop(idx); }) { IsBackground = true, Name = "ELM.Bench.Worker" + idx, Priority = ThreadPriority.AboveNormal };
                    m_threads[i].Start();
                }
            }

            /// <summary>
            /// Samples all units across the workers, then merges and writes on the calling thread,
            /// with this pool passed as the runner for batch work. The wait gives up after 5000 ms,
            /// and the merge then proceeds regardless.
            /// </summary>
            public void RunFrame(int units, CancellationToken cancellationToken)
            {
                if (m_ended) return;
                units = Math.Max(0, units);
                m_workload.EnsureUnits(units);
                m_frameUnits = units;
                m_frame++;
                m_done.Reset(m_workers);
                for (int i = 0; i < m_workers; i++) m_go[i].Set();
                m_done.Wait(5000);
                m_workload.MergeAndWrite(units, this);
            }

            /// <summary>
            /// Reports one more than the thread count when there are several threads, because Run
            /// also does a share on the calling thread. A single thread reports 1, and Run then
            /// does all work inline.
            /// </summary>
            public int Workers { get { return m_workers <= 1 ? 1 : m_workers + 1; } }

            public void Run(StageWorkBatch batch)
            {
                // The caller takes one share, so at most Count - 1 helpers are woken. For example,
                // a batch of 1 runs inline, and a batch of 4 on 8 threads wakes 3.
                int helpers = Workers == 1 ? 0 : Math.Min(m_workers, batch.Count - 1);
                if (helpers <= 0 || m_ended) { batch.Work(); return; }
                // m_batch must be set before the go events fire, so woken workers run the batch
                // instead of sampling. It is cleared afterwards so the next RunFrame wakeup
                // samples again.
                m_batch = batch;
                m_done.Reset(helpers);
                for (int i = 0; i < helpers; i++) m_go[i].Set();
                batch.Work();
                m_done.Wait();
                m_batch = null;
            }

            private void WorkerLoop(int idx)
            {
                WaitHandle[] wait = new WaitHandle[] { m_go[idx], m_end };
                while (true)
                {
                    int sig = WaitHandle.WaitAny(wait);
                    // WaitAny reports the lowest signalled index, so a go signal can win over the
                    // end event during disposal. The m_ended check still makes the worker exit.
                    if (sig == 1 || m_ended) { break; }
                    try
                    {
                        StageWorkBatch batch = m_batch;
                        if (batch != null) { batch.Work(); continue; }
                        int units = m_frameUnits;
                        long frame = m_frame;
                        // Interleaves units by worker index. For example, with 3 workers and 8
                        // units, worker 0 samples units 0, 3 and 6, worker 1 samples 1, 4 and 7,
                        // and worker 2 samples 2 and 5.
                        for (int u = idx; u < units; u += m_workers) m_workload.SampleUnit(u, frame);
                    }
                    finally
                    {
                        // Signalling in finally means the countdown still reaches zero if the work
                        // throws. CountdownEvent.Signal throws InvalidOperationException when the
                        // count is already zero, and that case is swallowed.
                        try { m_done.Signal(); } catch (InvalidOperationException) { }
                    }
                }
            }

            /// <summary>
            /// Sets m_ended before waking the threads so each one exits. It waits up to 500 ms per
            /// thread, then disposes the handles, swallowing any exceptions along the way.
            /// </summary>
            public void Dispose()
            {
                m_ended = true;
                try { m_end.Set(); } catch { }
                for (int i = 0; i < m_workers; i++) { try { m_go[i]?.Set(); } catch { } }
                for (int i = 0; i < m_workers; i++) { try { m_threads[i]?.Join(500); } catch { } }
                for (int i = 0; i < m_workers; i++) { try { m_go[i]?.Dispose(); } catch { } }
                try { m_done.Dispose(); } catch { }
                try { m_end.Dispose(); } catch { }
            }
        }

        private sealed class HeapWatch
        {
            private long m_peak;

            public void Sample()
            {
                // Reads the heap size without forcing a collection, so the peak reflects only the
                // moments when Sample was called.
                long h = GC.GetTotalMemory(false);
                if (h > m_peak) m_peak = h;
            }

            /// <summary>
            /// Integer division truncates to whole mebibytes; for example, 1.5 MiB reports as 1.
            /// </summary>
            public long PeakMb { get { return m_peak / (1024 * 1024); } }
        }
    }
}
