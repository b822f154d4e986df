using System.Windows.Media.Media3D;

namespace ELM.Model.Voxel
{
    //One parsed CSV row.
    public sealed class VoxelCsvLed
    {
        //spreadsheet row number
        public int Line;
        public Point3D Position;
        public StripFixture.EDMXUniverseType Protocol;

        //universe as written in the file
        public int DisplayUniverse;

        //universe as used inside the model
        public int InternalUniverse;
        public int Address;
        public StripFixture.ELEDType LedType;
        public StripFixture.EBitDepth BitDepth;
        public int Strip;
        public int Order;

        public int Channels;
        //instrument name, empty = absent
        public string Name = "";
    }
}
