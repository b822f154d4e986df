/*
 * Turns a message key into its English text with one switch and no stored state.
 */
namespace ELM.View.Config
{
    /// <summary>
    /// The messages the about page reads by key.
    /// </summary>
    internal static class UI
    {
        public static string message(string key)
        {
            switch (key)
            {
                case "application.64": return " (64 bit)";
                case "application.32": return " (32 bit)";
                case "about.identified.confirmTitle": return "Identified diagnostics";
                case "about.identified.confirmBody": return "Send diagnostics that identify this installation?";
                case "about.identified.confirmEnable": return "Enable";
                case "cancel.a": return "Cancel";
                // An unknown key comes back unchanged, and so does null, so a missing entry shows
                // as its key rather than failing.
                default: return key;
            }
        }
    }
}
