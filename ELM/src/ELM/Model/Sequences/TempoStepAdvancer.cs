using System;

namespace ELM.Model.Sequences;

// Decides when a beat-triggered step advances, relative to a given phase.
//
// Crossing-based, never polled for equality: a self-advancing phase skips exact
// integer values, so equality polling would miss beats. Each tick compares the
// current step index to the last observed one; a forward crossing of a whole
// multiple of the divider is one step. A backward retick keeps the index (or
// moves it back) and produces no crossing. A phase that jumps a whole step or
// more between two ticks is collapsed to one advance per tick. Wall-clock-free
// so the decision is verifiable without a UI tick.
public sealed class TempoStepAdvancer
{
    private long m_lastStepIndex;
    private bool m_following;

    public bool IsFollowing { get { return m_following; } }

    /// <summary>
    /// Anchors at the current step, so starting never fires on its own.
    /// </summary>
    public void start(double phaseBeats, int divider)
    {
        m_lastStepIndex = stepIndexOf(phaseBeats, divider);
        m_following = true;
    }

    public void stop()
    {
        m_following = false;
    }

    // Re-seed the anchor without firing, so the next real crossing of the new
    // phase base is the first advance.
    public void reseed(double phaseBeats, int divider)
    {
        if (m_following)
            m_lastStepIndex = stepIndexOf(phaseBeats, divider);
    }

    // True when a divider-boundary was crossed forward since the last observed
    // phase. Always records the observation so a freeze doesn't leave a backlog:
    // when it resumes the advancer continues from the refreshed index.
    public bool shouldAdvance(double phaseBeats, int divider, bool frozen)
    {
        if (!m_following)
            return false;
        long idx = stepIndexOf(phaseBeats, divider);
        // A backward or unchanged index leaves the anchor as it is, so a rewind has to climb back
        // past the old index before anything fires.
        if (idx <= m_lastStepIndex)
            return false;
        m_lastStepIndex = idx;
        // A frozen tick still moves the anchor forward, so those steps are dropped rather than
        // replayed later.
        return !frozen;
    }

    /// <summary>
    /// A divider below 1 is treated as 1. For example, a phase of 7.5 with divider 4 gives step 1,
    /// and a phase of -0.5 gives step -1.
    /// </summary>
    private static long stepIndexOf(double phaseBeats, int divider)
    {
        double d = divider < 1 ? 1 : divider;
        return (long)Math.Floor(phaseBeats / d);
    }
}
