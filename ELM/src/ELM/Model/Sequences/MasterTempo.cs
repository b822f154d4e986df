using System;
using System.Diagnostics;
using ELM.Model.Audio;
using ELM.Model.Midi;
using ELM.Model.OS2L;
using System.Threading;
using System.Xml;

namespace ELM.Model.Sequences
{
    /// <summary>
    /// Tempo + phase oracle. The single place the operator's chosen master tempo lives and the single
    /// clock the engine samples each tick to decide what point in a cue's cycle "now" falls at.
    ///
    /// 1. Tempo SOURCE — configured, not inferred. BPM comes from exactly one of: an external
    ///    MIDI-clock or OS2L master (both wrapped by TapTempoProvider), a tap fed by Tap(),
    ///    an Audio source plugged in via setAudioSource, or manual entry. Whatever BPM lands is
    ///    multiplied by an octave factor (2^TempoOctave) so a tempo can be doubled or halved,
    ///    applied at the single publish point so phase is re-anchored once per change.
    ///
    /// 2. Phase oracle — PhaseBeats / PhaseSeconds(divider) is the canonical phase. Phase is
    ///    computed from a monotonic time source (Stopwatch by default, pluggable via ITimeSource)
    ///    re-anchored on every BPM change so a tempo change causes no jump (phase stays continuous;
    ///    only its rate changes from this point forward).
    /// </summary>
    public sealed class MasterTempo : IDisposable
    {
        /// <summary>
        /// Assigning null installs a fresh default instance, so Instance is never null.
        /// </summary>
        public static MasterTempo Instance { get { return s_instance; } set { s_instance = value ?? new MasterTempo(); } } static MasterTempo s_instance = new MasterTempo();
        // Set while a tempo is pushed back into the provider, so the provider's echo is ignored.
        [ThreadStatic]
        static bool s_isEchoingToProvider = false;
        // The operator's chosen source. Manual = explicit typed BPM; MidiClock / OS2L = the
        // provider's external masters; Audio = the tempo the configured beat detector reports.
        public enum ETempoSource { Manual, MidiClock, OS2L, Audio }

        public const double MinBpm = 20.0;
        public const double MaxBpm = 300.0;
        public const double DefaultBpm = 120.0;

        // Octave multiplier range for the tempo itself. The applied rate is the source
        // BPM scaled by 2^TempoOctave. Persisted alongside the BPM.
        public const int MinTempoOctave = -2;
        public const int MaxTempoOctave = 2;

        // Audio source: the audio confidence must clear this, and the reading must lie within
        // MinBpm..MaxBpm, before the tempo follows.
        public const double DefaultAudioConfidenceThreshold = 0.5;
        /// <summary>
        /// Readings below this confidence never move the tempo and clear any pending candidate.
        /// </summary>
        public double AudioConfidenceThreshold { get;  set; } = DefaultAudioConfidenceThreshold;
        // The audio tempo must sit this far from the current effective tempo before we
        // even consider a switch — small drift off the operator's tempo is just jitter.
        public const double AudioBpmEpsilon = 0.5;
        // Confirmation dwell: a candidate tempo must read back the same BPM for this long before
        // Audio promotes it to the applied tempo — one noisy frame isn't a tempo.
        public const double AudioConfirmSeconds = 2.0;
        // The dwell actually applied; audioConfirmSecondsFor maps a detection speed to it.
        public double AudioConfirmDwellSeconds { get;  set; } = AudioConfirmSeconds;
        // The dwell a given detection speed maps to — the one place that association lives.
        public static double audioConfirmSecondsFor(BeatDetectionSpeed speed)
        {
            if (speed == BeatDetectionSpeed.Fast)
            {
                return FastAudioConfirmSeconds;
            }
            return AudioConfirmSeconds;
        }
        /// <summary>
        /// The short dwell used when beat detection is set to fast.
        /// </summary>
        public const double FastAudioConfirmSeconds = 0.3;
        // Candidate tracking for the confirmation dwell: the octave-scaled audio tempo being
        // considered and when that candidate first appeared. When the BPM moves outside
        // epsilon the candidate resets and the timer restarts; once it has held for the dwell
        // the reading becomes the source tempo. No candidate = NoAudioCandidate.
        private const double NoAudioCandidate = -1.0;
        private double m_audioCandidateBpm = 0.0;
        /// <summary>
        /// A negative time marks that no candidate is held; real times from the time source are not
        /// negative.
        /// </summary>
        private double m_audioCandidateSinceSeconds = NoAudioCandidate;
        // Defaults: tempo at 120. Phase origin is the construction time.
        private readonly object m_phaseLock = new object();
        private readonly MasterTempo.ITimeSource m_time;
        private readonly TapTempoProvider m_provider;
        /// <summary>
        /// m_bpm is the applied tempo, source times 2^octave and clamped; m_sourceBpm is the
        /// unscaled tempo the source reported.
        /// </summary>
        private double m_bpm = DefaultBpm;
        private double m_sourceBpm = DefaultBpm;
        private IBeatDetectorOutput m_audioSource;
        private bool m_isAudioSource;
        private double m_audioBpm;
        private double m_audioConfidence;
        private double m_accumulatedBeats;
        private double m_phaseAnchorSeconds;
        private bool m_isManaged;
        private int m_tempoOctave;

