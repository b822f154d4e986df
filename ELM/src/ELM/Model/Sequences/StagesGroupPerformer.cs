/*
 * Drives one stages group during live playback. It owns a SequencePlayer and a scheduler, and it
 * layers operator overrides (opacity, speed, colour filter, strobe, blackout, freeze and bumps) on
 * top of each stage's programmed values. It also ties step advancement to the console's master
 * tempo. evaluateMediaNeeded runs the scheduler, advances a step on beats, evaluates the player
 * and applies any queued restored step. evaluateValues animates the faders and writes the
 * Momentary* values onto every stage. When a sequence finishes, the player calls getNextSequence,
 * which picks the next one from the row/column grid according to SequencePlayMode; settings and
 * presets round-trip through save and load on an XmlNode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Xml;

namespace ELM.Model.Sequences;

public class StagesGroupPerformer : IDisposable, SequencePlayer.INextSequenceProvider
{
    /// <summary>
    /// Subscribes to the console's MasterTempo events, so Dispose must be called to detach them.
    /// Until then the MasterTempo holds a reference to this performer and keeps calling its
    /// handlers.
    /// </summary>
    public StagesGroupPerformer(Console console, StagesGroup group)
    {
        m_console = console;
        m_group = group;
        // The player gets this instance both as its owner and as its NextSequenceProvider, so when
        // a sequence finishes it calls back getNextSequence to choose what plays next.
        m_sequencePlayer = new(this) { NextSequenceProvider = this };
        m_sequenceScheduler = new(group, console.DateTimeManager);
        // Seeded before subscribing so the first BPMChanged already has a previous tempo to
        // compute a speed ratio from.
        m_lastKnownMasterBpm = m_console.MasterTempo.BPM;
        m_console.MasterTempo.BPMChanged += M_masterTempo_BPMChanged;
        m_console.MasterTempo.SourceChanged += M_masterTempo_SourceChanged;
        // The two bumps use an exponential position transform and the two multiplier faders a
        // sigmoid one; the transform shapes how each fade moves from its start to its target
        // value.
        m_opacityBumpCrossfader.PositionTransform = Media.PositionTransformer.ETransform.exp;
        m_speedBumpCrossfader.PositionTransform = Media.PositionTransformer.ETransform.exp;
        m_speedMultiplierFader.PositionTransform = Media.PositionTransformer.ETransform.sigmoid;
        m_opacityMultiplierFader.PositionTransform = Media.PositionTransformer.ETransform.sigmoid;

        // White followed by eleven hues, twelve presets in all; load only accepts a colour preset
        // list of this same length.
        ColorPresets = generateColorsPresets();
        // Five opacity presets in percent: index 0 is 100, then 80, 60, 40 and 20. The first one
        // also sets OpacityBumpLevel, so 100 gives 1.0.
        OpacityPresets = Enumerable.Range(0, 5).Select(i => new Preset<double>(i, ((5 - i) * 20))).ToArray();
        // Playback speed factors from fastest to slowest; the first one (5 by default) is the
        // level bumpSpeed jumps to.
        SpeedPresets = new Preset<double>[]
        {
            new(0, 5),
            new(1, 2),
            new(2, 1),
            new(3, .5),
            new(4, .2)
        };

        // Changing the value from the field's initial 2000 to 200 goes through the setter, which
        // pushes the time into the colour, speed multiplier and opacity multiplier faders;
        // assigning the field directly would skip that propagation.
        OverrideValueTransitionTimeMs = 200;
        // Puts every override into its neutral state; the change events raised here reach no
        // handlers because none can be attached yet.
        resetOverrides();
    }

    #region evaluate()

    public StagesGroup Group => m_group;
    public Console Console => m_console;
    public Scheduler.StagesSequenceScheduler SequenceScheduler => m_sequenceScheduler;
    public SequencePlayer SequencePlayer => m_sequencePlayer;

    public bool IsFollowingTempo => m_tempoStepAdvancer.IsFollowing;
    public event EventHandler<bool>? FollowingTempoChanged;
    public event EventHandler? TempoStateChanged;
    public double TempoBpm => m_console.MasterTempo.BPM;
    /// <summary>
    /// tap and setTempo only act when this is true.
    /// </summary>
    public bool IsTapTempoEnabled => m_console.MasterTempo.Source == MasterTempo.ETempoSource.Manual;
    /// <summary>
    /// Clearing applies only while a manually set tempo is driving the steps.
    /// </summary>
    public bool CanClearTempo => IsFollowingTempo && IsTapTempoEnabled;
    /// <summary>
    /// While an external tempo source drives the steps, the player's AutoGo is forced off, so this
    /// returns the remembered manual value instead. save persists this value, so the forced-off
    /// state is never stored.
    /// </summary>
    public bool ProgrammedAutoGo => m_autoGoBeforeExternalFollow ?? m_sequencePlayer.AutoGo;

    public MasterTempo.ETempoSource TempoSource
    {
        get => m_console.MasterTempo.Source;
        set => m_console.MasterTempo.Source = value;
    }

    public event EventHandler<bool>? IsRemotelyControlledChanged;

    /// <summary>
    /// Only setIsRemotelyControlled changes this; while it is true, evaluateMediaNeeded keeps the
    /// scheduler inactive.
    /// </summary>
    public bool IsRemotelyControlled
    {
        get => m_isRemotelyControlled;
        private set
        {
            if (m_isRemotelyControlled == value)
                return;

            m_isRemotelyControlled = value;

            IsRemotelyControlledChanged?.Invoke(this, m_isRemotelyControlled);
        }
    }

    #region Presets

    public event EventHandler<IReadOnlyList<Preset<Color>>>? ColorPresetsChanged;

    public IReadOnlyList<Preset<Color>> ColorPresets { get; private set; } = new List<Preset<Color>>();

    /// <summary>
    /// Copies the list, replaces one entry and swaps the whole reference, so handlers receive a new
    /// list and earlier readers keep the old one. An index outside the list throws from the List
    /// indexer.
    /// </summary>
    public void setColorPreset(int index, Color c)
    {
        var newPresets = ColorPresets.ToList();
        newPresets[index] = new(index, c);
        ColorPresets = newPresets;
        ColorPresetsChanged?.Invoke(this, ColorPresets);
    }

    public event EventHandler<IReadOnlyList<Preset<double>>>? OpacityPresetsChanged;

    public IReadOnlyList<Preset<double>> OpacityPresets { get; private set; } = new List<Preset<double>>();

    /// <summary>
    /// Same copy-and-swap as setColorPreset; replacing index 0 also changes OpacityBumpLevel.
    /// </summary>
    public void setOpacityPreset(int index, double v)
    {
        var newPresets = OpacityPresets.ToList();
        newPresets[index] = new(index, v);
        OpacityPresets = newPresets;
        OpacityPresetsChanged?.Invoke(this, OpacityPresets);
    }

    public event EventHandler<IReadOnlyList<Preset<double>>>? SpeedPresetsChanged;

    public IReadOnlyList<Preset<double>> SpeedPresets { get; private set; } = new List<Preset<double>>();

    /// <summary>
    /// Same copy-and-swap as setColorPreset; replacing index 0 also changes SpeedBumpLevel.
    /// </summary>
    public void setSpeedPreset(int index, double v)
    {
        var newPresets = SpeedPresets.ToList();
        newPresets[index] = new(index, v);
        SpeedPresets = newPresets;
        SpeedPresetsChanged?.Invoke(this, SpeedPresets);
    }

    #endregion

    #region Remote control

    /// <summary>
    /// Set by the controller that takes control and reset to 0 on release.
    /// </summary>
    public int RemotelyControlledPriority { get; set; }

    /// <summary>
    /// Taking control always succeeds and overwrites the priority. Releasing works only with the
    /// same priority or with 0 as a forced release. For example, after taking control with 3, a
    /// release with 2 is ignored, while 3 or 0 releases it and resets every override.
    /// </summary>
    public void setIsRemotelyControlled(bool remotelyControlled, int priority)
    {
        if (remotelyControlled)
        {
            RemotelyControlledPriority = priority;
            IsRemotelyControlled = true;
        }
        else if (RemotelyControlledPriority == priority || priority == 0)
        {
            RemotelyControlledPriority = 0;
            IsRemotelyControlled = false;
            resetOverrides();
        }
    }

    #endregion

    #region Core props

    public event EventHandler<bool>? IsActiveChanged;

    public bool IsActive
    {
        get => m_isActive;
        // Deactivating first freezes running fades at their current values, releases tempo
        // following, stops the player and blacks out media without a fade. Activating just stores
        // the flag and, with an external tempo source, starts following it.
        set
        {
            if (m_isActive == value)
                return;

            // when switching off, stop all running fades
            if (!value)
            {
                if (m_colorCrossfader.IsFading)
                    m_colorCrossfader.stop(m_colorCrossfader.CurColor);
                if (m_opacityBumpCrossfader.IsFading)
                    m_opacityBumpCrossfader.stop(m_opacityBumpCrossfader.CurValue);
                if (m_speedBumpCrossfader.IsFading)
                    m_speedBumpCrossfader.stop(m_speedBumpCrossfader.CurValue);
                if (m_speedMultiplierFader.IsFading)
                    m_speedMultiplierFader.stop(m_speedMultiplierFader.CurValue);
                if (m_opacityMultiplierFader.IsFading)
                    m_opacityMultiplierFader.stop(m_opacityMultiplierFader.CurValue);

                // hand the sequencer back to the manual autoGo state
                releaseExternalTempoFollow();

                // stop the current sequence if any
                if (m_sequencePlayer.IsPlaying)
                    m_sequencePlayer.stop();

                // initiate fade of all video and black screen stages
                blackoutMedia(false);
            }

            // Stored before reconcileTempoFollowing, which returns early while the group is
            // inactive.
            m_isActive = value;
            reconcileTempoFollowing();

            // notify UI
            IsActiveChanged?.Invoke(this, m_isActive);
        }
    }

    #endregion

    #region Overrides

    /// <summary>
    /// Restores neutral values: no transition or mix-effect overrides, multipliers of 1, no speed
    /// or opacity override, and blackout, strobe and freeze off. White is the neutral colour filter
    /// for multiplyColors.
    /// </summary>
    public void resetOverrides()
    {
        TransitionTimeMsOverride = null;
        TransitionTimeMsMultiply = 1;
        MixEffectPositionTransformOverride = null;
        MixEffectOverride = null;
        SpeedOverride = null;
        SpeedMultiplier = 1;
        OpacityOverride = null;
        OpacityMultiplier = 1;
        Blackout = false;
        Strobing = false;
        Freeze = false;
        ColorFilter = Colors.White;
    }

    /// <summary>
    /// When set, it replaces every stage's transition time and takes priority over
    /// TransitionTimeMsMultiply.
    /// </summary>
    public int? TransitionTimeMsOverride { get; set; } = null;
    public double TransitionTimeMsMultiply { get; set; } = 1;
    public Media.PositionTransformer.ETransform? MixEffectPositionTransformOverride { get; set; } = null;
    public string? MixEffectOverride { get; set; } = null;

    /// <summary>
    /// Replaces each visible stage's opacity outright and takes priority over OpacityMultiplier;
    /// the strobe still scales it.
    /// </summary>
    public double? OpacityOverride { get; set; } = null;

    public event EventHandler<double>? OpacityMultiplierChanged;

    public double OpacityMultiplier
    {
        get => m_opacityMultiplier;
        set
        {
            if (m_opacityMultiplier == value)
                return;

            m_opacityMultiplier = value;
            OpacityMultiplierChanged?.Invoke(this, m_opacityMultiplier);
        }
    }

    /// <summary>
    /// Fades from the current multiplier to the target over OverrideValueTransitionTimeMs.
    /// evaluateMomentaryStageValues writes each fade step back to OpacityMultiplier, so the fade
    /// only advances while the group is active.
    /// </summary>
    public void setOpacityMultiplierWithFade(double mult) =>
        m_opacityMultiplierFader.crossfade(OpacityMultiplier, mult, false);

    public event EventHandler<bool>? BlackoutChanged;

    public bool Blackout
    {
        get => m_blackout;
        set
        {
            if (m_blackout == value)
                return;

            m_blackout = value;
            BlackoutChanged?.Invoke(this, m_blackout);
        }
    }

    /// <summary>
    /// Preset values are percentages, so the first preset of 100 gives a bump of 1.0.
    /// </summary>
    public double OpacityBumpLevel => OpacityPresets.First().Value / 100d;

    public int OpacityBumpTimeMs { get; set; } = 250;

    public bool IsBumpingOpacity => m_opacityBumpCrossfader.IsFading;

    /// <summary>
    /// Jumps to OpacityBumpLevel and decays to 0 over OpacityBumpTimeMs; while it runs, stages
    /// whose opacity is below the bump value are raised to it.
    /// </summary>
    public void bumpOpacity()
    {
        m_opacityBumpCrossfader.CrossfadeMs = OpacityBumpTimeMs;
        m_opacityBumpCrossfader.crossfade(OpacityBumpLevel, 0, true);
    }

    public event EventHandler<int>? StrobeOnDurationMsChanged;

    /// <summary>
    /// Stored in the Strobe itself, so the equality check and the event read it back from there.
    /// </summary>
    public int StrobeOnDurationMs
    {
        get => m_strobe.FlashTimeOnMs;
        set
        {
            if (StrobeOnDurationMs == value)
                return;

            m_strobe.FlashTimeOnMs = value;
            StrobeOnDurationMsChanged?.Invoke(this, StrobeOnDurationMs);
        }
    }

    public int StrobeOffDurationMs { get => m_strobe.FlashTimeOffMs; set => m_strobe.FlashTimeOffMs = value; }
    /// <summary>
    /// Strobe opacity factors: the on factor defaults to 1 and the off factor to 0, so a default
    /// strobe alternates between the normal opacity and the 0.0001 floor.
    /// </summary>
    public double StrobeOnOpacityMultiplier { get; set; } = 1;
    public double StrobeOffOpacityMultiplier { get; set; }
    public event EventHandler<bool>? StrobingChanged;

    public bool Strobing
    {
        get => m_isStrobing;
        set
        {
            if (m_isStrobing == value)
                return;

            m_isStrobing = value;
            StrobingChanged?.Invoke(this, m_isStrobing);
        }
    }

    public event EventHandler<double?>? SpeedOverrideChanged;

    /// <summary>
    /// Takes priority over SpeedMultiplier wherever speed is computed.
    /// </summary>
    public double? SpeedOverride
    {
        get => m_speedOverride;
        set
        {
            if (m_speedOverride == value)
                return;

            m_speedOverride = value;
            SpeedOverrideChanged?.Invoke(this, m_speedOverride);
        }
    }

    public event EventHandler<double>? SpeedMultiplierChanged;

    public double SpeedMultiplier
    {
        get => m_speedMultiplier;
        set
        {
            if (m_speedMultiplier == value)
                return;

            m_speedMultiplier = value;
            SpeedMultiplierChanged?.Invoke(this, m_speedMultiplier);
        }
    }

    public void setSpeedMultiplierWithFade(double mult) =>
        m_speedMultiplierFader.crossfade(SpeedMultiplier, mult, false);

    public event EventHandler<bool>? FreezeChanged;

    /// <summary>
    /// Forces the player's speed and each stage's speed to 0, and it is passed to the step
    /// advancer's shouldAdvance; a running speed bump still wins over it.
    /// </summary>
    public bool Freeze
    {
        get => m_freeze;
        set
        {
            if (m_freeze == value)
                return;

            m_freeze = value;
            FreezeChanged?.Invoke(this, m_freeze);
        }
    }

    /// <summary>
    /// The first speed preset is already a playback factor, so it is used as it is.
    /// </summary>
    public double SpeedBumpLevel => (double)SpeedPresets.First().Value;

    public int SpeedBumpTimeMs { get; set; } = 250;

    public bool IsBumpingSpeed => m_speedBumpCrossfader.IsFading;

    /// <summary>
    /// Like bumpOpacity, the speed bump starts at SpeedBumpLevel and decays to 0 over
    /// SpeedBumpTimeMs. Player and stage speeds take the larger of the bump and their normal value,
    /// even under Freeze.
    /// </summary>
    public void bumpSpeed()
    {
        m_speedBumpCrossfader.CrossfadeMs = SpeedBumpTimeMs;
        m_speedBumpCrossfader.crossfade(SpeedBumpLevel, 0, true);
    }

    public event EventHandler<Color>? ColorFilterOverrideChanged;

    /// <summary>
    /// White leaves stage colours unchanged, because multiplyColors scales each channel by
    /// value/255.
    /// </summary>
    public Color ColorFilter
    {
        get => m_colorFilter;
        set
        {
            if (m_colorFilter == value)
                return;

            m_colorFilter = value;
            ColorFilterOverrideChanged?.Invoke(this, m_colorFilter);
        }
    }

    /// <summary>
    /// The fade runs over OverrideValueTransitionTimeMs and advances in
    /// evaluateMomentaryStageValues.
    /// </summary>
    public void setColorFilterOverrideWithFade(Color color) => m_colorCrossfader.crossfade(ColorFilter, color);
    public event EventHandler<int?>? OverrideValueTransitionTimeMsChanged;

    /// <summary>
    /// Only the colour fader and the two multiplier faders follow this time; the bump crossfaders
    /// take their bump times instead. adjustSpeedAfterBPMChange rescales it whenever the tempo
    /// changes through this class.
    /// </summary>
    public int OverrideValueTransitionTimeMs
    {
        get => m_overrideValueTransitionTimeMs;
        set
        {
            if (m_overrideValueTransitionTimeMs == value)
                return;

            m_overrideValueTransitionTimeMs = value;

            m_colorCrossfader.CrossfadeMs = m_overrideValueTransitionTimeMs;
            m_speedMultiplierFader.CrossfadeMs = m_overrideValueTransitionTimeMs;
            m_opacityMultiplierFader.CrossfadeMs = m_overrideValueTransitionTimeMs;

            OverrideValueTransitionTimeMsChanged?.Invoke(this, m_overrideValueTransitionTimeMs);
        }
    }

    public event EventHandler<int?>? TapTempoDividerChanged;

    /// <summary>
    /// Changing it reseeds the step advancer from the current beat phase, so following continues
    /// from that point with the new divider.
    /// </summary>
    public int TapTempoDivider
    {
        get => m_tapTempoDivider;
        set
        {
            if (m_tapTempoDivider == value)
                return;

            m_tapTempoDivider = value;

            m_tempoStepAdvancer.reseed(m_console.MasterTempo.PhaseBeats, m_tapTempoDivider);

            TapTempoDividerChanged?.Invoke(this, m_tapTempoDivider);
        }
    }

    /// <summary>
    /// Ignored unless the tempo source is Manual. A tap turns off programmed auto-go, starts
    /// beat-driven stepping and then rescales speeds by the tempo ratio.
    /// </summary>
    public void tap()
    {
        var masterTempo = m_console.MasterTempo;

        if (masterTempo.Source != MasterTempo.ETempoSource.Manual)
            return;

        // snapshot the previous BPM so the speed adjustment sees the right ratio
        double? previousBpm = m_lastKnownMasterBpm > 0 ? m_lastKnownMasterBpm : null;

        this.SequencePlayer.AutoGo = false;

        // Tap may raise BPMChanged, which overwrites m_lastKnownMasterBpm, hence the snapshot
        // taken just before. That handler skips the speed adjustment for a Manual source, so it is
        // done here exactly once.
        masterTempo.Tap();
        startFollowingTempo();
        adjustSpeedAfterBPMChange(previousBpm);
    }

    /// <summary>
    /// Like tap, but sets the BPM directly; speeds and transition times are rescaled only when
    /// adjustSpeed is true.
    /// </summary>
    public void setTempo(double bpm, bool adjustSpeed = false)
    {
        var masterTempo = m_console.MasterTempo;

        if (masterTempo.Source != MasterTempo.ETempoSource.Manual)
            return;

        // snapshot the previous BPM so the speed adjustment sees the right ratio
        double? previousBpm = m_lastKnownMasterBpm > 0 ? m_lastKnownMasterBpm : null;

        this.SequencePlayer.AutoGo = false;

        masterTempo.BPM = bpm;
        startFollowingTempo();
        if (adjustSpeed)
            adjustSpeedAfterBPMChange(previousBpm);
    }

    // BPM changes coming from an external tempo source adjust the speed while following
    void M_masterTempo_BPMChanged(object sender, double bpm)
    {
        // Speed is rescaled here only for an external source while following and with both tempos
        // positive; manual changes are rescaled by tap or setTempo instead. The stored BPM is
        // updated in every case, so the next change computes the right ratio.
        double oldBpm = m_lastKnownMasterBpm;

        if (IsFollowingTempo && m_console.MasterTempo.Source != MasterTempo.ETempoSource.Manual &&
            oldBpm > 0 && bpm > 0)
            adjustSpeedAfterBPMChange((double)oldBpm);

        m_lastKnownMasterBpm = bpm;
        TempoStateChanged?.Invoke(this, EventArgs.Empty);
    }

    void M_masterTempo_SourceChanged(object sender, MasterTempo.ETempoSource source)
    {
        // Switching to an external source while active stores the manual auto-go and starts
        // following; switching back to Manual stops following and restores that auto-go.
        if (source == MasterTempo.ETempoSource.Manual)
        {
            // back to manual: release the external follow and hand the sequencer
            // back to the manual state we remember
            releaseExternalTempoFollow();
        }
        else
        {
            reconcileTempoFollowing();
        }

        TempoStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stops following and restores the remembered auto-go, clearing the memory so the next
    /// external follow captures a fresh value. With nothing remembered, auto-go is left as it is.
    /// </summary>
    void releaseExternalTempoFollow()
    {
        stopFollowingTempo();

        // restore the sequencer's manual autoGo state that was remembered when an
        // external tempo source started driving the steps
        if (m_autoGoBeforeExternalFollow is { } savedAutoGo)
        {
            m_autoGoBeforeExternalFollow = null;
            this.SequencePlayer.AutoGo = savedAutoGo;
        }
    }

    void startFollowingTempo()
    {
        // the internal sequencer is driven by the beat now, not by its own auto-go
        this.SequencePlayer.AutoGo = false;

        bool wasFollowing = m_tempoStepAdvancer.IsFollowing;
        // start runs even when already following, with the current phase and divider; the event
        // fires only on the change from not following to following.
        m_tempoStepAdvancer.start(m_console.MasterTempo.PhaseBeats, TapTempoDivider);

        if (!wasFollowing)
            FollowingTempoChanged?.Invoke(this, true);
    }

    void stopFollowingTempo()
    {
        // The guard keeps FollowingTempoChanged from firing when nothing was following.
        if (!m_tempoStepAdvancer.IsFollowing)
            return;

        m_tempoStepAdvancer.stop();
        FollowingTempoChanged?.Invoke(this, false);
    }

    /// <summary>
    /// Starts following the master tempo if the group is active and not already following.
    /// </summary>
    public void followMasterTempo()
    {
        if (!IsActive)
            return;

        if (m_tempoStepAdvancer.IsFollowing)
            return;

        startFollowingTempo();
    }

    /// <summary>
    /// Does nothing while inactive or under a Manual source. Otherwise it remembers the auto-go
    /// only once per external follow, so later calls keep the first value, and then starts
    /// following.
    /// </summary>
    void reconcileTempoFollowing()
    {
        if (!IsActive)
            return;

        bool externalSourceActive = m_console.MasterTempo.Source != MasterTempo.ETempoSource.Manual;

        if (externalSourceActive)
        {
            // remember the manual autoGo so it can be restored on release
            if (m_autoGoBeforeExternalFollow is null)
                m_autoGoBeforeExternalFollow = m_sequencePlayer.AutoGo;

            startFollowingTempo();
        }
    }

    /// <summary>
    /// Scales time values down and speed up by newBpm/oldBpm. For example, going from 120 to 180
    /// BPM gives 1.5, so a 200 ms override fade becomes ceil(133.3) = 134 ms and a multiplier of 1
    /// fades toward 1.5. Returns early when there is no usable previous tempo or nothing changed.
    /// </summary>
    void adjustSpeedAfterBPMChange(double? previousBpm)
    {
        double newBpm = m_console.MasterTempo.BPM;

        if (previousBpm is not { } oldBpm || oldBpm == newBpm || oldBpm <= 0 || newBpm <= 0)
            return;

        // Compounding starts from a running fade's target rather than its midway value, so quick
        // successive changes multiply onto the final speed: fading toward 1.5, then going from 180
        // to 90 BPM, aims at 0.75.
        double ratio = newBpm / oldBpm;

        // scale the override fade time by the tempo ratio
        OverrideValueTransitionTimeMs = (int)Math.Ceiling(OverrideValueTransitionTimeMs / ratio);

        // scale the transition time override by the same ratio
        if (TransitionTimeMsOverride is { } overrideTransitionMs)
            TransitionTimeMsOverride = (int)Math.Ceiling(overrideTransitionMs / ratio);

        // scale the speed multiplier, starting from the target of a running fade if any
        setSpeedMultiplierWithFade(ratio * (m_speedMultiplierFader.IsFading ? m_speedMultiplierFader.ToValue : m_speedMultiplier));
    }

    #endregion

    #region Layout props

    public event EventHandler<int>? NbSequenceColumnsChanged;

    /// <summary>
    /// Passed through Constants.restrainValue with bounds 1 and 200 before the comparison; grid
    /// positions in sequenceRow, sequenceColumn and computeNextSequenceToPlay all derive from this
    /// value.
    /// </summary>
    public int NbSequenceColumns
    {
        get => m_nbSequenceColumns;
        set
        {
            value = (int)Constants.restrainValue(value, 1, 200);

            if (m_nbSequenceColumns == value)
                return;

            m_nbSequenceColumns = value;
            NbSequenceColumnsChanged?.Invoke(this, m_nbSequenceColumns);
        }
    }

    public int NbSequences => m_group.StagesSequences.Sequences.Length;

    /// <summary>
    /// Rounded up so a partial last row counts: 20 sequences in 8 columns give 3 rows.
    /// </summary>
    public int NbSequenceRows => (int)Math.Ceiling((double)NbSequences / NbSequenceColumns);

    #endregion

    #region SequencePlayMode

    public event EventHandler<ESequencePlayMode>? SequencePlayModeChanged;

    public ESequencePlayMode SequencePlayMode
    {
        get => m_sequencePlayMode;
        set
        {
            if (m_sequencePlayMode == value)
                return;

            m_sequencePlayMode = value;
            SequencePlayModeChanged?.Invoke(this, m_sequencePlayMode);
        }
    }

    #endregion

    public void play(StagesSequence sequence)
    {
        this.SequencePlayer.MaxDurationMs = 0;
        this.SequencePlayer.IsLooping = true;
        this.SequencePlayer.play(sequence);
    }

    /// <summary>
    /// Following is stopped before the jump and reconciled after it. Under an external source the
    /// advancer starts again from the current phase after the manual step; under Manual, following
    /// stays off.
    /// </summary>
    public void go()
    {
        // a user-driven jump means the programmed auto-go can no longer hold
        this.SequencePlayer.AutoGo = false;
        stopFollowingTempo();
        internalGo();
        reconcileTempoFollowing();
    }

    /// <summary>
    /// Under an external source, reconcileTempoFollowing turns AutoGo off again at once, so the new
    /// value only lands in the remembered copy and takes effect on release.
    /// </summary>
    public void setAutoGo(bool autoGo)
    {
        // changing auto-go stops any active tap tempo; keep the saved autoGo in sync
        // so the change takes effect once the external tempo source is released
        stopTapTempo();

        if (m_autoGoBeforeExternalFollow is { })
            m_autoGoBeforeExternalFollow = autoGo;

        m_sequencePlayer.AutoGo = autoGo;
        reconcileTempoFollowing();
    }

    public void stopTapTempo() => stopFollowingTempo();

    /// <summary>
    /// Only asks the player to seek the next step id; any wrapping or end-of-sequence handling is
    /// left to seekStep.
    /// </summary>
    void internalGo()
    {
        this.SequencePlayer.seekStep(this.SequencePlayer.CurStepId + 1);
    }

    public void back()
    {
        // a user-driven jump means the programmed auto-go can no longer hold
        this.SequencePlayer.AutoGo = false;
        stopFollowingTempo();
        this.SequencePlayer.seekStep(this.SequencePlayer.CurStepId - 1);
        reconcileTempoFollowing();
    }

    /// <summary>
    /// The scheduler runs only when it is enabled, the group is not remotely controlled and it is
    /// not manually active. The beat advance comes before the player's evaluation, and a queued
    /// restore is applied after it, on top of whatever the player set in this pass.
    /// </summary>
    public void evaluateMediaNeeded(bool isSchedulerActive, DateTime now, long timeMs, bool isDuringDaylight)
    {
        if (isSchedulerActive && !IsRemotelyControlled && !IsActive)
        {
            m_sequenceScheduler.IsActive = true;
            m_sequenceScheduler.evaluate(now, timeMs, isDuringDaylight);
        }
        else
        {
            m_sequenceScheduler.IsActive = false;
        }

        // when following the master tempo, advance a step on each beat
        if (m_tempoStepAdvancer.IsFollowing &&
            m_tempoStepAdvancer.shouldAdvance(m_console.MasterTempo.PhaseBeats, TapTempoDivider, Freeze))
            internalGo();

        // Runs after the beat check, so a step advanced on this beat is evaluated in the same
        // pass.
        m_sequencePlayer.evaluate();

        // restore the pending step after the SequencePlayer evaluation is done
        if (m_stepToRestore is not null)
        {
            // An override transition time is used unscaled. Otherwise the explicit multiply
            // applies, and only when it is still 1 and the player is running does the playback
            // speed replace it; for example, speed 2 gives 0.5, so transitions take half as long.
            double transitionTimeMsMultiply;

            // the override value has the priority, ignore multiply in that case
            if (TransitionTimeMsOverride is not null)
                transitionTimeMsMultiply = 1;
            else
            {
                transitionTimeMsMultiply = TransitionTimeMsMultiply;

                // apply the playback speed to the transition time of the opened sequence
                int? transitionTimeMsOverride = TransitionTimeMsOverride;

                if (transitionTimeMsOverride is null && TransitionTimeMsMultiply == 1 &&
                    m_sequencePlayer.IsPlaying && m_sequencePlayer.PlaybackSpeed > 0)
                {
                    transitionTimeMsMultiply = 1 / m_sequencePlayer.PlaybackSpeed;
                }
            }

            // While the group is inactive, the restore ignores every override and multiplier, so
            // the step plays with its programmed transitions.
            m_stepToRestore.restore(Group.Stages,
                m_stepToRestoreExecuteTransition,
                IsActive ? TransitionTimeMsOverride : null,
                IsActive ? transitionTimeMsMultiply : 1,
                IsActive ? MixEffectPositionTransformOverride : null,
                IsActive ? MixEffectOverride : null);

            // Cleared so each queued step is restored only once.
            m_stepToRestore = null;
        }
    }

    /// <summary>
    /// Inactive groups get no momentary values updated here.
    /// </summary>
    public void evaluateValues(long timeMs)
    {
        if (!IsActive)
            return;

        evaluateMomentaryStageValues(timeMs);
    }

    // SequencePlayer.INextSequenceProvider
    public StagesSequence? getNextSequence(SequencePlayer player, StagesSequence finishedSequence) =>
        computeNextSequenceToPlay(finishedSequence);

    /// <summary>
    /// Returns null when nothing qualifies. Candidates for the random and all modes exclude the
    /// sequence the player currently holds and every sequence without steps.
    /// </summary>
    StagesSequence? computeNextSequenceToPlay(StagesSequence finishedSequence)
    {
        if (SequencePlayMode == ESequencePlayMode.loop)
            return null;

        StagesSequence? sequenceToPlay = null;

        // Grid position of the finished sequence: with 8 columns, id 17 is column 1, row 2.
        int curSequenceColumn = this.sequenceColumn(finishedSequence);
        int curSequenceRow = this.sequenceRow(finishedSequence);

        int nbSequences = Group.StagesSequences.Sequences.Length;
        int nbSequenceRows = this.NbSequenceRows;

        var sequences = Group.StagesSequences.Sequences;

        // Find all not empty sequences to determine what's going to be played (skip empty Sequences)
        IEnumerable<StagesSequence> remainingNotEmptySequences = sequences.Where(p => p.Steps.Any())
            .Except(new[] { m_sequencePlayer.Sequence });

        switch (SequencePlayMode)
        {
            // don't need to explicitly handle loop case since we pre-emptively return for it at the start
            case ESequencePlayMode.loop:
                sequenceToPlay = null;
                break;
            case ESequencePlayMode.random:
                // A random sort key per element shuffles the candidates; FirstOrDefault yields
                // null when none remain.
                sequenceToPlay = remainingNotEmptySequences.OrderBy(p => m_r.NextDouble()).FirstOrDefault();
                break;
            case ESequencePlayMode.column:
                // Walks down the same column, wrapping to the top, and skips ids past the end and
                // empty sequences. With 8 columns, 20 sequences (3 rows) and id 17 finished, it
                // tries row 0 (id 1) and then row 1 (id 9). The finished position itself is never
                // tried, so a column with one playable sequence yields null.
                for (int i = 1; i < nbSequenceRows; i++)
                {
                    var id = sequenceIdFromColumnRow(curSequenceColumn, (i + curSequenceRow) % nbSequenceRows);

                    if (id < nbSequences && sequences[id].Steps.Any())
                    {
                        sequenceToPlay = sequences[id];
                        break;
                    }
                }

                break;
            case ESequencePlayMode.columnRandom:
                sequenceToPlay = remainingNotEmptySequences
                    .Where(p => sequenceColumn(p) == curSequenceColumn)
                    .OrderBy(p => m_r.NextDouble())
                    .FirstOrDefault();
                break;
            case ESequencePlayMode.row:
                // The same walk along the row, wrapping at the last column: with 8 columns and id
                // 6 finished, it tries 7 and then 0 through 5.
                for (int i = 1; i < NbSequenceColumns; i++)
                {
                    var id = sequenceIdFromColumnRow((i + curSequenceColumn) % NbSequenceColumns, curSequenceRow);

                    if (id < nbSequences && sequences[id].Steps.Any())
                    {
                        sequenceToPlay = sequences[id];
                        break;
                    }
                }

                break;
            case ESequencePlayMode.rowRandom:
                sequenceToPlay = remainingNotEmptySequences
                    .Where(p => sequenceRow(p) == curSequenceRow)
                    .OrderBy(p => m_r.NextDouble())
                    .FirstOrDefault();
                break;
            case ESequencePlayMode.all:
            {
                StagesSequence? next = null;

                // Picks the lowest candidate id above the finished one; if none is higher, it
                // takes the lowest candidate overall, so playback wraps around. With candidates 2,
                // 4 and 9, finishing id 5 gives 9 and finishing id 11 gives 2.
                foreach (var sequence in remainingNotEmptySequences.OrderBy(q => q.Id))
                {
                    if (sequence.Id > finishedSequence.Id)
                    {
                        next = sequence;
                        break;
                    }

                    // select the first index of the list we'll meet anyway
                    if (next is null)
                        next = sequence;
                }

                sequenceToPlay = next;
                break;
            }
        }

        return sequenceToPlay;
    }

    /// <summary>
    /// Row-major layout: with 8 columns, id 13 is row 1, column 5, and sequenceIdFromColumnRow(5,
    /// 1) gives 13 back. A null sequence counts as position 0.
    /// </summary>
    public int sequenceRow(StagesSequence s) => s is null ? 0 : s.Id / NbSequenceColumns;

    public int sequenceColumn(StagesSequence s) => s is null ? 0 : s.Id % NbSequenceColumns;

    public int sequenceIdFromColumnRow(int column, int row) => (row * NbSequenceColumns) + column;

    /// <summary>
    /// The steps run in a fixed order. Faders update their properties first, then the strobe scales
    /// local copies, then the bumps are read, then the player's speed and each stage's momentary
    /// values are written, and finally the Last* summary values are kept.
    /// </summary>
    void evaluateMomentaryStageValues(long timeMs)
    {
        // animate speed multiplier and color filter override
        if (m_speedMultiplierFader.IsFading)
            SpeedMultiplier = m_speedMultiplierFader.evaluate();

        if (m_opacityMultiplierFader.IsFading)
            OpacityMultiplier = m_opacityMultiplierFader.evaluate();

        if (m_colorCrossfader.IsFading)
            ColorFilter = m_colorCrossfader.evaluate();

        // compute final values

        double opacityBump = 0;
        double speedBump = 0;
        double opacityMultiplier = OpacityMultiplier;
        double? opacityOverride = OpacityOverride;
        var colorFilter = ColorFilter;

        // strobe
        if (Strobing)
        {
            // The strobe scales only the local copies, so OpacityMultiplier and OpacityOverride
            // keep their values between flashes.
            m_strobe.evaluate(timeMs);

            if (m_strobe.IsInFlash)
            {
                // ON: multiply by hi value
                opacityMultiplier *= StrobeOnOpacityMultiplier;

                if (opacityOverride is not null)
                    opacityOverride *= StrobeOnOpacityMultiplier;
            }
            else
            {
                // OFF: multiply by lo value
                opacityMultiplier *= StrobeOffOpacityMultiplier;

                if (opacityOverride is not null)
                    opacityOverride *= StrobeOffOpacityMultiplier;
            }
        }

        if (m_opacityBumpCrossfader.IsFading)
            opacityBump = m_opacityBumpCrossfader.evaluate();

        if (m_speedBumpCrossfader.IsFading)
            speedBump = m_speedBumpCrossfader.evaluate();

        // The resulting player speed is the override or the multiplier, 0 under Freeze, and raised
        // to a running speed bump if that is higher, so a bump still moves a frozen group.
        m_sequencePlayer.PlaybackSpeed = SpeedOverride ?? SpeedMultiplier;

        if (Freeze)
            m_sequencePlayer.PlaybackSpeed = 0;

        // take the max between current and assigned bump values
        if (speedBump > m_sequencePlayer.PlaybackSpeed)
            m_sequencePlayer.PlaybackSpeed = speedBump;

        // animate opacity, speed and colorfilter for all Stages
        foreach (var o in Group.Stages)
        {
            // Stages at or below 0.0001 opacity are left alone, so overrides do not light up
            // stages that are off, and results go through restrainValue with bounds 0.0001 and 1.
            // With audio mix enabled the base is Opacity, otherwise NonMomentaryOpacity.
            if ((opacityMultiplier != 1 || opacityOverride is not null) && (o.IsAudioMixEnabled ? o.Opacity : o.NonMomentaryOpacity) > .0001)
            {
                if (opacityOverride is not null)
                    o.MomentaryOpacity = Constants.restrainValue((double)opacityOverride, .0001, 1);
                else
                    o.MomentaryOpacity = Constants.restrainValue(opacityMultiplier *
                                                                 (o.IsAudioMixEnabled ? o.Opacity : o.NonMomentaryOpacity), .0001, 1);
            }

            // Blackout sets visible stages to the 0.0001 floor rather than to 0.
            if (Blackout && o.Opacity > .0001)
                o.MomentaryOpacity = .0001;

            // bump overrides multiply
            if (opacityBump > o.Opacity && o.Opacity >= .0001)
                o.MomentaryOpacity = opacityBump;

            // Speed is layered the same way: the override, else the multiplied base restrained to
            // 0..10, then Freeze forces 0, then a bump applies if it is higher than the stage's
            // speed.
            if (SpeedOverride.HasValue)
                o.MomentarySpeed = SpeedOverride.Value;
            else if (SpeedMultiplier != 1)
                o.MomentarySpeed = Constants.restrainValue(SpeedMultiplier * (o.IsAudioMixEnabled ? o.Speed : o.NonMomentarySpeed), 0, 10);

            if (Freeze)
                o.MomentarySpeed = 0;

            // take the max between current and bump values
            if (speedBump > o.Speed)
                o.MomentarySpeed = speedBump;

            // Per-channel multiply, rounded to the nearest value: 255 and 128 give 128, and 128
            // and 128 give 64.
            o.MomentaryColorFilter = multiplyColors(colorFilter,
                o.IsAudioMixEnabled ? o.ColorFilter : o.NonMomentaryColorFilter);

            // Per-stage transition time is the override as it is, otherwise the stage's base time
            // times the multiply divided by playback speed; 1000 ms at speed 2 gives 500 ms. At
            // speed 0, as under Freeze, the value is left unchanged.
            if (TransitionTimeMsOverride is not null)
                o.MomentaryCrossfadeMs = TransitionTimeMsOverride;
            else if (m_sequencePlayer.PlaybackSpeed > 0)
                o.MomentaryCrossfadeMs = (int)(TransitionTimeMsMultiply * o.NonMomentaryCrossfadeMs /
                                               m_sequencePlayer.PlaybackSpeed);
        }

        // Blackout reduces the opacity summary to the opacity bump alone, and Freeze reduces the
        // speed summary to the speed bump alone.
        LastComputedOpacity = Math.Max(opacityBump, OpacityOverride ?? opacityMultiplier);

        // Blackout overrides everything
        if (Blackout)
            LastComputedOpacity = opacityBump;

        LastComputedSpeed = Math.Max(speedBump, SpeedOverride ?? SpeedMultiplier);

        // Freeze overrides everything
        if (Freeze)
            LastComputedSpeed = speedBump;

        // keep last computed color
        LastComputedColor = colorFilter;
    }

    public double LastComputedOpacity { get; private set; }
    public double LastComputedSpeed { get; private set; }
    public Color LastComputedColor { get; private set; } = Colors.White;
    public int? LastRestoredSequenceId { get; private set; }
    public int LastRestoredSequenceStepId { get; private set; }

    /// <summary>
    /// Out-of-range sequence ids are ignored. Records the position and queues that step through
    /// restoreStepOffset(0), which takes the same lock again; C# lock allows that on the same
    /// thread.
    /// </summary>
    public void restoreStep(int sequenceId, int stepId, bool executeTransition = true)
    {
        if (sequenceId < 0 || sequenceId >= Group.StagesSequences.Sequences.Length)
            return;

        lock (m_console.EvaluateLock)
        {
            LastRestoredSequenceId = sequenceId;
            LastRestoredSequenceStepId = stepId;

            restoreStepOffset(0, executeTransition);
        }
    }

    /// <summary>
    /// Also drops any queued step, so a pending restore does not bring media back after the
    /// blackout.
    /// </summary>
    public void blackoutMedia(bool executeFade)
    {
        lock (m_console.EvaluateLock)
        {
            m_stepToRestore = null;

            // initiate fade of all video and black screen stages
            foreach (var o in m_group.Stages)
                o.blackoutMedia(executeFade);
        }
    }

    /// <summary>
    /// Whether the queued step's restore runs its transition; it is set together with
    /// m_stepToRestore.
    /// </summary>
    bool m_stepToRestoreExecuteTransition = true;

    internal bool HasPendingStepRestore => m_stepToRestore is not null;

    public void restoreNextStep() => restoreStepOffset(+1);
    public void restorePreviousStep() => restoreStepOffset(-1);

    /// <summary>
    /// Does nothing before any restoreStep. Wraps in both directions: with 5 steps, offset -1 from
    /// step 0 gives -1 % 5 = -1, corrected to 4, and +1 from 4 gives 0. The step is only queued
    /// here; evaluateMediaNeeded applies it.
    /// </summary>
    public void restoreStepOffset(int offset, bool executeTransition = true)
    {
        if (LastRestoredSequenceId is null)
            return;

        lock (m_console.EvaluateLock)
        {
            if (LastRestoredSequenceId >= 0 && LastRestoredSequenceId < Group.StagesSequences.Sequences.Length)
            {
                var steps = Group.StagesSequences.Sequences[(int)LastRestoredSequenceId].Steps;

                if (steps.Any())
                {
                    int nextStepId = (LastRestoredSequenceStepId + offset) % steps.Count;

                    if (nextStepId < 0)
                        nextStepId += steps.Count;

                    var step = steps[nextStepId];
                    LastRestoredSequenceStepId = nextStepId;

                    m_stepToRestoreExecuteTransition = executeTransition;
                    m_stepToRestore = step; // restored in evaluateMediaNeeded
                }
            }
        }
    }

    /// <summary>
    /// autoGo is taken from ProgrammedAutoGo. Presets are written in list order without indices,
    /// and load reassigns each index from its position.
    /// </summary>
    public void save(XmlNode node)
    {
        XmlHelpers.setAttribute(node, "sequenceColumnNb", NbSequenceColumns);
        XmlHelpers.setAttribute(node, "sequencePlayMode", SequencePlayMode.ToString());
        XmlHelpers.setAttribute(node, "autoGo", ProgrammedAutoGo);
        XmlHelpers.setAttribute(node, "tapTempoDivider", TapTempoDivider);
        XmlHelpers.setAttribute(node, "overrideValueTransitionTimeMs", OverrideValueTransitionTimeMs);

        // color presets
        var colorPresetsNode = XmlHelpers.createChild(node, "colorPresets");

        foreach (var preset in ColorPresets)
            XmlHelpers.setAttribute(XmlHelpers.createChild(colorPresetsNode, "colorPreset"), preset.Value);

        // opacity presets
        var opacityPresetsNode = XmlHelpers.createChild(node, "opacityPresets");

        foreach (var preset in OpacityPresets)
            XmlHelpers.setAttribute(XmlHelpers.createChild(opacityPresetsNode, "opacityPreset"), "jsonkey", preset.Value);

        // speed presets
        var speedPresetsNode = XmlHelpers.createChild(node, "speedPresets");

        foreach (var preset in SpeedPresets)
            XmlHelpers.setAttribute(XmlHelpers.createChild(speedPresetsNode, "speedPreset"), "jsonkey", preset.Value);
    }

    /// <summary>
    /// Each attribute falls back to the current value when it is absent. setAutoGo runs the
    /// tempo-following logic, so loading also stops any tap tempo.
    /// </summary>
    public void load(XmlNode node)
    {
        NbSequenceColumns = XmlHelpers.getOptionalAttributeAsInt(node, "sequenceColumnNb", NbSequenceColumns);
        SequencePlayMode = XmlHelpers.getOptionalAttributeAsEnum(node, "sequencePlayMode", SequencePlayMode);
        setAutoGo(XmlHelpers.getOptionalAttributeAsBool(node, "autoGo", m_sequencePlayer.AutoGo));
        TapTempoDivider = XmlHelpers.getOptionalAttributeAsInt(node, "tapTempoDivider", TapTempoDivider);
        OverrideValueTransitionTimeMs = XmlHelpers.getOptionalAttributeAsInt(node, "overrideValueTransitionTimeMs", OverrideValueTransitionTimeMs);

        // color presets
        var colorPresetsNode = XmlHelpers.getOptionalChild(node, "colorPresets");

        if (colorPresetsNode is not null)
        {
            var newPresets = new List<Preset<Color>>();

            foreach (XmlNode child in colorPresetsNode.ChildNodes)
            {
                if (child.Name == "colorPreset")
                    newPresets.Add(new(newPresets.Count, XmlHelpers.getMandatoryAttributeAsColor(child)));
            }

            // A colour list is accepted only with the same count as the current one (12 by
            // default), while opacity and speed lists are replaced with whatever count was read.
            if (newPresets.Count == ColorPresets.Count)
                ColorPresets = newPresets;
        }

        // opacity presets
        var opacityPresetsNode = XmlHelpers.getOptionalChild(node, "opacityPresets");

        if (opacityPresetsNode is not null)
        {
            var newPresets = new List<Preset<double>>();

            foreach (XmlNode child in opacityPresetsNode.ChildNodes)
            {
                if (child.Name == "opacityPreset")
                    newPresets.Add(new(newPresets.Count, XmlHelpers.getMandatoryAttributeAsDouble(child, "jsonkey")));
            }

            OpacityPresets = newPresets;
        }

        // speed presets
        var speedPresetsNode = XmlHelpers.getOptionalChild(node, "speedPresets");

        if (speedPresetsNode is not null)
        {
            var newPresets = new List<Preset<double>>();

            foreach (XmlNode child in speedPresetsNode.ChildNodes)
            {
                if (child.Name == "speedPreset")
                    newPresets.Add(new(newPresets.Count, XmlHelpers.getMandatoryAttributeAsDouble(child, "jsonkey")));
            }

            SpeedPresets = newPresets;
        }
    }

    /// <summary>
    /// Detaches from the MasterTempo events; nothing else is released.
    /// </summary>
    public void Dispose()
    {
        m_console.MasterTempo.BPMChanged -= M_masterTempo_BPMChanged;
        m_console.MasterTempo.SourceChanged -= M_masterTempo_SourceChanged;
    }

    #endregion

    #region private

    readonly Console m_console;
    readonly StagesGroup m_group;
    readonly SequencePlayer m_sequencePlayer;

    bool m_isRemotelyControlled;
    bool m_isActive;
    bool m_blackout;
    bool m_isStrobing;
    double? m_speedOverride;
    bool m_freeze;
    ESequencePlayMode m_sequencePlayMode;
    StagesSnapshot? m_stepToRestore;
    /// <summary>
    /// Non-null only while an external tempo source drives the steps; it holds the auto-go to
    /// restore on release.
    /// </summary>
    bool? m_autoGoBeforeExternalFollow;
    /// <summary>
    /// Last BPM seen, used as the old tempo when computing a tempo ratio.
    /// </summary>
    double m_lastKnownMasterBpm;

    double m_opacityMultiplier = 1;
    double m_speedMultiplier = 1;
    Color m_colorFilter = Colors.White;
    /// <summary>
    /// Replaced by 200 in the constructor through the property.
    /// </summary>
    int m_overrideValueTransitionTimeMs = 2000;
    int m_tapTempoDivider = 1;
    int m_nbSequenceColumns = 8;
    /// <summary>
    /// Shared by every random play mode.
    /// </summary>
    Random m_r = new();

    /// <summary>
    /// The bump faders get their duration from the bump time on each bump.
    /// </summary>
    NumericCrossfader m_opacityBumpCrossfader = new();
    NumericCrossfader m_speedBumpCrossfader = new();
    NumericCrossfader m_opacityMultiplierFader = new();
    NumericCrossfader m_speedMultiplierFader = new();
    ColorCrossfader m_colorCrossfader = new();
    Strobe m_strobe = new();

    /// <summary>
    /// While following, its shouldAdvance result triggers internalGo in evaluateMediaNeeded.
    /// </summary>
    readonly TempoStepAdvancer m_tempoStepAdvancer = new();

    /// <summary>
    /// White comes first, then each listed hue at full saturation and 50% lightness converted to
    /// RGB; each preset's index is its position in the list.
    /// </summary>
    private IReadOnlyList<Preset<Color>> generateColorsPresets()
    {
        var result = new List<Preset<Color>>();
        result.Add(new(0, Colors.White));

        int[] degrees = { 90, 120, 180, 210, 240, 0, 30, 60, 330, 300, 270 };
        foreach (var hue in degrees)
        {
            Constants.HSL hsl = new((float)hue, 1f, 0.5f);
            Constants.RGB rgb = default;
            Output.ColorHelpers.HSL2RGB(hsl, ref rgb);
            result.Add(new(result.Count, Color.FromRgb(rgb.R, rgb.G, rgb.B)));
        }

        return result;
    }

    /// <summary>
    /// Adding 0.5 before the byte cast rounds to the nearest value, and the product never exceeds
    /// 255.5, so the cast yields at most 255.
    /// </summary>
    private Color multiplyColors(Color a, Color b) => Color.FromRgb((byte)((((a.R * b.R) / 255d) + .5)),
        (byte)((((a.G * b.G) / 255d) + .5)),
        (byte)((((a.B * b.B) / 255d) + .5)));

    // a Preset holds an indexed value
    public class Preset<T> : IPreset
    {
        public Preset(int index, T value)
        {
            Index = index;
            Value = value;
        }

        public int Index { get; }
        public T Value { get; }
    }

    /// <summary>
    /// An alternating on/off timer with no clock of its own that changes state only when evaluate
    /// is called. Each phase lasts at least its duration and ends on the first call after that.
    /// Starting off with a last end of 0, the first flash begins at the first call at or past
    /// FlashTimeOffMs.
    /// </summary>
    class Strobe
    {
        bool m_isInFlash;
        long m_flashStartMs;
        long m_lastFlashEndMs;

        public bool IsInFlash => m_isInFlash;

        public int FlashTimeOnMs { get; set; } = 66;
        public int FlashTimeOffMs { get; set; } = 66;

        public void evaluate(long timeMs)
        {
            if (m_isInFlash)
            {
                if (timeMs - m_flashStartMs >= FlashTimeOnMs)
                {
                    m_isInFlash = false;
                    m_lastFlashEndMs = timeMs;
                }
            }
            else
            {
                if (timeMs - m_lastFlashEndMs >= FlashTimeOffMs)
                {
                    m_isInFlash = true;
                    m_flashStartMs = timeMs;
                }
            }
        }
    }

    /// <summary>
    /// computeNextSequenceToPlay has no case for last, so it yields null there, as it does for
    /// loop.
    /// </summary>
    public enum ESequencePlayMode
    {
        loop,
        all,
        random,
        row,
        rowRandom,
        column,
        columnRandom,
        last
    }

    /// <summary>
    /// A non-generic view of a preset's position, shared by colour and numeric presets.
    /// </summary>
    public interface IPreset
    {
        int Index { get; }
    }

    /// <summary>
    /// Lets the scheduler reselect its sequence at once after a manual clock change.
    /// </summary>
    public void onDateTimeManuallyChanged(DateTime now) => m_sequenceScheduler.selectSequenceThatShouldBePlaying(now);

    Scheduler.StagesSequenceScheduler m_sequenceScheduler;

    #endregion
}
