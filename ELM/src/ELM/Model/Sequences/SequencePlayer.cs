/*
 * Plays the steps of one sequence in order against a play clock that can run at an adjustable
 * speed. play starts at the first step, and an outside caller ticks evaluate, which updates the
 * clock, enforces MaxDurationMs and passes the play time to the current step. When that step
 * raises Finished, onCurStepFinished moves to the next step, asks NextSequenceProvider for a
 * follow-up sequence, or stops. Changes to the playing state happen under the console's
 * EvaluateLock, and play and stop raise their events only after that lock is released.
 */
using System.Diagnostics;
using System.Linq;
using static ELM.Model.Sequences.MasterTempo;

namespace ELM.Model.Sequences
{
    /// <summary>
    /// spielt eine Sequence
    /// </summary>
    public class SequencePlayer
    {
        public interface INextSequenceProvider
        {
            /// <summary>
            /// Gets the sequence that just ended, and returns the next sequence to play; returning
            /// null means the player loops or stops on its own.
            /// </summary>
            StagesSequence? getNextSequence(SequencePlayer player, StagesSequence? finishedSequence);
        }

        #region construction

        public SequencePlayer(StagesGroupPerformer performer) : this(performer, null)
        {
        }

        /// <summary>
        /// With a null time source, PlayWatch falls back to a Stopwatch-based clock.
        /// </summary>
        public SequencePlayer(StagesGroupPerformer performer, ITimeSource? timeSource)
        {
            m_performer = performer;
            m_playWatch = new PlayWatch(timeSource);
        }

        /// <summary>Swap the master clock AFTER construction. Fails while playing so
        /// a running sequence is never disturbed.</summary>
        internal void useTimeSource(ITimeSource time)
        {
            if (IsPlaying) throw new InvalidOperationException("Cannot change time source while playing");
            // The new PlayWatch starts out stopped, which is why the swap is only allowed while
            // nothing is playing.
            m_playWatch = new PlayWatch(time);
        }

        #endregion


        #region members

        private StagesGroupPerformer m_performer;
        private PlayWatch m_playWatch;
        private StagesSnapshot? m_playingItem;
        private long m_timeOffsetMs;
        /// <summary>
        /// Holds -1 when no step is playing or when the playing step is not found in Sequence.
        /// </summary>
        private int m_curPlayingStepId = -1;
        /// <summary>
        /// Holds the speed the current clock run is scaled by. It only changes in play and
        /// evaluate, so PlayTimeMs stays continuous when PlaybackSpeed changes.
        /// </summary>
        private double m_lastPlaybackSpeed = 1;

        #endregion


        #region properties IsLooping

        public bool IsLooping { get; set; } = true;

        #endregion


        #region properties AutoGo

        private bool m_autoGo = true;

        #endregion

        #region properties PlaybackSpeed

        public double PlaybackSpeed { get; set; } = 1;

        #endregion

        #region properties ExecuteTransitions

        public bool ExecuteTransitions { get; set; } = true;

        #endregion

        #region methods play/stop

        #region event IsPlayingChanged

        public event EventHandler<bool> IsPlayingChanged; //param => isPlaying

        #endregion

        public bool IsPlaying => m_playWatch.IsRunning;

        /// <summary>
        /// The play time is the scaled time since the last restart plus the offset saved at that
        /// restart. For example, 500 ms at speed 2 after an offset of 2000 gives 3000.
        /// </summary>
        public long PlayTimeMs => (long) (m_playWatch.ElapsedMilliseconds *m_lastPlaybackSpeed) + m_timeOffsetMs;

        public long StepPlayTimeMs => m_playingItem?.CurPlayTimeMs ?? 0;

        #region event PlayingStepChanged

        public event EventHandler<StagesSnapshot> PlayingStepChanged; /* param => PlayingStep */

        #endregion

        #region event PlayingSequenceChanged

        public event EventHandler<StagesSequence> PlayingSequenceChanged; //param => PlayingSequence

        #endregion

        public StagesSequence? Sequence { get; private set; }

        public int CurStepId => m_curPlayingStepId;

        public bool IsCurStepStillExists()
        {
            return m_playingItem != null && Sequence?.getIdOfStep(m_playingItem) != -1;
        }


        #region event AutoGoChanged

        public event EventHandler<bool> AutoGoChanged; //param => autoGo

        #endregion

        public bool AutoGo
        {
            get => m_autoGo;
            set
            {
                if (m_autoGo == value) return;
                m_autoGo = value;

                AutoGoChanged?.Invoke(this, m_autoGo);
            }
        }

        /// <summary>
        /// A value of 0 or less means there is no duration limit.
        /// </summary>
        public long MaxDurationMs { get; set; } = 0;

        public bool FinishedAfterReachingTheEnd { get; private set; } = false;

        #region StepPlayMode

