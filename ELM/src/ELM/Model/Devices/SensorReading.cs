using System;
using System.Globalization;

namespace ELM.Model.Devices;

/// <summary>
/// One RDM sensor's last-known reading on a device, plus its static
/// definition (name, unit, prefix, range, normal band, lowest/highest).
/// </summary>
public readonly struct SensorReading : IEquatable<SensorReading>
{
    /// <param name="sensorNumber">RDM sensor slot index.</param>
    /// <param name="name">Sensor description. Null is stored as empty.</param>
    /// <param name="value">Scale by <see cref="Prefix"/> via
    /// <see cref="ScaledValue"/>; <see cref="ValueText"/> is the display string.</param>
    /// <param name="lowest">Lowest recorded value (raw, before prefix).</param>
    /// <param name="highest">Highest recorded value (raw, before prefix).</param>
    /// <param name="unit">RDM unit code.</param>
    /// <param name="timestampUtc">When this reading was taken.</param>
    /// <param name="rangeMin">Sensor Definition <c>range_min_value</c>
    /// (raw, before prefix). 0 with <paramref name="rangeMax"/> 0 = not declared.</param>
    /// <param name="rangeMax">Sensor Definition <c>range_max_value</c> (raw, before prefix).</param>
    /// <param name="normalMin">Sensor Definition <c>normal_min_value</c> (raw, before prefix).
    /// 0 with <paramref name="normalMax"/> 0 = no normal band coded.</param>
    /// <param name="normalMax">Sensor Definition <c>normal_max_value</c> (raw, before prefix).</param>
    /// <param name="prefix">RDM prefix code applied by <see cref="RdmSensorPrefix"/>.</param>
    /// <param name="hasValue">False for definition-only rows without a read value.</param>
    public SensorReading(
        byte sensorNumber,
        string name,
        short value,
        short lowest,
        short highest,
        byte unit,
        DateTime timestampUtc,
        short rangeMin,
        short rangeMax,
        short normalMin,
        short normalMax,
        byte prefix = 0,
        bool hasValue = true)
    {
        SensorNumber = sensorNumber;
        // Null names are stored as empty so Equals, hashing and ToString never see null.
        Name = name ?? "";
        Value = value;
        Lowest = lowest;
        Highest = highest;
        Unit = unit;
        TimestampUtc = timestampUtc;
        RangeMin = rangeMin;
        RangeMax = rangeMax;
        NormalMin = normalMin;
        NormalMax = normalMax;
        Prefix = prefix;
        HasValue = hasValue;
    }

    /// <summary>Construct without range/normal bands — they default to 0
    /// (treated as "not declared").</summary>
    public SensorReading(byte sensorNumber, string name, short value, short lowest, short highest,
        byte unit, DateTime timestampUtc)
        : this(sensorNumber, name, value, lowest, highest, unit, timestampUtc, 0, 0, 0, 0, 0, true) { }

    /// <summary>
    /// The default struct value has a null Name despite the initializer, because initializers run
    /// only through a constructor.
    /// </summary>
    public byte SensorNumber { get; }
    public string Name { get; } = "";
    public short Value { get; }
    public short Lowest { get; }
    public short Highest { get; }
    public byte Unit { get; }
    public DateTime TimestampUtc { get; }
    /// <summary>Declared sensor range min (raw).</summary>
    public short RangeMin { get; }
    /// <summary>Declared sensor range max (raw).</summary>
    public short RangeMax { get; }
    /// <summary>Declared normal band low (raw).</summary>
    public short NormalMin { get; }
    /// <summary>Declared normal band high (raw).</summary>
    public short NormalMax { get; }
    /// <summary>True when the declared range looks populated (any non-zero range value).</summary>
    public bool HasDeclaredRange => RangeMin != 0 || RangeMax != 0;
    /// <summary>True when normal_min / normal_max represent a real band (not 0/0).</summary>
    public bool HasNormalBand => NormalMin != 0 || NormalMax != 0;
    /// <summary>RDM prefix code.</summary>
    public byte Prefix { get; }
    /// <summary>False for definition-only rows without a read value.</summary>
    public bool HasValue { get; }

    /// <summary>Current value scaled by <see cref="Prefix"/>.</summary>
    public double ScaledValue => RdmSensorPrefix.Apply(Value, Prefix);
    /// <summary>Scaled lowest recorded value.</summary>
    public double ScaledLowest => RdmSensorPrefix.Apply(Lowest, Prefix);
    /// <summary>Scaled highest recorded value.</summary>
    public double ScaledHighest => RdmSensorPrefix.Apply(Highest, Prefix);

    /// <summary>Current value formatted with its prefix for display.</summary>
    public string ValueText => RdmSensorPrefix.Format(Value, Prefix);

    /// <summary>Returns a copy with <see cref="Value"/> and <see cref="TimestampUtc"/>
    /// replaced and <see cref="HasValue"/> set; every other field is kept.</summary>
    public SensorReading WithValue(short value, DateTime timestampUtc) => new(
        SensorNumber, Name, value, Lowest, Highest, Unit, timestampUtc,
        RangeMin, RangeMax, NormalMin, NormalMax, Prefix, true);

    /// <summary>
    /// Every field takes part, including TimestampUtc, so two readings with the same value but
    /// different times are not equal. GetHashCode must hash the same field set.
    /// </summary>
    public bool Equals(SensorReading other) =>
        SensorNumber == other.SensorNumber
        && string.Equals(Name, other.Name, StringComparison.Ordinal)
        && Value == other.Value
        && Lowest == other.Lowest
        && Highest == other.Highest
        && Unit == other.Unit
        && TimestampUtc == other.TimestampUtc
        && RangeMin == other.RangeMin
        && RangeMax == other.RangeMax
        && NormalMin == other.NormalMin
        && NormalMax == other.NormalMax
        && Prefix == other.Prefix
        && HasValue == other.HasValue;

    public override bool Equals(object? obj) => obj is SensorReading other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(SensorNumber);
        hash.Add(Name);
        hash.Add(Value);
        hash.Add(Lowest);
        hash.Add(Highest);
        hash.Add(Unit);
        hash.Add(TimestampUtc);
        hash.Add(RangeMin);
        hash.Add(RangeMax);
        hash.Add(NormalMin);
        hash.Add(NormalMax);
        hash.Add(Prefix);
        hash.Add(HasValue);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Invariant culture keeps the log text identical across machine locales; raw values are
    /// printed, not prefix-scaled.
    /// </summary>
    public override string ToString() => string.Format(
        CultureInfo.InvariantCulture,
        "Sensor {0} \"{1}\" value={2} lowest={3} highest={4} range={5}..{6} normal={7}..{8} unit={9} prefix={10}",
        SensorNumber, Name, Value, Lowest, Highest, RangeMin, RangeMax, NormalMin, NormalMax, Unit, Prefix);
}
