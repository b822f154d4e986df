using System;
using System.Linq;
using ELM.Model.Sequences;

namespace ELM.Model.Scheduler
{
    /// <summary>
    /// Provides dynamic sequencing, in a loop, for a group of stages.
    /// </summary>
    public sealed class StagesSequenceScheduler
    {
        /// <summary>
        /// Invoked with the scheduler whose StopDuringDaylight changed, so one handler can serve
        /// several groups.
        /// </summary>
        public delegate void StopDuringDaylightChangedHandler(StagesSequenceScheduler p);

        private StopDuringDaylightChangedHandler? gui = null;
        private bool m_isActive = false;
        private bool m_stopDuringDaylight = false;

        /// <summary>
        /// Milliseconds in a day, for time-of-day day wrapping.
        /// </summary>
        private const double MsPerDay = 8.64E7;

        /// <summary>
        /// A modest re-tick can run a few seconds late without being treated as a late launch.
        /// </summary>
        private const long CatchUpGraceMs = 3000L;

        /// <summary>
        /// How late the active run started after its start time. Captured when selected.
        /// </summary>
        private long m_curLatenessMs = 0L;

        /// <summary>
        /// The <c>IsDuringDaylight</c> value on the previous evaluate.
        /// </summary>
        private bool m_wasDuringDaylight = false;

        private StagesSequence? m_curSequence;
        private readonly StagesGroup m_group;
        private readonly DateTimeManager m_dateTimeManager;
        private DateTime m_lastEvaluateDate = DateTime.MinValue;
        private bool m_selectSequenceAtNextEvaluate = true;

        /// <summary>
        /// The latest evaluate time; the scheduler's own clock once set.
        /// </summary>
        private DateTime m_lastNow = DateTime.MinValue;

        /// <summary>
        /// When the current sequence was last selected; end times recur from here.
        /// </summary>
        private DateTime m_curPlayStart = DateTime.MinValue;

        /// <summary>
        /// The group and the clock are fixed for the scheduler's life; nothing here replaces them.
        /// </summary>
        public StagesSequenceScheduler(StagesGroup group, DateTimeManager dateTimeManager)
        {
            m_group = group;
            m_dateTimeManager = dateTimeManager;
        }

        /// <summary>
        /// The run state. Activating makes the next evaluate select a sequence; deactivating stops
        /// the player we drive.
        /// </summary>
        public bool IsActive
        {
            get { return m_isActive; }

            set
            {
                if (m_isActive == value)
                    return;

                if (value)
                {
                    // Only an active scheduler follows the player, so a player started from the
                    // GUI while inactive is not taken over.
                    m_group.Performer.SequencePlayer.IsPlayingChanged += Player_IsPlayingChanged;
                    makeSureToSelectSequenceAtNextEvaluate();
                }
                else
                {
                    // Unsubscribe before stopping, so stopping our own player can't look like an external stop.
                    m_group.Performer.SequencePlayer.IsPlayingChanged -= Player_IsPlayingChanged;

                    if (m_curSequence != null)
                        CurSequence = null;
                }
                // Set last, so the CurSequence = null above still sees IsActive true and stops the
                // player.
                m_isActive = value;
            }
        }

        /// <summary>
        /// On the next <see cref="evaluate"/>, run <see cref="selectSequenceThatShouldBePlaying"/>.
        /// </summary>
        public void makeSureToSelectSequenceAtNextEvaluate()
        {
            m_selectSequenceAtNextEvaluate = true;
            // Clearing the daylight memory keeps the next non-daylight evaluate from reselecting a
            // second time, since the selection flag already does it.
            m_wasDuringDaylight = false;
        }

        /// <summary>
        /// Gets or sets whether sequence evaluation stops during daylight.
        /// </summary>
        public bool StopDuringDaylight
        {
            get { return m_stopDuringDaylight; }

            set
            {
                if (m_stopDuringDaylight == value)
                    return;

                m_stopDuringDaylight = value;

                if (m_stopDuringDaylight)
                {
                    // Turning the option on in daylight stops at once instead of waiting for the
                    // next daylight transition, which the evaluate would never see.
                    if (m_dateTimeManager.IsDuringDaylight)
                    {
                        if (CurSequence != null)
                        {
                            // <see cref="stop"/> will call <see cref="blackout"/>.
                            stop();
                        }
                    }
                }
                else
                {
                    // Turning the option off reselects, so a sequence blacked out for daylight
                    // comes back on the next tick.
                    makeSureToSelectSequenceAtNextEvaluate();
                }

                if (gui != null)
                    gui(this);
            }
        }

