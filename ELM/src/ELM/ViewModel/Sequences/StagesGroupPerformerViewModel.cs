/*
 * View model that puts one stages group's performer in front of the UI. Its properties read and
 * write straight through to the StagesGroupPerformer model and its sequence player. The model's
 * change events come back as PropertyChanged notifications, each handed to
 * UiDispatch.CheckBeginInvokeOnUI. Selection is not stored here: it is whichever sequence view
 * model in the group has IsSelected set. The row and column setters work out a new index and
 * assign it through SelectedSequence, which raises SelectedSequenceChanged. Values that have no
 * change event, such as play times, opacity, speed and colour, are only re-announced when refresh
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Drawing.Design;
using System.Xml.Serialization;
using System.Collections;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.ComponentModel.Design;
using System.Windows.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using ELM.Model.Output;
using ELM.Model.Threading;
using ELM.Model.Sequences;
using ELM.View;

namespace ELM.ViewModel.Sequences
{
    /// <summary>
    /// The view model keeps no selection or playback state of its own apart from its three
    /// references. Every getter re-reads the model, so a notification is enough to update any
    /// binding.
    /// </summary>
    public class StagesGroupPerformerViewModel : ObservableObject

    {
        /// <summary>
        /// Taken from group.Model.Performer in the constructor and never reassigned. Every
        /// forwarding property, preset method and event handler goes through this one instance.
        /// </summary>
        private StagesGroupPerformer m_performer;
        private StagesGroupViewModel m_group;
        private IMainView m_mainView;

        /// <summary>
        /// Fixed list of the four tempo sources offered in a selector, converted with ToLocalized
        /// for display. Adding a source to the model does not add it here.
        /// </summary>
        public IReadOnlyList<LocalizedEnum<MasterTempo.ETempoSource>> TempoSources { get; } =
            new[] { MasterTempo.ETempoSource.Manual, MasterTempo.ETempoSource.MidiClock, MasterTempo.ETempoSource.OS2L, MasterTempo.ETempoSource.Audio }.ToLocalized();

        /// <summary>
        /// Subscribes to every performer and sequence player event that the handlers below turn
        /// into notifications. The group must hold at least one sequence, because First throws on
        /// an empty sequence.
        /// </summary>
        public StagesGroupPerformerViewModel(StagesGroupViewModel group, IMainView mainView)
        {
            m_group = group;
            m_mainView = mainView;
            m_performer = group.Model.Performer;
            m_performer.BlackoutChanged += M_performer_BlackoutChanged;
            m_performer.StrobingChanged += M_performer_StrobingChanged;
            m_performer.FreezeChanged += M_performer_FreezeChanged;
            m_performer.SequencePlayer.AutoGoChanged += SequencePlayer_AutoGoChanged;
            m_performer.SequencePlayer.PlayingStepChanged += SequencePlayer_PlayingStepChanged;
            m_performer.SequencePlayer.PlayingSequenceChanged += SequencePlayer_PlayingSequenceChanged;
            m_performer.SequencePlayer.IsPlayingChanged += SequencePlayer_IsPlayingChanged;
            m_performer.StrobeOnDurationMsChanged += M_performer_StrobeOnDurationMsChanged;
            m_performer.OverrideValueTransitionTimeMsChanged += M_performer_OverrideValueTransitionTimeMsChanged;
            m_performer.OpacityPresetsChanged += M_performer_OpacityPresetsChanged;
            m_performer.SpeedPresetsChanged += M_performer_SpeedPresetsChanged;
            m_performer.ColorPresetsChanged += M_performer_ColorPresetsChanged;
            m_performer.IsActiveChanged += M_performer_IsActiveChanged;
            m_performer.FollowingTempoChanged += M_performer_FollowingTempoChanged;
            m_performer.TempoStateChanged += M_performer_TempoStateChanged;
            m_performer.TapTempoDividerChanged += M_performer_TapTempoDividerChanged;
            m_performer.NbSequenceColumnsChanged += M_performer_NbSequenceColumnsChanged;
            m_performer.SequencePlayModeChanged += M_performer_PlayModeChanged;
            m_performer.IsRemotelyControlledChanged += M_performer_IsRemotelyControlledChanged;

            // Sets the flag directly rather than going through SelectedSequence, so
            // SelectedSequenceChanged is not raised for this initial selection.
            m_group.Sequences.First().IsSelected = true;
        }

        /// <summary>
        /// The model is written before updateTransitionTimeMsOverride runs, so that its IsActive
        /// check sees the new value. Deactivating leaves TransitionTimeMsOverride untouched.
        /// </summary>
        public bool IsActive
        {
            get => m_performer.IsActive;
            set
            {
                m_performer.IsActive = value;
                if (value)
                {
                    updateTransitionTimeMsOverride();
                }
            }
        }
        /// <summary>
        /// Method form of the IsActive setter, for callers that invoke an action rather than set a
        /// property. The other set… helpers follow the same pattern.
        /// </summary>
        public void setIsActive(bool isActive) => IsActive = isActive;

        public bool IsRemotelyControlled => m_performer.IsRemotelyControlled;

        public StagesGroupViewModel Group => m_group;

        public int NbSequenceColumns
        {
            get => m_performer.NbSequenceColumns;
            set => m_performer.NbSequenceColumns = value;
        }

        public bool Blackout
        {
            get => m_performer.Blackout;
            set => m_performer.Blackout = value;
        }
        public void setBlackout(bool blackout) => Blackout = blackout;

        public bool Strobing
        {
            get => m_performer.Strobing;
            set => m_performer.Strobing = value;
        }
        public void setStrobing(bool strobing) => Strobing = strobing;

        /// <summary>
        /// Exposes the strobe on-time reflected around 1000 so that a control can move in the
        /// opposite direction: an on-time of 200 ms reads as 800, and writing 300 stores 700.
        /// </summary>
        public int StrobeOnDurationMsInverted
        {
            get => 1000 - m_performer.StrobeOnDurationMs;
            set => m_performer.StrobeOnDurationMs = 1000 - value;
        }

        /// <summary>
        /// Steps of 0.1 s, clamped to 0 s at the bottom and 10000 s at the top. Each step goes
        /// through the OverrideTransitionTimeSeconds setter, so the model stores whole
        /// milliseconds.
        /// </summary>
        public void increaseOverrideTransitionTimeSeconds() => OverrideTransitionTimeSeconds = Math.Min(10000, OverrideTransitionTimeSeconds + 0.1);
        public void decreaseOverrideTransitionTimeSeconds() => OverrideTransitionTimeSeconds = Math.Max(0, OverrideTransitionTimeSeconds - 0.1);

        /// <summary>
        /// The setter casts, which truncates to whole milliseconds: 1.2345 s is stored as 1234 ms.
        /// It then re-applies the override so the new time takes effect immediately when the
        /// performer is active and AutoGo is off.
        /// </summary>
        public double OverrideTransitionTimeSeconds
        {
            get => m_performer.OverrideValueTransitionTimeMs / 1000.0;
            set
            {
                m_performer.OverrideValueTransitionTimeMs = (int)(value * 1000.0);
                updateTransitionTimeMsOverride();
            }
        }
        /// <summary>
        /// Truncates to one decimal rather than rounding: 1250 ms gives 1.25, then 12.5, then 12,
        /// then 1.2 s in the tooltip.
        /// </summary>
        public string OverrideTransitionTimeSecondsStr => string.Format(CultureInfo.CurrentCulture, Strings.SequencePerformerOverrideValueTransitionTime_tooltip, Math.Truncate(m_performer.OverrideValueTransitionTimeMs / 1000.0 * 10) / 10);

        public bool Freeze
        {
            get => m_performer.Freeze;
            set => m_performer.Freeze = value;
        }
        public void setFreeze(bool freeze) => Freeze = freeze;
        /// <summary>
        /// Reading and writing are asymmetric. The getter returns the last opacity the model
        /// computed, while the setter sets a multiplier, so reading right after a write may not
        /// return the written value. Changes reach the UI through refresh.
        /// </summary>
        public double Opacity
        {
            get => m_performer.LastComputedOpacity;
            set => m_performer.OpacityMultiplier = value;
        }
        public void setOpacity(double v) => Opacity = v;

        public string OpacityStr
        {
            get
            {
                // At 0.995 or above, the solid-image text replaces the percentage. Below that, the
                // fraction is multiplied by 100 for the format string.
                if (Opacity >= 0.995)
                {
                    return Strings.SolidImage;
                }
                return string.Format(CultureInfo.CurrentCulture, Strings.SequencePerformerOpacity_tooltip, Opacity * 100);
            }
        }

        public string SpeedStr
        {
            get
            {
                return string.Format(CultureInfo.CurrentCulture, Strings.SequencePerformerSpeed_tooltip, Speed);
            }
        }

        /// <summary>
        /// Like Opacity, the getter returns the model's last computed speed, while the setter only
        /// sets the speed multiplier.
        /// </summary>
        public double Speed
        {
            get => m_performer.LastComputedSpeed;
            set => m_performer.SpeedMultiplier = value;
        }
        public void setSpeed(double speed) => Speed = speed;

        /// <summary>
        /// The getter returns the last computed colour. The setter fades towards the new colour,
        /// unlike ColorFilterHue, which assigns Model.ColorFilter directly.
        /// </summary>
        public System.Windows.Media.Color ColorFilter
        {
            get => m_performer.LastComputedColor;
            set => m_performer.setColorFilterOverrideWithFade(value);
        }

        /// <summary>
        /// Both play times are cast to int milliseconds before formatting. They are announced only
        /// by refresh, and StepPlayTime also when IsPlaying changes.
        /// </summary>
        public string SequencePlayTime => ViewConstants.formatTimeHoursMinutesSeconds((int)m_performer.SequencePlayer.PlayTimeMs);
        public string StepPlayTime => ViewConstants.formatTimeMinutesSecondsMs((int)m_performer.SequencePlayer.StepPlayTimeMs);

        /// <summary>
        /// Formatted with ToLongTimeString, so the text follows the current culture. It has no
        /// change event and updates only through refresh.
        /// </summary>
        public string TimeOfDay => m_mainView.Console.DateTimeManager.DateTime.ToLongTimeString();

        /// <summary>
        /// Turning AutoGo on while a tempo is being followed is refused. The model is set to false
        /// and PropertyChanged is raised explicitly, so a bound toggle that has already flipped
        /// reads false again. Turning it off always passes through.
        /// </summary>
        public bool AutoGo
        {
            get => m_performer.SequencePlayer.AutoGo;
            set
            {
                if (value)
                {
                    if (IsTapTempoActive)
                    {
                        m_performer.setAutoGo(false);
                        OnPropertyChanged(nameof(AutoGo));
                        return;
                    }
                }
                m_performer.setAutoGo(value);
            }
        }

        public void play(StagesSequence sequence) => m_performer.play(sequence);
        public void go() => m_performer.go();
        public void back() => m_performer.back();
        public void tap() => m_performer.tap();

        /// <summary>
        /// Reads and writes the model's tempo source directly. TempoStateChanged re-announces it
        /// together with the other tempo-related properties.
        /// </summary>
        public LocalizedEnum<MasterTempo.ETempoSource> TempoSource
        {
            get => m_performer.TempoSource;
            set => m_performer.TempoSource = value;
        }

        public bool IsTapTempoEnabled => m_performer.IsTapTempoEnabled;

        /// <summary>
        /// Empty unless a tempo is being followed. The Manual source has no case, so its label
        /// stays empty and only the BPM is meaningful in the formatted text.
        /// </summary>
        public string TapTempoStr
        {
            get
            {
                if (m_performer.IsFollowingTempo)
                {
                    string str = "";
                    switch (m_performer.TempoSource)
                    {
                        case MasterTempo.ETempoSource.MidiClock: str = Strings.Midi; break;
                        case MasterTempo.ETempoSource.OS2L: str = Strings.Os2l; break;
                        case MasterTempo.ETempoSource.Audio: str = Strings.Audio; break;
                    }
                    return string.Format(CultureInfo.CurrentCulture, Strings.SequencePerformerTapTempoStr_tooltip, m_performer.TempoBpm, str);
                }
                return "";
            }
        }

        /// <summary>
        /// Same value as IsFollowingTempo. It is used as the condition that blocks enabling AutoGo.
        /// </summary>
        public bool IsTapTempoActive => m_performer.IsFollowingTempo;
        public bool CanClearTempo => m_performer.CanClearTempo;

        /// <summary>
        /// Clearing the tempo stops tap-tempo following in the model. FollowingTempoChanged then
        /// refreshes IsTapTempoActive, CanClearTempo and TapTempoStr.
        /// </summary>
        public void clearTempo()
        {
            m_performer.stopTapTempo();
        }

        /// <summary>
        /// Shows the media id and name only while the player both has a sequence and is playing. A
        /// loaded but stopped sequence shows the localized "none" title.
        /// </summary>
        public string SequenceName
        {
            get
            {
                StagesSequence? sequence = m_performer.SequencePlayer.Sequence;
                if ((sequence != null) && (m_performer.SequencePlayer.IsPlaying))
                {
                    return ViewConstants.formatMediaIdStr(sequence.Id) + " : " + sequence.Name;
                }
                return Localizer.T(Strings.ElmNoSequencePlayingTitle, Strings.None);
            }
        }

        /// <summary>
        /// Empty unless a sequence is playing and CurStepId is a valid index into its steps; -1
        /// means no current step. For step 3 the text is formatMediaIdStr(3), then " : ", then the
        /// step name.
        /// </summary>
        public string StepName
        {
            get
            {
                StagesSequence? sequence = m_performer.SequencePlayer.Sequence;
                if ((sequence != null) && (m_performer.SequencePlayer.IsPlaying))
                {
                    int curStepId = m_performer.SequencePlayer.CurStepId;
                    if (curStepId != -1)
                    {
                        var steps = sequence.Steps;
                        if ((curStepId >= 0) && (curStepId < steps.Count))
                        {
                            StagesSnapshot step = steps[curStepId];
                            return ViewConstants.formatMediaIdStr(curStepId) + " : " + step.Name;
                        }
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// A matched step always yields a non-empty string, because the " : " separator is
        /// included, so this is false only in the no-step cases of StepName.
        /// </summary>
        public bool IsStepVisible => StepName != "";

        /// <summary>
        /// Yields enum values 0 to 6 cast to ESequencePlayMode, each converted to LocalizedEnum on
        /// return. The count of 7 must be changed by hand if the enum gains or loses members.
        /// </summary>
        public IEnumerable<LocalizedEnum<StagesGroupPerformer.ESequencePlayMode>> PlayModes
        {
            get
            {
                for (int i = 0; i < 7; ++i)
                {
                    yield return (StagesGroupPerformer.ESequencePlayMode)i;
                }
            }
        }

        public LocalizedEnum<StagesGroupPerformer.ESequencePlayMode> PlayMode
        {
            get => m_performer.SequencePlayMode;
            set => m_performer.SequencePlayMode = value;
        }

        /// <summary>
        /// Raised only by the SelectedSequence setter, with the new selection, which may be null.
        /// </summary>
        public event EventHandler<StagesSequenceViewModel>? SelectedSequenceChanged;

        /// <summary>
        /// The getter returns the first sequence whose IsSelected flag is set. The setter does
        /// nothing if the value is already selected. Otherwise it clears the old flag, sets the new
        /// one and raises SelectedSequenceChanged. Assigning null clears the selection and still
        /// raises the event.
        /// </summary>
        public StagesSequenceViewModel? SelectedSequence 
        { 
            get => Group?.Sequences.FirstOrDefault(a => a.IsSelected); 
            set 
            {
                StagesSequenceViewModel? current = SelectedSequence;
                if (current == value)
                {
                    return;
                }
                if (current != null)
                {
                    current.IsSelected = false;
                }
                if (value != null)
                {
                    value.IsSelected = true;
                }
                SelectedSequenceChanged?.Invoke(this, value); 
            } 
        }

        /// <summary>
        /// The four moves only adjust the row or column by one. Wrapping at the grid edges and
        /// skipping past the last sequence happen in the SelectedSequenceRow and
        /// SelectedSequenceColumn setters.
        /// </summary>
        public void moveSelectedSequenceUp() => SelectedSequenceRow--;
        public void moveSelectedSequenceDown() => SelectedSequenceRow++;
        public void moveSelectedSequenceLeft() => SelectedSequenceColumn--;
        public void moveSelectedSequenceRight() => SelectedSequenceColumn++;



        /// <summary>
        /// Does nothing when nothing is selected or the selected slot is empty.
        /// </summary>
        public void playSelectedSequence()
        {
            StagesSequenceViewModel? seq = SelectedSequence;
            if ((seq == null) || (seq.IsEmpty))
            {
                return;
            }
            play(seq.Model);
        }

        /// <summary>
        /// An out-of-range index is ignored. A valid index always moves the selection, even to an
        /// empty slot, but only a non-empty sequence is played.
        /// </summary>
        public void playSequenceNumber(int index)
        {
            if ((index < 0) || (index >= m_group.Sequences.Count))
            {
                return;
            }
            var seq = m_group.Sequences[index];
            SelectedSequence = seq;
            if (!seq.IsEmpty)
            {
                play(seq.Model);
            }
        }

        /// <summary>
        /// The getter asks the model for the selected sequence's row. The setter keeps the current
        /// column, wraps the target row into range and assigns the resulting sequence through
        /// SelectedSequence.
        /// </summary>
        public int SelectedSequenceRow 
        { 
            get => m_performer.sequenceRow(SelectedSequence?.Model); 
            set
            {
                // The direction is taken from the current row before anything changes. It decides
                // which way to retreat when the target cell lies past the last sequence.
                int delta = value - SelectedSequenceRow;
                int column = SelectedSequenceColumn;

                // C# % keeps the sign of the dividend, so a negative result is shifted up. With 3
                // rows, moving up from row 0 gives -1, then -1 again after %, then 2.
                int val = value % m_performer.NbSequenceRows;
                if (val < 0)
                {
                    val += m_performer.NbSequenceRows;
                }
                int newSequenceId = m_performer.sequenceIdFromColumnRow(column, val);

                // The target cell lies past the last sequence, which happens in a partly filled
                // last row. Moving down wraps to row 0; moving up steps back one more row. The
                // clamp then keeps the id within 0 to NbSequences - 1.
                if (newSequenceId >= m_performer.NbSequences)
                {
                    if (delta > 0)
                    {
                        val = 0;
                    }
                    else
                    {
                        val--;
                    }

                    newSequenceId = (int)Constants.restrainValue(m_performer.sequenceIdFromColumnRow(column, val), 0, m_performer.NbSequences - 1);
                }
                // Assigned through SelectedSequence so that the IsSelected flags and
                // SelectedSequenceChanged stay consistent.
                SelectedSequence = m_group.Sequences[newSequenceId];
            } 
        }

        /// <summary>
        /// Mirror of SelectedSequenceRow with rows and columns swapped. With 4 columns, moving
        /// right from column 3 gives 4, and 4 % 4 wraps back to column 0.
        /// </summary>
        public int SelectedSequenceColumn
        {
            get => m_performer.sequenceColumn(SelectedSequence?.Model);
            set 
            {
                int delta = value - SelectedSequenceColumn;
                int val = value % m_performer.NbSequenceColumns;
                if (val < 0)
                {
                    val += m_performer.NbSequenceColumns;
                }

                int row = SelectedSequenceRow;
                int newSequenceId = m_performer.sequenceIdFromColumnRow(val, row);
                // As for rows, moving right past the last sequence wraps to column 0, while moving
                // left steps one column further back. The clamp guards the final id.
                if (newSequenceId >= m_performer.NbSequences)
                {
                    if (delta > 0)
                    {
                        val = 0;
                    }
                    else
                    {
                        val--;
                    }
                    newSequenceId = (int)Constants.restrainValue(m_performer.sequenceIdFromColumnRow(val, row), 0, m_performer.NbSequences - 1);
                }
                SelectedSequence = m_group.Sequences[newSequenceId];
            }
        }

        /// <summary>
        /// Opacity presets hold percentages: a preset of 50 becomes a multiplier of 0.5, applied
        /// with a fade. Indexes outside the list are ignored.
        /// </summary>
        public void useOpacityPreset(int index)
        {
            if ((index < 0) || (index >= NbOpacityPresets))
            {
                return;
            }
            Model.setOpacityMultiplierWithFade(OpacityPresets[index].Value / 100.0);
        }

        /// <summary>
        /// Speed preset values are used as the multiplier unchanged, applied with a fade.
        /// </summary>
        public void useSpeedPreset(int index)
        {
            if ((index < 0) || (index >= NbSpeedPresets))
            {
                return;
            }
            Model.setSpeedMultiplierWithFade(SpeedPresets[index].Value);
        }

        /// <summary>
        /// Applies the preset colour with a fade, the same path as the ColorFilter setter.
        /// </summary>
        public void useColorPreset(int index)
        {
            if ((index < 0) || (index >= NbColorPresets))
            {
                return;
            }
            Model.setColorFilterOverrideWithFade(ColorPresets[index].Value);
        }
        /// <summary>
        /// Works on Model.ColorFilter, not on the last computed colour. The setter keeps the
        /// current saturation and lightness and replaces only the hue, wrapped into 0 to 360: -30
        /// becomes 330 and 370 becomes 10. The result is written without a fade.
        /// </summary>
        public double ColorFilterHue
        { 
            get
            {
                System.Windows.Media.Color c = Model.ColorFilter;
                ColorHelpers.RGB2HSL(c.R, c.G, c.B, out float hue, out float sat, out float lum);
                return hue;
            }
            set
            {
                System.Windows.Media.Color c = Model.ColorFilter;
                ColorHelpers.RGB2HSL(c.R, c.G, c.B, out float hue, out float sat, out float lum);
                Constants.RGB rgb = new Constants.RGB();
                float newHue = (float)(value % 360.0);
                if(newHue < 0)
                {
                    newHue += 360.0f;
                }
                ColorHelpers.HSL2RGB(new Constants.HSL(newHue, sat, lum), ref rgb);

                Model.ColorFilter = System.Windows.Media.Color.FromRgb(rgb.R, rgb.G, rgb.B);
            }
        }
        public void setColorFilterHue(double hue) => ColorFilterHue = hue;

        public IReadOnlyList<StagesGroupPerformer.Preset<System.Windows.Media.Color>> ColorPresets => m_performer.ColorPresets;
        /// <summary>
        /// The presets are split with integer division, so an odd count gives the extra preset to
        /// the right half: 7 presets become 3 on the left and 4 on the right. Both halves are new
        /// arrays on every read.
        /// </summary>
        public IReadOnlyList<StagesGroupPerformer.Preset<System.Windows.Media.Color>> ColorPresetsLeft => m_performer.ColorPresets.Take(m_performer.ColorPresets.Count / 2).ToArray();
        public IReadOnlyList<StagesGroupPerformer.Preset<System.Windows.Media.Color>> ColorPresetsRight => m_performer.ColorPresets.Skip(m_performer.ColorPresets.Count / 2).ToArray();


        public IReadOnlyList<StagesGroupPerformer.Preset<double>> OpacityPresets => m_performer.OpacityPresets;
        public IReadOnlyList<StagesGroupPerformer.Preset<double>> SpeedPresets => m_performer.SpeedPresets;
        /// <summary>
        /// The three counts bound the index checks in the use…Preset methods. The preset-changed
        /// handlers re-announce them alongside their lists.
        /// </summary>
        public int NbColorPresets => ColorPresets.Count;
        public int NbOpacityPresets => OpacityPresets.Count;
        public int NbSpeedPresets => SpeedPresets.Count;

        /// <summary>
        /// Re-announces the values that change continuously and have no model event, such as play
        /// times, clock, opacity, speed, sequence name and colour. Their bindings go stale unless
        /// this is called.
        /// </summary>
        public void refresh()
        {
            OnPropertyChanged(nameof(SequencePlayTime));
            OnPropertyChanged(nameof(TimeOfDay));
            OnPropertyChanged(nameof(StepPlayTime));
            OnPropertyChanged(nameof(Opacity));
            OnPropertyChanged(nameof(OpacityStr));
            OnPropertyChanged(nameof(Speed));
            OnPropertyChanged(nameof(SpeedStr));
            OnPropertyChanged(nameof(SequenceName));
            OnPropertyChanged(nameof(ColorFilter));
        }

        /// <summary>
        /// Does nothing while inactive. With AutoGo on, the override is cleared to null; otherwise
        /// the stored override time is applied. It runs on activation, when the override time is
        /// set, and when AutoGo changes.
        /// </summary>
        private void updateTransitionTimeMsOverride()
        {
            if (!IsActive)
            {
                return;
            }

            if (m_performer.SequencePlayer.AutoGo)
            {
                m_performer.TransitionTimeMsOverride = null;
                return;
            }
            m_performer.TransitionTimeMsOverride = m_performer.OverrideValueTransitionTimeMs;
        }
        /// <summary>
        /// Each handler ignores its event argument and only names properties, so bindings re-read
        /// current values from the model. The work is handed to UiDispatch.CheckBeginInvokeOnUI.
        /// </summary>
        private void M_performer_FreezeChanged(object? sender, bool a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() => { OnPropertyChanged(nameof(Freeze)); });
        }
        private void M_performer_StrobingChanged(object? sender, bool a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() => { OnPropertyChanged(nameof(Strobing)); });
        }

        private void M_performer_BlackoutChanged(object? sender, bool a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() => { OnPropertyChanged(nameof(Blackout)); });
        }

        /// <summary>
        /// Besides the notification, the transition override is recomputed, because its choice
        /// between null and the stored time depends on AutoGo.
        /// </summary>
        private void SequencePlayer_AutoGoChanged(object? sender, bool a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(AutoGo));
                updateTransitionTimeMsOverride();
            });
        }

        private void SequencePlayer_IsPlayingChanged(object? sender, bool a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(StepPlayTime));
                OnPropertyChanged(nameof(SequenceName));
                OnPropertyChanged(nameof(StepName));
            });
        }

        private void SequencePlayer_PlayingStepChanged(object? sender, StagesSnapshot a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(StepName));
                OnPropertyChanged(nameof(IsStepVisible));
            });
        }

        /// <summary>
        /// Reads the sequence from the player rather than the event argument. It indexes
        /// Group.Sequences by sequence.Id, so a sequence's Id must equal its position in the
        /// group's list. A null sequence leaves the selection unchanged.
        /// </summary>
        private void SequencePlayer_PlayingSequenceChanged(object? sender, StagesSequence? a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() => 
            {
                StagesSequence? sequence = m_performer.SequencePlayer.Sequence;
                if (sequence != null)
                {
                    SelectedSequence = Group.Sequences[sequence.Id];
                }
                OnPropertyChanged(nameof(SequenceName));
                OnPropertyChanged(nameof(StepName));
                OnPropertyChanged(nameof(TapTempoStr));
            });
        }

        /// <summary>
        /// ColorPresetsLeft and ColorPresetsRight are derived from ColorPresets, so they must be
        /// re-announced together with it.
        /// </summary>
        private void M_performer_ColorPresetsChanged(object? sender, IReadOnlyList<StagesGroupPerformer.Preset<System.Windows.Media.Color>> a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(ColorPresets));
                OnPropertyChanged(nameof(NbColorPresets));
                OnPropertyChanged(nameof(ColorPresetsLeft));
                OnPropertyChanged(nameof(ColorPresetsRight));
            });
        }

        private void M_performer_SpeedPresetsChanged(object? sender, IReadOnlyList<StagesGroupPerformer.Preset<double>> a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(SpeedPresets));
                OnPropertyChanged(nameof(NbSpeedPresets));
            });
        }

        private void M_performer_OpacityPresetsChanged(object? sender, IReadOnlyList<StagesGroupPerformer.Preset<double>> a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
            OnPropertyChanged(nameof(OpacityPresets));
            OnPropertyChanged(nameof(NbOpacityPresets));
            });
        }

        private void M_performer_IsActiveChanged(object? sender, bool a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(IsActive));
            });
        }

        private void M_performer_StrobeOnDurationMsChanged(object? sender, int a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(StrobeOnDurationMsInverted));
            });
        }

        private void M_performer_OverrideValueTransitionTimeMsChanged(object? sender, int? a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(OverrideTransitionTimeSeconds));
                OnPropertyChanged(nameof(OverrideTransitionTimeSecondsStr));
            });
        }

        private void M_performer_FollowingTempoChanged(object? sender, bool a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(IsTapTempoActive));
                OnPropertyChanged(nameof(CanClearTempo));
                OnPropertyChanged(nameof(TapTempoStr));
            });
        }

        /// <summary>
        /// AutoGo is included because whether enabling it is accepted depends on the tempo state.
        /// </summary>
        private void M_performer_TempoStateChanged(object? sender, EventArgs a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(TapTempoStr));
                OnPropertyChanged(nameof(TempoSource));
                OnPropertyChanged(nameof(IsTapTempoEnabled));
                OnPropertyChanged(nameof(AutoGo));
                OnPropertyChanged(nameof(CanClearTempo));
            });
        }

        /// <summary>
        /// Radio-button flags: the group writes false to the button it unchecks, so only true
        /// selects a divider; TapTempoDividerChanged then raises all five.
        /// </summary>
        public bool IsTempoDivider1 { get => m_performer.TapTempoDivider == 1; set { if (value) m_performer.TapTempoDivider = 1; } }
        public bool IsTempoDivider2 { get => m_performer.TapTempoDivider == 2; set { if (value) m_performer.TapTempoDivider = 2; } }
        public bool IsTempoDivider4 { get => m_performer.TapTempoDivider == 4; set { if (value) m_performer.TapTempoDivider = 4; } }
        public bool IsTempoDivider8 { get => m_performer.TapTempoDivider == 8; set { if (value) m_performer.TapTempoDivider = 8; } }
        public bool IsTempoDivider16 { get => m_performer.TapTempoDivider == 16; set { if (value) m_performer.TapTempoDivider = 16; } }

        /// <summary>
        /// All five divider flags are raised because changing one divider also changes the flag
        /// that was previously true.
        /// </summary>
        private void M_performer_TapTempoDividerChanged(object? sender, int? a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(IsTempoDivider1));
                OnPropertyChanged(nameof(IsTempoDivider2));
                OnPropertyChanged(nameof(IsTempoDivider4));
                OnPropertyChanged(nameof(IsTempoDivider8));
                OnPropertyChanged(nameof(IsTempoDivider16));
            });
        }

        private void M_performer_NbSequenceColumnsChanged(object? sender, int a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(NbSequenceColumns));
            });
        }

        private void M_performer_PlayModeChanged(object? sender, StagesGroupPerformer.ESequencePlayMode a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(PlayMode));
            });
        }

        private void M_performer_IsRemotelyControlledChanged(object? sender, bool a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(IsRemotelyControlled));
            });
        }

        /// <summary>
        /// Has the signature of a timer callback and simply calls refresh.
        /// </summary>
        private void M_mainView_UITimerFired(object? sender, EventArgs a)
        {
            refresh();
        }
        /// <summary>
        /// Gives access to the performer. The preset and hue members use it through this property.
        /// </summary>
        public StagesGroupPerformer Model => m_performer;
        public IMainView MainView => m_mainView;
    }
}
