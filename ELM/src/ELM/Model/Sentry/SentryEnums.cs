/*
 * Enumerations that configure Sentry rules: which check a rule runs, whether it watches fixtures
 * or gateways, its scope, threshold comparison and units, sensor class, severity and how offline
 * is detected.
 */
namespace ELM.Model.Sentry
{
    public enum SentryRuleKind { SensorThreshold, DeviceOffline }
    public enum ThresholdComparison { Above, Below }

    /// <summary>
    /// Raw compares a reading's Value against the threshold, Displayed its ScaledValue.
    /// </summary>
    public enum SentryThresholdUnits { Raw, Displayed }

    public enum SentrySubject { Fixture, Gateway }

    /// <summary>
    /// Physical dimension of a sensor channel.
    /// </summary>
    public enum SensorDimension
    {
        Temperature,
        Voltage,
        Current,
        Power,
        Frequency,
        Resistance,
        Illuminance,
        Time,
        Angle,
        Mass,
        Length,
        Other,
        Unitless
    }

    public enum SentrySensorClass
    {
        Any,
        Temperature,
        Voltage,
        Current
    }

    public enum SentrySeverity { Info, Warning, Error }

    public enum SentryScopeKind { AllDevices, Gateway, Universe, Device, Group, ProjectControllers }

    /// <summary>
    /// The rule engine treats any value other than Missing or Staleness as either condition.
    /// </summary>
    public enum SentryOfflineDetection { Missing, Staleness, MissingOrStale }
}
