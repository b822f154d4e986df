/*
 * Shows a source StripGeometry as seen through a projection calculator at depth m_z. Path and
 * point results are cached, and they are rebuilt whenever Z changes or the source's points change.
 * Edits such as rotation, flips, offset, scale and TransformCenter go straight to the source
 * geometry. Only instances built with isTop true compute anything; the others keep a null
 * PathGeometry and an empty PointsOnPath. Dispose detaches the two source handlers that the
 * constructor attached.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml;

namespace ELM.Model.ThreeD
{
    /// <summary>
    /// Class to apply a projection on a Strip
    /// </summary>
    public class StripGeometryProjection : StripGeometry, IDisposable
    {
        /// <summary>
        /// Raise NbLeds changed
        /// </summary>
        public override event NbLedsChangedHandler NbLedsChanged;
        /// <summary>
        /// Re-raises the source's event with this projection as the sender, so listeners subscribed
        /// here receive the projected geometry.
        /// </summary>
        void M_geometryToProject_NbLedsChanged(StripGeometry strip)
        {
            if (NbLedsChanged != null)
                NbLedsChanged(this);
        }

        /// <summary>
        /// TransformCenter
        /// </summary>
        public override Point TransformCenter
        {
            get { return m_geometryToProject.TransformCenter; }
            set { m_geometryToProject.TransformCenter = value; }
        }

        /// <summary>
        /// Rebuilds both the cached path and the projected points; for non-top instances this call
        /// returns without doing anything.
        /// </summary>
        void M_geometryToProject_PointsOnPathChanged(StripGeometry strip)
        {
            computePathGeometry();
        }

        /// <summary>
        /// Cstor
        /// </summary>
        public StripGeometryProjection(bool isTop, StripGeometry geometryToProject, Stage3DProjection.IProjectionCalculator projection, double z)
        {
            m_isTop = isTop;
            m_geometryToProject = geometryToProject;
            m_projection = projection;
            m_z = z;
            // Builds the initial state before subscribing to the source; any PointsOnPathChanged
            // raised here has no subscribers yet.
            computePathGeometry();
            m_geometryToProject.NbLedsChanged += new NbLedsChangedHandler(M_geometryToProject_NbLedsChanged);
            m_geometryToProject.PointsOnPathChanged += new PointsOnPathChangedHandler(M_geometryToProject_PointsOnPathChanged);
        }

        /// <summary>
        /// Z
        /// </summary>
        public double Z
        {
            get { return m_z; }
            // Recomputes on every set, even when the value is unchanged.
            set { m_z = value; computePathGeometry(); }
        }

        /// <summary>
        /// Save
        /// </summary>
        public override void save(XmlNode node, bool saveControlPoints)
        {
        }

        /// <summary>
        /// load
        /// </summary>
        public override void load(XmlNode node, double scaleX, double scaleY)
        {
        }


        /// <summary>
        /// load
        /// </summary>
        public override void load(XmlNode node, double scaleX, double scaleY,double offsetX,double offsetY)
        {
        }

        /// <summary>
        /// Type of strip (bezier...)
        /// </summary>
        public override EStripType StripType
        {
            get
            {
                return EStripType.line;
            }
            set
            {
            }
        }

        /// <summary>
        /// Control points in screen coordinated
        /// </summary>
        public override List<Point> ControlPoints
        {
            get
            {
                return new List<Point>();
            }
            set
            {
            }
        }

        /// <summary>
        /// PathGeometry
        /// </summary>
        public override PathGeometry PathGeometry
        {
            get { return m_pathGeometry; }
        }

        private void setPathGeometry(PathGeometry path)
        {
            m_pathGeometry = path;
            // Projected points always come from the source's current PointsOnPath. The event fires
            // only after both cached fields are updated, so handlers see a matching path and point
            // set.
            m_pointsOnPath = computeProjectedPoints(m_geometryToProject.PointsOnPath);
            if (PointsOnPathChanged != null)
                PointsOnPathChanged(this);
        }

        /// <summary>
        /// Compute projected points
        /// </summary>
        public Point[] computeProjectedPoints(Point[] initialPoints)
        {
            // The output has the same length as the input, so an empty input gives an empty array.
            // Each 2D point is lifted to 3D at the current m_z; for example, (10,20) is computed
            // as Point3D(10,20,m_z).
            Point[] points = new Point[initialPoints.Length];
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = m_projection.compute(new Point3D(initialPoints[i].X, initialPoints[i].Y, m_z));
            }
            return points;
        }

        /// <summary>
        /// NbLeds
        /// </summary>
        public override int NbLeds
        {
            get
            {
                return m_geometryToProject.NbLeds;
            }
            set
            {
            }
        }

        /// <summary>
        /// Points on path
        /// </summary>
        public override Point[] PointsOnPath
        {
            get { return m_pointsOnPath; }
        }

        /// <summary>
        /// On points on path changed
        /// </summary>
        public override event PointsOnPathChangedHandler PointsOnPathChanged;

        /// <summary>
        /// Rotation degrees
        /// </summary>
        public override double RotationDegrees
        {
            get
            {
                return m_geometryToProject.RotationDegrees;
            }
            set
            {
                m_geometryToProject.RotationDegrees = value;
            }
        }
        /// <summary>
        /// Flip horizontal
        /// </summary>
        public override void flipHorizontal()
        {
            m_geometryToProject.flipHorizontal();
        }

        /// <summary>
        /// Flip vertical
        /// </summary>
        public override void flipVertical()
        {
            m_geometryToProject.flipVertical();
        }

        /// <summary>
        /// Translate dx dy 
        /// </summary>
        public override void offset(double x, double y)
        {
            // The screen delta is mapped back to source coordinates; the Z of the result is
            // discarded.
            Point3D p = m_projection.computeOriginal(new Point(x, y));
            m_geometryToProject.offset(p.X, p.Y);
        }

        /// <summary>
        /// Apply a scale on scene points
        /// </summary>
        public override void scale(double scaleX, double scaleY)
        {
            // The back-projected point is used only to test each axis for zero. A nonzero axis
            // keeps the caller's original factor, not p.
            Point3D p = m_projection.computeOriginal(new Point(scaleX, scaleY));
            // Example: if computeOriginal(2,3) gives X=0 and Y=1.5, scaleX becomes 1 and scaleY
            // stays 3.
            scaleX = p.X == 0d ? 1d : scaleX;
            scaleY = p.Y == 0d ? 1d : scaleY;
            m_geometryToProject.scale(scaleX, scaleY);
        }

        /// <summary>
        /// center
        /// </summary>
        public override Point computeCenter()
        {
            return m_geometryToProject.computeCenter();
        }

        /// <summary>
        /// result cached, please call this to update obj
        /// </summary>
        public void computePathGeometry()
        {
            // Only top-level projections build a path; inner ones skip all work.
            if (!m_isTop)
                return;
            // Probes the unit point (1,1) at z=0. If it lands exactly on (ScaleX,ScaleY), the
            // projection behaves as a plain scale at that probe; for example, with scales 2 and 2
            // a result of (2,2) takes the else branch.
            Point p2 = m_projection.compute(new Point3D(1d, 1d, 0d));

            // Any other probe result reduces the strip to one line from the projected top-left to
            // the projected bottom-right corner of the source bounds, both taken at m_z.
            if (p2.X != m_projection.ScaleX || p2.Y != m_projection.ScaleY)
            {
                Point p0 = m_projection.compute(new Point3D(m_geometryToProject.PathGeometry.Bounds.Left, m_geometryToProject.PathGeometry.Bounds.Top, m_z));
                Point p1 = m_projection.compute(new Point3D(m_geometryToProject.PathGeometry.Bounds.Right, m_geometryToProject.PathGeometry.Bounds.Bottom, m_z));
                PathGeometry res = new PathGeometry();
                res.AddGeometry(new LineGeometry(p0, p1));
                // Freezing makes the path immutable so it can be shared as a cached value.
                res.Freeze();

                setPathGeometry(res);
            }
            else
            {
                PathGeometry original = null;
                // The slices case scales the path and then shifts it horizontally by the projected
                // origin's X at m_z; there is no vertical shift.
                if (m_projection is Stage3DProjection.SlicesProjectionCalculator)
                {
                    Point p0 = m_projection.compute(new Point3D(0d, 0d, m_z));
                    original = m_geometryToProject.PathGeometry.Clone();
                    TransformGroup g = new TransformGroup();
                    g.Children.Add(new ScaleTransform(m_projection.ScaleX, m_projection.ScaleY));
                    g.Children.Add(new TranslateTransform(p0.X, 0d));
                    original.Transform = g;
                    original.Freeze();
                }
                else if (m_projection.ScaleX == 1d && m_projection.ScaleY == 1d)
                {
                    // With unit scales, a frozen copy of the source path is used without any
                    // transform.
                    original = m_geometryToProject.PathGeometry.GetAsFrozen() as PathGeometry;
                }
                else
                {
                    // The source path is cloned before the transform is set, so the source path
                    // itself is never modified.
                    original = m_geometryToProject.PathGeometry.Clone();
                    original.Transform = new ScaleTransform(m_projection.ScaleX, m_projection.ScaleY);
                    original.Freeze();
                }
                setPathGeometry(original);
            }
        }
        /// <summary>
        /// dispose
        /// </summary>
        public void Dispose()
        {
            // Removal works because the new delegate has the same method and target as the one
            // added in the constructor.
            m_geometryToProject.NbLedsChanged -= new NbLedsChangedHandler(M_geometryToProject_NbLedsChanged);
            m_geometryToProject.PointsOnPathChanged -= new PointsOnPathChangedHandler(M_geometryToProject_PointsOnPathChanged);
        }

        private double m_z;
        private Stage3DProjection.IProjectionCalculator m_projection;
        private StripGeometry m_geometryToProject;
        private PathGeometry m_pathGeometry = null;
        private Point[] m_pointsOnPath = new Point[0];
        private bool m_isTop=false;
    }
}
