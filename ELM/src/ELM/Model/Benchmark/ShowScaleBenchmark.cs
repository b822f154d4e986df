using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using ELM.Model.Media.GLSL;
using ELM.Model.Output.Transport;

namespace ELM.Model.Benchmark
{
    /// <summary>
    /// How much show the machine runs, and what holds it.
    ///
    /// A preset says how many stages and how many effects, and a machine can do
    /// that, or not. This benchmark builds shows, asks whether each keeps the
    /// target frame rate (44 fps by default), and searches for the largest it keeps.
    ///
    /// What a probe does is a real PacedShow, the loop the app runs: the same
    /// workload, run until its effects deliver, warmed up, then timed for eight
    /// seconds by default. Its effects are GPU shaders when there are any, and
    /// CPU filters otherwise.
    /// </summary>
    public static class ShowScaleBenchmark
    {
        private const bool EffectsOnEngine = false;

        public sealed class Options
        {
            public int Fps = 44;

            /// <summary>
            /// The preset level probed first.
            /// </summary>
            public int StartLevel = 3;

            /// <summary>
            /// Refinement steps between the easiest failure and the hardest
            /// held.
            /// </summary>
            public int BisectSteps = 3;

            /// <summary>
            /// Ceiling on the whole search. Probes are serial; a probe is not
            /// started when the time left cannot cover it.
            /// </summary>
            public int MaxTotalDurationMs = 120000;

            public double WarmupSeconds = 2.0;
            public double MeasureSeconds = 8.0;

            /// <summary>
            /// How long to wait for effects to start delivering before
            /// measuring.
            /// </summary>
            public int EffectStartTimeoutMs = 15000;

            /// <summary>
            /// The outputs to deliver to: what the rig you are building will
            /// send through. Empty means no network output. Present means the
            /// search includes those links - on-wire verification, one socket
            /// pair per card and its share of the universes, each measured
            /// against its own link speed.
            /// </summary>
            public List<CombinedBenchmark.NicShare> Nics = new List<CombinedBenchmark.NicShare>();

            /// <summary>
            /// Loopback verification for tests: the same cards, carrying the
            /// frames, without touching a NIC.
            /// </summary>
            internal BenchmarkOutputRoute.Card[] CardsForTests;

            /// <summary>
            /// GLSL effects to draw - the deployment's shaders, none of them
            /// volumes. Null takes them from the effect library.
            ///
            /// Empty reverts to the CPU filters - for a CPU-only machine, which
            /// has no GL.
            /// </summary>
            public IReadOnlyList<string> Shaders;

            /// <summary>
            /// Volume shaders - the effects that draw on a 3D stage. They are
            /// drawn in proportion to the 3D stages.
            /// </summary>
            public IReadOnlyList<string> VolumeShaders;

            /// <summary>
            /// Called at the start of each probe with the rig it is about to
            /// measure, so a caller can name what is on screen while it is
            /// there.
            /// </summary>
            public Action<ShowScale.Rig> OnProbe;

            /// <summary>
            /// Tests only: answers probes from a table instead of building real
            /// backends, so the search can be run deterministically.
            /// </summary>
            internal Func<double, ShowScale.Rig, ShowScale.Probe> ProbeOverride;
        }

        public sealed class ShowScaleResult
        {
            public int Fps;

            /// <summary>
            /// Whether a position was established, or the search ended at the
            /// floor.
            /// </summary>
            public bool Measured;

            /// <summary>true when the reported position was measured again and held.</summary>
            public bool Confirmed;

            public ShowScale.Rig Rig;
            public string StopReason = "";
            public bool NetworkTested;
            public bool GlEffects;
            public int LogicalCores;
            public bool UnoptimisedBuild;
            public bool? ObfuscatedBuild;
            public double RunSeconds;
            public DateTime TimestampUtc;

            /// <summary>The best full position measured, as a fraction of the range. -1 if none held.</summary>
            public double Position = -1.0;

            /// <summary>What ended the search at the boundary.</summary>
            public string Limit = "";

            /// <summary>The cpu/fps part: what engine throughput gave at the boundary.</summary>
            public string CpuPart = "";

            /// <summary>Every probe, held and broken, with its answer on both clocks.</summary>
            public List<ShowScale.Probe> Probes = new List<ShowScale.Probe>();

            public string Adapter = "";

