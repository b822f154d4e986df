/*
 * Exposes an array of integer points as sample positions on the stage plane, copying X and Y
 * unchanged with zero depth; with no array, Count is 0.
 */
namespace ELM.Model.Media
{
    public sealed class Point2DSampleField : ISampleField
    {
        public Point2DSampleField() { }
        public Point2DSampleField(IntPoint[] points) { m_points = points; }

        public void SetPoints(IntPoint[] points) { m_points = points; }

        public int Count => m_points?.Length ?? 0;

        public bool TryGetPlanePoint(int index, out double stageX, out double stageY, out double depth)
        {
            IntPoint p = m_points[index];
            stageX = p.X;
            stageY = p.Y;
            depth = 0.0;
            return true;
        }

        private IntPoint[] m_points;
    }
}
