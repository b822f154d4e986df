using ELM.Licensing.Integrity;

namespace ELM.Licensing.Demo;

/// <summary>
/// Counts a demo run from its start and says when the demo countdown is reached, so output
/// is blacked out and the nag shows.
/// </summary>
public sealed class DemoNagScheduler
{
    private readonly DemoPolicy m_policy;
    private readonly DateTimeOffset m_startedAtUtc;

    public DemoNagScheduler(DemoPolicy policy, DateTimeOffset startedAtUtc)
    {
        m_policy = policy ?? throw new ArgumentNullException(nameof(policy));
        m_startedAtUtc = startedAtUtc;
    }

    /// <summary>True once the policy's run time has passed since the start.</summary>
    [EnforcementAnchor]
    public bool ShouldShow(DateTimeOffset nowUtc) => nowUtc - m_startedAtUtc >= m_policy.RunTime;
}
