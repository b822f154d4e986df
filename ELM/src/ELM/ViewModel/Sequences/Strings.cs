/*
 * Tooltip and readout texts for the sequence performer, with composite-format slots that take the
 * live values in order.
 */
namespace ELM.ViewModel.Sequences
{
    /// <summary>
    /// Texts of the group performer's tooltips and tempo readout.
    /// </summary>
    internal static class Strings
    {
        public const string SequencePerformerOverrideValueTransitionTime_tooltip = "Override value transition time: {0} s";
        public const string SolidImage = "Solid image";
        public const string SequencePerformerOpacity_tooltip = "Opacity: {0} %";
        public const string SequencePerformerSpeed_tooltip = "Speed: {0}";
        public const string Midi = "MIDI";
        public const string Os2l = "OS2L";
        public const string Audio = "Audio";
        /// <summary>
        /// Two slots, the tempo number in {0} and whatever follows in {1}, so 120 and an empty
        /// second argument give Tap tempo: 120 BPM followed by a space.
        /// </summary>
        public const string SequencePerformerTapTempoStr_tooltip = "Tap tempo: {0} BPM {1}";
        public const string ElmNoSequencePlayingTitle = "No sequence playing";
        public const string None = "None";
    }
}
