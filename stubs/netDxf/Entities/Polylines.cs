// Stands in for netDxf.Entities.Polyline2D and Polyline3D: planar polylines with bulged segments, and 3D polylines.
namespace netDxf.Entities
{
    public class Polyline2DVertex
    {
        public Polyline2DVertex(Vector2 position, double bulge = 0)
        {
            Position = position;
            Bulge = bulge;
        }

        public Vector2 Position { get; set; }

        /// <summary>Tangent of a quarter of the arc angle to the next vertex; 0 for a straight segment, negative for clockwise.</summary>
        public double Bulge { get; set; }
    }

    /// <summary>A polyline in the plane normal to Normal, at Elevation along it.</summary>
    public class Polyline2D : EntityObject
    {
        public Polyline2D() : base(EntityType.Polyline2D)
        {
        }

        public List<Polyline2DVertex> Vertexes { get; } = new List<Polyline2DVertex>();

        public double Elevation { get; set; }

        public bool IsClosed { get; set; }

        /// <summary>One Line per straight segment and one Arc per bulged one, in order; a closed polyline includes its closing segment.</summary>
        public List<EntityObject> Explode()
        {
            var result = new List<EntityObject>();
            int count = IsClosed ? Vertexes.Count : Vertexes.Count - 1;
            for (int i = 0; i < count; i++)
            {
                var from = Vertexes[i];
                var to = Vertexes[(i + 1) % Vertexes.Count];
                if (from.Bulge == 0 || from.Position == to.Position)
                {
                    var start = MathHelper.ToWorld(new Vector3(from.Position.X, from.Position.Y, Elevation), Normal);
                    var end = MathHelper.ToWorld(new Vector3(to.Position.X, to.Position.Y, Elevation), Normal);
                    result.Add(CopyPropertiesTo(new Line(start, end)));
                }
                else
                {
                    result.Add(CopyPropertiesTo(arcFromBulge(from.Position, to.Position, from.Bulge)));
                }
            }
            return result;
        }

        /// <summary>The arc a bulge describes; a clockwise (negative) bulge gives the same arc run counter-clockwise from the other end.</summary>
        Arc arcFromBulge(Vector2 p1, Vector2 p2, double bulge)
        {
            double theta = 4 * Math.Atan(Math.Abs(bulge));
            double dx = p2.X - p1.X;
            double dy = p2.Y - p1.Y;
            double chord = Math.Sqrt(dx * dx + dy * dy);
            double radius = chord / (2 * Math.Sin(theta / 2));
            // Distance from the chord's midpoint to the centre, towards the left of p1->p2 for a counter-clockwise arc.
            double apothem = radius * Math.Cos(theta / 2);
            double sign = bulge > 0 ? 1 : -1;
            double cx = (p1.X + p2.X) / 2 - sign * apothem * dy / chord;
            double cy = (p1.Y + p2.Y) / 2 + sign * apothem * dx / chord;
            var start = bulge > 0 ? p1 : p2;
            var end = bulge > 0 ? p2 : p1;
            double startAngle = Math.Atan2(start.Y - cy, start.X - cx) * 180 / Math.PI;
            double endAngle = Math.Atan2(end.Y - cy, end.X - cx) * 180 / Math.PI;
            return new Arc(new Vector3(cx, cy, Elevation), radius, startAngle, endAngle) { Normal = Normal };
        }
    }

    public class Polyline3D : EntityObject
    {
        public Polyline3D() : base(EntityType.Polyline3D)
        {
        }

        public List<Vector3> Vertexes { get; } = new List<Vector3>();

        public bool IsClosed { get; set; }

        /// <summary>One Line per segment, in order; a closed polyline includes its closing segment.</summary>
        public List<EntityObject> Explode()
        {
            var result = new List<EntityObject>();
            int count = IsClosed ? Vertexes.Count : Vertexes.Count - 1;
            for (int i = 0; i < count; i++)
                result.Add(CopyPropertiesTo(new Line(Vertexes[i], Vertexes[(i + 1) % Vertexes.Count])));
            return result;
        }
    }
}
