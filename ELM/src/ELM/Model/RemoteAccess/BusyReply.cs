namespace ELM.Model
{
    /// <summary>
    /// The body of a portal request refused while content is live: <c>{ "error": text, "busy": flag }</c>.
    /// </summary>
    internal sealed class BusyReply<T1, T2>
    {
        public BusyReply(T1 error, T2 busy)
        {
            this.error = error;
            this.busy = busy;
        }

        public T1 error { get; }

        public T2 busy { get; }
    }
}
