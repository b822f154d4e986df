namespace ELM.Model.Threading
{
    // Process-wide lock object shared by threads that serialize their graphics driver calls.
    public static class GraphicsDriverGate
    {
        /// <summary>
        /// Only serializes threads that lock this object; it does not block driver calls made
        /// elsewhere.
        /// </summary>
        public static readonly object Sync = new object();
    }
}
