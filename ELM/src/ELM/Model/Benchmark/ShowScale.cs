using System;
using System.Collections.Generic;
using System.Linq;

namespace ELM.Model.Benchmark
{
    /// <summary>
    /// The scale of show sizes a computer is measured against, and the rules that judge
    /// a measured window and search the scale for the largest show that holds.
    /// </summary>
    public static class ShowScale
    {
        /// <summary>A named rung of the scale. The positions ARE the indices.</summary>
        public sealed class Level
        {
            public string Id;
            public string Name;
            public int Universes;
            public int Stages;
            public int TotalLayers;
            public int ThreeDStages;
            public int Effects;

            /// <summary>The UI resource key of the name.</summary>
            public string NameKey => awe.jlw(614889) + Id;
        }

        /// <summary>
        /// What a position asks the engine to build — scale and node counts.
        /// </summary>
        public struct Rig
        {
            public double Position;
            public int Universes;
            public int Stages;
            public int TotalLayers;
            public int ThreeDStages;
            public int Effects;

            /// <summary>2D effects: the effects the 3D stages do not take, at most one per stage and layer, at least one.</summary>
            public int Effects2D => Math.Max(1, Math.Min(Stages + TotalLayers, Effects - ThreeDStages));
            /// <summary>The smallest layer count a stage has.</summary>
            public int MinLayers => Stages <= 0 ? 0 : TotalLayers / Stages;
            /// <summary>The deepest stage's layer count.</summary>
            public int MaxLayers => Stages <= 0 ? 0 : (TotalLayers + Stages - 1) / Stages;

            /// <summary>Layers per stage, the remainder going to the first stages.</summary>
            public int[] LayersByStage()
            {
                // Stages is never below one for a rig from RigAt, so the division and remainder
                // are safe there; a hand-built rig with zero stages returns an empty array before
                // dividing.
                var layers = new int[Math.Max(0, Stages)];
                // With 10 layers on 4 stages this gives 3, 3, 2, 2: the first 10 % 4 = 2 stages
                // take one extra.
                for (int stage = 0; stage < layers.Length; stage++) layers[stage] = TotalLayers / Stages + (stage < TotalLayers % Stages ? 1 : 0);
                return layers;
            }
        }

        /// <summary>One output path's timed window: its real card and the universes it carries.</summary>
        public sealed class CardProbe
        {
            public string Key = "";
            public string Label = "";
            public int Universes;
            public double PacketsPerSecond;
            public double Fps;          // packets the card sent per second of wall time
            public long LinkBps;
            public double LinkUse = double.NaN;
            public long FramesSkipped;
            public bool Loopback;
            public bool Held = true;    // rate met and nothing skipped
        }

        public enum Advice
        {
            None,
            MoreCores,
            FasterCores,
            Network,
            Graphics
        }

        /// <summary>One real-time window at a rung.</summary>
        public sealed class Probe
        {
            public double Position;
            public int Universes;
            public int Stages;
            public int Layers;
            public int Effects;
            public int ThreeDStages;
            public double EngineFps;        // engine frames completed per second of wall time
            public int Frames;
            public double WorstFrameMs;
            public double MedianFrameMs;
            public int PeriodMs;
            public int Overruns;            // ran frames that did not fit their period
            public bool Confirmation;
            public double SampleMs, MergeMs, WriteMs, OutputMs;   // mean time per frame, by phase
            public long LaneFramesSkipped;
            public double Seconds;
            public double NetworkFps = double.NaN;        // the NIC's packets per second
            public List<CardProbe> Cards = new List<CardProbe>();
            public string NetworkCard = "";  // the card that held the show back
            public double EffectFps = double.NaN; // the rate of the 2D effect canvases
            public double VolumeFps = double.NaN; // the rate of the 3D composite
            public string Limit = "";       // "processor", "network", "graphics" or "" — what the verdict names
            public string CpuPart = "";     // processor only: the part of the frame that limits
            public bool Held;
        }

        // === the scale ===

