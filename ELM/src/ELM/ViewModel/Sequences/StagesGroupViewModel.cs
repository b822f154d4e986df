/*
 * Wraps a StagesGroup model for data binding: it builds one StagesSequenceViewModel per model
 * sequence and a performer view model, and it owns a CommandKeeper whose undo and redo state it
 * re-raises as property changes. Model events for name and stage changes, and step changes from
 * the sequences, are routed through UiDispatch and become PropertyChanged notifications for the
 * derived counters. Status text is composed on demand from the model performer's state.
 * takeSnapshot flattens layered stages into composite media, records and reports them, then hands
 * the snapshot itself to the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELM.Command;
using ELM.Model.Media;
using ELM.Model.Sequences;
using ELM.Model.Threading;
using ELM.View;
using ELM.ViewModel.Stage;
using Newtonsoft.Json;

namespace ELM.ViewModel.Sequences
{
    public class StagesGroupViewModel : ObservableObject
    {
        private StagesGroup m_group;
        private readonly View.IMainView m_mainView;

        private StagesGroupPerformerViewModel m_performer;


        /// <summary>
        /// The field initializer for m_commandKeeper runs before this body, so the keeper already
        /// exists when it is passed to each sequence view model and when its events are subscribed
        /// below.
        /// </summary>
        public StagesGroupViewModel(StagesGroup stagesGroup, View.IMainView mainView)
        {
            m_group = stagesGroup;
            m_mainView = mainView;

            m_group.NameChanged += M_stagesGroup_NameChanged;
            m_group.StagesChanged += M_group_StagesChanged;

            // set up sequence view models
            var sequences = new List<StagesSequenceViewModel>();
            foreach (var sequence in m_group.StagesSequences.Sequences)
            {
                var sequenceViewModel = new StagesSequenceViewModel(this, sequence, m_commandKeeper, mainView);
                sequenceViewModel.StepsChanged += SequenceViewModel_StepsChanged;
                sequences.Add(sequenceViewModel);
            }
            // Sequences is assigned only here, so the aggregate counters below always read this
            // fixed list.
            Sequences = sequences;

            // set up group player
            m_performer = new StagesGroupPerformerViewModel(this, mainView);

            // Transmit subordinate changes of can-Undo etc further
            m_commandKeeper.CanRedoChange += m_commandKeeper_CanRedoChange;
            m_commandKeeper.CanUndoChange += m_commandKeeper_CanUndoChange;
        }
        
        public StagesGroupPerformerViewModel Performer
        {
            get { return m_performer; }
        }
        /// <summary>
        /// Forwards the media refresh to each sequence view model in list order.
        /// </summary>
        public void updateMedia()
        {
            foreach(var stagesSequenseVM in Sequences)
            {
                stagesSequenseVM.updateMedia();
            }
        }
        /// <summary>
        /// A step change in any sequence can change both aggregates, so both are raised together
        /// through the UI dispatch helper.
        /// </summary>
        private void SequenceViewModel_StepsChanged(object? sender, EventArgs a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged("NbSteps");
                OnPropertyChanged("NbNonEmptySequences");
            });
        }

        /// <summary>
        /// NbStagesStr, NbStages and HasStages all derive from the model's stage list, so a stage
        /// change notifies all three.
        /// </summary>
        private void M_group_StagesChanged(object? sender, IReadOnlyList<ELM.Model.Stage> e)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged("NbStagesStr");
                OnPropertyChanged("NbStages");
                OnPropertyChanged("HasStages");
            });
        }

        public StagesGroup Model => m_group;


        private void M_stagesGroup_NameChanged(object? sender, string e)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged("Name");
            });
        }

        /// <summary>
        /// The setter only writes to the model; the Name notification comes back through the
        /// model's NameChanged event and M_stagesGroup_NameChanged.
        /// </summary>
        public string Name
        {
            get { return m_group.Name; }
            set
            {
                m_group.Name = value;
            }
        }

        /// <summary>
        /// Holds the last status text that was announced, so refreshStatus raises PropertyChanged
        /// only when the composed text actually differs.
        /// </summary>
        private string m_oldStatus = "";
        public void refreshStatus()
        {
            string newStatus = Status;
            if (newStatus != m_oldStatus)
            {
                m_oldStatus = newStatus;
                OnPropertyChanged("Status");
            }
        }
        /// <summary>
        /// Appends one segment per active condition, each ending with STATUS_COMMA. Sequence and
        /// step numbers are shown 1-based: with seq.Id 0, CurStepId 2 and 5 steps, the text shows
        /// sequence 1 and frame 3/5.
        /// </summary>
        public string Status
        {
            get
            {
                string status = "";
                var performer = m_group.Performer;
                var sequencePlayer = performer.SequencePlayer;
                var seq = sequencePlayer.Sequence;
                if (performer.IsActive)
                    status += Localizer.T("PERFORMER_LOCAL_CONTROL", "Локальное управление") + ViewConstants.STATUS_COMMA;
                if (performer.IsRemotelyControlled)
                    status += Localizer.T("PERFORMER_REMOTE_CONTROL", "Внешнее управление") + ViewConstants.STATUS_COMMA;

                if (performer.SequenceScheduler.IsActive)
                {
                    // The scheduler segment is added only when the scheduler's current sequence is
                    // the same sequence the player holds.
                    if (performer.SequenceScheduler.CurSequence == seq && seq != null)
                        status += Localizer.T("PLAYBACK_SCHEDULER_RUNNING", "Автозапуск воспроизведения") + ViewConstants.STATUS_COMMA;
                }
                if (sequencePlayer.IsPlaying && seq != null)
                    status += $"Секвенция: {seq.Id + 1}{ViewConstants.STATUS_COMMA}{seq.Name}{ViewConstants.STATUS_COMMA}Кадр: {sequencePlayer.CurStepId + 1}/{seq.Steps.Count}{ViewConstants.STATUS_COMMA}";
                // If no condition added a segment, the idle message is used, so this getter does
                // not return an empty status built by the checks above.
                if (status == "")
                    status = Localizer.T("PLAYBACK_IDLE", "Ожидаем запуска воспроизведения...");
                return status;
            }
        }
        public string NbStagesStr
        {
            get
            {
                return Model.Stages.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
            }
        }
        public int NbStages { get { return m_group.Stages.Count; } }
        public bool HasStages { get { return Model.Stages.Any(); } }
        public int NbNonEmptySequences
        {
            get
            {
                return Sequences.Count(a => a.IsNotEmpty);
            }
        }
        
        public int NbSteps
        { 
            get
            {
                
                // Sums steps over non-empty sequences only, the same set counted by
                // NbNonEmptySequences.
                return (from a in Sequences where (a.IsNotEmpty) select a.NbSteps).Sum();
            }
        }
        
        public string NbSelectedStagesFilterStr
        {
            get
            {
                // With no stages selected, the label is an empty string rather than a zero count.
                if (!m_stagesFilter.Any())
                    return "";
                return ViewConstants.pluralizeAndPrepend("Выбрано ", m_stagesFilter.Count);
            }
        }

        private IReadOnlyList<ELM.Model.Stage> m_stagesFilter = Array.Empty<ELM.Model.Stage>();
        /// <summary>
        /// Replacing the filter raises the label property, because NbSelectedStagesFilterStr is
        /// derived from it.
        /// </summary>
        public IReadOnlyList<ELM.Model.Stage> StagesFilter
        {
            get => m_stagesFilter;
            set
            {
                m_stagesFilter = value;
                OnPropertyChanged(nameof(NbSelectedStagesFilterStr));
            }
        }
        /// <summary>
        /// Stage and composite pairs produced by the most recent takeSnapshot. The list is cleared
        /// at the start of each call and exposed read-only through LastBaked.
        /// </summary>
        private readonly List<(ELM.Model.Stage stage, MediaSlot bakedMedia)> m_lastBaked = new List<(ELM.Model.Stage stage, MediaSlot bakedMedia)>();

        public CommandKeeper CommandKeeper { get { return m_commandKeeper; } }
        private CommandKeeper m_commandKeeper = new CommandKeeper();

        /// <summary>
        /// Uses every group stage when useAllGroupStages is set or no filter is selected; otherwise
        /// it uses only the filter. For example, with two filtered stages and the flag false, only
        /// those two are baked and snapshotted.
        /// </summary>
        public StagesSnapshot takeSnapshot(bool useAllGroupStages, bool storeMediaParams)
        {
            // Which stages are in the snapshot
            var stages = useAllGroupStages || !StagesFilter.Any() ? Model.Stages : StagesFilter;

            // Bake and store the multi-layer stages
            m_lastBaked.Clear();
            List<string>? bakedNames = null;
            var evalLock = m_mainView?.Console?.EvaluateLock;
            foreach (var stage in stages)
            {
                // Stages without extra layers need no flattening and are not baked.
                if (!stage.HasExtraLayers) continue;

                // Finds the stage's view model by reference identity to get its output preview; a
                // null anywhere in the chain leaves no anchor.
                var wideFrame = m_mainView?.StagesViewModel?.Stages
                    ?.FirstOrDefault(vm => ReferenceEquals(vm.Model, stage))
                    ?.OutputPreviewBitmap;

                BitmapSource? anchor = null;
                if (wideFrame != null)
                {
                    try
                    {
                        // A frozen clone is immutable and can be read from any thread. If cloning
                        // or freezing throws, flattening proceeds without an anchor.
                        anchor = (BitmapSource)wideFrame.Clone();
                        anchor.Freeze();
                    }
                    catch { anchor = null; }
                }

                MediaSlot? baked;
                // When the console exposes EvaluateLock, flattening runs while holding it, so it
                // cannot overlap other code holding the same lock.
                if (evalLock != null)
                {
                    lock (evalLock)
                        baked = stage.flattenLayersToComposite(Model.MediaManager, anchor);
                }
                else
                {
                    baked = stage.flattenLayersToComposite(Model.MediaManager, anchor);
                }

                // A null result means nothing was baked, so the stage is neither recorded nor
                // reported.
                if (baked != null)
                {
                    (bakedNames ??= new List<string>()).Add(stage.Name);
                    m_lastBaked.Add((stage, baked));
                }
            }

            // A single info message lists every baked stage name, and it is sent only when at
            // least one stage was baked.
            if (bakedNames != null)
                m_mainView?.EventHandler?.onInfo(ViewConstants.SUGGEST_TITLE_CAPTURE_LAYERS, ViewConstants.SUGGEST_MSG_CAPTURED_LAYERS_PREFIX + string.Join(ViewConstants.SUGGEST_LIST_SEP, bakedNames) + ViewConstants.SUGGEST_MSG_CAPTURED_LAYERS_SUFFIX);


            // The model snapshot uses the same stage list chosen above.
            return m_group.takeSnapshot(stages, storeMediaParams);
        }


        public IReadOnlyList<StagesSequenceViewModel> Sequences {get; private set;}

        public event System.EventHandler<Command.Command>? BeforeCommandExecuted;
        public event System.EventHandler<Command.Command>? CommandExecuted;
        /// <summary>
        /// Listeners see BeforeCommandExecuted, then the keeper runs the command, then
        /// CommandExecuted; if execute throws, CommandExecuted is not raised.
        /// </summary>
        public void executeCommand(Command.Command command)
        {
            BeforeCommandExecuted?.Invoke(this, command);
            m_commandKeeper.execute(command);
            CommandExecuted?.Invoke(this, command);
        }

        /// <summary>
        /// Undo and redo go straight to the keeper and return the command it yields, so callers can
        /// react to what was reverted or reapplied.
        /// </summary>
        public Command.Command? undo()
        {
            return m_commandKeeper.undo();
        }
        public Command.Command? redo()
        {
            return m_commandKeeper.redo();
        }
        public bool CanUndo => m_commandKeeper.CanUndo;
        public bool CanRedo => m_commandKeeper.CanRedo;


        /// <summary>
        /// These handlers relay the keeper's CanUndo and CanRedo changes so that bindings on this
        /// view model update.
        /// </summary>
        private void m_commandKeeper_CanUndoChange()
        {
            OnPropertyChanged("CanUndo");
        }

        private void m_commandKeeper_CanRedoChange()
        {
            OnPropertyChanged("CanRedo");
        }

        /// <summary>
        /// Equals the number of sequence view models built in the constructor.
        /// </summary>
        public int MaxSequenceUserId => Sequences.Count;

        public IReadOnlyList<(ELM.Model.Stage stage, MediaSlot bakedMedia)> LastBaked => m_lastBaked;
    }
}
