/*
 * Mirrors 24 keys of the English table, covering the nine test-clock readouts, the three end modes
 * and the twelve months, each bound to the matching LocEN constant.
 */
namespace ELM.ViewModel.Scheduler
{
    /// <summary>
    /// The French table of the schedule trigger's readouts. No French text is in the tree, so each
    /// entry is the English one.
    /// </summary>
    internal static class LocFR
    {
        /// <summary>
        /// Each entry is a constant expression, so the compiler copies the English text in at build
        /// time; a change in LocEN reaches these values only after a rebuild, and any one entry can
        /// take its own French text without touching the others.
        /// </summary>
        public const string W_ScheduleTest_OffsetText = LocEN.W_ScheduleTest_OffsetText;
        public const string W_ScheduleTest_Sun = LocEN.W_ScheduleTest_Sun;
        public const string W_ScheduleTest_Moon = LocEN.W_ScheduleTest_Moon;
        public const string W_ScheduleTest_NextNotToday = LocEN.W_ScheduleTest_NextNotToday;
        public const string W_ScheduleTest_NextNow = LocEN.W_ScheduleTest_NextNow;
        public const string W_ScheduleTest_NextUntil = LocEN.W_ScheduleTest_NextUntil;
        public const string W_ScheduleTest_UntilSeconds = LocEN.W_ScheduleTest_UntilSeconds;
        public const string W_ScheduleTest_UntilMinutes = LocEN.W_ScheduleTest_UntilMinutes;
        /// <summary>
        /// A French replacement has to keep the slots usable if the text goes through
        /// string.Format: dropping {1} still works with two arguments, but adding {2} throws a
        /// FormatException.
        /// </summary>
        public const string W_ScheduleTest_UntilHours = LocEN.W_ScheduleTest_UntilHours;
        public const string VSH_ScheduledTrigger_EndMode_Auto = LocEN.VSH_ScheduledTrigger_EndMode_Auto;
        public const string VSH_ScheduledTrigger_EndMode_Duration = LocEN.VSH_ScheduledTrigger_EndMode_Duration;
        public const string VSH_ScheduledTrigger_EndMode_EndTime = LocEN.VSH_ScheduledTrigger_EndMode_EndTime;
        public const string M_January = LocEN.M_January;
        public const string M_February = LocEN.M_February;
        public const string M_March = LocEN.M_March;
        public const string M_April = LocEN.M_April;
        public const string M_May = LocEN.M_May;
        public const string M_June = LocEN.M_June;
        public const string M_July = LocEN.M_July;
        public const string M_August = LocEN.M_August;
        public const string M_September = LocEN.M_September;
        public const string M_October = LocEN.M_October;
        public const string M_November = LocEN.M_November;
        public const string M_December = LocEN.M_December;
    }
}
