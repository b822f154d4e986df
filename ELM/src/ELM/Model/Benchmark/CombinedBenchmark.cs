/*
 * Sizes a combined load from earlier CPU and network benchmark results, then runs the engine,
 * network output and effect rendering together at scaled fractions of that load to find the
 * largest fraction that holds the target frame rate. FullHouse caps output by both measured rates
 * and attaches the measured cards, and At scales that scenario for one step. Run opens the
 * sockets, builds the workload, effect loads and paced show, then gives
 * CapacitySearch.LargestPassingFromTop a callback for each step. Each step sets the card split and
 * active effects, MeasureProbe settles, warms up and measures a window, and Judge records the
 * first side that fell short. Sockets opened along the way are collected in one list and closed in
 * Run's finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using ELM.Model.Artnet;
using ELM.Model.Output.Transport;

namespace ELM.Model.Benchmark;

public static class CombinedBenchmark
{
    /// <summary>
    /// Resolution of the scale ladder: a step s runs at s/20 of the full house, so each step is 5%
    /// of it.
    /// </summary>
    public const int SCALE_STEPS = 20;

    /// <summary>Sustainable engine rate (work units) at the given frame rate, from the measured ladder.</summary>
    public static int CpuUnitsAt(CpuBenchmark.CpuBenchmarkResult? cpu, int fps)
    {
        // No ladder, or a non-positive frame rate, gives no engine capacity.
        if (cpu?.PerTargetFps is null || fps <= 0) return 0;
        CpuBenchmark.TargetFpsResult? closest = null;
        // Picks the ladder entry whose target fps is nearest the requested one, skipping null or
        // empty entries; on a tie the earlier entry stays because the comparison is strict.
        foreach (var r in cpu.PerTargetFps)
            if (r is not null && r.TargetFps > 0 && r.MaxWorkUnits > 0
                && (closest is null || Math.Abs(r.TargetFps - fps) < Math.Abs(closest.TargetFps - fps)))
                closest = r;
        // Assumes work per second is constant: 100 units at 60 fps asked at 30 fps gives
        // floor(100*60/30) = 200, and a matched entry never yields less than 1.
        return closest is null ? 0 : Math.Max(1, (int)Math.Floor((double)closest.MaxWorkUnits * closest.TargetFps / fps));
    }

    /// <summary>Universes the engine rate sustains at the given frame rate.</summary>
    public static int CpuUniverses(CpuBenchmark.CpuBenchmarkResult? cpu, int fps, int pixelsPerUnit = 4096)
    {
        // Multiplied in long so large unit counts cannot overflow, with pixels per unit clamped to
        // at least 1.
        long pixels = (long)CpuUnitsAt(cpu, fps) * Math.Max(1, pixelsPerUnit);
        // 170 pixels per universe: 10 units of 4096 pixels is 40960 pixels, giving 240 universes,
        // clamped to int range.
        return (int)Math.Min(int.MaxValue, pixels / 170L);
    }

    /// <summary>Universes per frame the measured network packet rate sustains; 0 when unmeasured.</summary>
    public static int NetworkUniverses(NetworkBenchmark.NetworkBenchmarkResult? net, int fps)
    {
        if (net is null || fps <= 0) return 0;
        // The aggregate rate is preferred; the per-card maxima are summed only when it is zero or
        // negative, with null cards counting as 0.
        double pps = net.AggregatePps;
        if (pps <= 0 && net.PerNic != null) pps = net.PerNic.Sum(n => n?.MaxPps ?? 0);
        // One packet per universe per frame: 44000 packets per second at 40 fps sustains 1100
        // universes.
        return pps > 0 ? (int)Math.Floor(pps / fps) : 0;
    }

    /// <summary>
    /// The effect count measured at 30 fps, scaled to the given frame rate.
    /// </summary>
    public static int EffectsAt(int effectsAtThirty, int fps) => effectsAtThirty is <= 0 || fps <= 0
        ? 0 : Math.Max(1, (int)Math.Floor(effectsAtThirty * (double)EFFECTS_MEASURED_AT_FPS / fps));

    /// <summary>
    /// EffectsAt scales from this rate: 40 effects measured at 30 fps become floor(40*30/60) = 20
    /// at 60 fps, never below 1 for a positive input.
    /// </summary>
    public const int EFFECTS_MEASURED_AT_FPS = 30;

    /// <summary>
    /// Effects a show needs per frame at this shape: one per stage plus one per layer of each stage.
    /// </summary>
    public static int ShowEffects(int stages, int layersPerStage) => Math.Max(0, stages) * (1 + Math.Max(0, layersPerStage));

    /// <summary>
    /// The full load the machine can hold: output limited by the measured engine rate and the
    /// measured network rate, the effect count scaled to the frame rate, and every measured NIC.
    /// </summary>
    public static Scenario FullHouse(CpuBenchmark.CpuBenchmarkResult? cpu, NetworkBenchmark.NetworkBenchmarkResult? net,
                                    int effectsAtThirty, int slices3D, int fps, IEnumerable<NetworkBenchmark.NicInfo> nics)
    {
        // Stages and layers keep the Scenario defaults unless the CPU result reports a positive
        // stage count.
        var scenario = new Scenario { Fps = fps };
        if (cpu is not null && cpu.Stages > 0) { scenario.Stages = cpu.Stages; scenario.LayersPerStage = Math.Max(0, cpu.LayersPerStage); }
        // The engine rate is capped by the workload's maximum before it is turned into universes.
        int universes = ShowWorkload.StripsForUnits(Math.Min(CpuUnitsAt(cpu, fps), ShowWorkload.MaxUnits(scenario.PixelsPerUnit)), scenario.PixelsPerUnit);
        int networkUniverses = NetworkUniverses(net, fps);
        // A network result of 0 means unmeasured, so it caps only when positive.
        if (networkUniverses > 0) universes = Math.Min(universes, networkUniverses);
        scenario.Universes = Math.Max(0, universes);
        // Recomputed from the final universe count, so the unit count agrees with a network cap.
        scenario.CpuUnits = UnitsFor(scenario.Universes, scenario.PixelsPerUnit);
        int effects = EffectsAt(effectsAtThirty, fps);
        // When any effects were measured, the count is raised to what the show shape needs: 16
        // stages of 2 layers need 48.
        scenario.Effects2D = effects > 0 ? Math.Max(effects, ShowEffects(scenario.Stages, scenario.LayersPerStage)) : 0;
        // A single slice is not a volume, so 0 or 1 turns the 3D load off.
        scenario.Slices3D = slices3D > 1 ? slices3D : 0;
        if (nics is not null && net?.PerNic is not null)
            foreach (var nic in nics)
            {
                // Cards without an address cannot be matched or bound, so they are left out.
                if (nic is null || nic.HasNoIpAddress || string.IsNullOrEmpty(nic.Ip)) continue;
                // Matched to its measurement by IP string; cards with no positive measured rate
                // are skipped.
                var result = net.PerNic.FirstOrDefault(n => n is not null && n.Ip == nic.Ip);
                if (result is null || result.MaxPps <= 0) continue;
                scenario.Nics.Add(new NicShare
                {
                    Ip = nic.Ip, BroadcastIp = nic.BroadcastIp,
                    MaxPps = result.MaxPps,
                    Lanes = result.Lanes > 0 ? result.Lanes : NetworkBenchmark.SenderThreadsFor(nic.LinkSpeedBps, Environment.ProcessorCount)
                });
            }
        return scenario;
    }

    /// <summary>
    /// Ceiling division of pixels by unit size: 100 universes is 17000 pixels, which needs 5 units
    /// of 4096.
    /// </summary>
    static int UnitsFor(int universes, int pixelsPerUnit) => universes > 0 ? (int)((universes * 170L + pixelsPerUnit - 1L) / Math.Max(1, pixelsPerUnit)) : 0;

    /// <summary>Full house scaled by <paramref name="scale"/> (0..1): output, effect count, and NICs.</summary>
    public static Scenario At(Scenario full, double scale)
    {
        // Clamps the scale to 0..1.
        scale = Math.Max(0, Math.Min(1, scale));
        // Floors, so 0.05 of 33 universes is 1 and of 19 is 0.
        int universes = (int)Math.Floor(full.Universes * scale);
        int slices = (int)Math.Floor(full.Slices3D * scale);
        // Nics is assigned by reference, so every scaled scenario shares the full house's card
        // list.
        return new Scenario
        {
            Fps = full.Fps, Universes = universes, CpuUnits = UnitsFor(universes, full.PixelsPerUnit),
            PixelsPerUnit = full.PixelsPerUnit, Stages = full.Stages, LayersPerStage = full.LayersPerStage,
            Effects2D = (int)Math.Floor(full.Effects2D * scale), Slices3D = slices > 1 ? slices : 0,
            EffectWidth = full.EffectWidth, EffectHeight = full.EffectHeight, Nics = full.Nics
        };
    }

    /// <summary>
    /// How many of <paramref name="universes"/> each card sends, proportional to its measured
    /// rate. Largest remainder, so the parts still add to the whole.
    /// </summary>
    public static int[] SplitUniverses(int universes, IReadOnlyList<NicShare>? nics)
    {
        // No cards gives an empty split.
        if (nics is null || nics.Count == 0) return Array.Empty<int>();
        var parts = new int[nics.Count];
        double total = nics.Sum(n => Math.Max(0, n.MaxPps));
        // Zero universes gives all zeros, one per card.
        if (universes <= 0) return parts;
        // When no card has a positive rate, the first card takes everything.
        if (total <= 0) { parts[0] = universes; return parts; }
        var remainders = new double[nics.Count];
        int given = 0;
        for (int i = 0; i < nics.Count; i++)
        {
            // Negative rates count as 0 in both the share and the total.
            double share = universes * Math.Max(0, nics[i].MaxPps) / total;
            parts[i] = (int)Math.Floor(share);
            remainders[i] = share - parts[i];
            given += parts[i];
        }
        // Leftover universes go to the largest fractional remainders, lower index first on ties:
        // 10 universes over three equal cards floor to 3,3,3 and index 0 gets the tenth, giving
        // 4,3,3.
        foreach (int i in Enumerable.Range(0, nics.Count).OrderByDescending(i => remainders[i]).ThenBy(i => i))
        {
            if (given >= universes) break;
            parts[i]++;
            given++;
        }
        return parts;
    }

    /// <summary>
    /// One card's part of the output: where it sends, its measured packet rate and how many sender
    /// lanes it uses.
    /// </summary>
    public class NicShare
    {
        public string? Ip, BroadcastIp;
        public string Name = "";
        public double Weight = 1;
        public double MaxPps;
        public int Lanes;
        public long LinkSpeedBps;
        /// <summary>
        /// Send this card's frames over loopback instead of the configured mode.
        /// </summary>
        public bool Loopback;
    }

    /// <summary>
    /// One load shape; unset fields default to 4096 pixels per unit, 16 stages of 2 layers and
    /// 800x600 effects.
    /// </summary>
    public class Scenario
    {
        public int Fps;
        public int Universes;
        public int CpuUnits;
        public int PixelsPerUnit = 4096;
        public int Stages = 16;
        public int LayersPerStage = 2;
        public int Effects2D;
        public int Slices3D;
        public int EffectWidth = 800;
        public int EffectHeight = 600;
        public List<NicShare> Nics = new List<NicShare>();
    }

    /// <summary>
    /// What one step measured; NaN marks a side that was not measured, which Judge then skips.
    /// </summary>
    public class Probe
    {
        public double Scale;
        public int Universes;
        public int CpuUnits;
        public int Effects2D;
        public int Slices3D;
        public double CpuFps;
        /// <summary>Slowest frame of the measured window; NaN when unmeasured.</summary>
        public double CpuMaxMs = double.NaN;
        /// <summary>
        /// The side that kept this probe from holding, or "" when it held.
        /// </summary>
        public string Limit = "";
        /// <summary>
        /// Mean per-frame times from the window, NaN when it held no frames.
        /// </summary>
        public double CpuSampleMs = double.NaN;
        public double CpuSerialMs = double.NaN;
        public double CpuMergeMs = double.NaN;
        public string CpuPart = "";
        /// <summary>
        /// Completed frames per second of the slowest sending card.
        /// </summary>
        public double NetworkFps;
        public long NetworkErrors;
        public long NetworkSkipped;
        public double EffectFps;
        public double SliceFps;
        public int CpuOverruns;
        /// <summary>
        /// Set by Judge: true only when Limit is empty.
        /// </summary>
        public bool Held;
    }

    public class CombinedBenchmarkResult
    {
        public bool Measured;
        /// <summary>
        /// Stays at this value only if Run never gets far enough to set another.
        /// </summary>
        public string StopReason = "CombinedBenchmark.NotRun";
        public int TargetFps;
        /// <summary>Largest scale held at every load it exercised; 0..1.</summary>
        public double Scale;
        /// <summary>
        /// The limit of the lowest failing probe above the held scale.
        /// </summary>
        public string Limit = "";
        public string CpuPart = "";
        public CombinedBenchmark.Scenario? FullHouse;
        public List<Probe> Probes = new List<Probe>();
        public DateTime TimestampUtc;
    }

    public class Options
    {
        public NetworkBenchmark.BenchmarkMode Mode;
        public int Port = ArtnetServer.DEFAULT_ARTNET_PORT;
        /// <summary>
        /// Frames waited before each measurement window, then MeasureFrames are measured.
        /// </summary>
        public int WarmupFrames = 15;
        public int MeasureFrames = 45;
        /// <summary>
        /// Fraction of the target fps a side must sustain to hold this load.
        /// </summary>
        public double PassRatio = 0.99;
        /// <summary>
        /// Fraction of the target fps the effects and slices must sustain.
        /// </summary>
        public double EffectPassRatio = 0.95;
        /// <summary>The ladder ends after this long.</summary>
        public int MaxTotalDurationMs = 120000;
        /// <summary>
        /// Whether the effects feed the engine workload.
        /// </summary>
        public bool FeedEffects = true;
        /// <summary>The effect library. Null measures the default effect library.</summary>
        public IReadOnlyList<string>? Shaders;
    }

    /// <summary>
    /// Opens one socket per NIC and builds the output card that sends through it.
    /// </summary>
    internal static BenchmarkOutputRoute.Card[]? OpenCards(List<NicShare>? nics, Options options,
                       List<UdpClient> sockets)
    {
        // Null cards leave the show without network output, and MeasureProbe then skips the
        // network side.
        if (nics is null || nics.Count == 0) return null;
        var cards = new BenchmarkOutputRoute.Card[nics.Count];
        for (int i = 0; i < nics.Count; i++)
        {
            var nic = nics[i];
            var c = new NetworkBenchmark.NicInfo { Ip = nic.Ip, BroadcastIp = nic.BroadcastIp };
            // A card flagged Loopback overrides the configured mode for itself only.
            var mode = nic.Loopback ? NetworkBenchmark.BenchmarkMode.Loopback : options.Mode;
            var o = new NetworkBenchmark.Options { Mode = mode, Port = options.Port };
            var sock = NetworkBenchmark.OpenSocketLikeArtnetServer(mode == NetworkBenchmark.BenchmarkMode.Loopback ? "127.0.0.1" : nic.Ip, options.Port);
            // Added to the caller's list as soon as it opens, so Run's finally closes it even if a
            // later card throws.
            sockets.Add(sock);
            string mac = MacFor(nic.Ip);
            cards[i] = new BenchmarkOutputRoute.Card
            {
                Key = string.IsNullOrEmpty(mac) ? "LOCAL:" + nic.Ip : mac,
                Label = string.IsNullOrEmpty(nic.Name) ? nic.Ip : nic.Name,
                Sender = new SocketDatagramSender(sock.Client),
                Destination = new System.Net.IPEndPoint(NetworkBenchmark.ResolveDestinationForNic(c, o), options.Port).Serialize()
            };
        }
        return cards;
    }

    internal static string MacFor(string ip)
    {
        try
        {
            // Returns "" for an unparsable IP, for an address no interface owns, and on the caught
            // interface query errors.
            if (!System.Net.IPAddress.TryParse(ip, out var address)) return "";
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                    if (unicast.Address.Equals(address)) return nic.GetPhysicalAddress().ToString();
        }
        catch (Exception ex) when (ex is System.Net.NetworkInformation.NetworkInformationException
            or PlatformNotSupportedException or InvalidOperationException) { }
        return "";
    }

    static Probe? MeasureProbe(PacedShow paced, ShowWorkload show, bool network, EffectLoad? effects, EffectLoad? volume,
                               Scenario at, Options options, CancellationToken cancellationToken)
    {
        // Resizes the show to this step's universes; a refusal ends the probe with null.
        if (!paced.Resize(at.Universes, 2, cancellationToken)) return null;
        // Integer period, so 60 fps gives 16 ms; it bounds the wait timeouts below.
        int framePeriodMs = 1000 / Math.Max(1, at.Fps);
        // Wait, for up to 20 seconds, until every active effect has delivered a frame.
        long settleCutoff = Stopwatch.GetTimestamp() + (long)(20000.0 * Stopwatch.Frequency / 1000.0);
        // Waits a frame at a time; a timed-out wait aborts only on cancellation or a frame error,
        // and after the cutoff the probe goes on even if some effect never delivered.
        while (!AllDelivering(effects) || !AllDelivering(volume))
        {
            if (Stopwatch.GetTimestamp() >= settleCutoff) break;
            if (!paced.Pacer.WaitFrames(1, framePeriodMs * 4 + 1000, cancellationToken)
                && (cancellationToken.IsCancellationRequested || paced.Pacer.FrameError is not null)) return null;
        }
        // The warmup wait's result is ignored; only cancellation or a frame error stops the probe
        // afterwards.
        paced.Pacer.WaitFrames(options.WarmupFrames, options.WarmupFrames * framePeriodMs * 4 + 3000, cancellationToken);
        if (cancellationToken.IsCancellationRequested || paced.Pacer.FrameError is not null) return null;

        // Delivery counts and card counters are snapshotted before the window so only its frames
        // are counted.
        long[]? effectsBefore = effects?.Delivered();
        long[]? slicesBefore = volume?.Delivered();
        IReadOnlyList<CardStats>? startStats = network ? show.TransportStats() : null;
        var clock = Stopwatch.StartNew();
        var window = paced.Measure(options.MeasureFrames, cancellationToken);
        if (window is null) return null;
        // At least 1 ms so the rate divisions below never divide by zero.
        double seconds = Math.Max(0.001, clock.Elapsed.TotalSeconds);

        // Per-frame times and CpuPart are filled only when the window held frames, and effect or
        // slice rates only when that load has active effects.
        var probe = new Probe
        {
            Universes = at.Universes, CpuUnits = at.CpuUnits,
            Effects2D = at.Effects2D, Slices3D = at.Slices3D,
            CpuFps = window.Fps,
            CpuMaxMs = window.Frames > 0 ? window.MaxMs : double.NaN,
            CpuOverruns = window.Overruns,
            CpuSampleMs = window.Frames > 0 ? window.MeanSampleMs : double.NaN,
            CpuSerialMs = window.Frames > 0 ? window.MeanSerialMs : double.NaN,
            CpuMergeMs = window.Frames > 0 ? window.MeanMergeMs : double.NaN,
            CpuPart = window.Frames > 0
                ? CpuBenchmark.LimitingPart(window.MeanSampleMs, window.MeanMergeMs,
                      window.MeanSerialMs - window.MeanMergeMs)
                : "",
            NetworkFps = double.NaN,
            EffectFps = effects is not null && effects.Active > 0 ? EffectLoad.SlowestFps(effectsBefore, effects.Delivered(), seconds) : double.NaN,
            SliceFps = volume is not null && volume.Active > 0 ? EffectLoad.SlowestFps(slicesBefore, volume.Delivered(), seconds) : double.NaN
        };
        // The network side is measured only when cards exist and this step sends any universes.
        if (network && at.Universes > 0)
        {
            var end = show.TransportStats();
            double bottleneck = double.MaxValue;
            foreach (var card in end)
            {
                // A card missing from the start snapshot is compared against zeroed stats.
                var start = startStats?.FirstOrDefault(c => c.CardKey == card.CardKey) ?? default;
                // Cards that neither sent packets nor completed frames in the window are not
                // counted as the bottleneck.
                if (card.PacketsSent - start.PacketsSent <= 0 && card.FramesCompleted == start.FramesCompleted) continue;
                bottleneck = Math.Min(bottleneck, (card.FramesCompleted - start.FramesCompleted) / seconds);
                probe.NetworkSkipped += card.FramesSkipped - start.FramesSkipped;
                probe.NetworkErrors += card.SendFailures - start.SendFailures;
            }
            // No active card leaves 0, which Judge reports as network limited.
            probe.NetworkFps = bottleneck == double.MaxValue ? 0 : bottleneck;
        }
        else if (!network && window.LaneFramesSkipped > 0) probe.CpuOverruns += (int)Math.Min(int.MaxValue, window.LaneFramesSkipped);
        return probe;
    }

    /// <summary>
    /// True when there is no load, false while any effect slot has delivered nothing.
    /// </summary>
    static bool AllDelivering(EffectLoad? load)
    {
        if (load is null) return true;
        foreach (long count in load.Delivered()) if (count == 0) return false;
        return true;
    }

    /// <summary>
    /// A probe held the show when every measured side sustained the target fps (with
    /// <paramref name="passRatio"/> of it), lost no load on any side, and kept the CPU
    /// window free of overruns.
    /// </summary>
    public static bool Judge(Probe probe, int fps, double passRatio) => Judge(probe, fps, passRatio, passRatio);

    /// <summary>
    /// As above, with effects and slices judged against <paramref name="effectPassRatio"/>
    /// of the target fps.
    /// </summary>
    public static bool Judge(Probe probe, int fps, double passRatio, double effectPassRatio)
    {
        // With 60 fps and ratios 0.99 and 0.95, the sides must reach 59.4 fps and effects and
        // slices 57 fps.
        double target = fps * passRatio;
        double effectTarget = fps * effectPassRatio;
        string limit = "";
        // Sides are checked in the order CPU, network, effects, slices, and only the first failure
        // is recorded.
        if (probe.CpuFps < target || probe.CpuOverruns > 0)
        {
            limit = "CpuLimited";
        }
        else if ((!double.IsNaN(probe.NetworkFps)
                  && (probe.NetworkFps < target || probe.NetworkErrors > 0 || probe.NetworkSkipped > 0)))
        {
            limit = "NetworkLimited";
        }
        else if (!double.IsNaN(probe.EffectFps) && probe.EffectFps < effectTarget)
        {
            limit = "EffectLimited";
        }
        else if (!double.IsNaN(probe.SliceFps) && probe.SliceFps < effectTarget)
        {
            limit = "SliceLimited";
        }
        probe.Limit = limit;
        probe.Held = limit.Length == 0;
        return probe.Held;
    }

    public static CombinedBenchmarkResult Run(Scenario full, Options options, DateTime timestampUtc, CancellationToken cancellationToken)
    {
        // A null options object falls back to the defaults.
        options ??= new Options();
        var result = new CombinedBenchmarkResult { TimestampUtc = timestampUtc, FullHouse = full, TargetFps = full?.Fps ?? 0 };
        // Without a frame rate or engine units there is nothing to run.
        if (full is null || full.Fps <= 0 || full.CpuUnits <= 0) { result.StopReason = "CombinedBenchmark.ZeroTarget"; return result; }
        if (cancellationToken.IsCancellationRequested) { result.StopReason = "CombinedBenchmark.Cancelled"; return result; }

        int fps = full.Fps;
        var overall = Stopwatch.StartNew();
        string? abortReason = null;
        var sockets = new List<UdpClient>();
        try
        {
            // The effect library, and volumes rendered as slice strips.
            var shaders = options.Shaders ?? GpuBenchmark.EffectLibrary();
            // Volumes use the first shader the library marks as a volume, else the first shader.
            string? volumeShader = shaders.FirstOrDefault(ELM.Model.Media.GLSL.GLSLMediaSource.shaderIsVolume)
                                   ?? shaders.FirstOrDefault();
            var cards = OpenCards(full.Nics, options, sockets);
            // The using declarations dispose in reverse order, paced show first and workload last,
            // all before the finally block closes the sockets.
            using var show = new ShowWorkload(new ShowWorkload.Options
            {
                Stages = full.Stages, LayersPerStage = full.LayersPerStage,
                Fps = fps, Workers = CpuBenchmark.EnginePoolSize(Environment.ProcessorCount),
                FeedEffects = options.FeedEffects, Cards = cards
            });
            using var effects = full.Effects2D > 0 && shaders.Count > 0
                ? new EffectLoad(shaders, full.EffectWidth, full.EffectHeight, fps) : null;
            using var volume = full.Slices3D > 1 && volumeShader is not null
                ? new EffectLoad(new[] { volumeShader }, full.EffectWidth, full.EffectHeight, fps, full.Slices3D) : null;
            // Every paced frame also advances the effect and slice loads.
            using var paced = new PacedShow(show, fps, frame => { effects?.Frame(frame); volume?.Frame(frame); });
            paced.Start();
            var search = CapacitySearch.LargestPassingFromTop(SCALE_STEPS, step =>
            {
                // Recording the reason before returning null lets the result explain why the
                // search stopped.
                if (cancellationToken.IsCancellationRequested) { abortReason = "Cancelled"; return null; }

                if (overall.ElapsedMilliseconds >= options.MaxTotalDurationMs) { abortReason = "CombinedBenchmark.TimeLimit"; return null; }
                var at = At(full, step / (double)SCALE_STEPS);
                // Each step re-splits its universes across the cards by their measured rates.
                if (cards != null) show.SetCardSplit(SplitUniverses(at.Universes, full.Nics));
                effects?.SetActive(at.Effects2D);
                if (volume != null)
                {
                    // The volume load is resliced to this step's slice count with one volume
                    // active, or switched off below two slices.
                    if (at.Slices3D > 1) { volume.Reslice(at.Slices3D); volume.SetActive(1); }
                    else volume.SetActive(0);
                }
                var probe = MeasureProbe(paced, show, cards is not null, effects, volume, at, options, cancellationToken);
                if (probe is null)
                {
                    abortReason = cancellationToken.IsCancellationRequested ? "Cancelled" : "CombinedBenchmark.NoFrames";
                    return null;
                }
                probe.Scale = step / (double)SCALE_STEPS;
                Judge(probe, fps, options.PassRatio, options.EffectPassRatio);
                if (effects?.FirstProblem() is null) _ = volume?.FirstProblem();
                result.Probes.Add(probe);
                return probe.Held;
            });
            // The held scale is the largest passing step over 20.
            result.Scale = search.Largest / (double)SCALE_STEPS;
            // When the search reports PassingFound, an abort reason set during the steps takes its
            // place.
            result.StopReason = search.StopReason == "PassingFound" ? (abortReason ?? "PassingFound") : search.StopReason;
            // Measured unless the search reported PassingFound with no passing step above zero.
            result.Measured = search.StopReason != "PassingFound" || search.Largest > 0;
            // Picks the lowest-scale failing probe above the held scale as the load that bound the
            // result.
            var binding = result.Probes.Where(p => !p.Held && p.Scale > result.Scale).OrderBy(p => p.Scale).FirstOrDefault();
            result.Limit = binding?.Limit ?? "";
            result.CpuPart = result.Limit == "CpuLimited" ? binding!.CpuPart ?? "" : "";
        }
        catch (Exception ex) { result.StopReason = "Failed:" + ex.GetType().Name; }
        finally
        {
            // Each socket is closed and disposed with its errors swallowed, so one failure does
            // not leave the rest open.
            foreach (var socket in sockets) { try { socket.Close(); } catch { } try { socket.Dispose(); } catch { } }
        }
        return result;
    }
}
