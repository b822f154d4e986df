/*
 * Immutable pair of a UTC timestamp and a numeric value, set once through the constructor.
 */
namespace ELM.Model.RemoteAccess.History
{
    using System;

    public readonly struct StoredSample
    {
        public StoredSample(DateTime timestampUtc, double value)
        {
            TimestampUtc = timestampUtc;
            Value = value;
        }

        public DateTime TimestampUtc { get; }
        public double Value { get; }
    }
}
