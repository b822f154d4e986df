// Stands in for netDxf.Entities.Line: a straight segment between two world points.
namespace netDxf.Entities
{
    public class Line : EntityObject
    {
        public Line(Vector3 startPoint, Vector3 endPoint) : base(EntityType.Line)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public Vector3 StartPoint { get; set; }

        public Vector3 EndPoint { get; set; }
    }
}
