/*
 * Plain-text labels for the blend and merge mode families, a percent suffix and two fallback
 * names, held as compile-time constants that callers pick by member name.
 */
namespace ELM.Localisation
{
    /// <summary>
    /// The labels the live view models read by name; each holds the plain text its name spells.
    /// </summary>
    public static class L
    {
        public const string LT_BlendAdditive = "Additive";
        public const string LT_BlendLighten = "Lighten";
        public const string LT_BlendMultiply = "Multiply";
        public const string LT_BlendOverwrite = "Overwrite";
        public const string LT_BlendScreen = "Screen";
        public const string LT_MergeAdd = "Add";
        public const string LT_MergeBlackKey = "Black key";
        public const string LT_MergeDarken = "Darken";
        public const string LT_MergeDifference = "Difference";
        public const string LT_MergeIntensity = "Intensity";
        /// <summary>
        /// Blend and merge keys share texts (Lighten, Multiply, Overwrite and Screen each appear
        /// twice), so a shown label cannot tell the two families apart; compare keys, not texts.
        /// </summary>
        public const string LT_MergeLighten = "Lighten";
        public const string LT_MergeMultiply = "Multiply";
        public const string LT_MergeOverlay = "Overlay";
        public const string LT_MergeOverwrite = "Overwrite";
        public const string LT_MergeScreen = "Screen";
        public const string LT_MergeSubtract = "Subtract";
        /// <summary>
        /// No leading space, so appended directly to 50 it reads 50%.
        /// </summary>
        public const string LT_PercentSuffix = "%";
        public const string Live_Undefined = "Undefined";
        public const string Stages_Base = "Base";
    }
}
