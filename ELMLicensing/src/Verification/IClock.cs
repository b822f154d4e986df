using System;

namespace ELM.Licensing.Verification;

/// <summary>
/// Declares a single property that returns the current time.
/// </summary>
public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
