// Stands in for netDxf.Entities.Arc, Circle and Ellipse: curves that turn into polylines of a given number of vertexes.
namespace netDxf.Entities
{
    /// <summary>A circular arc run counter-clockwise from StartAngle to EndAngle (degrees) about Normal.</summary>
    public class Arc : EntityObject
    {
        public Arc(Vector3 center, double radius, double startAngle, double endAngle) : base(EntityType.Arc)
        {
            Center = center;
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        /// <summary>The centre, in object coordinates of Normal as DXF stores arcs.</summary>
        public Vector3 Center { get; set; }

        public double Radius { get; set; }

        public double StartAngle { get; set; }

        public double EndAngle { get; set; }

        public Polyline2D ToPolyline2D(int precision)
        {
            double start = StartAngle;
            double end = EndAngle;
            while (end <= start)
                end += 360;
            return CurvePolyline.Build(this, Center, Radius, Radius, start * Math.PI / 180, end * Math.PI / 180, precision, false);
        }
    }

    public class Circle : EntityObject
    {
        public Circle(Vector3 center, double radius) : base(EntityType.Circle)
        {
            Center = center;
            Radius = radius;
        }

        /// <summary>The centre, in object coordinates of Normal as DXF stores circles.</summary>
        public Vector3 Center { get; set; }

        public double Radius { get; set; }

        public Polyline2D ToPolyline2D(int precision)
        {
            return CurvePolyline.Build(this, Center, Radius, Radius, 0, 2 * Math.PI, precision, true);
        }
    }

    /// <summary>An ellipse or elliptical arc; the centre and major axis are world coordinates, as DXF stores them.</summary>
    public class Ellipse : EntityObject
    {
        public Ellipse(Vector3 center, Vector3 majorAxisEndPoint, double axisRatio, double startParameter, double endParameter) : base(EntityType.Ellipse)
        {
            Center = center;
            MajorAxisEndPoint = majorAxisEndPoint;
            AxisRatio = axisRatio;
            StartParameter = startParameter;
            EndParameter = endParameter;
        }

        public Vector3 Center { get; set; }

        /// <summary>End of the major axis relative to the centre.</summary>
        public Vector3 MajorAxisEndPoint { get; set; }

        /// <summary>Minor axis length over major axis length.</summary>
        public double AxisRatio { get; set; }

        /// <summary>Start and end parameters in radians; 0 to 2 pi is the full ellipse.</summary>
        public double StartParameter { get; set; }

        public double EndParameter { get; set; }

        public Polyline2D ToPolyline2D(int precision)
        {
            double start = StartParameter;
            double end = EndParameter;
            while (end <= start)
                end += 2 * Math.PI;
            bool closed = Math.Abs(end - start - 2 * Math.PI) < 1e-9;

            var normal = Vector3.Normalize(Normal);
            var major = MajorAxisEndPoint;
            var minor = Vector3.CrossProduct(normal, Vector3.Normalize(major)) * (major.Modulus() * AxisRatio);
            var polyline = CopyPropertiesTo(new Polyline2D { Normal = Normal, IsClosed = closed });
            int count = closed ? precision : precision + 1;
            double step = (end - start) / (closed ? precision : Math.Max(precision, 1));
            double elevation = 0;
            for (int i = 0; i < count; i++)
            {
                double t = start + i * step;
                var world = Center + major * Math.Cos(t) + minor * Math.Sin(t);
                var p = MathHelper.Transform(world, Normal, out elevation);
                polyline.Vertexes.Add(new Polyline2DVertex(p));
            }
            polyline.Elevation = elevation;
            return polyline;
        }
    }

    static class CurvePolyline
    {
        /// <summary>
        /// Vertexes along a circle or arc in its object coordinates; a closed curve gets precision
        /// vertexes and a closing segment, an open one precision + 1 vertexes from end to end.
        /// </summary>
        internal static Polyline2D Build(EntityObject source, Vector3 center, double rx, double ry, double start, double end, int precision, bool closed)
        {
            var polyline = source.CopyPropertiesTo(new Polyline2D { Normal = source.Normal, Elevation = center.Z, IsClosed = closed });
            int count = closed ? precision : precision + 1;
            double step = (end - start) / Math.Max(precision, 1);
            for (int i = 0; i < count; i++)
            {
                double a = start + i * step;
                polyline.Vertexes.Add(new Polyline2DVertex(new Vector2(center.X + rx * Math.Cos(a), center.Y + ry * Math.Sin(a))));
            }
            return polyline;
        }
    }
}