        /// <summary>
        /// Dispatched when <see cref="StopDuringDaylight"/> is changed.
        /// </summary>
        public event StopDuringDaylightChangedHandler? StopDuringDaylightChanged
        {
            add
            {
                StopDuringDaylightChangedHandler? newGui;
                StopDuringDaylightChangedHandler? cmp;
                do
                {
                    cmp = gui;
                    // Lock-free add: the swap retries until no other thread changed the handler
                    // list between the read and the write.
                    newGui = (StopDuringDaylightChangedHandler?)Delegate.Combine(cmp, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref gui, newGui, cmp) != cmp);
            }

            remove
            {
                StopDuringDaylightChangedHandler? newGui;
                StopDuringDaylightChangedHandler? cmp;
                do
                {
                    cmp = gui;
                    // Removing a handler not in the list leaves the list as it was; the loop still
                    // ends after one swap.
                    newGui = (StopDuringDaylightChangedHandler?)Delegate.Remove(cmp, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref gui, newGui, cmp) != cmp);
            }
        }

        /// <summary>
        /// Evaluates the sequence that should be playing at the given moment.
        /// </summary>
        public bool evaluate(DateTime now, long timeMs, bool isDuringDaylight)
        {
            if (!IsActive)
                return false;

            // Recorded before anything else, so every selection in this tick stamps its start and
            // lateness with this time, not the manager's.
            m_lastNow = now;

            if (m_selectSequenceAtNextEvaluate)
            {
                selectSequenceThatShouldBePlaying(now);
                // Cleared after the call because selecting nothing leaves the flag set by itself;
                // a null result must not retry every tick.
                m_selectSequenceAtNextEvaluate = false;
            }

            if (m_stopDuringDaylight)
            {
                if (isDuringDaylight)
                {
                    // We want to blackout only when we get into a daylight period
                    // after a lighting period, we don't want to maintain the
                    // blackout all the time.
                    if ((CurSequence != null) && (m_wasDuringDaylight == false))
                        blackout();
                }
                else
                {
                    // Leaving daylight reselects first, so the sequence that should be on now
                    // starts rather than the one blacked out at dawn.
                    if (m_wasDuringDaylight == true)
                        selectSequenceThatShouldBePlaying(now);

                    evaluateCandidates(now);
                }
            }
            else
            {
                evaluateCandidates(now);
            }

            // Stored after the branches, which compare against the previous tick's value to detect
            // the transition.
            m_wasDuringDaylight = isDuringDaylight;

            // The trigger's params are re-applied to the player on every tick.
            if (CurSequence != null)
                updatePlayerWithTriggerParams();

            return CurSequence != null;
        }

        /// <summary>
        /// Selects the sequence that should be playing now, if any. A sequence that started yesterday and runs
        /// over midnight still counts.
        /// </summary>
        public void selectSequenceThatShouldBePlaying(DateTime now)
        {
            // A null result leaves the current sequence alone; blackout is the caller's decision.
            StagesSequence? c = computeSequenceThatShouldBePlaying(now, null, true);
            if (c != null)
                CurSequence = c;
        }

        /// <summary>
        /// Of the sequences that should be playing now, the one with the highest start time (from midnight).
        /// The current one is not excluded from the pick, so the most recent start always wins; the re-launch
        /// hysteresis then decides whether to switch or leave the current sequence playing. When nothing
        /// should be playing right now, falls back to yesterday's sequence if it is still running.
        /// </summary>
        private StagesSequence? computeSequenceThatShouldBePlaying(DateTime now, ScheduleTrigger? except = null, bool fallbackToYesterday = false)
        {
            TimeSpan timeOfDay = now.TimeOfDay;

            // The start must be strictly before the time of day, so a sequence whose start is this
            // very second is not picked until the next tick.
            ScheduleTrigger? scheduleTrigger = m_group.StagesSequences.Sequences
                .Select(f => f.ScheduleTrigger)
                .Where(t => t.IsEnabled
                            && !ReferenceEquals(t, except)
                            && t.StartTime < timeOfDay
                            && (t.WillPlayAtInfinitum
                                || t.StartTime.Add(TimeSpan.FromMilliseconds(t.DurationMs)) > timeOfDay)
                            && t.isDateActive(now))
                .OrderBy(t => totalMsFrom(t, timeOfDay, now.Month, now.Day))
                .LastOrDefault();

            if (scheduleTrigger == null && fallbackToYesterday)
            {
                DateTime yesterday = now.Subtract(TimeSpan.FromDays(1));
                // Evaluated at 23:59:59 yesterday to get the sequence that was on at the end of
                // that day; no second fallback, so recursion stops at one level.
                StagesSequence? fallback = computeSequenceThatShouldBePlaying(new DateTime(yesterday.Year, yesterday.Month, yesterday.Day, 23, 59, 59), except);
                if (fallback != null && isStillOnFromYesterday(fallback.ScheduleTrigger, now))
                    return fallback;
            }

            return scheduleTrigger?.Sequence;
        }

