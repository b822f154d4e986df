using ELM.Model.Media;
using ELM.Model.Sequences;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Xml;

namespace ELM.Model.Audio
{

    public class AudioMix
    {

        #region Status

        public SubsystemStatus Status { get; private set; } = new();

        #endregion Status

        #region Preferred color

        private IReadOnlyList<Color> m_preferredColors = [];
        public event EventHandler<IReadOnlyList<Color>>? PreferredColorsChanged;

        public IReadOnlyList<Color> PreferredColors
        {
            get => m_preferredColors;
            // Only sets the reshuffle flag; the colour pool is rebuilt at the next evaluation, not
            // here.
            set
            {
                m_preferredColors = value;
                m_needToUpdateMedia = true;
                PreferredColorsChanged?.Invoke(this, m_preferredColors);
            }
        }

        #endregion Preferred color

        #region ExcludedMediaSlots

        private IReadOnlyList<int> m_excludedMediaSlots = [];
        public event EventHandler<int>? ExcludedMediaSlotChanged;

        public IReadOnlyList<int> ExcludedMediaSlots
        {
            get => m_excludedMediaSlots;
            set
            {
                m_excludedMediaSlots = value;

                // Raises the event for every slot index, since any slot's exclusion may have
                // changed with the new list.
                for (int i = 0; i < m_mediaManager.NbSlots; i++)
                {
                    ExcludedMediaSlotChanged?.Invoke(this, i);
                }
            }
        }

        public void setSlotIsUsable(int slotId, bool isUsable)
        {
            // Acts only when the change alters the state: usable and currently excluded, or
            // unusable and currently allowed. The list is replaced rather than edited, since it is
            // exposed read-only.
            if (ExcludedMediaSlots.Contains(slotId) == isUsable)
            {
                if (isUsable)
                {
                    m_excludedMediaSlots = new List<int>(ExcludedMediaSlots.Except(new int[] { slotId }));
                }
                else
                {
                    m_excludedMediaSlots = new List<int>(ExcludedMediaSlots.Concat(new int[] { slotId }));
                }
                ExcludedMediaSlotChanged?.Invoke(this, slotId);
            }
        }

        #endregion ExcludedMediaSlots

        #region Properties

        public bool IsStrobeEnabled { get; set; } = true;

        public double MaxIntensity { get; set; } = 1;
        public double MinIntensity { get; set; } = 0.4;

        public double AverageSpeed { get; set; } = 1;

        // Number of beats between two metered changes.
        private int m_beatsPerChange = 8;

        // Master-tempo beat source, overridable for tests.
        internal Func<double> PhaseBeatsSource { get; set; }
            = () => MasterTempo.Instance.PhaseBeats;
        internal Func<double> BpmSource { get; set; }
            = () => MasterTempo.Instance.BPM;

        /// <summary>
        /// Scales the snapshot RMS by 1.5; it reads 0 before the first evaluation.
        /// </summary>
        public double SoundActivation => m_audio?.Rms * 1.5 ?? 0;

        public bool IsReceivingSound { get => m_isReceivingSound; }

        private Stage m_stage;
        private ShaderAudioSnapshot m_audio;

        /// <summary>
        /// Beat level above which a beat is considered as a transient.
        /// </summary>
        internal const double BeatTransientThreshold = 35d;

        #endregion Properties

        #region HasAudioDevice

        private bool m_hasAudioDevice = false;

        /// <summary>
        /// Returns whether a sound source is available.
        /// </summary>
        public bool HasAudioDevice { get => m_hasAudioDevice; }

        #endregion HasAudioDevice

        #region IsStarted

        /// <summary>
        /// Returns whether the audio subsystem is started.
        /// </summary>
        public bool IsStarted { get; private set; } = false;

        #endregion IsStarted

        #region Start/Stop

        /// <summary>
        /// Starts the audio subsystem.
        /// </summary>
        public void start()
        {
            m_needToUpdateMedia = true;

            // All counters and the metered grid are reset before stop(). The effect timers
            // re-anchor at the first evaluated frame.
            m_beatCounter = m_beatCounter2 = m_beatCounter3 = 0;
            MeteredChangeCount = 0;
            reanchorMeteredGrid();
            m_isReceivingSound = false;
            m_lastTimeSoundWasActiveMs = 0;
            m_needFxAnchor = true;

            stop();
            try
            {
                IsStarted = true;
                Status.clear();
            }
            catch (Exception e)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Audio.start::NAudio", e);
            }
        }

        /// <summary>
        /// Stops the audio subsystem.
        /// </summary>
        public void stop()
        {
            Status.clear();
            IsStarted = false;
        }

        #endregion Start/Stop

        #region Evaluate

        int m_curMediaIndex = 0;
        int m_curColorIndex = 0;
        Random m_rnd = new Random();

        List<MediaSlot> m_media = [];
        List<Color> m_colors = [];

        /// <summary>
        /// When set, the media and colour pools are reshuffled at the next evaluation.
        /// </summary>
        private bool m_needToUpdateMedia;
        private NumericCrossfader m_intensityBumpFader = new();
        private NumericCrossfader m_positionFader = new();
        private NumericCrossfader m_speedBumpFader = new();
        private ColorCrossfader m_colorFader = new();

        // --- Auto change mode: per-frame effect state ---
        public enum EChangeMode { Auto, Switch, Crossfade }
        private EChangeMode m_changeMode = EChangeMode.Auto;
        public EChangeMode ChangeMode
        {
            get => m_changeMode;
            set
            {
                if (m_changeMode == value) return;
                m_changeMode = value;
                reanchorMeteredGrid();
            }
        }
        private bool IsAuto => m_changeMode == EChangeMode.Auto;
        internal bool ColorEachBeatActive => IsAuto && m_changeColorEachBeatFx.IsActive;
        private StrobeFX m_strobeFx = new();
        private ContinuousColorChangeFX m_continousColorFx = new();
        private AlternateColorChangeFX m_alternateColorChangeFx = new();
        private ColorChangeEachBeatFX m_changeColorEachBeatFx = new();
        private FadePositionBumpFX m_fadeBumpFx = new();

