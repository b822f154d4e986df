/*
 * Combines several strips into one. Its path is the union of the children's frozen paths, and its
 * LED positions are the children's PointsOnPath concatenated in list order. Each transform is
 * pushed to every child, after copying TransformCenter where a pivot matters, and
 * computePathGeometry then rebuilds the combined result. Type, control points and LED count cannot
 * be set here. Nothing subscribes to child events, so a caller that changes a child directly must
 * call computePathGeometry itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TalmeZa.Model {
    public class StripGeometryComposite : StripGeometry {
        private List<StripGeometry> m_geometries;

        private PathGeometry m_pathGeometry;
        private Point[] m_pointsOnPath = new Point[0];
        private Point m_transformCenter = new Point(0, 0);
        private double m_rotationDegrees;

        private int m_nbLeds = 50;
        private List<Point> m_points = new List<Point>();

        public StripGeometryComposite(List<StripGeometry> geometries) {
            m_geometries = geometries;
            // The total is summed once here. A later change to a child's count, including one made
            // by load, does not update it.
            m_nbLeds = geometries.Sum(g => g.NbLeds);
            computePathGeometry();
        }

        public override void save(System.Xml.XmlNode node,bool saveControlPoints) {
            // Writes the rotation, then one geometry child per strip in list order.
            XmlHelpers.setAttribute(node, "rotation", RotationDegrees);

            foreach(StripGeometry g in m_geometries)
            {
                g.save(XmlHelpers.createChild(node, "geometry"), saveControlPoints);
            }
        }

        public override void load(System.Xml.XmlNode node, double scaleX, double scaleY)
        {
            load(node, scaleX, scaleY, 0, 0);
        }

        public override void load(System.Xml.XmlNode node, double scaleX, double scaleY, double offsetX, double offsetY)
        {
            // A missing rotation attribute keeps the current value. The loaded value is only
            // stored, because each child restores its own rotation from its own element.
            m_rotationDegrees = XmlHelpers.getOptionalAttributeAsDouble(node, "rotation", RotationDegrees);
            int index = 0;
            // Geometry elements are matched to existing children by position. The list must
            // therefore hold at least as many children as the XML has geometry elements, or the
            // index throws.
            foreach (System.Xml.XmlNode gnode in node.ChildNodes)
            {
                if (gnode.Name == "geometry")
                {
                    m_geometries[index].load(gnode, scaleX, scaleY, offsetX, offsetY);
                    ++index;
                }
            }
            
            computePathGeometry();
        }

        #region direct model access

        public override EStripType StripType
        {
            get { return EStripType.line; }
            set { /*It's invalid to set a type (lines) to composite*/ }
        }

        public override List<Point> ControlPoints
        {
            // Each call returns a fresh empty list, so edits to it have no effect.
            get { return new List<Point>(); }
            set { /*It's invalid to set points to composite*/ }
        }

        public override PathGeometry PathGeometry
        {
            get { return m_pathGeometry; }
        }

        private void setPathGeometry(PathGeometry path)
        {
            m_pathGeometry = path;
            m_pointsOnPath = computePointsOnPath(m_nbLeds);
            
            // As in the base class, the positions event is raised before the geometry event.
            if ( PointsOnPathChanged != null)
                PointsOnPathChanged(this);
            if (PathGeometryChanged != null)
                PathGeometryChanged(this);
        }

        public override event StripGeometry.PathGeometryChangedHandler PathGeometryChanged;

        public override int NbLeds {
            get { return m_nbLeds; }
            set { /*It's invalid to set NbLeds to composite*/ }
        }

        public override Point[] PointsOnPath {
            get { return m_pointsOnPath; }
        }

        public override event PointsOnPathChangedHandler PointsOnPathChanged;

        public override double RotationDegrees
        {
            get { return m_rotationDegrees; }
            set
            {
                if (value == m_rotationDegrees)
                    return;
                foreach (StripGeometry g in m_geometries)
                {
                    g.TransformCenter = TransformCenter;
                    // Every child gets the same delta added to its own angle, around the
                    // composite's pivot. Going from 10 to 40 adds 30, so a child at 5 ends at 35.
                    g.RotationDegrees += (value - m_rotationDegrees);
                }
                m_rotationDegrees = value;
                computePathGeometry();
            }
        }

        public void setRotationAfterLoad(double rotation)
        {
            // Stores the angle without rotating any child or rebuilding the path.
            m_rotationDegrees = rotation;
        }

        #endregion

        #region geometric manipulations

        public override void flipHorizontal() {
            foreach (var g in m_geometries) {
                g.TransformCenter = TransformCenter;
                g.flipHorizontal();
            }
            computePathGeometry();
        }

        public override void flipVertical() {
            foreach (var g in m_geometries) {
                g.TransformCenter = TransformCenter;
                g.flipVertical();
            }
            computePathGeometry();
        }

        public override void offset(double x, double y) {
            if (x == 0 && y == 0)
                return;
            // A translation needs no pivot, so TransformCenter is not copied here.
            foreach (var g in m_geometries) {
                g.offset(x, y);
            }
            computePathGeometry();
        }

        public override void scale(double scaleX, double scaleY) {
            foreach (var g in m_geometries) {
                g.TransformCenter = TransformCenter;
                g.scale(scaleX, scaleY);
            }
            computePathGeometry();
        }

        public override Point computeCenter()
        {
            // m_pathGeometry is built in the constructor, and computePathGeometry always assigns a
            // new geometry.
            return computeCenter(m_pathGeometry.Bounds);
        }

        #endregion

        #region model calculations

        private Point[] computePointsOnPath(int nbPoints) {
            // Concatenates the children's current positions. nbPoints only sets the initial
            // capacity of the list.
            var pts = new List<Point>(nbPoints);
            foreach (var g in m_geometries) {
                pts.AddRange(g.PointsOnPath);
            }
            return pts.ToArray();
        }

        public void computePathGeometry()
        {
            PathGeometry pg = new PathGeometry();
            
            foreach (StripGeometry lines in m_geometries)
            {
                // Each child's path is added as a separate geometry, so the pieces are not joined
                // end to end.
                pg.AddGeometry(lines.PathGeometry);
            }
            pg.Freeze();
            setPathGeometry(pg);
        }
        #endregion
    }
}