        public static readonly IReadOnlyList<Level> Levels = new[]
        {
            new Level { Id = awe.jlw(559995), Name = awe.jlw(559954), Universes = 64,    Stages = 3,  TotalLayers = 6,  ThreeDStages = 0, Effects = 9 },
            new Level { Id = awe.jlw(559913), Name = awe.jlw(560037), Universes = 512,   Stages = 5,  TotalLayers = 10, ThreeDStages = 0, Effects = 15 },
            new Level { Id = awe.jlw(615852), Name = awe.jlw(615851), Universes = 2048,  Stages = 8,  TotalLayers = 16, ThreeDStages = 1, Effects = 24 },
            new Level { Id = awe.jlw(614782), Name = awe.jlw(614724), Universes = 8192,  Stages = 12, TotalLayers = 24, ThreeDStages = 2, Effects = 32 },
            new Level { Id = awe.jlw(614729), Name = awe.jlw(614712), Universes = 16384, Stages = 16, TotalLayers = 32, ThreeDStages = 3, Effects = 36 },
            new Level { Id = awe.jlw(614679), Name = awe.jlw(614681), Universes = 32768, Stages = 20, TotalLayers = 40, ThreeDStages = 4, Effects = 40 },
        };
        // The frame rates measured.
        public static readonly int[] FRAME_RATES = { 30, 44, 60 };

        /// <summary>
        /// These constants are indices into Levels and must follow its order.
        /// </summary>
        public const int BASIC = 0, SMALL = 1, MEDIUM = 2, LARGE = 3, VERY_LARGE = 4, EXTREME = 5;
        // The rung the search starts at.
        public const int START_LEVEL = LARGE;
        public const int DEFAULT_FPS = 44;
        public const int SLICES_PER_3D_STAGE = 16;

        /// <summary>The position of a rig larger than the top rung.</summary>
        public const double BEYOND_TOP = double.PositiveInfinity;
        public const string LIMIT_PROCESSOR = "processor";
        public const string LIMIT_NETWORK = "network";
        public const string LIMIT_GRAPHICS = "graphics";

        /// <summary>Art-Net packet size in bytes.</summary>
        public const int ARTNET_PACKET_BYTES = 572;

        /// <summary>
        /// The share of a window's frames that may miss their period and still hold.
        /// </summary>
        public const double MAX_OVERRUN_SHARE = 0.02;

        /// <summary>
        /// The longest a single frame may take and still hold.
        /// </summary>
        public const double MAX_FREEZE_MS = 250;

        /// <summary>
        /// The share of the rung's own FPS the engine must produce.
        /// </summary>
        public const double ENGINE_PASS_RATIO = 0.98;

        /// <summary>
        /// The share of the rung's own FPS the 2D effects and the 3D composite must produce.
        /// </summary>
        public const double EFFECT_PASS_RATIO = 0.95;

        public static double Top => Levels.Count - 1;

        /// <summary>
        /// NaN maps to the bottom rung; anything outside 0 to Top is pulled to the nearest end.
        /// </summary>
        public static double Clamp(double position) => double.IsNaN(position) ? 0 : Math.Max(0, Math.Min(Top, position));

        /// <summary>The rig a position asks for. Fractions interpolate between neighbouring rungs, rounding down.</summary>
        public static Rig RigAt(double position)
        {
            position = Clamp(position);
            int rung = (int)Math.Floor(position);
            // Position Top has no rung above, so it reads the top rung with a share of zero.
            if (rung >= Levels.Count - 1) rung = Levels.Count - 1;
            double share = position - rung;
            Level below = Levels[rung], above = rung + 1 < Levels.Count ? Levels[rung + 1] : below;
            return new Rig
            {
                Position = position,
                Universes = lerpDown(below.Universes, above.Universes, share),
                Stages = Math.Max(1, lerpDown(below.Stages, above.Stages, share)),
                TotalLayers = lerpDown(below.TotalLayers, above.TotalLayers, share),
                ThreeDStages = lerpDown(below.ThreeDStages, above.ThreeDStages, share),
                Effects = lerpDown(below.Effects, above.Effects, share),
            };
        }