            /// <summary>Per output: the traffic that reached it at the best position measured.</summary>
            public List<ShowScale.CardProbe> CardsAtPosition = new List<ShowScale.CardProbe>();

            /// <summary>Per output: the traffic at the boundary.</summary>
            public List<ShowScale.CardProbe> CardsAtLimit = new List<ShowScale.CardProbe>();

            /// <summary>The output named at the boundary; empty when none was.</summary>
            public string LimitCard = "";
        }

        public static ShowScaleResult Run(Options options, DateTime timestampUtc, CancellationToken cancellationToken)
        {
            options = options ?? new Options();
            // A zero or negative rate falls back to 44.
            int fps = options.Fps > 0 ? options.Fps : 44;
            var result = new ShowScaleResult
            {
                Fps = fps, TimestampUtc = timestampUtc,
                LogicalCores = Environment.ProcessorCount,
                UnoptimisedBuild = !BuildProvenance.IsOptimised,
                ObfuscatedBuild = BuildProvenance.IsObfuscated
            };

            // What the machine has to use: the chosen NICs, each with an address.
            var nics = (options.Nics ?? new List<CombinedBenchmark.NicShare>()).Where(a => a != null && !string.IsNullOrEmpty(a.Ip)).ToList();
            result.Adapter = string.Join(", ", nics.Select(a => string.IsNullOrEmpty(a.Name) ? a.Ip : a.Name));
            // Loopback-only NICs do not count as a network test.
            result.NetworkTested = nics.Any(a => !a.Loopback);

            var clock = Stopwatch.StartNew();
            string abortReason = null;
            double longestProbeMs = 0.0;
            var sockets = new List<UdpClient>();
            IReadOnlyList<string> shaders, volumes;
            BenchmarkOutputRoute.Card[] cards;
            CardInfo cardInfo;
            try
            {
                // The deployment's shaders, none of them volumes - a shader file
                // carries its kind in its own bytes, so nothing names which is
                // which.
                try
                {
                    // The effect library is loaded only when one of the two lists was not given.
                    // If it throws, both lists fall back to empty and the CPU filters are used.
                    var every = options.Shaders == null || options.VolumeShaders == null
                        ? GpuBenchmark.EffectLibrary() : null;
                    shaders = options.Shaders
                              ?? every.Where(a => !GLSLMediaSource.shaderIsVolume(a)).ToList();
                    volumes = options.VolumeShaders
                              ?? every.Where(GLSLMediaSource.shaderIsVolume).ToList();
                }
                catch (Exception)
                {
                    // No shaders to use: the CPU-filter path, which needs no GL.
                    shaders = Array.Empty<string>();
                    volumes = Array.Empty<string>();
                }
                result.GlEffects = shaders.Count > 0;

                // Each card's NIC, through the same computation the sockets open
                // with - or, in tests, loopback cards for the frames the NICs
                // would have carried.
                cards = null;
                // Test cards are used only when there is one per NIC. Real cards are opened only
                // when probes are not overridden, so the deterministic tests never touch a NIC.
                if (options.CardsForTests != null && options.CardsForTests.Length == nics.Count && nics.Count > 0)
                    cards = options.CardsForTests;
                else if (nics.Count > 0 && options.ProbeOverride == null)
                    cards = CombinedBenchmark.OpenCards(nics, new CombinedBenchmark.Options { Mode = NetworkBenchmark.BenchmarkMode.OnWire }, sockets);

                cardInfo = cards == null ? null : new CardInfo(cards, nics);

                var search = ShowScale.Search(position =>
                {
                    var probe = Brackets(position, false);
                    if (probe == null) return null;
                    // A bottom-rig probe held back by the CPU whose effects
                    // delivered nothing is an idle engine, not an answer.
                    if (!probe.Held && probe.Limit == "cpu" && probe.EffectFps <= 0.0 && position <= 0.0)
                    {
                        abortReason = "engine-idle";
                        return null;
                    }
                    return probe.Held;
                }, options.StartLevel, options.BisectSteps);

                // A "cliff" ending is replaced by the abort reason when one was set, so a search
                // cut short by time or cancel is not reported as a cliff.
                result.StopReason = search.StopReason != "cliff" ? search.StopReason : (abortReason ?? "cliff");
                double position = search.Position;

                // Only a search that ended normally, or with abortReason "aborted", is followed up
                // with confirmations. "engine-idle", "time-budget", "cancelled" and "probe-failed"
                // leave the search's own answer unconfirmed.
                bool trusted = abortReason == null || abortReason == "aborted";

                if (trusted && position >= 0)
                {
                    var heldLevels = result.Probes.Where(a => a.Held).Select(a => a.Position).Distinct().OrderByDescending(a => a).ToList();
                    // Confirm the held rungs on fresh probes, highest first; the
                    // first that holds again is the answer.
                    bool anyFresh = false;
                    foreach (var held in heldLevels)
                    {
                        var retry = Brackets(held, true);
                        if (retry == null) break;
                        anyFresh = true;
                        if (retry.Held) { position = held; result.Confirmed = true; break; }
                    }
                    if (abortReason == "hard-conceded")
                        result.StopReason = "hard-conceded";
                    else if (!anyFresh && !result.Confirmed && abortReason == "aborted")
                        result.StopReason = "aborted";
                    else if (anyFresh && !result.Confirmed)
                    {
                        position = -1;
                        // No held rung survived a fresh probe: dig lower, until a
                        // rung below every one of them holds twice in a row.
                        result.StopReason = "retest-survived-flagged-header";
                        // The first whole rung strictly below the lowest held position. The 1e-9
                        // keeps an exact integer from rounding up past itself: with a lowest held
                        // of 2.0 this gives 1, and with 2.4 it gives 2.
                        int below = (int)Math.Ceiling(heldLevels.Min() - 1e-9) - 1;
                        // Each lower rung must hold on two fresh probes in a row before it is
                        // reported. A null from Brackets (time, cancel or failure) stops the
                        // descent with nothing confirmed.
                        for (; below >= 0; below--)
                        {
                            var rung = Brackets(below, true);
                            if (rung == null) break;
                            if (rung.Held)
                            {
                                var again = Brackets(below, true);
                                if (again == null) break;
                                if (again.Held)
                                {
                                    position = below;
                                    result.Confirmed = true;
                                    result.StopReason = "cliff";
                                    break;
                                }
                            }
                        }
                        // Not even the bottom rig held.
                        if (below < 0) { result.StopReason = "floor"; result.Confirmed = true; }
                        else if (!result.Confirmed && abortReason == "hard-conceded")
                            result.StopReason = "hard-conceded";
                    }

                    // Re-measure the lowest unconfirmed failure above the
                    // reported position.
                    if (result.Confirmed)
                    {
                        // This re-measure only adds a confirmation probe at the lowest unconfirmed
                        // failure above the answer, and its result is not read here. The boundary
                        // query below orders search probes before confirmations at the same
                        // position.
                        var winner = result.Probes.Where(a => !a.Held && !a.Confirmation && a.Position > position).OrderBy(a => a.Position).FirstOrDefault();
                        if (winner != null) Brackets(winner.Position, true);
                    }
                }
                else if (trusted && search.StopReason == "floor")
                {
                    // The search ended at the floor, so the bottom rig is probed again. Holding
                    // now contradicts the search and is flagged; failing again confirms the floor.
                    var floor = Brackets(0, true);
                    if (floor != null && floor.Held)
                        result.StopReason = "retest-survived-flagged-header";
                    else if (floor != null)
                        result.Confirmed = true;
                }

                result.Position = position;
                // "floor" counts as measured even though position stays -1: it is an answer that
                // not even the bottom rig holds.
                result.Measured = position >= 0 || result.StopReason == "floor";

                // What ended the search, quoted at its boundary: the lowest
                // failure above the position, a search probe before a
                // confirmation.
                var boundary = result.Probes.Where(a => !a.Held && a.Position > position).OrderBy(a => a.Position).ThenBy(a => a.Confirmation).FirstOrDefault();
                result.Limit = boundary?.Limit ?? "";
                result.CpuPart = boundary?.CpuPart ?? "";
                result.LimitCard = boundary?.NetworkCard ?? "";
                result.CardsAtLimit = boundary?.Cards ?? new List<ShowScale.CardProbe>();
                // The last held probe at exactly the reported position supplies the per-output
                // traffic, which is the confirmation when there was one. The 1e-9 allows for
                // floating-point positions.
                result.CardsAtPosition = result.Probes.Where(a => a.Held && Math.Abs(a.Position - position) < 1e-9).Select(a => a.Cards).LastOrDefault()
                                         ?? new List<ShowScale.CardProbe>();
                if (position >= 0) result.Rig = ShowScale.RigAt(position);
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                result.StopReason = "aborted: " + e.GetType().Name;
            }
            finally
            {
                foreach (var socket in sockets)
                { try { socket.Close(); } catch { } try { socket.Dispose(); } catch { } }

                // The shared shader renderers - no probe is running now.
                if (options.ProbeOverride == null)
                {
                    // Only after real probes, since only they created GL renderers.
                    try { GLSLMediaSource.Settings.disposeUnassignedRenderers(); } catch { }
                }
            }

            result.RunSeconds = clock.Elapsed.TotalSeconds;
            return result;

            // ----- probes -----

            // One probe at one position, if the time left can cover it:
            // measured, judged and recorded.
            ShowScale.Probe Brackets(double position, bool confirmation)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    abortReason = "cancelled";
                    return null;
                }
                // A search probe needs room for three of the longest so far, a
                // confirmation for one.
                double remainingMs = options.MaxTotalDurationMs - clock.ElapsedMilliseconds;
                // A search probe needs room for three of the longest probe so far, a confirmation
                // for one. With the longest at 12000 ms, a search probe needs 36000 ms left and a
                // confirmation 12000 ms; before any probe has run, longestProbeMs is 0 and only a
                // spent budget stops it.
                double neededMs = longestProbeMs * (confirmation ? 1 : 3);
                if (remainingMs <= 0.0 || remainingMs < neededMs)
                {
                    abortReason = "time-budget";
                    return null;
                }
                var rig = ShowScale.RigAt(position);
                try { options.OnProbe?.Invoke(rig); } catch (Exception) { }
                var probeClock = Stopwatch.StartNew();
                var probe = options.ProbeOverride != null
                    ? options.ProbeOverride(position, rig)
                    : MeasureProbe(rig, fps, cards, cardInfo, shaders, volumes, options, cancellationToken);
                longestProbeMs = Math.Max(longestProbeMs, probeClock.ElapsedMilliseconds);
                if (probe == null)
                {
                    abortReason = cancellationToken.IsCancellationRequested ? "cancelled" : "probe-failed";
                    return null;
                }
                probe.Position = position;
                probe.Confirmation = confirmation;
                probe.Universes = rig.Universes;
                probe.Stages = rig.Stages;
                probe.Layers = rig.TotalLayers;
                probe.Effects = rig.Effects;
                probe.ThreeDStages = rig.ThreeDStages;
                ShowScale.Judge(probe, fps);
                result.Probes.Add(probe);
                return probe;
            }
        }

        // One probe: the loop the app runs, with a search's whole workload on
        // it, until its effects deliver, then warmed up and timed on its own
        // clock.
        private static ShowScale.Probe MeasureProbe(ShowScale.Rig rig, int fps, BenchmarkOutputRoute.Card[] cards, CardInfo cardInfo, IReadOnlyList<string> shaders, IReadOnlyList<string> volumes, Options options, CancellationToken cancellationToken)
        {
            // GPU-shader effects, except when the bench was started with no
            // shaders (a CPU-only machine with no GL): then the CPU filters.
            bool shaderMode = shaders.Count > 0;
            var show = new ShowWorkload(new ShowWorkload.Options
            {
                Stages = rig.Stages, StageLayers = rig.LayersByStage(), DistinctEffects = rig.Effects2D,
                Fps = fps, Workers = CpuBenchmark.EnginePoolSize(Environment.ProcessorCount),
                PreviewOpen = true,                       // the preview is drawn at every position
                FeedEffects = !shaderMode, GlslShaders = shaderMode ? shaders : null, Cards = cards
            });
            try
            {
                // Volume effects run only when the rig has 3D stages and volume shaders exist.
                // They are fed from the paced loop's frame callback.
                EffectLoad volume = rig.ThreeDStages > 0 && volumes.Count > 0
                    ? new EffectLoad(volumes, 800, 600,
                        fps, 16, null)
                    : null;
                try
                {
                    using (var loop = new PacedShow(show, fps, frame => { volume?.Frame(frame); }))
                    {
                        // The volume effects are sized once, before anything runs.
                        volume?.SetActive(rig.ThreeDStages);

                        // Universes are divided across the cards by NIC weight. With a single card
                        // no split is set, and ReadCards gives all the universes to card 0.
                        int[] split = cardInfo != null ? ShowScale.SplitUniverses(rig.Universes, cardInfo.Weights) : null;
                        if (split != null && split.Length > 1)
                            show.SetCardSplit(split);
                        loop.Start();

                        // A backend that will not even open at this size is
                        // not a probe outcome.
                        if (!loop.Resize(rig.Universes, 2, cancellationToken))
                            return null;

                        // Wait for the effects to start delivering, then warm
                        // up before any measurement.
                        var settleClock = Stopwatch.StartNew();
                        // One frame period in whole milliseconds, for example 22 at 44 fps; never
                        // divides by zero. The waits below allow four periods per frame plus
                        // slack.
                        int warmupMs = 1000 / Math.Max(1, fps);
                        // Waits until every effect chain, 2D and volume, has delivered at least
                        // one frame, or the start timeout passes. Measuring before that would time
                        // an engine that is still compiling or loading.
                        while (!allDelivering(show.EffectDelivered(), shaderMode)
                            || !allDelivering(volume?.Delivered(), shaders: true))
                        {
                            if (settleClock.ElapsedMilliseconds >= options.EffectStartTimeoutMs)
                                break;
                            // A wait that times out with no cancellation or frame error simply
                            // loops again; only cancel or an error abandons the probe.
                            if (!loop.Pacer.WaitFrames(1, warmupMs * 4 + 1000, cancellationToken))
                            { if (cancellationToken.IsCancellationRequested || loop.Pacer.FrameError != null) return null; }
                        }
                        string problem = show.FirstEffectProblem() ?? volume?.FirstProblem();
                        // For example 44 fps with 2.0 s of warmup gives 88 frames. This is at
                        // least 1 even for a zero or negative setting.
                        int warmupTarget = Math.Max(1, (int)Math.Ceiling(fps * options.WarmupSeconds));
                        loop.Pacer.WaitFrames(warmupTarget, warmupTarget * warmupMs * 4 + 3000, cancellationToken);
                        if (cancellationToken.IsCancellationRequested || loop.Pacer.FrameError != null) return null;

                        long[] effectsBefore = show.EffectDelivered();
                        long[] volumeBefore = volume?.Delivered();

                        // What really arrived per output across the timed run.
                        var cardsBefore = cards != null ? show.TransportStats() : null;

                        var pstopwatch = Stopwatch.StartNew();

                        var probe = new ShowScale.Probe
                        {
                            Universes = rig.Universes, Stages = rig.Stages, Layers = rig.TotalLayers, Effects = rig.Effects,
                            ThreeDStages = rig.ThreeDStages, PeriodMs = loop.PeriodMs
                        };

                        var frameMs = new List<double>();
                        double engineFrameTotal = 0.0;
                        // For example 44 fps over 8.0 s gives 352 frames. The loop measures one
                        // second's worth at a time so it can stop early.
                        int targetFrames = Math.Max(1, (int)Math.Ceiling(fps * options.MeasureSeconds));
                        while (probe.Frames < targetFrames)
                        {
                            var historical = loop.Measure(Math.Min(Math.Max(1, fps), targetFrames - probe.Frames), cancellationToken, 0);
                            if (historical == null) return null;
                            probe.Frames += historical.Frames;
                            probe.Overruns += historical.Overruns;
                            probe.LaneFramesSkipped += historical.LaneFramesSkipped;
                            // Each chunk's rate is weighted by its duration, so EngineFps is total
                            // frames over total seconds rather than an average of the rates.
                            engineFrameTotal += historical.Fps * historical.Seconds;
                            probe.Seconds += historical.Seconds;
                            if (historical.FrameMs != null) frameMs.AddRange(historical.FrameMs);
                            if (historical.MaxMs > probe.WorstFrameMs)
                            {
                                probe.WorstFrameMs = historical.MaxMs;
                                probe.SampleMs = historical.Worst.SampleMs;
                                probe.MergeMs = historical.Worst.MergeMs;
                                probe.WriteMs = historical.Worst.WriteMs;
                                probe.OutputMs = historical.Worst.OutputMs;
                            }
                            // Stops as soon as the overruns or the worst frame so far already rule
                            // out holding, which saves the rest of the measure time on a failing
                            // size.
                            if (!ShowScale.CanStillHold(probe.Overruns, probe.WorstFrameMs, targetFrames, fps)) break;
                            if (probe.LaneFramesSkipped > 0
                                && ShowScale.SkipEndsProbe(probe.LaneFramesSkipped,
                                    cards != null ? ReadCards(pstopwatch.Elapsed.TotalSeconds) : null))
                                break;
                            // A chunk with no frames would loop forever, so it ends the
                            // measurement.
                            if (historical.Frames == 0) break;
                        }

                        // The elapsed time is floored at 1 ms so the rate divisions below cannot
                        // divide by zero.
                        double elapsed = Math.Max(0.001, pstopwatch.Elapsed.TotalSeconds);
                        {
                            probe.EngineFps = probe.Seconds > 0 ? engineFrameTotal / probe.Seconds : 0;
                            if (frameMs.Count > 0)
                            {
                                frameMs.Sort();
                                int count = frameMs.Count;
                                // Median of the sorted frame times. For an even count it is the
                                // mean of the two middle values: 4 samples of 10, 12, 14 and 30
                                // give 13.
                                probe.MedianFrameMs = count % 2 == 1
                                    ? frameMs[count / 2]
                                    : (frameMs[count / 2 - 1] + frameMs[count / 2]) / 2.0;
                            }
                        }
                        // Per-chain rates: the slowest effect chain across the
                        // timed run.
                        if (shaderMode) probe.EffectFps = EffectLoad.SlowestFps(effectsBefore, show.EffectDelivered(), elapsed);
                        // Same rule for the volumes.
                        if (volume != null && volume.Active > 0)
                            probe.VolumeFps = EffectLoad.SlowestFps(volumeBefore, volume.Delivered(), elapsed);

                        // Read the outputs after the timed interval.
                        if (cards != null && rig.Universes > 0)
                        {
                            probe.Cards = ReadCards(elapsed);
                            // The slowest output sets the network rate; no outputs read gives 0.
                            probe.NetworkFps = probe.Cards.Count == 0 ? 0 : probe.Cards.Min(a => a.Fps);
                        }
                        return probe;

                        // What each output really carried: its own counters over the elapsed seconds.
                        List<ShowScale.CardProbe> ReadCards(double seconds)
                        {
                            var result = new List<ShowScale.CardProbe>();
                            double span = Math.Max(0.001, seconds);
                            var now = show.TransportStats();
                            for (int i = 0; i < cards.Length; i++)
                            {
                                var nic = cardInfo.Nics[i];
                                int mine = split != null && split.Length > 1 ? split[i] : (i == 0 ? rig.Universes : 0);
                                if (mine <= 0) continue;
                                var after = now.FirstOrDefault(a => a.CardKey == cards[i].Key);
                                // Without an earlier snapshot the baseline is zeroed counters, so
                                // the rates count everything sent since the transport opened.
                                var before = cardsBefore == null ? default(CardStats) : cardsBefore.FirstOrDefault(a => a.CardKey == cards[i].Key);
                                double packetsPerSecond = (after.PacketsSent - before.PacketsSent) / span;
                                result.Add(new ShowScale.CardProbe
                                {
                                    Key = cards[i].Key,
                                    Label = cards[i].Label, LinkBps = nic.LinkSpeedBps, Loopback = nic.Loopback,
                                    Universes = mine, PacketsPerSecond = packetsPerSecond,
                                    LinkUse = ShowScale.LinkUse(packetsPerSecond, nic.LinkSpeedBps),
                                    Fps = (after.FramesCompleted - before.FramesCompleted) / span,
                                    FramesSkipped = (after.FramesSkipped - before.FramesSkipped) + (after.SendFailures - before.SendFailures)
                                });
                            }
                            return result;
                        }
                    }
                }
                finally { volume?.Dispose(); }
            }
            finally { show.Dispose(); }
        }

        /// <summary>The cards and the NICs that carry them.</summary>
        private sealed class CardInfo
        {
            public readonly BenchmarkOutputRoute.Card[] Cards;
            public readonly CombinedBenchmark.NicShare[] Nics;
            public CardInfo(BenchmarkOutputRoute.Card[] cards, List<CombinedBenchmark.NicShare> nics)
            {
                Cards = cards; Nics = nics.ToArray();
            }
            /// <summary>The weighting the sockets were split by: a probe's universes are divided
            /// in proportion to these.</summary>
            public double[] Weights => Nics.Select(a => a.Weight).ToArray();
        }

        private static bool allDelivering(long[] now, bool shaders)
        {
            // A missing counter array, or a CPU-filter path, counts as delivering, so it never
            // blocks the wait.
            if (!shaders || now == null) return true;
            foreach (var count in now) if (count == 0) return false;
            return true;
        }
    }
}
