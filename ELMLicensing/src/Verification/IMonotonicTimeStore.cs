using System;

namespace ELM.Licensing.Verification;

/// <summary>
/// Declares reading an optional high-water timestamp and advancing it.
/// </summary>
public interface IMonotonicTimeStore
{
    DateTimeOffset? ReadHighWater();

    void AdvanceTo(DateTimeOffset value);
}
