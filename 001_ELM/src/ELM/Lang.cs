using ELM.View;

namespace ELM
{
    /// <summary>
    /// Typed access to the texts the commands and view models show; each property looks its own
    /// name up in the Localizer, so a missing translation shows the name itself.
    /// </summary>
    public class Lang
    {
        /// <summary>The instance through which view models read the texts.</summary>
        public static readonly Lang l = new Lang();

        public static string FileCorrupted => Localizer.T(nameof(FileCorrupted));

        public string StagesSequence__PlayingStep => Localizer.T(nameof(StagesSequence__PlayingStep));

        public string stepsequence__Playingstep__ => Localizer.T(nameof(stepsequence__Playingstep__));

        public string misc__steps => Localizer.T(nameof(misc__steps));
    }
}
