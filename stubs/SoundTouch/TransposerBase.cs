// Stands in for SoundTouch's TransposerBase: the choice of resampling algorithm used by rate changes.
namespace SoundTouch
{
    /// <summary>
    /// Holds the resampling algorithm every SoundTouch instance uses for rate changes.
    /// </summary>
    public abstract class TransposerBase<TSampleType>
    {
        public enum EnumAlgorithm
        {
            Linear,
        }

        static EnumAlgorithm s_algorithm = EnumAlgorithm.Linear;

        public static EnumAlgorithm Algorithm => s_algorithm;

        public static void SetAlgoritm(EnumAlgorithm algorithm)
        {
            s_algorithm = algorithm;
        }
    }
}