        /// <summary>
        /// Rounds down, with a small tolerance so a share like 0.5 between 4 and 6 lands on 5
        /// despite floating error; share zero returns the lower rung exactly.
        /// </summary>
        private static int lerpDown(int a, int b, double share)
            => share <= 0 ? a : (int)Math.Floor(a + (b - a) * share + 1e-9);

        /// <summary>The named rung a position is at, rounded down.</summary>
        public static Level LevelAt(double position) => Levels[(int)Math.Floor(Clamp(position) + 1e-9)];

        /// <summary>
        /// True when the clamped position is within a millionth of a whole rung.
        /// </summary>
        public static bool IsOnLevel(double position) => Math.Abs(Clamp(position) - Math.Round(Clamp(position))) < 1e-6;

        /// <summary>
        /// The lowest position whose rig covers the given counts: NaN for an empty rig,
        /// <see cref="BEYOND_TOP"/> for one larger than the top rung.
        /// </summary>
        public static double PositionFor(int universes, int stages, int effects, int threeDStages)
        {
            universes = Math.Max(0, universes);
            stages = Math.Max(0, stages);
            effects = Math.Max(0, effects);
            threeDStages = Math.Max(0, threeDStages);
            // Effects alone do not make a rig non-empty.
            if (universes == 0 && stages == 0 && threeDStages == 0) return double.NaN;
            Rig top = RigAt(Top);
            // A rig larger than the top rung falls beyond the scale.
            if (universes > top.Universes || stages > top.Stages || effects > top.Effects || threeDStages > top.ThreeDStages)
                return BEYOND_TOP;
            // The first position, in steps of a thousandth, whose every count covers the rig.
            int steps = (Levels.Count - 1) * 1000;
            for (int step = 0; step <= steps; step++)
            {
                double candidate = step / 1000.0;
                Rig r = RigAt(candidate);
                if (r.Universes >= universes && r.Stages >= stages && r.Effects >= effects && r.ThreeDStages >= threeDStages) return candidate;
            }
            // Reached only if no candidate covers, which the top-rung check above excludes.
            return Top;
        }

        public static Advice AdviceFor(string limit, string cpuPart)
        {
            if (limit == awe.jlw(588844))
            {
                // Only certain named parts of the frame lead to MoreCores; any other processor
                // limit leads to FasterCores.
                if (cpuPart == awe.jlw(588823) || cpuPart == awe.jlw(585557) || cpuPart == awe.jlw(585529)) return Advice.MoreCores;
                return Advice.FasterCores;
            }
            if (limit == awe.jlw(588806)) return Advice.Network;
            if (limit == awe.jlw(588814)) return Advice.Graphics;
            return Advice.None;
        }

        /// <summary>
        /// The share of a link a packet rate fills. NaN when the link speed is unknown.
        /// </summary>
        public static double LinkUse(double packetsPerSecond, long linkBps)
            => linkBps > 0 ? packetsPerSecond * ARTNET_PACKET_BYTES * 8 / linkBps : double.NaN;

        /// <summary>
        /// One packet per universe per frame: 512 universes at 44 fps is 22528 packets per second.
        /// </summary>
        public static double NeededLinkUse(int universes, int fps, long linkBps)
            => LinkUse(universes * (double)fps, linkBps);

        /// <summary>
        /// Splits a rig's universes across the output paths in proportion to their weights.
        /// The remainder goes to the largest fractional shares, ties to the lowest index.
        /// Zero weights split evenly.
        /// </summary>
        public static int[] SplitUniverses(int universes, IReadOnlyList<double> weights)
        {
            if (weights == null || weights.Count == 0) return Array.Empty<int>();
            var w = weights.Select(x => double.IsNaN(x) || x < 0 ? 0.0 : x).ToArray();
            // When no weight is positive every path gets the same weight, so the split is even.
            if (w.Sum() <= 0) w = Enumerable.Repeat(1.0, w.Length).ToArray();
            var counts = new int[w.Length];
            if (universes <= 0) return counts;
            double total = w.Sum();
            var remainders = new double[w.Length];
            int given = 0;
            for (int i = 0; i < w.Length; i++)
            {
                double exact = universes * w[i] / total;
                counts[i] = (int)Math.Floor(exact);
                remainders[i] = exact - counts[i];
                given += counts[i];
            }
            // Hands out the leftover universes largest remainder first; 10 over three equal
            // weights gives 4, 3, 3.
            foreach (int i in Enumerable.Range(0, w.Length).OrderByDescending(a => remainders[a]).ThenBy(a => a))
            {
                if (given >= universes) break;
                counts[i]++;
                given++;
            }
            return counts;
        }

