namespace ELM.Model.TestApi
{
    /// <summary>
    /// A window rendered off-screen by the test API: the PNG, or the reason there is none.
    /// </summary>
    public sealed class WindowShotResult
    {
        public byte[] Png { get; set; }
        public string Error { get; set; }
    }
}
