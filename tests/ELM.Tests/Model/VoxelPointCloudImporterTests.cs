/*
 * Checks that VoxelPointCloudImporter picks the point cloud format from a file name's extension,
 * regardless of case, as rig.PLY shows.
 */
using ELM.Model.Voxel;
using Xunit;

namespace ELM.Tests.Model
{
    public class VoxelPointCloudImporterTests
    {
        [Fact]
        public void PlyAndObjFilesAreReadAsTheirFormat()
        {
            Assert.Equal(VoxelPointCloudImporter.EFormat.ply, VoxelPointCloudImporter.formatFromExtension("rig.PLY"));
            Assert.Equal(VoxelPointCloudImporter.EFormat.obj, VoxelPointCloudImporter.formatFromExtension("rig.obj"));
        }
    }
}

