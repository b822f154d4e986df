/*
 * Builds a synthetic lighting show and times one engine frame per RunFrame call. The constructor
 * creates the stages and binds each stage and layer to a media slot, plays every source once, and
 * starts the effects feeder thread when it is wanted. Strip fixtures exist only after
 * RequestStrips: the next RunFrame resizes, then evaluates the stages, runs the CPU back end's
 * Evaluate and Write, drives the output, and returns phase averages from EnginePhaseStats. The
 * source list is shared by the frame thread and the feeder thread. The strip request is shared
 * through a volatile field. Dispose stops the feeder before it tears down the back end, the stages
 * and the media.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using ELM.Model.Diagnostics;
using ELM.Model.Media;
using ELM.Model.Media.Anim;
using ELM.Model.Media.GLSL;
using ELM.Model.Output;
using ELM.Model.Rendering;

namespace ELM.Model.Benchmark
{
    // A synthetic show driving the DMX hot path: weighted stages of randomly placed strips,
    // layered effect sources, and output routes to counting sinks. Built-in effects can be fed
    // on a background thread; GLSL sources are played on the frame thread instead.
    internal sealed class ShowWorkload : IDisposable
    {
        /// <summary>
        /// Most options are read once by the constructor. Later changes go through Fps, UseWorkers,
        /// RequestStrips and SetCardSplit.
        /// </summary>
        public sealed class Options
        {
            // One entry per card, in card order. Null means a single ArtNet card nothing
            // listens to.
            public BenchmarkOutputRoute.Card[] Cards;
            // Layer count per stage. Null uses LayersPerStage for every stage.
            public int[] StageLayers;
            // GLSL fragment shader paths to play instead of the built-in effects.
            public IReadOnlyList<string> GlslShaders;
            // How many distinct sources to build; 0 gives every stage and layer its own.
            public int DistinctEffects;
            public int Stages = DEFAULT_STAGES;
            public int LayersPerStage = DEFAULT_LAYERS_PER_STAGE;
            public int StageWidth = STAGE_WIDTH;
            public int StageHeight = STAGE_HEIGHT;
            public int Fps = 30;
            /// <summary>
            /// Leaves one processor for the frame thread when there are several. UseWorkers clamps
            /// the value to 1..256.
            /// </summary>
            public int Workers = Math.Max(1, Environment.ProcessorCount - 1);
            // Read the merged pixels back on every merged frame, as an open preview does.
            public bool PreviewOpen = true;
            // Render the built-in effect sources on a feeder thread at the frame rate.
            public bool FeedEffects = true;
            /// <summary>
            /// Seeds m_rng, which places strip endpoints and shuffles their draw order. The same
            /// seed and the same sequence of strip requests give the same layout.
            /// </summary>
            public int Seed = 9113;
        }

        /// <summary>
        /// 170 RGB LEDs at 8 bits take 510 channels. StripsForUnits rounds up with this value, and
        /// Leds multiplies by it.
        /// </summary>
        public const int LEDS_PER_STRIP = 170;
        private readonly Options m_options;

        // Relative stage sizes; each strip goes to the stage furthest below its weighted share.
        internal static readonly double[] StageWeights = {
            3.0, 0.6, 1.8, 0.9, 1.2, 0.4, 2.2, 1.0,
            0.7, 1.5, 0.5, 1.1, 0.8, 1.4, 0.3, 0.6 };

        /// <summary>
        /// Indexed by a layer counter that runs across all stages, so the modes keep cycling from
        /// one stage into the next. With two layers per stage, stage 0 gets add and screen, and
        /// stage 1 gets multiply and overlay.
        /// </summary>
        internal static readonly StageMerger.EMergeMode[] LayerBlends = {
            StageMerger.EMergeMode.add, StageMerger.EMergeMode.screen, StageMerger.EMergeMode.multiply,
            StageMerger.EMergeMode.overlay, StageMerger.EMergeMode.lighten, StageMerger.EMergeMode.difference,
            StageMerger.EMergeMode.darken, StageMerger.EMergeMode.subtract };
        /// <summary>
        /// Five opacities against eight blend modes, so a blend and opacity pair repeats only every
        /// 40 layers.
        /// </summary>
        internal static readonly double[] LayerOpacities = { 0.8, 0.6, 0.7, 0.9, 0.5 };

        // The built-in effects the sources cycle through.
        internal static readonly AnimationMediaSource.EAnimation[] Effects = {
            AnimationMediaSource.EAnimation.movingRainbow, AnimationMediaSource.EAnimation.colorScroll,
            AnimationMediaSource.EAnimation.circle, AnimationMediaSource.EAnimation.raindrops,
            AnimationMediaSource.EAnimation.hvlines, AnimationMediaSource.EAnimation.rotatingLine,
            AnimationMediaSource.EAnimation.fireworks, AnimationMediaSource.EAnimation.hollowCircle,
            AnimationMediaSource.EAnimation.bouncingSquares, AnimationMediaSource.EAnimation.pie,
            AnimationMediaSource.EAnimation.snake, AnimationMediaSource.EAnimation.rectangle,
            AnimationMediaSource.EAnimation.triangle, AnimationMediaSource.EAnimation.hollowRectangle,
            AnimationMediaSource.EAnimation.plain };

        /// <summary>
        /// Gives the MediaManager a constant rate built from Options.Fps, at least 1. It does not
        /// follow later changes made through the Fps property.
        /// </summary>
        private sealed class FixedRate : FrameRateLimiter
        {
            public FixedRate(int fps) { MaxFrameRate = Math.Max(1, fps); }
            public int MaxFrameRate { get; }
        }

        private readonly object m_mediaLock = new object();
        private readonly MediaManager m_media;
        /// <summary>
        /// One entry per built slot, in slot index order, and filled only while the constructor
        /// runs. The GLSL path plays these on the frame thread; otherwise the feeder thread plays
        /// them.
        /// </summary>
        private readonly List<MediaSource> m_sources = new List<MediaSource>();
        private readonly List<Stage> m_stages = new List<Stage>();
        private readonly double[] m_weights;
        /// <summary>
        /// Per stage, the fixtures dealt to it, in ascending universe order. ensurePool appends to
        /// these lists and nothing removes from them.
        /// </summary>
        private readonly List<StripFixture>[] m_stageFixtures;
        /// <summary>
        /// Running count of strips dealt to each stage, fed to nextStage so dealing continues
        /// across pool growth.
        /// </summary>
        private readonly int[] m_assigned;
        /// <summary>
        /// How many fixtures at the front of each stage's list are currently added to that stage.
        /// </summary>
        private readonly int[] m_inStage;
        private readonly List<StripFixture> m_pool = new List<StripFixture>();
        private readonly Random m_rng;
        // One universe per strip, up to the largest show the ladder measures.
        private readonly OutputManager m_output = new OutputManager(new NetworkAdapterManager(), MAX_STRIPS);
        private readonly StageMerger m_merger = new StageMerger();
        private readonly BenchmarkOutputRoute m_route;
        private readonly SubsystemStatus m_status = new SubsystemStatus();
        private readonly EnginePhaseStats m_phases = new EnginePhaseStats();
        private readonly List<Stage> m_toSample = new List<Stage>();
        /// <summary>
        /// Set by Dispose. It both stops the feeder loop and cuts short its wait between passes.
        /// </summary>
        private readonly ManualResetEvent m_end = new ManualResetEvent(false);
        private readonly List<MediaSlot> m_slots = new List<MediaSlot>();
        private readonly List<string> m_sourceShaders = new List<string>();

        /// <summary>
        /// After construction no strips exist until RequestStrips. The order of steps matters:
        /// slots are created while the stages are built, so m_delivered can only be sized
        /// afterwards. Delivery handlers are attached before the first play so that play is
        /// counted. Stages are evaluated again after every source has played once, and the feeder
        /// starts last.
        /// </summary>
        public ShowWorkload(Options options = null)
        {
            m_options = options ?? new Options();
            int stages = Math.Max(1, m_options.Stages);
            m_glsl = m_options.GlslShaders != null && m_options.GlslShaders.Count > 0;
            m_fps = Math.Max(1, m_options.Fps);
            m_rng = new Random(m_options.Seed);
            m_weights = new double[stages];
            // Weights cycle past the sixteenth stage: stage 16 reuses weight 3.0.
            for (int i = 0; i < stages; i++) m_weights[i] = StageWeights[i % StageWeights.Length];
            m_stageFixtures = new List<StripFixture>[stages];
            for (int i = 0; i < stages; i++) m_stageFixtures[i] = new List<StripFixture>();
            m_assigned = new int[stages];
            m_inStage = new int[stages];
            // EffectLoad.SharedDateTime is passed only when GLSL shaders are played; built-in
            // effects get null.
            m_media = new MediaManager(m_mediaLock, new FixedRate(m_options.Fps),
                m_glsl ? EffectLoad.SharedDateTime : null, null);

            // The default is a single card whose counting sink sends to nowhere.
            var cards = m_options.Cards ?? new[]
            {
                new BenchmarkOutputRoute.Card
                {
                    Key = "bench-card",
                    Label = "Benchmark card",
                    Sender = new BenchmarkOutputRoute.CountingSink(),
                    Destination = BenchmarkOutputRoute.Nowhere,
                }
            };
            m_route = new BenchmarkOutputRoute(m_output.ArtnetOutputServer, cards);
            m_output.UseServerForTests(StripFixture.EDMXUniverseType.ArtNet, m_route);
            // A one-entry split of zero strips while no strip exists. resize replaces it while
            // there is only one card.
            m_route.SetSplit(new int[1]);

            // Zones are numbered across all stages. Each stage takes one zone for its base media,
            // then one per layer. With the defaults that is 16 × (1 + 2) = 48 zones, and 48
            // distinct sources when DistinctEffects is 0.
            int zone = 0, layerIndex = 0;
            for (int st = 0; st < stages; st++)
            {
                var stage = new Stage(m_options.StageWidth, m_options.StageHeight)
                {
                    CrossfadeMs = 0,
                    MergeMode = StageMerger.EMergeMode.overwrite,
                    Opacity = 1.0,
                };
                stage.playMedia(zoneSlot(zone++));
                int layers = layersOf(st);
                for (int j = 0; j < layers; j++, layerIndex++)
                {
                    var layer = stage.addLayerCore();
                    layer.Media = zoneSlot(zone++);
                    layer.BlendMode = LayerBlends[layerIndex % LayerBlends.Length];
                    layer.Opacity = LayerOpacities[layerIndex % LayerOpacities.Length];
                }
                m_layers += layers;
                m_stages.Add(stage);
            }

            // readPreview runs on every merged frame only while this is subscribed.
            if (m_options.PreviewOpen) m_merger.MergedFrameReady += readPreview;
            // A back end must exist before the first stage evaluation and frame.
            UseWorkers(m_options.Workers);
            foreach (var stage in m_stages) stage.evaluateMediaNeeded(0, 1.0);

            // One counter per source. Only the GLSL path wires them up; with built-in effects they
            // stay zero.
            m_delivered = new long[m_sources.Count];
            if (m_glsl)
            {
                for (int i = 0; i < m_sources.Count; i++)
                {
                    // A per-iteration copy: the lambda would otherwise capture the single loop
                    // variable and end up using m_sources.Count as the index.
                    int index = i;
                    // A slot may hold no source or a source with no output; those get no counter
                    // handler.
                    var output = m_sources[i]?.Output;
                    if (output != null)
                        output.DataChange += _ => Interlocked.Increment(ref m_delivered[index]);
                }
            }
            // Every source plays once before the second evaluation, so stages see a first frame
            // before RunFrame.
            renderEffectsOnce();
            foreach (var stage in m_stages) stage.evaluateMediaNeeded(0, 1.0);
            // A feeder is started only for built-in effects. GLSL sources are played inside
            // RunFrame.
            if (m_options.FeedEffects && !m_glsl)
            {
                m_feeder = new Thread(feedEffects)
                {
                    IsBackground = true,
                    Name = "ShowWorkload effects",
                    Priority = ThreadPriority.Normal,
                };
                m_feeder.Start();
            }
        }

        // Zones that reuse an existing slot once DistinctEffects slots have been built.
        public int SharedZones { get; private set; }

        /// <summary>
        /// Fresh slots are built until DistinctEffects exist; later zones wrap over the built
        /// slots. With DistinctEffects 5, zones 0–4 get slots 0–4, zone 5 reuses slot (5−5)%5 = 0,
        /// and zone 12 reuses slot 2.
        /// </summary>
        private MediaSlot zoneSlot(int zone)
        {
            var distinct = m_options.DistinctEffects;
            if (distinct <= 0 || m_slots.Count < distinct)
            {
                var fresh = effectSlot(m_slots.Count);
                m_slots.Add(fresh);
                return fresh;
            }
            SharedZones++;
            return m_slots[(zone - distinct) % m_slots.Count];
        }

        /// <summary>
        /// The slot index equals the number of slots built so far. Shaders or effects cycle by that
        /// index, and each source is appended to m_sources in the same order.
        /// </summary>
        private MediaSlot effectSlot(int index)
        {
            var slot = m_media.getSlot(index);
            if (m_glsl)
            {
                var shader = m_options.GlslShaders[index % m_options.GlslShaders.Count];
                slot.setSourceFromPath(GLSLMediaSource.create(shader, false), "bench-" + shader, null,
                    MediaSlot.ESourceChangeReason.errorRetry);
                m_sourceShaders.Add(shader);
            }
            else
            {
                var animation = Effects[index % Effects.Length];
                slot.setSourceFromPath(AnimationMediaSource.create(animation), "bench-" + animation,
                    null, MediaSlot.ESourceChangeReason.errorRetry);
            }
            m_sources.Add(slot.Source);
            return slot;
        }

        private ELM.Model.Rendering.CpuRenderBackend m_backend;
        private int m_workers;
        private int m_strips;
        private int m_requestedStrips;
        private long m_timeMs;
        /// <summary>
        /// Read by the feeder thread each pass, while the Fps setter may change it between frames.
        /// </summary>
        private volatile int m_fps;
        /// <summary>
        /// Integer division: 30 fps gives 33 ms, so the show clock advances 990 ms per 30 frames.
        /// Rates above 1000 clamp to 1 ms.
        /// </summary>
        private int m_frameMs => Math.Max(1, 1000 / m_fps);
        private Thread m_feeder;
        private long m_effectFrames;
        private long m_effectErrors;
        private long[] m_delivered;
        private readonly bool m_glsl;

        // One layer count per stage, from StageLayers, falling back to LayersPerStage.
        private int layersOf(int stage)
        {
            // StageLayers cycles over the stages. With {3, 1} and four stages the counts are 3, 1,
            // 3, 1. Negative entries become 0.
            var layers = m_options.StageLayers;
            return layers == null || layers.Length == 0
                ? Math.Max(0, m_options.LayersPerStage)
                : Math.Max(0, layers[stage % layers.Length]);
        }

        public int Stages => m_stages.Count;
        // The average; per-stage counts differ.
        public int LayersPerStage => m_stages.Count > 0 ? m_layers / m_stages.Count : 0;
        public int Layers => m_layers;
        public bool PlaysGlslEffects => m_glsl;

        /// <summary>
        /// Counts sources built, which is fewer than the zones when DistinctEffects shares slots.
        /// </summary>
        public int DistinctEffects => m_sources.Count;

        public int Strips => m_strips;
        public long Leds => (long)m_strips * LEDS_PER_STRIP;
        public int Workers => m_workers;

        // The frame rate the workload advances its clock and feeds effects at.
        public int Fps
        {
            get => m_fps;
            set => m_fps = Math.Max(1, value);
        }

        // A strip of 170 RGB LEDs fills one 510-byte universe.
        public const int MAX_STRIPS = 32768;
        public const int DEFAULT_STAGES = 16;
        public const int DEFAULT_LAYERS_PER_STAGE = 2;
        public const int STAGE_WIDTH = 800;
        public const int STAGE_HEIGHT = 600;

        /// <summary>
        /// Rounds up to whole strips and caps the result at MAX_STRIPS. For example, 1000 units × 3
        /// gives 3000, and (3000 + 169) / 170 = 18 strips.
        /// </summary>
        public static int StripsForUnits(int units, int showUniverses)
        {
            long leds = (long)Math.Max(0, units) * Math.Max(1, showUniverses);
            return (int)Math.Min(MAX_STRIPS, (leds + LEDS_PER_STRIP - 1) / LEDS_PER_STRIP);
        }

        // The most units StripsForUnits can place before MAX_STRIPS caps it.
        public static int MaxUnits(int showUniverses)
            => (int)Math.Max(1L, 32768L * LEDS_PER_STRIP / Math.Max(1, showUniverses));

        // How strips are dealt to stages: each strip goes to the stage furthest below its share.
        public static int[] StageStripCounts(int strips, int stages = DEFAULT_STAGES)
        {
            // Deals exactly as ensurePool does, without randomness. Because fixtures are dealt in
            // universe order, these counts match how many strips each stage of a workload with
            // this many stages holds at this strip count.
            stages = Math.Max(1, stages);
            var weights = new double[stages];
            for (int i = 0; i < stages; i++) weights[i] = StageWeights[i % StageWeights.Length];
            var assigned = new int[stages];
            for (int i = 0; i < Math.Max(0, strips); i++) assigned[nextStage(assigned, weights)]++;
            return assigned;
        }

        /// <summary>
        /// For the default 16 stages the weights total 18.0 and the largest is 3.0, so the share is
        /// 1/6.
        /// </summary>
        public static double LargestStageShare(int stages = DEFAULT_STAGES)
        {
            stages = Math.Max(1, stages);
            double total = 0, largest = 0;
            for (int i = 0; i < stages; i++)
            {
                double w = StageWeights[i % StageWeights.Length];
                total += w;
                if (w > largest) largest = w;
            }
            return largest / total;
        }

        /// <summary>
        /// Picks the stage whose count after one more strip, divided by its weight, is smallest; a
        /// tie goes to the lowest index. The first strip goes to stage 0 (1/3.0), the second to
        /// stage 6 (1/2.2 ≈ 0.45 beats 2/3.0 and 1/1.8), and the third to stage 2 (0.56).
        /// </summary>
        private static int nextStage(int[] assigned, double[] weights)
        {
            int pick = 0;
            double least = double.MaxValue;
            for (int i = 0; i < assigned.Length; i++)
            {
                double deficit = (assigned[i] + 1) / weights[i];
                if (deficit < least) { least = deficit; pick = i; }
            }
            return pick;
        }

        // Changes the strip count; the next frame applies it.
        public void RequestStrips(int strips)
            => Volatile.Write(ref m_requestedStrips, Math.Max(0, Math.Min(MAX_STRIPS, strips)));

        /// <summary>
        /// Runs on the frame thread. A stage's active fixtures are the front of its list with
        /// universes below the strip count: growing adds the range from have to want, shrinking
        /// deletes the tail. Deleted fixtures stay pooled for later growth. With several cards the
        /// split is left to SetCardSplit.
        /// </summary>
        private void resize(int strips)
        {
            if (strips == m_strips) return;
            ensurePool(strips);
            for (int st = 0; st < m_stages.Count; st++)
            {
                var all = m_stageFixtures[st];
                int want = 0;
                while (want < all.Count && all[want].DMXStartUniverse < strips) want++;
                int have = m_inStage[st];
                if (want > have) m_stages[st].addFixtures(all.GetRange(have, want - have), false);
                else if (want < have) m_stages[st].deleteFixtures(all.GetRange(want, have - want));
                m_inStage[st] = want;
            }
            m_strips = strips;
            if (m_route.CardCount == 1) m_route.SetSplit(new[] { strips });
        }

        public void SetCardSplit(int[] strips) => m_route.SetSplit(strips);

        /// <summary>
        /// Only grows the pool. The shuffle changes only the order in which new fixtures draw their
        /// random endpoints. made is indexed by universe, so new fixtures are still dealt and
        /// listed in ascending universe order.
        /// </summary>
        private void ensurePool(int strips)
        {
            int old = m_pool.Count;
            if (strips <= old) return;
            var ids = new int[strips - old];
            for (int i = 0; i < ids.Length; i++) ids[i] = old + i;
            for (int i = ids.Length - 1; i > 0; i--)
            {
                int j = m_rng.Next(i + 1);
                (ids[i], ids[j]) = (ids[j], ids[i]);
            }
            var made = new StripFixture[ids.Length];
            foreach (int u in ids) made[u - old] = newFixture(u);
            for (int i = 0; i < ids.Length; i++)
            {
                int st = nextStage(m_assigned, m_weights);
                m_assigned[st]++;
                m_pool.Add(made[i]);
                m_stageFixtures[st].Add(made[i]);
            }
        }

        /// <summary>
        /// Each strip starts at address 0 of its own universe. Its two endpoints are random
        /// whole-pixel points inside the stage, and they may coincide.
        /// </summary>
        private StripFixture newFixture(int universe)
        {
            var config = new DMXPatcher.Config();
            config.ledType = StripFixture.ELEDType.RGB;
            config.bitDepth = StripFixture.EBitDepth.Bit8;
            config.nbLeds = LEDS_PER_STRIP;
            config.startUniverse = universe;
            config.startAddress = 0;
            config.addressOffset = 1;
            config.startAddressInNextUniverse = 0;
            config.breakUniverseAfter = 0;
            int w = m_options.StageWidth, h = m_options.StageHeight;
            var a = new System.Windows.Point(m_rng.Next(w), m_rng.Next(h));
            var b = new System.Windows.Point(m_rng.Next(w), m_rng.Next(h));
            return new StripFixture(config, StripFixture.EDMXUniverseType.ArtNet,
                new List<System.Windows.Point> { a, b }, StripGeometry.EStripType.line, false);
        }

        /// <summary>
        /// Asking for the current count with a back end already running does nothing. Otherwise the
        /// old back end is disposed before a new one starts and becomes the output's work runner.
        /// </summary>
        public void UseWorkers(int workers)
        {
            workers = (int)Constants.restrainValue(workers, 1, 256);
            if (m_backend != null && workers == m_workers) return;
            m_backend?.Dispose();
            m_backend = new CpuRenderBackend(m_output, m_status, workers);
            m_backend.Start();
            m_output.OutputWorkRunner = m_backend;
            m_workers = workers;
        }

        public IStageWorkRunner Runner => m_backend;

        internal bool AwaitsEffectHost => false;

        public struct FrameTiming
        {
            // Wall clock of the whole frame.
            public double TotalMs;
            // Show evaluation plus the media phase.
            public double ShowMs;
            public double SampleMs;
            public double MergeMs;
            public double WriteMs;
            // The back end's Gate phase plus its Output phase.
            public double OutputMs;
            public bool Resized;
        }

        /// <summary>
        /// Frame time comes from m_timeMs, which advances one frame period per call whatever the
        /// wall time. The returned values are the snapshot's averages, not this frame's raw marks.
        /// </summary>
        public FrameTiming RunFrame()
        {
            // Read once, so a request made during the frame applies on the next one.
            int want = Volatile.Read(ref m_requestedStrips);
            bool resized = want != m_strips;
            if (resized) resize(want);
            // One timed frame, marked phase by phase.
            long now = Stopwatch.GetTimestamp();
            m_phases.BeginFrame(now);
            m_merger.beforeEvaluate();
            m_toSample.Clear();
            for (int i = 0; i < m_stages.Count; i++)
            {
                var stage = m_stages[i];
                stage.evaluateMediaNeeded(m_timeMs, 1.0);
                // Only stages that report strips needing evaluation are passed to the back end.
                if (stage.evaluateNeedToEvaluateStrips(m_merger, m_output)) m_toSample.Add(stage);
            }
            long t = Stopwatch.GetTimestamp();
            m_phases.Mark(EnginePhase.Show, t);
            // Without GLSL the Media mark reuses the Show timestamp, so that phase is near zero;
            // built-in effects play on the feeder thread, outside these timings.
            if (m_glsl)
            {
                // GLSL sources are played on the frame thread, every source every frame.
                for (int i = 0; i < m_sources.Count; i++)
                {
                    try { m_sources[i].play(); }
                    catch (Exception) { Interlocked.Increment(ref m_effectErrors); }
                }
                t = Stopwatch.GetTimestamp();
            }
            m_phases.Mark(EnginePhase.Media, t);
            // m_phases is passed in. RunFrame never marks Sample or Merge, so those averages come
            // only from marks made during this call.
            m_backend.Evaluate(m_toSample, m_merger, m_phases, 1f);
            // Output buffers are prepared before the back end writes merged pixels into them.
            m_output.beforeUpdatingDMXBuffers();
            m_backend.Write(m_merger, m_output, 1f);
            t = Stopwatch.GetTimestamp();
            m_phases.Mark(EnginePhase.Write, t);
            // No gate here, so the gate phase is marked empty.
            m_phases.Mark(EnginePhase.Gate, t);
            // Uses the current Fps, which may differ from the rate the media manager was built
            // with.
            m_output.evaluate(true, Fps);
            long end = Stopwatch.GetTimestamp();
            m_phases.Mark(EnginePhase.Output, end);
            m_phases.EndFrame(end);
            var snapshot = m_phases.TakeSnapshot();
            // Advanced after timing, so the next frame's media evaluates one period later.
            m_timeMs += m_frameMs;
            return new FrameTiming
            {
                TotalMs = snapshot.AvgTotalMs,
                ShowMs = snapshot.AvgMs(EnginePhase.Show) + snapshot.AvgMs(EnginePhase.Media),
                SampleMs = snapshot.AvgMs(EnginePhase.Sample),
                MergeMs = snapshot.AvgMs(EnginePhase.Merge),
                WriteMs = snapshot.AvgMs(EnginePhase.Write),
                // Gate and Output are separate phases; the sum is the output cost.
                OutputMs = snapshot.AvgMs(EnginePhase.Gate) + snapshot.AvgMs(EnginePhase.Output),
                Resized = resized,
            };
        }

        internal IReadOnlyList<ELM.Model.Output.Transport.CardStats> TransportStats()
            => m_output.TransportStats();

        // Frames a transport skipped or failed to send, across every card.
        public long FramesSkipped
        {
            get
            {
                long n = 0;
                // Skipped frames and send failures are added together for each card.
                foreach (var c in m_output.TransportStats()) n += c.FramesSkipped + c.SendFailures;
                return n;
            }
        }

        public long EffectFrames => Interlocked.Read(ref m_effectFrames);

        // Output frames each GLSL source has delivered, in source order.
        public long[] EffectDelivered()
        {
            // Returns all zeros for built-in effects, since only GLSL outputs increment these
            // counters.
            var d = new long[m_delivered?.Length ?? 0];
            for (int i = 0; i < d.Length; i++) d[i] = Interlocked.Read(ref m_delivered[i]);
            return d;
        }

        // The first source that reported an error, for the report.
        public string FirstEffectProblem()
        {
            foreach (var source in m_sources)
            {
                // Reports the title, plus the exception type and message when there is one.
                var error = source?.Status?.Error;
                if (error != null)
                    return error.Title + (error.Exception != null ? ": " + error.Exception.GetType().Name
                        + ": " + error.Exception.Message : "");
            }
            return null;
        }

        // The output settings of every GLSL source.
        internal IReadOnlyList<GLSLMediaSource.Settings> GlslOutputs
        {
            get
            {
                var outputs = new List<GLSLMediaSource.Settings>();
                foreach (var source in m_sources)
                    if (source is GLSLMediaSource glsl) outputs.AddRange(glsl.OutputSettings);
                return outputs;
            }
        }

        public long EffectErrors => Interlocked.Read(ref m_effectErrors);
        public long PreviewFrames => Interlocked.Read(ref m_previewFrames);

        // Plays every source once.
        private void renderEffectsOnce()
        {
            // A source that throws is counted as an error, and the remaining sources still play.
            foreach (var source in m_sources)
            {
                try
                {
                    source.play();
                    Interlocked.Increment(ref m_effectFrames);
                }
                catch (Exception) { Interlocked.Increment(ref m_effectErrors); }
            }
        }

        // Plays every source once per frame period until the workload is disposed.
        private void feedEffects()
        {
            // Each pass waits out the rest of the frame period. At 30 fps, a 20 ms pass waits 13
            // ms; a pass longer than 33 ms starts the next one at once. m_disposed also stops a
            // pass part-way.
            var clock = Stopwatch.StartNew();
            // Paced by WaitOne, so Dispose ends the wait at once.
            while (!m_end.WaitOne(0))
            {
                long before = clock.ElapsedMilliseconds;
                for (int i = 0; i < m_sources.Count && !m_disposed; i++)
                {
                    try
                    {
                        m_sources[i].play();
                        Interlocked.Increment(ref m_effectFrames);
                    }
                    catch (Exception) { Interlocked.Increment(ref m_effectErrors); }
                }
                int wait = (int)(m_frameMs - (clock.ElapsedMilliseconds - before));
                if (wait > 0 && m_end.WaitOne(wait)) return;
            }
        }

        // Reads the merged pixels back, as the preview does.
        private void readPreview(MergedFrame frame)
        {
            // Sums R + G + B over every mapped strip that has a merged view; strips without one
            // are skipped. Interlocked.Exchange stores the 64-bit sum as a whole value.
            long checksum = 0;
            for (int st = 0; st < m_stages.Count; st++)
            {
                var strips = m_stages[st].MappedStrips;
                for (int j = 0; j < strips.Count; j++)
                {
                    if (!frame.tryGetMergedStrip(strips[j], out var view)) continue;
                    foreach (var px in view.Pixels) checksum += px.R + px.G + px.B;
                }
            }
            Interlocked.Exchange(ref m_previewChecksum, checksum);
            Interlocked.Increment(ref m_previewFrames);
        }

        private long m_previewChecksum;
        private long m_previewFrames;

        private int m_layers;

        // The workload's own objects, the same references every frame drives.
        internal IReadOnlyList<Stage> StageList => m_stages;
        internal OutputManager Output => m_output;
        internal StageMerger Merger => m_merger;
        internal BenchmarkOutputRoute Route => m_route;

        private bool m_disposed;
        /// <summary>
        /// A second call returns at once. The feeder is signalled and joined for up to 2 s before
        /// the sources it plays are torn down. Each teardown step is wrapped in try so one failure
        /// does not skip the rest. m_end is disposed last, after the join.
        /// </summary>
        public void Dispose()
        {
            if (m_disposed) return;
            m_disposed = true;
            m_end.Set();
            try { m_feeder?.Join(2000); } catch { }
            try { m_backend?.Dispose(); } catch { }
            m_merger.MergedFrameReady -= readPreview;
            try { m_merger.stopMonitorPump(); } catch { }
            try { m_output.stopStress(); } catch { }
            foreach (var stage in m_stages) { try { stage.Dispose(m_output); } catch { } }
            try { m_media.stop(); } catch { }
            m_end.Dispose();
        }
    }
}