        // Counts the beat boundaries crossed by the master-tempo phase.
        internal sealed class BeatClock
        {
            const int MaxCatchUpBeats = 4;
            public long Beat { get; private set; }

            public void reset() { m_lastPhase = double.NaN; Beat = 0; }

            /// <summary>
            /// Returns beats newly elapsed since the last call: 0 between beats,
            /// 1 normally, more than 1 when a frame spanned several beats. A jump
            /// of more than MaxCatchUpBeats collapses to 1. A backwards master
            /// clock returns 0.
            /// </summary>
            public int advance(double phaseBeats)
            {
                if (double.IsNaN(phaseBeats) || double.IsInfinity(phaseBeats))
                    return 0;                                   // clock not running yet
                // The first finite phase after reset only sets the anchor; the first beat is
                // reported at the next whole-beat crossing.
                if (double.IsNaN(m_lastPhase))
                {
                    m_lastPhase = phaseBeats;                   // fresh anchor, no events
                    return 0;
                }
                // Compares whole-beat indices, not raw phase: from 7.9 to 8.1 gives 8 - 7 = 1
                // beat, from 8.1 to 8.9 gives 0. Math.Min keeps a huge jump from overflowing the
                // int cast.
                int delta = (int)Math.Min(int.MaxValue, Math.Floor(phaseBeats) - Math.Floor(m_lastPhase));
                m_lastPhase = phaseBeats;
                if (delta <= 0) return 0;                       // same beat or backwards
                // A jump of 5 beats or more (a seek or a tempo reset) counts as one beat, so the
                // beat-driven effects don't all fire in a burst for the skipped beats.
                if (delta > MaxCatchUpBeats) delta = 1;         // big jump: no retro burst
                Beat += delta;
                return delta;
            }

            private double m_lastPhase = double.NaN;
        }

        private readonly BeatClock m_beatClock = new();
        private long m_lastMediaChangeTimeMs;
        private bool m_needFxAnchor = true;
        internal long MeteredChangeCount { get; private set; }
        internal int MediaChangeCrossfadeMs => m_positionFader.CrossfadeMs;
        internal bool IsFadeBumpActive => m_fadeBumpFx.IsActive;

        private int m_nbBeatsMultiple = 4;
        private int m_nbBeatsMultiple2 = 3;
        private int m_nbBeatsMultiple3 = 2;
        private int m_beatCounter = 0;
        private int m_beatCounter2 = 0;
        private int m_beatCounter3 = 0;

        private const double MIN_FADE_POS = 0;
        private const double MAX_FADE_POS = 1;
        private List<MediaCrossfader.TransitionEffect> m_transitionEffects;
        private MediaCrossfader.TransitionEffect m_whiteFadeTransitionEffect;
        private MediaCrossfader.TransitionEffect m_zoomTransitionEffect;

        public AudioMix(Stage stage, MediaManager mediaManager)
        {
            m_stage = stage;
            m_mediaManager = mediaManager;

            m_speedBumpFader.CrossfadeMs = 300;
            m_intensityBumpFader.CrossfadeMs = 200;
            m_intensityBumpFader.PositionTransform = PositionTransformer.ETransform.exp;
            m_speedBumpFader.PositionTransform = PositionTransformer.ETransform.exp;
            m_positionFader.PositionTransform = PositionTransformer.ETransform.log;

            PreferredColors = new List<Color>([Colors.White, Colors.Red, Colors.Orange, Colors.Yellow, Color.FromRgb(0, 255, 0), Color.FromRgb(0, 128, 255), Color.FromRgb(255, 0, 128)]);

            // Get the transition effects suitable for the audio change
            m_transitionEffects = m_stage.MixEffects.FindAll(a => a.Complexity >= MediaCrossfader.EComplexity.moderate && a is not MediaCrossfader.CrossfadeEffect).ToList();
            m_whiteFadeTransitionEffect = m_stage.MixEffects.First(a => (a as MediaCrossfader.CrossfadeEffect)?.FadeMode == MediaCrossfader.CrossfadeEffect.EFadeMode.white);
            m_zoomTransitionEffect = new MediaCrossfader.ZoomInEffect() { Fade = false, Rotate = false };

            m_needToUpdateMedia = true;
        }

        /// <summary>
        /// Evaluates the audio mix for the current frame.
        /// </summary>
        /// <param name="timeMs">Current time in ms</param>
        public void evaluate(long timeMs)
        {
            // The test hook takes precedence over the media manager's input. With no source, a
            // silent snapshot is used and HasAudioDevice reads false.
            var snap = AudioSnapshotSource?.Invoke()
                    ?? m_mediaManager.AudioInput?.Snapshot;
            m_hasAudioDevice = snap != null;
            m_audio = snap ?? ShaderAudioSnapshot.Silent;

            // Sound counts as active when scaled RMS goes above 32; IsReceivingSound stays true
            // for 7 s after the last active frame.
            if (SoundActivation > 32) { m_lastTimeSoundWasActiveMs = timeMs; }

            // Effect timers start from the first real frame time. Otherwise "at most every N s"
            // checks against 0 could fire every effect at once on startup.
            if (m_needFxAnchor)
            {
                m_needFxAnchor = false;
                // Anchor the effect timers at the first evaluated frame instead of t=0.
                m_lastMediaChangeTimeMs = timeMs;
                m_fadeBumpFx.anchor(timeMs);
                m_strobeFx.anchor(timeMs);
                m_continousColorFx.anchor(timeMs);
                m_alternateColorChangeFx.anchor(timeMs);
                m_changeColorEachBeatFx.anchor(timeMs);
            }
            m_isReceivingSound = (timeMs - m_lastTimeSoundWasActiveMs < 7000);
            evaluateInternal(timeMs);
        }
        internal System.Func<ShaderAudioSnapshot>? AudioSnapshotSource { get; set; }

