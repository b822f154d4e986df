using CommunityToolkit.Mvvm.ComponentModel;

namespace ELM.Model.Devices.DeviceManager;

/// <summary>
/// One per-device row: MAC plus its editable Position / Label / Zone cells,
/// raising change notifications for two-way bindings.
/// </summary>
public partial class DeviceAssignment : ObservableObject
{
    public DeviceAssignment(string mac)
    {
        // The MAC is normalized once here and is read-only afterwards, so it can serve as the
        // row's identity while the other cells change.
        Mac = DeviceAssignmentTable.NormalizeMac(mac);
    }

    public string Mac { get; }

    /// <summary>
    /// The toolkit generates the Position, Label and Zone properties with change notification from
    /// these fields.
    /// </summary>
    [ObservableProperty] private int _position;

    [ObservableProperty] private string _label = "";

    [ObservableProperty] private string _zone = "";
}