        /// <summary>
        /// The card behind a Network verdict: of the cards that missed the rate or skipped
        /// frames, the one with the highest link use, ties going to the lower rate.
        /// Loopback never counts. Sets each card's <see cref="CardProbe.Held"/>.
        /// </summary>
        public static CardProbe FailingCard(IReadOnlyList<CardProbe> cards, double need)
        {
            CardProbe worst = null;
            if (cards == null) return null;
            foreach (var card in cards)
            {
                // Every card's Held is written, including loopback, before any is skipped.
                card.Held = card.FramesSkipped == 0 && card.Fps >= need;
                if (card.Held || card.Loopback) continue;
                if (worst == null) { worst = card; continue; }
                // An unknown link use ranks below any known one.
                double a = double.IsNaN(card.LinkUse) ? -1 : card.LinkUse;
                double b = double.IsNaN(worst.LinkUse) ? -1 : worst.LinkUse;
                if (a > b || (a == b && card.Fps < worst.Fps)) worst = card;
            }
            return worst;
        }

        /// <summary>
        /// Whether skipped frames end a probe: frames were skipped and either no card is
        /// known or a card other than loopback skipped some.
        /// </summary>
        public static bool SkipEndsProbe(long laneFramesSkipped, IReadOnlyList<CardProbe> cards)
        {
            if (laneFramesSkipped <= 0) return false;
            // With no card list the skips cannot be blamed on loopback, so they end the probe.
            if (cards == null || cards.Count == 0) return true;
            foreach (var card in cards)
                if (!card.Loopback && card.FramesSkipped > 0) return true;
            return false;
        }

        /// <summary>How much time a frame may take at a given fps before it is a frame swallowed — one period.</summary>
        public static double PeriodMsAt(int fps) => 1000.0 / Math.Max(1, fps);

        /// <summary>How many of a window's frames may miss their period and still count as held.</summary>
        public static int AllowedOverruns(int frames) => (int)Math.Floor(Math.Max(0, frames) * MAX_OVERRUN_SHARE + 1e-9);

        /// <summary>
        /// Whether a window with these overruns and this worst frame can still hold.
        /// </summary>
        public static bool CanStillHold(int overruns, double worstFrameMs, int plannedFrames, int fps)
            => overruns <= AllowedOverruns(plannedFrames) && worstFrameMs <= MAX_FREEZE_MS;

        /// <summary>
        /// The verdict one rung's measurement earns, and why it did not hold:
        ///   processor — frames did not fit their period or the engine missed its rate
        ///   network   — the cards did not send at the rate they were asked for
        ///   graphics  — the 2D effects or the 3D composite missed their rate
        /// A window that held leaves Limit empty.
        /// </summary>
        public static bool Judge(Probe probe, int fps)
        {
            if (probe == null) return false;
            double period = PeriodMsAt(fps);
            double engineNeed = fps * ENGINE_PASS_RATIO;
            double effectNeed = fps * EFFECT_PASS_RATIO;
            // The network is only metered when a card pushed real packets.
            bool networkMetered = !double.IsNaN(probe.NetworkFps);
            string limit = "";
            // Order matters: a processor failure is named before the network, and the network
            // before graphics, so one probe names only one limit.
            if (probe.Frames <= 0
                || probe.MedianFrameMs > period
                || probe.Overruns > AllowedOverruns(probe.Frames)
                || probe.WorstFrameMs > MAX_FREEZE_MS
                || probe.EngineFps < engineNeed
                || (!networkMetered && probe.LaneFramesSkipped > 0))
                limit = awe.jlw(569387);
            else if (networkMetered
                     && (probe.Cards.Count > 0
                         ? FailingCard(probe.Cards, engineNeed) != null
                         : probe.LaneFramesSkipped > 0 || probe.NetworkFps < engineNeed))
                limit = awe.jlw(569403);
            else if ((!double.IsNaN(probe.EffectFps) && probe.EffectFps < effectNeed)
                     || (!double.IsNaN(probe.VolumeFps) && probe.VolumeFps < effectNeed))
                limit = awe.jlw(569362);

            probe.Limit = limit;
            // The failing card is searched again here so its label matches the network verdict;
            // other verdicts leave the card empty.
            probe.NetworkCard = limit == awe.jlw(569403) ? FailingCard(probe.Cards, engineNeed)?.Label ?? "" : "";
            probe.CpuPart = limit == awe.jlw(569387)
                ? CpuBenchmark.LimitingPart(probe.SampleMs, probe.MergeMs, probe.WriteMs, probe.OutputMs)
                : "";
            probe.Held = limit.Length == 0;
            return probe.Held;
        }

