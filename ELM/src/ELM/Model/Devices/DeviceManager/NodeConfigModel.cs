
namespace ELM.Model.Devices.DeviceManager;

// The settable configuration model for network nodes: a value-type snapshot per
// port, cloned and compared to decide which writes a change needs.

public enum StormInputProtocol
{
    None = 0,
    Artnet = 1,
    Sacn = 2,
}

/// <summary>Storm merge codes: 0 none / 1 LTP / 2 HTP.</summary>
public enum StormMergeMode
{
    None = 0,
    Ltp = 1,
    Htp = 2,
}

/// <summary>Storm broadcastType: 1 unicast (destinationIp used), 2 subnet, 3 global.</summary>
public enum StormBroadcastType
{
    Unicast = 1,
    Subnet = 2,
    Global = 3,
}

/// <summary>One port's settable configuration.</summary>
public sealed class StormPortConfig
{
    public StormDmxMode DmxMode = StormDmxMode.Output;
    public StormMergeMode Merge = StormMergeMode.Htp;
    /// <summary>Input role only — which protocol a port listens on.</summary>
    public StormInputProtocol InputProtocol = StormInputProtocol.None;
    /// <summary>First 1-based DMX address (1–512).</summary>
    public int DmxAddress = 1;
    /// <summary>
    /// Not read anywhere in this file.
    /// </summary>
    public int UniverseNum;
    /// <summary>Number of universes this port spans.</summary>
    public int UniverseCount = 1;
    /// <summary>Literal destination for unicast; "" lets the gear default to broadcast.</summary>
    public string UnicastIp = "";
    /// <summary>sACN priority the port transmits with (1–200).</summary>
    public int SacnTxPriority = 100;
    public bool MergeError;
    /// <summary>DMX512-hardware ports only: output speed (0 high / 1 medium / 2 slow).</summary>
    public StormDmxSpeed DmxSpeed;
    /// <summary>DMX512-hardware ports only: channel spacing (1–50).</summary>
    public int ChannelSpacing;
    /// <summary>DMX512-hardware ports only: refresh/repeat rate (1–64).</summary>
    public int DmxRepeatRate;
    /// <summary>DMX512-hardware ports only: how its sACN reaches the network.</summary>
    public StormBroadcastType BroadcastType;

    /// <summary>
    /// A shallow copy is enough because every field is a value type or an immutable string.
    /// </summary>
    public StormPortConfig Clone () => (StormPortConfig) MemberwiseClone ();
}
