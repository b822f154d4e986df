using System;

namespace ELM.Licensing.Verification;

/// <summary>
/// High-water-mark store that keeps the mark in memory only; nothing
/// survives the process. Used by LicenseVerifier when no store is given.
/// </summary>
public sealed class InMemoryMonotonicTimeStore : IMonotonicTimeStore
{
    private DateTimeOffset? m_highWater;

    public InMemoryMonotonicTimeStore(DateTimeOffset? initial = null)
    {
        m_highWater = initial;
    }

    public DateTimeOffset? ReadHighWater() => m_highWater;

    /// <summary>
    /// Only moves forward. A value at or below the current mark is ignored.
    /// </summary>
    public void AdvanceTo(DateTimeOffset value)
    {
        if (m_highWater == null || value > m_highWater.Value) m_highWater = value;
    }
}