        public struct SearchOutcome
        {
            public double Position;     // a hold; -1 only if nothing found
            public string StopReason;
            // The first position whose window failed; NaN when none was bracketed.
            public double FirstFail;
            public int Probes;          // the real-time probes the search spent
        }

        /// <summary>
        /// Finds the highest position that holds: steps up or down rung by rung from the
        /// start level, then bisects between the last hold and the first failure. A null
        /// answer from the probe aborts the search.
        /// </summary>
        public static SearchOutcome Search(Func<double, bool?> probe, int startLevel = START_LEVEL, int bisectSteps = 3)
        {
            if (probe == null) throw new ArgumentNullException(awe.jlw(573261));
            int topRung = Levels.Count - 1;
            int rung = Math.Max(0, Math.Min(topRung, startLevel));
            var o = new SearchOutcome { Position = -1, FirstFail = double.NaN };
            // Every probe goes through ask so the probe count stays right.
            bool? r = ask(probe, rung, ref o);
            if (r == null) return aborted(o);

            if (r == true)
            {
                o.Position = rung;
                while (rung < topRung)
                {
                    r = ask(probe, rung + 1, ref o);
                    if (r == null) return aborted(o);
                    // Climbs until the first failure; the rung above the last hold becomes the
                    // upper bracket.
                    if (r == false) { o.FirstFail = rung + 1; break; }
                    o.Position = ++rung;
                }
                if (o.Position >= topRung) { o.StopReason = awe.jlw(560223); return o; }
            }
            else
            {
                o.FirstFail = rung;
                while (rung > 0)
                {
                    r = ask(probe, rung - 1, ref o);
                    if (r == null) return aborted(o);
                    // Stepping down, each failing rung moves the upper bracket down with it.
                    --rung;
                    if (r == true) { o.Position = rung; break; }
                    o.FirstFail = rung;
                }
                // The bottom rung failed too, so there is nothing to bisect and Position stays -1.
                if (o.Position < 0) { o.StopReason = awe.jlw(560219); return o; }
            }

            // Here lo holds and hi failed. With three steps between rungs 3 and 4 the answer lands
            // on a multiple of 0.125.
            double lo = o.Position, hi = o.FirstFail;
            // A search that stopped below the top always reaches this point with a failure
            // bracketed.
            for (int step = 0; step < Math.Max(0, bisectSteps); ++step)
            {
                double mid = (lo + hi) / 2;
                r = ask(probe, mid, ref o);
                if (r == null) return aborted(o);
                if (r == true) { lo = mid; o.Position = mid; } else { hi = mid; o.FirstFail = mid; }
            }
            o.StopReason = awe.jlw(560175);
            return o;
        }

        private static bool? ask(Func<double, bool?> probe, double position, ref SearchOutcome o)
        {
            ++o.Probes;
            return probe(position);
        }

        private static SearchOutcome aborted(SearchOutcome o)
        {
            // The aborted probe returned no answer, so it is not counted as spent.
            --o.Probes;
            o.StopReason = awe.jlw(560265);
            return o;
        }
    }
}
