using System.Globalization;

/// <summary>
/// Accessor of the obfuscator's string table. The table's data is not in the tree: each call
/// decodes nothing and returns its own key as text, so two uses of one key still agree.
/// </summary>
internal static class awe
{
    public static string jlw(int key) => key.ToString(CultureInfo.InvariantCulture);
}
