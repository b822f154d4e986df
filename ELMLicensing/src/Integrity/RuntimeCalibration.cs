namespace ELM.Licensing.Integrity;

/// <summary>
/// The running process's hold on the calibration that keys the canaries: a confirmed drift
/// (a build that lost its signature) degrades it for a number of ticks.
/// </summary>
internal sealed class RuntimeCalibration
{
    private int m_degradeTicks;

    /// <summary>Ticks the calibration stays degraded; 0 while no drift is registered.</summary>
    public int DegradeTicks => Volatile.Read(ref m_degradeTicks);

    /// <summary>Keeps the longer of the running and the new degradation.</summary>
    public void RegisterDrift(int degradeTicks)
    {
        int current;
        do
        {
            current = Volatile.Read(ref m_degradeTicks);
            if (degradeTicks <= current) return;
        }
        while (Interlocked.CompareExchange(ref m_degradeTicks, degradeTicks, current) != current);
    }
}
