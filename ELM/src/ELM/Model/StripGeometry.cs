/*
 * Models one LED strip as a list of control points, turns them into a frozen WPF PathGeometry, and
 * spaces the LED positions along that path. Setters for the control points, type, loop flag, LED
 * count, start offset and rotation all feed the same pipeline. computePathGeometry builds the
 * path, then the private PathGeometry setter resamples or shifts PointsOnPath and raises
 * PointsOnPathChanged. In the points type the control points are themselves the LEDs, so NbLeds
 * follows their count. save and load move the settings and control points to and from XML
 * attributes and child nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml;

namespace ELM.Model
{
    /// <summary>
    /// Represents a strip geometry that can be made of multiple control points.
    /// </summary>
    public class StripGeometry
    {
        public delegate void ControlPointsChangedHandler(StripGeometry strip);

        public delegate void NbLedsChangedHandler(StripGeometry strip);

        public delegate void PointsOnPathChangedHandler(StripGeometry strip);

        public delegate void TypeChangedHandler(StripGeometry strip);

        /// <summary>
        /// The loop value is only handled as a serialized type: load turns it into curve with
        /// looping switched on.
        /// </summary>
        public enum EStripType
        {
            line,
            loop,
            curve,
            points
        }

        /// <summary>
        /// Constructor : creates a strip based on the specified list of control points.
        /// </summary>
        public StripGeometry(int nbLeds, List<Point> points, EStripType stripType, bool loop)
        {
            // Fields are set directly so no events fire; the ControlPoints assignment comes last
            // because it builds the path and LED positions from the LED count, type and loop flag
            // already stored.
            m_nbLeds = nbLeds;
            m_type = stripType;
            m_loop = loop;
            ControlPoints = points;
        }

        /// <summary>
        /// Protected constructor for derived classes that construct their geometry partially through property assignments
        /// </summary>
        protected StripGeometry()
        {
        }

        /// <summary>
        /// Saves this geometry into the node.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="saveControlPoints"></param>
        public virtual void save(XmlNode node, bool saveControlPoints)
        {
            // The LED count is always written; the full shape only when saveControlPoints is set,
            // and load tells the two forms apart by the presence of the points child.
            XmlHelpers.setAttribute(node, "nbLEDs", NbLeds);
            if(saveControlPoints)
            {
                XmlHelpers.setAttribute(node, "type", m_type.ToString());
                // Written only when looping is in effect (Loop is false for the points type); load
                // treats a missing attribute as false.
                if (Loop)
                {
                    XmlHelpers.setAttribute(node, "loop", Loop);
                }
                // The stored angle is the rotation already applied to the saved points, so load
                // restores it without rotating them again.
                XmlHelpers.setAttribute(node, "rotationDegrees", m_rotationDegrees);
                // The raw LEDStartOffset is saved, but only when it currently affects LED
                // placement, that is for a looping non-points strip with more than two control
                // points.
                if (ComputedLEDStartOffset != 0)
                {
                    XmlHelpers.setAttribute(node, "ledStartOffset", LEDStartOffset);
                }
                XmlNode pointsNode = XmlHelpers.createChild(node, "points");
                foreach (Point point in ControlPoints)
                {
                    XmlNode pointNode = XmlHelpers.createChild(pointsNode, "pt");
                    XmlHelpers.setAttribute(pointNode, "x", point.X);
                    XmlHelpers.setAttribute(pointNode, "y", point.Y);
                }
            }
        }

        public virtual void load(XmlNode node, double scaleX, double scaleY)
        {
            load(node, scaleX, scaleY, 0, 0);
        }

        public virtual void load(XmlNode node, double scaleX, double scaleY, double offsetX, double offsetY)
        {
            // nbLEDs is required in both forms written by save.
            int nbLEDs = XmlHelpers.getMandatoryAttributeAsInt(node, "nbLEDs");

            XmlNode pointsNode = XmlHelpers.getOptionalChild(node, "points");
            if (pointsNode != null)
            {
                // Fields are assigned directly so nothing recomputes or raises events halfway
                // through the load; the events are raised together once the points are set.
                m_nbLeds = nbLEDs;
                m_type = XmlHelpers.getMandatoryAttributeAsEnum(node, "type", m_type);
                m_rotationDegrees = XmlHelpers.getMandatoryAttributeAsDouble(node, "rotationDegrees");
                m_loop = XmlHelpers.getOptionalAttributeAsBool(node, "loop", false);
                m_LEDStartOffset = XmlHelpers.getOptionalAttributeAsDouble(node, "ledStartOffset", 0);

                if (m_type == EStripType.loop)
                {
                    m_loop = true;
                    m_type = EStripType.curve;
                }

                List<Point> controlPoints = new List<Point>(pointsNode.ChildNodes.Count);
                foreach (XmlNode pointNode in pointsNode.ChildNodes)
                {
                    if (pointNode.Name == "pt")
                    {
                        // Each coordinate is scaled and then shifted: x 10 with scaleX 2 and
                        // offsetX 5 becomes 25. Child nodes with other names are skipped.
                        controlPoints.Add(new Point(XmlHelpers.getMandatoryAttributeAsDouble(pointNode, "x") * scaleX + offsetX, XmlHelpers.getMandatoryAttributeAsDouble(pointNode, "y") * scaleY + offsetY));
                    }
                }
                // LoopChanged fires first. The ControlPoints assignment then rebuilds the path and
                // LED positions and raises its own events. NbLedsChanged and TypeChanged follow
                // because those fields were set without their setters.
                LoopChanged?.Invoke(this, m_loop);
                ControlPoints = controlPoints;
                NbLedsChanged?.Invoke(this);
                TypeChanged?.Invoke(this);
            }
            else
            {
                // Without a points child only the LED count changes, through the setter, so the
                // existing shape is kept and resampled.
                NbLeds = nbLEDs;
            }
        }

        /// <summary>
        /// Geometry type
        /// </summary>
        public virtual EStripType StripType
        {
            get
            {
                return m_type;
            }
            set
            {
                if (m_type != value)
                {
                    m_type = value;
                    // Switching to points turns the current LED positions into the control points,
                    // so the LEDs stay where they were and NbLeds becomes their count.
                    if (m_type == EStripType.points)
                    {
                        m_points = new List<Point>(PointsOnPath);
                        // Loop's setter skips its own recompute because the type is already
                        // points; the single recompute below covers the change.
                        Loop = false;// looping is meaningless for this type
                        ControlPointsChanged?.Invoke(this);
                    }
                    computePathGeometry();
                    TypeChanged?.Invoke(this);
                }
            }
        }

        /// event raised when the strip type changes
        public virtual event TypeChangedHandler TypeChanged;

        /// event raised when the loop state changes
        public event EventHandler<bool> LoopChanged;

        /// <summary>
        /// True if the strip is a loop for curved strips.
        /// </summary>
        public bool Loop
        {
            get
            {
                // Reports false for the points type, whatever the stored flag holds.
                return m_loop && StripType != EStripType.points;
            }
            set
            {
                if (value != m_loop)
                {
                    m_loop = value;
                    LoopChanged?.Invoke(this, m_loop);
                    // For the points type the path does not depend on the loop flag, so nothing is
                    // rebuilt.
                    if (StripType != EStripType.points)
                    {
                        computePathGeometry();
                    }
                }
            }
        }

        /// <summary>
        /// Control points of the geometry. 
        /// Updating them recomputes the geometry, any points on path remains the same
        /// </summary>
        public virtual List<Point> ControlPoints
        {
            get
            {
                return m_points;
            }
            set
            {
                // Checked before m_points is replaced: for the points type NbLeds is the list's
                // count, so a different length means the LED count changed. Transforms that mutate
                // and reassign the same list never trigger it.
                bool raiseNbLEDsChanged = StripType == EStripType.points && value.Count != m_points.Count;
                m_points = value;
                computePathGeometry();
                if (raiseNbLEDsChanged)
                {
                    NbLedsChanged?.Invoke(this);
                }
                ControlPointsChanged?.Invoke(this);
            }
        }

        /// Event raised when the control points changed
        public virtual event ControlPointsChangedHandler ControlPointsChanged;

        /// Path geometry abstraction of the 
        public virtual PathGeometry PathGeometry
        {
            get
            {
                return m_pathGeometry;
            }
            // Private so that only computePathGeometry replaces the path; every replacement
            // refreshes PointsOnPath before PointsOnPathChanged fires.
            private set
            {
                m_pathGeometry = value;
                // After a pure translation set up by offset, the existing LED positions are
                // shifted by the same amount instead of being resampled. Point is a struct, so
                // Offset on the array element updates it in place. The flag is cleared so that
                // later changes resample normally.
                if (m_isOffsetPending)
                {
                    for (int i = 0; i < m_pointsOnPath.Length; ++i)
                    {
                        m_pointsOnPath[i].Offset(m_offsetPending.X, m_offsetPending.Y);
                    }
                    m_isOffsetPending = false;
                }
                else
                {
                    m_pointsOnPath = computePointsOnPath(NbLeds);
                }
                PointsOnPathChanged?.Invoke(this);
            }
        }       

        /// Number of leds of the LEDs
        public virtual int NbLeds
        {
            get
            {
                // For the points type the count comes from the control points; m_nbLeds holds the
                // count used by the other types.
                return StripType == EStripType.points ? m_points.Count : m_nbLeds;
            }
            set
            {
                if (m_nbLeds != value)
                {
                    if (StripType == EStripType.points)
                    {
						// Ignored for the points type, where the count follows the control points.
						return;//not applicable
                    }
                    // computePathGeometry only builds a real path when m_nbLeds is above one, so a
                    // change to or from exactly 1 rebuilds the path; any other change only
                    // resamples the existing path. For example, 1 to 30 rebuilds, while 30 to 40
                    // only resamples.
                    bool recomputeDistribution = m_nbLeds == 1 || value == 1;
                    // Stored before the rebuild because computePathGeometry reads m_nbLeds.
                    m_nbLeds = value;

                    //optimisation: if recomputeDistribution is true, that mean that we are changing the
                    // number of LEDs from one to more LEDs or from several LEDs to one.
                    // no need to recompute the path geometry with Beizer curves in those cases
                    if (recomputeDistribution)
                    {
                        computePathGeometry();
                    }
                    else
                    {
                        m_pointsOnPath = computePointsOnPath(NbLeds);
                        PointsOnPathChanged?.Invoke(this);
                    }

                    NbLedsChanged?.Invoke(this);
                }
            }
        }

        /// event raised when the number of LEDs changes
        public virtual event NbLedsChangedHandler NbLedsChanged;

        /// Actual points on the path
        /// Can be updated by the user
        public virtual Point[] PointsOnPath
        {
            get
            {
                return m_pointsOnPath;
            }
        }

        /// event raised when the points on the strip changes
        public virtual event PointsOnPathChangedHandler PointsOnPathChanged;

        /// Point used as a center for the transforms. Default center of the geometry.
        public virtual Point TransformCenter
        {
            get
            {
                // Pivot for flips, scaling and rotation; nothing in this class moves it along with
                // the shape.
                return m_transformCenter;
            }
            set { m_transformCenter = value; }
        }

        /// <summary>
        /// Returns the value of the offset for computing the location of LEDs
        /// </summary>
        public double ComputedLEDStartOffset
        {
            get
            {
                // Uses the same condition under which computePointsOnPath applies the offset, so
                // save writes the offset only when it matters.
                if (Loop && ControlPoints.Count > 2 && StripType != EStripType.points)
                {
                    return LEDStartOffset;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Gets or sets the fraction distance used when positioning start LED of a looping line.
        /// </summary>
        /// <value>
        /// The LED start offset.
        /// </value>
        public double LEDStartOffset
        {
            get
            {
                return m_LEDStartOffset;
            }
            set
            {
                if (value != m_LEDStartOffset)
                {
                    // The value is stored even for the points type, where it has no effect while
                    // that type is active.
                    m_LEDStartOffset = value;
                    // not meaningful
                    if (StripType == EStripType.points)
                    {
                        return;
                    }
                    // Changing the offset only slides the LEDs along the existing path, so the
                    // path itself is not rebuilt.
                    m_pointsOnPath = computePointsOnPath(NbLeds);
                    PointsOnPathChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Rotation in degrees (-180, 180]
        /// </summary>
        public virtual double RotationDegrees
        {
            get
            {
                return m_rotationDegrees;
            }

            set
            {
                // Wrapping first means equal angles written in different forms compare equal and
                // cause no rotation.
                value = Constants.angleDegreesWrap(value);
                if (value != m_rotationDegrees)
                {
                    // Only the difference is applied, converted to radians, about TransformCenter:
                    // going from 170 to -170 rotates by -340 degrees, the same as +20.
                    rotate(((value - m_rotationDegrees) / 360.0) * (2.0 * Math.PI));
                    // Stored after rotating, so m_rotationDegrees tracks the rotation already
                    // baked into the control points.
                    m_rotationDegrees = value;
                }
            }
        }

        /// <summary>
        /// Flip the geometry horizontally
        /// </summary>
        public virtual void flipHorizontal()
        {
            mapPointBasedOnCenter((Point a, Point center) =>
            {
                // Mirrors X across the vertical line through the center: center.X 10 and X 3 give
                // 17.
                return new Point((2.0 * center.X) - a.X, a.Y);
            });
        }

        /// <summary>
        /// Flip the geometry vertically
        /// </summary>
        public virtual void flipVertical()
        {
            mapPointBasedOnCenter((Point a, Point center) =>
            {
                return new Point(a.X, (2.0 * center.Y) - a.Y);
            });
        }

        /// <summary>
        /// Offset the whole geometry
        /// </summary>
        public virtual void offset(double x, double y)
        {
            // A zero move returns before any recompute or event.
            if (x == 0 && y == 0)
            {
                return;
            }
            List<Point> newPoints = new List<Point>(m_points.Count);
            for (int i = 0; i < m_points.Count; ++i)
            {
                newPoints.Add(new Point(m_points[i].X + x, m_points[i].Y + y));
            }
            // The pending offset tells the PathGeometry setter to shift the existing LED positions
            // rather than resample; it must be set before the ControlPoints assignment that
            // consumes it.
            m_isOffsetPending = true;
            m_offsetPending = new Point(x, y);
            ControlPoints = newPoints;
        }

        /// <summary>
        /// Scales the geometry
        /// </summary>
        public virtual void scale(double scaleX, double scaleY)
        {
            mapPointBasedOnCenter((a, center) =>
            {
                // Scales relative to the center: center.X 10, X 14 and scaleX 2 give 18.
                return new Point((a.X - center.X) * scaleX + center.X, (a.Y - center.Y) * scaleY + center.Y);
            });
        }

        /// <summary>
        /// Computes the center of the geometry
        /// </summary>
        public virtual Point computeCenter()
        {
            // Uses the current path's bounds, so a path must already have been built from at least
            // one control point.
            return computeCenter(m_pathGeometry.Bounds);
        }

        /// <summary>
        /// Computes the geometry center.
        /// </summary>
        public static Point computeCenter(Rect bounds)
        {
            return new Point((bounds.Left + bounds.Right) * 0.5, (bounds.Top + bounds.Bottom) * 0.5);
        }

        /// <summary>
        /// Computes the bounds of the geometries
        /// </summary>
        public static Rect computeBounds(IEnumerable<StripGeometry> geometries)
        {
            // The first geometry's bounds are taken as they are rather than unioned into the
            // default rect, which would pull the origin in; an empty sequence returns that
            // zero-sized rect at the origin.
            Rect unionBounds = new Rect();
            int index = 0;
            foreach (StripGeometry geometry in geometries)
            {
                Rect currentBounds = geometry.PathGeometry.Bounds;
                if (index == 0)
                {
                    unionBounds = currentBounds;
                }
                else
                {
                    unionBounds.Union(currentBounds);
                }
                index++;
            }
            return unionBounds;
        }

        /// <summary>
        /// Compute the points on the path of the geometry
        /// </summary>
        private Point[] computePointsOnPath(int newNbLEDs)
        {
            // Read through the virtual property, so a derived class's path is used.
            PathGeometry pathGeometry = PathGeometry;
            if (pathGeometry == null)
            {
                return new Point[0];
            }

            // When the count is unchanged the existing array is overwritten in place, so earlier
            // references to PointsOnPath see the new positions.
            Point[] newPointsOnPath = newNbLEDs == m_pointsOnPath.Length ? m_pointsOnPath : new Point[newNbLEDs];
            // A single LED, or a path with no extent, puts every LED on the first control point;
            // with no control points the entries are left as they are.
            if (newNbLEDs == 1 || pathGeometry.Bounds.Width < 1e-6 && pathGeometry.Bounds.Height < 1e-6)
            {
                // just use first point
                if (ControlPoints.Count > 0)
                {
                    for (int i = 0; i < newPointsOnPath.Length; ++i)
                    {
                        newPointsOnPath[i] = ControlPoints.First();
                    }
                }
                return newPointsOnPath;
            }

            // Looping needs at least three control points, the same rule computePathGeometry uses
            // to close or wrap the path.
            bool loop = Loop && ControlPoints.Count > 2;

            if (StripType == EStripType.points)
            {
                // Here the LEDs are the control points, and the array length matches their count
                // because NbLeds is that count.
                for (int i = 0; i < m_points.Count; ++i)
                {
                    newPointsOnPath[i] = m_points[i];
                }
            }
            else
            {
                // Open strips put LEDs on both ends, so n LEDs span n-1 gaps; loops wrap, so n
                // LEDs span n gaps. With 5 LEDs an open strip uses fractions 0, 0.25, 0.5, 0.75
                // and 1, and a loop uses 0, 0.2, 0.4, 0.6 and 0.8.
                int leds_inc = loop ? 0 : 1;
                double leds_pos = 1.0 / (newNbLEDs - leds_inc);
                double start_offset = 0;
                if (loop)
                {
                    start_offset = m_LEDStartOffset;
                    // A negative offset is moved up by one whole length: -0.2 starts at 0.8.
                    if (start_offset < 0)
                    {
                        start_offset++;
                    }
                    for (int i = 0; i < newPointsOnPath.Length; ++i)
                    {
                        Point nextPoint, tangent;
                        pathGeometry.GetPointAtFractionLength(start_offset, out nextPoint, out tangent);
                        newPointsOnPath[i] = nextPoint;

                        start_offset += leds_pos;
                        // Fractions past the end wrap around: with offset 0.9 and 4 LEDs the
                        // positions are 0.9, 0.15, 0.4 and 0.65. A value of exactly 1.0 is kept,
                        // which lies at the end of the closed path.
                        if (start_offset > 1.0)
                        {
                            start_offset = start_offset % 1.0;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < newPointsOnPath.Length; ++i)
                    {
                        Point nextPoint, tangent;
                        pathGeometry.GetPointAtFractionLength(start_offset, out nextPoint, out tangent);
                        newPointsOnPath[i] = nextPoint;
                        start_offset += leds_pos;
                    }
                }
            }

            return newPointsOnPath;
        }

        /// <summary>
        /// Computes the length of the geometry
        /// </summary>
        public double computeLength()
        {
            // Flattening replaces curves with line-based segments, so the length is a sum of
            // straight distances.
            PathGeometry flattened = PathGeometry.GetFlattenedPathGeometry();
            double length = 0;

            foreach (PathFigure pathFigure in flattened.Figures)
            {
                Point startPoint = pathFigure.StartPoint;
                Point lastPoint = startPoint;

                // Polyline segments are measured from the figure's start point through each of
                // their points; line segments from the start point to their end point.
                foreach (PathSegment segment in pathFigure.Segments)
                {
                    PolyLineSegment polyLineSegment = segment as PolyLineSegment;
                    if (polyLineSegment != null)
                    {
                        if (polyLineSegment.Points.Count > 0)
                        {
                            Point prevPoint = startPoint;
                            foreach (Point point in polyLineSegment.Points)
                            {
                                length += (point - prevPoint).Length;
                                prevPoint = point;
                            }
                            lastPoint = prevPoint;
                        }
                    }
                    else
                    {
                        LineSegment lineSegment = segment as LineSegment;
                        if (lineSegment != null)
                        {
                            length += (lineSegment.Point - startPoint).Length;
                            lastPoint = lineSegment.Point;
                        }
                    }
                }
                // Closed figures add the closing edge: start (0,0) with polyline (3,4),(3,8) gives
                // 5+4=9, plus another 8.54 back to the start when closed.
                if (pathFigure.IsClosed)
                {
                    length += (startPoint - lastPoint).Length;
                }
            }

            return length;
        }

        /// <summary>
        /// Maps each point of the strip from an old point, taking into account a center.
        /// </summary>
        private void mapPointBasedOnCenter(Func<Point, Point, Point> mapPoint)
        {
            // The mapping is applied in place to the existing list, which is then reassigned so
            // the path and LED positions are rebuilt and ControlPointsChanged fires. The count
            // does not change, so NbLedsChanged never fires from here.
            Point center = TransformCenter;
            for (int i = 0; i < m_points.Count; ++i)
            {
                m_points[i] = mapPoint(m_points[i], center);
            }
            ControlPoints = m_points;
        }

        /// <summary>
        /// Rotates the geometry by the specified angle radians
        /// </summary>
        private void rotate(double angleRadians)
        {
            Point center = TransformCenter;
            double costheta = Math.Cos(angleRadians);
            double sintheta = Math.Sin(angleRadians);
            for (int i = 0; i < m_points.Count; ++i)
            {
                // Rotates each point's offset from the center with the standard 2D rotation, then
                // adds the center back.
                Vector points_to_center = m_points[i] - center;
                double newX = points_to_center.X * costheta - points_to_center.Y * sintheta + center.X;
                double newY = points_to_center.X * sintheta + points_to_center.Y * costheta + center.Y;
                m_points[i] = new Point(newX, newY);
            }
            ControlPoints = m_points;
        }

        /// <summary>
        /// Compute the geometry path
        /// </summary>
        private void computePathGeometry()
        {
            // With no control points the current path and LED positions are left unchanged.
            List<Point> points = ControlPoints;
            if (points.Count == 0)
            {
                return;
            }
            PathGeometry bufferGeometry = null;
            // A real path needs at least two control points and m_nbLeds above one. Otherwise a
            // zero-length line at the first point is used, so bounds and a single LED position
            // still exist.
            if (points.Count > 1 && m_nbLeds > 1)
            {
                bool loop = Loop && points.Count > 2;

                PathFigure mainFigure = new PathFigure
                {
                    StartPoint = points.First()
                };
                // Two points always form one straight segment, whatever the type.
                if (points.Count == 2)
                {
                    // no need for anything else
                    LineSegment lineSegment = new LineSegment(points[1], true);
                    lineSegment.Freeze();
                    mainFigure.Segments.Add(lineSegment);
                }
                else if (StripType == EStripType.line || StripType == EStripType.points)
                {
                    PolyLineSegment polyline = new PolyLineSegment(points.Skip(1), true);
                    polyline.Freeze();

                    mainFigure.Segments.Add(polyline);

                    // Only a looping line is closed; strips of the points type stay open.
                    if (loop && StripType != EStripType.points)
                    {
                        mainFigure.IsClosed = true;
                    }
                }
                else
                { // curved
                    // Curved strips follow the Bezier points that InterpolationUtils computes from
                    // the control points and the loop flag.
                    PolyBezierSegment bezierSegment =
                        new PolyBezierSegment(InterpolationUtils.InterpolatePointWithBeizerCurves(points, loop),
                            true);

                    bezierSegment.Freeze();

                    mainFigure.Segments.Add(bezierSegment);
                }
                mainFigure.Freeze();

                bufferGeometry = new PathGeometry(new[] { mainFigure });
            }
            else
            {
                bufferGeometry = new PathGeometry();
                bufferGeometry.AddGeometry(new LineGeometry(points.First(), points.First()));
            }

            // Freezing makes the geometry read-only and usable from threads other than the one
            // that built it, which the composite's parallel transforms depend on.
            bufferGeometry.Freeze();

            // assign path at the end
            PathGeometry = bufferGeometry;
        }

        /// Privates members
        private List<Point> m_points = new List<Point>();

        private Point m_transformCenter = new Point(0, 0);
        /// <summary>
        /// Count used by strips built through the protected constructor until set; ignored while
        /// the type is points.
        /// </summary>
        private int m_nbLeds = 50;
        private bool m_loop = true;
        private double m_LEDStartOffset;

        private EStripType m_type = EStripType.curve;
        /// <summary>
        /// Starts empty so computePointsOnPath always has an array to compare lengths with.
        /// </summary>
        private Point[] m_pointsOnPath = new Point[0];

        /// <summary>
        /// Set by offset and cleared by the PathGeometry setter once the shift is applied.
        /// </summary>
        private bool m_isOffsetPending = false;
        private Point m_offsetPending = new Point();

        private PathGeometry m_pathGeometry;
        /// <summary>
        /// Accumulated rotation, in degrees, already applied to m_points.
        /// </summary>
        private double m_rotationDegrees;
    }
}
