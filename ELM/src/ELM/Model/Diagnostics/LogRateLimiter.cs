using System.Threading;

namespace ELM.Model.Diagnostics
{
    /// <summary>
    /// Lets a repeating failure write one log line per window instead of one per occurrence.
    /// </summary>
    public static class LogRateLimiter
    {
        /// <summary>
        /// True for the first caller once <paramref name="intervalMs"/> has passed since the last true;
        /// that caller's time is recorded in <paramref name="lastLoggedTicks"/> (0 = never logged).
        /// </summary>
        public static bool shouldLog(ref long lastLoggedTicks, long nowTicks, long intervalMs)
        {
            long last = Interlocked.Read(ref lastLoggedTicks);
            if (last != 0 && nowTicks - last < intervalMs) return false;
            return Interlocked.CompareExchange(ref lastLoggedTicks, nowTicks, last) == last;
        }
    }
}