        private const string MASTER_TEMPO_BPM_ATTR = "MasterTempoBpm";
        private const string MASTER_TEMPO_OCTAVE_ATTR = "MasterTempoOctave";
        private const string MASTER_TEMPO_SOURCE_ATTR = "MasterTempoSource";

        public event EventHandler<double> BPMChanged;
        public event EventHandler<int> TempoOctaveChanged;
        public event EventHandler<ETempoSource> SourceChanged;

        public MasterTempo() : this(new StopwatchTimeSource())
        {
        }
        public MasterTempo(MasterTempo.ITimeSource timeSource)
        {
            m_time = timeSource ?? new StopwatchTimeSource();
            // Phase starts at zero beats at construction time.
            m_phaseAnchorSeconds = m_time.NowSeconds;
            m_provider = new TapTempoProvider();
        }

        public TapTempoProvider Provider { get { return m_provider; } }

        public ETempoSource Source
        {
            get
            {
                if (m_isAudioSource)
                {
                    return ETempoSource.Audio;
                }
                // A clock id of -1 means no MIDI clock; the audio flag is checked first, so it
                // overrides a provider that is still configured.
                if (m_provider.MidiClockId != -1)
                {
                    return ETempoSource.MidiClock;
                }
                if (m_provider.IsUsingOS2L)
                {
                    return ETempoSource.OS2L;
                }
                return ETempoSource.Manual;
            }
            set
            {
                ETempoSource previous = Source;
                switch (value)
                {
                    case ETempoSource.MidiClock:
                        // Without managers, only the audio flag can change here, so choosing
                        // MidiClock or OS2L leaves Source as it was.
                        if (m_isManaged)
                        {
                            m_isAudioSource = false;
                            m_provider.IsUsingOS2L = false;
                            m_provider.MidiClockId = 0;
                        }
                        break;
                    case ETempoSource.OS2L:
                        if (m_isManaged)
                        {
                            m_isAudioSource = false;
                            m_provider.MidiClockId = -1;
                            m_provider.IsUsingOS2L = true;
                        }
                        break;
                    case ETempoSource.Audio:
                        m_isAudioSource = true;
                        if (m_isManaged)
                        {
                            m_provider.MidiClockId = -1;
                            m_provider.IsUsingOS2L = false;
                        }
                        break;
                    default:
                        m_isAudioSource = false;
                        if (m_isManaged)
                        {
                            m_provider.MidiClockId = -1;
                            m_provider.IsUsingOS2L = false;
                        }
                        break;
                }
                ETempoSource current = Source;
                if (current != previous)
                {
                    EventHandler<ETempoSource> domain = SourceChanged;
                    // Raised only when the derived source actually changes, not on every
                    // assignment.
                    domain?.Invoke(this, current);
                }
            }
        }

        public void setAudioSource(IBeatDetectorOutput source)
        {
            m_audioSource = source;
        }