        /// <summary>
        /// Crossfade duration for metered changes: a hard cut in Switch mode,
        /// otherwise the stage crossfade time (or one beat at the current BPM),
        /// capped to 90% of the interval between two changes.
        /// </summary>
        private int meteredCrossfadeMs()
        {
            if (ChangeMode == EChangeMode.Switch) return SwitchCutMs;
            double bpm = BpmSource();
            // A missing or very low tempo falls back to 120 BPM so the beat length stays finite
            // and sensible.
            if (double.IsNaN(bpm) || bpm < 20)
                bpm = 120;
            // Despite its name, this is the length of a whole change interval: at 120 BPM with 8
            // beats per change, 500 ms × 8 = 4000 ms, capped to 3600 ms.
            double beatMs = 60000 / bpm * Math.Max(1, BeatsPerChange);
            // Uses the stage crossfade time when it is positive, else one beat. The result is no
            // shorter than the cut time and no longer than the 90% cap or 10 s. Example: stage
            // 5000 ms at 120 BPM with 8 beats gives min(5000, 3600) = 3600 ms.
            return (int)Constants.restrainValue(Math.Min(m_stage.CrossfadeMs > 0 ? m_stage.CrossfadeMs : (int)(60000 / bpm), beatMs * 0.9), SwitchCutMs, 10000);
        }
        private void evaluateInternal(long timeMs)
        {
            if (m_needToUpdateMedia)
            {
                m_needToUpdateMedia = false;
                updateAndShuffleMedia();
                updateAndShuffleColors();
            }

            // Beat event: the master-tempo phase crossed a beat boundary.
            int beatsDelta = m_beatClock.advance(PhaseBeatsSource());
            bool beatNow = beatsDelta > 0;
            if (beatNow)
            {
                m_beatCounter++;
                if (m_beatCounter >= m_nbBeatsMultiple)
                {
                    m_beatCounter = 0;
                    m_beatCounter2++;
                    if (m_beatCounter2 >= m_nbBeatsMultiple2)
                    {
                        m_beatCounter2 = 0;
                        m_beatCounter3++;
                        if (m_beatCounter3 >= m_nbBeatsMultiple3)
                        {
                            m_beatCounter3 = 0;
                        }
                    }
                }
            }

            bool needToUpdateMedia = false;
            bool needToUpdateColor = false;

            if (IsAuto)
            {
                m_changeColorEachBeatFx.evaluate(timeMs, m_audio);
                // Colour change at the end of each full beat cycle, or at every
                // beat while the "change colour each beat" effect is active.
                if (beatNow && m_beatCounter == 0 && m_beatCounter2 == 0 && m_beatCounter3 == 0
                    && !m_changeColorEachBeatFx.IsActive)
                    needToUpdateColor = true;
                if (beatsDelta > 0 && m_changeColorEachBeatFx.IsActive)
                    needToUpdateColor = true;
            }

            // Auto: randomly ask for a media change at the start of a bar.
            if (IsAuto && beatNow && m_beatCounter == 0 && m_rnd.NextDouble() < 0.3)
            {
                needToUpdateMedia = true;
            }

            // Non-auto modes: media and colour change every BeatsPerChange beats
            // of the master tempo (Switch: hard cut, Crossfade: tempo-synced fade).
            bool isMeteredChange = false;
            if (!IsAuto && beatNow)
            {
                m_beatsSinceMeteredChange += beatsDelta;
                // Max(1, ...) keeps the loop above from spinning forever if the interval were ever
                // zero or negative.
                int nbBeatsChange = Math.Max(1, BeatsPerChange);
                if (m_beatsSinceMeteredChange >= nbBeatsChange)
                {
                    // Keeps the remainder when a frame spans several beats: with 8 beats per
                    // change and 10 beats counted, 2 carry over, so the grid stays aligned. One
                    // frame still produces at most one change.
                    while (m_beatsSinceMeteredChange >= nbBeatsChange)
                        m_beatsSinceMeteredChange -= nbBeatsChange;

                    isMeteredChange = true;
                    needToUpdateMedia = true;
                    needToUpdateColor = true;
                    MeteredChangeCount++;
                }
            }

            bool isMediaFallback = false;
            // Emergency change: if the current media is missing/unusable
            if (!isMediaUsable(m_stage.MediaZone1.Media) || !isMediaUsable(m_stage.MediaZone2.Media))
            {
                isMediaFallback = true;
                updateAndShuffleMedia();
                if (m_media.Count > 0)
                {
                    // When only one slot is usable, First and Last are the same slot, so both
                    // zones show it.
                    if (!isMediaUsable(m_stage.MediaZone1.Media)) { m_stage.MediaZone1.Media = m_media.First(); }
                    if (!isMediaUsable(m_stage.MediaZone2.Media)) { m_stage.MediaZone2.Media = m_media.Last(); }
                }
            }

            // Define the standard speed and opacity to have according to the sound (or average speed if no sound device)
            double averageSpeedPlus = Math.Min(1.5, AverageSpeed * 1.5);
            double standardSpeed = Math.Min(3, AverageSpeed * 3);
            // With audio, the RMS average 0..100 maps linearly to a speed between max(0.2,
            // average/3) and min(1.5, average×1.5). Without a device, the plain average speed is
            // used.
            double standardSpeedHiValue = m_hasAudioDevice ? Constants.scale(m_audio.RmsAvg, 0, 100, Math.Max(0.2, AverageSpeed / 3), averageSpeedPlus) : AverageSpeed;
            // Intensity follows loudness between MinIntensity and MaxIntensity; without a device,
            // MaxIntensity is used.
            double standardOpacity = m_hasAudioDevice ? Constants.scale(m_audio.RmsAvg, 0, 100, MinIntensity, MaxIntensity) : MaxIntensity;

            bool isChangeMediaPosition = false;
            // The fade position is between the two zones.
            bool isManual = m_stage.FadePosition > MIN_FADE_POS + 0.001 && m_stage.FadePosition < (MAX_FADE_POS - 0.001);

            // Right after a fade-position excursion frame, ask for a media change.
            if (IsAuto && m_fadeBumpFx.WasActive) { needToUpdateMedia = true; }

            // A fallback or metered change always goes through. A random auto change waits until
            // the fader is centred on a zone, no position fade is running and no excursion effect
            // holds the crossfader.
            if (isMediaFallback || isMeteredChange || (needToUpdateMedia && !isManual && !m_positionFader.IsFading && !m_fadeBumpFx.IsActive))
            {
                // The zone nearest the fade position counts as current: below 0.5 it is zone 0,
                // otherwise zone 1.
                int curMediaId = m_stage.FadePosition < (MAX_FADE_POS - MIN_FADE_POS) / 2 ? 0 : 1;
                // Either load a new media into the other zone and fade to it,
                // or fade back to the other zone with its current media.
                if (((isMeteredChange || m_rnd.NextDouble() < 0.15) || isMediaFallback || timeMs - m_lastMediaChangeTimeMs > 20000))
                {
                    m_lastMediaChangeTimeMs = timeMs;

                    {
                        if (m_media.Count > 1)
                        {
                            m_curMediaIndex = selectNotAlreadyUsedMediaIndex();
                            // New media always goes into the zone that is not showing, so the
                            // switch happens through a crossfade toward it.
                            int newMediaId = (curMediaId + 1) % 2;
                            MediaSlot media = m_media[m_curMediaIndex];
                            if (isMediaUsable(media))
                            {
                                getZone(newMediaId).Media = media;
                                // In Auto mode at higher speeds, other transition
                                // curves may be used to bring variety.
                                m_positionFader.PositionTransform = (IsAuto && standardSpeedHiValue > 0.72) ? selectTransform() : PositionTransformer.ETransform.sigmoid;
                                if (!m_colorFader.IsFading)
                                    m_colorFader.PositionTransform = m_positionFader.PositionTransform;

                                if (IsAuto && ((m_rnd.NextDouble() < 0.6) || standardSpeedHiValue < 0.72))
                                {
                                    //White fade
                                    m_stage.MixEffect = m_whiteFadeTransitionEffect;
                                }
                                else if (IsAuto) //Transition effect
                                {
                                    // In Auto mode, 60% of changes, and every change at slow
                                    // speed, use the white fade; the rest pick a random stronger
                                    // effect. In metered modes the stage effect is left unchanged.
                                    m_stage.MixEffect = m_transitionEffects[m_rnd.Next(0, m_transitionEffects.Count)];
                                }

                                // Marks the fader as in motion for the rest of this frame, so
                                // later code treats the stage as between zones.
                                isManual = true;
                                // Metered changes: crossfade synced to the master tempo.
                                if (isMeteredChange)
                                {
                                    // Set before crossfade() so the fade just started uses the
                                    // tempo-synced length. The same value is assigned again later
                                    // in the frame for metered modes.
                                    m_positionFader.CrossfadeMs = meteredCrossfadeMs();
                                }
                                m_positionFader.crossfade(m_stage.FadePosition, newMediaId);
                            }
                            else
                            {
                                // The picked slot became unusable since the last shuffle; the pool
                                // is rebuilt and the change is retried on a later frame.
                                updateAndShuffleMedia();
                            }
                        }
                    }
                }
                else if (m_rnd.NextDouble() < 0.6)
                {
                    m_positionFader.PositionTransform = PositionTransformer.ETransform.sigmoid;
                    m_colorFader.PositionTransform = PositionTransformer.ETransform.sigmoid;
                    if (curMediaId == 0)
                    {
                        m_positionFader.crossfade(m_stage.FadePosition, MAX_FADE_POS);
                    }
                    else
                    {
                        m_positionFader.crossfade(m_stage.FadePosition, MIN_FADE_POS);
                    }
                }
            }

            if (IsAuto)
            {
                m_continousColorFx.evaluate(timeMs, m_audio);
                m_alternateColorChangeFx.evaluate(timeMs, m_audio);
                // The continuous effect asks for a new colour only once the previous colour fade
                // has finished, which chains the fades. The per-beat effect takes precedence.
                if (m_continousColorFx.IsActive && (!m_colorFader.IsFading) && !ColorEachBeatActive) // Change the color after the fade
                    needToUpdateColor = true;
            }

            if (needToUpdateColor)
            {
                selectNewColor(ColorEachBeatActive);
            }

            // Update the fade-position excursion effect.
            if (IsAuto)
            {
                m_fadeBumpFx.evaluate(timeMs, m_audio, allowZoom: true);
            }
            // Speedy and intensity updates (only on detected beats)
            if (beatNow && IsAuto)
            {
                // Speed bump when the bass is present on a loud passage and beat.
                if (m_audio.LowAvg > 30 && m_audio.RmsAvg > 32
                    && m_audio.LowBeat > BeatTransientThreshold)
                    m_speedBumpFader.crossfade(standardSpeed, standardSpeedHiValue, true);

                if (m_audio.RmsBeat > BeatTransientThreshold)
                {
                    // A beat level of 35 to 70 maps to a peak between 1.2× the standard opacity
                    // (capped at MaxIntensity) and MaxIntensity. The bump only starts if the peak
                    // is brighter than what the stage shows now.
                    double newOpacity = Constants.scale(m_audio.RmsBeat, 35, 70, Math.Min(MaxIntensity, standardOpacity * 1.2), MaxIntensity);
                    if (newOpacity > m_stage.Opacity)
                        m_intensityBumpFader.crossfade(newOpacity, standardOpacity, true);
                }
            }

            double newMediaSpeed = standardSpeedHiValue;
            if (m_speedBumpFader.IsFading)
            {
                newMediaSpeed = m_speedBumpFader.evaluate();
            }

            // The fade times get shorter as the speed rises.
            int nbMsPerCycle = (int)Constants.restrainValue(1000 / Math.Pow(standardSpeedHiValue, 2), 200, 5000);
            // Auto fades follow the audio-driven speed; metered modes follow the tempo instead.
            m_positionFader.CrossfadeMs = IsAuto ? nbMsPerCycle : meteredCrossfadeMs();
            m_colorFader.CrossfadeMs = nbMsPerCycle;
            if (IsAuto)
                m_stage.CrossfadeMs = nbMsPerCycle;
            // Kept within 250 to 800 ms. Since the raw value is at most 800 ms only when speed is
            // at least 0.5, slower speeds always give 800 ms.
            m_intensityBumpFader.CrossfadeMs = (int)Constants.restrainValue(200 / Math.Pow(standardSpeedHiValue, 2), 250, 800);
            // Speed 1 gives 250 ms, speed 0.2 gives 700 ms (1150 ms capped). Speed is at least 0.2
            // when an audio device is present, so the divisor is non-zero there.
            m_speedBumpFader.CrossfadeMs = (int)Constants.restrainValue(230 / standardSpeedHiValue, 250, 700);

            // Set the media generator speed
            m_stage.MomentarySpeed = newMediaSpeed;


            double newOpacity_ = standardOpacity;
            if (m_intensityBumpFader.IsFading)
            {
                newOpacity_ = m_intensityBumpFader.evaluate();
            }

            // Strobo-like effet, depending on the sound type
            if (IsAuto)
            {
                m_strobeFx.evaluate(timeMs, m_audio);
                if (m_strobeFx.IsActive && !m_strobeFx.FlashOn && IsStrobeEnabled)
                {
                    // off-frame of the strobe: the stage is dimmed,
                    // never below a minimal floor
                    newOpacity_ = Math.Max(0.01, newOpacity_ * 0.2);
                }
            }

            m_stage.MomentaryOpacity = newOpacity_;

            // Instant colour fades while the "change colour each beat" effect is active
            if (ColorEachBeatActive)
            {
                // Set after the per-cycle duration assigned above, so colour changes are instant
                // while the per-beat effect runs.
                m_colorFader.CrossfadeMs = 0;
            }
            m_stage.MomentaryColorFilter = m_colorFader.evaluate();

            // Apply the fade-position excursion (after the ordinary movement above so
            // crossfades that happen to fire this frame are overridden).
            if (IsAuto && m_fadeBumpFx.IsActive)
            {
                if (m_fadeBumpFx.Mode == FadePositionBumpFX.EMode.bump || m_fadeBumpFx.Mode == FadePositionBumpFX.EMode.zoom)
                {
                    int bumpId = (m_stage.FadePosition < (MAX_FADE_POS - MIN_FADE_POS) / 2) ? 0 : 1;
                    double range = (m_fadeBumpFx.Mode == FadePositionBumpFX.EMode.bump) ? 0.49 : 0.25;
                    if (beatNow)
                    {
                        double targetFadePos = (bumpId == 0) ? range : (1 - range);
                        // Moves the fader partway toward the other zone but not across the
                        // midpoint. With bump (0.49) from zone 1 the target is 0.51, so the zone
                        // stays current.
                        m_positionFader.crossfade(targetFadePos, bumpId, true);
                    }
                    // The bump uses the white fade, the zoom bump the zoom-in effect.
                    m_positionFader.PositionTransform = PositionTransformer.ETransform.exp;
                    m_positionFader.CrossfadeMs = (m_fadeBumpFx.Mode == FadePositionBumpFX.EMode.bump) ? 450 : 350;
                    m_stage.MixEffect = (m_fadeBumpFx.Mode == FadePositionBumpFX.EMode.bump) ? m_whiteFadeTransitionEffect : m_zoomTransitionEffect;
                }
                else if (m_fadeBumpFx.Mode == FadePositionBumpFX.EMode.jump)
                {
                    if (beatNow)
                    {
                        double targetFadePos = MAX_FADE_POS;
                        if (m_stage.FadePosition > (MAX_FADE_POS - MIN_FADE_POS) / 2)
                        {
                            targetFadePos = MIN_FADE_POS;
                        }
                        m_positionFader.crossfade(m_stage.FadePosition, targetFadePos);
                        // Set after crossfade(), so it applies to the next evaluate() and the jump
                        // lands in a single frame.
                        m_positionFader.CrossfadeMs = 0;
                    }
                }
            }

            // The fader result is written last, so an excursion started above overrides any
            // ordinary crossfade requested earlier in the frame.
            m_stage.FadePosition = m_positionFader.evaluate();

            // Auto: reshuffle the media and colour pools at the end of each full beat cycle;
            // metered modes reshuffle after each metered change.
            if ((IsAuto && beatNow && m_beatCounter == 0 && m_beatCounter2 == 0 && m_beatCounter3 == 0) || isMeteredChange)
            {
                m_needToUpdateMedia = true;
            }
        }

