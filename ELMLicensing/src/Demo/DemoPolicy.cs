using ELM.Licensing.Tokens;

namespace ELM.Licensing.Demo;

/// <summary>
/// What demo mode allows: every feature with open limits, for a limited run time after
/// which output is blacked out until the program restarts.
/// </summary>
public sealed class DemoPolicy
{
    /// <summary>How long a demo run plays before the blackout.</summary>
    public static readonly TimeSpan DefaultRunTime = TimeSpan.FromMinutes(30);

    public DemoPolicy(TimeSpan? runTime = null)
    {
        RunTime = runTime ?? DefaultRunTime;
    }

    /// <summary>The entitlements in effect while demo mode runs.</summary>
    public EntitlementDocument DemoEntitlements { get; } = ElmxPlans.Demo();

    public TimeSpan RunTime { get; }
}
