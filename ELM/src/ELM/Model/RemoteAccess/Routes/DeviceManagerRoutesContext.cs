using System;
using ELM.Model.Devices;
using ELM.Model.Devices.DeviceManager;
using ELM.Model.RemoteAccess.Audit;

namespace ELM.Model.RemoteAccess.Routes;

/// <summary>
/// The services the device-manager routes reach; Console fills it when it registers the service.
/// </summary>
public sealed class DeviceManagerRoutesContext
{
    public DeviceRegistry? Registry { get; set; }
    public DeviceManagerService? Manager { get; set; }
    public ServiceAuditLog? Audit { get; set; }
    public ServiceEventStream? Events { get; set; }
    public Func<bool>? IsContentActive { get; set; }
}
