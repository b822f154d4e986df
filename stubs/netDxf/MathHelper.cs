// Stands in for netDxf's MathHelper: moving points between world coordinates and an entity's object coordinate system.
namespace netDxf
{
    public static class MathHelper
    {
        /// <summary>
        /// Projects a world point onto the plane normal to zAxis, in the object coordinate system
        /// the DXF arbitrary axis rule gives that normal: (x, y) in the plane, elevation along it.
        /// For zAxis Y the plane's x runs along -X and its y along Z.
        /// </summary>
        public static Vector2 Transform(Vector3 point, Vector3 zAxis, out double elevation)
        {
            ocsAxes(zAxis, out var ax, out var ay, out var az);
            elevation = Vector3.DotProduct(point, az);
            return new Vector2(Vector3.DotProduct(point, ax), Vector3.DotProduct(point, ay));
        }

        /// <summary>The list form of Transform: one projected point and one elevation per point.</summary>
        public static List<Vector2> Transform(IEnumerable<Vector3> points, Vector3 zAxis, out List<double> elevations)
        {
            var result = new List<Vector2>();
            elevations = new List<double>();
            foreach (var p in points)
            {
                result.Add(Transform(p, zAxis, out double elevation));
                elevations.Add(elevation);
            }
            return result;
        }

        /// <summary>The world point of an object-coordinate point (x, y, elevation) of the normal zAxis.</summary>
        internal static Vector3 ToWorld(Vector3 ocsPoint, Vector3 zAxis)
        {
            ocsAxes(zAxis, out var ax, out var ay, out var az);
            return ax * ocsPoint.X + ay * ocsPoint.Y + az * ocsPoint.Z;
        }

        /// <summary>The DXF arbitrary axis rule: the object x axis is world Y (or Z) crossed with the normal.</summary>
        static void ocsAxes(Vector3 zAxis, out Vector3 ax, out Vector3 ay, out Vector3 az)
        {
            az = Vector3.Normalize(zAxis);
            const double limit = 1.0 / 64.0;
            ax = Math.Abs(az.X) < limit && Math.Abs(az.Y) < limit
                ? Vector3.Normalize(Vector3.CrossProduct(Vector3.UnitY, az))
                : Vector3.Normalize(Vector3.CrossProduct(Vector3.UnitZ, az));
            ay = Vector3.Normalize(Vector3.CrossProduct(az, ax));
        }
    }
}
