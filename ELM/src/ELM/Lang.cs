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

        /// <summary>The texts of the Sentry device detail (DMX address notes, chart export), read the same way.</summary>
        public static class Strings
        {
            public static string DMX_ADDRESS_RANGE_NOTE_1 => Localizer.T(nameof(DMX_ADDRESS_RANGE_NOTE_1));

            public static string DMX_ADDRESS_RANGE_NOTE_2 => Localizer.T(nameof(DMX_ADDRESS_RANGE_NOTE_2));

            public static string DMX_ADDRESS_FOOTPRINT_NOTE_1 => Localizer.T(nameof(DMX_ADDRESS_FOOTPRINT_NOTE_1));

            public static string DMX_ADDRESS_FOOTPRINT_NOTE_2 => Localizer.T(nameof(DMX_ADDRESS_FOOTPRINT_NOTE_2));

            public static string DMX_ADDRESS_FOOTPRINT_NOTE_3 => Localizer.T(nameof(DMX_ADDRESS_FOOTPRINT_NOTE_3));

            public static string DMX_ADDRESS_FOOTPRINT_NOTE_4 => Localizer.T(nameof(DMX_ADDRESS_FOOTPRINT_NOTE_4));

            public static string DMX_ADDRESS_2ND_UNIVERSE_NOTE_1 => Localizer.T(nameof(DMX_ADDRESS_2ND_UNIVERSE_NOTE_1));

            public static string DMX_ADDRESS_2ND_UNIVERSE_NOTE_2 => Localizer.T(nameof(DMX_ADDRESS_2ND_UNIVERSE_NOTE_2));

            public static string DMX_CHART_EXPORT_TITLE => Localizer.T(nameof(DMX_CHART_EXPORT_TITLE));
        }
    }
}
