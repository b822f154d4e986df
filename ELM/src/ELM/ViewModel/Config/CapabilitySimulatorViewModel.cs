using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model.Benchmark;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ELM.Model.Diagnostics;
using ELM.View;
using static ELM.Model.Benchmark.ShowScaleBenchmark;

namespace ELM.ViewModel.Config;

/// <summary>
/// Capability page: one dial scaled by the show-scale levels, showing where this PC's last
/// measurement stands at the selected frame rate, where the current project stands, and what
/// that means card by card.
/// </summary>
public partial class CapabilitySimulatorViewModel : ObservableObject
{
    readonly Model.Console m_console;
    readonly View.IMainView m_mainView;
    CancellationTokenSource m_cts;

    /// <summary>
    /// The measurement method this build writes; a saved profile from an older method is ignored.
    /// </summary>
    public const int CURRENT_MEASUREMENT_METHOD = 5;

    /// <summary>Set once the saved profile has been read this session.</summary>
    bool m_loadedProfile;
    /// <summary>Set when a saved profile from an older method was found and ignored.</summary>
    bool m_droppedOlderProfile;

    public CapabilitySimulatorViewModel(Model.Console console, View.IMainView mainView)
    {
        m_console = console;
        m_mainView = mainView;

        foreach (var level in Model.Benchmark.ShowScale.Levels)
            Levels.Add(new LevelViewModel(level));
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))]
    bool _isRunning;

    public bool IsIdle => !IsRunning;

    /// <summary>The frame rates the selector offers.</summary>
    public IReadOnlyList<int> FrameRates => Model.Benchmark.ShowScale.FRAME_RATES;

    [ObservableProperty] int _selectedFps = 44;

    /// <summary>The whole dial, one entry per level shown beneath it.</summary>
    public ObservableCollection<LevelViewModel> Levels { get; } = new();

    [ObservableProperty] string _statusText = "";

    /// <summary>Where this machine stands on the dial, as far as its last measurement reached.</summary>
    [ObservableProperty] string _pcHeadline = "";
    [ObservableProperty] double _pcPosition = -0.5;
    [ObservableProperty] bool _hasPcPosition;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLimitText))] string _limitText = "";

    public bool HasLimitText => !string.IsNullOrEmpty(LimitText);

    /// <summary>
    /// Whether the PC has a position on the dial below the top of the scale.
    /// </summary>
    [ObservableProperty] bool _showHubLine;

    public double ScaleMinimum => -0.5;
    public double ScaleMaximum => ShowScale.Top + 0.5;

    /// <summary>Where the current project sits on the dial.</summary>
    [ObservableProperty] double _projectPosition = -0.5;
    [ObservableProperty] bool _hasProjectPosition;

    /// <summary>"Your project: between Small and Medium — 4 universes, 2 stages, …".</summary>
    [ObservableProperty] string _projectHeadline = "";

    /// <summary>What that means or does not mean about the last measurement — may be empty.</summary>
    [ObservableProperty] string _projectVerdict = "";

    /// <summary>
    /// The measurement the screen is showing, in words: when it was taken, the frame rate the
    /// figure is at, whether the network was part of it, how it stopped, and whether it was
    /// taken on an unoptimised build. May be empty.
    /// </summary>
    [ObservableProperty] string _measurementNote = "";

    /// <summary>The card-by-card consequences of the last measurement — one sentence per card.</summary>
    public ObservableCollection<string> CardLines { get; } = new();

    /// <summary>The NICs offered for measuring, one row per NIC.</summary>
    public ObservableCollection<BenchmarkNic> Nics { get; } = new();

    /// <summary>
    /// True when nothing usable could be enumerated (no physical NIC with an address). Loopback
    /// is deliberately not counted: loopback is in <see cref="Nics"/> already, so a machine
    /// that can only reach itself still gets offered the one thing it can be tested with.
    /// Set by <see cref="refreshNics"/>.
    /// </summary>
    [ObservableProperty] bool _hasNoNics;

    /// <summary>How profiles are written and read.</summary>
    static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = true,
        IncludeFields = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>When set, the folder results are kept in instead of the data folder.</summary>
    internal static string s_benchmarkDirOverride;

    readonly Dictionary<int, ShowScaleResult> m_results = new();

    /// <summary>
    /// Populates the card list if it is empty, restores the saved readings once per session,
    /// and refreshes the page.
    /// </summary>
    public void onLoaded()
    {
        if (Nics.Count == 0)
            refreshNics();

        if (!m_loadedProfile)
        {
            m_loadedProfile = true;
            var saved = tryLoadLastProfile();
            if (saved?.Scale != null)
            {
                // Entries with no frame rate are skipped. A reading already held for a frame rate
                // wins over the saved one, so a result set earlier in the session is not
                // overwritten.
                foreach (var r in saved.Scale)
                    if (r != null && r.Fps > 0 && !m_results.ContainsKey(r.Fps))
                        m_results[r.Fps] = r;
            }
        }

        refresh();
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // The check on IsRunning keeps runUnattendedAsync's own change of SelectedFps from
        // triggering a mid-run refresh.
        if (e.PropertyName == nameof(SelectedFps) && !IsRunning)
            refresh();  // a reading is per frame-rate: show the new choice's reading or its absence, don't keep the old one.
    }

    internal void refresh()
    {
        // SelectedFps can be zero or negative if bound badly, so 44 is used as the fallback, the
        // same default as the field.
        var fps = SelectedFps > 0 ? SelectedFps : 44;

        m_results.TryGetValue(fps, out var result);
        var pc = describePc(result, fps);
        HasPcPosition = pc.HasPosition;
        PcPosition = pc.SliderValue;
        PcHeadline = pc.Headline;
        LimitText = pc.Limit;
        // The hub line is hidden once the PC reaches the top of the scale, where the limit text
        // reads that nothing held it back. It is only read when HasPosition is true, which implies
        // result is non-null.
        ShowHubLine = pc.HasPosition && result.Position < Model.Benchmark.ShowScale.Top;
        MeasurementNote = describeMeasurement(result);

        CardLines.Clear();
        foreach (var line in describeCards(result))
            CardLines.Add(line);

        // The status is left alone during a run so progress messages are not replaced. A dropped
        // older profile is mentioned only while nothing at this frame rate has been measured.
        if (!IsRunning)
            StatusText = result is { Measured: true }
                ? ""
                : m_droppedOlderProfile
                    ? Localizer.T("An earlier result cannot be read as the same test and was ignored."
                                  , "ShowScaleProfileDroppedTxt")
                    : Localizer.T("Measure at %1 fps to find out.", "ShowScaleIdleTxt", fps);

        var project = readProject();
        var projectPosition = Model.Benchmark.ShowScale.PositionFor(project.Universes, project.Stages, project.Effects, project.ThreeDStages);
        HasProjectPosition = !double.IsNaN(projectPosition);
        ProjectPosition = HasProjectPosition ? sliderValue(projectPosition) : ScaleMinimum;
        ProjectHeadline = HasProjectPosition ? describeProject(project, projectPosition) : "";
        ProjectVerdict = HasProjectPosition ? describeVerdict(result, projectPosition, fps) : "";
    }

    public async Task runAsync()
    {
        if (IsRunning)
            return;

        var fps = SelectedFps > 0 ? SelectedFps : 44;

        var hasCard = Nics.Any(a => a.IsSelected && !a.Loopback);

        bool confirmed;
        try
        {
            confirmed = hasCard
                ? await m_mainView.showConfirmMessage(
                    "Unicast is one card's answer to one address, and a multicast benchmark"
                    + " pins each reading to one card too — a supply-side test watches the"
                    + " signal in, so any card can carry it."
                    + "\n\nPick one card in Network for the other route, or measure this way"
                    + " round if this is what you mean.",
                    "Cancel",
                    "Use this",
                    "Cancel")
                : await m_mainView.showConfirmMessage(
                    "The benchmark runs unattended — no prompts, no setup — and"
                    + " puts the project away while it measures: DMX output is"
                    + " torn down (it reopens when the benchmark finishes). Two"
                    + " cards can count as 1 or 2 universes per interface, by OS;"
                    + " a card that drops packets is one it plainly cannot keep up"
                    + " with, whichever."
                    + "\n\nEverything is saved to media\\Benchmark."
                    + "\n\nOne network card, or four at once?",
                    "Cancel",
                    "Run unattended",
                    "Cancel");
        }
        catch (Exception ex)
        {
            m_mainView?.EventHandler?.onError("The test could not be run.", ex);
            return;
        }

        if (!confirmed)
            return;

        await runUnattendedAsync(fps);
    }

    /// <summary>
    /// Runs the test with nobody at the screen: pauses the project and turns DMX output off for
    /// as long as the measurement runs, then restores both. A finished measurement is kept for
    /// its frame rate and saved; a cancelled one is not.
    /// </summary>
    internal async Task<ShowScaleResult> runUnattendedAsync(int fps, int maxTotalDurationMs = 120000)
    {
        if (IsRunning)
            return null;

        // An unsupported frame rate falls back to 44 rather than failing, so a result is always
        // stored under a rate the selector can show.
        if (!ShowScale.FRAME_RATES.Contains(fps))
            fps = 44;

        m_cts = new CancellationTokenSource();
        var token = m_cts.Token;

        // The defaults assume a running, unpaused show with output on, so if reading the console
        // state throws, the finally block restores to output on rather than leaving the show dark.
        var pausedBefore = false;
        var dmxBefore = true;
        try
        {
            pausedBefore = m_console.Paused;
            dmxBefore = m_console.IsDMXOutputActive;
        }
        catch { }

        IsRunning = true;
        StatusText = Localizer.T("Putting the project away, then measuring the PC itself…"
                                 , "ShowScalePreparingTxt");
        // Each step is guarded on its own so a failure to pause does not stop output being torn
        // down, and neither stops the measurement from starting.
        try { m_console.Paused = true; } catch { }
        try { m_console.IsDMXOutputActive = false; } catch { }

        ShowScaleResult result = null;
        try
        {
            var options = optionsFor(fps, Nics.Where(a => a.IsSelected).ToList(), maxTotalDurationMs);
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // OnProbe is called from the worker thread that Task.Run starts, so the status text is
            // marshalled back to the UI dispatcher. The IsRunning check drops progress messages
            // that arrive after the run has ended, so they cannot overwrite the final status.
            options.OnProbe = rig =>
            {
                var text = Localizer.T("Measuring at %1 — %2", "ShowScaleProgressTxt"
                                       , positionName(rig.Position), describeRig(rig));
                dispatcher?.BeginInvoke(new Action(() =>
                {
                    if (IsRunning)
                        StatusText = text;
                }));
            };
            // The benchmark can return normally after cancellation instead of throwing, so the
            // token is checked again below. Either way, a cancelled run is neither kept nor saved.
            result = await Task.Run(() => Model.Benchmark.ShowScaleBenchmark.Run(options, DateTime.UtcNow, token), token);

            if (token.IsCancellationRequested)
                StatusText = Localizer.T("Cancelled — nothing was saved.", "ShowScaleCancelledTxt");
            else
            {
                m_results[fps] = result;
                // Setting SelectedFps while IsRunning is still true does not trigger a refresh
                // from OnPropertyChanged; the finally block does the single refresh instead.
                SelectedFps = fps;

                // Saving runs off the UI thread because it reads and writes files. trySaveProfile
                // logs its own failures, so a failed save never turns a finished measurement into
                // an error.
                await Task.Run(() => saveResult(result));

                StatusText = describeStop(result);
            }
        }
        catch (OperationCanceledException)
        {
            StatusText = Localizer.T("Cancelled — nothing was saved.", "ShowScaleCancelledTxt");
        }
        catch (Exception ex)
        {
            StatusText = Localizer.T("Could not measure: %1", "ShowScaleFailedTxt", ex.Message);
        }
        finally
        {
            // Output is restored before un-pausing, the reverse of the order they were changed in,
            // so the show always comes back to the state it was in before the run.
            try { m_console.IsDMXOutputActive = dmxBefore; } catch { }
            try { m_console.Paused = pausedBefore; } catch { }

            IsRunning = false;
            try { m_cts?.Dispose(); } catch { }
            m_cts = null;

            // refresh() replaces the status with the idle text when there is no measured result,
            // so the outcome message is captured first and put back afterwards.
            var kept = StatusText;
            refresh();
            if (!string.IsNullOrEmpty(kept))
                StatusText = kept;
        }

        return result;
    }

    internal void setResult(ShowScaleResult result)
    {
        if (result == null)
            return;

        m_results[result.Fps] = result;
        refresh();
    }

    public void cancel()
    {
        try { m_cts?.Cancel(); }
        catch { }
        StatusText = Localizer.T("Cancelling…", "ShowScaleCancellingTxt");
    }

    /// <summary>Builds the benchmark options for a frame rate and the cards to measure through.</summary>
    internal static ShowScaleBenchmark.Options optionsFor(int fps, IReadOnlyList<BenchmarkNic> cards, int maxTotalDurationMs)
    {
        var options = new ShowScaleBenchmark.Options { Fps = fps, MaxTotalDurationMs = maxTotalDurationMs };

        // Cards without an address are dropped before the weights are computed, so the weights
        // array lines up index for index with this list.
        var ticked = (cards ?? Array.Empty<BenchmarkNic>()).Where(a => !string.IsNullOrEmpty(a?.Ip)).ToList();
        var weights = shareWeights(ticked);
        for (var i = 0; i < ticked.Count; i++)
        {
            var nic = ticked[i];
            options.Nics.Add(new CombinedBenchmark.NicShare
            {
                Ip = nic.Ip,
                BroadcastIp = string.IsNullOrEmpty(nic.BroadcastIp) ? nic.Ip : nic.BroadcastIp,
                Name = nic.Name,
                LinkSpeedBps = nic.LinkSpeedBps,
                Loopback = nic.Loopback,
                Weight = weights[i],
                MaxPps = 1.0
            });
        }
        return options;
    }

    /// <summary>Each ticked card's share of the test — the project's universes on it when every
    /// card carries some, otherwise its link speed (1 Gbps when that is unknown).</summary>
    internal static double[] shareWeights(IReadOnlyList<BenchmarkNic> ticked)
    {
        if (ticked == null || ticked.Count == 0)
            return Array.Empty<double>();

        // Universe counts are used only when every card carries some. Mixing universe counts with
        // link speeds would put different units in the same set of weights. For example, two cards
        // with 4 and 12 universes share the test 1:3, while a 1 Gbps card and an unknown-speed
        // card split it 1:1.
        if (ticked.All(a => a.ProjectUniverses > 0))
            return ticked.Select(a => (double)a.ProjectUniverses).ToArray();

        return ticked.Select(a => a.LinkSpeedBps > 0 ? (double)a.LinkSpeedBps : 1e9).ToArray();
    }

    static bool isLoopback(string ip)
        => !string.IsNullOrEmpty(ip) && ip.StartsWith("127.", StringComparison.Ordinal);

    /// <summary>
    /// Re-reads the enumerable NICs and lists them, keeping any existing selection choices so
    /// a user's pick survives the page being re-entered.
    /// </summary>
    public void refreshNics()
    {
        // Only choices the user actually changed are carried over, so cards they never touched go
        // back to the default of ticked when cabled.
        var saved = Nics
            .Where(a => a.UserChanged)
            .ToDictionary(a => a.Ip, a => a.IsSelected, StringComparer.Ordinal);

        List<NetworkBenchmark.NicInfo> nics;
        try { nics = NetworkBenchmark.EnumerateNics(); }
        catch (Exception ex)
        {
            Log.Warn("capability: NIC enumeration failed: " + ex.Message);
            nics = new();
        }

        var outputAdapter = readOutputAdapter();
        Dictionary<string, int> inUse;
        try { inUse = m_console?.OutputManager?.ArtnetUniversesInUseByNic() ?? new(); }
        catch { inUse = new(); }

        Nics.Clear();
        foreach (var n in nics)
        {
            // Loopback addresses from enumeration are skipped because one loopback row is always
            // appended below; otherwise it would appear twice.
            if (n is null || n.HasNoIpAddress || string.IsNullOrEmpty(n.Ip) || isLoopback(n.Ip))
                continue;

            var mac = CombinedBenchmark.MacFor(n.Ip);
            var isOutput = outputAdapter != null
                           && (outputAdapter.ip == n.Ip
                               || (!string.IsNullOrEmpty(mac)
                                   && string.Equals(outputAdapter.mac, mac, StringComparison.OrdinalIgnoreCase)));

            // Universes filed under the empty key belong to whichever adapter is bound for output,
            // so they are only counted on that card. Universes keyed by MAC are added on top of
            // them.
            var universes = (isOutput && inUse.TryGetValue("", out var literal) ? literal : 0)
                            + (!string.IsNullOrEmpty(mac) && inUse.TryGetValue(mac, out var byMac) ? byMac : 0);

            var hasCable = isOutput || (!string.IsNullOrEmpty(mac) && inUse.ContainsKey(mac));
            // An inactive card is still listed when the project sends output through it, so a
            // disconnected output card stays visible.
            if (!n.IsActive && !hasCable)
                continue;

            Nics.Add(new BenchmarkNic(
                n.Name, n.Ip, n.BroadcastIp, n.LinkSpeedBps, false, universes,
                saved.TryGetValue(n.Ip, out var s) ? s : hasCable));
        }

        var outputIsLoopback = outputAdapter != null && isLoopback(outputAdapter.ip);
        Nics.Add(new BenchmarkNic(
            Localizer.T("Loopback on this PC — no hardware involved, so this is where the"
                        + " limit is", "ShowScaleLoopbackTxt"), "127.0.0.1", "127.0.0.1", 0,
            true, outputIsLoopback && inUse.TryGetValue("", out var loopbackCount) ? loopbackCount : 0,
            saved.TryGetValue("127.0.0.1", out var loopbackSel) ? loopbackSel : outputIsLoopback));

        // Loopback is always present, so an empty list of physical cards leaves Nics holding only
        // loopback rows.
        HasNoNics = Nics.All(a => a.Loopback);
    }

    /// <summary>The adapter the Art-Net output is currently bound to, or null.</summary>
    Model.NetworkAdapter readOutputAdapter()
    {
        try { return m_console?.OutputManager?.ArtnetOutputServer?.CurNetworkAdapter; }
        catch { return null; }
    }

    /// <summary>A dial position clamped to the dial, half a step beyond either end.</summary>
    internal static double sliderValue(double position)
    {
        // NaN and negatives share the slot half a step below the first level, and anything past
        // Top goes half a step above it, matching ScaleMinimum and ScaleMaximum. For example, with
        // Top = 5, a position of 7 is shown at 5.5.
        if (double.IsNaN(position))
            return -0.5;
        if (position < 0)
            return -0.5;
        if (position > ShowScale.Top)
            return ShowScale.Top + 0.5;
        return position;
    }

    internal struct PcText
    {
        public bool HasPosition;
        public double SliderValue;
        public string Headline;
        public string Limit;
    }

    /// <summary>The PC's needle, headline and limit for a measurement at a frame rate.</summary>
    internal static PcText describePc(ShowScaleResult result, int fps)
    {
        var text = new PcText { SliderValue = -0.5, Headline = "", Limit = "" };
        if (result == null || !result.Measured)
            return text;

        text.HasPosition = true;
        text.SliderValue = sliderValue(result.Position);
        if (result.Position < 0)
            text.Headline = Localizer.T("This PC: below %1 at %2 fps", "ShowScalePcBelowTxt"
                                        , levelName(ShowScale.Levels[0]), fps);
        else
        {
            var rig = ShowScale.RigAt(result.Position);
            text.Headline = ShowScale.IsOnLevel(result.Position)
                ? Localizer.T("This PC: %1 at %2 fps — %3", "ShowScalePcOnLevelTxt"
                              , levelName(ShowScale.LevelAt(result.Position)), fps, describeRig(rig))
                : Localizer.T("This PC: between %1 and %2 at %3 fps — %4", "ShowScalePcBetweenTxt"
                              , levelName(ShowScale.LevelAt(result.Position))
                              , levelName(ShowScale.Levels[(int)Math.Floor(result.Position) + 1])
                              , fps, describeRig(rig));
        }

        text.Limit = result.Position >= ShowScale.Top
            ? Localizer.T("Nothing held it back within the scale.", "ShowScaleNoLimitTxt")
            : describeLimit(result.Limit, result.CpuPart, result.LimitCard);
        return text;
    }

    /// <summary>The limit in words, naming the card when the network is what held it back.</summary>
    internal static string describeLimit(string limit, string cpuPart, string card)
    {
        // The card is named only when the advice is Network and a card is known. Every other case
        // falls through to the generic advice.
        if (ShowScale.AdviceFor(limit, cpuPart) != ShowScale.Advice.Network || string.IsNullOrEmpty(card))
            return describeLimit(limit, cpuPart);

        return Localizer.T("The network card %1 is what holds it back.", "ShowScaleLimitCardTxt", card);
    }

    /// <summary>One sentence per card about the traffic it carried in the last measurement.</summary>
    internal static List<string> describeCards(ShowScaleResult result)
    {
        var lines = new List<string>();
        if (result == null || !result.Measured)
            return lines;

        // After a network stop, the cards measured at the failing step are shown so the cards that
        // dropped packets can be named. Otherwise the cards at the reached position are shown.
        var atLimit = result.Limit == "Network" && result.CardsAtLimit is { Count: > 0 };
        var cards = atLimit ? result.CardsAtLimit : result.CardsAtPosition;
        if (cards == null)
            return lines;

        var culture = CultureInfo.CurrentCulture;
        foreach (var card in cards)
        {
            var label = card.Loopback
                ? Localizer.T("%1 (loopback)", "ShowScaleCardLoopbackTxt", card.Label)
                : card.Label;
            // A NaN link use or a zero link speed cannot give a percentage, so the text says the
            // speed is unknown instead of showing NaN% or dividing by zero.
            var link = double.IsNaN(card.LinkUse) || card.LinkBps <= 0
                ? Localizer.T("link speed unknown", "ShowScaleCardLinkUnknownTxt")
                : Localizer.T("%1 of %2", "ShowScaleCardLinkUseTxt"
                              , card.LinkUse.ToString("P0", culture), linkSpeedText(card.LinkBps));
            lines.Add(atLimit && !card.Held
                ? Localizer.T("%1 could not hold %2 universes at %3 packets/s (%4).", "ShowScaleCardDroppedTxt"
                              , label, card.Universes, card.PacketsPerSecond, link)
                : Localizer.T("%1 carried %2 universes at %3 packets/s (%4).", "ShowScaleCardHeldTxt"
                              , label, card.Universes, card.PacketsPerSecond, link));
        }
        return lines;
    }

    internal static string linkSpeedText(long bps)
    {
        var culture = CultureInfo.CurrentCulture;
        // For example, 2500000000 reads as 2.5 Gbps and 100000000 reads as 100 Mbps.
        if (bps >= 1000000000L)
            return Localizer.T("%1 Gbps", "ShowScaleGbpsTxt", (bps / 1e9).ToString("0.#", culture));

        return Localizer.T("%1 Mbps", "ShowScaleMbpsTxt", (bps / 1e6).ToString("0", culture));
    }

    /// <summary>What would take the PC further, from what held it back.</summary>
    internal static string describeLimit(string limit, string cpuPart)
    {
        switch (ShowScale.AdviceFor(limit, cpuPart))
        {
            case ShowScale.Advice.MoreCores:
                return Localizer.T("More CPU cores would take it further.", "ShowScaleAdviceMoreCoresTxt");
            case ShowScale.Advice.FasterCores:
                return Localizer.T("Faster CPU cores would take it further.", "ShowScaleAdviceFasterCoresTxt");
            case ShowScale.Advice.Network:
                return Localizer.T("The network is what holds it back.", "ShowScaleAdviceNetworkTxt");
            case ShowScale.Advice.Graphics:
                return Localizer.T("The graphics card is what holds it back.", "ShowScaleAdviceGraphicsTxt");
            default:
                return "";
        }
    }

    internal static string describeRig(ShowScale.Rig rig)
    {
        var culture = CultureInfo.CurrentCulture;
        var layers = rig.MinLayers != rig.MaxLayers
            ? rig.MinLayers.ToString("0", culture) + "–" + rig.MaxLayers.ToString("0", culture)
            : rig.MinLayers.ToString("0", culture);

        return Localizer.T("%1 universes, %2 stages, %3 layers, %4, %5 effects", "ShowScaleRigTxt"
                           , rig.Universes, rig.Stages, layers, describeThreeD(rig.ThreeDStages), rig.Effects);
    }

    internal static string describeThreeD(int count)
    {
        if (count <= 0)
            return Localizer.T("no 3D stage", "ShowScaleNoThreeDTxt");
        if (count == 1)
            return Localizer.T("one 3D stage", "ShowScaleOneThreeDTxt");
        return Localizer.T("%1 3D stages", "ShowScaleThreeDTxt", count);
    }

    internal static string levelName(ShowScale.Level level) => Localizer.T(level.NameKey, level.Name);

    internal static string positionName(double position)
    {
        if (double.IsPositiveInfinity(position) || position > ShowScale.Top)
            return Localizer.T("beyond %1", "ShowScaleBeyondTxt", levelName(ShowScale.Levels[5]));

        if (position < 0)
            return Localizer.T("below %1", "ShowScaleBelowTxt", levelName(ShowScale.Levels[0]));

        if (ShowScale.IsOnLevel(position))
            return levelName(ShowScale.LevelAt(position));

        return Localizer.T("between %1 and %2", "ShowScaleBetweenTxt"
                           , levelName(ShowScale.LevelAt(position))
                           , levelName(ShowScale.Levels[(int)Math.Floor(position) + 1]));
    }

    internal static string describeProject(ProjectSize project, double position)
    {
        var size = Localizer.T("%1 universes, %2 stages, %3 effects, %4", "ShowScaleProjectSizeTxt"
                               , project.Universes, project.Stages, project.Effects, describeThreeD(project.ThreeDStages));
        return Localizer.T("Your project: %1 — %2", "ShowScaleProjectTxt", positionName(position), size);
    }

    internal static string describeVerdict(ShowScaleResult result, double position, int fps)
    {
        if (result == null || !result.Measured || double.IsNaN(position))
            return "";

        // The test is written negated so that a NaN result position counts as not carrying the
        // project. The small tolerance lets a project sitting exactly on the PC's position count
        // as fitting despite rounding.
        if (!(result.Position >= 0 && position <= result.Position + 1e-9))
            return Localizer.T("This PC has not been measured to carry it at %1 fps.", "ShowScaleVerdictBeyondTxt", fps);

        return Localizer.T("This PC has been measured to carry it at %1 fps.", "ShowScaleVerdictFitsTxt", fps);
    }

    internal static string describeMeasurement(ShowScaleResult result)
    {
        if (result == null || !result.Measured)
            return "";

        var text = Localizer.T("Measured %1 at %2 fps.", "ShowScaleMeasuredTxt", result.TimestampUtc.ToLocalTime(), result.Fps);
        // An empty adapter means no card was chosen at all; a named adapter means one was chosen
        // but its network part did not run.
        if (!result.NetworkTested)
            text = text + " " + (string.IsNullOrEmpty(result.Adapter)
                ? Localizer.T("No network card was part of it.", "ShowScaleNoNetworkTxt")
                : Localizer.T("The network card was not tested.", "ShowScaleNetworkUntestedTxt"));

        if (result.StopReason == "TimeLimit")
            text = text + " " + Localizer.T("The time limit ended it early.", "ShowScaleTimeLimitTxt");

        if (result.UnoptimisedBuild)
            text = text + " " + Localizer.T("Taken on an unoptimised build.", "ShowScaleUnoptimisedTxt");

        return text;
    }

    internal static string describeStop(ShowScaleResult result)
    {
        if (result == null)
            return Localizer.T("No result could be measured.", "ShowScaleNoResultTxt");

        if (result.StopReason == "Cancelled")
            return Localizer.T("Stopped before the end.", "ShowScaleStoppedTxt");

        if (result.StopReason == "Error")
            return Localizer.T("The test stopped on an error.", "ShowScaleStopErrorTxt");

        if (!result.Measured)
            return Localizer.T("No result could be measured.", "ShowScaleNoResultTxt");

        return Localizer.T("Done — the result is saved.", "ShowScaleDoneTxt");
    }

    internal struct ProjectSize
    {
        public int Universes;
        public int Stages;
        public int Effects;
        public int ThreeDStages;
    }

    /// <summary>What is planned now, counted the way the model counts it.</summary>
    ProjectSize readProject()
    {
        try
        {
            // The model counts each effect once across stages. The same media shown on several
            // stages or layers is counted once, by reference, and each 3D stage adds one effect.
            var universes = Math.Max(0, m_console?.OutputManager?.NbUniversesInUse() ?? 0);

            int stages = 0, effects = 0, threeD = 0;
            var userStages = m_console?.UserStages;
            if (userStages != null)
            {
                stages = userStages.Count;

                var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
                foreach (var stage in userStages)
                {
                    if (stage.CurrentMediaSlot != null)
                        seen.Add(stage.CurrentMediaSlot);
                    foreach (var layer in stage.ExtraLayers ?? [])
                        if (layer != null && layer.IsEnabled && layer.Media != null)
                            seen.Add(layer.Media);
                }
                effects = seen.Count;
            }

            threeD = m_console?.VoxelStages?.Count ?? 0;
            effects += threeD;

            return new ProjectSize { Universes = universes, Stages = stages, Effects = effects, ThreeDStages = threeD };
        }
        catch { return default; }
    }

    /// <summary>The folder results live in — ELM's data folder, so a shared install doesn't write into `Program Files`.</summary>
    static string benchmarkDir() => s_benchmarkDirOverride ?? Path.Combine(Model.SystemInfo.getDataDirectory(), "Benchmark");

    static string currentProfilePath() => Path.Combine(benchmarkDir(), "ShowScaleBenchmark.json");

    static string historyDir() => Path.Combine(benchmarkDir(), "ShowScaleBenchmark.history");

    /// <summary>
    /// Reads this machine's saved profile back; null when there is none, it cannot be read, or
    /// it was measured with an older method.
    /// </summary>
    internal CapabilityProfile tryLoadLastProfile()
    {
        try
        {
            var path = currentProfilePath();
            if (!File.Exists(path))
                return null;

            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
                return null;

            return validateProfile(JsonSerializer.Deserialize<CapabilityProfile>(json, s_jsonOptions));
        }
        catch (Exception ex)
        {
            Log.Warn("capability: tried to restore last reading, but it could not be read: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Drops a profile measured with an older method, remembering that one was dropped, and
    /// makes sure a kept profile's list of readings is not null.
    /// </summary>
    internal CapabilityProfile validateProfile(CapabilityProfile profile)
    {
        if (profile == null)
            return null;

        // Profiles from an older method are dropped whole, and the flag drives the status text
        // saying an earlier result was ignored.
        if (profile.Method < CURRENT_MEASUREMENT_METHOD)
        {
            m_droppedOlderProfile = true;
            return null;
        }

        profile.Scale ??= new();
        return profile;
    }

    internal ShowScaleResult resultAt(int fps) => m_results.TryGetValue(fps, out var result) ? result : null;

    /// <summary>
    /// Keeps each frame rate's own measurement, rather than simply replacing the one old
    /// result with a new one at a different frame rate — the screen stops pretending one
    /// number answers every frame rate.
    /// </summary>
    internal void saveResult(ShowScaleResult result)
    {
        // Unmeasured results and results from unoptimised builds stay in memory for the session
        // but are never written, so the saved figures come only from measured runs on optimised
        // builds.
        if (result == null || !result.Measured || result.UnoptimisedBuild)
            return;

        // The saved profile is read back and merged, so readings at other frame rates survive. A
        // profile from an older method reads as null, so it is replaced rather than merged.
        var profile = tryLoadLastProfile() ?? new CapabilityProfile();
        // The list is ordered by frame rate with one entry per rate, and the new reading replaces
        // any earlier one at the same rate.
        profile.Scale = (profile.Scale ?? new())
                        .Where(r => r != null && r.Fps != result.Fps)
                        .Append(result)
                        .OrderBy(r => r.Fps)
                        .ToList();

        var machine = m_console?.SystemInfo;
        profile.Machine = new MachineInfo
        {
            Hostname = Environment.MachineName,
            CpuName = machine?.CPU ?? "",
            LogicalCores = Environment.ProcessorCount
        };
        profile.AppVersion = machine?.AppVersion?.ToString() ?? "";
        // A result with no timestamp is stamped with the current time, so the history file name
        // below never falls back to year 1.
        profile.SavedUtc = result.TimestampUtc == default ? DateTime.UtcNow : result.TimestampUtc;
        profile.Method = CURRENT_MEASUREMENT_METHOD;

        trySaveProfile(profile);
    }

    /// <summary>Writes the file and a copy in the history folder; any failure is logged, never surfaced.</summary>
    internal void trySaveProfile(CapabilityProfile profile)
    {
        try
        {
            Directory.CreateDirectory(benchmarkDir());
            Directory.CreateDirectory(historyDir());

            var json = JsonSerializer.Serialize(profile, s_jsonOptions);
            File.WriteAllText(currentProfilePath(), json);

            // Two saves within the same second write the same history file name, so the later one
            // overwrites the earlier.
            var stamp = (profile.SavedUtc == default ? DateTime.UtcNow : profile.SavedUtc)
                        .ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
            File.WriteAllText(Path.Combine(historyDir(), $"ShowScaleBenchmark_{stamp}.json"), json);
        }
        catch (Exception ex)
        {
            Log.Warn("capability: could not save the reading (the test itself still worked): " + ex.Message);
        }
    }

    /// <summary>One level of the dial, with its name and the rig it stands for.</summary>
    public sealed class LevelViewModel
    {
        public LevelViewModel(ShowScale.Level level)
        {
            Level = level;
            Name = levelName(level);
            // IndexOf uses the level's position in Levels as its dial position, so the description
            // matches the rig at that step.
            Description = describeRig(ShowScale.RigAt(ShowScale.Levels.ToList().IndexOf(level)));
        }

        public ShowScale.Level Level { get; }
        public string Name { get; }
        public string Description { get; }
    }
}
