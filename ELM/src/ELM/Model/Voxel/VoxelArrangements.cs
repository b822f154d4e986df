/*
 * Generates lattice, sphere and cylinder points in world space with every coordinate non-negative.
 * The plain forms return one flat list, and the strip forms group the same points into runs. All
 * counts below 1 are raised to 1, and span spreads indices evenly from 0 to the size, so a count
 * of 1 puts every point at 0 on that axis.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace ELM.Model.Voxel
{
    //Shape/arrangement helpers producing world-space point lists.
    public static class VoxelArrangements
    {
        public enum EShape
        {
            cube,
            sphere,
            cylinder
        }

        /// <summary>
        /// Points are ordered with x varying fastest, then y, then z, so index = x + countX * (y +
        /// countY * z).
        /// </summary>
        public static List<Point3D> cube(int countX, int countY, int countZ, double sizeX, double sizeY, double sizeZ)
        {
            countX = System.Math.Max(1, countX);
            countY = System.Math.Max(1, countY);
            countZ = System.Math.Max(1, countZ);
            var points = new List<Point3D>(countX * countY * countZ);
            for (int z = 0; z < countZ; z++)
            {
                for (int y = 0; y < countY; y++)
                {
                    for (int x = 0; x < countX; x++)
                    {
                        // With countX 5 and sizeX 100, x indices 0..4 land at 0, 25, 50, 75, 100,
                        // so both faces of the box are included.
                        points.Add(new Point3D(span(x, countX, sizeX), span(y, countY, sizeY), span(z, countZ, sizeZ)));
                    }
                }
            }
            return points;
        }

        //ring/segment sphere centred at (R,R,R) - every coord in [0,2R]
        public static List<Point3D> sphere(int rings, int segments, double radius)
        {
            rings = System.Math.Max(1, rings);
            segments = System.Math.Max(1, segments);
            var points = new List<Point3D>(rings * segments);
            for (int ring = 0; ring < rings; ring++)
            {
                // The half-ring offset keeps rings off the poles: rings 2 gives phi of pi/4 and
                // 3pi/4, so no ring collapses to a single repeated point.
                double phi = System.Math.PI * (ring + 0.5) / rings;
                double sinPhi = System.Math.Sin(phi);
                double cosPhi = System.Math.Cos(phi);
                for (int seg = 0; seg < segments; seg++)
                {
                    // theta stops one step short of 2pi, so segments 4 gives 0, pi/2, pi and 3pi/2
                    // with no duplicate of the first point.
                    double theta = 2 * System.Math.PI * seg / segments;
                    points.Add(new Point3D(radius + radius * sinPhi * System.Math.Cos(theta),
                                           radius + radius * cosPhi,
                                           radius + radius * sinPhi * System.Math.Sin(theta)));
                }
            }
            return points;
        }

        //cylinder along Y - every coord in [0,2R]x[0,H]x[0,2R]
        public static List<Point3D> cylinder(int stacks, int segments, double radius, double height)
        {
            stacks = System.Math.Max(1, stacks);
            segments = System.Math.Max(1, segments);
            var points = new List<Point3D>(stacks * segments);
            for (int stack = 0; stack < stacks; stack++)
            {
                // The height value goes into Y, the cylinder's axis; stacks 1 puts the single ring
                // at height 0.
                double z = span(stack, stacks, height);
                for (int seg = 0; seg < segments; seg++)
                {
                    double theta = 2 * System.Math.PI * seg / segments;
                    points.Add(new Point3D(radius + radius * System.Math.Cos(theta),
                                           z,
                                           radius + radius * System.Math.Sin(theta)));
                }
            }
            return points;
        }

        //the cube lattice as runs of points along runAxis, one list per strip
        public static List<List<Point3D>> cubeStrips(int countX, int countY, int countZ, double sizeX, double sizeY, double sizeZ, EVoxelAxis runAxis)
        {
            // The lambda captures the count parameters themselves, so the clamping just below is
            // still in effect when P is called.
            System.Func<int, int, int, Point3D> P = (i, j, k) => new Point3D(span(i, countX, sizeX), span(j, countY, sizeY), span(k, countZ, sizeZ));
            countX = System.Math.Max(1, countX);
            countY = System.Math.Max(1, countY);
            countZ = System.Math.Max(1, countZ);
            var strips = new List<List<Point3D>>();
            // x runs are emitted z-major then y, y runs z-major then x, and z runs y-major then x;
            // each run's length is the count along its own axis.
            switch (runAxis)
            {
                case EVoxelAxis.x:
                    for (int k = 0; k < countZ; k++)
                    {
                        for (int j = 0; j < countY; j++)
                        {
                            var run = new List<Point3D>(countX);
                            for (int i = 0; i < countX; i++) run.Add(P(i, j, k));
                            strips.Add(run);
                        }
                    }
                    break;
                case EVoxelAxis.y:
                    for (int k = 0; k < countZ; k++)
                    {
                        for (int i = 0; i < countX; i++)
                        {
                            var run = new List<Point3D>(countY);
                            for (int j = 0; j < countY; j++) run.Add(P(i, j, k));
                            strips.Add(run);
                        }
                    }
                    break;
                default:
                    for (int j = 0; j < countY; j++)
                    {
                        for (int i = 0; i < countX; i++)
                        {
                            var run = new List<Point3D>(countZ);
                            for (int k = 0; k < countZ; k++) run.Add(P(i, j, k));
                            strips.Add(run);
                        }
                    }
                    break;
            }
            return strips;
        }

        //hollow shell: wall runs along runAxis, optionally followed by the two end caps
        public static List<List<Point3D>> hollowCubeStrips(int countX, int countY, int countZ, double sizeX, double sizeY, double sizeZ, EVoxelAxis runAxis, bool includeCaps = true)
        {
            // Same capture rule as in cubeStrips: P and at see the clamped counts because they are
            // only called after the clamping.
            System.Func<int, int, int, Point3D> P = (i, j, k) => new Point3D(span(i, countX, sizeX), span(j, countY, sizeY), span(k, countZ, sizeZ));
            //lattice addressing ordered across-major/along-axis: a (outer) and t index
            //the two other axes, along the run on the innermost loop
            System.Func<int, int, int, Point3D> at = (a, t, along) =>
            {
                switch (runAxis)
                {
                    case EVoxelAxis.x: return P(along, t, a);
                    case EVoxelAxis.y: return P(t, along, a);
                    default: return P(t, a, along);
                }
            };
            countX = System.Math.Max(1, countX);
            countY = System.Math.Max(1, countY);
            countZ = System.Math.Max(1, countZ);
            int along_, outer, inner;
            switch (runAxis)
            {
                case EVoxelAxis.x: along_ = countX; outer = countZ; inner = countY; break;
                case EVoxelAxis.y: along_ = countY; outer = countZ; inner = countX; break;
                // outer and inner are the two axes across the run, chosen to match the argument
                // order in at.
                default: along_ = countZ; outer = countY; inner = countX; break;
            }
            var strips = new List<List<Point3D>>();
            //walls: the full along-run over the four boundary columns of the outer x inner grid
            for (int a = 0; a < outer; a++)
            {
                for (int t = 0; t < inner; t++)
                {
                    // Only columns on the border of the outer by inner grid become walls. With 3
                    // by 3, eight of the nine columns qualify and the centre one is left out.
                    if (a == 0 || a == outer - 1 || t == 0 || t == inner - 1)
                    {
                        var run = new List<Point3D>(along_);
                        for (int s = 0; s < along_; s++) run.Add(at(a, t, s));
                        strips.Add(run);
                    }
                }
            }
            if (!includeCaps) return strips;
            //caps: the two end slices - the outer ring omitted (already walls), one point
            //thick otherwise
            int lo = 0, hi = along_ - 1;
            // With one point along the axis both ends are the same slice, so it is capped once
            // instead of twice.
            int[] endSlices = along_ <= 1 ? new[] { lo } : new[] { lo, hi };
            foreach (int s in endSlices)
            {
                for (int a = 1; a < outer - 1; a++)
                {
                    var run = new List<Point3D>(System.Math.Max(0, inner - 2));
                    for (int t = 1; t < inner - 1; t++) run.Add(at(a, t, s));
                    // Inner grids of 2 or fewer leave no interior columns, so the empty runs are
                    // dropped. A 3 by 3 by 3 shell gives 8 wall runs of 3 plus two single-point
                    // caps: 26 points, the full lattice minus its centre.
                    if (run.Count > 0) strips.Add(run);
                }
            }
            return strips;
        }

        public static List<List<Point3D>> cylinderStrips(int stacks, int segments, double radius, double height)
        {
            stacks = System.Math.Max(1, stacks);
            segments = System.Math.Max(1, segments);
            var strips = new List<List<Point3D>>(segments);
            // One vertical run per segment, each holding the stacks points at that angle from
            // bottom to top.
            for (int seg = 0; seg < segments; seg++)
            {
                double theta = 2 * System.Math.PI * seg / segments;
                double x = radius + radius * System.Math.Cos(theta);
                double z = radius + radius * System.Math.Sin(theta);
                var run = new List<Point3D>(stacks);
                for (int stack = 0; stack < stacks; stack++) run.Add(new Point3D(x, span(stack, stacks, height), z));
                strips.Add(run);
            }
            return strips;
        }

        public static List<List<Point3D>> sphereStrips(int rings, int segments, double radius)
        {
            rings = System.Math.Max(1, rings);
            segments = System.Math.Max(1, segments);
            var strips = new List<List<Point3D>>(rings);
            // One run per ring holds that ring's segments points in angle order, the same points
            // and order as sphere.
            for (int ring = 0; ring < rings; ring++)
            {
                double phi = System.Math.PI * (ring + 0.5) / rings;
                double sinPhi = System.Math.Sin(phi);
                double cosPhi = System.Math.Cos(phi);
                var run = new List<Point3D>(segments);
                for (int seg = 0; seg < segments; seg++)
                {
                    double theta = 2 * System.Math.PI * seg / segments;
                    run.Add(new Point3D(radius + radius * sinPhi * System.Math.Cos(theta),
                                        radius + radius * cosPhi,
                                        radius + radius * sinPhi * System.Math.Sin(theta)));
                }
                strips.Add(run);
            }
            return strips;
        }

        //one strip holding all the given points
        public static List<List<Point3D>> singleStrip(IEnumerable<Point3D> points)
        {
            // The points are copied into a new list, so later changes to the source sequence do
            // not change the strip.
            return new List<List<Point3D>>() { new List<Point3D>(points) };
        }

        //evenly distributed value for index i of count over [0, size], count<=1 -> 0
        private static double span(int i, int count, double size)
        {
            // i 2 of 5 over 100 gives 2/4 * 100 = 50; count 1 returns 0 to avoid dividing by zero.
            return count > 1 ? (double)i / (count - 1) * size : 0;
        }
    }
}
