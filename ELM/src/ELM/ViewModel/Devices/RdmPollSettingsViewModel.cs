/*
 * Edits the RDM poll configuration: the constructor splits stored minute-of-day window times into
 * hour and minute fields, and ToConfig joins them back and clamps each numeric field.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model.Devices;
namespace ELM.ViewModel.Devices
{
public sealed partial class RdmPollSettingsViewModel : ObservableObject
{
[ObservableProperty]
private bool _scheduledEnabled;

[ObservableProperty]
private int _intervalSeconds;

[ObservableProperty]
private bool _windowEnabled;

[ObservableProperty]
private int _windowStartHour;

[ObservableProperty]
private int _windowStartMinute;

[ObservableProperty]
private int _windowEndHour;

[ObservableProperty]
private int _windowEndMinute;

[ObservableProperty]
private bool _rediscover;

[ObservableProperty]
private bool _holdOutput;

[ObservableProperty]
private bool _cancelQueuedOnStop;

public RdmPollSettingsViewModel(RdmPollConfig cfg)
{
if (cfg == null) cfg = new RdmPollConfig();
// Scheduling shows as on only when both config flags are set, and ToConfig writes this one flag
// back to both.
ScheduledEnabled = cfg.Enabled && cfg.ScheduledPollingEnabled;
IntervalSeconds = cfg.IntervalSeconds;
WindowEnabled = cfg.MonitoringWindowEnabled;
// Minutes of day are clamped to 0..1439 before splitting, so 1000 becomes 16 h 40 min and 2000
// becomes 23 h 59 min.
WindowStartHour = Clamp(cfg.WindowStartMinutes, 0, 1439) / 60;
WindowStartMinute = Clamp(cfg.WindowStartMinutes, 0, 1439) % 60;
WindowEndHour = Clamp(cfg.WindowEndMinutes, 0, 1439) / 60;
WindowEndMinute = Clamp(cfg.WindowEndMinutes, 0, 1439) % 60;
Rediscover = cfg.RediscoverWhileMonitoring;
HoldOutput = cfg.HoldOutputWhileMonitoring;
CancelQueuedOnStop = cfg.CancelQueuedOnStop;
}

public RdmPollConfig ToConfig()
{
// The interval is clamped to 1..3600 seconds only here; the constructor copies it unchanged, so an
// out-of-range stored value shows as is until saved.
return new RdmPollConfig
{
@Enabled = ScheduledEnabled,
ScheduledPollingEnabled = ScheduledEnabled,
IntervalSeconds = Clamp(IntervalSeconds, 1, 3600),
MonitoringWindowEnabled = WindowEnabled,
WindowStartMinutes = Clamp(WindowStartHour, 0, 23) * 60 + Clamp(WindowStartMinute, 0, 59),
WindowEndMinutes = Clamp(WindowEndHour, 0, 23) * 60 + Clamp(WindowEndMinute, 0, 59),
RediscoverWhileMonitoring = Rediscover,
HoldOutputWhileMonitoring = HoldOutput,
CancelQueuedOnStop = CancelQueuedOnStop
};
}

/// <summary>
/// Inclusive clamp that expects lo not to exceed hi.
/// </summary>
private static int Clamp(int v, int lo, int hi)
{
if (v < lo) return lo;
if (v > hi) return hi;
return v;
}
}
}
