/*
 * Mirrors a StagesSequence model for WPF binding by keeping Steps, one StagesSnapshotViewModel per
 * model step in the same order, and by raising property notifications when the model reports
 * changes. Each model event handler does its work inside UiDispatch.CheckBeginInvokeOnUI before
 * touching Steps or notifying. Single add, update, move and delete notices are patched into Steps
 * in place, and any other notice rebuilds the whole list. After every change the step ids are
 * renumbered and up to four thumbnails are recomputed from the media the steps use. Renaming runs
 * as a command through the command keeper, while the Color setter writes the model directly.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Command;
using ELM.Command.Stage;
using ELM.Model.Sequences;
using static ELM.Model.Stage;
using ELM.Model.Threading;
using ELM.View;
using ELM.ViewModel.Scheduler;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ELM.ViewModel.Sequences
{
    public partial class StagesSequenceViewModel : ObservableObject
    {
        private CommandKeeper m_commandKeeper;
        private StagesGroupViewModel m_group;
        private StagesSequence m_sequence;
        private ScheduleTriggerViewModel m_scheduleTriggerViewModel;

        [ObservableProperty]
        private bool _isSelected;

        /// <summary>
        /// Position i holds the view model whose Id is i, and this order is the same as Model.Steps
        /// so event step ids index it directly.
        /// </summary>
        public FastObservableCollection<StagesSnapshotViewModel> Steps { get; } = new FastObservableCollection<StagesSnapshotViewModel>();

        /// <summary>
        /// Starts empty so every Thumb getter returns null until updateThumbnails first runs.
        /// </summary>
        private IReadOnlyList<ImageSource> m_thumbnails = [];

        public StagesSequenceViewModel(StagesGroupViewModel group, StagesSequence sequence, CommandKeeper commandKeeper, IMainView mainView)
        {
            m_group = group;
            m_sequence = sequence;
            m_commandKeeper = commandKeeper;

            // Runs after m_sequence and m_group are assigned, because updateSteps reads Model and
            // m_group.Model.
            updateSteps();
            m_scheduleTriggerViewModel = new ScheduleTriggerViewModel(sequence.ScheduleTrigger, mainView);

            m_sequence.NameChanged += M_sequence_NameChanged;
            m_sequence.ColorChanged += M_sequence_ColorChanged;
            m_sequence.StepsChanged += M_sequence_StepsChanged;
            m_sequence.IsPlayingChanged += M_sequence_IsPlayingChanged;
            m_sequence.PlayingStepChanged += M_sequence_PlayingStepChanged;
            m_sequence.ScheduleTrigger.IsEnabledChanged += ScheduleTrigger_IsEnabledChanged;
        }

        private void M_sequence_StepsChanged(object? sender, StagesSequence.StepsChangedInfo info)
        {
            // The switch, the notifications and StepsChanged all run in the same dispatched
            // delegate, so listeners see Steps already patched.
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                switch (info.Action)
                {
                    case StagesSequence.StepsChangedInfo.EAction.added:
                        {
                            // Items after the insert point shift up by one, e.g. inserting at 1
                            // into ids 0,1,2 moves the old 1 and 2 to positions 2 and 3, and
                            // updateStepsIds then sets their Ids to match.
                            StagesSnapshotViewModel item = new StagesSnapshotViewModel(m_group.Model, this, info.Step, info.StepId);
                            Steps.Insert(info.StepId, item);
                            updateStepsIds();
                        }
                        break;
                    case StagesSequence.StepsChangedInfo.EAction.updated:
                        {
                            // The old view model is disposed and replaced rather than changed in
                            // place.
                            StagesSnapshotViewModel item = new StagesSnapshotViewModel(m_group.Model, this, info.Step, info.StepId);
                            Steps[info.StepId].Dispose();
                            Steps.RemoveAt(info.StepId);
                            Steps.Insert(info.StepId, item);
                            updateStepsIds();
                        }
                        break;
                    case StagesSequence.StepsChangedInfo.EAction.moved:
                        {
                            // Moving changes the index of every item between the two positions, so
                            // ids are renumbered.
                            Steps.Move(info.OldStepId, info.StepId);
                            updateStepsIds();
                        }
                        break;
                    case StagesSequence.StepsChangedInfo.EAction.deleted:
                        {
                            // The item is disposed before removal because nothing else holds it
                            // afterwards.
                            Steps[info.StepId].Dispose();
                            Steps.RemoveAt(info.StepId);
                            updateStepsIds();
                        }
                        break;
                    default:
                        // Any other action rebuilds the whole list from the model; updateSteps
                        // also refreshes the thumbnails.
                        updateSteps();
                        break;
                }

                // Raised after every action, since adding and deleting change the count that
                // NbSteps, NbStepsStr, IsEmpty and IsNotEmpty derive from.
                OnPropertyChanged(nameof(Steps));
                OnPropertyChanged(nameof(NbSteps));
                OnPropertyChanged(nameof(NbStepsStr));
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(IsNotEmpty));
                
                StepsChanged?.Invoke(this, EventArgs.Empty);
            });
        }

        void updateSteps()
        {
            // Notifications are suspended while the list is cleared and refilled, and sent again
            // by NotifyChanges once it is complete.
            Steps.SuspendCollectionChangeNotification();

            // Old items are disposed before Clear drops them.
            foreach(var step in Steps)
            {
                step.Dispose();
            }
            Steps.Clear();

            // Ids start at 0 and follow the model's order, so they agree with the step ids in
            // later StepsChanged notices.
            int snapshotid = 0;
            foreach (var snapshot in Model.Steps)
            {
                var viewmodel = new StagesSnapshotViewModel(m_group.Model, this, snapshot, snapshotid);
                Steps.Add(viewmodel);
                snapshotid++;
            }

            Steps.NotifyChanges();

            updateThumbnails();
        }

        /// <summary>
        /// Walks the view list and sets each step's Id to its index in Steps.
        /// </summary>
        void updateStepsIds()
        {
            // Keeping Id equal to the index matters because SelectedStepIds reports these Ids.
            int snapshotid = 0;
            foreach (var step in Steps)
            {
                step.Id = snapshotid;
                snapshotid++;
            }

            updateThumbnails();
        }

        public ImageSource? Thumb1
        {
            // Each Thumb getter returns null when fewer thumbnails exist, e.g. with two thumbnails
            // Thumb3 and Thumb4 are null and their Has flags are false.
            get => m_thumbnails.Count > 0 ? m_thumbnails[0] : null;
        }

        public bool HasThumb1 => Thumb1 != null;

        public ImageSource? Thumb2
        {
            get => m_thumbnails.Count > 1 ? m_thumbnails[1] : null;
        }

        public bool HasThumb2 => Thumb2 != null;

        public ImageSource? Thumb3
        {
            get => m_thumbnails.Count > 2 ? m_thumbnails[2] : null;
        }

        public bool HasThumb3 => Thumb3 != null;

        public ImageSource? Thumb4
        {
            get => m_thumbnails.Count > 3 ? m_thumbnails[3] : null;
        }

        public bool HasThumb4 => Thumb4 != null;

        void updateThumbnails()
        {
            // Only media with an id shown at an opacity above zero count, and steps that share a
            // media id add only one thumbnail.
            var usedSnapshots = Steps.SelectMany((a) => a.Model.computeUsedMediaIdsAndColors(m_group.Model.Stages))
                                     .Where((used) => used.MediaId != null && used.Opacity != null && used.Opacity > 0)
                                     .GroupBy((used) => used.MediaId)
                                     .Take(4);

            // The first entry of each group supplies the media id, whose slot is turned into an
            // image; ToArray runs the query once so the getters don't rerun it. Example: used
            // media 5, 5, 7 with opacity above zero give groups 5 and 7, so two thumbnails.
            m_thumbnails = usedSnapshots.Select((used) => ViewConstants.imageForMediaSlot(m_group.Model.MediaManager.getSlot(used.First().MediaId!.Value))).ToArray();

            OnPropertyChanged(nameof(Thumb1));
            OnPropertyChanged(nameof(HasThumb1));
            OnPropertyChanged(nameof(Thumb2));
            OnPropertyChanged(nameof(HasThumb2));
            OnPropertyChanged(nameof(Thumb3));
            OnPropertyChanged(nameof(HasThumb3));
            OnPropertyChanged(nameof(Thumb4));
            OnPropertyChanged(nameof(HasThumb4));

            OnPropertyChanged("ThumbsNotSelected");
        }

        private void M_sequence_NameChanged(object? sender, string e)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(Name));
            });
        }

        private void M_sequence_ColorChanged(object? sender, Color? e)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                // All four color-derived properties depend on the model's nullable color, so each
                // is raised.
                OnPropertyChanged(nameof(Color));
                OnPropertyChanged(nameof(ColorBrush));
                OnPropertyChanged(nameof(ColorBrushOrDefault));
                OnPropertyChanged(nameof(IsColorEmpty));
            });
        }

        public string IdStr => ViewConstants.formatMediaIdStr(m_sequence.Id);

        public string Name
        {
            get => m_sequence.Name;
            set
            {
                // The getter reads the model; the Name notification comes from the model's
                // NameChanged event, not from this setter.
                EditStagesSequenceNameCommand cmd = new EditStagesSequenceNameCommand(Model, value);
                m_commandKeeper.execute(cmd);
            }
        }

        public SolidColorBrush ColorBrush
        {
            get
            {
                // A new frozen brush is built on each read; frozen WPF brushes cannot be modified
                // and can be used from other threads.
                var color = new SolidColorBrush(Color);
                color.Freeze();
                return color;
            }
        }

        public Brush? ColorBrushOrDefault
        {
            get
            {
                if (m_sequence.Color != null)
                {
                    return ColorBrush;
                }

                // With no color set, a brush is looked up in application resources; FindResource
                // throws if the key is missing, and as Brush yields null if the resource is not a
                // brush.
                return Application.Current.FindResource("SemiTransparentWhite") as Brush;
            }
        }

        public bool IsColorEmpty => m_sequence.Color == null;

        public Color Color
        {
            // Transparent stands for no color: null reads back as Transparent and setting
            // Transparent stores null, so a transparent color cannot be stored as such.
            get => m_sequence.Color ?? Colors.Transparent;
            set => m_sequence.Color = value != Colors.Transparent ? value : null;
        }

        public bool IsPlaying => m_sequence.IsPlaying;

        public string TriggerStr
        {
            get
            {
                // Both parts can appear together; with the schedule off and nothing playing the
                // result is empty.
                string str = "";
                if (ScheduleTrigger.IsEnabled)
                {
                    str = Localizer.T("misc.","schedule") + "; ";
                }
                if (m_sequence.IsPlaying)
                {
                    // PlayingStepId is zero-based, so step 0 shows as 1.
                    str += $"{ELM.Lang.l.StagesSequence__PlayingStep}{m_sequence.PlayingStepId + 1}";
                }
                return str;
            }
        }

        public string PlayStatusStr
        {
            get
            {
                if (m_sequence.IsPlaying)
                {
                    // E.g. PlayingStepId 2 in a five-step sequence shows as 3/5.
                    return $"{ELM.Lang.l.stepsequence__Playingstep__}{m_sequence.PlayingStepId + 1}/{NbSteps}";
                }
                return String.Empty;
            }
        }

        private void M_sequence_IsPlayingChanged(object? sender, bool e)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(IsPlaying));
                OnPropertyChanged(nameof(TriggerStr));
                OnPropertyChanged(nameof(PlayStatusStr));
            });
        }

        private void M_sequence_PlayingStepChanged(object? sender, int e)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(TriggerStr));
                OnPropertyChanged(nameof(PlayStatusStr));
            });
        }

        public ScheduleTriggerViewModel ScheduleTrigger => m_scheduleTriggerViewModel;

        private void ScheduleTrigger_IsEnabledChanged(object? sender, bool e)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                // Only TriggerStr depends on whether the schedule trigger is enabled.
                OnPropertyChanged(nameof(TriggerStr));
            });
        }

        public StagesSequence Model => m_sequence;

        /// <summary>
        /// Counts the model's steps, not Steps, so it can run ahead of the view list until the
        /// dispatched handler has run.
        /// </summary>
        public int NbSteps => m_sequence.Steps.Count;
        public string NbStepsStr
        {
            get
            {
                // Zero or fewer steps give an empty string instead of a pluralized count.
                if (NbSteps <= 0) return "";

                return ViewConstants.pluralizeAndPrepend($"{ELM.Lang.l.misc__steps}", NbSteps);
            }
        }
        public bool IsEmpty => NbSteps == 0;
        public bool IsNotEmpty => !IsEmpty;

        /// <summary>
        /// Thumbnails are rebuilt here and each step is told to refresh its own media as well.
        /// </summary>
        public void updateMedia()
        {
            updateThumbnails();

            foreach (var step in this.Steps)
            {
                step.updateMedia();
            }
        }

        public void executeCommand(Command.Command command)
        {
            // Commands are passed to the group rather than to m_commandKeeper directly.
            m_group.executeCommand(command);
        }

        /// <summary>
        /// Both selections are lazy and re-read IsSelected each time they are enumerated.
        /// </summary>
        public IEnumerable<int> SelectedStepIds => Steps.Where((a) => a.IsSelected).Select((a) => a.Id);
        public IEnumerable<StagesSnapshotViewModel> SelectedSteps => Steps.Where((a) => a.IsSelected);

        public void moveStepAfter(StagesSnapshotViewModel step, StagesSnapshotViewModel? target)
        {
            // Only the model is changed here; Steps follows when the model raises its moved
            // notice. A null target is passed on as null.
            Model.moveStepAfter(step.Model, target?.Model);
        }

        public event EventHandler? StepsChanged;
    }
}
