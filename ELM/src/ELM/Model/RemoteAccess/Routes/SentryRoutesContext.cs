/*
 * Groups the registry, stores, services and callbacks shared by route handlers; every service
 * property and the gateway callback may be null, while the two function properties start with
 * defaults so they can be invoked without a null check.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ELM.Model.Devices;
using ELM.Model.RemoteAccess.Audit;
using ELM.Model.RemoteAccess.History;
using ELM.Model.Sentry;

namespace ELM.Model.RemoteAccess.Routes;

public sealed class SentryRoutesContext
{
    public DeviceRegistry? Registry { get; set; }
    public RdmPollService? Poll { get; set; }
    public RdmControlService? Control { get; set; }
    public RuleStore? Rules { get; set; }
    public AlertHistoryStore? Alerts { get; set; }
    public SensorHistoryStore? History { get; set; }
    public ServiceAuditLog? Audit { get; set; }
    public ServiceEventStream? Events { get; set; }
    public Func<string, CancellationToken, Task>? IdentifyGateway { get; set; }
    /// <summary>
    /// Reports false until a caller assigns its own check.
    /// </summary>
    public Func<bool> IsContentActive { get; set; } = () => false;
    /// <summary>
    /// Returns int.MaxValue until a caller assigns a real limit.
    /// </summary>
    public Func<int> MaxMonitoredDevices { get; set; } = () => int.MaxValue;
}
