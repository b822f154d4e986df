/*
 * Carries a Gateway and the RegistryChange applied to it; neither property can be reassigned after
 * construction.
 */
using System;

namespace ELM.Model.Devices;

public sealed class GatewayChangedEventArgs : EventArgs
{
    public GatewayChangedEventArgs(RegistryChange change, Gateway gateway)
    {
        Change = change;
        Gateway = gateway;
    }

    public RegistryChange Change { get; }
    public Gateway Gateway { get; }
}
