/*
 * Holds string constants: the attribute names a schedule trigger is saved and loaded under, the
 * message prefix for a failed schedule load, and the sensor history sampler's thread name and log
 * texts. Being const, each value is compiled into the code that uses it, and changing an attribute
 * string changes which name a saved file must carry.
 */
namespace ELM.Properties
{
    /// <summary>
    /// The attribute names a schedule trigger is saved under, and its load error text. Names the
    /// older playlists used for the same values keep their spelling.
    /// </summary>
    internal static class Resources
    {
        public const string SerializeScheduleItemIsEnabled = "isEnabled";
        public const string SerializeScheduleItemStartTime = "startTime";
        /// <summary>
        /// The stored name differs from the constant's name; only the string value decides what a
        /// file must contain.
        /// </summary>
        public const string SerializeScheduleItemStartMode = "startTimeRelativeMode";
        public const string SerializeScheduleDurationMs = "manualDurationMs";
        public const string SerializeScheduleItemEndMode = "endMode";
        public const string SerializeScheduleItemEndTime = "endTime";
        public const string SerializeScheduleItemEndTimeMode = "endTimeRelativeMode";
        public const string SerializeScheduleItemStartMonth = "startMonth";
        public const string SerializeScheduleItemStartDayOfMonth = "startDayOfMonth";
        public const string SerializeScheduleItemEndMonth = "endMonth";
        public const string SerializeScheduleItemEndDayOfMonth = "endDayOfMonth";
        public const string SerializeScheduleItemDayOfWeekMask = "activeDays";
        public const string SerializeScheduleItemIsLooping = "isLooping";
        public const string SerializeScheduleBlackoutOnEnd = "blackoutOnEnd";
        /// <summary>
        /// Ends in a space so that the sequence's name can follow directly.
        /// </summary>
        public const string ExceptionMessageSequenceRefLoad = "Error loading the schedule of sequence ";
        public const string SensorHistoryPumpThread = "Sensor history sampler";
        public const string ServerSensorHistorySampleFailedLog = "Sensor history could not sample the device registry";
        public const string ServerSensorHistoryRetentionFailedLog = "Sensor history retention could not delete old days";
        public const string ServerSensorHistoryWriteFailedLog = "Sensor history could not write a sample";
        public const string ServerSensorHistoryQueryFailedLog = "Sensor history could not be read";
        public const string ServerSensorHistoryBudgetFailedLog = "Sensor history could not keep to its disk budget";
        /// <summary>
        /// A composite format string: {0} takes the budget in MB and {1} the number of day files
        /// deleted.
        /// </summary>
        public const string ServerSensorHistoryBudgetDeletedLogFormat = "Sensor history over its {0} MB disk budget: {1} day files deleted";
    }
}