        /// <summary>
        /// Yesterday's sequence counts as running into this morning for a fixed duration that hasn't
        /// ended yet; an open-ended sequence counts while its date is still active.
        /// </summary>
        private static bool isStillOnFromYesterday(ScheduleTrigger trigger, DateTime now)
        {
            if (!trigger.HasFixedLength)
                return trigger.isDateActive(now);

            // Today's copy is the later occurrence of the same launch point, so it wins whenever it is on.
            return trigger.StartTime.TotalMilliseconds + trigger.DurationMs - MsPerDay > now.TimeOfDay.TotalMilliseconds;
        }

        /// <summary>
        /// How far past its start time a timed sequence started: the shortfall the player shrinks the end by
        /// so the whole run lands on time. Zero for any sequence that is not timed, for re-ticks within the
        /// catch-up grace, and from the end of the duration on.
        /// </summary>
        private static long computeLatenessMs(ScheduleTrigger trigger, DateTime now)
        {
            if (trigger.EndMode != ScheduleTrigger.EEndMode.Duration || trigger.ManualDurationMs <= 0)
                return 0;

            // The gap since the start time, wrapped into a single day.
            long ms = (long)(((now.TimeOfDay - trigger.StartTime).TotalMilliseconds % MsPerDay + MsPerDay) % MsPerDay);

            // A gap at or past the duration would shorten the run to nothing, so it counts as on
            // time.
            return ms > CatchUpGraceMs && ms < trigger.ManualDurationMs ? ms : 0;
        }

        /// <summary>
        /// The next (xx:yy:zz) occurrence after a given moment, rolling a day forward when the clock time
        /// has already passed, or is now.
        /// </summary>
        private static DateTime nextOccurrence(TimeSpan time, DateTime after)
        {
            DateTime occurrence = after.Date + time;
            // Equal counts as passed, so an end time identical to the selection moment falls on
            // the next day, not at once.
            return occurrence > after ? occurrence : occurrence.AddDays(1);
        }

        /// <summary>
        /// True when the current sequence ends at a clock time and that time has come round since the
        /// sequence was selected.
        /// </summary>
        private bool hasReachedEndTime(DateTime now)
        {
            ScheduleTrigger? cur = m_curSequence?.ScheduleTrigger;
            if (cur == null || cur.EndMode != ScheduleTrigger.EEndMode.EndTime)
                return false;

            // Measured from the selection, not from the trigger's start, so a run selected after
            // its end time on the clock still plays until that time comes again.
            return now >= nextOccurrence(cur.EndTime, m_curPlayStart);
        }

        /// <summary>
        /// Millis from <c>timeOfDay</c> to the start of that sequence, counting its start day. Used to order the candidates.
        /// </summary>
        private double totalMsFrom(ScheduleTrigger sequence, TimeSpan timeOfDay, int month, int day)
        {
            // Month * 31 + day orders dates within a year but not across a year boundary; for
            // example, 15 March gives 3 * 31 + 15 = 108 days.
            double daysmillis = (month * 31 + day) * MsPerDay;
            double sequenceDaysmillis = (sequence.StartMonth * 31 + sequence.StartDayOfMonth) * MsPerDay;
            double daysdiff = sequenceDaysmillis - daysmillis;
            return (sequence.StartTime - timeOfDay).TotalMilliseconds + daysdiff;
        }

