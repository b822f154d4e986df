namespace ELM.Model
{
    /// <summary>
    /// The body of a throttled portal request: the error, the seconds until a retry is let through and
    /// whether content is live.
    /// </summary>
    internal sealed class ThrottledReply<T1, T2, T3>
    {
        public ThrottledReply(T1 error, T2 retryAfter, T3 busy)
        {
            this.error = error;
            this.retryAfter = retryAfter;
            this.busy = busy;
        }

        public T1 error { get; }

        public T2 retryAfter { get; }

        public T3 busy { get; }
    }
}