        private void selectNewColor(bool isColorChangeEachBeatFx)
        {
            if (m_colors.Count > 0)
            {
                // Steps through the shuffled colour pool in a loop. When the alternate effect is
                // active, the index is folded to 0 or 1 so only two colours alternate.
                m_curColorIndex = (m_curColorIndex + 1) % m_colors.Count;
                if (m_alternateColorChangeFx.IsActive)
                {
                    m_curColorIndex = m_curColorIndex % 2;
                }
                Color newColor = m_colors[m_curColorIndex];

                Color curColor = m_stage.ColorFilter;
                // In per-beat mode a repeat of the current colour triggers another step, as long
                // as a different colour can still be reached (only the first two under the
                // alternate fold).
                if (isColorChangeEachBeatFx && (curColor == newColor) && m_colors.Count > 1
                    && (m_alternateColorChangeFx.IsActive ? m_colors.Take(2) : m_colors).Any(c => c != curColor))
                {
                    selectNewColor(isColorChangeEachBeatFx); // Select a new color to ensure change at each beat
                }
                else
                {
                    m_colorFader.crossfade(m_stage.ColorFilter, newColor);
                }
            }
        }

        private void updateAndShuffleMedia()
        {
            m_media = availableMedia().OrderBy(a => m_rnd.Next()).ToList();
        }
        private void updateAndShuffleColors()
        {
            // Randomize amongst preferred colors up to 3, optionally repeat one of them
            m_colors = [.. PreferredColors.OrderBy(a => m_rnd.Next()).Take(3)];
            if (m_colors.Count == 0) { m_colors.Add(Colors.White); }
            // With three colours, 70% of the time one is repeated to give four entries, so one
            // colour comes up twice per pass.
            if ((m_colors.Count == 3) && (m_rnd.NextDouble() < 0.7))
            {
                if (m_rnd.NextDouble() < 0.5)
                {
                    m_colors.Insert(2, m_colors.First());
                }
                else
                {
                    m_colors.Add(m_colors[1]);
                }
            }
        }

