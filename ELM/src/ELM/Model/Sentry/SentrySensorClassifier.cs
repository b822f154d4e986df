using ELM.Model.Devices;

namespace ELM.Model.Sentry
{
    /// <summary>
    /// Sorts a sensor reading into the classes a rule can name, by the unit the sensor reports.
    /// </summary>
    public static class SentrySensorClassifier
    {
        public static SentrySensorClass Classify(SensorReading reading)
        {
            switch (SensorChartMath.DimensionOf(reading.Unit))
            {
                case SensorDimension.Temperature: return SentrySensorClass.Temperature;
                case SensorDimension.Voltage: return SentrySensorClass.Voltage;
                case SensorDimension.Current: return SentrySensorClass.Current;
                default: return SentrySensorClass.Any;
            }
        }

        /// <summary>
        /// A rule for any class matches every sensor.
        /// </summary>
        public static bool Matches(SensorReading reading, SentrySensorClass sensorClass)
        {
            return sensorClass == SentrySensorClass.Any || Classify(reading) == sensorClass;
        }
    }
}
