/*
 * English display texts for the schedule trigger, in groups: test-clock readouts, end-mode names,
 * day-set names, two-letter weekday initials, date-range patterns and month names; the brace
 * markers are composite-format slots filled in argument order.
 */
namespace ELM.ViewModel.Scheduler
{
    /// <summary>
    /// English texts of the schedule trigger's readouts: days, months, end modes and the test clock.
    /// </summary>
    internal static class LocEN
    {
        public const string W_ScheduleTest_OffsetText = "Test offset: {0}";
        public const string W_ScheduleTest_Sun = "Sun";
        public const string W_ScheduleTest_Moon = "Moon";
        public const string W_ScheduleTest_NextNotToday = "Next start at {0}, not today";
        public const string W_ScheduleTest_NextNow = "Starts now ({0})";
        /// <summary>
        /// Needs two arguments: formatting with 08:00 and 5 min gives Next start at 08:00, in 5
        /// min.
        /// </summary>
        public const string W_ScheduleTest_NextUntil = "Next start at {0}, in {1}";
        public const string W_ScheduleTest_UntilSeconds = "{0} s";
        public const string W_ScheduleTest_UntilMinutes = "{0} min";
        /// <summary>
        /// Hours go in {0} and minutes in {1}, so 1 and 30 give 1 h 30 min.
        /// </summary>
        public const string W_ScheduleTest_UntilHours = "{0} h {1} min";
        public const string VSH_ScheduledTrigger_EndMode_Auto = "Auto";
        public const string VSH_ScheduledTrigger_EndMode_Duration = "Duration";
        public const string VSH_ScheduledTrigger_EndMode_EndTime = "End time";
        public const string W_Weekend = "Weekend";
        public const string W_Everyday = "Every day";
        public const string W_Weekdays = "Weekdays";
        /// <summary>
        /// The initials run from Sunday to Saturday; this key alone carries the word Initial in its
        /// name.
        /// </summary>
        public const string W_SundaysInitial = "Su";
        public const string W_Mondays = "Mo";
        public const string W_Tuesdays = "Tu";
        public const string W_Wednesdays = "We";
        public const string W_Thursdays = "Th";
        public const string W_Fridays = "Fr";
        public const string W_Saturdays = "Sa";
        public const string W_Scheduling_OnEveryYear = "day {0} every year";
        public const string W_Scheduling_FromDayTo = "from day {0} to {1}";
        /// <summary>
        /// Four slots filled in order, so 3, March, 10, April give from 3 March to 10 April.
        /// </summary>
        public const string W_Scheduling_FromDayInMonthToDayInMonth = "from {0} {1} to {2} {3}";
        public const string M_January = "January";
        public const string M_February = "February";
        public const string M_March = "March";
        public const string M_April = "April";
        public const string M_May = "May";
        public const string M_June = "June";
        public const string M_July = "July";
        public const string M_August = "August";
        public const string M_September = "September";
        public const string M_October = "October";
        public const string M_November = "November";
        public const string M_December = "December";
    }
}
