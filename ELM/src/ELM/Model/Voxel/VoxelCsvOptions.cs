using System.Collections.Generic;

namespace ELM.Model.Voxel
{
    //The import dialog's settings, handed to the converter.
    public sealed class VoxelCsvOptions
    {
        public double FitSize = 100;
        public double Multiplier = 1;
        public EVoxelCsvScaleMode ScaleMode;
        public EVoxelAxis Axis = EVoxelAxis.z;

        /// <summary>
        /// The offset between displayed and internal universe numbers for sACN.
        /// </summary>
        public int AcnUniverseDisplayOffset = 1;

        /// <summary>
        /// Null leaves the slice count unset.
        /// </summary>
        public int? SliceCount;

        //the (protocol, universe) keys the loaded file names
        public HashSet<(StripFixture.EDMXUniverseType protocol, int universe)> UniversesInUse;

        //resolves a stage name for a universe, or null
        public System.Func<StripFixture.EDMXUniverseType, int, string> StageNameForUniverse;
    }
}
