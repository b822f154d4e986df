using System;

namespace ELM.Model.Devices
{
    /// <summary>
    /// One sample of a numeric sensor: a reading already converted to its engineering unit,
    /// stamped at the moment it was fetched.
    /// </summary>
    public readonly struct SensorPoint : IEquatable<SensorPoint>
    {
        public SensorPoint(DateTime timestampUtc, double value)
        {
            TimestampUtc = timestampUtc;
            Value = value;
        }

        public DateTime TimestampUtc { get; }

        public double Value { get; }

        /// <summary>
        /// Exact double comparison: two readings that differ only by rounding count as different
        /// points.
        /// </summary>
        public bool Equals(SensorPoint other) => TimestampUtc == other.TimestampUtc && Value == other.Value;
        public override bool Equals(object? obj) => obj is SensorPoint other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(TimestampUtc, Value);
    }
}
