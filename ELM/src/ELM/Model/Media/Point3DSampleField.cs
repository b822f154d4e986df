/*
 * Exposes 3D points as sample positions by passing each through a caller-supplied projection that
 * picks the stage axes and depth; a null projection throws.
 */
using System;
using System.Windows.Media.Media3D;

namespace ELM.Model.Media
{
    public sealed class Point3DSampleField : ISampleField
    {
        public Point3DSampleField(Point3D[] points, SampleProjection projection)
        {
            m_points = points;
            m_project = projection ?? throw new ArgumentNullException(nameof(projection));
        }

        public void Set(Point3D[] points, SampleProjection projection)
        {
            m_points = points;
            m_project = projection ?? throw new ArgumentNullException(nameof(projection));
        }

        public int Count => m_points?.Length ?? 0;

        /// <summary>
        /// The projection fills all three outputs, so this returns true for any index inside the
        /// array.
        /// </summary>
        public bool TryGetPlanePoint(int index, out double stageX, out double stageY, out double depth)
        {
            m_project(m_points[index], out stageX, out stageY, out depth);
            return true;
        }

        private Point3D[] m_points;
        private SampleProjection m_project;
    }
}
