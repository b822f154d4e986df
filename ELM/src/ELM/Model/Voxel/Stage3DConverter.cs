using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace ELM.Model.Voxel
{
    //Builds a VoxelStage from a Stage3D: every stage's fixtures are cloned and placed at
    //the fixture's focus point, stacked along the stage's Axis. An empty Stage3D yields
    //an empty VoxelStage.
    public static class Stage3DConverter
    {
        public static VoxelStage convert(ELM.Model.ThreeD.Stage3D source, object evaluateLock)
        {
            if (source == null) throw new System.ArgumentNullException(nameof(source));
            EVoxelAxis axis = axisOf(source.Axis);
            //bottom-to-top: first slice = lowest stage Z
            var stages = source.Stages.OrderBy(a => a.Z).ToList();
            var fixtures = new List<VoxelFixture>();
            double spanA = 0, spanB = 0; //max stage width x height (for the bounds box)
            foreach (var swz in stages)
            {
                //stages sharing a Z share one slice
                int sliceIndex = stages.Where(a => a.Z < swz.Z).Select(a => a.Z).Distinct().Count();
                spanA = System.Math.Max(spanA, swz.Width);
                spanB = System.Math.Max(spanB, swz.Height);
                //lock-guard the live-list read
                List<StripFixture> members;
                // The fixture list is copied under the stage's lock, so cloning below works on a
                // snapshot.
                lock (swz.Stage.FixturesLock)
                    members = swz.Stage.Fixtures.ToList();
                foreach (var fixture in members)
                {
                    var copy = fixture.clone(1, 1, 0, 0);
                    var point = fixture.getFocusPoint();
                    var world = VoxelSlicer.planeToWorld(point.X, point.Y, swz.Z, axis);
                    fixtures.Add(new VoxelFixture(world, copy, sliceIndex));
                }
            }
            //extent along the stack axis = span between first/last stage Z
            var zs = stages.Select(a => a.Z).Distinct().OrderBy(a => a).ToList();
            double minZ = zs.Count > 0 ? zs.First() : 0;
            double maxZ = zs.Count > 0 ? zs.Last() : 0;
            // An empty source still reports one slice, with zero depth bounds.
            int sliceCount = System.Math.Max(1, zs.Count);
            var bounds = boundsFor(axis, spanA, spanB, minZ, maxZ);
            var result = new VoxelStage(evaluateLock) { Name = source.Name, Axis = axis, SliceCount = sliceCount, Bounds = bounds };
            result.addFixtures(fixtures);
            return result;
        }

        public static EVoxelAxis axisOf(ELM.Model.ThreeD.Stage3D.EStackAxis axis)
        {
            switch (axis)
            {
                case ELM.Model.ThreeD.Stage3D.EStackAxis.x: return EVoxelAxis.x;
                case ELM.Model.ThreeD.Stage3D.EStackAxis.y: return EVoxelAxis.y;
                default: return EVoxelAxis.z;
            }
        }

        //3D bounding box with axis into the stack: stack axis is the spanned dimension.
        //a = stage width, b = stage height (plane axes), d = total stage depth along the stack.
        private static Rect3D boundsFor(EVoxelAxis axis, double a, double b, double minStackCoord, double maxStackCoord)
        {
            // The depth is clamped to zero; a single stage Z gives a flat box.
            double d = System.Math.Max(0, maxStackCoord - minStackCoord);
            switch (axis)
            {
                // Width and height are rotated so the stack axis takes the depth d.
                case EVoxelAxis.x: return new Rect3D(minStackCoord, 0, 0, d, b, a);
                case EVoxelAxis.y: return new Rect3D(0, minStackCoord, 0, a, d, b);
                default: return new Rect3D(0, 0, minStackCoord, a, b, d);
            }
        }
    }
}
