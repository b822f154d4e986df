/*
 * Pairs a gateway with an observable list of its devices and keeps that list in step with the
 * latest snapshot by UID.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model.Devices;
namespace ELM.ViewModel.Devices
{
public partial class GatewayNodeViewModel : ObservableObject
{
public Gateway Gateway { get; }
public ObservableCollection<Device> Devices { get; } = new ObservableCollection<Device>();

[ObservableProperty]
private bool _isExpanded;

[ObservableProperty]
private int _deviceCount;

public GatewayNodeViewModel(Gateway gateway)
{
Gateway = gateway;
}

public string Key => Gateway?.Key ?? "";

/// <summary>
/// Drops devices whose UID is not in the snapshot, then appends new UIDs in snapshot order.
/// Existing items keep their place and object, a null snapshot clears the list, and a duplicated
/// UID is added once.
/// </summary>
public void SetDevices(IReadOnlyList<Device> latest)
{
var want = new HashSet<RdmUid>();
if (latest != null)
{
for (int i = 0; i < latest.Count; i++) want.Add(latest[i].Uid);
}
for (int i = Devices.Count - 1; i >= 0; i--)
{
if (!want.Contains(Devices[i].Uid)) Devices.RemoveAt(i);
}
var have = new HashSet<RdmUid>();
foreach (var d in Devices) have.Add(d.Uid);
if (latest != null)
{
for (int i = 0; i < latest.Count; i++)
{
var d = latest[i];
if (have.Add(d.Uid)) Devices.Add(d);
}
}

DeviceCount = Devices.Count;
}
}
}
