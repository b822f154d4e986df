namespace ELM.View.Stage
{
    /// <summary>
    /// Text keys and fallbacks the stage dialogs pass to the localizer.
    /// </summary>
    public static class Texts
    {
        public const string re_patch = "Re-patch";
        public const string stage_section = "Stage section";
    }
}
