namespace ELM.Model
{
    /// <summary>
    /// The one-field error body the portal routes and the test API answer with: <c>{ "error": text }</c>.
    /// </summary>
    internal sealed class ErrorReply<T>
    {
        public ErrorReply(T error)
        {
            this.error = error;
        }

        public T error { get; }
    }
}