        public enum EStepPlayMode
        {
            forward = 0,
            backward = 1,
            pingpong = 2,
            random = 3,
            /// <summary>
            /// Takes the value 4, one past the last real mode.
            /// </summary>
            last
        }

        #region event StepPlayModeChanged

        public event EventHandler<EStepPlayMode> StepPlayModeChanged; //param => StepPlayMode

        #endregion

        private EStepPlayMode m_stepPlayMode; //mutable during a play

        public EStepPlayMode StepPlayMode
        {
            get => m_stepPlayMode;
            set
            {
                if (m_stepPlayMode == value) return;

                m_stepPlayMode = value;

                StepPlayModeChanged?.Invoke(this, m_stepPlayMode);
            }
        }

        #endregion

        #endregion


        #region play

        public void play(StagesSequence sequence)
        {
            // Compared before anything is replaced, so PlayingSequenceChanged fires only when a
            // different sequence object is passed in.
            bool changed = Sequence != sequence;

            lock (m_performer.Console.EvaluateLock) // don't let it play while evaluating
            {
                // Detaches and stops the previous step first, so it cannot report Finished into
                // the new sequence.
                stopPlayingItem();

                if (Sequence != null && Sequence != sequence) Sequence.IsPlaying = false;

                Sequence = sequence;
                FinishedAfterReachingTheEnd = false;

                var steps = Sequence.Steps;

                if (steps.Count > 0)
                {
                    // stable playback-speed tracking:
                    m_playWatch.Restart();
                    m_timeOffsetMs = 0;
                    m_lastPlaybackSpeed = PlaybackSpeed;

                    setPlayingItem(steps.First(), -1);
                }
                else
                {
                    // An empty sequence counts as finished right away. Here stop returns early
                    // unless the clock was already running.
                    FinishedAfterReachingTheEnd = true;
                    stop();
                }

                if (Sequence != null) Sequence.IsPlaying = IsPlaying;
            }

            IsPlayingChanged?.Invoke(this, IsPlaying);
            // Raised outside the lock so that handlers do not run while evaluation is blocked.
            if (changed) PlayingSequenceChanged?.Invoke(this, Sequence!);
        }

        public INextSequenceProvider? NextSequenceProvider { get; set; }

        public void seekStep(int stepId)
        {
            if (!IsPlaying) return;

            lock (m_performer.Console.EvaluateLock)
            {
                var steps = Sequence.Steps;

                if (steps.Count > 0)
                {
                    bool finishedSequence = false;

                    // Indexes past the end wrap around and count as the end of the sequence. For
                    // example, 5 with 4 steps gives 1, unless the provider supplies another
                    // sequence.
                    if (stepId >= steps.Count)
                    {
                        finishedSequence = true;
                        stepId %= steps.Count;
                    }
                    else if (stepId < 0)
                    {
                        // Negative indexes wrap from the end. Example: -1 with 4 steps gives 3.
                        // With one step, the result is always 0.
                        stepId = (stepId % steps.Count + steps.Count) % steps.Count;

                        if (steps.Count == 1) stepId = 0;
                    }

                    if (finishedSequence)
                    {
                        var nextSequence = NextSequenceProvider?.getNextSequence(this, Sequence);
                        if (nextSequence != null)
                        {
                            // play takes the same EvaluateLock again; C# locks are reentrant, so
                            // this does not deadlock.
                            play(nextSequence);
                            return;
                        }
                    }

                    setPlayingItem(steps[stepId], -1);
                }
            }
        }

        public void stop()
        {
            if (!IsPlaying) return;

            lock (m_performer.Console.EvaluateLock) // don't let it stop while evaluating
            {
                // After Reset, ElapsedMilliseconds is 0 and the offset is cleared, so PlayTimeMs
                // reads 0 while stopped.
                m_playWatch.Reset();
                m_timeOffsetMs = 0;

                stopPlayingItem();

                if (Sequence != null) Sequence.IsPlaying = false;
            }

            IsPlayingChanged?.Invoke(this, false);
        }

        public void stopAtEnd()
        {
            if (!IsPlaying) return;

            // Set before stop so that listeners to IsPlayingChanged can tell that the sequence
            // ended normally and was not stopped by hand.
            FinishedAfterReachingTheEnd = true;

            stop();
        }

        private void stopPlayingItem()
        {
            var playingItem = m_playingItem;
            // Clearing the item first removes this player's Finished handler before the old item
            // is stopped.
            setPlayingItem(null, -1);
            playingItem?.stop();
        }

        public void evaluate()
        {
            if (!IsPlaying) return;

            // Read with the old speed, so that a speed change below can carry the position over
            // unchanged into the offset.
            var playTimeMs = PlayTimeMs;

            if (m_lastPlaybackSpeed != PlaybackSpeed)
            {
                // Rebases the clock. The current position becomes the offset, and the watch counts
                // again from zero at the new speed.
                m_timeOffsetMs = playTimeMs;
                m_playWatch.Restart();
            }
            m_lastPlaybackSpeed = PlaybackSpeed;

            if (MaxDurationMs > 0 && playTimeMs >= MaxDurationMs)
            {
                FinishedAfterReachingTheEnd = true;
                stop();
                return;
            }

            // AutoGo is passed to the step, which decides whether it may finish by itself and so
            // trigger onCurStepFinished.
            m_playingItem?.evaluate(playTimeMs, AutoGo);
        }

