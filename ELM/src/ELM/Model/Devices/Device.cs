using System;
using System.Collections.Generic;
using System.Globalization;
using Acn.Rdm;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELM.Model.Devices
{
    public partial class Device : ObservableObject
    {
        private readonly RdmUid m_uid;

        /// <summary>
        /// ModelDisplay and ModelIsFallback are derived from both ModelId and ModelName, so both
        /// fields notify them.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ModelDisplay))]
        [NotifyPropertyChangedFor(nameof(ModelIsFallback))]
        private ushort _modelId;

        [ObservableProperty] private int _personality;
        [ObservableProperty] private int _personalityCount;
        [ObservableProperty] private int _dmxAddress;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(NonCompliantPids))]
        [NotifyPropertyChangedFor(nameof(HasComplianceFault))]
        [NotifyPropertyChangedFor(nameof(ComplianceFaultTooltip))]
        private int _dmxFootprint;
        [ObservableProperty] private DevicePresence _presence;
        [ObservableProperty] private DateTime _lastSeenUtc;
        [ObservableProperty] private int _sensorCount;
        [ObservableProperty] private int _softwareVersionId;
        [ObservableProperty] private bool _isIdentifying;
        [ObservableProperty] private IReadOnlyList<RdmParameters> _supportedPids;
        [ObservableProperty] private string _gatewayKey = "";
        [ObservableProperty] private string _manufacturerLabel = "";
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ModelDisplay))]
        [NotifyPropertyChangedFor(nameof(ModelIsFallback))]
        [NotifyPropertyChangedFor(nameof(DisplayLabel))]
        private string _modelName = "";

        /// <summary>
        /// Discovery fills Label and ModelName after the device is listed, so both notify
        /// DisplayLabel.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayLabel))]
        private string _label = "";
        /// <summary>
        /// -1 means no universe assigned.
        /// </summary>
        [ObservableProperty] private int _universe = -1;
        // Port is 1-based display (1..N). Values <= 0 show no port.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PortText))]
        private int _port = -1;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SoftwareVersionIsFallback))]
        private string _softwareVersion = "";
        [ObservableProperty] private IReadOnlyList<SensorReading> _sensors = System.Array.Empty<SensorReading>();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SoftwareVersionIsFallback))]
        [NotifyPropertyChangedFor(nameof(NonCompliantPids))]
        [NotifyPropertyChangedFor(nameof(HasComplianceFault))]
        [NotifyPropertyChangedFor(nameof(ComplianceFaultTooltip))]
        private IReadOnlyList<RdmParameters> _unsupportedPids = System.Array.Empty<RdmParameters>();

        /// <summary>
        /// PIDs every device must answer to GET. DmxStartAddress is added conditionally in
        /// NonCompliantPids.
        /// </summary>
        private static readonly RdmParameters[] s_requiredGetPids = new[]
        {
            RdmParameters.DeviceInfo,
            RdmParameters.SupportedParameters,
            RdmParameters.SoftwareVersionLabel,
        };

        // Backing field kept private; HasComplianceFault / ComplianceFaultTooltip are the
        // public surface. Updated by recomputeCompliance().
        private bool _hasComplianceFault;

        // Tooltip text describing each fault PID and the RDM section it was tested against.
        // Regenerated whenever the underlying unsupported-PID set or the footprint changes.
        private string _complianceFaultTooltip = "";

        public Device(RdmUid uid)
        {
            m_uid = uid;
        }

        /// <summary>
        /// A footprint change can make DmxStartAddress become required or stop being required.
        /// </summary>
        partial void OnDmxFootprintChanged(int value)
        {
            recomputeCompliance();
        }

        partial void OnUnsupportedPidsChanged(IReadOnlyList<RdmParameters> value)
        {
            recomputeCompliance();
        }

        /// <summary>
        /// Runs from the generated change hooks, before the dependent change notifications for
        /// HasComplianceFault and ComplianceFaultTooltip, so listeners read the refreshed fields.
        /// </summary>
        private void recomputeCompliance()
        {
            var bad = NonCompliantPids;
            _hasComplianceFault = bad.Count > 0;
            if (bad.Count == 0)
            {
                _complianceFaultTooltip = "";
                return;
            }

            // Each entry is the PID name, plus its section in parentheses when RdmPidSection has
            // one. For example, SupportedParameters gives "SUPPORTED_PARAMETERS (E1.20 §10.4)".
            var parts = new string[bad.Count];
            for (int i = 0; i < bad.Count; ++i)
            {
                var section = RdmPidSection(bad[i]);
                parts[i] = section.Length == 0
                    ? RdmPidName(bad[i])
                    : RdmPidName(bad[i]) + " (" + section + ")";
            }
            // Parts are joined in NonCompliantPids order: required GET PIDs first, then
            // DmxStartAddress.
            _complianceFaultTooltip = "Not compliant: the device did not respond to " + string.Join(", ", parts) + ".";
        }

        private static string RdmPidName(RdmParameters p)
        {
            switch (p)
            {
            case RdmParameters.SupportedParameters: return "SUPPORTED_PARAMETERS";
            case RdmParameters.DeviceInfo: return "DEVICE_INFO";
            case RdmParameters.SoftwareVersionLabel:   return "SOFTWARE_VERSION_LABEL";
            case RdmParameters.DmxStartAddress: return "DMX_START_ADDRESS";
            default: return p.ToString();
            }
        }

        private static string RdmPidSection(RdmParameters p)
        {
            switch (p)
            {
            case RdmParameters.SupportedParameters: return "E1.20 §10.4";
            case RdmParameters.DeviceInfo: return "E1.20 §10.7";
            case RdmParameters.SoftwareVersionLabel:   return "E1.20 §9.9";
            case RdmParameters.DmxStartAddress: return "E1.20 §8.9";
            default: return "";
            }
        }

        /// <summary>
        /// Duplicates are ignored. A null list is treated as empty.
        /// </summary>
        public void addUnsupportedPid(RdmParameters pid)
        {
            var prev = UnsupportedPids;
            if (ContainsUnsupportedPid(pid))
            {
                return;
            }
            // Builds a new list rather than mutating the old one. The setter only raises change
            // notifications and runs recomputeCompliance when it receives a different reference.
            var next = new List<RdmParameters>(prev == null ? 1 : prev.Count + 1);
            if (prev != null) next.AddRange(prev);
            next.Add(pid);
            UnsupportedPids = next;
        }

        public bool ContainsUnsupportedPid(RdmParameters pid)
        {
            var list = UnsupportedPids;
            if (list == null) return false;
            for (int i = 0; i < list.Count; ++i)
            {
                if (list[i] == pid) return true;
            }
            return false;
        }

        public void SetSupportedPids(IReadOnlyList<RdmParameters> pids)
        {
            // Null is stored as an empty list. A queried device that reported nothing then reads
            // as "known, excludes everything" in SupportedPidsExclude.
            SupportedPids = pids ?? System.Array.Empty<RdmParameters>();
        }

        // True when a supported-PID list is known and does not contain the given PID.
        public bool SupportedPidsExclude(RdmParameters pid)
        {
            var list = SupportedPids;
            // A null list means nothing is known yet, so no PID is reported as excluded. An empty
            // list excludes every PID.
            if (list == null) return false;
            for (int i = 0; i < list.Count; ++i)
            {
                if (list[i] == pid) return false;
            }
            return true;
        }

        public bool SupportedPidsQueried
        {
            get;
            set;
        }

        // True when at least one required PID is in UnsupportedPids.
        public bool HasComplianceFault => _hasComplianceFault;

        public string ComplianceFaultTooltip => _complianceFaultTooltip;

        // The full list of required PIDs the device declined to answer. Caller uses
        // this to build the warning text.
        public IReadOnlyList<RdmParameters> NonCompliantPids
        {
            get
            {
                // Built fresh on every read, so repeated reads allocate. Callers get a snapshot
                // that later changes don't affect.
                var bad = new List<RdmParameters>();
                for (int i = 0; i < s_requiredGetPids.Length; ++i)
                {
                    // Order follows s_requiredGetPids, which fixes the order of the tooltip text.
                    if (ContainsUnsupportedPid(s_requiredGetPids[i]))
                    {
                        bad.Add(s_requiredGetPids[i]);
                    }
                }
                // DMX_START_ADDRESS is only required when the device actually uses
                // DMX slots (footprint > 0). Don't flag DMX-less fixtures for it.
                if (DmxFootprint > 0 && ContainsUnsupportedPid(RdmParameters.DmxStartAddress))
                {
                    bad.Add(RdmParameters.DmxStartAddress);
                }
                return bad;
            }
        }

        public RdmUid Uid => m_uid;
        public string UidText => m_uid.ToString();

        // Display fallback chain for the Device cell and anywhere else that wants a
        // human-readable label: custom Label → ModelName → bare UID.
        public string DisplayLabel
        {
            get
            {
                // Whitespace-only labels count as unset and fall through to the next source.
                if (!string.IsNullOrWhiteSpace(Label))
                {
                    return Label;
                }
                if (!string.IsNullOrWhiteSpace(ModelName))
                {
                    return ModelName;
                }
                return UidText;
            }
        }

        public ushort ManufacturerId => m_uid.ManufacturerId;

        // Model name when known, otherwise a "!? (#)" placeholder with the model id.
        // Empty when the device hasn't reported a ModelId yet.
        public string ModelDisplay
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ModelName))
                {
                    return ModelName;
                }
                // A ModelId of 0 is treated as "not reported".
                if (ModelId == 0)
                {
                    return "";
                }
                // The "0)" format appends a literal closing parenthesis, so ModelId 42 gives "!?
                // (42)".
                return "!? (" + ModelId.ToString("0)", CultureInfo.InvariantCulture);
            }
        }

        // True when ModelDisplay is the "!? (#)" placeholder rather than a real catalog name.
        public bool ModelIsFallback => string.IsNullOrWhiteSpace(ModelName) && ModelId != 0;

        // True when SoftwareVersion is set although the device did not answer
        // SOFTWARE_VERSION_LABEL, i.e. the value came from a fallback path.
        public bool SoftwareVersionIsFallback =>
            !string.IsNullOrEmpty(SoftwareVersion) &&
            ContainsUnsupportedPid(RdmParameters.SoftwareVersionLabel);

        public string PortText
        {
            get
            {
                // Ports are 1-based for display. 0 and the default -1 both show as blank.
                if (_port <= 0)
                {
                    return "";
                }
                return _port.ToString(CultureInfo.InvariantCulture);
            }
        }

        public void UpdateSensors(IReadOnlyList<SensorReading>? sensors)
        {
            // Null becomes an empty array, so Sensors is never null after this call.
            Sensors = sensors ?? [];
        }
    }
}
