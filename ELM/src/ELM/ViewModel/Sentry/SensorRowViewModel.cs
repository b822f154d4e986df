using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model.Devices;
using ELM.Model.Simulation;
namespace ELM.ViewModel.Sentry
{
    /// <summary>
    /// Display view-model for one device sensor row: a snapshot of one
    /// <see cref="SensorReading"/> with the formatted columns the grid
    /// binds to, plus the CHART and LIVE toggles.
    /// </summary>
    public sealed partial class SensorRowViewModel : ObservableObject
    {
        private readonly SensorReading m_reading;

        /// <summary>
        /// Every column is computed once here; a later reading needs a new row, as nothing
        /// recomputes these values.
        /// </summary>
        public SensorRowViewModel(SensorReading r)
        {
            m_reading = r;
            Number = r.SensorNumber;
            Name = r.Name;
            Value = r.ValueText;
            Unit = VirtualSensorCatalog.UnitSymbol(r.Unit);
            // Both ends use the sensor's own prefix and invariant culture, so the decimal
            // separator stays fixed whatever the user's locale.
            Range = r.HasDeclaredRange
                ? string.Format(CultureInfo.InvariantCulture,
                    "{0}  …  {1}",
                    RdmSensorPrefix.Format(r.RangeMin, r.Prefix),
                    RdmSensorPrefix.Format(r.RangeMax, r.Prefix))
                : "";
            Normal = r.HasNormalBand
                ? string.Format(CultureInfo.InvariantCulture,
                    "{0}  …  {1}",
                    RdmSensorPrefix.Format(r.NormalMin, r.Prefix),
                    RdmSensorPrefix.Format(r.NormalMax, r.Prefix))
                : "";
            // Unlike Range and Normal, Recorded is always filled, with no presence check on Lowest
            // and Highest.
            Recorded = string.Format(CultureInfo.InvariantCulture,
                "{0}  …  {1}", RdmSensorPrefix.Format(r.Lowest, r.Prefix), RdmSensorPrefix.Format(r.Highest, r.Prefix));
            // The comparison uses the raw numeric Value, not the formatted text, so the flag is
            // independent of prefix scaling; a sensor without a normal band is never flagged, even
            // far outside its declared range.
            IsOutOfNormal = r.HasNormalBand && (r.Value < r.NormalMin || r.Value > r.NormalMax);
            // A default timestamp means no reading time, so the column is left blank instead of
            // showing a converted minimum date.
            Timestamp = r.TimestampUtc == default
                ? "" : r.TimestampUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.CurrentCulture);
        }

        public byte Number { get; }
        public string Name { get; }

        /// <summary>
        /// The sensor's formatted current value, computed once at
        /// construction.
        /// </summary>
        public string Value { get; }

        /// <summary>
        /// The display unit symbol of the sensor's value.
        /// </summary>
        public string Unit { get; }

        /// <summary>
        /// The sensor's declared range as "min  …  max" text; empty when
        /// no range is declared.
        /// </summary>
        public string Range { get; }

        /// <summary>
        /// The sensor's normal band as "min  …  max" text; empty when the
        /// sensor has no normal band.
        /// </summary>
        public string Normal { get; }

        /// <summary>
        /// The lowest and highest values the sensor has recorded, as
        /// "low  …  high" text.
        /// </summary>
        public string Recorded { get; }

        /// <summary>
        /// True when the sensor has a normal band and its value lies
        /// outside it.
        /// </summary>
        public bool IsOutOfNormal { get; }

        /// <summary>
        /// The reading's time as local HH:mm:ss; empty when the reading
        /// carries no timestamp.
        /// </summary>
        public string Timestamp { get; }

        /// <summary>
        /// The underlying device reading.
        /// </summary>
        public SensorReading Reading
        {
            get
            {
                return this.m_reading;
            }
        }

        /// <summary>
        /// True while the CHART checkbox is checked; changes are signalled
        /// through <see cref="ChartedToggled"/>.
        /// </summary>
        [ObservableProperty] private bool _isCharted;
        internal Action<SensorRowViewModel, bool>? ChartedToggled;
        /// <summary>
        /// Generated setters raise this only when the value actually changes, so setting the same
        /// state again sends no toggle; with no handler attached the change stays local to the row.
        /// </summary>
        partial void OnIsChartedChanged(bool value) => this.ChartedToggled?.Invoke(this, value);

        /// <summary>
        /// True while the LIVE checkbox is checked; changes are signalled
        /// through <see cref="LiveToggled"/>.
        /// </summary>
        [ObservableProperty] private bool _isLive;
        internal Action<SensorRowViewModel, bool>? LiveToggled;
        partial void OnIsLiveChanged(bool value) => this.LiveToggled?.Invoke(this, value);
    }
}