        private PositionTransformer.ETransform selectTransform()
        {
            if (m_rnd.NextDouble() < 0.6)
            {
                return PositionTransformer.ETransform.sigmoid;
            }
            else
            {
                var availableTransforms = new PositionTransformer.ETransform[]
                {
                    PositionTransformer.ETransform.bounce,
                    PositionTransformer.ETransform.replaceGlitch,
                    PositionTransformer.ETransform.spring,
                };
                return availableTransforms[m_rnd.Next(0, availableTransforms.Length)];
            }
        }

        private MediaZone getZone(int index)
        {
            if (index == 0)
            { return m_stage.MediaZone1; }
            return m_stage.MediaZone2;
        }

        /// <summary>
        /// Usable media slots
        /// </summary>
        private IEnumerable<MediaSlot> availableMedia() => m_mediaManager.Slots.FindAll(a => isMediaUsable(a));
        private bool isMediaUsable(MediaSlot? slot) => (slot != null) && !slot.Status.HasErrors && (slot.Source != null) && !ExcludedMediaSlots.Contains(slot.Id);

        private MediaManager m_mediaManager;

        #endregion Evaluate

        #region Change colour and media

        private int selectNotAlreadyUsedMediaIndex()
        {
            if (m_media.Count > 1)
            {
                // Starts from the current index and returns the first slot not shown in either
                // zone. If every slot is on screen, it falls back to the next index.
                int newMediaIndex = m_curMediaIndex;
                for (int i = 0; i < m_media.Count; i++) // In case the same media is selected
                {
                    // Cycle till finding an unsed media (the new zone index which doesn't use the same media)
                    newMediaIndex = (newMediaIndex + 1) % m_media.Count;
                    if (getZone(0).Media != m_media[newMediaIndex] && getZone(1).Media != m_media[newMediaIndex])
                    {
                        return newMediaIndex;
                    }
                }
            }
            // This is only reached with more than one slot, or through the fallback above; with an
            // empty pool the modulo would divide by zero.
            return (m_curMediaIndex + 1) % m_media.Count;
        }

