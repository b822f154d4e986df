namespace ELM.Model.Devices;

/// <summary>
/// Workspace-owned RDM polling configuration. Every field that controls whether ELM sends
/// RDM traffic defaults to the conservative, silent option.
/// </summary>
public sealed class RdmPollConfig
{
    /// <summary>
    /// Master enable. Controls whether any RDM discovery, identity query, or monitoring
    /// poll is sent at all.
    /// </summary>
    public bool Enabled = false;

    /// <summary>
    /// Whether ELM schedules background polling on a timer. Independent of Enabled and
    /// MonitoringWindowEnabled.
    /// </summary>
    public bool ScheduledPollingEnabled = false;
    /// <summary>
    /// Not range-checked here.
    /// </summary>
    public int IntervalSeconds = DefaultIntervalSeconds;

    public bool MonitoringWindowEnabled = false;
    /// <summary>
    /// Defaults are 9*60 = 540 and 17*60 = 1020 minutes.
    /// </summary>
    public int WindowStartMinutes = DefaultWindowStartMinutes;
    public int WindowEndMinutes = DefaultWindowEndMinutes;

    /// <summary>
    /// When set, each polling cycle also performs a lightweight rediscovery pass before
    /// enumerating polling targets, so hardware attached after the window opened is still
    /// picked up. Defaults to off.
    /// </summary>
    public bool RediscoverWhileMonitoring = false;

    public bool HoldOutputWhileMonitoring = false;

    /// <summary>
    /// When set, pending background polling transactions are cancelled the moment
    /// monitoring stops (window closed or explicit stop).
    /// </summary>
    public bool CancelQueuedOnStop = DefaultCancelQueuedOnStop;

    public const int DefaultIntervalSeconds = 30;
    public const int DefaultWindowStartMinutes = 9 * 60;
    public const int DefaultWindowEndMinutes = 17 * 60;
    /// <summary>
    /// The only field that defaults to true. IsDefault and the serializer's attribute default both
    /// expect true.
    /// </summary>
    public const bool DefaultCancelQueuedOnStop = true;

    /// <summary>
    /// The field list here must match IsDefault and the serializer's attributes. A field left out
    /// of any of them is silently lost on copy or save.
    /// </summary>
    public RdmPollConfig Clone() => new()
    {
        Enabled = Enabled,
        ScheduledPollingEnabled = ScheduledPollingEnabled,
        IntervalSeconds = IntervalSeconds,
        MonitoringWindowEnabled = MonitoringWindowEnabled,
        WindowStartMinutes = WindowStartMinutes,
        WindowEndMinutes = WindowEndMinutes,
        RediscoverWhileMonitoring = RediscoverWhileMonitoring,
        HoldOutputWhileMonitoring = HoldOutputWhileMonitoring,
        CancelQueuedOnStop = CancelQueuedOnStop
    };

    /// <summary>
    /// Decides whether Write emits an element at all. A field missing from this check would make a
    /// changed value look default, and it would not be saved.
    /// </summary>
    public bool IsDefault =>
        !Enabled
        && !ScheduledPollingEnabled
        && IntervalSeconds == DefaultIntervalSeconds
        && !MonitoringWindowEnabled
        && WindowStartMinutes == DefaultWindowStartMinutes
        && WindowEndMinutes == DefaultWindowEndMinutes
        && !RediscoverWhileMonitoring
        && !HoldOutputWhileMonitoring
        && CancelQueuedOnStop;
}
