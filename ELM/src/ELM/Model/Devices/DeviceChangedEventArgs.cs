/*
 * Carries a Device and the RegistryChange applied to it; both are set once, in the constructor.
 */
using System;

namespace ELM.Model.Devices;

public sealed class DeviceChangedEventArgs : EventArgs
{
    public DeviceChangedEventArgs(RegistryChange change, Device device)
    {
        Change = change;
        Device = device;
    }

    public RegistryChange Change { get; }
    public Device Device { get; }
}