        /// <summary>
        /// Evaluate all candidates sequence and selects the sequence that should be playing.
        /// </summary>
        private void evaluateCandidates(DateTime now)
        {
            if (hasReachedEndTime(now))
            {
                SequencePlayer p = m_group.Performer.SequencePlayer;

                // Stopping at the end lets the current loop finish; the player's end event then
                // calls onCurrentScheduleFinished.
                if (p.IsPlaying && p.Sequence == m_curSequence)
                {
                    p.stopAtEnd();
                }
                else
                {
                    // A sequence that is not playing cannot come through the player's end event, so evaluate the run's end
                    // here instead, against the run's own launch point even when no launch trigger matches this moment.
                    onCurrentScheduleFinished(m_curSequence!.ScheduleTrigger);
                }
            }

            bool doesCurrentPlayForever = true;
            bool haveToStopCurSequence = false;

            if (CurSequence != null)
            {
                doesCurrentPlayForever = CurSequence.ScheduleTrigger.WillPlayAtInfinitum;

                // The schedule is cycled every day; <see cref="ScheduleTrigger.isDateActive" />
                // does not work when controlling the stage schedulers as the sequence could
                // be set at night for the next day, and thus never end. Thus the following code.
                if (doesCurrentPlayForever && !CurSequence.ScheduleTrigger.isDateActive(now) && m_lastEvaluateDate != DateTime.MinValue && m_lastEvaluateDate.Date != now.Date)
                {
                    // day switched
                    haveToStopCurSequence = true;
                }
                else if (!CurSequence.ScheduleTrigger.IsEnabled)
                {
                    haveToStopCurSequence = true;
                }
            }

            if (haveToStopCurSequence)
            {
                CurSequence = null;
                selectSequenceThatShouldBePlaying(now);
            }

            StagesSequence? scheduleThatShouldBePlaying = computeSequenceThatShouldBePlaying(now, null, true);

            // A sequence of fixed length is never interrupted by another start; it ends through
            // its own duration or end time.
            if (CurSequence != null && doesCurrentPlayForever == false)
            {
                scheduleThatShouldBePlaying = null;
            }

            // Only switch to another schedule if it is different from the current plan to be playing
            if (scheduleThatShouldBePlaying != null && CurSequence != scheduleThatShouldBePlaying)
            {
                if (CurSequence == null)
                {
                    CurSequence = scheduleThatShouldBePlaying;
                }
                else
                {
                    // If the start time was only just passed, the sequence should play. We need to check against the start of yesterday, otherwise will switch from a sequence that keeps playing accross midnight.
                    DateTime start = new DateTime(now.Year, now.Month, now.Day, scheduleThatShouldBePlaying.ScheduleTrigger.StartTime.Hours, scheduleThatShouldBePlaying.ScheduleTrigger.StartTime.Minutes, scheduleThatShouldBePlaying.ScheduleTrigger.StartTime.Seconds, DateTimeKind.Local);
                    // The start is also checked one day earlier, so a sequence that began just
                    // before midnight still counts as just started.
                    DateTime yesterday = start.AddDays(-1);

                    // Outside the grace the newer sequence has been due for a while and the
                    // current one keeps playing.
                    if (Math.Min((now - start).TotalMilliseconds, (now - yesterday).TotalMilliseconds) < CatchUpGraceMs)
                    {
                        CurSequence = scheduleThatShouldBePlaying;
                    }
                }
            }

            // Blackout only when the forced stop found nothing to replace it; an ordinary tick
            // with nothing due leaves the media alone.
            if (haveToStopCurSequence && CurSequence == null)
            {
                blackout();
            }

            // Stored at the end, so the day-switch test above compared against the previous tick.
            m_lastEvaluateDate = now;
        }

        /// <summary>
        /// Stops the current sequence.
        /// </summary>
        public void stop()
        {
            if (CurSequence != null)
                blackout(false);
        }

        /// <summary>
        /// Sets the current sequence to be played and plays it. Setting null stops the player.
        /// </summary>
        public StagesSequence? CurSequence
        {
            get { return m_curSequence; }

            set
            {
                // Reassigning the sequence already playing is a no-op; if the player stopped or
                // plays another sequence, the same value restarts it.
                if (value == m_curSequence && m_curSequence != null
                    && m_group.Performer.SequencePlayer.IsPlaying
                    && m_group.Performer.SequencePlayer.Sequence == m_curSequence)
                    return;

                m_curSequence = value;

                if (m_curSequence != null)
                {
                    m_selectSequenceAtNextEvaluate = false;

                    // Start and lateness are taken before the params are applied, because the
                    // maximum duration is shortened by this lateness.
                    m_curPlayStart = schedulerNow();
                    m_curLatenessMs = computeLatenessMs(m_curSequence.ScheduleTrigger, m_curPlayStart);

                    updatePlayerWithTriggerParams();

                    // An inactive scheduler records the sequence and marks its stages, but does
                    // not drive the player.
                    if (IsActive)
                        m_group.Performer.SequencePlayer.play(m_curSequence);

                    updateIsStageSchedulerControlled(true);
                }
                else
                {
                    if (IsActive)
                        m_group.Performer.SequencePlayer.stop();

                    updateIsStageSchedulerControlled(false);
                }
            }
        }

