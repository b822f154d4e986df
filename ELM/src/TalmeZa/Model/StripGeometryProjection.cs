/*
 * Flattens another strip onto a straight axis. Each of its LED positions is projected orthogonally
 * onto a line through its first LED, and that line is horizontal or vertical after being tilted by
 * the internal rotation angle. The wrapped strip keeps the real points and takes every transform,
 * with this object's TransformCenter copied onto it first. The constructor subscribes to its
 * PointsOnPathChanged, so each change there re-runs computePathGeometry, which recomputes the
 * projected positions and a polyline through them. Type and control points are fixed here, and the
 * LED count is the wrapped strip's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TalmeZa.Model {
    public class StripGeometryProjection : StripGeometry {
        /// <summary>
        /// x projects onto the axis at the internal angle, and y onto the axis a quarter turn
        /// further. At an angle of 0 these are the horizontal and vertical lines.
        /// </summary>
        public enum EProjection { x, y};

        private EProjection m_projection;

        private StripGeometry m_geometry;
        private double m_rotationDegrees;
        /// <summary>
        /// Angle of the projection axis, in degrees. It follows rotations and is mirrored by flips,
        /// whereas m_rotationDegrees records only the rotations applied here.
        /// </summary>
        private double m_internalRotationDegrees;
        private Point m_transformCenter = new Point(0, 0);
        
        private PathGeometry m_pathGeometry;
        private Point[] m_pointsOnPath = new Point[0];

        public StripGeometryProjection(StripGeometry geometry,EProjection projection)
        {
            m_geometry = geometry;
            m_projection = projection;
            // Subscribing before the first computePathGeometry means every later resampling of the
            // wrapped strip refreshes this projection, whether it comes from a transform, a load
            // or a count change.
            m_geometry.PointsOnPathChanged += m_geometry_PointsOnPathChanged;
            computePathGeometry();
        }

        public override void save(System.Xml.XmlNode node,bool saveControlPoints) {
            XmlHelpers.setAttribute(node, "projection", m_projection.ToString());
            XmlHelpers.setAttribute(node, "rotation", m_rotationDegrees);
            XmlHelpers.setAttribute(node, "rotationInternal", m_internalRotationDegrees);
            m_geometry.save(XmlHelpers.createChild(node, "geometry"), saveControlPoints);
        }

        public override void load(System.Xml.XmlNode node, double scaleX, double scaleY)
        {
            load(node, scaleX, scaleY, 0, 0);
        }

        public override void load(System.Xml.XmlNode node, double scaleX, double scaleY, double offsetX, double offsetY)
        {
            // Parsing is case-sensitive, which matches the enum names that save writes.
            Enum.TryParse(XmlHelpers.getMandatoryAttributeAsString(node, "projection"),out m_projection);
            m_rotationDegrees = XmlHelpers.getMandatoryAttributeAsDouble(node, "rotation");
            m_internalRotationDegrees = XmlHelpers.getMandatoryAttributeAsDouble(node, "rotationInternal");
            // Loading the wrapped strip may already raise its PointsOnPathChanged. The explicit
            // rebuild below also covers the case where it raises nothing, such as an unchanged LED
            // count with no stored points.
            m_geometry.load(XmlHelpers.getMandatoryChild(node, "geometry"), scaleX, scaleY, offsetX, offsetY);
            computePathGeometry();
        }

        #region direct model access

        public override EStripType StripType
        {
            get { return EStripType.line; }
            set { /*It's invalid to set a type (lines) to projection*/ }
        }

        public override List<Point> ControlPoints
        {
            get { return new List<Point>(); }
            set { /*It's invalid to set points to projection*/ }
        }

        public override PathGeometry PathGeometry {
            get { return m_pathGeometry; }
        }

        void m_geometry_PointsOnPathChanged(StripGeometry strip)
        {
            computePathGeometry();
        }

        private void setPathGeometry(PathGeometry path)
        {
            // The positions were already computed into m_pointsOnPath before the path was built,
            // so only the events remain.
            m_pathGeometry = path;
            if (PointsOnPathChanged != null)
                PointsOnPathChanged(this);
            if (PathGeometryChanged != null)
                PathGeometryChanged(this);
        }

        public override event StripGeometry.PathGeometryChangedHandler PathGeometryChanged;
        public override event StripGeometry.NbLedsChangedHandler NbLedsChanged;

        public override int NbLeds {
            get { return m_geometry.NbLeds; }
            set { 
                // The wrapped strip resamples and raises its event, which rebuilds this projection
                // before NbLedsChanged is raised here.
                m_geometry.NbLeds = value;
                if (NbLedsChanged != null)
                    NbLedsChanged(this);
            }
        }

        public override Point[] PointsOnPath {
            get { return m_pointsOnPath; }
        }

        public override event StripGeometry.PointsOnPathChangedHandler PointsOnPathChanged;

        public override double RotationDegrees {
            get { return m_rotationDegrees; }
            set {
                if (m_rotationDegrees == value)
                    return;
                // The same delta is added to the axis angle and applied to the wrapped strip
                // around this object's pivot. For an x projection, going from 0 to 90 turns the
                // axis from horizontal to vertical.
                double rotationDiff = value- m_rotationDegrees;
                m_rotationDegrees = value;
                m_internalRotationDegrees += rotationDiff;
                m_geometry.TransformCenter = TransformCenter;
                m_geometry.RotationDegrees += rotationDiff;
            }
        }
        #endregion

        #region geometric manipulations

        public override void flipHorizontal() {
            // A flip in either direction mirrors an axis at θ degrees onto one at -θ (mod 180),
            // written here as 360 - θ, so 30 becomes 330. No rebuild is called here, because the
            // wrapped strip's event triggers it.
            m_internalRotationDegrees = 360 - m_internalRotationDegrees;
            m_geometry.TransformCenter = TransformCenter;
            m_geometry.flipHorizontal();
        }

        public override void flipVertical() {
            m_internalRotationDegrees = 360 - m_internalRotationDegrees;
            m_geometry.TransformCenter = TransformCenter;
            m_geometry.flipVertical();
        }

        public override void offset(double x, double y) {
            m_geometry.TransformCenter = TransformCenter;
            m_geometry.offset(x, y);
        }

        public override void scale(double scaleX, double scaleY) {
            m_geometry.TransformCenter = TransformCenter;
            m_geometry.scale(scaleX, scaleY);
        }

        public override Point computeCenter() {
            // Returns the wrapped strip's bounding-box center, not the center of the projected
            // path.
            return m_geometry.computeCenter();
        }

        #endregion

        #region model calculations

        private Point[] computePointsOnPath()
        {
            Point[] pointsIn = m_geometry.PointsOnPath;
            Point[] pointsOut = new Point[pointsIn.Length];

            // The anchor is the first LED, which therefore keeps its own position. An empty array
            // makes First throw.
            Point center = pointsIn.First();
            for (int i=0; i<pointsIn.Length;++i)
            {
                pointsOut[i] = computeProjectedPoint(pointsIn[i],center);
            }

            return pointsOut;
        }

        public void computePathGeometry() {
            var points = m_geometry.PointsOnPath;
            Point center = m_geometry.computeCenter();
            var bounds = m_geometry.PathGeometry.Bounds;
            m_pointsOnPath = computePointsOnPath();
            PathGeometry pg = new PathGeometry();
            PathFigure figure = new PathFigure() { StartPoint = m_pointsOnPath.First() };
            var segments = new PathSegmentCollection();
            for (int i=1; i<m_pointsOnPath.Length;++i)
                segments.Add(new LineSegment() {Point = m_pointsOnPath[i]});
            figure.Segments = segments;
            var figures = new PathFigureCollection() { figure };
            pg = new PathGeometry{Figures = figures };
            // When the projected points fit within 2×2 units, for example a single LED or a strip
            // lying across the axis, the polyline is replaced by a circle on the first projected
            // point. Its radius is 10, or 2 for a single LED.
            if (pg.Bounds.Width < 2 && pg.Bounds.Height < 2)
            {
                pg = new PathGeometry();
                double d = ((NbLeds > 1) ? 10 : 2);
                pg.AddGeometry(new EllipseGeometry(m_pointsOnPath.First(), d, d));
            }
            pg.Freeze();

            setPathGeometry(pg);
        }

        private Point computeProjectedPoint(Point p,Point center)
        {
            Point pp;
            // Angles that are not multiples of 360 use the general formula. Multiples such as 0 or
            // 360 use the axis-aligned branch.
            if (m_internalRotationDegrees % 360 != 0)
            {
                double angleRad = m_internalRotationDegrees / 360 * 2 * Math.PI;
                Vector v = p - center;
                Point reference = new Point(1, 0);
                double refAngle = Math.Atan2(reference.Y, reference.X);

                double startAngleRad = Math.Atan2(v.Y, v.X) - refAngle;
                double radius = Math.Sqrt(v.Y * v.Y + v.X * v.X);
                double endAngle = startAngleRad - angleRad;

                if (m_projection == EProjection.x)
                {
                    // r·cos(α−θ) is the dot product of the offset with the axis unit vector (cos
                    // θ, sin θ), so the point lands on that axis. With θ = 90° and an offset of
                    // (3,4) it gives 4, and the result is center + (0,4).
                    double newRadius = radius * Math.Cos(endAngle);
                    pp = new Point(Math.Cos(angleRad) * newRadius + center.X, Math.Sin(angleRad) * newRadius + center.Y);
                }
                else
                {
                    // r·sin(α−θ) is the component along the perpendicular axis at θ+90°. At θ = 0
                    // this is simply the offset's y.
                    double newRadius = radius * Math.Sin(endAngle);
                    pp = new Point(Math.Cos(angleRad + Math.PI / 2) * newRadius + center.X, Math.Sin(angleRad + Math.PI / 2) * newRadius + center.Y);
                }
            }
            else
            {
                // At angle 0, projection x keeps p.X on the anchor's horizontal line, and y keeps
                // p.Y on its vertical line.
                if (m_projection == EProjection.x)
                    pp = new Point(p.X, center.Y);
                else
                    pp = new Point(center.X, p.Y);
            }

            return pp;
        }
        #endregion
    }
}
