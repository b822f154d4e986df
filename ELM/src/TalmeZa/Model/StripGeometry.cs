/*
 * Models one LED strip as a list of control points joined either by straight segments or by
 * interpolated Bezier curves, and samples that path into one position per LED. Each change to the
 * points, type or LED count flows through computePathGeometry, which builds and freezes a WPF
 * PathGeometry and assigns it through the private PathGeometry setter. That setter recomputes
 * PointsOnPath and raises PointsOnPathChanged, then PathGeometryChanged. Flips, scaling and
 * rotation work around TransformCenter, which callers set beforehand, and every transform builds a
 * fresh point list and assigns it through ControlPoints. save and load write and read the LED
 * count, type, rotation and points as XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TalmeZa.Model {
    public class StripGeometry {
        /// <summary>
        /// line draws straight segments between control points. loop asks the Bezier interpolation
        /// for its looping variant and spaces LEDs around the path without repeating the start.
        /// curve uses the open Bezier interpolation.
        /// </summary>
        public enum EStripType {line,loop,curve};

        private EStripType m_type = EStripType.curve;
        private int m_nbLeds = 50;
        private List<Point> m_points = new List<Point>();
        /// <summary>
        /// Pivot for flips, scaling and rotation. Nothing is recomputed when it changes, so it must
        /// be set before those transforms are called.
        /// </summary>
        private Point m_transformCenter = new Point(0, 0);
        private double m_rotationDegrees;
        /// <summary>
        /// Set by offset just before it reassigns ControlPoints, so the PathGeometry setter shifts
        /// the existing LED positions by m_offsetPending instead of resampling the path. The setter
        /// clears it.
        /// </summary>
        private bool m_isOffsetPending;
        private Point m_offsetPending;
        
        /// <summary>
        /// Frozen geometry. It stays null until a non-empty control point list is first assigned,
        /// because computePathGeometry returns early on an empty list.
        /// </summary>
        private PathGeometry m_pathGeometry;
        private Point[] m_pointsOnPath = new Point[0];

        /// <summary>
        /// m_nbLeds and m_type are assigned before ControlPoints because that setter immediately
        /// builds the path and samples NbLeds positions from it.
        /// </summary>
        public StripGeometry(int nbLeds, List<Point> points, EStripType stripType)
        {
            m_nbLeds = nbLeds;
            m_type = stripType;
            ControlPoints = points;
        }

        /// <summary>
        /// Leaves the defaults (curve, 50 LEDs, no points, no path) for subclasses that supply
        /// their own geometry.
        /// </summary>
        protected StripGeometry() {
        }

        /// <summary>
        /// The LED count is always written. The type, rotation and a points child with one point
        /// element per control point are written only when saveControlPoints is true, which matches
        /// load: it reads those only when the points child exists.
        /// </summary>
        public virtual void save(System.Xml.XmlNode node,bool saveControlPoints)
        {
            XmlHelpers.setAttribute(node, "nbLeds", m_nbLeds);
            if(saveControlPoints)
            {
                XmlHelpers.setAttribute(node, "type", m_type.ToString());
                XmlHelpers.setAttribute(node, "rotation", m_rotationDegrees);
                System.Xml.XmlNode pointsNode = XmlHelpers.createChild(node, "points");
                foreach (Point p in ControlPoints)
                {
                    System.Xml.XmlNode pnode = XmlHelpers.createChild(pointsNode, "point");
                    XmlHelpers.setAttribute(pnode, "x", p.X);
                    XmlHelpers.setAttribute(pnode, "y", p.Y);
                }
            }
        }

        public virtual void load(System.Xml.XmlNode node, double scaleX, double scaleY)
        {
            load(node, scaleX, scaleY, 0, 0);
        }

        /// <summary>
        /// Each stored point is mapped as x*scaleX+offsetX and y*scaleY+offsetY. For example,
        /// (10,20) with scale 2 and offset 5 gives (25,45).
        /// </summary>
        public virtual void load(System.Xml.XmlNode node, double scaleX, double scaleY, double offsetX, double offsetY) {
            int nbLeds = XmlHelpers.getMandatoryAttributeAsInt(node, "nbLeds");
            System.Xml.XmlNode pointsNode = XmlHelpers.getOptionalChild(node, "points");
            // When there are no stored points, only the LED count is applied, through the NbLeds
            // setter, so the current control points are kept.
            if (pointsNode != null)
            {
                // The fields are written directly so that the geometry is built once, by the
                // ControlPoints assignment below, with the new count and type. The count and type
                // events are then raised by hand, even if neither value changed.
                m_nbLeds = nbLeds;
                // Parsing is case-insensitive. If the text does not parse, TryParse sets m_type to
                // line, the enum's zero value.
                Enum.TryParse(XmlHelpers.getMandatoryAttributeAsString(node, "type"), true, out m_type);
                m_rotationDegrees = XmlHelpers.getMandatoryAttributeAsDouble(node, "rotation");
                List<Point> points = new List<Point>();
                foreach (System.Xml.XmlNode pnode in pointsNode.ChildNodes)
                {
                    if (pnode.Name == "point")
                        points.Add(new Point(XmlHelpers.getMandatoryAttributeAsDouble(pnode, "x") * scaleX + offsetX,
                            XmlHelpers.getMandatoryAttributeAsDouble(pnode, "y") * scaleY + offsetY));
                }
                ControlPoints = points;
                if (NbLedsChanged != null)
                    NbLedsChanged(this);
                if (TypeChanged != null)
                    TypeChanged(this);
            }
            else {
                NbLeds = nbLeds;
            }
        }

        #region events handling
        public delegate void NbLedsChangedHandler(StripGeometry strip);
        public virtual event NbLedsChangedHandler NbLedsChanged;

        public delegate void TypeChangedHandler(StripGeometry strip);
        public virtual event TypeChangedHandler TypeChanged;

        public delegate void ControlPointsChangedHandler(StripGeometry strip);
        public virtual event ControlPointsChangedHandler ControlPointsChanged;

        public delegate void PathGeometryChangedHandler(StripGeometry strip);
        public virtual event PathGeometryChangedHandler PathGeometryChanged;

        public delegate void PointsOnPathChangedHandler(StripGeometry strip);
        public virtual event PointsOnPathChangedHandler PointsOnPathChanged;
        #endregion

        #region direct model access
        public virtual EStripType StripType {
            get { return m_type; }
            // An unchanged type returns early. Otherwise the path is rebuilt and the LEDs
            // resampled before TypeChanged is raised.
            set {
                if (m_type == value)
                    return;

                m_type = value;
                computePathGeometry();

                if (TypeChanged != null)
                    TypeChanged(this);
            }
        }

        public virtual List<Point> ControlPoints
        {
            get { return m_points; }
            set {
                // The list reference is stored as given. For a non-empty list, the rebuild raises
                // PointsOnPathChanged and PathGeometryChanged before ControlPointsChanged fires.
                m_points = value;
                computePathGeometry();

                if (ControlPointsChanged != null)
                    ControlPointsChanged(this);
            }
        }

        public virtual PathGeometry PathGeometry
        {
            get { return m_pathGeometry; }
            private set { 
                // m_pathGeometry must be stored before computePointsOnPath runs, because that
                // method reads it through the PathGeometry getter.
                m_pathGeometry = value;
                // A pure translation leaves each LED's distance along the path unchanged, so
                // shifting the old positions gives the same result as resampling.
                if (m_isOffsetPending)
                {
                    for (int i = 0; i < m_pointsOnPath.Length; ++i)
                        m_pointsOnPath[i].Offset(m_offsetPending.X, m_offsetPending.Y);
                    m_isOffsetPending = false;
                }
                else
                {
                    m_pointsOnPath = computePointsOnPath(NbLeds);
                }
                if (PointsOnPathChanged != null)
                    PointsOnPathChanged(this);
                if (PathGeometryChanged != null)
                    PathGeometryChanged(this);
            }
        }

        public virtual int NbLeds {
            get { return m_nbLeds; }
            set {
                if (m_nbLeds == value)
                    return;

                // A count of 1 builds a one-point geometry and a count above 1 builds a real path,
                // so crossing 1 in either direction rebuilds the path. Other changes only resample
                // the existing path: 1 to 30 rebuilds, while 30 to 40 resamples.
                var refresh = m_nbLeds == 1 || value == 1;
                m_nbLeds = value;
                
                if (refresh)
                    computePathGeometry();
                else
                {
                    m_pointsOnPath = computePointsOnPath(NbLeds);
                    if (PointsOnPathChanged != null)
                        PointsOnPathChanged(this);
                }
                
                if (NbLedsChanged != null)
                    NbLedsChanged(this);
                
            }
        }

        public virtual Point[] PointsOnPath {
            get { return m_pointsOnPath; }
        }

        public Point TransformCenter {
            get { return m_transformCenter; }
            set { m_transformCenter = value; }
        }

        public virtual double RotationDegrees {
            get { return m_rotationDegrees; }
            set {
                if (value == m_rotationDegrees)
                    return;
                // Only the difference is applied, converted to radians. Going from 30 to 120
                // degrees rotates the points by 90°, or π/2, around TransformCenter. The new angle
                // is stored afterwards.
                rotate((value-m_rotationDegrees) / 360.0 * 2 *Math.PI);
                m_rotationDegrees = value;
            }
        }
        #endregion

        #region geometric manipulations

        public virtual void flipHorizontal()
        {
            Point transformCenter = TransformCenter;
            var pts = new List<Point>(m_points.Count);
            foreach (Point p in m_points)
            {
                Vector v = p - transformCenter;
                // Mirrors across the vertical line through TransformCenter: x becomes 2*center.X -
                // x, so with center.X at 10 a point at x 13 moves to 7. y is unchanged.
                pts.Add(new Point(transformCenter.X - v.X, p.Y));
            }
            ControlPoints = pts;
        }

        public virtual void flipVertical()
        {
            Point transformCenter = TransformCenter;
            var pts = new List<Point>(m_points.Count);
            foreach (Point p in m_points)
            {
                Vector v = p - transformCenter;
                // Mirrors across the horizontal line through TransformCenter: y becomes 2*center.Y
                // - y, and x is unchanged.
                pts.Add(new Point(p.X, transformCenter.Y - v.Y));
            }
            ControlPoints = pts;
        }

        public virtual void offset(double x, double y)
        {
            // A zero move returns without touching the points or raising events.
            if (x == 0 && y == 0)
                return;
            var pts = new List<Point>(m_points.Count);
            foreach (Point p in m_points)
            {
                pts.Add(new Point(p.X + x, p.Y + y));
            }
            // This must be set before ControlPoints, whose setter consumes the pending offset
            // while it builds the new path.
            m_isOffsetPending = true;
            m_offsetPending = new Point(x, y);
            ControlPoints = pts;
        }

        public virtual void scale(double scaleX, double scaleY)
        {
            var pts = new List<Point>(m_points.Count);
            Point transformCenter = TransformCenter;
            foreach (Point p in m_points)
            {
                // Each point's distance from TransformCenter is multiplied per axis. Center
                // (10,10), point (12,9) and scale (2,3) give (14,7).
                pts.Add(new Point((p.X - transformCenter.X) * scaleX + transformCenter.X, (p.Y - transformCenter.Y) * scaleY + transformCenter.Y));
            }
            ControlPoints = pts;
        }

        private void rotate(double angleRad)
        {
            Point transformCenter = TransformCenter;
            var pts = new List<Point>(m_points.Count);
            Point reference = new Point(1,0);
            // The reference angle is Atan2(0,1), which is 0, so startAngleRad is the plain polar
            // angle of the point around TransformCenter.
            double refAngle = Math.Atan2(reference.Y, reference.X);
            foreach (Point p in m_points)
            {
                Vector v = p - transformCenter;
                double startAngleRad = Math.Atan2(v.Y, v.X) - refAngle;
                double radius = Math.Sqrt(v.Y * v.Y + v.X * v.X);
                // This is a polar round trip. With center (0,0), point (2,0) and an angle of π/2,
                // the radius stays 2 and the new angle is π/2, giving (0,2) up to rounding.
                double endAngle = startAngleRad + angleRad;
                double x = radius* Math.Cos(endAngle);
                double y = radius * Math.Sin(endAngle);
                pts.Add(new Point(x + transformCenter.X, y + transformCenter.Y));
            }
            ControlPoints = pts;
        }

        public virtual Point computeCenter()
        {
            // Returns the midpoint of the path's bounding box. The path exists only once control
            // points have been assigned.
            return computeCenter(m_pathGeometry.Bounds);
        }

        #endregion

        #region static utils

        public static Point computeCenter(Rect bounds)
        {
            return new Point((bounds.Left + bounds.Right) / 2, (bounds.Top + bounds.Bottom) / 2);
        }

        public static Rect computeBounds(IEnumerable<StripGeometry> geometries)
        {
            int nb = 0;
            Rect r = new Rect();
            foreach (StripGeometry g in geometries)
            {
                Rect r2 = g.PathGeometry.Bounds;
                // The first strip's bounds seed the result and later ones are unioned into it.
                // With no strips, the result is the default Rect at (0,0) with zero size.
                if (nb == 0)
                    r = r2;
                else
                    r.Union(r2);
                ++nb;
            }
            return r;
        }

        #endregion

        #region model calculations

        private Point[] computePointsOnPath(int nbPoints)
        {
            Point[] positions = new Point[nbPoints];
            PathGeometry p = PathGeometry;
            // No path exists before the first control points are set, so an empty array is
            // returned in that case.
            if (p == null)
                return new Point[0];
            // With a single LED or a zero-size path, every LED sits on the first control point. If
            // there are no control points, the entries stay at (0,0).
            if (nbPoints == 1 || (p.Bounds.Width == 0 && p.Bounds.Height == 0))
            {
                if (ControlPoints.Count > 0)
                    for (int k = 0; k < positions.Length; ++k)
                        positions[k] = ControlPoints.First();
            }
            else
            {
                // Open strips divide by n-1, so the first and last LEDs land on both ends of the
                // path. A loop divides by n, so its last LED stops one step before the start. For
                // example, 5 LEDs on a line use fractions 0, 0.25, 0.5, 0.75 and 1, while 4 LEDs
                // on a loop use 0, 0.25, 0.5 and 0.75.
                int loopOffset = (m_type == EStripType.loop) ? 0 : 1;
                double incr = 1.0 / (nbPoints - loopOffset);
                double fraction = 0;
                for (int k = 0; k < positions.Length; ++k)
                {
                    Point t, v;
                    p.GetPointAtFractionLength(fraction, out t, out v);
                    positions[k] = t;
                    fraction += incr;
                }
            }
                
            return positions;
        }
        
        /// <summary>
        /// This is the sum of segment lengths over the flattened path. Each segment is measured
        /// from the end of the previous one, starting at the figure start point.
        /// </summary>
        public double computeLength()
        {
            // Flattening turns Bezier segments into polylines, so only PolyLineSegment and
            // LineSegment need to be summed here.
            var flattened = PathGeometry.GetFlattenedPathGeometry();
            double len = 0;
            foreach (PathFigure fig in flattened.Figures)
            {
                Point lastp = fig.StartPoint;
                foreach (var seg in fig.Segments)
                {
                    if (seg is PolyLineSegment)
                    {
                        var pls = seg as PolyLineSegment;
                        if (pls.Points.Count > 0)
                        {
                            Point lpp = lastp;
                            foreach (var pp in pls.Points)
                            {
                                len += (pp - lpp).Length;
                                lpp = pp;
                            }
                            // Carrying the end point forward makes the next segment start where
                            // this polyline ended.
                            lastp = lpp;
                        }
                    }
                    else if (seg is LineSegment)
                    {
                        var ls = seg as LineSegment;
                        len += (ls.Point - lastp).Length;
                        lastp = ls.Point;
                    }
                }
            }
            return len;
        }

        private void computePathGeometry()
        {
            List<Point> pts = ControlPoints;
            // With no control points nothing is built, so PathGeometry keeps its previous value
            // and no events fire.
            if (pts.Count == 0)
                return;
            PathGeometry pg = null;
            // A real path needs at least two points and more than one LED. Otherwise a zero-length
            // line from the first point to itself is used, and its zero-size bounds make
            // computePointsOnPath place every LED on that point.
            if (pts.Count > 1 && m_nbLeds > 1) {
                PathFigure figure = new PathFigure() { StartPoint = pts.FirstOrDefault() };
                var segments = new PathSegmentCollection();

                var beizers = (StripType == EStripType.line) ? null : InterpolationUtils.InterpolatePointWithBeizerCurves(pts, m_type == EStripType.loop);
                // Straight strips skip interpolation. For the other types, a null or empty
                // interpolation result also falls back to straight segments.
                if (StripType == EStripType.line || beizers == null || beizers.Count < 1)
                {
                    // GetRange(1, Count-1) skips the first point, which is already the figure's
                    // StartPoint.
                    foreach (Point p in pts.GetRange(1, pts.Count - 1))
                    {
                        var ls = new LineSegment() { Point = p };
                        segments.Add(ls);
                    }
                }
                else
                {
                    foreach (InterpolationUtils.BeizerCurveSegment beizer in beizers)
                    {
                        var bs = new BezierSegment() { Point1 = beizer.FirstControlPoint, Point2 = beizer.SecondControlPoint, Point3 = beizer.EndPoint };
                        segments.Add(bs);
                    }
                }
                figure.Segments = segments;
                var figures = new PathFigureCollection() { figure };
                pg = new PathGeometry() { Figures = figures };
            }
            else {
                pg = new PathGeometry();
                pg.AddGeometry(new LineGeometry(pts.First(), pts.First()));
            }
            // Freezing makes the geometry read-only before it is published through PathGeometry.
            pg.Freeze();

            PathGeometry = pg;
        }
        #endregion
    }
}
