namespace ELM.View.Media
{
    /// <summary>
    /// Accessor of the obfuscator's string table for the media picker. The table's data is not in
    /// the tree: each key decodes nothing and holds its own name as text.
    /// </summary>
    internal static class HelixKeys
    {
        public const string key_00005281672BDCDBL = nameof(key_00005281672BDCDBL);
        public const string key_000052F8E10D6248L = nameof(key_000052F8E10D6248L);
        public const string key_00005FDC42E52CA0L = nameof(key_00005FDC42E52CA0L);
        public const string key_00005CA86CEB63F7L = nameof(key_00005CA86CEB63F7L);
    }
}
