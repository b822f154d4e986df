/*
 * Tracks the beat in a stream of magnitude spectra, one ProcessFrame call per analysis hop, and
 * publishes tempo, beat phase, confidence, a dominant band, per-band onset strengths and an
 * adaptive trigger frequency window. Each frame goes through sub-band spectral flux and an
 * adaptive onset threshold into 376-frame ring buffers. At a fixed frame interval those rings feed
 * autocorrelation tempo scoring, candidate confirmation and a dominant-band rhythm score, while
 * the phase accumulator and the trigger-window tracker run every frame. All analysis state belongs
 * to the thread calling ProcessFrame. SeedTempo, NudgeOctave and Speed hand requests over through
 * interlocked or volatile fields that ProcessFrame consumes at its start, and outputs leave
 * through volatile writes.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace ELM.Model.Audio;

public sealed partial class BeatDetector : IBeatDetectorOutput
{
    /// <summary>
    /// Six analysis bands; BandLowHz, BandHighHz and the per-band arrays hold one entry per band.
    /// </summary>
    private const int BandCount = 6;
    /// <summary>
    /// Length of the flux and onset rings in frames, and also the normal-mode tempo window and
    /// warm-up; at 44.1 kHz with a 512-sample hop (about 86.1 frames per second) it spans roughly
    /// 4.4 seconds.
    /// </summary>
    private const int HistorySize = 376;
    /// <summary>
    /// Normal mode re-estimates tempo every 47 frames; 376 is exactly 8 × 47, so the first estimate
    /// falls on the frame the ring first fills.
    /// </summary>
    private const int TempoUpdateInterval = 47;
    /// <summary>
    /// Tempo search limits; the constructor turns them into the lag range _minLag.._maxLag in
    /// frames.
    /// </summary>
    private const double MinBpm = 60.0;
    private const double MaxBpm = 200.0;
    /// <summary>
    /// FoldTempo halves or doubles a tempo into this range, so scored tempos come back between 80
    /// and 160 BPM.
    /// </summary>
    private const double FoldedMinBpm = 80.0;
    private const double FoldedMaxBpm = 160.0;
    /// <summary>
    /// The onset threshold is the window median plus this fraction of the window mean.
    /// </summary>
    private const double OnsetThresholdMultiplier = 0.8;
    /// <summary>
    /// Half-width of the onset window, giving a 7-frame window.
    /// </summary>
    private const int OnsetWindowHalf = 3;
    /// <summary>
    /// Tempo the beat period starts from, in the constructor and after Reset.
    /// </summary>
    private const double PriorCenterBpm = 120.0;
    private const double RhythmScoreSmoothAlpha = 0.1;
    /// <summary>
    /// Number of past raw spectra kept in _magHistory; flux compares each bin with the largest of
    /// them, so a rise must exceed all of the last three frames.
    /// </summary>
    private const int MaxFilterWidth = 3;
    /// <summary>
    /// ScoreTempo's comb averages up to this many multiples of each lag, limited by the window
    /// length.
    /// </summary>
    private const int CombHarmonics = 4;
    /// <summary>
    /// Lag in frames at which the Rayleigh weight lag/σ²·exp(−lag²/2σ²) peaks; the weight falls off
    /// on both sides.
    /// </summary>
    private const double RayleighSigma = 23.0;
    /// <summary>
    /// Fraction of the phase error removed per correction; ComputeConfidence also uses it as the
    /// weight of the ACF term.
    /// </summary>
    private const double PhaseCorrectGain = 0.4;
    /// <summary>
    /// Phase distance from a beat boundary (0 or 1) within which a strong onset can pull the phase.
    /// </summary>
    private const double PhaseCorrectWindow = 0.15;
    /// <summary>
    /// A frame's weighted flux must exceed this multiple of its long-run mean to correct the phase;
    /// ComputeConfidence also uses it as a slope.
    /// </summary>
    private const double OnsetCorrectionThreshold = 1.5;
    /// <summary>
    /// Smoothing for the long-run onset mean, about a 1000-frame time constant.
    /// </summary>
    private const double OnsetMeanAlpha = 0.001;
    /// <summary>
    /// Number of agreeing updates a differing tempo needs before it replaces the current one in
    /// normal mode.
    /// </summary>
    private const int CandidateConfirmThreshold = 3;
    /// <summary>
    /// Updates after which an unconfirmed candidate is dropped; updates with too weak an ACF peak
    /// count too.
    /// </summary>
    private const int CandidateMaxAge = 6;
    /// <summary>
    /// Relative difference (8%) treated as the same tempo; e.g. 120 and 129 BPM match (7.5%), but
    /// 120 and 130 do not (8.3%).
    /// </summary>
    private const double TempoMatchTolerance = 0.08;
    /// <summary>
    /// Minimum score for a tempo peak to count at all, for a band to count in founded, and for a
    /// probe reading to be considered.
    /// </summary>
    private const double CandidateMinAcfScore = 0.004;
    private const double TempoReinforceAlpha = 0.1;
    /// <summary>
    /// Fast mode's main tempo window in frames; it also caps _maxLag and sets the dominant-band
    /// window.
    /// </summary>
    private const int FastTempoWindow = 188;
    private const int FastTempoUpdateInterval = 12;
    /// <summary>
    /// Length of Fast mode's probe window and also its warm-up, so the first Fast estimate comes at
    /// frame 72, the first multiple of 12 past 70.
    /// </summary>
    private const int FastProbeWindow = 70;
    /// <summary>
    /// Relative difference (2.5%) at which the probe disagrees with the anchor, and within which
    /// successive probe readings agree with each other.
    /// </summary>
    private const double FastChangeTolerance = 0.025;
    /// <summary>
    /// Relative difference (1%) within which the probe agrees with the beat estimate; DetectOnsets
    /// also uses it as the fixed flux threshold for the first six frames.
    /// </summary>
    private const double FastAnchorTolerance = 0.010;
    /// <summary>
    /// Number of consecutive agreeing probe readings needed to confirm a tempo change.
    /// </summary>
    private const int FastProbeConfirm = 3;
    /// <summary>
    /// Blend weight used while following the probe after a change; ComputeConfidence also uses it
    /// as the weight of the phase term.
    /// </summary>
    private const double FastSettleAlpha = 0.6;
    private const int FastCandidateConfirmThreshold = 2;
    private const double FastTempoReinforceAlpha = 0.3;
    /// <summary>
    /// Weight of the newest squared deviation in the centroid variance, and also the new-sample
    /// weight of both phase-correction averages.
    /// </summary>
    private const double CentroidVarianceAlpha = 0.05;
    /// <summary>
    /// Centroid tracking rate when unconverged; the rate blends toward TriggerAlphaLocked as
    /// convergence rises to 1.
    /// </summary>
    private const double TriggerAlphaExplore = 0.08;
    private const double TriggerAlphaLocked = 0.008;
    /// <summary>
    /// A relative centroid spread (std dev ÷ centroid) at or above this gives convergence 0; half
    /// of it gives 0.5.
    /// </summary>
    private const double ConvergenceThreshold = 0.15;
    /// <summary>
    /// A centroid more than this many trigger bandwidths from the tracked one restarts exploration.
    /// </summary>
    private const double CentroidJumpMultiplier = 2.0;
    private const double ReExploreConfidenceThreshold = 0.15;
    /// <summary>
    /// At full convergence the target bandwidth shrinks by this fraction.
    /// </summary>
    private const double LockedBandwidthTightening = 0.3;
    /// <summary>
    /// Variance installed on re-exploration; with a steady centroid near 100 Hz it decays by 0.95
    /// per frame and takes about 74 frames to fall below the 225 Hz² at which convergence starts
    /// rising.
    /// </summary>
    private const double ReExploreVarianceReset = 10000.0;

    /// <summary>
    /// Band edges in Hz; the constructor converts them to bin ranges, and the dominant-band and
    /// trigger outputs report them.
    /// </summary>
    private static readonly double[] BandLowHz = [20, 60, 150, 500, 2000, 6000];
    private static readonly double[] BandHighHz = [60, 150, 500, 2000, 6000, 12000];

    /// <summary>
    /// Ring of the last three raw spectra, indexed [slot, bin]; _magHistoryPos is the slot the next
    /// frame overwrites, so after ComputeSubBandFlux the current frame sits one slot behind it.
    /// </summary>
    private readonly double[,] _magHistory;
    private int _magHistoryPos;

    /// <summary>
    /// Per-band flux and onset flags in rings indexed by _frameCount % HistorySize; a slot keeps
    /// its value until the ring wraps back to it.
    /// </summary>
    private readonly double[,] _fluxHistory = new double[BandCount, HistorySize];
    private readonly bool[,] _onsetHistory = new bool[BandCount, HistorySize];
    /// <summary>
    /// Holds each band's best comb score from the last main-window ScoreTempo; _smoothRhythmScores
    /// holds the smoothed rhythm score that weights bands in tempo scoring, phase correction and
    /// the trigger search.
    /// </summary>
    private readonly double[] _bandPeriodicityScores = new double[BandCount];
    private readonly double[] _smoothRhythmScores = new double[BandCount];

    /// <summary>
    /// Ring slot of the newest frame, where the tempo-scoring window ends.
    /// </summary>
    private int _historyPos;
    private long _frameCount;
    /// <summary>
    /// Rounded _beatPeriodFrames; it stays 0 until the first estimate, seed or nudge, and
    /// ProcessFrame then logs a previous tempo of 0.
    /// </summary>
    private int _bestLag;
    private readonly int _minLag;
    private readonly int _maxLag;
    private readonly double[] _rayleighWeight;
    /// <summary>
    /// Current beat period in frames (BPM = frameRate × 60 ÷ period); every published tempo is
    /// derived from it.
    /// </summary>
    private double _beatPeriodFrames;
    private int _dominantBandIndex;
    private double _rawConfidence;
    /// <summary>
    /// Beat phase accumulator, advanced by 1/period per frame and wrapped into [0, 1).
    /// </summary>
    private double _phase;
    private double _onsetMean;
    private double _avgPhaseCorrection;
    private double _correctionActivity;
    private double _bestAcfScore;
    /// <summary>
    /// Period of a tempo that disagreed with the current one, the number of updates that agreed
    /// with it, and the number of updates since it began.
    /// </summary>
    private double _candidateTempo;
    private int _candidateCount;
    private int _candidateAge;

    // Speed mode
    private volatile int _speed;

    // Tempo update parameters (set by ApplySpeed)
    private int _tempoWindow = HistorySize;
    /// <summary>
    /// These five are recomputed from _speed at the start of every ProcessFrame, so a Speed change
    /// takes effect on the next frame.
    /// </summary>
    private int _tempoUpdateInterval = TempoUpdateInterval;
    private int _candidateConfirmThreshold = CandidateConfirmThreshold;
    private double _tempoReinforceAlpha = TempoReinforceAlpha;
    private int _tempoWarmup = HistorySize; // won't detect until at least this many frames

    // Probe state (Fast mode only): compare windowed ACF at 70 vs 188 frames
    // to find the "anchor" tempo that drifts with slow intentional changes.
    private long _changeFrame;
    /// <summary>
    /// Run of consecutive probe readings that disagree with the anchor but agree with each other,
    /// and the last such reading in BPM.
    /// </summary>
    private int _probeCount;
    private double _probeBpm;
    /// <summary>
    /// Tempo the probe last matched within 1%, or the confirmed change target; while it is 0 the
    /// beat estimate serves as reference.
    /// </summary>
    private double _anchorBpm;

    // Control: cross-thread tempo set requests, serviced in ProcessFrame.
    // Bits-encoded double; 0 = no pending request.
    private long _pendingSeedBits;
    /// <summary>
    /// Sum of pending octave steps; each +1 halves the period and each −1 doubles it, so two +1
    /// nudges before a frame quarter it.
    /// </summary>
    private int _pendingOctaveNudge;

    /// <summary>
    /// Published outputs, written by the processing thread and read through the public properties.
    /// </summary>
    private double _outBeatPhase;
    private double _outTempoBpm;
    private double _outConfidence;
    private volatile int _outDominantBandIndex;

    private double _outTriggerFreqLow;
    private double _outTriggerFreqHigh;

    /// <summary>
    /// Trigger tracker state: smoothed centroid and bandwidth in Hz, running variance of measured
    /// centroids about the tracked one, the dominant band at the last update, and the 0–1
    /// convergence derived from the variance.
    /// </summary>
    private double _triggerCentroid;
    private double _triggerBandwidth;
    private bool _triggerInitialized;
    private double _centroidVariance;
    private int _prevTriggerDominantBand;
    private double _triggerConvergence;
    private double _outTriggerConvergence;

    /// <summary>
    /// ProcessFrame fills the buffer _activeOnsetBuffer does not point at, then flips the index, so
    /// GetOnsetStrengths reads the last completed frame.
    /// </summary>
    private readonly double[] _onsetStrengthsA = new double[BandCount];
    private readonly double[] _onsetStrengthsB = new double[BandCount];
    private volatile int _activeOnsetBuffer;

    /// <summary>
    /// Analysis frames per second (sampleRate ÷ hopSize), the factor between periods in frames and
    /// BPM.
    /// </summary>
    private readonly double _frameRate;
    private readonly int _spectrumSize;
    private readonly double _binResolutionHz;

    /// <summary>
    /// Half-open bin range [start, end) of each band.
    /// </summary>
    private readonly int[] _bandBinStart = new int[BandCount];
    private readonly int[] _bandBinEnd = new int[BandCount];

    /// <summary>
    /// Derives the band bin ranges, the lag range and the Rayleigh lag weights from the audio
    /// format. Example at 44.1 kHz, FFT 1024, hop 512: 513 bins of 43.07 Hz, 86.13 frames per
    /// second, lags 25 to 87 (200 to 60 BPM), and a starting period of 43.07 frames.
    /// </summary>
    public BeatDetector(uint sampleRate, int fftSize, int hopSize)
    {
        _spectrumSize = fftSize / 2 + 1;
        _magHistory = new double[MaxFilterWidth, _spectrumSize];
        _frameRate = (double)sampleRate / hopSize;

        double binResolutionHz = (double)sampleRate / fftSize;
        _binResolutionHz = binResolutionHz;

        for (int b = 0; b < BandCount; b++)
        {
            // Example at 43.07 Hz per bin: the 60–150 Hz band spans floor(1.39) = 1 to ceil(3.48)
            // = 4, i.e. bins 1, 2 and 3.
            _bandBinStart[b] = Math.Max(0, (int)Math.Floor(BandLowHz[b] / binResolutionHz));
            _bandBinEnd[b] = Math.Min(_spectrumSize, (int)Math.Ceiling(BandHighHz[b] / binResolutionHz));
            // A band narrower than a bin still gets one bin, so the flux average never divides by
            // zero bins.
            if (_bandBinEnd[b] <= _bandBinStart[b])
                _bandBinEnd[b] = _bandBinStart[b] + 1;
        }

        // The shortest lag is the period of MaxBpm, rounded down, and at least 1 frame.
        _minLag = Math.Max(1, (int)Math.Floor(_frameRate * MinBpm / MaxBpm));
        // The longest lag is the period of MinBpm (one second of frames), rounded up and capped at
        // FastTempoWindow.
        _maxLag = Math.Min(FastTempoWindow, (int)Math.Ceiling(_frameRate * MinBpm / MinBpm));

        // Indexed directly by lag, so sized _maxLag + 1; entries below _minLag stay 0 and are
        // never read.
        _rayleighWeight = new double[_maxLag + 1];
        double sigma = RayleighSigma;

        for (int lag = _minLag; lag <= _maxLag; lag++)
        {
            // Rises linearly from 0, peaks at lag = sigma, then decays; e.g. lag 23 gives about
            // 0.0264 and lag 46 about 0.0118.
            _rayleighWeight[lag] = (double)lag / sigma / sigma * Math.Exp(-lag * lag / (2.0 * sigma * sigma));
        }

        // Start centered on the prior regardless of window size.
        _beatPeriodFrames = _frameRate * 60.0 / PriorCenterBpm;

        if (AudioDiagnostics.Enabled)
            AudioDiagnostics.Write(
                $"BeatDetector init: SR={sampleRate}, FFT={fftSize}, hop={hopSize}, frameRate={_frameRate:F1} Hz, spectrumSize={_spectrumSize}, lag={_minLag}-{_maxLag}, history={HistorySize}");
    }

    public double BeatPhase => Volatile.Read(ref _outBeatPhase);
    public double TempoBpm => Volatile.Read(ref _outTempoBpm);
    public double Confidence => Volatile.Read(ref _outConfidence);
    public int DominantBandIndex => _outDominantBandIndex;

    public double DominantBandFreqLow
    {
        get
        {
            // Copied once so the range check and the lookup use the same index; an out-of-range
            // index yields 0.
            int band = _outDominantBandIndex;
            if (band < 0 || band >= BandCount)
                return 0;
            return BandLowHz[band];
        }
    }

    public double DominantBandFreqHigh
    {
        get
        {
            int band = _outDominantBandIndex;
            if (band < 0 || band >= BandCount)
                return 0;
            return BandHighHz[band];
        }
    }

    /// <summary>
    /// Stored as a volatile int; ApplySpeed picks it up at the start of the next ProcessFrame.
    /// </summary>
    public BeatDetectionSpeed Speed
    {
        get => (BeatDetectionSpeed)_speed;
        set => _speed = (int)value;
    }

    // Trigger window bounds (Hz), tightening as the centroid converges.
    public double TriggerFreqLow => Volatile.Read(ref _outTriggerFreqLow);
    public double TriggerFreqHigh => Volatile.Read(ref _outTriggerFreqHigh);
    public double TriggerConvergence => Volatile.Read(ref _outTriggerConvergence);

    /// <summary>
    /// Copies the six onset strengths of the last completed frame (flux where an onset was flagged,
    /// else 0) into output; throws if output has fewer than six elements.
    /// </summary>
    public void GetOnsetStrengths(Span<double> output)
    {
        if (output.Length < BandCount)
            throw new ArgumentException($"Output must be at least {BandCount} elements.", nameof(output));

        // PublishOnsetStrengths only writes the other buffer.
        double[] read = _activeOnsetBuffer == 0 ? _onsetStrengthsA : _onsetStrengthsB;
        for (int b = 0; b < BandCount; b++)
            output[b] = Volatile.Read(ref read[b]);
    }

    /// <summary>
    /// Runs one analysis hop: consume control requests, apply speed settings, update flux and
    /// onsets, re-estimate tempo and dominant band on schedule, then advance the phase and trigger
    /// window and publish. A csdSpectrum at least as long as the spectrum replaces the flux
    /// difference with summed log values of that spectrum.
    /// </summary>
    public void ProcessFrame(ReadOnlySpan<float> spectrum, ReadOnlySpan<float> csdSpectrum = default)
    {
        // Service cross-thread control requests first, so the trigger window
        // publishes in the same frame as the seeded tempo.
        ApplyPendingControl();

        ApplySpeed();

        // A short spectrum drops the frame without advancing the frame count, after control and
        // speed have already been applied.
        if (spectrum.Length < _spectrumSize)
            return;

        // Ring slot for this frame; after 376 frames the oldest data is overwritten.
        int pos = (int)(_frameCount % HistorySize);

        ComputeSubBandFlux(spectrum, csdSpectrum, pos);
        DetectOnsets(pos);
        PublishOnsetStrengths(pos);

        _historyPos = pos;
        // Incremented before the schedule check, so in normal mode the first estimate runs once
        // 376 frames are stored.
        _frameCount++;

        // Normal mode runs at frames 376, 423, 470 and so on; Fast mode runs at 72, 84, 96 and so
        // on.
        if (_frameCount >= _tempoWarmup && _frameCount % _tempoUpdateInterval == 0)
        {
            double oldTempo = _bestLag > 0 ? _frameRate * 60.0 / _beatPeriodFrames : 0;
            int oldDominate = _dominantBandIndex;
            double oldConf = _rawConfidence;

            // EstimateTempo weights bands by the previous rhythm scores, and DetectDominantBand
            // then updates them for the next estimate.
            EstimateTempo();
            DetectDominantBand();

            double newTempo = _frameRate * 60.0 / _beatPeriodFrames;
            if (AudioDiagnostics.Enabled)
            {
                if (Math.Abs(newTempo - oldTempo) > 0.5)
                    AudioDiagnostics.Write($"  Tempo: {newTempo:F1} BPM (was {oldTempo:F1}), lag={_bestLag}, conf={_rawConfidence:F3}, frameRate={_frameRate:F1}");
                if (_dominantBandIndex != oldDominate)
                    AudioDiagnostics.Write($"  Dominant band: {_dominantBandIndex} ({BandLowHz[_dominantBandIndex]:F0}-{BandHighHz[_dominantBandIndex]:F0} Hz) | Rhythm scores: [{string.Join(", ", Array.ConvertAll(_smoothRhythmScores, a => a.ToString("F2", CultureInfo.InvariantCulture)))}]");
                if (Math.Abs(_rawConfidence - oldConf) > 0.05)
                    AudioDiagnostics.Write($"  Confidence: {_rawConfidence:F3} (was {oldConf:F3})");
            }
        }

        // Runs every frame with whatever period the latest estimate, seed or nudge left.
        UpdatePhaseAccumulator(pos);
        // Reads _magHistory, which ComputeSubBandFlux has already advanced past this frame.
        RefineTriggerWindow(spectrum);

        _outDominantBandIndex = _dominantBandIndex;
        // Republished from the period each frame, replacing the immediate values SeedTempo and
        // NudgeOctave wrote.
        Volatile.Write(ref _outTempoBpm, _frameRate * 60.0 / _beatPeriodFrames);
        Volatile.Write(ref _outConfidence, Math.Clamp(_rawConfidence, 0.0, 1.0));
    }

    /// <summary>
    /// Takes and clears each request atomically, so a request posted during this call is kept for
    /// the next frame. A seed sets the period directly, and a nudge then scales the current period
    /// by 2^−direction; e.g. +1 turns 43.07 frames (120 BPM at 86.13 fps) into 21.53 frames (240
    /// BPM).
    /// </summary>
    private void ApplyPendingControl()
    {
        long bits = Interlocked.Exchange(ref _pendingSeedBits, 0);
        if (bits != 0)
        {
            double bpm = BitConverter.Int64BitsToDouble(bits);
            double period = _frameRate * 60.0 / bpm;
            // The one-frame floor keeps later divisions by the period finite.
            if (period < 1) period = 1;
            _beatPeriodFrames = period;
            _bestLag = (int)Math.Round(period);
        }

        int octaveDir = Interlocked.Exchange(ref _pendingOctaveNudge, 0);
        if (octaveDir != 0)
        {
            double period = _beatPeriodFrames * Math.Pow(2.0, -octaveDir);
            if (period < 1) period = 1;
            _beatPeriodFrames = period;
            _bestLag = (int)Math.Round(period);
        }
    }

    /// <summary>
    /// Speed value 1 selects the Fast constants; any other value selects the normal ones.
    /// </summary>
    private void ApplySpeed()
    {
        int s = _speed;
        bool fast = s == 1;
        _tempoWindow = fast ? FastTempoWindow : HistorySize;
        _tempoUpdateInterval = fast ? FastTempoUpdateInterval : TempoUpdateInterval;
        _candidateConfirmThreshold = fast ? FastCandidateConfirmThreshold : CandidateConfirmThreshold;
        _tempoReinforceAlpha = fast ? FastTempoReinforceAlpha : TempoReinforceAlpha;
        _tempoWarmup = fast ? FastProbeWindow : HistorySize;
    }

    /// <summary>
    /// Forces the tempo estimate to <paramref name="bpm"/> (clamped to 20–400),
    /// applied at the start of the next processed frame.
    /// </summary>
    public void SeedTempo(double bpm)
    {
        bpm = Math.Clamp(bpm, 20, 400);
        // The clamp keeps bpm positive, so its bit pattern is never 0 and is never read as "no
        // request".
        Interlocked.Exchange(ref _pendingSeedBits, BitConverter.DoubleToInt64Bits(bpm));
        // Cancel any pending octave nudge so the seeded tempo isn't immediately clobbered.
        Interlocked.Exchange(ref _pendingOctaveNudge, 0);
        if (AudioDiagnostics.Enabled)
            AudioDiagnostics.Write($"  SeedTempo: {bpm:F1} BPM (FFT thread)");
        // Also publish immediately so callers reading TempoBpm see the new value
        // before the next ProcessFrame republishes it.
        Volatile.Write(ref _outTempoBpm, bpm);
    }

    /// <summary>
    /// Doubles or halves the current tempo estimate. direction=+1 → faster (BPM doubled,
    /// period halved); direction=-1 → slower.
    /// </summary>
    public void NudgeOctave(int direction)
    {
        if (direction == 0)
            return;

        // Adds instead of replacing, so several nudges before the next frame compound into one
        // power of two.
        Interlocked.Add(ref _pendingOctaveNudge, direction);

        // Reflect immediately for callers that read TempoBpm before next ProcessFrame.
        double currentBpm = Volatile.Read(ref _outTempoBpm);
        // While the tempo reads 0, as right after Reset, nothing is published here; the nudge
        // still applies at the next frame.
        if (currentBpm > 0)
        {
            // Mirrors ApplyPendingControl on the published tempo; e.g. 120 BPM nudged by +1 shows
            // 240 BPM.
            double nudgedPeriod = _frameRate * 60.0 / currentBpm * Math.Pow(2.0, -direction);
            if (nudgedPeriod < 1) nudgedPeriod = 1;
            double newBpm = _frameRate * 60.0 / nudgedPeriod;
            if (AudioDiagnostics.Enabled)
                AudioDiagnostics.Write($"  NudgeOctave: dir={direction} → {newBpm:F1} BPM (immediate)");
            Volatile.Write(ref _outTempoBpm, newBpm);
        }
    }

    /// <summary>
    /// Returns the analysis state to its constructed condition: rings and averages cleared, period
    /// back to the 120 BPM prior, outputs zeroed, and the trigger window published as 60–150 Hz.
    /// Speed and any pending seed or nudge are left as they are, so they still apply at the next
    /// frame.
    /// </summary>
    public void Reset()
    {
        Array.Clear(_magHistory);
        _magHistoryPos = 0;
        Array.Clear(_fluxHistory);
        Array.Clear(_onsetHistory);
        Array.Clear(_bandPeriodicityScores);
        Array.Clear(_smoothRhythmScores);
        Array.Clear(_onsetStrengthsA);
        Array.Clear(_onsetStrengthsB);
        _historyPos = 0;
        _frameCount = 0;
        _bestLag = 0;
        _beatPeriodFrames = _frameRate * 60.0 / PriorCenterBpm;
        _dominantBandIndex = 0;
        _rawConfidence = 0;
        _phase = 0;
        _onsetMean = 0;
        _avgPhaseCorrection = 0;
        _correctionActivity = 0;
        _bestAcfScore = 0;
        _candidateTempo = 0;
        _candidateCount = 0;
        _candidateAge = 0;
        _changeFrame = 0;
        _probeCount = 0;
        _probeBpm = 0;
        _anchorBpm = 0;
        Volatile.Write(ref _outBeatPhase, 0);
        Volatile.Write(ref _outTempoBpm, 0);
        Volatile.Write(ref _outConfidence, 0);
        _outDominantBandIndex = 0;
        _triggerCentroid = 0;
        _triggerBandwidth = 0;
        _triggerInitialized = false;
        _centroidVariance = 0;
        _prevTriggerDominantBand = 0;
        _triggerConvergence = 0;
        Volatile.Write(ref _outTriggerConvergence, 0);
        // MinBpm (60) serves here as the low edge in Hz, giving the same bounds as the second
        // band.
        Volatile.Write(ref _outTriggerFreqLow, MinBpm);
        Volatile.Write(ref _outTriggerFreqHigh, 150);
        _activeOnsetBuffer = 0;
    }

    /// <summary>
    /// Writes this frame's flux for every band into _fluxHistory[b, pos], then stores the raw
    /// spectrum in _magHistory. Without a CSD spectrum the flux is the log-magnitude rise over the
    /// maximum of the last three frames: 70% of the plain per-bin average plus 30% of an average
    /// whose bins are weighted linearly from 1/n up to 1 across the band.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ComputeSubBandFlux(ReadOnlySpan<float> spectrum, ReadOnlySpan<float> csdSpectrum, int pos)
    {
        int historyPos = _magHistoryPos;
        // A CSD spectrum shorter than the magnitude spectrum is ignored, and the difference path
        // is used.
        bool useCsd = csdSpectrum.Length >= _spectrumSize;

        for (int b = 0; b < BandCount; b++)
        {
            int binStart = _bandBinStart[b];
            int binEnd = _bandBinEnd[b];

            // CSD path: sum of per-bin log magnitudes across the band.
            if (useCsd)
            {
                double fluxCsd = 0;
                // The band's total log(1 + value) over its bins, neither differenced nor averaged.
                for (int bin = binStart; bin < binEnd; bin++)
                    fluxCsd += Math.Log(1 + csdSpectrum[bin]);
                _fluxHistory[b, pos] = fluxCsd;
                continue;
            }

            // Compute mean magnitude-difference across bins (three-term formula per bin),
            // then separately compute per-band flux (sum of three-term formulas weighted by fraction).
            // Combine 70% mean + 30% per-band flux.
            double rawFlux = 0;
            int n = binEnd - binStart;
            for (int bin = binStart; bin < binEnd; bin++)
            {
                double curr = Math.Log(1 + spectrum[bin]);

                double maxPrev = 0;
                for (int h = 0; h < MaxFilterWidth; h++)
                {
                    // For h = 0, 1, 2 this visits slots historyPos − 1, − 2 and − 3 modulo 3, i.e.
                    // all three stored spectra, so the maximum covers the last three frames (zeros
                    // before they fill).
                    int historyIdx = (historyPos - 1 - h + MaxFilterWidth) % MaxFilterWidth;
                    double val = _magHistory[historyIdx, bin];
                    if (val > maxPrev) maxPrev = val;
                }
                double prev = Math.Log(1 + maxPrev);

                double diff = curr - prev;
                // Only rises count; e.g. a current 9 against a previous maximum of 3 adds ln 10 −
                // ln 4 ≈ 0.92.
                if (diff > 0) rawFlux += diff;
            }

            if (n > 0)
                rawFlux /= n;

            double perBandFlux = 0;
            for (int bin = binStart; bin < binEnd; bin++)
            {
                // Rises from 1/n at the band's first bin to 1 at its last (0.25, 0.5, 0.75, 1 for
                // four bins), scaling each bin's rise so upper bins weigh more.
                double fraction = (double)(bin - binStart + 1) / n;
                double curr = fraction * Math.Log(1 + spectrum[bin]);

                double maxPrev = 0;
                for (int h = 0; h < MaxFilterWidth; h++)
                {
                    int historyIdx = (historyPos - 1 - h + MaxFilterWidth) % MaxFilterWidth;
                    double val = _magHistory[historyIdx, bin];
                    if (val > maxPrev) maxPrev = val;
                }
                double prev = fraction * Math.Log(1 + maxPrev);

                double diff = curr - prev;
                if (diff > 0) perBandFlux += diff;
            }

            if (n > 0)
                perBandFlux /= n;

            // Example: rawFlux 0.4 and perBandFlux 0.2 give 0.28 + 0.06 = 0.34.
            _fluxHistory[b, pos] = (rawFlux * 0.7) + (perBandFlux * 0.3);
        }

        if (AudioDiagnostics.Enabled && (_frameCount % 94) == 0)
        {
            var fluxs = new StringBuilder();
            for (int b = 0; b < BandCount; b++)
                fluxs.Append(CultureInfo.InvariantCulture, $"  Band{b}={_fluxHistory[b, pos]:F4}");

            double minMag = double.MaxValue;
            double maxMag = 0;
            for (int bin = _bandBinStart[0]; bin < _bandBinEnd[0]; bin++)
            {
                double val = spectrum[bin];
                if (val < minMag) minMag = val;
                if (val > maxMag) maxMag = val;
            }
            AudioDiagnostics.WriteThrottled(
                "Flux",
                $"{(useCsd ? "CSD Flux" : "Flux")}:{fluxs}  FFT range [{minMag:F4}, {maxMag:F4}]");
        }

        // Runs on both paths, so _magHistory tracks the magnitude spectrum even when CSD flux is
        // used; RefineTriggerWindow reads it.
        for (int bin = 0; bin < _spectrumSize; bin++)
            _magHistory[historyPos, bin] = spectrum[bin];
        _magHistoryPos = (historyPos + 1) % MaxFilterWidth;
    }

    /// <summary>
    /// Flags an onset in each band when this frame's flux exceeds median + 0.8 × mean of the seven
    /// ring slots centred on pos. The slots after pos have not been written on this pass, so they
    /// hold flux from 373 to 375 frames earlier, or 0 before the ring fills.
    /// </summary>
    private void DetectOnsets(int pos)
    {
        int lookback = (int)Math.Min(_frameCount + 1, HistorySize);
        int windowSize = 2 * OnsetWindowHalf + 1;
        Span<double> window = stackalloc double[windowSize];

        for (int b = 0; b < BandCount; b++)
        {
            double val = _fluxHistory[b, pos];

            // Early frames: no full window yet, fall back to a fixed threshold.
            if (lookback < windowSize)
            {
                // Applies to the first six frames only; after that lookback is at least 7.
                _onsetHistory[b, pos] = val > FastAnchorTolerance;
                continue;
            }

            for (int j = -OnsetWindowHalf; j <= OnsetWindowHalf; j++)
            {
                // The double modulo keeps the index non-negative; e.g. pos 1 with j = −3 gives
                // 374.
                int idx = ((pos + j) % HistorySize + HistorySize) % HistorySize;
                window[j + OnsetWindowHalf] = _fluxHistory[b, idx];
            }

            double mean = ComputeMean(window);
            double median = ComputeMedian(window);
            // Example: the window 0, 0, 0, 1, 0, 0, 0 has median 0 and mean 0.143, so the
            // threshold is 0.114 and the centre frame is an onset; a uniform window of 0.5 needs
            // flux above 0.9.
            double threshold = median + OnsetThresholdMultiplier * mean;

            _onsetHistory[b, pos] = val > threshold;
        }
    }

    /// <summary>
    /// Halves or doubles bpm until it lies in 80–160 and applies the inverse factor to the second
    /// value, which callers pass as a period in frames. Example at 86.13 fps: period 30 (172.3 BPM)
    /// becomes 86.1 BPM with period 60.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static (double BestBpm, double ResolvedBpm) FoldTempo(double bpm, double resolvedBpm)
    {
        while (bpm > FoldedMaxBpm)
        {
            bpm /= 2;
            resolvedBpm *= 2;
        }
        while (bpm < FoldedMinBpm)
        {
            bpm *= 2;
            resolvedBpm /= 2;
        }
        return (bpm, resolvedBpm);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static double ComputeMean(ReadOnlySpan<double> values)
    {
        double sum = 0;
        for (int i = 0; i < values.Length; i++)
            sum += values[i];
        return sum / values.Length;
    }

    // Insertion sort on the small onset window avoids Array.Sort's overhead.
    private static double ComputeMedian(ReadOnlySpan<double> values)
    {
        Span<double> sorted = stackalloc double[values.Length];
        values.CopyTo(sorted);
        for (int i = 1; i < sorted.Length; i++)
        {
            double key = sorted[i];
            int j = i - 1;
            while (j >= 0 && sorted[j] > key)
            {
                sorted[j + 1] = sorted[j];
                j--;
            }
            sorted[j + 1] = key;
        }
        // Index Length / 2 is the middle element for the odd length 7; for an even length it would
        // be the upper of the two middle values.
        return sorted[sorted.Length / 2];
    }

    /// <summary>
    /// Publishes flux only for bands flagged as onsets this frame, 0 elsewhere, into the buffer
    /// readers are not using.
    /// </summary>
    private void PublishOnsetStrengths(int pos)
    {
        double[] write = _activeOnsetBuffer == 0 ? _onsetStrengthsB : _onsetStrengthsA;
        for (int b = 0; b < BandCount; b++)
        {
            double val = _onsetHistory[b, pos] ? _fluxHistory[b, pos] : 0;
            Volatile.Write(ref write[b], val);
        }
        // The volatile flip comes after the six writes, so readers switching to this buffer see
        // all of its values.
        _activeOnsetBuffer = _activeOnsetBuffer == 0 ? 1 : 0;
    }

    /// <summary>
    /// Scores the tempo window; in Fast mode it also checks the 70-frame probe for a deliberate
    /// change. The chosen period then goes to UpdateTempoState, unless a change was just confirmed,
    /// and _bestLag and confidence are recomputed. Normal mode always scores the full 376-frame
    /// ring.
    /// </summary>
    private void EstimateTempo()
    {
        bool fast = _speed == (int)BeatDetectionSpeed.Fast;
        // After a confirmed change the Fast window covers only frames since _changeFrame, so older
        // tempo data drops out; e.g. 24 frames after confirmation it spans 94 frames.
        int win = fast ? (int)Math.Min((long)_tempoWindow, _frameCount - _changeFrame) : _tempoWindow;

        double myPeriod = ScoreTempo(win, true, out int founded, out double bestScore);
        _bestAcfScore = bestScore;

        string probeNote = "";
        bool settling = false;
        double alpha = _tempoReinforceAlpha;

        // Fast mode: probe a 70-frame window alongside the 188-frame one.
        // A sustained probe disagreement marks a deliberate tempo change;
        // shortly after a change the probe result is followed more quickly.
        if (fast && win > FastProbeWindow)
        {
            // Passes false so the probe does not overwrite _bandPeriodicityScores from the main
            // window.
            double probePeriod = ScoreTempo(FastProbeWindow, false, out int probeFounded, out double probeScore);
            settling = ProbeForTempoChange(probePeriod, probeScore, ref probeNote);
            // Until 188 frames past the change point (118 frames after confirmation), the probe's
            // period replaces the main one and blends in at 0.6.
            if (!settling && _changeFrame > 0
                && _frameCount - _changeFrame < FastTempoWindow)
            {
                myPeriod = probePeriod;
                founded = probeFounded;
                bestScore = probeScore;
                alpha = FastSettleAlpha;
                probeNote += " settle";
            }
        }
        else
        {
            // Normal mode, or a Fast window not yet longer than the probe, drops any partial probe
            // run.
            _probeCount = 0;
        }

        // A confirmed change has already set the period, so blending is skipped for this update.
        if (!settling)
        {
            UpdateTempoState(myPeriod, bestScore, founded, alpha);
        }
        _bestLag = (int)Math.Round(_beatPeriodFrames);

        // Recomputed only on tempo updates, although the phase averages it reads change every
        // frame.
        _rawConfidence = ComputeConfidence();

        if (BeatTrace.Enabled)
            BeatTrace.Write(
                $"tempo mode={(fast ? "fast" : "full")} founded={win} acfBpm={_frameRate * 60 / myPeriod:F1} acf={bestScore:F3} beatBpm={_frameRate * 60 / _beatPeriodFrames:F1} conf={_rawConfidence:F3} cand={(_candidateTempo > 0 ? _frameRate * 60 / _candidateTempo : 0):F1} x{_candidateCount}{probeNote}");
    }

    /// <summary>
    /// Scores every beat lag over the last <paramref name="win"/> frames: each band's onset flux
    /// is autocorrelated, the lag's first harmonics are averaged (comb) so a true beat outscores
    /// its fractions, and the Rayleigh prior favours lags near 120 BPM. Returns the best period in
    /// frames, folded into 80–160 BPM; founded counts the bands that showed a beat.
    /// </summary>
    private double ScoreTempo(int win, bool updateBandScores, out int founded, out double bestScore)
    {
        // Capped by the ring length and by the frames seen; with a window of twice the shortest
        // lag or less, the current period comes back with score 0, which UpdateTempoState treats
        // as no result.
        win = (int)Math.Min(Math.Min(win, HistorySize), _frameCount);
        founded = 0;
        bestScore = 0;
        if (win <= _minLag * 2)
            return _beatPeriodFrames;

        // First slot of the window, so that it ends at _historyPos, the newest frame.
        int start = (_historyPos - win + 1 + HistorySize) % HistorySize;
        Span<double> signal = stackalloc double[win];
        Span<double> combined = stackalloc double[_maxLag + 2];
        combined.Clear();

        bool hasRhythmData = false;
        for (int b = 0; b < BandCount; b++)
            if (_smoothRhythmScores[b] > 1e-3) { hasRhythmData = true; break; }

        double weightSum = 0;
        for (int b = 0; b < BandCount; b++)
        {
            // Flux counts only where an onset was detected, about its mean over the window.
            double mean = 0;
            for (int i = 0; i < win; i++)
            {
                int idx = (start + i) % HistorySize;
                signal[i] = _onsetHistory[b, idx] ? _fluxHistory[b, idx] : 0;
                mean += signal[i];
            }
            mean /= win;
            // After mean removal a constant signal has no energy, so a band with an onset on every
            // frame, or on none, is skipped.
            double energy = 0;
            for (int i = 0; i < win; i++)
            {
                signal[i] -= mean;
                energy += signal[i] * signal[i];
            }
            // Such a band adds nothing to combined and nothing to weightSum.
            if (energy < 1e-12)
            {
                if (updateBandScores) _bandPeriodicityScores[b] = 0;
                continue;
            }

            // All bands weigh 1 until some smoothed rhythm score exceeds 0.001; after that each
            // band weighs its score, floored at 0.1.
            double weight = hasRhythmData ? Math.Max(0.1, _smoothRhythmScores[b]) : 1.0;
            double bandBest = 0;
            for (int lag = _minLag; lag <= _maxLag; lag++)
            {
                double comb = 0;
                int harmonics = 0;
                // Multiples k × lag must fit inside the window; e.g. lag 40 uses only k = 1 in the
                // 70-frame probe window, but k = 1 to 4 in a 188-frame window.
                for (int k = 1; k <= CombHarmonics && k * lag < win; k++)
                {
                    int l = k * lag;
                    // Example of the scaling below: with win 188 and l 80, the 108-term sum is
                    // divided by energy and multiplied by 188/108.
                    double acf = 0;
                    for (int i = l; i < win; i++)
                        acf += signal[i] * signal[i - l];
                    // Normalised by the overlap, so longer lags are not penalised for fewer terms.
                    comb += acf / energy * win / (win - l);
                    harmonics++;
                }
                // Once the first multiple no longer fits, no larger lag fits either, so the scan
                // ends.
                if (harmonics == 0) break;
                // A negative average correlation is clipped to 0 before the Rayleigh weight is
                // applied.
                double score = Math.Max(0, comb / harmonics) * _rayleighWeight[lag];
                combined[lag] += weight * score;
                if (score > bandBest) bandBest = score;
            }
            // founded counts the bands whose best score reaches 0.004.
            if (bandBest >= CandidateMinAcfScore) founded++;
            if (updateBandScores) _bandPeriodicityScores[b] = bandBest;
            weightSum += weight;
        }
        // Reached only when every band lacked energy.
        if (weightSum <= 0)
            return _beatPeriodFrames;

        int bestLag = _minLag;
        for (int lag = _minLag; lag <= _maxLag; lag++)
        {
            combined[lag] /= weightSum;
            // The strict comparison keeps the shortest lag among equal scores.
            if (combined[lag] > combined[bestLag]) bestLag = lag;
        }
        bestScore = combined[bestLag];

        // A parabola through the peak and its neighbours gives the fractional period.
        double period = bestLag;
        // Interpolation needs a neighbour on each side, so a peak at either end of the lag range
        // stays whole.
        if (bestLag > _minLag && bestLag < _maxLag)
        {
            double a = combined[bestLag - 1], c = combined[bestLag + 1], m = combined[bestLag];
            double denom = a - 2 * m + c;
            // Offset 0.5(a − c)/(a − 2m + c), clamped to half a frame; e.g. a = 0.2, m = 0.5, c =
            // 0.4 gives +0.25, toward the higher neighbour.
            if (Math.Abs(denom) > 1e-15)
                period += Math.Clamp(0.5 * (a - c) / denom, -0.5, 0.5);
        }
        // The value returned is the folded period in frames, the second item of FoldTempo.
        return FoldTempo(_frameRate * 60.0 / period, period).ResolvedBpm;
    }

    /// <summary>
    /// Returns true only on the update that confirms a tempo change, after moving the period
    /// itself. Readings within 1% of the beat or 2.5% of the anchor mean no change; otherwise three
    /// successive readings within 2.5% of each other confirm one. Example: with beat and anchor at
    /// 120 BPM, probes of 126, 127 and 126.5 confirm 126.5.
    /// </summary>
    private bool ProbeForTempoChange(double probePeriod, double probeScore, ref string probeNote)
    {
        double probeBpm = _frameRate * 60.0 / probePeriod;
        double beatBpm = _frameRate * 60.0 / _beatPeriodFrames;
        probeNote = FormattableString.Invariant($" probe={probeBpm:F1}@{probeScore:F3}");

        // A weak probe peak is ignored and breaks any run of disagreeing readings.
        if (probeScore < CandidateMinAcfScore)
        {
            _probeCount = 0;
            return false;
        }

        // Agreement with the beat estimate dissolves any suspected change.
        if (Math.Abs(probeBpm - beatBpm) / beatBpm <= FastAnchorTolerance)
        {
            // Agreement also moves the anchor to the current beat estimate.
            _anchorBpm = beatBpm;
            _probeCount = 0;
            return false;
        }

        // Drifts within 2.5% of the anchor are left to normal blending rather than counted as a
        // change.
        double reference = _anchorBpm > 0 ? _anchorBpm : beatBpm;
        if (Math.Abs(probeBpm - reference) / reference <= FastChangeTolerance)
        {
            _probeCount = 0;
            return false;
        }

        if (_probeCount > 0
            && Math.Abs(probeBpm - _probeBpm) / _probeBpm <= FastChangeTolerance)
        {
            _probeCount++;
        }
        else
        {
            _probeCount = 1;
        }
        _probeBpm = probeBpm;

        if (_probeCount < FastProbeConfirm)
            return false;

        // Confirmed deliberate change: settle near the probe with no blending.
        _beatPeriodFrames = probePeriod;
        // Dating the change to the start of the probe window makes later Fast windows cover only
        // the frames that showed the new tempo and those after.
        _changeFrame = _frameCount - FastProbeWindow;
        _anchorBpm = probeBpm;
        _probeCount = 0;
        // Pending candidates belong to the old tempo and are dropped.
        _candidateTempo = 0;
        _candidateCount = 0;
        _candidateAge = 0;
        probeNote += FormattableString.Invariant($" CHANGE {beatBpm:F1}->{probeBpm:F1}");
        if (AudioDiagnostics.Enabled)
            AudioDiagnostics.Write(
                $"  Tempo change confirmed: {beatBpm:F1} -> {probeBpm:F1} BPM, windows reset");
        return true;
    }

    /// <summary>
    /// Moves the beat period toward a scored period. A too-weak score only ages any candidate, and
    /// a period within 8% of the current tempo is blended in with alpha. Any other period starts or
    /// reinforces a candidate that replaces the period once _candidateConfirmThreshold updates
    /// agree with it.
    /// </summary>
    private void UpdateTempoState(double myPeriod, double bestScore, int founded, double alpha)
    {
        // Step 1: reject bad candidates.
        if (bestScore < CandidateMinAcfScore)
        {
            if (_candidateCount > 0)
            {
                // Weak updates still age a candidate, so one that gets no support is dropped at
                // CandidateMaxAge.
                _candidateAge++;
                if (_candidateAge >= CandidateMaxAge)
                {
                    if (AudioDiagnostics.Enabled)
                        AudioDiagnostics.Write($"  Candidate reset (age={_candidateAge}, count={_candidateCount})");
                    _candidateTempo = 0;
                    _candidateCount = 0;
                    _candidateAge = 0;
                }
            }

            if (AudioDiagnostics.Enabled)
                AudioDiagnostics.WriteThrottled("BestLag", $"  BestLag: none found, score={bestScore:F4}, keeping lag={_frameRate * 60.0 / _beatPeriodFrames:F1}");
            return;
        }

        double currentBpm = _frameRate * 60.0 / _beatPeriodFrames;
        double myBpm = _frameRate * 60.0 / myPeriod;

        // Step 2: matches current tempo — slow reinforcement.
        if (Math.Abs(myBpm - currentBpm) / currentBpm <= TempoMatchTolerance)
        {
            // Exponential blend; e.g. period 43, myPeriod 44 and alpha 0.1 give 43.1.
            _beatPeriodFrames = _beatPeriodFrames * (1.0 - alpha) + myPeriod * alpha;
            // A match with the current tempo cancels any pending candidate.
            if (_candidateCount > 0)
            {
                _candidateTempo = 0;
                _candidateCount = 0;
                _candidateAge = 0;
            }
            if (AudioDiagnostics.Enabled)
                AudioDiagnostics.WriteThrottled("BestLag", $"  BestLag: actual={_frameRate * 60.0 / _beatPeriodFrames:F1} BPM (reinforced), candidate={myBpm:F1} BPM, score={bestScore:F4}");
            return;
        }

        // Step 3: doesn't match current — accumulate candidate.
        if (_candidateTempo > 0)
        {
            double candidateBpm = _frameRate * 60.0 / _candidateTempo;
            if (Math.Abs(myBpm - candidateBpm) / candidateBpm <= TempoMatchTolerance)
            {
                _candidateCount++;
                _candidateAge++;
                // The candidate is smoothed with the same alpha, so the committed value is a
                // blend, not the latest reading.
                _candidateTempo = _candidateTempo * (1.0 - alpha) + myPeriod * alpha;

                if (AudioDiagnostics.Enabled)
                    AudioDiagnostics.Write($"  Candidate: count={_candidateCount}/{_candidateConfirmThreshold}, candidate={_frameRate * 60.0 / _candidateTempo:F1} BPM, ACF={myBpm:F1} BPM");

                // Counting starts at 1, so in normal mode a candidate commits on its second
                // matching update after it starts, and in Fast mode on its first.
                if (_candidateCount >= _candidateConfirmThreshold)
                {
                    double oldBpm = _frameRate * 60.0 / _beatPeriodFrames;
                    // The candidate replaces the period outright, with no blend toward the old
                    // tempo.
                    _beatPeriodFrames = _candidateTempo;
                    _candidateTempo = 0;
                    _candidateCount = 0;
                    _candidateAge = 0;
                    if (AudioDiagnostics.Enabled)
                        AudioDiagnostics.Write($"  Tempo committed: {oldBpm:F1} -> {_frameRate * 60.0 / _beatPeriodFrames:F1} BPM");
                }
            }
            else
            {
                // A reading that matches neither the tempo nor the candidate restarts the
                // candidate at count 1.
                _candidateTempo = myPeriod;
                _candidateCount = 1;
                _candidateAge = 1;
                if (AudioDiagnostics.Enabled)
                    AudioDiagnostics.Write($"  New candidate divergence: ACF={myBpm:F1} BPM, old={candidateBpm:F1} BPM");
            }
        }
        else
        {
            _candidateTempo = myPeriod;
            _candidateCount = 1;
            _candidateAge = 1;
            if (AudioDiagnostics.Enabled)
                AudioDiagnostics.Write($"  New candidate: ACF={myBpm:F1} BPM, current={currentBpm:F1} BPM");
        }

        // Age only outruns count through weak updates; e.g. a new candidate followed by four weak
        // updates is at age 5, and one more matching update in normal mode takes it to count 2,
        // age 6 and drops it.
        if (_candidateAge >= CandidateMaxAge)
        {
            if (AudioDiagnostics.Enabled)
                AudioDiagnostics.Write($"  Candidate reset (age={_candidateAge})");
            _candidateTempo = 0;
            _candidateCount = 0;
            _candidateAge = 0;
        }
    }

    /// <summary>
    /// Updates each band's smoothed rhythm score from a 188-frame stretch of the rings: the
    /// fraction of frames flagged as onsets times log(1 + summed flux ÷ band bin count). It then
    /// picks the top band, with hysteresis. It runs only on tempo updates, so the 0.1 smoothing
    /// applies per update.
    /// </summary>
    private void DetectDominantBand()
    {
        // Always 188 frames, in both speed modes.
        int win = Math.Min(HistorySize, FastTempoWindow);
        int start = (_historyPos - win + HistorySize) % HistorySize;

        for (int b = 0; b < BandCount; b++)
        {
            int onsets = 0;
            double sum = 0;
            for (int i = 0; i < win; i++)
            {
                int idx = (start + i) % HistorySize;
                if (_onsetHistory[b, idx]) onsets++;
                sum += _fluxHistory[b, idx];
            }

            int bandBins = _bandBinEnd[b] - _bandBinStart[b];
            double avgMag = bandBins > 0 ? sum / bandBins : sum;
            // Example: 20 onsets in 188 frames and a summed flux of 3.0 over 3 bins give 0.106 ×
            // ln 2 ≈ 0.074.
            double instant = (double)onsets / win * Math.Log(1 + avgMag);
            _smoothRhythmScores[b] = _smoothRhythmScores[b] * (1.0 - RhythmScoreSmoothAlpha) + instant * RhythmScoreSmoothAlpha;
        }

        int bestBand = 0;
        double bestScore = _smoothRhythmScores[0];
        for (int b = 1; b < BandCount; b++)
        {
            if (_smoothRhythmScores[b] > bestScore)
            {
                bestScore = _smoothRhythmScores[b];
                bestBand = b;
            }
        }

        // Anti-thrash: only switch if new leader is >20% higher than current.
        if (bestBand != _dominantBandIndex && bestScore <= _smoothRhythmScores[_dominantBandIndex] * 1.2)
            bestBand = _dominantBandIndex;

        // Example: a current band scoring 0.50 is kept against a leader at 0.60 and replaced by
        // one at 0.61.
        _dominantBandIndex = bestBand;

        if (AudioDiagnostics.Enabled && (_frameCount % 94) == 0)
        {
            var sb = new StringBuilder();
            for (int b = 0; b < BandCount; b++)
                sb.Append(CultureInfo.InvariantCulture, $"  Band{b}={_smoothRhythmScores[b]:F3}");
            AudioDiagnostics.WriteThrottled("Rhythm", $"Rhythm: dominant={bestBand}, scores={sb}, trigger=[{TriggerFreqLow:F0}-{TriggerFreqHigh:F0}]");
        }
    }

    /// <summary>
    /// Each frame it locates this frame's rising energy within the dominant band, widened to strong
    /// neighbours. It smooths a centroid and bandwidth toward that location at a rate that slows as
    /// the centroid's variance falls, and publishes the resulting edges in Hz. Until some rhythm
    /// score is non-zero it only seeds the tracker and publishes nothing.
    /// </summary>
    private void RefineTriggerWindow(ReadOnlySpan<float> spectrum)
    {
        double binResolutionHz = _binResolutionHz;

        double totalScore = 0;
        for (int b = 0; b < BandCount; b++)
            totalScore += _smoothRhythmScores[b];

        // With no rhythm data yet, the tracker is seeded once from the band's centre and width;
        // e.g. 60–150 Hz gives 105 Hz and 90 Hz.
        if (totalScore < 1e-15)
        {
            if (!_triggerInitialized)
            {
                _triggerCentroid = (BandLowHz[_dominantBandIndex] + BandHighHz[_dominantBandIndex]) / 2.0;
                _triggerBandwidth = BandHighHz[_dominantBandIndex] - BandLowHz[_dominantBandIndex];
                _triggerInitialized = true;
            }
            return;
        }

        // Define spectral extent of the kick energy.
        double significanceThreshold = _smoothRhythmScores[_dominantBandIndex] * 0.3;

        int searchStart = _bandBinStart[_dominantBandIndex];
        int searchEnd = _bandBinEnd[_dominantBandIndex];
        // A neighbour joins the search when its score is at least 30% of the dominant band's; with
        // the dominant at 0.5, a neighbour at 0.15 joins and one at 0.14 does not.
        if (_dominantBandIndex > 0 && _smoothRhythmScores[_dominantBandIndex - 1] >= significanceThreshold)
            searchStart = _bandBinStart[_dominantBandIndex - 1];
        if (_dominantBandIndex < BandCount - 1 && _smoothRhythmScores[_dominantBandIndex + 1] >= significanceThreshold)
            searchEnd = _bandBinEnd[_dominantBandIndex + 1];

        // The slot written just before the most recent one in ComputeSubBandFlux, which holds
        // the previous frame's magnitudes.
        int prevPos = (_magHistoryPos - 2 + MaxFilterWidth) % MaxFilterWidth;

        // Per-bin log-magnitude rise against the previous frame (onset strength),
        // so steady content doesn't pull the centroid. Falls back to raw
        // magnitude when no bin rises.
        double weightedSum = 0;
        double totalWeight = 0;
        for (int bin = searchStart; bin < searchEnd && bin < _spectrumSize; bin++)
        {
            double freq = bin * binResolutionHz;
            // Skips bins below 1 Hz, such as bin 0.
            if (freq < 1) continue;
            double curr = Math.Log(1 + spectrum[bin]);
            double prev = Math.Log(1 + _magHistory[prevPos, bin]);
            double onsetStrength = curr - prev;
            if (onsetStrength <= 0) continue;
            weightedSum += onsetStrength * freq;
            totalWeight += onsetStrength;
        }

        // If no bin rose this frame, the centroid falls back to raw-magnitude weighting over the
        // same bins.
        if (totalWeight < 1e-15)
        {
            for (int bin = searchStart; bin < searchEnd && bin < _spectrumSize; bin++)
            {
                double freq = bin * binResolutionHz;
                if (freq < 1) continue;
                double mag = spectrum[bin];
                weightedSum += mag * freq;
                totalWeight += mag;
            }
        }

        // Nothing is updated or published when the search range has neither a rise nor any
        // magnitude.
        if (totalWeight < 1e-15)
            return;

        double centroid = weightedSum / totalWeight;

        // Energy-weighted frequency spread (std dev).
        double varianceNumerator = 0;
        double varianceWeight = 0;
        for (int bin = searchStart; bin < searchEnd && bin < _spectrumSize; bin++)
        {
            double freq = bin * binResolutionHz;
            if (freq < 1) continue;
            double curr = Math.Log(1 + spectrum[bin]);
            double prev = Math.Log(1 + _magHistory[prevPos, bin]);
            double onsetStrength = curr - prev;
            // A bin weighs its rise when positive and its raw magnitude otherwise, so the spread
            // mixes both measures.
            double w = onsetStrength > 0 ? onsetStrength : spectrum[bin];
            if (w <= 0) continue;
            double diff = freq - centroid;
            varianceNumerator += w * diff * diff;
            varianceWeight += w;
        }

        // Falls back to 20 Hz when no bin carries weight.
        double weightedStdDev = varianceWeight > 1e-15
            ? Math.Sqrt(varianceNumerator / varianceWeight)
            : 20.0;

        double dominantBandwidth = BandHighHz[_dominantBandIndex] - BandLowHz[_dominantBandIndex];
        // Twice the spread, kept between 20 Hz and the dominant band's width; in the 60–150 Hz
        // band a 30 Hz spread gives 60 Hz and a 60 Hz spread is capped at 90 Hz.
        double targetBandwidth = Math.Clamp(weightedStdDev * 2.0, 20, dominantBandwidth);

        if (_triggerInitialized)
        {
            bool reExplore = false;

            // No convergence history for a newly dominant band.
            if (_dominantBandIndex != _prevTriggerDominantBand)
                reExplore = true;

            // Centroid jumped far beyond current bandwidth.
            double centroidDeviation = Math.Abs(centroid - _triggerCentroid);
            if (_triggerBandwidth > 0 && centroidDeviation > CentroidJumpMultiplier * _triggerBandwidth)
                reExplore = true;

            // Detection confidence collapsed.
            if (_rawConfidence < ReExploreConfidenceThreshold)
                reExplore = true;

            // Resetting the variance drops convergence to 0, so tracking speeds up again and the
            // bandwidth loses its tightening; low confidence resets it on every frame it lasts.
            if (reExplore)
                _centroidVariance = ReExploreVarianceReset;

            _prevTriggerDominantBand = _dominantBandIndex;

            double deviation = centroid - _triggerCentroid;
            // The squared gap is measured against the centroid before it moves this frame.
            _centroidVariance = 0.95 * _centroidVariance + CentroidVarianceAlpha * deviation * deviation;

            // Example: a centroid of 100 Hz with variance 56.25 gives 7.5/100 = 0.075, half of
            // ConvergenceThreshold, so _triggerConvergence is 0.5.
            double convergence = _triggerCentroid > 1
                ? Math.Sqrt(_centroidVariance) / _triggerCentroid
                : 1.0;
            _triggerConvergence = Math.Clamp(1.0 - convergence / ConvergenceThreshold, 0.0, 1.0);

            // At convergence 0.5 the rate is 0.044 and the bandwidth target below shrinks by 15%.
            double alpha = TriggerAlphaExplore * (1.0 - _triggerConvergence) + TriggerAlphaLocked * _triggerConvergence;

            // Bandwidth tightens and adaptation slows as the centroid converges.
            targetBandwidth *= 1.0 - LockedBandwidthTightening * _triggerConvergence;

            // Both values move by the same fraction alpha of their gap per frame.
            _triggerCentroid += alpha * (centroid - _triggerCentroid);
            _triggerBandwidth += alpha * (targetBandwidth - _triggerBandwidth);

            Volatile.Write(ref _outTriggerConvergence, _triggerConvergence);
        }
        else
        {
            // The first measurement is taken whole, with the variance at maximum so tracking
            // starts fast; convergence is not published on this path.
            _triggerCentroid = centroid;
            _triggerBandwidth = targetBandwidth;
            _triggerInitialized = true;
            _prevTriggerDominantBand = _dominantBandIndex;
            _centroidVariance = ReExploreVarianceReset;
        }

        // The window is centroid ± half the bandwidth, clipped to 20–12000 Hz.
        double halfOverlap = _triggerBandwidth / 2.0;
        double low = Math.Max(20.0, _triggerCentroid - halfOverlap);
        double high = Math.Min(12000.0, _triggerCentroid + halfOverlap);

        // A window narrower than 20 Hz is re-centred as ±10 Hz around its midpoint.
        if (high - low < 20.0)
        {
            double mid = (low + high) / 2.0;
            low = mid - 10.0;
            high = mid + 10.0;
        }

        Volatile.Write(ref _outTriggerFreqLow, low);
        Volatile.Write(ref _outTriggerFreqHigh, high);
    }

    /// <summary>
    /// Blends tempo-peak strength (best score ÷ 0.015, capped at 1) at weight 0.4 with phase
    /// consistency at 0.6. When corrections are frequent (activity above 0.3), consistency is 1 − 4
    /// × the average correction; otherwise it is 0.7 − 1.5 × that average. Example: score 0.0075,
    /// low activity and an average correction of 0.1 give 0.2 + 0.33 = 0.53.
    /// </summary>
    private double ComputeConfidence()
    {
        double acfNorm = Math.Clamp(_bestAcfScore / 0.015, 0, 1);
        double phaseConsistency = _correctionActivity > 0.3
            ? Math.Clamp(1.0 - _avgPhaseCorrection * 4, 0, 1)
            : Math.Clamp(0.7 - _avgPhaseCorrection * OnsetCorrectionThreshold, 0, 1);
        return Math.Clamp(PhaseCorrectGain * acfNorm + FastSettleAlpha * phaseConsistency, 0.0, 1.0);
    }

    /// <summary>
    /// Advances the phase by one frame of the current period. When this frame's rhythm-weighted
    /// flux is a strong outlier near a beat boundary, it pulls the phase partway toward the
    /// boundary, and it tracks how often and how far it corrects for ComputeConfidence.
    /// </summary>
    private void UpdatePhaseAccumulator(int pos)
    {
        // Skips the frame for periods under one frame, before the divisions below.
        if (_beatPeriodFrames < 1)
            return;

        _phase += 1.0 / _beatPeriodFrames;

        // Weight onsets by rhythm score.
        double onsetStrength = 0;
        bool hasRhythmData = false;
        for (int b = 0; b < BandCount; b++)
        {
            if (_smoothRhythmScores[b] > 1e-3)
            {
                hasRhythmData = true;
                break;
            }
        }

        // Uses this frame's raw flux, whether or not it was flagged as an onset, with the same
        // band weights as ScoreTempo.
        for (int b = 0; b < BandCount; b++)
        {
            double weight = hasRhythmData ? Math.Max(0.1, _smoothRhythmScores[b]) : 1.0;
            onsetStrength += _fluxHistory[b, pos] * weight;
        }
        _onsetMean = _onsetMean * (1.0 - OnsetMeanAlpha) + onsetStrength * OnsetMeanAlpha;

        // No correction fires until the long-run mean exceeds 1e-10.
        double normalizedOnset = _onsetMean > 1e-10 ? onsetStrength / _onsetMean : 0;

        double currentPhase = _phase % 1.0;
        // Near a boundary means within 0.15 of 0 or 1, e.g. 0.10 or 0.90.
        bool nearKick = currentPhase < PhaseCorrectWindow || currentPhase > (1.0 - PhaseCorrectWindow);

        if (normalizedOnset > OnsetCorrectionThreshold && nearKick)
        {
            double phaseError = currentPhase;
            // Signed error in (−0.5, 0.5]; a kick at phase 0.9 gives −0.1, and the step then moves
            // the phase forward.
            if (phaseError > 0.5) phaseError -= 1.0;

            // The cap is two frames' worth of phase; with period 43 it is 0.0465, so an error of
            // −0.1 gives an uncapped step of +0.04.
            double maxStep = 2.0 / _beatPeriodFrames;
            double step = Math.Clamp(-phaseError * PhaseCorrectGain, -maxStep, maxStep);
            _phase += step;

            double stepAbs = Math.Abs(phaseError);
            // Records the error, not the applied step; with corrections on every frame the
            // activity average tends toward 1.
            _avgPhaseCorrection = _avgPhaseCorrection * 0.95 + stepAbs * CentroidVarianceAlpha;
            _correctionActivity = _correctionActivity * 0.95 + CentroidVarianceAlpha;
        }
        else
        {
            // Without corrections activity decays by 0.5% per frame, falling from 1 below
            // ComputeConfidence's 0.3 after about 240 frames.
            _correctionActivity *= 0.995;
        }

        // The step removes at most 40% of the error, so the accumulator stays non-negative, and
        // this wrap keeps it below 1.
        if (_phase >= 1.0)
            _phase -= Math.Floor(_phase);

        if (AudioDiagnostics.Enabled && (_frameCount % 47) == 0)
        {
            AudioDiagnostics.WriteThrottled(
                "Phase",
                $"Phase: phase={currentPhase:F3}, onset={normalizedOnset:F2}, activity={_correctionActivity:F2}, corr={_avgPhaseCorrection:F3}, period={_beatPeriodFrames:F1} frames");
        }

        // Published modulo 1, matching the wrapped accumulator.
        Volatile.Write(ref _outBeatPhase, _phase % 1.0);
    }
}
