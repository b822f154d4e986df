/*
 * Builds axis-aligned projections for 3D sample points; each scales only the two stage coordinates
 * and passes the remaining axis through unscaled as depth.
 */
using System.Windows.Media.Media3D;

namespace ELM.Model.Media
{
    public static class SamplePlaneProjections
    {
        // X→stage X, Y→stage Y, Z→depth.
        public static SampleProjection Front(double scaleX = 1.0, double scaleY = 1.0)
            => (in Point3D p, out double sx, out double sy, out double d) =>
            {
                sx = p.X * scaleX;
                sy = p.Y * scaleY;
                d = p.Z;
            };

        // X→stage X, Z→stage Y, Y→depth
        public static SampleProjection Top(double scaleX = 1.0, double scaleY = 1.0)
            => (in Point3D p, out double sx, out double sy, out double d) =>
            {
                // For example, Top(2, 1) maps the point (1, 5, 3) to stage (2, 3) with depth 5.
                sx = p.X * scaleX;
                sy = p.Z * scaleY;
                d = p.Y;
            };

        // Z→stage X, Y→stage Y, X→depth.
        public static SampleProjection Side(double scaleX = 1.0, double scaleY = 1.0)
            => (in Point3D p, out double sx, out double sy, out double d) =>
            {
                sx = p.Z * scaleX;
                sy = p.Y * scaleY;
                d = p.X;
            };
    }
}
