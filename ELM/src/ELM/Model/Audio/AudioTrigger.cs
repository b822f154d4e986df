/*
 * Holds one audio trigger's observable settings; the generated properties raise change
 * notifications, and index -1 marks the auto-beat trigger.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELM.Model.Audio;

public partial class AudioTrigger : ObservableObject {
    public const int AutoBeatIndex = -1;

    /// <summary>
    /// Setting Index also raises a notification for IsAutoBeat, which is computed from it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsAutoBeat))]
    private int _index;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private int _freqFrom;
    [ObservableProperty] private int _freqTo;
    [ObservableProperty] private int _gain = 50;
    [ObservableProperty] private string _hexColor = awe.jlw(560324);
    [ObservableProperty] private TriggerMode _mode;

    public bool IsAutoBeat => Index == -1;
}
