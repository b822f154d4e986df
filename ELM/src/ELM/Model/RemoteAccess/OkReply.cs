namespace ELM.Model
{
    /// <summary>
    /// The one-field success body the portal routes and the test API answer with: <c>{ "ok": value }</c>.
    /// </summary>
    internal sealed class OkReply<T>
    {
        public OkReply(T ok)
        {
            this.ok = ok;
        }

        public T ok { get; }
    }
}
