/*
 * Drives a step recorder for one stages group: it keeps a current sequence and step as 1-based
 * ids, applies the chosen step to the live stages, and records, edits, pastes, swaps and reorders
 * steps as undoable commands. Choosing a group or showing the recorder detaches the handlers from
 * the previous group, attaches them to the new one, and moves to step 1 of the performer's
 * selected sequence. Every edit goes through executeEditSequenceCommand, which hands a command to
 * the group; the group's CommandExecuted event then re-applies the current step when the command
 * touched it. In blind mode the recorder does not apply steps to the stages, does not drive the
 * player, and shows every stage. Clipboard copy and paste store sequences and steps as XML strings
 * under custom formats.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Command.Stage;
using ELM.Command;
using ELM.Model.Sequences;
using ELM.Model.Threading;
using ELM.Model;
using ELM.View.Media;
using ELM.View;
using System.Linq;
using System.Windows;

namespace ELM.ViewModel.Sequences
{
    public partial class SequencesRecorderViewModel : ObservableObject
    {
        private bool m_isRecorderVisible;
        private StagesGroupViewModel m_group;
        private bool m_blindMode;

        public bool IsSequenceGridVisible { get; set; } = true;

        /// <summary>
        /// Raised by updateSequenceAndStepFromModel with the new 1-based sequence id.
        /// </summary>
        public event EventHandler<int> CurSequenceIdChanged;
        private bool m_isFilterIncludeAllStages = true;
        [ObservableProperty]
        private bool _isFilterIncludeMediaParams = true;
        /// <summary>
        /// Both ids are 1-based: sequence id 3 means Group.Sequences[2] and the performer's model
        /// index 2. A sequence id of 0 makes CurSequence null.
        /// </summary>
        private int m_curSequenceId = 1;
        private int m_curStepId = 1;
        private bool m_isPlayingSequence;
        /// <summary>
        /// Scheduler state captured when the recorder is shown. It is put back when the recorder is
        /// hidden and when blind mode is switched on.
        /// </summary>
        private bool m_wasSchedulerActive = true;
        private bool m_showStepsTransitions = true;
        /// <summary>
        /// Both clipboard payloads are XML strings. Sequences and steps use separate formats, so
        /// one kind of data cannot be pasted as the other.
        /// </summary>
        private const string SEQUENCE_CLIPBOARD_FORMAT = "LJLM_SEQUENCE_CLIPBOARD_FORMAT";
        private const string STEP_CLIPBOARD_FORMAT = "LJLM_STEP_CLIPBOARD_FORMAT";

        /// <summary>
        /// Carries the step id given to afterStepHasBeenModified, and is not raised for -1.
        /// </summary>
        public event EventHandler<int> MakeSureStepIsVisibleRequested;
        /// <summary>
        /// Set only while undo or redo runs, so that restoreSequence applies steps without
        /// transitions.
        /// </summary>
        private bool m_isExecutingUndoRedo;

        [ObservableProperty]
        private bool _isInFindMediaMode;
        [ObservableProperty]
        private bool _isFindMediaModeEmpty;
        private IMainView m_mainView;
        private SequenceManagerViewModel m_sequenceManagerViewModel;
        /// <summary>
        /// The first group is picked at once, and its handlers are attached through the Group
        /// setter even while the recorder is hidden.
        /// </summary>
        public SequencesRecorderViewModel(SequenceManagerViewModel sequenceManagerViewModel, IMainView mainView)
        {
            m_sequenceManagerViewModel = sequenceManagerViewModel;
            m_mainView = mainView;
            if (Groups.Any())
            {
                Group = Groups.First();
            }
            m_sequenceManagerViewModel.GroupsChanged += M_sequenceManagerViewModel_GroupsChanged;
        }

        /// <summary>
        /// Drops the selection when its group is no longer in the collection. A new first group is
        /// picked only while the recorder is visible.
        /// </summary>
        private void M_sequenceManagerViewModel_GroupsChanged(object sender, EventArgs a)
        {
            if (Group != null)
            {
                if (!Groups.Contains(Group))
                {
                    Group = null;
                }
            }
            if (IsRecorderVisible && Group == null && Groups.Any())
            {
                Group = Groups.First();
            }
        }

        public SequenceManagerViewModel SequenceManagerViewModel
        {
            get { return m_sequenceManagerViewModel; }
        }

        public IMainView MainView
        {
            get { return m_mainView; }
        }

        public bool IsRecorderVisible
        {
            get => m_isRecorderVisible;
            // Handlers are detached first because both branches may attach them again, and
            // attaching twice would run each handler twice.
            set
            {
                if (m_isRecorderVisible == value)
                {
                    return;
                }
                unsubscribeGroupEvents();
                m_isRecorderVisible = value;
                if (m_isRecorderVisible)
                {
                    // Captured before anything below changes the scheduler, so hiding the recorder
                    // can restore it.
                    m_wasSchedulerActive = m_mainView.Console.SequenceManager.IsSchedulerActive;
                    // If any group's performer is active, the recorder opens in blind mode so the
                    // live stages are not changed.
                    if (m_sequenceManagerViewModel.Groups.Any(a => a.Performer.IsActive))
                    {
                        BlindMode = true;
                    }
                    if (!BlindMode)
                    {
                        m_mainView.Console.SequenceManager.IsSchedulerActive = false;
                    }
                    if (Group == null)
                    {
                        if (Groups.Any())
                        {
                            // The Group setter already attaches the handlers and refreshes, so
                            // returning avoids attaching them a second time.
                            Group = Groups.First();
                            return;
                        }
                    }
                    subscribeGroupEventsAndUpdate();
                }
                else
                {
                    // On hide, the stages view shows all stages again, playback started by the
                    // recorder stops, and the scheduler goes back to its state from before the
                    // recorder was shown. A scheduler that is already active is left on.
                    m_mainView.StagesViewModel.clearTemporaryVisibleFilter();
                    IsPlayingSequence = false;

                    // Restore previous sequence manager mode
                    if (!m_mainView.Console.SequenceManager.IsSchedulerActive)
                    {
                        m_mainView.Console.SequenceManager.IsSchedulerActive = m_wasSchedulerActive;
                    }
                }
            }
        }

        public bool IsFilterIncludeAllStages
        {
            get => m_isFilterIncludeAllStages;
            // Turning the flag on clears the group's stage filter. Turning it off keeps whatever
            // filter the group already has.
            set
            {
                m_isFilterIncludeAllStages = value;
                if (m_isFilterIncludeAllStages)
                {
                    Group.StagesFilter = Array.Empty<Model.Stage>();
                }
                updateVisibleStages();
                OnPropertyChanged(nameof(IsFilterIncludeAllStages));
            }
        }


        public ObservableCollection<StagesGroupViewModel> Groups
        {
            get => m_sequenceManagerViewModel.Groups;
        }

        public StagesGroupViewModel Group
        {
            get => m_group;
            // Detaching before m_group changes makes sure the old group's handlers are removed
            // from the old group.
            set
            {
                if (m_group == value)
                {
                    return;
                }
                unsubscribeGroupEvents();
                m_group = value;
                if (m_group != null)
                {
                    // An empty stage filter on the group means all stages are recorded.
                    m_isFilterIncludeAllStages = !m_group.StagesFilter.Any();
                }

                OnPropertyChanged(nameof(Group));
                OnPropertyChanged(nameof(CurSequence));
                OnPropertyChanged(nameof(CurStep));
                OnPropertyChanged(nameof(CurSequenceId));
                subscribeGroupEventsAndUpdate();
            }
        }

        /// <summary>
        /// Searches in sequence order and then step order for the next step that uses any of the
        /// media, and wraps to the start when nothing follows. The 1-based ids are converted to
        /// 0-based model ids first. Example: the current position is sequence 2 step 3, which is
        /// (1,2). A match at (1,5) is chosen. If the only match is (0,4), the second pass wraps to
        /// it. The second pass skips the current step itself.
        /// </summary>
        public void selectNextStepUsingMedia(IReadOnlyCollection<int> mediaIds)
        {
            var curStep = CurStepId - 1;
            var curSequence = CurSequenceId - 1;
            var steps = findStepsUsingMedia(mediaIds);
            var newStep = steps.FirstOrDefault(a => a.Sequence.Model.Id > curSequence || (a.Sequence.Model.Id == curSequence && a.Id > curStep));
            if (newStep == null)
            {
                newStep = steps.FirstOrDefault(a => a.Sequence.Model.Id != curSequence || ( a.Sequence.Model.Id == curSequence && a.Id < curStep));
            }
            if (newStep != null)
            {
                CurSequenceId = newStep.Sequence.Model.Id + 1;
                CurStepId = newStep.Id + 1;
            }
        }

        /// <summary>
        /// The result lists group sequences in order and each sequence's steps in order;
        /// selectNextStepUsingMedia relies on that order. It is empty when no group is chosen or
        /// when mediaIds is empty.
        /// </summary>
        public IReadOnlyCollection<StagesSnapshotViewModel> findStepsUsingMedia(IReadOnlyCollection<int> mediaIds)
        {
            var group = Group;
            if (group == null)
            {
                return Array.Empty<StagesSnapshotViewModel>();
            }
            return group.Sequences.SelectMany(a => a.Steps.Where(step => mediaIds.Any(id => step.Model.usesMediaId(id)))).ToArray();
        }
        

        public bool BlindMode
        {
            get => m_blindMode;
            // In blind mode the player always runs transitions and the scheduler returns to its
            // captured state. Leaving blind mode makes transitions follow ShowStepsTransitions and
            // turns the scheduler off, so scheduled sequences do not change the stages while steps
            // are recorded.
            set
            {
                if (m_blindMode == value)
                {
                    return;
                }
                m_blindMode = value;
                if (m_blindMode)
                {
                    if (Group != null)
                    {
                        Group.Model.Performer.SequencePlayer.ExecuteTransitions = true;
                    }
                    m_mainView.Console.SequenceManager.IsSchedulerActive = m_wasSchedulerActive;
                }
                else
                {
                    if (Group != null)
                    {
                        Group.Model.Performer.SequencePlayer.ExecuteTransitions = ShowStepsTransitions;
                    }
                    m_mainView.Console.SequenceManager.IsSchedulerActive = false;
                }
                updateVisibleStages();

                OnPropertyChanged(nameof(BlindMode));
                OnPropertyChanged(nameof(NotBlindMode));
            }
        }

        public bool NotBlindMode
        {
            get => !BlindMode;
        }

        /// <summary>
        /// After attaching the handlers, it moves to step 1 of the performer's selected sequence,
        /// or to sequence 1 when none is selected (null gives 0, plus 1).
        /// </summary>
        private void subscribeGroupEventsAndUpdate()
        {
            if (m_group != null)
            {
                m_group.Model.StagesChanged += Model_StagesChanged;
                m_group.BeforeCommandExecuted += M_group_BeforeCommandExecuted;
                m_group.CommandExecuted += M_group_CommandExecuted;
                m_group.Performer.Model.NbSequenceColumnsChanged += Model_NbSequenceColumnsChanged;
                m_group.Performer.Model.SequencePlayer.AutoGoChanged += SequencePlayer_AutoGoChanged;
                m_group.Performer.SelectedSequenceChanged += Performer_SelectedSequenceChanged;
                updateVisibleStages();
                updateSequenceAndStepFromModel(
                    (m_group.Performer.SelectedSequence?.Model.Id ?? 0) + 1,
                    1);
            }
        }

        private void unsubscribeGroupEvents()
        {
            if (m_group != null)
            {
                m_group.Model.StagesChanged -= Model_StagesChanged;
                m_group.BeforeCommandExecuted -= M_group_BeforeCommandExecuted;
                m_group.CommandExecuted -= M_group_CommandExecuted;
                m_group.Performer.Model.NbSequenceColumnsChanged -= Model_NbSequenceColumnsChanged;
                m_group.Performer.Model.SequencePlayer.AutoGoChanged -= SequencePlayer_AutoGoChanged;
                m_group.Performer.SelectedSequenceChanged -= Performer_SelectedSequenceChanged;
                // Resets the group the recorder is leaving, so its player runs transitions again
                // whatever ShowStepsTransitions was.
                m_group.Model.Performer.SequencePlayer.ExecuteTransitions = true;
            }
        }

        public bool HasGroup => Group != null;

        public int NbSequenceColumns
        {
            // Shows 4 columns when no group is chosen, and ignores writes in that case.
            get => Group?.Performer.NbSequenceColumns ?? 4;
            set
            {
                if (Group != null)
                {
                    Group.Performer.NbSequenceColumns = value;
                }
            }
        }


        /// <summary>
        /// Model events may arrive on other threads, so the handlers here switch to the UI thread
        /// before touching bindings.
        /// </summary>
        private void Model_StagesChanged(object sender, IReadOnlyList<Model.Stage> a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                updateVisibleStages();
                forceToUpdateCurSequence();
            });
        }

        private void SequencePlayer_AutoGoChanged(object sender, bool a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(IsPlayingSequence));
            });
        }

        /// <summary>
        /// Ignores the event when CurSequence already matches. This happens when
        /// updateSequenceAndStepFromModel sets SelectedSequence itself.
        /// </summary>
        private void Performer_SelectedSequenceChanged(object sender, StagesSequenceViewModel a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                if (CurSequence != a)
                {
                    updateSequenceAndStepFromModel(
                            a.Model.Id + 1,
                            1);
                }
            });
        }

        /// <summary>
        /// Drops the id to 0 for one notification, so CurSequence reads null before returning the
        /// same object. This makes bindings reload the sequence even though the reference did not
        /// change.
        /// </summary>
        private void forceToUpdateCurSequence()
        {
            int seqId = m_curSequenceId;
            m_curSequenceId = 0;
            OnPropertyChanged(nameof(CurSequence));

            m_curSequenceId = seqId;
            OnPropertyChanged(nameof(CurSequence));
            OnPropertyChanged(nameof(CurSequenceId));
        }

        private void updateVisibleStages()
        {
            // Does nothing while hidden, so the recorder never filters the stages view unless it
            // is shown.
            if (!IsRecorderVisible)
            {
                return;
            }
            if (Group == null || BlindMode)
            {
                m_mainView.StagesViewModel.clearTemporaryVisibleFilter();
            }
            else
            {
                // Shows all of the group's stages when all stages are recorded or the filter is
                // empty; otherwise only the filtered stages.
                var visibleStageIds = IsFilterIncludeAllStages || !m_group.StagesFilter.Any() ? m_group.Model.Stages.Select(a => a.ID).ToArray() :
                    m_group.StagesFilter.Select(a => a.ID).ToArray();
                m_mainView.StagesViewModel.setTemporaryVisibleStages(visibleStageIds);
            }
        }

        /// <summary>
        /// Updates the selection and notifies bindings without applying the step to the stages;
        /// restoreSequence is the method that applies it.
        /// </summary>
        private void updateSequenceAndStepFromModel(int sequenceId, int stepId)
        {
            m_curSequenceId = sequenceId;
            m_curStepId = stepId;
            if (Group != null)
            {
                Group.Performer.SelectedSequence = CurSequence;
            }
            OnPropertyChanged(nameof(CurSequence));
            OnPropertyChanged(nameof(CurStep));
            OnPropertyChanged(nameof(CurSequenceId));
            OnPropertyChanged(nameof(CurStepId));
            CurSequenceIdChanged?.Invoke(this, m_curSequenceId);
        }


        public int CurSequenceId
        {
            get => m_curSequenceId;
            set
            {
                if (value == m_curSequenceId)
                {
                    return;
                }
                // Choosing a sequence always starts at its step 1.
                restoreSequence(value, 1);
            }
        }

        public StagesSequenceViewModel CurSequence
        {
            get
            {
                if (CurSequenceId <= 0)
                {
                    return null;
                }
                return Group?.Sequences[CurSequenceId - 1];
            }
        }

        public StagesSnapshotViewModel CurStep
        {
            get
            {
                var seq = CurSequence;
                // Returns null when the id is out of range, for example step 5 in a 4-step
                // sequence.
                if (seq != null && m_curStepId > 0 && m_curStepId <= seq.NbSteps)
                {
                    return seq.Steps[m_curStepId - 1];
                }
                return null;
            }
        }

        public int CurStepId
        {
            get
            {
                // An empty sequence always reports step 1, whatever m_curStepId holds.
                if (CurSequence?.IsEmpty ?? false)
                {
                    return 1;
                }
                return m_curStepId;
            }
            set
            {
                // Goes through restoreSequence, so setting the id also applies that step to the
                // stages. The value is ignored when no group or sequence is selected.
                if (Group != null)
                {
                    if (CurSequence != null)
                    {
                        restoreSequence(CurSequenceId, value);
                    }
                }
            }
        }

        public bool IsPlayingSequence
        {
            // Counts as playing only while the performer's AutoGo is also on, so turning AutoGo
            // off elsewhere makes this report false. The AutoGoChanged handler refreshes the
            // binding when that happens.
            get => m_isPlayingSequence && (Group?.Performer.AutoGo ?? false);
            set
            {
                if (IsPlayingSequence == value)
                {
                    return;
                }
                m_isPlayingSequence = value;
                updateSequencePlayer();
                OnPropertyChanged(nameof(IsPlayingSequence));
            }
        }

        private void updateSequencePlayer()
        {
            // In blind mode the recorder never drives the player.
            if (BlindMode)
            {
                return;
            }
            var performer = Group?.Model.Performer;
            var player = performer?.SequencePlayer;
            if (player != null)
            {
                player.ExecuteTransitions = ShowStepsTransitions;
            }
            if (m_isPlayingSequence)
            {
                if (Group != null && CurSequence != null)
                {
                    // Loops the current sequence, restarts it only when the player is stopped or
                    // playing another sequence, and seeks when the player's 0-based step differs
                    // from the selection. Example: CurStepId 4 against player.CurStepId 2 seeks to
                    // 3.
                    performer.SequencePlayMode = StagesGroupPerformer.ESequencePlayMode.loop;
                    performer.setAutoGo(true);
                    if (!player.IsPlaying || player.Sequence != CurSequence.Model)
                    {
                        performer.play(CurSequence.Model);
                    }
                    if (CurStep != null && (player.CurStepId != CurStepId - 1 || !player.IsCurStepStillExists()))
                    {
                        player.seekStep(CurStepId - 1);
                    }
                }
            }
            else
            {
                if (!CurSequence.IsEmpty)
                {
                    Group?.Model.Performer.SequencePlayer.stop();
                }
            }
        }

        public void moveStepAfter(StagesSnapshotViewModel step, StagesSnapshotViewModel target)
        {
            // After the move, the moved step is found again by its model reference, and its new
            // 0-based Id plus 1 becomes the selection.
            executeEditSequenceCommand(() =>
            {
                CurSequence.moveStepAfter(step, target);
                var newStep = CurSequence.Steps.FirstOrDefault(a => a.Model == step.Model);
                updateSequenceAndStepFromModel(CurSequenceId, newStep.Id + 1);
            });
        }

        private void restoreSequence(int seqId, int stepId, bool noTransition = false)
        {
            // Outside blind mode the step is applied to the stages with 0-based indices.
            // Transitions run only when they are shown, not suppressed by the caller, and no undo
            // or redo is running.
            if (!BlindMode)
            {
                if (m_isExecutingUndoRedo)
                {
                    noTransition = true;
                }
                if (Group != null)
                {
                    Group.Model.Performer.restoreStep(seqId - 1, stepId - 1, ! noTransition && ShowStepsTransitions);
                }
            }
            updateSequenceAndStepFromModel(seqId, stepId);
            updateSequencePlayer();
        }

        public bool ShowStepsTransitions
        {
            get => m_showStepsTransitions;
            set
            {
                if (m_showStepsTransitions == value)
                {
                    return;
                }
                m_showStepsTransitions = value;
                // In blind mode the player keeps running transitions, so the new value takes
                // effect only when blind mode is left.
                if (!BlindMode)
                {
                    if (Group != null)
                    {
                        Group.Model.Performer.SequencePlayer.ExecuteTransitions = ShowStepsTransitions;
                    }
                }
                OnPropertyChanged(nameof(ShowStepsTransitions));
            }
        }

        public void addStep()
        {
            executeEditSequenceCommand(() =>
            {
                // The snapshot captures the group's current stage states, limited by the stage
                // filter and media-parameter flags.
                var snapshot = Group.takeSnapshot(IsFilterIncludeAllStages, IsFilterIncludeMediaParams);
                CurSequence.Model.addStep(snapshot);
                // NbSteps is the 1-based id of the new last step, so the appended step becomes
                // current and is applied.
                CurStepId = CurSequence.NbSteps;


            });
        }

        public void insertStep()
        {
            executeEditSequenceCommand(() =>
            {
                var snapshot = Group.takeSnapshot(IsFilterIncludeAllStages, IsFilterIncludeMediaParams);
                // Model index CurStepId is the slot right after the current step. Example: at step
                // 2 the snapshot goes to index 2 and becomes step 3, which the increment then
                // selects.
                CurSequence.Model.insertStep(snapshot, CurStepId);
                CurStepId++;
            });
        }

        public void updateStep()
        {
            if (CurStep == null)
            {
                return;
            }
            executeEditSequenceCommand(() =>
            {
                // The new capture keeps the old step's editable values and replaces the step at
                // its 0-based index.
                var snapshot = Group.takeSnapshot(IsFilterIncludeAllStages, IsFilterIncludeMediaParams);
                snapshot.copyEditableValuesFrom(CurStep.Model);
                CurSequence.Model.updateStep(snapshot, CurStepId - 1);
            });
            updateSequenceAndStepFromModel(CurSequenceId, CurStepId);
        }

        public void deleteStep()
        {
            executeEditSequenceCommand(() =>
            {
                CurSequence.Model.deleteStep(CurStepId - 1);
                // Assigning the same id applies whatever step now holds that position, usually the
                // step that followed the deleted one.
                CurStepId = CurStepId;
            });
        }

        public void deleteSelectedSteps()
        {
            if (CurSequence == null)
            {
                return;
            }
            executeEditSequenceCommand(() =>
            {
                // Deletes the steps selected in the current sequence, as one undoable edit on that
                // sequence.
                CurSequence.Model.deleteSteps(CurSequence.SelectedSteps.Select(a => a.Model));
                CurStepId = CurStepId;
            }, CurSequence);
        }

        public void copySequenceToClipboard(StagesSequenceViewModel sequence)
        {
            var doc = new XmlDocument();
            // The sequence is saved under an LJLM_SEQUENCE root, and its outer XML is stored as a
            // string on the Windows Forms clipboard.
            var node = doc.createChild("LJLM_SEQUENCE");
            sequence.Model.save(node);
            System.Windows.Forms.Clipboard.SetData(SEQUENCE_CLIPBOARD_FORMAT, node.OuterXml);
        }

        public bool canPasteSequence() 
        {
            return System.Windows.Forms.Clipboard.ContainsData(SEQUENCE_CLIPBOARD_FORMAT);
        }

        public void pasteSequence(StagesSequenceViewModel sequence)
        {
            string data = null;
            if (System.Windows.Forms.Clipboard.ContainsData(SEQUENCE_CLIPBOARD_FORMAT))
            {
                data = System.Windows.Forms.Clipboard.GetData(SEQUENCE_CLIPBOARD_FORMAT) as string;
            }
            if (data != null)
            {
                // The pasted data replaces the target sequence through its load method, inside one
                // undoable edit.
                var node = XmlHelpers.LoadXmlAndGetMandatoryChild(data, "LJLM_SEQUENCE");
                executeEditSequenceCommand(() =>
                {
                    sequence.Model.load(node, true);
                },
                sequence);

                // When the target is the current sequence, the current step is applied again
                // without a transition so the stages match the pasted content.
                if (sequence.Model.Id == CurSequenceId - 1)
                {
                    updateSequenceAndStepFromModel(CurSequenceId, CurStepId);
                    restoreSequence(CurSequenceId, CurStepId, true);
                }
            }
        }

        public void clearSequence(StagesSequenceViewModel sequence)
        {
            // Empties the sequence and resets its schedule trigger, name and color as a single
            // undoable edit on that sequence.
            executeEditSequenceCommand(() =>
            {
                sequence.Model.deleteAllSteps();
                sequence.ScheduleTrigger.IsEnabled = false;
                sequence.Name = "";
                sequence.Color = System.Windows.Media.Colors.Transparent;
            },
            sequence);
        }

        public void createSequencesFromMedia(StagesSequenceViewModel sequence)
        {
            var mediaManager = m_mainView.Console.MediaManager;
            var w = new MediaSelectorWindow(mediaManager, mediaManager.Slots, true);
            w.ShowClearButton = false;
            bool? r = w.ShowDialog();
            // Returns when the dialog is dismissed or no slot is chosen.
            if (!r.Value)
            {
                return;
            }
            var slotIds = w.SelectedSlotIds.ToArray();
            if (!slotIds.Any())
            {
                return;
            }

            var cmd = new CompositeCommand();

            int idx = 0;
            // Audio mixing is switched off during capture and switched back on afterward, but only
            // on the stages that had it on.
            var audioStages = Group.Model.Stages.Where(a => a.IsAudioMixEnabled).ToArray();
            foreach (var a in audioStages)
            {
                a.IsAudioMixEnabled = false;
            }
            // Starting at the given sequence, each empty sequence gets one step in which every
            // stage plays the next chosen slot; sequences that have steps are skipped. Example:
            // with 3 slots, a start at sequence 2 and sequence 3 not empty, sequences 2, 4 and 5
            // get slots 1, 2 and 3.
            foreach (var seq in Group.Sequences.Skip(sequence.Model.Id))
            {
                if (seq.IsEmpty)
                {
                    foreach (var stage in Group.Model.Stages)
                    {
                        var slot = mediaManager.getSlot(slotIds[idx]);
                        stage.playMediaNoTransition(slot);
                    }


                    var snapshot = Group.takeSnapshot(IsFilterIncludeAllStages, IsFilterIncludeMediaParams);
                    // The command for each sequence is created before its step is added, and all
                    // of them run as one composite, so a single undo reverts every sequence filled
                    // here.
                    var cmd1 = new EditStagesSequenceCommand(seq.Model);
                    seq.Model.addStep(snapshot);
                    cmd.add(cmd1);

                    idx++;
                    if (idx >= slotIds.Length)
                    {
                        break;
                    }
                }
            }
            foreach (var a in audioStages)
            {
                a.IsAudioMixEnabled =true;
            }

            if (cmd.Count > 0)
            {
                executeCommand(cmd);
            }
        }

        public void insertStepsFromMedia(StagesSnapshotViewModel step)
        {
            var mediaManager = m_mainView.Console.MediaManager;
            var w = new MediaSelectorWindow(mediaManager, mediaManager.Slots, true);
            w.ShowClearButton = false;
            bool? r = w.ShowDialog();
            if (!r.Value)
            {
                return;
            }
            var slotIds = w.SelectedSlotIds.ToArray();
            if (!slotIds.Any())
            {
                return;
            }

            var cmd = new CompositeCommand();

            // Each chosen slot becomes one step, inserted in order after the given step. Example:
            // for step.Id 4 the steps go to indices 5, 6 and 7.
            for (int idx = 0; idx < slotIds.Length; idx++)
            {
                foreach (var stage in Group.Model.Stages)
                {
                    var slot = mediaManager.getSlot(slotIds[idx]);
                    stage.playMediaNoTransition(slot);
                }


                var snapshot = Group.takeSnapshot(IsFilterIncludeAllStages, IsFilterIncludeMediaParams);
                var cmd1 = new EditStagesSequenceCommand(CurSequence.Model);
                CurSequence.Model.insertStep(snapshot, step.Id + idx + 1);
                cmd.add(cmd1);
            }

            if (cmd.Count > 0)
            {
                executeCommand(cmd);
            }
        }

        public void copySelectedStepsToClipboard()
        {
            var doc = new XmlDocument();
            // Each selected step is saved as an LJLM_STAGES_SNAPSHOT child under one root.
            var node = doc.createChild("LJLM_STAGES_SNAPSHOTS");
            foreach (var a in CurSequence.SelectedSteps)
            {
                a.Model.save(node.createChild("LJLM_STAGES_SNAPSHOT"));
            }
            System.Windows.Forms.Clipboard.SetData(STEP_CLIPBOARD_FORMAT, node.OuterXml);
        }

        public bool canPasteStep()
        {
            return System.Windows.Forms.Clipboard.ContainsData(STEP_CLIPBOARD_FORMAT);
        }

        public IEnumerable<StagesSnapshotViewModel> pasteStepAt(StagesSnapshotViewModel step)
        {
            string data = null;
            if (System.Windows.Forms.Clipboard.ContainsData(STEP_CLIPBOARD_FORMAT))
            {
                data = System.Windows.Forms.Clipboard.GetData(STEP_CLIPBOARD_FORMAT) as string;
            }
            int fromId = -1;
            int count = 0;
            if (data != null)
            {
                var node = XmlHelpers.LoadXmlAndGetMandatoryChild(data, "LJLM_STAGES_SNAPSHOTS");
                executeEditSequenceCommand(() =>
                {
                    // Insertion starts at the target's index, so the pasted steps come before it
                    // and the target moves down. Children with other names are skipped.
                    var stepId = step.Id;
                    fromId = stepId;
                    foreach (XmlNode a in node.ChildNodes)
                    {
                        if (a.Name == "LJLM_STAGES_SNAPSHOT")
                        {
                            var s = new StagesSnapshot(m_mainView.Console.MediaManager);
                            s.load(a);
                            CurSequence.Model.insertStep(s, stepId);
                            stepId++;
                            count++;
                        }
                    }
                },
                CurSequence);

                // When the target was the current step, the step at the current position is
                // applied again without a transition.
                if (step.Id == CurStepId - 1)
                {
                    updateSequenceAndStepFromModel(CurSequenceId, CurStepId);
                    restoreSequence(CurSequenceId, CurStepId, true);
                }
            }
            if (count > 0)
            {
                // Returns the inserted step view models, which run from the target's old index for
                // count entries. Nothing is returned when nothing was pasted.
                return CurSequence.Steps.Skip(fromId).Take(count);
            }
            return Array.Empty<StagesSnapshotViewModel>();
        }

        public void swapSequence(StagesSequenceViewModel seq1, StagesSequenceViewModel seq2)
        {
            // Both sequences are saved before either is loaded, so each load uses the other
            // sequence's original content.
            var doc = new XmlDocument();
            var node = doc.createChild("LJLM_SEQUENCE");
            seq1.Model.save(node);

            var doc2 = new XmlDocument();
            var node2 = doc2.createChild("LJLM_SEQUENCE");
            seq2.Model.save(node2);

            // Each command is created before its load and snapshotted after it. Both run as one
            // composite, so a single undo reverts the swap.
            var cmd = new EditStagesSequenceCommand(seq1.Model);
            seq1.Model.load(node2, true);
            cmd.snapshot();


            var cmd2 = new EditStagesSequenceCommand(seq2.Model);
            seq2.Model.load(node, true);
            cmd2.snapshot();

            var c = new CompositeCommand();
            c.add(cmd);
            c.add(cmd2);
            this.executeCommand(c);
            // Selection follows the content: seq2 now holds what seq1 had.
            CurSequenceId = seq2.Model.Id + 1;
        }

        private void executeEditSequenceCommand(Action a, StagesSequenceViewModel sequence = null)
        {
            // Edits go to the given sequence, or to the current one when none is given. Nothing
            // happens when neither exists.
            var seq = sequence?.Model ?? (CurSequence?.Model);
            if (seq == null)
            {
                return;
            }
            // The context's step id of -1 means no particular step.
            Group.CommandKeeper.Context = new EditStagesSequenceContext(this, -1);
            // The command is created before the edit runs.
            var cmd = new EditStagesSequenceCommand(seq);
            a();
            Command.Command r = cmd;
            // When the group has recently baked layers, a LayerBakeCommand for them joins the edit
            // in a composite, so a single undo covers both.
            if (Group.LastBaked != null && Group.LastBaked.Count > 0)
            {
                var cmd2 = new CompositeCommand();
                cmd2.add(cmd);
                cmd2.add(new LayerBakeCommand(Group.LastBaked.ToList(), m_mainView.Console.MediaManager, m_mainView.Console.EvaluateLock));
                r = cmd2;
            }

            executeCommand(r);
        }

        public void executeCommand(Command.Command command)
        {
            try
            {
                Group.executeCommand(command);
            }
            catch (Exception excep)
            {
                // Failures are reported through the view's error handler under the command's name
                // instead of being thrown to the caller.
                m_mainView.EventHandler.onError(command.Name, excep);
            }
        }

        public void afterStepHasBeenModified(int stepId)
        {
            if (stepId != -1)
            {
                MakeSureStepIsVisibleRequested?.Invoke(this, stepId);
            }
        }

        private void M_group_BeforeCommandExecuted(object sender, Command.Command a)
        {
            // The context gets the command's first step as a 1-based id (FirstStepId 0 gives 1),
            // or -1 when the command is not a snapshot command.
            int firstStepId = (a as IStagesSnapshotCommand)?.FirstStepId + 1 ?? -1;
            Group.CommandKeeper.Context = new EditStagesSequenceContext(this, firstStepId);
        }

        private void M_group_CommandExecuted(object sender, Command.Command a)
        {
            int firstStepId = (a as IStagesSnapshotCommand)?.FirstStepId + 1 ?? -1;
            Group.CommandKeeper.Context = new EditStagesSequenceContext(this, firstStepId);
            m_mainView.HasBeenModified = true;
            afterCommandExecuted(a);
        }

        private void afterCommandExecuted(Command.Command a)
        {
            // The current step is applied again without a transition only when the command touched
            // it. A null command does not match the pattern and is ignored.
            if (a is IStagesSnapshotCommand cmd && cmd.IsStepInCommand(CurStepId - 1))
            {
                restoreSequence(CurSequenceId, CurStepId, true);
            }
        }

        public void undo()
        {
            try
            {
                // The flag is cleared in finally, so a failed undo cannot leave transitions
                // suppressed.
                m_isExecutingUndoRedo = true;
                var c = Group.undo();
                afterCommandExecuted(c);

                m_mainView.HasBeenModified = true;
            }
            catch (Exception excep)
            {
                m_mainView.EventHandler.onError("undo", excep);
            }
            finally
            {
                m_isExecutingUndoRedo = false;
            }
        }

        public void redo()
        {
            try
            {
                // Works the same way as undo, with the flag suppressing transitions only while
                // redo runs.
                m_isExecutingUndoRedo = true;
                var c = Group.redo();
                afterCommandExecuted(c);
                m_mainView.HasBeenModified = true;
            }
            catch (Exception excep)
            {
                m_mainView.EventHandler.onError("redo", excep);
            }
            finally
            {
                m_isExecutingUndoRedo = false;
            }
        }

        private void Model_NbSequenceColumnsChanged(object sender, int a)
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(NbSequenceColumns));
            });
        }
    }
}
