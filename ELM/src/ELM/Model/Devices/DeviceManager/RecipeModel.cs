using System;
using System.Collections.Generic;

namespace ELM.Model.Devices.DeviceManager;

// The Device Manager's Apply Recipe contract. Every member is optional:
// null means "leave it alone".

/// <summary>The DHCP/static half of a recipe.</summary>
public sealed class IpRecipe
{
    /// <summary>True pins every targeted device to one static address; false sweeps a DHCP pool.</summary>
    public bool Static;
    /// <summary>The fixed static address, or the base of a DHCP pool sweep.</summary>
    public string BaseIp = "";
    /// <summary>Addresses per fixture in a DHCP sweep (1 = consecutive, 3 = every third address).</summary>
    public int Stride = 1;
    /// <summary>
    /// Not read anywhere in this file.
    /// </summary>
    public int IncrementEveryN = 1;
    public string Netmask = "";
    public string Gateway = "";
}

/// <summary>How each targeted protocol line is numbered and how wide it spans.</summary>
public sealed class UniverseRecipe
{
    /// <summary>
    /// Null Universe on the recipe leaves universes alone; this mode only applies when a
    /// UniverseRecipe is present.
    /// </summary>
    public UniverseMode Mode;
    /// <summary>First universe number (1-based); each targeted port steps from here.</summary>
    public int BaseUniverse = 1;
    public int UniverseCount = 1;
}

/// <summary>
/// One reusable rig-programming recipe — written once, applied to any selected
/// device set. Consumed by the Device Manager's Apply Recipe action.
/// </summary>
public sealed class Recipe
{
    /// <summary>
    /// Short-name template; {n} = 1-based position in apply order, {n2} /
    /// {n3} zero-padded. Null leaves names untouched.
    /// </summary>
    public string? NameTemplate;

    /// <summary>
    /// Null leaves addressing untouched, per the contract that every member is optional.
    /// </summary>
    public IpRecipe? Ip;
    public UniverseRecipe? Universe;

    /// <summary>
    /// Per-field defaults written into every port (sacnTxPriority,
    /// artSync, …).
    /// </summary>
    public Dictionary<string, string> PortFieldDefaults { get; } =
        new ( StringComparer.Ordinal );

    /// <summary>False for a recipe with nothing to apply.</summary>
    public bool TouchesAnything =>
        NameTemplate != null || Ip != null || Universe != null || PortFieldDefaults.Count > 0;
}
