/*
 * Holds one sentry rule's settings as an observable object, where each private field becomes a
 * generated public property that raises change notifications for data binding. Threshold can be
 * set directly or through ThresholdEditable, which also resets ThresholdUnits to Displayed. A
 * change hook keeps listeners on both names in step. Clone builds a separate instance with the
 * same values, Id included.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELM.Model.Sentry
{
    public partial class SentryRule : ObservableObject
    {
        /// <summary>
        /// Each new instance gets a fresh GUID string, but Clone overwrites it, so a copy shares
        /// the source's Id.
        /// </summary>
        [ObservableProperty]
        private string _id = Guid.NewGuid().ToString();

        [ObservableProperty]
        private string _name = "";

        [ObservableProperty]
        private bool _enabled = true;

        [ObservableProperty]
        private SentryRuleKind _kind;

        [ObservableProperty]
        private SentrySubject _subject;

        [ObservableProperty]
        private SentrySensorClass _sensorClass;

        [ObservableProperty]
        private ThresholdComparison _comparison;

        [ObservableProperty]
        private double _threshold;

        /// <summary>
        /// The generated setter calls this after Threshold changes, so bindings on
        /// ThresholdEditable refresh even when Threshold is assigned directly, as in Clone.
        /// </summary>
        partial void OnThresholdChanged(double value)
        {
            OnPropertyChanged(nameof(ThresholdEditable));
        }

        public double ThresholdEditable
        {
            get => Threshold;
            // Writing through this setter marks the value as being in displayed units. Assigning
            // Threshold directly leaves ThresholdUnits as it was.
            set
            {
                Threshold = value;
                ThresholdUnits = SentryThresholdUnits.Displayed;
            }
        }

        [ObservableProperty]
        private SentryThresholdUnits _thresholdUnits = SentryThresholdUnits.Displayed;

        [ObservableProperty]
        private SentryOfflineDetection _offlineDetection = SentryOfflineDetection.MissingOrStale;

        [ObservableProperty]
        private int _stalenessTimeoutSeconds = 30;

        [ObservableProperty]
        private SentryScopeKind _scopeKind;

        [ObservableProperty]
        private string _gatewayKey = "";

        [ObservableProperty]
        private int _universe = -1;

        [ObservableProperty]
        private string _targetUid = "";

        [ObservableProperty]
        private string _groupId = "";

        [ObservableProperty]
        private string _targetDisplay = "";

        [ObservableProperty]
        private int _debounceSeconds;

        [ObservableProperty]
        private int _cooldownSeconds = 60;

        [ObservableProperty]
        private SentrySeverity _severity = SentrySeverity.Warning;

        [ObservableProperty]
        private bool _notifyEmail;

        [ObservableProperty]
        private bool _notifySms;

        [ObservableProperty]
        private bool _notifyOnRecovery;

        /// <summary>
        /// Copies each of the 23 generated properties one by one. It assigns Threshold rather than
        /// ThresholdEditable, so the source's ThresholdUnits survives. A newly added field must be
        /// listed here, or the copy keeps that field's default.
        /// </summary>
        public SentryRule Clone() => new SentryRule
        {
            Id = Id,
            Name = Name,
            Enabled = Enabled,
            Kind = Kind,
            Subject = Subject,
            SensorClass = SensorClass,
            Comparison = Comparison,
            Threshold = Threshold,
            ThresholdUnits = ThresholdUnits,
            OfflineDetection = OfflineDetection,
            StalenessTimeoutSeconds = StalenessTimeoutSeconds,
            ScopeKind = ScopeKind,
            GatewayKey = GatewayKey,
            Universe = Universe,
            TargetUid = TargetUid,
            GroupId = GroupId,
            TargetDisplay = TargetDisplay,
            DebounceSeconds = DebounceSeconds,
            CooldownSeconds = CooldownSeconds,
            Severity = Severity,
            NotifyEmail = NotifyEmail,
            NotifySms = NotifySms,
            NotifyOnRecovery = NotifyOnRecovery
        };
    }
}