        /// <summary>
        /// Applies the current sequence's trigger params to the performer and its player: overrides reset,
        /// auto-go, looping and the timed end.
        /// </summary>
        private void updatePlayerWithTriggerParams()
        {
            ScheduleTrigger st = m_curSequence!.ScheduleTrigger;

            m_group.Performer.resetOverrides();
            m_group.Performer.setAutoGo(true);

            // A timed run programmed to blackout must blackout then, not loop.
            bool blackoutIfEndTimeReached = st.BlackoutOnEnd && !st.HasFixedLength;
            // A sequence that blackouts at a clock end time must not loop, or it would never reach
            // the end.
            m_group.Performer.SequencePlayer.IsLooping = !blackoutIfEndTimeReached && st.IsLooping;

            // Zero means no end; a duration end is shortened by how late the run started.
            long maxDurationMs = 0;
            if (st.EndMode != ScheduleTrigger.EEndMode.EndTime && st.ManualDurationMs > 0)
                maxDurationMs = Math.Max(1L, st.ManualDurationMs - m_curLatenessMs);

            m_group.Performer.SequencePlayer.MaxDurationMs = maxDurationMs;
        }

        /// <summary>
        /// Private and not called from this class.
        /// </summary>
        private void sequence_PlayMedia(ScheduleTrigger sequence, StagesSnapshot step)
        {
            // A step not stored in this sequence is not played.
            int id = sequence.Sequence!.Id;
            int stepId = sequence.Sequence.getIdOfStep(step);
            if (stepId != -1)
            {
                m_group.Performer.restoreStep(id, stepId, true);
            }
        }

        private void Player_IsPlayingChanged(object? sender, bool e)
        {
            var sp = sender as SequencePlayer;

            // The player reports any sequence it starts; a different one means someone else
            // started it, and the scheduler adopts it.
            if (sp!.IsPlaying == true && m_curSequence != sp.Sequence)
            {
                // external entity triggered a sequence (from the gui)
                CurSequence = sp.Sequence;
            }
            else if (sp.IsPlaying == false && m_curSequence == sp.Sequence)
            {
                // A natural end that also fires while we stop at an end time lands here, not in
                // the external-stop branch.
                if (sp.FinishedAfterReachingTheEnd)
                {
                    // Natural end: carry on with the next opportunity, or blackout.
                    onCurrentScheduleFinished(sp.Sequence!.ScheduleTrigger);
                }
                else
                {
                    // External stop (from the gui or the API).
                    CurSequence = null;
                }
            }
        }

        /// <summary>
        /// Evaluates the opportunity for finished run: another sequence if one should be playing, else blackout.
        /// </summary>
        private void onCurrentScheduleFinished(ScheduleTrigger s)
        {
            // The finished trigger is excluded, so a sequence still inside its window is not
            // picked again right after it ends.
            StagesSequence? next = computeSequenceThatShouldBePlaying(schedulerNow(), s, true);
            if (next != null)
                CurSequence = next;
            else
                blackout();
        }

        /// <summary>
        /// The scheduler's own clock: the latest evaluate time, or the DateTimeManager's time before the first evaluate.
        /// </summary>
        private DateTime schedulerNow()
        {
            // Before the first evaluate there is no evaluate time, so the manager's clock is used.
            return m_lastNow != DateTime.MinValue ? m_lastNow : m_dateTimeManager.DateTime;
        }

        /// <summary>
        /// Clears the current sequence and blackouts the performer's media.
        /// </summary>
        private void blackout(bool resetMedia = true)
        {
            // Clearing the sequence first stops the player, so media blackout is not overwritten
            // by a still-running sequence.
            if (CurSequence != null)
                CurSequence = null;

            m_group.Performer.blackoutMedia(resetMedia);
        }

        /// <summary>
        /// Marks the stages of this group as controlled by the scheduler, or not.
        /// </summary>
        private void updateIsStageSchedulerControlled(bool controlled)
        {
            foreach (Stage stage in m_group.Stages)
            {
                // Marks every stage in the group, whether or not the sequence uses it.
                stage.IsSchedulerControlled = controlled;
            }
        }
    }
}
