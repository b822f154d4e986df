/*
 * Supplies sensor descriptors and display-label helpers for simulated devices.
 * VirtualSensorDescriptor is an immutable record of one sensor's type and unit bytes, its full
 * range, its normal band and its nominal value. VirtualSensorCatalog holds a fixed table of these
 * and exposes it either whole or as a three-entry default set. It also turns raw type and unit
 * bytes into display text through the RDM SensorDefinition enums. VirtualRig copies each chosen
 * descriptor into a VirtualSensor and uses the descriptor's position in the list as the sensor
 * number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ELM.Model.Simulation
{
    public sealed class VirtualSensorDescriptor
    {
        /// <summary>
        /// A null name is stored as an empty string; the numeric values are stored as given, with
        /// no check that the range, normal band and nominal value are ordered against each other.
        /// </summary>
        public VirtualSensorDescriptor(string name, byte type, byte unit, short min, short max, short normalMin, short normalMax, short nominal)
        {
            Name = name ?? "";
            Type = type;
            Unit = unit;
            Min = min;
            Max = max;
            NormalMin = normalMin;
            NormalMax = normalMax;
            Nominal = nominal;
        }
        public string Name { get; }
        public byte Type { get; }
        public byte Unit { get; }
        public short Min { get; }
        public short Max { get; }
        public short NormalMin { get; }
        public short NormalMax { get; }
        public short Nominal { get; }
    }
    public static class VirtualSensorCatalog
    {
        // The codes below are the E1.20 number space (see Acn.Rdm.Packets.Sensors.SensorDefinition).
        // Named locally so the table stays readable.
        const byte TEMPERATURE = 0x00;
        const byte VOLTAGE = 0x01;
        const byte CURRENT = 0x02;
        const byte FREQUENCY = 0x03;
        const byte RESISTANCE = 0x04;
        const byte POWER = 0x05;
        const byte ILLUMINANCE = 0x18;
        const byte LUMINOUS_INTENSITY = 0x16;
        const byte TIME = 0x10;
        const byte HUMIDITY = 0x1F;
        const byte U_NONE = 0x00;
        const byte U_CENTIGRADE = 0x01;
        const byte U_VOLTS_DC = 0x02;
        const byte U_AMPERE_DC = 0x05;
        const byte U_HERTZ = 0x08;
        const byte U_OHM = 0x09;
        const byte U_WATT = 0x0A;
        const byte U_SECOND = 0x15;
        const byte U_CANDELA = 0x18;
        const byte U_LUX = 0x1A;
        /// <summary>
        /// Entry order matters: Defaults takes the first three entries by index, and
        /// VirtualRig.SeedSensorsFrom numbers sensors by their position in whatever list it
        /// receives.
        /// </summary>
        static readonly VirtualSensorDescriptor[] s_all = new VirtualSensorDescriptor[]
        {
            new VirtualSensorDescriptor("Temperature", TEMPERATURE, U_CENTIGRADE, 0, 100,    15, 45,    25),
            new VirtualSensorDescriptor("Voltage",     VOLTAGE,     U_VOLTS_DC,   0, 300,    210, 250,  230),
            new VirtualSensorDescriptor("Current",     CURRENT,     U_AMPERE_DC,  0, 50,     0,  10,     2),
            new VirtualSensorDescriptor("Frequency",   FREQUENCY,   U_HERTZ,      0, 100,    49,  51,    50),
            new VirtualSensorDescriptor("Power",       POWER,       U_WATT,       0, 1000,   0, 800,     150),
            new VirtualSensorDescriptor("Resistance",  RESISTANCE,  U_OHM,        0, 1000,   0, 500,     100),
            new VirtualSensorDescriptor("Humidity",    HUMIDITY,    U_NONE,       0, 100,    30, 60,     45),
            new VirtualSensorDescriptor("Illuminance", ILLUMINANCE, U_LUX,        0, 2000,   100, 1500,  800),
            new VirtualSensorDescriptor("Luminous Intensity", LUMINOUS_INTENSITY, U_CANDELA, 0, 10000, 0, 8000, 5000),
            new VirtualSensorDescriptor("Time",        TIME,        U_SECOND,     0, 32000,  0, 30000,  1000),
        };
        /// <summary>
        /// Hands out the shared table itself, not a copy.
        /// </summary>
        public static IReadOnlyList<VirtualSensorDescriptor> All { get { return s_all; } }
        // The first three entries; the fallback when build options carry no sensor list.
        public static IReadOnlyList<VirtualSensorDescriptor> Defaults
        {
            // A fresh three-element array is built on every read, so two callers never share the
            // same Defaults list.
            get { return new VirtualSensorDescriptor[] { s_all[0], s_all[1], s_all[2] }; }
        }
        // Human-readable symbol for the raw unit byte carried in a SENSOR_VALUE frame.
        public static string UnitLabel(byte unitCode)
        {
            // A defined code returns the enum member's name; any other byte returns its decimal
            // value wrapped as Unit(n), formatted with the invariant culture so the digits do not
            // change with the locale.
            if (Enum.IsDefined(typeof(Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit), (int)unitCode))
            {
                return ((Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit)unitCode).ToString();
            }
            return "Unit(" + unitCode.ToString(CultureInfo.InvariantCulture) + ")";
        }
        // SI symbol per unit, empty for unitless; unknown codes fall back to UnitLabel.
        public static string UnitSymbol(byte unitCode)
        {
            // Casting an arbitrary byte to the enum does not throw. None maps to an empty string
            // so unitless values print bare, and any code without a case below, whether undefined
            // or defined but not listed, falls through to UnitLabel and gets the member name or
            // the Unit(n) form.
            switch ((Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit)unitCode)
            {
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.None: return "";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Centigrade: return "°C";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.VoltsDC: return "V";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.VoltsACPeak: return "V AC";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.VoltsACRms: return "V AC RMS";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.AmpereDC: return "A";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.AmpereACPeak: return "A AC";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.AmpereACRms: return "A AC RMS";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Hertz: return "Hz";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Ohm: return "Ω";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Watt: return "W";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Kilogram: return "kg";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Meters: return "m";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.MetersSquared: return "m²";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.MetersCubed: return "m³";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.KilogrammesPerMeterCubed: return "kg/m³";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.MetersPerSecond: return "m/s";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.MetersPerSecondSquared: return "m/s²";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Newton: return "N";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Joule: return "J";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Pascal: return "Pa";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Second: return "s";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Degree: return "°";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Steradian: return "sr";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Candela: return "cd";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Lumen: return "lm";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Lux: return "lx";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Ire: return "IRE";
                case Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit.Byte: return "B";
                default: return UnitLabel(unitCode);
            }
        }
        // Human-readable label for a type byte.
        public static string TypeLabel(byte typeCode)
        {
            // Same scheme as UnitLabel but for sensor types: the member name when the code is
            // defined, otherwise Type(n) with invariant-culture digits.
            if (Enum.IsDefined(typeof(Acn.Rdm.Packets.Sensors.SensorDefinition.SensorTypes), (int)typeCode))
            {
                return ((Acn.Rdm.Packets.Sensors.SensorDefinition.SensorTypes)typeCode).ToString();
            }
            return "Type(" + typeCode.ToString(CultureInfo.InvariantCulture) + ")";
        }
    }
}
