using System;

namespace ELM.Licensing.Verification;

/// <summary>
/// The default clock: wall-clock UTC.
/// </summary>
public sealed class SystemClock : IClock
{
    /// <summary>
    /// Not monotonic. The wall clock can be set back, which is why LicenseVerifier also keeps a
    /// high-water mark.
    /// </summary>
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