        #endregion Change colour and media

        #region Serialization

        public void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "isStarted", IsStarted);
            XmlHelpers.setAttribute(node, "isStrobeEnabled", IsStrobeEnabled);
            XmlHelpers.setAttribute(node, "maxIntensity", MaxIntensity);
            XmlHelpers.setAttribute(node, "minIntensity", MinIntensity);
            XmlHelpers.setAttribute(node, "changeMode", ChangeMode.ToString());
            XmlHelpers.setAttribute(node, "beatsPerChange", BeatsPerChange);
            var child = XmlHelpers.createChild(node, "colors");
            foreach (Color color in PreferredColors) { XmlHelpers.setAttribute(XmlHelpers.createChild(child, "color"), color); }
            if (ExcludedMediaSlots.Count > 0) { XmlHelpers.setChildValue(node, "excludedMediaSlots", string.Join(",", ExcludedMediaSlots)); }
        }

        public void load(XmlNode node, out bool shouldStart)
        {
            // A missing isStarted attribute means the mix should start. isStrobeEnabled,
            // maxIntensity and the colors child must be present, or loading fails.
            shouldStart = XmlHelpers.getOptionalAttributeAsBool(node, "isStarted", true);
            IsStrobeEnabled = XmlHelpers.getMandatoryAttributeAsBool(node, "isStrobeEnabled");
            MaxIntensity = XmlHelpers.getMandatoryAttributeAsDouble(node, "maxIntensity");
            MinIntensity = XmlHelpers.getOptionalAttributeAsDouble(node, "minIntensity", 0.4);
            ChangeMode = XmlHelpers.getOptionalAttributeAsEnum(node, "changeMode", EChangeMode.Auto);
            // The BeatsPerChange setter keeps the loaded value between 1 and 64.
            BeatsPerChange = XmlHelpers.getOptionalAttributeAsInt(node, "beatsPerChange", 8);
            var xNode = XmlHelpers.getMandatoryChild(node, "colors");
            var colors = new List<Color>();
            foreach (XmlNode child in xNode.ChildNodes)
            {
                if (child.Name == "color") { colors.Add(XmlHelpers.getMandatoryAttributeAsColor(child)); }
            }
            PreferredColors = colors;
            string excludedSlotsStr = XmlHelpers.getOptionalChildAsString(node, "excludedMediaSlots", "");
            // An absent or empty list keeps the current exclusions instead of clearing them.
            if (excludedSlotsStr != "")
            {
                ExcludedMediaSlots = Constants.parseComaSeparatedIntegers(excludedSlotsStr).ToArray();
            }
        }

        #endregion Serialization

        #region FX: strobo / colour changes / media furnishing

        /// <summary>
        /// Strobe effect: armed when the high frequencies dominate the low ones
        /// for more than 350 ms (at most every 30 s). While active, one frame
        /// out of three is a flash. It stops after 5 s once the bass dominates,
        /// or after 10 s.
        /// </summary>
        private sealed class StrobeFX
        {
            public void evaluate(long timeMs, ShaderAudioSnapshot audio)
            {
                // Step 1 arms only when high frequencies lead the bass with real levels on both,
                // and 30 s have passed since the last strobe.
                if (m_step == 0 && audio.HiAvg > audio.LowAvg
                    && audio.HiAvg > 15 && audio.LowAvg > 3
                    && (timeMs - m_lastStrobeTimeMs) > 30 * 1000)
                {
                    m_step = 1;
                    m_step1TimeMs = timeMs;
                }

                if (m_step == 1 && (audio.HiAvg < audio.LowAvg || audio.HiAvg < 5))
                {
                    m_step = 0;
                }

                // Highs must lead for more than 350 ms before the strobe fires. Falling back below
                // the bass or near silence disarms it first.
                if (m_step == 1 && (timeMs - m_step1TimeMs) > 350)
                {
                    m_step = 0;
                    m_lastStrobeTimeMs = timeMs;
                    m_isActive = true;
                    m_flashCounter = 0;
                }

                if (m_isActive)
                {
                    // The counter cycles 1, 2, 0, so the flash falls on every third frame. The
                    // flash rate therefore depends on the frame rate.
                    m_flashCounter = (m_flashCounter + 1) % 3;
                    FlashOn = (m_flashCounter == 0);

                    // Is it time to stop this strobe effect?
                    if ((timeMs - m_lastStrobeTimeMs) > 5000)
                    {
                        // After 5 s the strobe ends when bass exceeds 1.5× the highs; it always
                        // ends after 10 s.
                        if (audio.LowAvg > audio.HiAvg * 1.5 || (timeMs - m_lastStrobeTimeMs) > 10000)
                        {
                            m_step = 0;
                            m_isActive = false;
                            FlashOn = false;
                            m_lastStrobeTimeMs = timeMs;
                        }
                    }
                }
            }

            public bool IsActive { get => m_isActive; }

            /// <summary>
            /// True on the flash frames of an active strobe.
            /// </summary>
            public bool FlashOn { get; private set; }

            public void anchor(long timeMs)
            {
                m_lastStrobeTimeMs = timeMs;
                m_isActive = false;
                FlashOn = false;
                m_step = 0;
                m_flashCounter = 0;
            }

            private long m_lastStrobeTimeMs;
            private bool m_isActive;
            private int m_flashCounter;
            private int m_step;
            private long m_step1TimeMs;
        }

        /// <summary>
        /// Continuous colour change effect: armed by a loud sound at most once a
        /// minute, or by a quiet sound after 30 s. It stops after 10 s once the
        /// sound gets quieter, or after 20 s.
        /// </summary>
        private sealed class ContinuousColorChangeFX
        {
            public void evaluate(long timeMs, ShaderAudioSnapshot audio)
            {
                if (audio.RmsAvg > 30)
                {
                    if (timeMs - m_lastActiveTimeMs > 1 * 60 * 1000)
                    {
                        m_lastActiveTimeMs = timeMs;
                        m_isActive = true;
                    }
                }

                // Quiet sound (below 20) also arms the effect every 30 s, so calm passages still
                // get colour movement.
                if (audio.RmsAvg < 20 && (timeMs - m_lastActiveTimeMs > 0.5 * 60 * 1000))
                {
                    m_lastActiveTimeMs = timeMs;
                    m_isActive = true;
                }

                if (m_isActive && ((timeMs - m_lastActiveTimeMs) > 10 * 1000))
                {
                    // After 10 s the effect ends when sound falls below 30 RMS, or always at 20 s.
                    // The time of ending restarts the rest period.
                    if (audio.RmsAvg < 30 || ((timeMs - m_lastActiveTimeMs) > 20 * 1000))
                    {
                        m_isActive = false;
                        m_lastActiveTimeMs = timeMs;
                    }
                }
            }
            public bool IsActive { get => m_isActive; }

            public void anchor(long timeMs)
            {
                m_lastActiveTimeMs = timeMs;
                m_isActive = false;
            }

            private long m_lastActiveTimeMs;
            private bool m_isActive;
        }

        /// <summary>
        /// Alternate colour change effect: armed by a loud sound with enough
        /// bass (at most every 25 s); the colour changes then alternate between
        /// two colours. It stops after 15 s once the sound gets quieter, or
        /// after 30 s.
        /// </summary>
        private sealed class AlternateColorChangeFX
        {
            public void evaluate(long timeMs, ShaderAudioSnapshot audio)
            {
                if (audio.RmsAvg > 30)
                {
                    if (audio.LowAvg > 25 && ((timeMs - m_lastActiveTimeMs) > 25 * 1000))
                    {
                        m_lastActiveTimeMs = timeMs;
                        m_isActive = true;
                    }
                }
                if (m_isActive && ((timeMs - m_lastActiveTimeMs) > 15 * 1000))
                {
                    if (audio.RmsAvg < 30 || ((timeMs - m_lastActiveTimeMs) > 30 * 1000))
                    {
                        m_isActive = false;
                        m_lastActiveTimeMs = timeMs;
                    }
                }
            }
            public bool IsActive { get => m_isActive; }

            public void anchor(long timeMs)
            {
                m_lastActiveTimeMs = timeMs;
                m_isActive = false;
            }

            private long m_lastActiveTimeMs;
            private bool m_isActive;
        }

        /// <summary>
        /// Colour change at each beat: armed by strong bass beats (at most every
        /// 35 s). It stops after 10 s once the bass drops, or after 30 s.
        /// </summary>
        private sealed class ColorChangeEachBeatFX
        {
            public void evaluate(long timeMs, ShaderAudioSnapshot audio)
            {
                if (audio.LowAvg > AudioMix.BeatTransientThreshold)
                {
                    if (audio.LowBeat > 60 && ((timeMs - m_lastActiveTimeMs) > 35 * 1000))
                    {
                        m_lastActiveTimeMs = timeMs;
                        m_isActive = true;
                    }
                }

                if (m_isActive && ((timeMs - m_lastActiveTimeMs) > 10 * 1000))
                {
                    if (audio.LowAvg < 20 || (timeMs - m_lastActiveTimeMs) > 30 * 1000)
                    {
                        m_isActive = false;
                        m_lastActiveTimeMs = timeMs;
                    }
                }
            }
            public bool IsActive { get => m_isActive; }

            public void anchor(long timeMs)
            {
                m_lastActiveTimeMs = timeMs;
                m_isActive = false;
            }

            private long m_lastActiveTimeMs;
            private bool m_isActive;
        }

        /// <summary>
        /// Fade-position excursion effect: on each beat, the crossfader position
        /// is moved away from the current zone with the white fade (bump) or the
        /// zoom-in effect (zoom), or jumps to the other zone (jump).
        /// Armed by a loud sound with enough bass, with a resting period between
        /// excursions. It stops after 15 s once the bass drops, or after 20 s.
        /// </summary>
        private sealed class FadePositionBumpFX
        {
            public enum EMode { bump, jump, zoom, last }

            public void evaluate(long timeMs, ShaderAudioSnapshot audio, bool allowZoom)
            {
                WasActive = IsActive;

                if (audio.RmsAvg > 30 && audio.LowAvg > AudioMix.BeatTransientThreshold)
                {
                    // Callers here always pass true, so the rest between excursions is 35 s. The
                    // mode is drawn uniformly from bump, jump and zoom.
                    long restMs = allowZoom ? 35 * 1000 : 60 * 1000;
                    if (timeMs - m_lastActiveTimeMs > restMs)
                    {
                        m_lastActiveTimeMs = timeMs;
                        m_isActive = true;

                        // Uses its own random generator, separate from the mix's.
                        Mode = allowZoom ? (EMode)m_rnd.Next(0, (int)EMode.last) : EMode.jump;
                    }
                }
                if (m_isActive && ((timeMs - m_lastActiveTimeMs) > 15 * 1000))
                {
                    if (audio.LowAvg < 25 || (timeMs - m_lastActiveTimeMs) > 20 * 1000)
                    {
                        m_isActive = false;
                        m_lastActiveTimeMs = timeMs;
                    }
                }
            }
            /// <summary>True while an excursion is driving the crossfader.</summary>
            public bool IsActive { get => m_isActive; }
            /// <summary>True when the excursion was active at the previous evaluation.</summary>
            public bool WasActive { get; private set; }
            /// <summary>Mode of the current excursion.</summary>
            public EMode Mode { get; private set; }

            public void anchor(long timeMs)
            {
                m_lastActiveTimeMs = timeMs;
                m_isActive = false;
            }

            private Random m_rnd = new();
            private long m_lastActiveTimeMs;
            private bool m_isActive;
        }

        #endregion FX: strobo / colour changes / media furnishing

        #region Sound activity
        private long m_lastTimeSoundWasActiveMs;
        private bool m_isReceivingSound;

        #endregion Sound activity

        #region Change mode and beats

        // Beats counted since the last metered change.
        private int m_beatsSinceMeteredChange = 0;
        /// <summary>
        /// 40 ms is about 2.4 frames at 60 fps. It is also the floor for every metered crossfade.
        /// </summary>
        private const int SwitchCutMs = 40;            // hard switch: ~2.5 frames
        /// <summary>
        /// Resets the metered beat count and the beat clock, and re-anchors the effect timers at
        /// the next frame, so a mode or interval change starts a fresh grid instead of firing at
        /// once from stale counts.
        /// </summary>
        private void reanchorMeteredGrid()
        {
            m_beatsSinceMeteredChange = 0;
            m_beatClock.reset();
            m_needFxAnchor = true;
        }

        /// <summary>
        /// Number of beats between two metered changes (1 to 64).
        /// </summary>
        public int BeatsPerChange
        {
            get => m_beatsPerChange;
            set
            {
                int newValue = Math.Max(1, Math.Min(64, value));
                if (m_beatsPerChange == newValue) return;
                m_beatsPerChange = newValue;
                reanchorMeteredGrid();
            }
        }

        #endregion Change mode and beats
    }
}
