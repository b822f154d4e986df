namespace ELM.Licensing;

/// <summary>
/// Accessor of the licensing part's string table. The table's data is not in the tree: each
/// call decodes nothing and returns its own key as text.
/// </summary>
public static class Strings
{
    public static string Get(string key) => key;
}