        public double AudioBpm { get { return Volatile.Read(ref m_audioBpm); } }
        public double AudioConfidence { get { return Volatile.Read(ref m_audioConfidence); } }
        public void pumpAudioTempo()
        {
            IBeatDetectorOutput source = m_audioSource;
            if (source == null)
            {
                return;
            }
            double bpm = source.TempoBpm;
            double conf = source.Confidence;
            if (!double.IsFinite(bpm) || !double.IsFinite(conf))
            {
                return;
            }
            // The last finite reading is kept for display even when Audio is not the source or the
            // reading is rejected.
            Volatile.Write(ref m_audioBpm, bpm);
            Volatile.Write(ref m_audioConfidence, conf);
            if (Source != ETempoSource.Audio)
            {
                return;
            }
            if (conf < AudioConfidenceThreshold)
            {
                // Low confidence resets the candidate so a returning reading has to re-earn the dwell.
                clearAudioCandidate();
                return;
            }
            // Out-of-range readings are ignored but do not clear the candidate, so its dwell keeps
            // running.
            if (bpm < MinBpm || bpm > MaxBpm)
            {
                return;
            }
            // Compare the audio tempo with the effective (source * octave) tempo.
            int octave;
            double sourceFrom;
            lock (m_phaseLock)
            {
                octave = m_tempoOctave;
                sourceFrom = m_sourceBpm;
            }
            double multiplier = octaveMultiplier(octave);
            // Both sides are scaled by the octave, so with octave 1, 121 vs 120 compares as 242 vs
            // 240 and falls outside the 0.5 epsilon.
            double inBand = bpm * multiplier;
            double current = sourceFrom * multiplier;
            if (Math.Abs(inBand - current) <= AudioBpmEpsilon)
            {
                // The detector (approximately) agrees with the current tempo: nothing to dwell toward.
                clearAudioCandidate();
                return;
            }
            // Off-tempo reading: track its dwell and only promote once it has held for the window.
            double now = m_time.NowSeconds;
            // Readings within epsilon of the candidate keep its original start time, so slow drift
            // still completes the dwell.
            if (m_audioCandidateSinceSeconds < 0.0 || Math.Abs(inBand - m_audioCandidateBpm) > AudioBpmEpsilon)
            {
                // First off-tempo reading, or the candidate changed: (re)start the dwell on this tempo.
                m_audioCandidateBpm = inBand;
                m_audioCandidateSinceSeconds = now;
                return;
            }
            if (now - m_audioCandidateSinceSeconds < AudioConfirmDwellSeconds)
            {
                // Candidate is stable but hasn't held for the full window yet — keep waiting.
                return;
            }
            // Candidate held for the full dwell: set the SOURCE tempo (raw reading) through
            // applySourceBpm, which reapplies the current octave and the MinBpm/MaxBpm clamp.
            applySourceBpm(bpm);
            clearAudioCandidate();
        }
        private void clearAudioCandidate()
        {
            m_audioCandidateBpm = 0.0;
            m_audioCandidateSinceSeconds = NoAudioCandidate;
        }
        public double PhaseBeats
        {
            get
            {
                // Time is read before taking the lock so phase reflects the moment of the call.
                double now = m_time.NowSeconds;
                lock (m_phaseLock)
                {
                    double beatsPerSecond = m_bpm / 60.0;
                    // Example: 2 accumulated beats, 1.5 s since the anchor at 120 BPM gives 2 +
                    // 1.5 * 2 = 5 beats.
                    return m_accumulatedBeats + ((now - m_phaseAnchorSeconds) * beatsPerSecond);
                }
            }
        }
        public double PhaseSeconds(double divider)
        {
            if (divider <= 0.0)
            {
                // A zero or negative divider is treated as 1 so phase never collapses to zero or
                // runs backwards.
                divider = 1.0;
            }
            return PhaseBeats * divider;
        }
        public double BPM
        {
            get
            {
                lock (m_phaseLock)
                {
                    return m_bpm;
                }
            }
            set
            {
                // NaN and infinity are dropped silently; finite values outside 20..300 are
                // clamped.
                if (!double.IsFinite(value))
                {
                    return;
                }
                // A typed tempo becomes the source tempo and resets the octave.
                bool octaveChanged;
                double clampedBpm;
                bool bpmChanged;
                lock (m_phaseLock)
                {
                    m_sourceBpm = Constants.restrainValue(value, MinBpm, MaxBpm);
                    octaveChanged = (m_tempoOctave != 0);
                    m_tempoOctave = 0;
                    // Events are raised after leaving the lock so handlers cannot deadlock against
                    // phase readers.
                    bpmChanged = republishLocked(out clampedBpm);
                }
                if (bpmChanged)
                {
                    raiseBpmChanged(clampedBpm);
                }
                if (octaveChanged)
                {
                    EventHandler<int> domain = TempoOctaveChanged;
                    domain?.Invoke(this, 0);
                }
            }
        }
        private void applySourceBpm(double bpm)
        {
            if (!double.IsFinite(bpm) || bpm <= 0.0)
            {
                return;
            }
            double clampedBpm;
            bool bpmChanged;
            lock (m_phaseLock)
            {
                m_sourceBpm = Constants.restrainValue(bpm, MinBpm, MaxBpm);
                bpmChanged = republishLocked(out clampedBpm);
            }
            if (bpmChanged)
            {
                raiseBpmChanged(clampedBpm);
            }
        }
        // Recompute the applied tempo from source and octave; caller holds m_phaseLock.
        private bool republishLocked(out double clampedBpm)
        {
            // The clamp applies after scaling, e.g. source 200 at octave 1 gives 400, published as
            // 300.
            double applied = Constants.restrainValue(m_sourceBpm * octaveMultiplier(m_tempoOctave), MinBpm, MaxBpm);
            clampedBpm = applied;
            // An unchanged applied tempo skips the reanchor and the event, so repeated identical
            // sets do nothing.
            if (applied == m_bpm)
            {
                return false;
            }
            // Must run before m_bpm changes so beats elapsed so far are counted at the old rate.
            reanchor();
            m_bpm = applied;
            return true;
        }
        private static double octaveMultiplier(int octave)
        {
            return Math.Pow(2.0, octave);
        }
        private void raiseBpmChanged(double bpm)
        {
            // The tempo is pushed back to the provider only when no external master drives it,
            // keeping tap tempo in step with manual and audio changes.
            if (m_provider.MidiClockId == -1 &&
                m_provider.IsUsingOS2L == false)
            {
                bool wasEchoing = s_isEchoingToProvider;
                s_isEchoingToProvider = true;
                try
                {
                    m_provider.setTempo(bpm);
                }
                finally
                {
                    // The previous flag is restored, not cleared, so nested pushes keep the guard
                    // up.
                    s_isEchoingToProvider = wasEchoing;
                }
            }
            EventHandler<double> domain = BPMChanged;
            domain?.Invoke(this, bpm);
        }
        // Fold elapsed time into m_accumulatedBeats under the current BPM, then advance
        // m_phaseAnchorSeconds to "now". Called immediately BEFORE every BPM change so the
        // tempo change applies forward (phase stays continuous; only its rate changes from
        // this point on). No observable phase jump at the moment of the change.
        private void reanchor()
        {
            // The lock is re-entrant, so calling this while republishLocked already holds it is
            // fine.
            lock (m_phaseLock)
            {
                double now = m_time.NowSeconds;
                double beatsPerSecond = m_bpm / 60.0;
                m_accumulatedBeats = m_accumulatedBeats + ((now - m_phaseAnchorSeconds) * beatsPerSecond);
                m_phaseAnchorSeconds = now;
            }
            return;
        }
        public double OctaveMultiplier { get { return octaveMultiplier(TempoOctave); } }
        public int TempoOctave
        {
            get
            {
                lock (m_phaseLock)
                {
                    return m_tempoOctave;
                }
            }
            set
            {
                int octave = Math.Clamp(value, MinTempoOctave, MaxTempoOctave);
                // The applied BPM is source * 2^octave, so changing the octave re-applies the tempo
                // but never moves the source (tap / MIDI clock / audio) itself.
                double clampedBpm;
                bool bpmChanged;
                lock (m_phaseLock)
                {
                    // Setting the current octave returns early, with no event.
                    if (octave == m_tempoOctave)
                    {
                        return;
                    }
                    m_tempoOctave = octave;
                    bpmChanged = republishLocked(out clampedBpm);
                }
                if (bpmChanged)
                {
                    raiseBpmChanged(clampedBpm);
                }
                EventHandler<int> domain = TempoOctaveChanged;
                domain?.Invoke(this, octave);
            }
        }
        public double SourceBpm { get { lock (m_phaseLock) { return m_sourceBpm; } } }
        public void restore(double sourceBpm, int octave)
        {
            // Invalid persisted tempos leave the state untouched, including the octave.
            if (!double.IsFinite(sourceBpm) || sourceBpm <= 0.0)
            {
                return;
            }
            int clampedOctave = Math.Clamp(octave, MinTempoOctave, MaxTempoOctave);
            double clampedBpm;
            bool octaveChanged, bpmChanged;
            lock (m_phaseLock)
            {
                octaveChanged = (clampedOctave != m_tempoOctave);
                m_sourceBpm = Constants.restrainValue(sourceBpm, MinBpm, MaxBpm);
                m_tempoOctave = clampedOctave;
                // Publish once against the restored state.
                bpmChanged = republishLocked(out clampedBpm);
            }
            if (bpmChanged)
            {
                raiseBpmChanged(clampedBpm);
            }
            if (octaveChanged)
            {
                EventHandler<int> domain = TempoOctaveChanged;
                domain?.Invoke(this, clampedOctave);
            }
        }
        public void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, MASTER_TEMPO_BPM_ATTR, SourceBpm);
            XmlHelpers.setAttribute(node, MASTER_TEMPO_OCTAVE_ATTR, TempoOctave);
            XmlHelpers.setAttribute(node, MASTER_TEMPO_SOURCE_ATTR, Source.ToString());
            return;
        }
        public void load(XmlNode node)
        {
            double sourceBpm = XmlHelpers.getOptionalAttributeAsDouble(node, MASTER_TEMPO_BPM_ATTR, SourceBpm);
            int octave = XmlHelpers.getOptionalAttributeAsInt(node, MASTER_TEMPO_OCTAVE_ATTR, 0);
            // Tempo is restored before the source so a source change cannot replace the loaded
            // tempo first.
            restore(sourceBpm, octave);
            string sourceStr = XmlHelpers.getOptionalAttributeAsString(node, MASTER_TEMPO_SOURCE_ATTR, null);
            if (string.IsNullOrEmpty(sourceStr) == false)
            {
                ETempoSource parsed;
                // Unknown names are ignored and the current source stays.
                if (Enum.TryParse(sourceStr, out parsed))
                {
                    Source = parsed;
                }
            }
            return;
        }
        public bool IsRunning
        {
            get
            {
                // Without managers there is no provider clock to stop, so the tempo counts as
                // always running.
                if (m_isManaged == false)
                {
                    return true;
                }
                return m_provider.IsRunning;
            }
        }
        // Drive a synthetic tick through the tap-tempo provider.
        public void Tap()
        {
            m_provider.tap();
        }
        public void Dispose()
        {
            // Only a managed provider is unsubscribed and disposed; an unmanaged one is left
            // alone.
            if (m_isManaged)
            {
                m_provider.BPMChanged -= OnProviderBpmChanged;
                m_provider.Dispose();
            }
            return;
        }
        // Plug a MIDI manager + OS2L manager into the tap-tempo provider. Only the first call takes effect.
        public void setManager(MidiManager midi, OS2LManager os2l)
        {
            if (m_isManaged)
            {
                return;
            }
            m_provider.setManager(midi, os2l);
            m_provider.BPMChanged += OnProviderBpmChanged;
            m_isManaged = true;
            return;
        }
        // A tempo reported by the provider becomes the source tempo; the echo of our own push is ignored.
        private void OnProviderBpmChanged(object sender, double bpm)
        {
            // Zero or negative provider tempos, such as a stopped clock, are ignored.
            if (bpm <= 0.0)
            {
                return;
            }
            if (s_isEchoingToProvider)
            {
                return;
            }
            applySourceBpm(bpm);
            return;
        }
        public interface ITimeSource
        {
            double NowSeconds { get; }
        }
        // Default time source: Stopwatch started at construction. Stopwatch is monotonic and
        // high-resolution — suitable for per-tick phase math.
        internal sealed class StopwatchTimeSource : MasterTempo.ITimeSource
        {
            private readonly Stopwatch m_watch = Stopwatch.StartNew();
            public double NowSeconds
            {
                get
                {
                    return m_watch.Elapsed.TotalSeconds;
                }
            }
        }
    }
}