        private void m_playingItem_Finished(object? sender, long initStartForSpeedCorrection)
        {
            onCurStepFinished(initStartForSpeedCorrection);
        }

        private void onCurStepFinished(long initStartForSpeedCorrection)
        {
            var steps = Sequence.Steps;

            // This is the index of the step that just finished. A value of -1 makes the next step
            // index 0.
            var nextPlayingStepIndex = m_curPlayingStepId;

            bool finishedSequenceStep = false;
            StagesSequence? nextPlayingSequence = null;

            // At the last step, looping first asks the provider. With no follow-up sequence, the
            // index is set to -1 so that the sequence starts again at step 0. Without looping, the
            // sequence ends.
            if (nextPlayingStepIndex >= steps.Count - 1)
            {
                if (IsLooping)
                {
                    nextPlayingSequence = NextSequenceProvider?.getNextSequence(this, Sequence);
                    if (nextPlayingSequence == null)
                        nextPlayingStepIndex = -1;
                    else
                        finishedSequenceStep = true;
                }
                else
                {
                    finishedSequenceStep = true;
                }
            }

            int newPlayIndex = nextPlayingStepIndex + 1;

            if (!finishedSequenceStep && newPlayIndex < steps.Count)
            {
                // If the step ended more than 100 ms before the current play time, the next step
                // starts at the current time rather than that point. For example, 5000 against a
                // current time of 5300 becomes 5300.
                if (PlayTimeMs - initStartForSpeedCorrection > 100) initStartForSpeedCorrection = PlayTimeMs; //fast correction after a Transition has gone crazy
                setPlayingItem(steps[newPlayIndex], initStartForSpeedCorrection, true);
                return;
            }

            if (nextPlayingSequence != null)
            {
                play(nextPlayingSequence);
                return;
            }

            FinishedAfterReachingTheEnd = true;
            stop();
        }

        private void setPlayingItem(StagesSnapshot? itemToPlay, long initStartForSpeedCorrection, bool sameStepAgain = false)
        {
            lock (m_performer.Console.EvaluateLock)
            {
                // Checked before the field is replaced. Only when the same snapshot object is
                // played again with sameStepAgain is restoring its state skipped.
                var changed = m_playingItem != itemToPlay;

                if (m_playingItem != null)
                {
                    // The handler is removed before stop, so that the outgoing item no longer
                    // calls back into this player.
                    m_playingItem.Finished -= m_playingItem_Finished;
                    m_playingItem.stop();
                }

                m_playingItem = itemToPlay;

                if (itemToPlay != null)
                {
                    playItem(itemToPlay, sameStepAgain & !changed);
                    // Subscribed after playItem, so that restoring the step happens before the
                    // item can report Finished.
                    m_playingItem.Finished += m_playingItem_Finished;
                    m_playingItem.start(initStartForSpeedCorrection);
                }
            }
        }


        private void playItem(StagesSnapshot step, bool sameStepAgain = false)
        {
            var curSeqId = Sequence.Id;
            // Returns -1 when the snapshot no longer belongs to the sequence. In that case nothing
            // is restored and no event is raised.
            var curStepId = Sequence.getIdOfStep(step);

            m_curPlayingStepId = curStepId;

            if (curStepId != -1)
            {
                if(!sameStepAgain)
                    m_performer.restoreStep(curSeqId, curStepId, ExecuteTransitions);

                Sequence.PlayingStepId = curStepId;
                PlayingStepChanged?.Invoke(this, step);
            }
        }

        /// <summary>
        /// Play-position clock based on an exchangeable time source.
        /// Without a time source a Stopwatch based one is used.
        /// </summary>
        private sealed class PlayWatch
        {
            private readonly ITimeSource m_time;
            private double m_startSeconds;
            public PlayWatch(ITimeSource? timeSource) { m_time = timeSource ?? new StopwatchTimeSource(); }
            public bool IsRunning { get; private set; }
            /// <summary>
            /// Converts the seconds from the time source into whole milliseconds, truncated, and
            /// reports 0 whenever the watch is not running.
            /// </summary>
            public long ElapsedMilliseconds { get { if (!IsRunning) return 0; return (long)((m_time.NowSeconds - m_startSeconds) * 1000.0); } }
            public void Restart() { m_startSeconds = m_time.NowSeconds; IsRunning = true; }
            /// <summary>
            /// Only clears the running flag. The start time is set again by the next Restart.
            /// </summary>
            public void Reset() { IsRunning = false; }
        }


        #endregion
    }
}
