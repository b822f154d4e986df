/*
 * Wraps a ScheduleTrigger model so the UI can edit it. Bindable properties cover start time, end
 * mode, duration or end time, active days, date range, looping and blackout; setters write to the
 * model and set the main view's HasBeenModified flag. The constructor subscribes to the trigger's
 * change events and turns them into PropertyChanged notifications, and Cleanup removes those
 * subscriptions. A test clock is optional and started with startClock: it listens to the trigger's
 * DateTimeManager and rebuilds readout strings (current time, test offset, sun times, next start)
 * on the UI dispatcher. m_manualDurationMs keeps the last positive manual duration, so changing
 * the end mode can restore a window length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using ELM.Model.Scheduler;
using ELM.View;
using ELM.ViewModel.Sequences;

namespace ELM.ViewModel.Scheduler
{
    public class ScheduleTriggerViewModel : ObservableObject
    {
        /// <summary>
        /// Value formatDays returns when no weekday is active; refreshClock and formatStartTime
        /// compare against it to show blank text for a trigger that never runs.
        /// </summary>
        private const string UNSCHEDULED = "Unscheduled";

        /// <summary>Read-only view of the trigger's clock</summary>
        private DateTimeManager Clock => m_trigger.DateTimeManager;

        /// <summary>
        /// Does nothing if already running or if the trigger has no clock. It subscribes to clock
        /// ticks, sunrise and sunset changes and trigger schedule changes, each leading to a
        /// refresh, then refreshes once so the readouts are filled before the first tick. stopClock
        /// must balance it, or the handlers stay attached to the clock and the trigger.
        /// </summary>
        public void startClock()
        {
            if (m_isClockRunning)
            {
                return;
            }
            DateTimeManager clock = Clock;
            if (clock == null)
            {
                return;
            }
            m_isClockRunning = true;
            clock.TimeUpdated += clock_TimeUpdated;
            clock.SunriseTimeChanged += clock_SunTimeChanged;
            clock.SunsetTimeChanged += clock_SunTimeChanged;
            m_trigger.StartTimeChanged += trigger_ScheduleChangedForClock;
            m_trigger.DateChanged += trigger_ScheduleChangedForClock;
            m_trigger.ActiveDaysChanged += trigger_ScheduleChangedForClock;
            refreshClock();
        }

        /// <summary>
        /// Removes exactly the handlers startClock added. The clock handlers are removed only if
        /// the clock still exists, and the trigger handlers are removed in either case.
        /// </summary>
        public void stopClock()
        {
            if (!m_isClockRunning)
            {
                return;
            }
            // The flag is cleared first, so a refresh already posted to the dispatcher finds it
            // false and skips its work.
            m_isClockRunning = false;
            DateTimeManager clock = Clock;
            if (clock != null)
            {
                clock.TimeUpdated -= clock_TimeUpdated;
                clock.SunriseTimeChanged -= clock_SunTimeChanged;
                clock.SunsetTimeChanged -= clock_SunTimeChanged;
            }
            m_trigger.StartTimeChanged -= trigger_ScheduleChangedForClock;
            m_trigger.DateChanged -= trigger_ScheduleChangedForClock;
            m_trigger.ActiveDaysChanged -= trigger_ScheduleChangedForClock;
        }

        internal bool IsClockRunning => m_isClockRunning;
        /// <summary>
        /// Three handlers with different event signatures all lead to the same dispatcher-aware
        /// refresh.
        /// </summary>
        private void clock_TimeUpdated(object sender, EventArgs a) { refreshClockOnUiThread(); }
        private void clock_SunTimeChanged(object sender, TimeSpan a) { refreshClockOnUiThread(); }
        private void trigger_ScheduleChangedForClock(ScheduleTrigger trigger) { refreshClockOnUiThread(); }

        /// <summary>The clock refreshes from a model-background-thread callback. All model VM state is assumed to be read/write on the UI thread.</summary>
        private void refreshClockOnUiThread()
        {
            // With no Application.Current there is no dispatcher, and the refresh runs on the
            // calling thread. From a background thread the refresh is posted asynchronously, and
            // the lambda checks m_isClockRunning again because stopClock may run before it
            // executes.
            Dispatcher uiThread = Application.Current?.Dispatcher;
            if (uiThread != null && !uiThread.CheckAccess())
            {
                uiThread.BeginInvoke((Action)(() => { if (m_isClockRunning) refreshClock(); }));
                return;
            }
            refreshClock();
        }

        /// <summary>Display refresh — called just above, exposed for direct calls.</summary>
        internal void refreshClock()
        {
            // Rebuilds all five readout strings from the clock's current DateTime; without a clock
            // the previous text stays as it is.
            DateTimeManager clock = Clock;
            if (clock == null)
            {
                return;
            }
            DateTime now = clock.DateTime;
            NowText = now.ToLongTimeString();
            NowDateText = now.ToString(ViewConstants.LangShortMonthDayYear, CultureInfo.CurrentCulture) + " " + now.ToShortDateString();
            int addedMinutes = clock.AddedMinutes;
            // No added minutes gives empty text, for example 0 gives "" while 90 gives the text
            // with "+1h 30min".
            TestOffsetText = addedMinutes == 0 ? "" : Localizer.T(LocEN.W_ScheduleTest_OffsetText, LocFR.W_ScheduleTest_OffsetText, formatOffset(addedMinutes));
            // HasTestOffset has no setter and depends on m_testOffsetText, so its change has to be
            // announced by hand.
            OnPropertyChanged(nameof(HasTestOffset));
            clock.computeTodaySunRiseAndSunSet(out DateTime sunRise, out DateTime sunSet);
            SunTimesText = Localizer.T(LocEN.W_ScheduleTest_Sun, LocFR.W_ScheduleTest_Sun) + " " +
                sunRise.ToShortTimeString() + "  " + Localizer.T(LocEN.W_ScheduleTest_Moon, LocFR.W_ScheduleTest_Moon) + " " + sunSet.ToShortTimeString();
            // When no day is active the next-start line is blank; otherwise isDateActive(now)
            // chooses between the not-today message and the countdown.
            NextStartText = formatDays(m_trigger) == UNSCHEDULED ? "" : formatNextStart(now, m_trigger.StartTime, m_trigger.isDateActive(now));
        }
        public string NowText { get => m_nowText; private set => SetProperty(ref m_nowText, value); }
        public string NowDateText { get => m_nowDateText; private set => SetProperty(ref m_nowDateText, value); }
        public string TestOffsetText { get => m_testOffsetText; private set => SetProperty(ref m_testOffsetText, value); }
        /// <summary>
        /// True exactly when refreshClock set a non-empty offset text, meaning the test clock has
        /// added minutes.
        /// </summary>
        public bool HasTestOffset => !string.IsNullOrEmpty(m_testOffsetText);
        public string SunTimesText { get => m_sunTimesText; private set => SetProperty(ref m_sunTimesText, value); }
        public string NextStartText { get => m_nextStartText; private set => SetProperty(ref m_nextStartText, value); }

        /// <summary>Offset-aware textual result. 123 → "+2h 3min"</summary>
        internal static string formatOffset(int minutes)
        {
            string sign = minutes < 0 ? "-" : "+";
            // Widening to long before Math.Abs avoids the OverflowException that Math.Abs(int)
            // throws for int.MinValue.
            long total = Math.Abs((long)minutes);
            long days = total / (24 * 60);
            long hours = total % (24 * 60) / 60;
            long mins = total % 60;
            string result = "";
            if (days > 0) result += days.ToString(CultureInfo.CurrentCulture) + "d";
            if (hours > 0) result += (result == "" ? "" : " ") + hours.ToString(CultureInfo.CurrentCulture) + "h";
            // Minutes are written when non-zero, or when nothing else was written; so 120 gives
            // "+2h" with no "0min", and 0 gives "+0min" because zero counts as positive.
            if (mins > 0 || result == "") result += (result == "" ? "" : " ") + mins.ToString(CultureInfo.CurrentCulture) + "min";
            return sign + result;
        }

        /// <summary>Textual result for the clock. (now: 14:30, start 16:00, in 1.5 hours — or already underway, starts now)</summary>
        internal static string formatNextStart(DateTime now, TimeSpan startTime, bool isActiveToday)
        {
            string startText = (now.Date + startTime).ToLongTimeString();
            if (!isActiveToday)
            {
                return Localizer.T(LocEN.W_ScheduleTest_NextNotToday, LocFR.W_ScheduleTest_NextNotToday, startText);
            }
            TimeSpan remaining = startTime - now.TimeOfDay;
            if (remaining <= TimeSpan.Zero)
            {
                return Localizer.T(LocEN.W_ScheduleTest_NextNow, LocFR.W_ScheduleTest_NextNow, startText);
            }
            return Localizer.T(LocEN.W_ScheduleTest_NextUntil, LocFR.W_ScheduleTest_NextUntil, startText, formatTimeUntil(remaining));
        }

        /// <summary>Textual informative time, from seconds to hours</summary>
        internal static string formatTimeUntil(TimeSpan remaining)
        {
            if (remaining < TimeSpan.FromMinutes(1))
            {
                int sec = Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds));
                return Localizer.T(LocEN.W_ScheduleTest_UntilSeconds, LocFR.W_ScheduleTest_UntilSeconds, sec);
            }
            int totalMinutes = (int)Math.Floor(remaining.TotalMinutes);
            if (totalMinutes < 60)
            {
                return Localizer.T(LocEN.W_ScheduleTest_UntilMinutes, LocFR.W_ScheduleTest_UntilMinutes, totalMinutes);
            }
            return Localizer.T(LocEN.W_ScheduleTest_UntilHours, LocFR.W_ScheduleTest_UntilHours, totalMinutes / 60, totalMinutes % 60);
        }

        public ScheduleTriggerViewModel(ScheduleTrigger trigger, IMainView mainView)
        {
            // Readouts start empty rather than null, so bindings display nothing until the clock
            // is started.
            m_nowText = m_nowDateText = m_testOffsetText = m_sunTimesText = m_nextStartText = "";
            EndModes = [
                new(ScheduleTrigger.EEndMode.Auto, new(LocEN.VSH_ScheduledTrigger_EndMode_Auto, LocFR.VSH_ScheduledTrigger_EndMode_Auto)),
                new(ScheduleTrigger.EEndMode.Duration, new(LocEN.VSH_ScheduledTrigger_EndMode_Duration, LocFR.VSH_ScheduledTrigger_EndMode_Duration)),
                new(ScheduleTrigger.EEndMode.EndTime, new(LocEN.VSH_ScheduledTrigger_EndMode_EndTime, LocFR.VSH_ScheduledTrigger_EndMode_EndTime)),];
            // Default remembered duration is 15 min = 900,000 ms, used when switching from Auto if
            // the model has no positive manual duration.
            m_manualDurationMs = 15 * 60 * 1000;
            m_mainView = mainView;
            m_trigger = trigger;
            // Each subscription here has a matching removal in Cleanup; a handler added here must
            // be removed there as well.
            trigger.IsEnabledChanged += Trigger_IsEnabledChanged;
            trigger.StartTimeChanged += trigger_StartTimeChanged;
            trigger.ActiveDaysChanged += trigger_ActiveDaysChanged;
            trigger.DurationMsChanged += trigger_DurationMsChanged;
            trigger.ManualDurationMsChanged += trigger_ManualDurationMsChanged;
            trigger.IsLoopingChanged += trigger_IsLoopingChanged;
            trigger.BlackoutOnEndChanged += trigger_BlackoutOnEndChanged;
            trigger.DateChanged += trigger_DateChanged;
            trigger.EndModeChanged += trigger_EndChanged;
            trigger.EndTimeChanged += trigger_EndChanged;
            // Only a positive model value replaces the 15-minute default.
            m_manualDurationMs = trigger.ManualDurationMs > 0 ? trigger.ManualDurationMs : m_manualDurationMs;
        }

        public StagesSequenceViewModel Sequence { get; private set; }



        /// <summary>
        /// stopClock runs first to remove the clock and schedule handlers, then each constructor
        /// subscription is removed, so the trigger no longer refers to this view model.
        /// </summary>
        public void Cleanup()
        {
            ScheduleTrigger t = m_trigger;
            stopClock();
            t.IsEnabledChanged         -= Trigger_IsEnabledChanged;
            t.StartTimeChanged         -= trigger_StartTimeChanged;
            t.ActiveDaysChanged        -= trigger_ActiveDaysChanged;
            t.DurationMsChanged        -= trigger_DurationMsChanged;
            t.ManualDurationMsChanged  -= trigger_ManualDurationMsChanged;
            t.IsLoopingChanged         -= trigger_IsLoopingChanged;
            t.BlackoutOnEndChanged     -= trigger_BlackoutOnEndChanged;
            t.DateChanged              -= trigger_DateChanged;
            t.EndModeChanged           -= trigger_EndChanged;
            t.EndTimeChanged           -= trigger_EndChanged;
        }

        private void trigger_IsLoopingChanged(ScheduleTrigger trigger) => OnPropertyChanged(nameof(IsLooping));
        private void trigger_BlackoutOnEndChanged(ScheduleTrigger trigger) => OnPropertyChanged(nameof(BlackoutOnEnd));
        private void trigger_DurationMsChanged(ScheduleTrigger trigger) { OnPropertyChanged("DisplayedDurationMs"); }
        public IMainView MainView => m_mainView;
        public ScheduleTrigger Model => m_trigger;
        /// <summary>
        /// Writes through to the model and marks the document modified; the model's
        /// IsEnabledChanged event comes back as the PropertyChanged notification.
        /// </summary>
        public bool IsEnabled { get => m_trigger.IsEnabled; set { m_trigger.IsEnabled = value; m_mainView.HasBeenModified = true; } }
        /// <summary>Always allowed</summary>
        public bool CanSetManualDuration => true;
        /// <summary>
        /// Checkbox shortcut over EndMode: true selects Auto and false selects Duration. Unchecking
        /// while in EndTime finds AutoDuration already false and leaves EndTime in place.
        /// </summary>
        public bool AutoDuration { get => EndMode == ScheduleTrigger.EEndMode.Auto; set { if (AutoDuration != value) EndMode = value ? ScheduleTrigger.EEndMode.Auto : ScheduleTrigger.EEndMode.Duration; } }
        public EndModeOption[] EndModes { get; }
        /// <summary>
        /// Changing the mode tries to keep the window length. Example: an end-time window of 2 h
        /// switched to Duration stores ManualDurationMs = 7,200,000. Duration switched to EndTime
        /// derives the end time from the current manual duration. Leaving Auto uses the remembered
        /// m_manualDurationMs. Choosing Auto leaves the manual values untouched.
        /// </summary>
        public ScheduleTrigger.EEndMode EndMode
        {
            get => m_trigger.EndMode;
            set
            {
                var previous = m_trigger.EndMode;
                // Selecting the current mode is a no-op, so it does not mark the document
                // modified.
                if (previous == value)
                {
                    return;
                }
                switch (value)
                {
                case ScheduleTrigger.EEndMode.Auto:
                    m_trigger.EndMode = ScheduleTrigger.EEndMode.Auto;
                    break;
                case ScheduleTrigger.EEndMode.Duration:
                    // Keep the total duration: carry the window over when it came from a custom end time.
                    m_trigger.ManualDurationMs = previous == ScheduleTrigger.EEndMode.EndTime ? m_trigger.EndTimeWindowMs : m_manualDurationMs;
                    m_trigger.EndMode = ScheduleTrigger.EEndMode.Duration;
                    break;
                case ScheduleTrigger.EEndMode.EndTime:
                    // Coming from Duration, the model's live manual duration is used; coming from
                    // Auto, the remembered one is used.
                    long durationMs = previous == ScheduleTrigger.EEndMode.Duration ? m_trigger.ManualDurationMs : m_manualDurationMs;
                    m_trigger.EndMode = ScheduleTrigger.EEndMode.EndTime;
                    m_trigger.setEndTimeFromDurationMs(durationMs);
                    break;
                }
                // Reached only after a real mode change; all end-related bindings are refreshed
                // because the mode decides what they display.
                m_mainView.HasBeenModified = true;
                refreshEndProperties();
            }
        }
        /// <summary>A custom end exists (a fixed duration or an end time)</summary>
        public bool HasFixedEnd => EndMode != ScheduleTrigger.EEndMode.Auto;
        /// <summary>The effective window ends after midnight</summary>
        public bool EndsNextDay => m_trigger.EndsNextDay;
        /// <summary>What the Duration box — and the time field in EndTime mode — show: the window of the active end mode.</summary>
        private long displayedDurationMs =>
            m_trigger.EndMode switch
            {
                ScheduleTrigger.EEndMode.Duration => m_trigger.ManualDurationMs,
                ScheduleTrigger.EEndMode.EndTime => m_trigger.EndTimeWindowMs,
                _ => m_trigger.DurationMs,
            };
        /// <summary>The end time shown in the end fields</summary>
        private TimeSpan displayedEndTimeRelative => m_trigger.EndMode == ScheduleTrigger.EEndMode.EndTime
            ? m_trigger.EndTimeRelative
            : m_trigger.endTimeRelativeForDurationMs(m_trigger.ManualDurationMs);
        /// <summary>
        /// Each setter rebuilds a TimeSpan from the edited part and the two current getters, so the
        /// other fields keep their values. TimeSpan normalizes overflowing parts: minutes set to 75
        /// with 0 h 0 s gives 1:15:00.
        /// </summary>
        public int EndHours { get => displayedEndTimeRelative.Hours; set => updateEndTime(new TimeSpan(value, EndMinutes, EndSeconds)); }
        public int EndMinutes { get => displayedEndTimeRelative.Minutes; set => updateEndTime(new TimeSpan(EndHours, value, EndSeconds)); }
        public int EndSeconds { get => displayedEndTimeRelative.Seconds; set => updateEndTime(new TimeSpan(EndHours, EndMinutes, value)); }
        /// <summary>
        /// Changing the end reference alters the displayed end values, so every end property is
        /// refreshed.
        /// </summary>
        public ScheduleTrigger.EStartTimeRelativeMode EndTimeMode { get => m_trigger.EndTimeRelativeMode;
            set
            {
                m_trigger.EndTimeRelativeMode = value;
                m_mainView.HasBeenModified = true;
                refreshEndProperties();
            }
        }
        /// <summary>Applies a user edit of the end, in whichever mode it is shown in</summary>
        private void updateEndTime(TimeSpan endTime)
        {
            // In EndTime mode the value is stored as the end time. In Duration and Auto it is
            // converted with durationMsUntil and stored as ManualDurationMs, so editing the end
            // fields in Auto changes the manual duration without leaving Auto.
            if (m_trigger.EndMode == ScheduleTrigger.EEndMode.EndTime)
            {
                m_trigger.EndTimeRelative = endTime;
            }
            else
            {
                m_trigger.ManualDurationMs = m_trigger.durationMsUntil(endTime);
            }
            m_mainView.HasBeenModified = true;
            refreshEndProperties();
        }
        private void trigger_EndChanged(ScheduleTrigger trigger) => refreshEndProperties();
        /// <summary>
        /// Raises notifications for every property derived from the end settings, because one model
        /// change can affect several of them. It runs after local edits and on the trigger's end,
        /// start and manual-duration events.
        /// </summary>
        private void refreshEndProperties()
        {
            OnPropertyChanged("DisplayedDurationMs");
            OnPropertyChanged(nameof(EndMode));
            OnPropertyChanged(nameof(EndHours));
            OnPropertyChanged(nameof(EndMinutes));
            OnPropertyChanged(nameof(EndSeconds));
            OnPropertyChanged(nameof(EndTimeMode));
            OnPropertyChanged("EndEndTimeStr");
            OnPropertyChanged(nameof(EndsNextDay));
            OnPropertyChanged(nameof(AutoDuration));
            OnPropertyChanged(nameof(HasFixedEnd));
            OnPropertyChanged(nameof(MinManualDurationSeconds));
            OnPropertyChanged("SchedulingInfoStr");
        }
        /// <summary>
        /// Notifies first, then remembers the value; only positive durations are kept, so a later
        /// mode switch restores the last real window.
        /// </summary>
        private void trigger_ManualDurationMsChanged(ScheduleTrigger trigger, long durationMs) { onManualDurationChanged(); if (durationMs > 0) m_manualDurationMs = durationMs; }
        private void onManualDurationChanged()
        {
            OnPropertyChanged("ManualDurationHoursMinutesSecondsStr");
            OnPropertyChanged("SchedulingInfoStr");
            OnPropertyChanged(nameof(ManualDurationHours));
            OnPropertyChanged(nameof(ManualDurationMinutes));
            OnPropertyChanged(nameof(ManualDurationSeconds));
            refreshEndProperties();
        }
        /// <summary>
        /// Days are added into hours, so a 26 h window shows 26 and not 2. The value comes from
        /// displayedDurationMs, so the fields show the window of the active mode.
        /// </summary>
        public int ManualDurationHours { get
            { 
                var ts = TimeSpan.FromMilliseconds(displayedDurationMs);
                return ts.Hours + ts.Days * 24;
            }
            set => updateManualDurationMs(value, ManualDurationMinutes, ManualDurationSeconds); }
        public int ManualDurationMinutes { get => TimeSpan.FromMilliseconds(displayedDurationMs).Minutes; set => updateManualDurationMs(ManualDurationHours, value, ManualDurationSeconds); }
        public int ManualDurationSeconds { get => TimeSpan.FromMilliseconds(displayedDurationMs).Seconds; set => updateManualDurationMs(ManualDurationHours, ManualDurationMinutes, value); }
        /// <summary>
        /// With a fixed end, zero hours and zero minutes force at least 1 second, which keeps the
        /// window from reaching zero; in Auto, or when hours or minutes are set, the minimum is 0.
        /// </summary>
        public int MinManualDurationSeconds => AutoDuration ? 0 : (ManualDurationHours == 0 && ManualDurationMinutes == 0 ? 1 : 0);
        private void updateManualDurationMs(int hours, int minutes, int seconds)
        {
            // Clamped to at least 1000 ms, so 0:00:00 becomes 1 s. In EndTime mode the same window
            // is turned into an end time instead of a duration.
            long ms = Math.Max(1000, (long)new TimeSpan(hours, minutes, seconds).TotalMilliseconds);
            // In EndTime mode the edited window is the custom end, not Duration
            if (m_trigger.EndMode == ScheduleTrigger.EEndMode.EndTime)
            {
                m_trigger.setEndTimeFromDurationMs(ms);
            }
            else
            {
                m_trigger.ManualDurationMs = ms;
            }
            m_mainView.HasBeenModified = true;
            OnPropertyChanged("ManualDurationHoursMinutesSecondsStr");
        }
        public bool IsLooping { get => m_trigger.IsLooping; set { m_trigger.IsLooping = value; m_mainView.HasBeenModified = true; } }
        public bool BlackoutOnEnd { get => m_trigger.BlackoutOnEnd; set { m_trigger.BlackoutOnEnd = value; m_mainView.HasBeenModified = true; } }

        /// <summary>
        /// Builds a new three-item array on each read, in the order midnight, sunrise, sunset.
        /// </summary>
        public ScheduleTrigger.EStartTimeRelativeMode[] StartTimeModes =>
            [ScheduleTrigger.EStartTimeRelativeMode.Midnight, ScheduleTrigger.EStartTimeRelativeMode.Sunrise, ScheduleTrigger.EStartTimeRelativeMode.Sunset];
        /// <summary>
        /// Same recomposition as the end fields: the edited part plus the two current parts become
        /// the new relative start.
        /// </summary>
        public int StartHours { get => m_trigger.StartTimeRelative.Hours; set { m_trigger.StartTimeRelative = new TimeSpan(value, StartMinutes, StartSeconds); m_mainView.HasBeenModified = true; } }
        public int StartMinutes { get => m_trigger.StartTimeRelative.Minutes; set { m_trigger.StartTimeRelative = new TimeSpan(StartHours, value, StartSeconds); m_mainView.HasBeenModified = true; } }
        public int StartSeconds { get => m_trigger.StartTimeRelative.Seconds; set { m_trigger.StartTimeRelative = new TimeSpan(StartHours, StartMinutes, value); m_mainView.HasBeenModified = true; } }
        public ScheduleTrigger.EStartTimeRelativeMode StartTimeMode { get => m_trigger.StartTimeRelativeMode; set { m_trigger.StartTimeRelativeMode = value; m_mainView.HasBeenModified = true; } }
        /// <summary>
        /// Uses the trigger's StartTime, not the StartTimeRelative that the Start fields edit, cast
        /// to whole milliseconds.
        /// </summary>
        public int StartTimeMs => (int)m_trigger.StartTime.TotalMilliseconds;
        public string StartTimeStr => formatStartTime(m_trigger);

        /// <summary>Start time as text, e.g. 18:30, sunset-15min</summary>
        public static string formatStartTime(ScheduleTrigger trigger)
        {
            if (formatDays(trigger) == UNSCHEDULED) return "";
            // A zero offset from midnight is shown as midnight.
            if (trigger.StartTimeRelative.TotalMilliseconds == 0 && trigger.StartTimeRelativeMode == ScheduleTrigger.EStartTimeRelativeMode.Midnight)
                return DateTime.Today.ToLongTimeString();
            string result = "";
            if (trigger.StartTimeRelativeMode == ScheduleTrigger.EStartTimeRelativeMode.Sunrise) result = "▲";
            if (trigger.StartTimeRelativeMode == ScheduleTrigger.EStartTimeRelativeMode.Sunset) result = "▼";
            // In midnight mode result is still empty, so the clock time is always written; in the
            // sun modes the offset is written only when non-zero.
            if (result == "" || trigger.StartTimeRelative.TotalMilliseconds != 0)
            {
                if (trigger.StartTimeRelativeMode == ScheduleTrigger.EStartTimeRelativeMode.Midnight)
                    result += (DateTime.Today + trigger.StartTimeRelative).ToLongTimeString();
                else
                {
                    if (result != "") result += " ";
                    result += ViewConstants.formatTimeHoursMinutesSeconds(trigger.StartTimeRelative.TotalMilliseconds);
                }
            }
            return result;
        }

        public string DaysStr => formatDays(m_trigger);
        /// <summary>Days (and date range, if any) as text. Monday/Tuesday or Every day</summary>
        public static string formatDays(ScheduleTrigger trigger)
        {
            string result = "";
            long daysOrder = 255 - (computeDaysOrder(trigger) & 0xFF);
            if (daysOrder == 2 + 128) result = LocEN.W_Weekend;
            else if (daysOrder == 254) result = LocEN.W_Everyday;
            else if (daysOrder == 124) result = LocEN.W_Weekdays;
            else
            {
                string[] weekDaysLoc = [LocEN.W_SundaysInitial, LocEN.W_Mondays, LocEN.W_Tuesdays, LocEN.W_Wednesdays, LocEN.W_Thursdays, LocEN.W_Fridays, LocEN.W_Saturdays];
                int i = 0;
                foreach (var active in trigger.ActiveDays)
                {
                    if (active)
                    {
                        result += weekDaysLoc[i];
                    }
                    ++i;
                }
                // No active day returns the sentinel at once, before any date-range text is added.
                if (result == "") return UNSCHEDULED;
            }
            // Jan 1 to Dec 31 adds no date text. A single day replaces the weekday list with the
            // every-year date. A range within one month is written as days, then the month name in
            // front. A range across months names both months.
            bool dateFullRange = (trigger.StartMonth == 1 && trigger.StartDayOfMonth == 1 && trigger.EndMonth == 12 && trigger.EndDayOfMonth == 31);
            int startDay = trigger.StartDayOfMonth;
            int endDay = trigger.EndDayOfMonth;
            if (!dateFullRange)
            {
                if (trigger.StartMonth == trigger.EndMonth)
                {
                    if (trigger.StartDayOfMonth == trigger.EndDayOfMonth) result = string.Format(CultureInfo.CurrentCulture, LocEN.W_Scheduling_OnEveryYear, startDay);
                    else result = string.Format(CultureInfo.CurrentCulture, LocEN.W_Scheduling_FromDayTo, startDay, endDay) + ", " + result;
                    result = m_months[trigger.StartMonth - 1] + ", " + result;
                }
                else
                {
                    result = string.Format(CultureInfo.CurrentCulture, LocEN.W_Scheduling_FromDayInMonthToDayInMonth, m_months[trigger.StartMonth - 1], startDay, m_months[trigger.EndMonth - 1], endDay) + ", " + result;
                }
            }
            return result;
        }
        public long DaysOrder => computeDaysOrder(m_trigger);
        /// <summary>
        /// Sums 2^(Length - n) for each active day n and subtracts the sum from 255, so triggers
        /// with more days and earlier days get smaller values. A date range adds (month*31 + day)
        /// shifted left by 8, above the low 8 bits. Example: Monday only from March 5 gives 255-64
        /// = 191 plus 98&lt;&lt;8 = 25088, total 25279.
        /// </summary>
        private static long computeDaysOrder(ScheduleTrigger trigger)
        {
            long daysOrder = 0;
            int n = 0;
            foreach (var i in trigger.ActiveDays)
            {
                if (i) daysOrder += (int)Math.Pow(2, trigger.ActiveDays.Length - n);
                ++n;
            }
            daysOrder = 255-daysOrder;
            if (!(trigger.StartMonth == 1 && trigger.StartDayOfMonth == 1 && trigger.EndMonth == 12 && trigger.EndDayOfMonth == 31))
            {
                daysOrder += (trigger.StartMonth * 31 + trigger.StartDayOfMonth) << 8;
            }
            return daysOrder;
        }
        /// <summary>
        /// False for a single-date range, because formatDays drops the weekday list in that case.
        /// </summary>
        public bool CanSelectActiveDays => !(m_trigger.StartMonth == m_trigger.EndMonth && m_trigger.StartDayOfMonth == m_trigger.EndDayOfMonth);
        /// <summary>
        /// Localized names in month order; the position in this list is the month index used by
        /// StartMonthIndex and EndMonthIndex.
        /// </summary>
        public IEnumerable<string> Months => m_months.Select(a => a.Value);
        /// <summary>
        /// A month list that loses its selection (index -1, e.g. while its items are replaced)
        /// leaves the month unchanged.
        /// </summary>
        public int StartMonthIndex { get => m_trigger.StartMonth - 1; set { if (value >= 0) m_trigger.StartMonth = value + 1; } }
        public int StartDay { get => m_trigger.StartDayOfMonth; set => m_trigger.StartDayOfMonth = value; }
        /// <summary>
        /// Converts between the 1-based model month and the 0-based list index; a negative index is
        /// ignored, as for StartMonthIndex.
        /// </summary>
        public int EndMonthIndex { get => m_trigger.EndMonth - 1; set { if (value >= 0) m_trigger.EndMonth = value + 1; } }
        public int EndDay { get => m_trigger.EndDayOfMonth; set => m_trigger.EndDayOfMonth = value; }
        public void resetStartEndDate() => m_trigger.resetDate();
        private void Trigger_IsEnabledChanged(object sender, bool a) => OnPropertyChanged(nameof(IsEnabled));
        /// <summary>
        /// Marks the document modified here, because no setter in this class changes active days.
        /// </summary>
        private void trigger_ActiveDaysChanged(ScheduleTrigger trigger) { OnPropertyChanged(nameof(DaysStr)); OnPropertyChanged(nameof(CanSelectActiveDays)); OnPropertyChanged(nameof(DaysOrder)); m_mainView.HasBeenModified = true; }
        /// <summary>
        /// The day setters do not set HasBeenModified, so this date event does it, along with
        /// refreshing every date-dependent text.
        /// </summary>
        private void trigger_DateChanged(ScheduleTrigger trigger) {
            OnPropertyChanged("SchedulingInfoStr");
            OnPropertyChanged(nameof(DaysStr));
            OnPropertyChanged(nameof(StartMonthIndex));
            OnPropertyChanged(nameof(StartDay));
            OnPropertyChanged(nameof(EndMonthIndex));
            OnPropertyChanged(nameof(EndDay));
            OnPropertyChanged(nameof(DaysOrder));
            m_mainView.HasBeenModified = true;
        }
        /// <summary>
        /// End properties are refreshed too, so end values that the trigger derives are read again
        /// after the start changes.
        /// </summary>
        private void trigger_StartTimeChanged(ScheduleTrigger trigger) {
            OnPropertyChanged(nameof(StartTimeStr));
            OnPropertyChanged("SchedulingInfoStr");
            OnPropertyChanged(nameof(StartTimeMode));
            OnPropertyChanged(nameof(StartHours));
            OnPropertyChanged(nameof(StartMinutes));
            OnPropertyChanged(nameof(StartSeconds));
            refreshEndProperties();
        }
        /// <summary>
        /// Static list shared by all instances, with index = month - 1; formatDays and Months read
        /// it.
        /// </summary>
        private static List<LocalizedString> m_months = new([new (LocEN.M_January, LocFR.M_January), new (LocEN.M_February,LocFR.M_February),new (LocEN.M_March,LocFR.M_March),
            new (LocEN.M_April, LocFR.M_April),new (LocEN.M_May, LocFR.M_May),new (LocEN.M_June, LocFR.M_June),new (LocEN.M_July, LocFR.M_July),new (LocEN.M_August, LocFR.M_August),
            new (LocEN.M_September, LocFR.M_September),new (LocEN.M_October, LocFR.M_October),new (LocEN.M_November, LocFR.M_November),new (LocEN.M_December, LocFR.M_December)]);
        private ScheduleTrigger m_trigger;
        /// <summary>
        /// True between startClock and stopClock; it prevents double subscription and cancels
        /// refreshes already queued on the dispatcher.
        /// </summary>
        private bool m_isClockRunning;
        /// <summary>Test clock readouts (computed on demand when the panel refreshes)</summary>
        private string m_nowText, m_nowDateText, m_testOffsetText, m_sunTimesText, m_nextStartText;
        private IMainView m_mainView;
        /// <summary>Remembered detailed value, kept while the end is temporarily the end time.</summary>
        private long m_manualDurationMs;

        /// <summary>
        /// Pairs an end mode with its label for a selection list. The label text is read from the
        /// LocalizedString once, when the option is built, and ToString returns it so the list
        /// shows the text.
        /// </summary>
        public sealed class EndModeOption
        {
            public EndModeOption(ScheduleTrigger.EEndMode value, LocalizedString label)
            {
                Value = value;
                Label = label.Value;
            }
            public ScheduleTrigger.EEndMode Value { get; }
            public string Label { get; }
            public override string ToString() => Label;
        }
    }
}
