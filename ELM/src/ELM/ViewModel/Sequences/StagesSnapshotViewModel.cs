/*
 * Wraps one StagesSnapshot so a WPF view can show and edit its name, duration and optional
 * overrides, plus a list of thumbnails and color swatches for the group's stages. Reads come from
 * the snapshot, and each null override falls back to a locally remembered last value. Writes never
 * set the snapshot directly: each setter builds an EditStagesSnapshotCommand and passes it to the
 * owning sequence's executeCommand. The new value then comes back through the snapshot's change
 * events, whose handlers update the remembered value and raise property notifications. The
 * constructor subscribes to nine snapshot events and Dispose removes the same nine, so Dispose
 * must be called to stop the snapshot from keeping this object alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Command.Stage;
using ELM.Model;
using ELM.Model.Media;
using ELM.Model.Sequences;
using ELM.Model.Threading;
using ELM.View;

namespace ELM.ViewModel.Sequences
{
    public partial class StagesSnapshotViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Immutable summary of one used media/color entry, produced only by StageContentOverviews
        /// for display.
        /// </summary>
        public class StageContentOverview
        {
            public StageContentOverview(ImageSource thumbnail, Brush color, double opacity)
            {
                Thumbnail = thumbnail;
                Color = color;
                // Rounds up, so any opacity above zero gives at least one unit: 0.5 gives 7.5 and
                // then 8, 0.01 gives 0.15 and then 1, and 0 stays 0.
                OpacitySize = Math.Ceiling(15d * opacity);
            }

            public ImageSource Thumbnail { get; }
            public Brush Color { get; }

            //represents transparency to black so not 0-1 but rather 0-15px
            public double OpacitySize { get; }
        }

        /// <summary>
        /// Decides whether override edits target every selected step of the sequence or only this
        /// one (see StepIdsToEdit).
        /// </summary>
        [ObservableProperty]
        private bool _isSelected;

        /// <summary>
        /// These fields remember the last known value of each override while it is switched off, so
        /// turning it back on restores that value. Opacity is kept in percent (0 to 100), while the
        /// snapshot stores a fraction, and transition time is kept in seconds, while the snapshot
        /// stores milliseconds.
        /// </summary>
        private double m_opacityOverride = 100;
        private double m_speedOverride = 1;
        private double m_transitionTimeSecondsOverride = 1;
        private Color m_colorFilterOverride = Colors.White;

        private const string DEFAULT_MIX_EFFECT = "CrossFade";
        private string m_mixEffectOverride = DEFAULT_MIX_EFFECT;

        /// <summary>
        /// Fallback transform used until the snapshot supplies one.
        /// </summary>
        private LocalizedEnum<PositionTransformer.ETransform> m_mixEffectPositionTransformOverride = (LocalizedEnum<PositionTransformer.ETransform>)PositionTransformer.ETransform.linear;


        /// <summary>
        /// Looked up once, when the type is first used, so the application resources must already
        /// be loaded by then. FindResource throws for a missing key, and the `as` cast yields null
        /// if the resource is not a Brush.
        /// </summary>
        public static Brush m_transparentBrush = Application.Current.FindResource("TransparentBrush") as Brush;
        public static Brush m_whiteBrush = Application.Current.FindResource("WhiteColorBrush") as Brush;

        /// <summary>
        /// Changing Id also raises a notification for IdStr, which formats it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IdStr))]
        private int _id;

        private StagesGroup m_group;
        private StagesSequenceViewModel m_sequence;
        private StagesSnapshot m_snapshot;

        /// <summary>
        /// Seeds each fallback from any override the snapshot already has, converting units on the
        /// way: an opacity of 0.4 becomes 40 and a transition time of 1500 ms becomes 1.5 s.
        /// </summary>
        public StagesSnapshotViewModel(StagesGroup group, StagesSequenceViewModel sequence, StagesSnapshot snapshot, int id)
        {
            m_group = group;
            m_sequence = sequence;
            m_snapshot = snapshot;
            _id = id;

            m_colorFilterOverride = m_snapshot.ColorFilterOverride ?? m_colorFilterOverride;
            m_speedOverride = m_snapshot.SpeedOverride ?? m_speedOverride;
            m_opacityOverride = m_snapshot.OpacityOverride.HasValue ? m_snapshot.OpacityOverride.Value * 100 : m_opacityOverride;
            m_transitionTimeSecondsOverride = m_snapshot.TransitionTimeMsOverride.HasValue ? m_snapshot.TransitionTimeMsOverride.Value / 1000d : m_transitionTimeSecondsOverride;
            m_mixEffectOverride = m_snapshot.MixEffectOverride ?? m_mixEffectOverride;
            // Casts through the plain enum so that either the snapshot's value or the current
            // fallback ends up wrapped as a LocalizedEnum.
            m_mixEffectPositionTransformOverride = (LocalizedEnum<PositionTransformer.ETransform>)(m_snapshot.MixEffectPositionTransformOverride ?? (PositionTransformer.ETransform)m_mixEffectPositionTransformOverride);

            m_snapshot.NameChanged += M_sequence_NameChanged;
            m_snapshot.OpacityOverrideChanged += M_snapshot_OpacityOverrideChanged;
            m_snapshot.SpeedOverrideChanged += M_snapshot_SpeedOverrideChanged;
            m_snapshot.MixEffectOverrideChanged += M_snapshot_MixEffectOverrideChanged;
            m_snapshot.DurationMsChanged += M_snapshot_DurationMsChanged;
            m_snapshot.ColorFilterOverrideChanged += M_snapshot_ColorFilterOverrideChanged;
            m_snapshot.MixEffectPositionTransformOverrideChanged += M_snapshot_MixEffectPositionTransformOverrideChanged;
            m_snapshot.TransitionTimeMsOverrideChanged += M_snapshot_TransitionTimeMsOverrideChanged;
            m_snapshot.IsPlayingChanged += M_snapshot_IsPlayingChanged;
        }

        public string IdStr => ViewConstants.formatMediaIdStr(_id);

        /// <summary>
        /// Unlike the override setters, renaming targets only this step's id, never the whole
        /// selection.
        /// </summary>
        public string Name
        {
            get => m_snapshot.Name;
            set
            {
                var command = new EditStagesSnapshotCommand<string>(ViewResources.Edit, m_sequence.Model, new int[] { _id }, (s => s.Name), value, (s, name) => s.Name = name);
                m_sequence.executeCommand(command);
            }
        }

        /// <summary>
        /// Whole milliseconds in the model and seconds in the view. The setter truncates, so 2.0009
        /// s is stored as 2000 ms.
        /// </summary>
        public double DurationSeconds
        {
            get => m_snapshot.DurationMs / 1000d;
            set
            {
                var command = new EditStagesSnapshotCommand<int>(ViewResources.Edit, m_sequence.Model, StepIdsToEdit, (s => s.DurationMs), (int)(value * 1000d), (s, v) => s.DurationMs = v);
                m_sequence.executeCommand(command);
            }
        }

        /// <summary>
        /// Turning the override on writes the currently shown value, which is the remembered
        /// fallback, converted to a fraction (40 becomes 0.4). Turning it off writes null, which
        /// keeps the fallback for later.
        /// </summary>
        public bool OpacityOverridden
        {
            get => m_snapshot.OpacityOverride != null;
            set
            {
                var newValue = value ? OpacityOverride / 100.0 : (double?)null;
                var command = new EditStagesSnapshotCommand<double?>(ViewResources.Edit, m_sequence.Model, StepIdsToEdit, (s => s.OpacityOverride), newValue, (s, v) => s.OpacityOverride = v);
                m_sequence.executeCommand(command);
            }
        }

        /// <summary>
        /// The setter converts percent to a fraction, so 75 is stored as 0.75.
        /// </summary>
        public double OpacityOverride
        {
            get => m_snapshot.OpacityOverride == null ? m_opacityOverride : m_snapshot.OpacityOverride.Value * 100;
            set
            {
                var command = new EditStagesSnapshotCommand<double?>(ViewResources.Edit, m_sequence.Model, StepIdsToEdit, (s => s.OpacityOverride), value / 100.0, (s, v) => s.OpacityOverride = v);
                m_sequence.executeCommand(command);
            }
        }

        /// <summary>
        /// Same toggle pattern as opacity, but without any unit conversion.
        /// </summary>
        public bool SpeedOverridden
        {
            get => m_snapshot.SpeedOverride != null;
            set
            {
                var newValue = value ? SpeedOverride : (double?)null;
                var command = new EditStagesSnapshotCommand<double?>(ViewResources.Edit, m_sequence.Model, StepIdsToEdit, (s => s.SpeedOverride), newValue, (s, v) => s.SpeedOverride = v);
                m_sequence.executeCommand(command);
            }
        }

        public double SpeedOverride
        {
            get => m_snapshot.SpeedOverride == null ? m_speedOverride : m_snapshot.SpeedOverride.Value;
            set
            {
                var command = new EditStagesSnapshotCommand<double?>(ViewResources.Edit, m_sequence.Model, StepIdsToEdit, (s => s.SpeedOverride), value, (s, v) => s.SpeedOverride = v);
                m_sequence.executeCommand(command);
            }
        }

        /// <summary>
        /// Turning it on converts the shown seconds to truncated milliseconds: 1.25 becomes 1250.
        /// </summary>
        public bool TransitionTimeSecondsOverridden
        {
            get => m_snapshot.TransitionTimeMsOverride != null;
            set
            {
                var newValue = value ? (int)(TransitionTimeSecondsOverride * 1000) : (int?)null;
                var command = new EditStagesSnapshotCommand<int?>(ViewResources.Edit, m_sequence.Model, StepIdsToEdit, (s => s.TransitionTimeMsOverride), newValue, (s, v) => s.TransitionTimeMsOverride = v);
                m_sequence.executeCommand(command);
            }
        }

        public double TransitionTimeSecondsOverride
        {
            get => m_snapshot.TransitionTimeMsOverride == null ? m_transitionTimeSecondsOverride : m_snapshot.TransitionTimeMsOverride.Value / 1000d;
            set
            {
                // The (int) cast truncates toward zero, so 0.0005 s is stored as 0 ms.
                var command = new EditStagesSnapshotCommand<int?>(ViewResources.Edit, m_sequence.Model, StepIdsToEdit, (s => s.TransitionTimeMsOverride), (int)(value * 1000d), (s, v) => s.TransitionTimeMsOverride = v);
                m_sequence.executeCommand(command);
            }
        }

        /// <summary>
        /// Turning it on writes the remembered color, which is White until a color has been seen.
        /// </summary>
        public bool ColorFilterOverridden
        {
            get => m_snapshot.ColorFilterOverride != null;
            set
            {
                var newValue = value ? ColorFilterOverride : (Color?)null;
                var command = new EditStagesSnapshotCommand<Color?>(ViewResources.Edit, m_sequence.Model, StepIdsToEdit, (s => s.ColorFilterOverride), newValue, (s, v) => s.ColorFilterOverride = v);
                m_sequence.executeCommand(command);
            }
        }

        public Color ColorFilterOverride
        {
            get => m_snapshot.ColorFilterOverride == null ? m_colorFilterOverride : m_snapshot.ColorFilterOverride.Value;
            set
            {
                var command = new EditStagesSnapshotCommand<Color?>(ViewResources.Edit, m_sequence.Model, StepIdsToEdit, (s => s.ColorFilterOverride), value, (s, v) => s.ColorFilterOverride = v);
                m_sequence.executeCommand(command);
            }
        }

        /// <summary>
        /// Returns the shared transparent brush both when no filter is active and when the filter
        /// is white, which shows nothing. Any other color gets a new frozen brush on each read.
        /// </summary>
        public Brush ColorFilterOverrideBrush
        {
            get
            {
                if (IsWhiteColorFilterOverride || !ColorFilterOverridden)
                {
                    return m_transparentBrush;
                }
                else
                {
                    var res = new SolidColorBrush(ColorFilterOverride);
                    res.Freeze();
                    return res;
                }
            }
        }

        /// <summary>
        /// Compares the effective color, so it is also true while the override is off and the
        /// fallback is still White.
        /// </summary>
        public bool IsWhiteColorFilterOverride => ColorFilterOverride == Colors.White;

        /// <summary>
        /// Turning it on writes the remembered effect id, which starts as DEFAULT_MIX_EFFECT.
        /// </summary>
        public bool MixEffectOverridden
        {
            get => m_snapshot.MixEffectOverride != null;
            set
            {
                var newValue = value ? MixEffectOverride : null;
                var command = new EditStagesSnapshotCommand<String>(ViewResources.Edit, m_sequence.Model, StepIdsToEdit, (s => s.MixEffectOverride), newValue, (s, v) => s.MixEffectOverride = v);
                m_sequence.executeCommand(command);
            }
        }

        public string MixEffectOverride
        {
            get => m_snapshot.MixEffectOverride == null ? m_mixEffectOverride : m_snapshot.MixEffectOverride;
            set
            {
                var command = new EditStagesSnapshotCommand<String>(ViewResources.Edit, m_sequence.Model, StepIdsToEdit, (s => s.MixEffectOverride), value, (s, v) => s.MixEffectOverride = v);
                m_sequence.executeCommand(command);
            }
        }

        public string MixEffectOverrideName => findMixEffectNameById(MixEffectOverride);

        /// <summary>
        /// Looks for an effect with a matching Id among the first stage's MixEffects and returns
        /// its ToString. When no effect matches, it returns the raw id so something is still shown.
        /// </summary>
        private string findMixEffectNameById(string id)
        {
            return m_group.Stages.First()?.MixEffects.FirstOrDefault(a => a.Id == id)?.ToString() ?? id;
        }

        public bool MixEffectPositionTransformOverridden
        {
            get => m_snapshot.MixEffectPositionTransformOverride != null;
            set
            {
                // Unwraps the current effective transform to the plain enum before storing it.
                var newValue = value ? MixEffectPositionTransformOverride.Value : (PositionTransformer.ETransform?)null;
                var command = new EditStagesSnapshotCommand<PositionTransformer.ETransform?>(ViewResources.Edit, m_sequence.Model, StepIdsToEdit, (s => s.MixEffectPositionTransformOverride), newValue, (s, v) => s.MixEffectPositionTransformOverride = v);
                m_sequence.executeCommand(command);
            }
        }

        public LocalizedEnum<PositionTransformer.ETransform> MixEffectPositionTransformOverride
        {
            get => m_snapshot.MixEffectPositionTransformOverride == null ? m_mixEffectPositionTransformOverride : new LocalizedEnum<PositionTransformer.ETransform>(m_snapshot.MixEffectPositionTransformOverride.Value);
            set
            {
                // Converts the LocalizedEnum from the view back to the enum that the model stores.
                var command = new EditStagesSnapshotCommand<PositionTransformer.ETransform?>(ViewResources.Edit, m_sequence.Model, StepIdsToEdit, (s => s.MixEffectPositionTransformOverride), (PositionTransformer.ETransform)value, (s, v) => s.MixEffectPositionTransformOverride = v);
                m_sequence.executeCommand(command);
            }
        }

        public StagesSequenceViewModel Sequence => m_sequence;

        /// <summary>
        /// Raises a notification so bindings re-enumerate StageContentOverviews, which is computed
        /// anew on every read.
        /// </summary>
        public void updateMedia()
        {
            OnPropertyChanged(nameof(StageContentOverviews));
        }

        /// <summary>
        /// Built lazily with yield, one entry per item from Model.computeUsedMediaIdsAndColors, so
        /// each enumeration rebuilds thumbnails and brushes.
        /// </summary>
        public IEnumerable<StageContentOverview> StageContentOverviews
        {
            get
            {
                foreach (var id in Model.computeUsedMediaIdsAndColors(m_group.Stages))
                {
                    ImageSource thumbnail = null;
                    // An entry without a media id keeps a null thumbnail.
                    if (id.MediaId != null)
                    {
                        int mediaId = (int)id.MediaId;
                        thumbnail = ViewConstants.imageForMediaSlot(m_group.MediaManager.getSlot((int)mediaId));
                    }

                    // Transparent here means that no color filter applies.
                    Color colorFilter = Colors.Transparent;
                    if (id.ColorFilter != null)
                    {
                        colorFilter = (Color)id.ColorFilter;
                    }

                    // A missing opacity leaves 0, so the swatch width is 0. An explicit 0 is shown
                    // instead as a full black overlay: the color becomes Black and the opacity
                    // becomes 1, which gives a size of 15.
                    double opacity = 0;
                    if (id.Opacity != null)
                    {
                        opacity = (double)id.Opacity;
                        if (opacity == 0)
                        {
                            colorFilter = Colors.Black;
                            opacity = 1;
                        }
                    }

                    Brush brush;
                    // Transparent and white reuse the shared static brushes. Any other color gets
                    // its own brush, which is frozen so it can no longer be modified.
                    if (colorFilter == Colors.Transparent)
                    {
                        brush = m_transparentBrush;
                    }
                    else if (colorFilter == Colors.White)
                    {
                        brush = m_whiteBrush;
                    }
                    else
                    {
                        brush = new SolidColorBrush(colorFilter);
                        brush.Freeze();
                    }

                    yield return new StageContentOverview(thumbnail, brush, opacity);
                }
            }
        }

        public StagesSnapshot Model => m_snapshot;

        public bool IsPlaying => m_snapshot.IsPlaying;

        private void M_sequence_NameChanged(object sender, string e)
        {
            UiDispatch.CheckBeginInvokeOnUI(() => OnPropertyChanged(nameof(Name)));
        }

        /// <summary>
        /// A null value (override switched off) leaves the fallback as it was, so re-enabling
        /// restores it. A value of 2500 ms is remembered as 2.5 s. Both the flag and the value are
        /// raised because both read the same model field.
        /// </summary>
        private void M_snapshot_TransitionTimeMsOverrideChanged(object sender, int? e)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                if (e != null)
                {
                    m_transitionTimeSecondsOverride = (double)e / 1000;
                }
                OnPropertyChanged(nameof(TransitionTimeSecondsOverridden));
                OnPropertyChanged(nameof(TransitionTimeSecondsOverride));
            });
        }

        /// <summary>
        /// The brush and the white flag are raised as well, because both are derived from the
        /// effective color.
        /// </summary>
        private void M_snapshot_ColorFilterOverrideChanged(object sender, Color? e)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                if (e != null)
                {
                    m_colorFilterOverride = (Color)e;
                }
                OnPropertyChanged(nameof(ColorFilterOverridden));
                OnPropertyChanged(nameof(ColorFilterOverride));
                OnPropertyChanged(nameof(ColorFilterOverrideBrush));
                OnPropertyChanged(nameof(IsWhiteColorFilterOverride));
            });
        }

        private void M_snapshot_DurationMsChanged(object sender, int? e)
        {
            UiDispatch.CheckBeginInvokeOnUI(() => OnPropertyChanged(nameof(DurationSeconds)));
        }

        /// <summary>
        /// MixEffectOverrideName is raised too, because its display name is looked up from the id.
        /// </summary>
        private void M_snapshot_MixEffectOverrideChanged(object sender, string e)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                if (e != null)
                {
                    m_mixEffectOverride = e;
                }
                OnPropertyChanged(nameof(MixEffectOverridden));
                OnPropertyChanged(nameof(MixEffectOverrideName));
                OnPropertyChanged(nameof(MixEffectOverride));
            });
        }

        /// <summary>
        /// A non-null value is wrapped and kept as the fallback used while the override is off.
        /// </summary>
        private void M_snapshot_MixEffectPositionTransformOverrideChanged(object sender, PositionTransformer.ETransform? e)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                if (e != null)
                {
                    m_mixEffectPositionTransformOverride = (LocalizedEnum<PositionTransformer.ETransform>)e;
                }
                OnPropertyChanged(nameof(MixEffectPositionTransformOverridden));
                OnPropertyChanged(nameof(MixEffectPositionTransformOverride));
            });
        }

        private void M_snapshot_SpeedOverrideChanged(object sender, double? e)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                if (e != null)
                {
                    m_speedOverride = (double)e;
                }
                OnPropertyChanged(nameof(SpeedOverridden));
                OnPropertyChanged(nameof(SpeedOverride));
            });
        }

        /// <summary>
        /// Converts the fraction back to percent (0.25 becomes 25) and also refreshes the stage
        /// content overviews.
        /// </summary>
        private void M_snapshot_OpacityOverrideChanged(object sender, double? e)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                if (e != null)
                {
                    m_opacityOverride = (double)e * 100;
                }
                OnPropertyChanged(nameof(OpacityOverridden));
                OnPropertyChanged(nameof(OpacityOverride));
                OnPropertyChanged(nameof(StageContentOverviews));
            });
        }

        private void M_snapshot_IsPlayingChanged(object sender, bool e)
        {
            UiDispatch.CheckBeginInvokeOnUI(() => OnPropertyChanged(nameof(IsPlaying)));
        }

        /// <summary>
        /// Must remove exactly the handlers the constructor added. Otherwise the snapshot keeps
        /// delegates to this object and would still call these handlers after the view model is
        /// discarded.
        /// </summary>
        public void Dispose()
        {
            m_snapshot.NameChanged -= M_sequence_NameChanged;
            m_snapshot.OpacityOverrideChanged -= M_snapshot_OpacityOverrideChanged;
            m_snapshot.SpeedOverrideChanged -= M_snapshot_SpeedOverrideChanged;
            m_snapshot.MixEffectOverrideChanged -= M_snapshot_MixEffectOverrideChanged;
            m_snapshot.DurationMsChanged -= M_snapshot_DurationMsChanged;
            m_snapshot.ColorFilterOverrideChanged -= M_snapshot_ColorFilterOverrideChanged;
            m_snapshot.MixEffectPositionTransformOverrideChanged -= M_snapshot_MixEffectPositionTransformOverrideChanged;
            m_snapshot.TransitionTimeMsOverrideChanged -= M_snapshot_TransitionTimeMsOverrideChanged;
            m_snapshot.IsPlayingChanged -= M_snapshot_IsPlayingChanged;
        }

        /// <summary>
        /// When this row is selected, edits apply to every step in m_sequence.SelectedStepIds, for
        /// example ids 2, 5 and 7 together. Otherwise they apply to this step's id alone.
        /// </summary>
        private IEnumerable<int> StepIdsToEdit => IsSelected ? m_sequence.SelectedStepIds : [_id];
    }
}
