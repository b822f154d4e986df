/*
 * Groups several StripGeometry objects into one strip that cannot be reshaped directly. Its path
 * is the union of the children's frozen paths, and its LED positions are the children's
 * PointsOnPath joined in list order. Setters for type, control points and LED count are ignored.
 * Transforms are forwarded to each child with the composite's TransformCenter as the shared pivot,
 * and computePathGeometry then rebuilds the combined path. Saving and loading delegate to the
 * children, one geometry node each, in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Xml;
using System.Windows;

namespace ELM.Model
{
    /// <summary>
    /// Represents a composite of multiple strip geometries. Used for grid split groups
    /// </summary>
    public class StripGeometryComposite : StripGeometry
    {
        public StripGeometryComposite(List<StripGeometry> geometries)
        {
            // The list is kept by reference and its LED total is summed once here. Nothing in this
            // class listens to the children, so after a child changes directly,
            // computePathGeometry must be called to refresh the union.
            m_geometries = geometries;
            m_nbLeds = geometries.Sum(a => a.NbLeds);
            computePathGeometry();
        }

        /// <summary>
        /// Saves this geometry into the node.
        /// </summary>
        public override void save(XmlNode node, bool saveControlPoints)
        {
            XmlHelpers.setAttribute(node, "rotationDegrees", RotationDegrees);
            foreach (StripGeometry geometry in m_geometries)
            {
                // One geometry node per child, in list order, which load relies on to match nodes
                // to children.
                geometry.save(XmlHelpers.createChild(node, "geometry"), saveControlPoints);
            }
        }

        public override void load(XmlNode node, double scaleX, double scaleY)
        {
            load(node, scaleX, scaleY, 0, 0);
        }

        public override void load(XmlNode node, double scaleX, double scaleY, double offsetX, double offsetY)
        {
            // A missing attribute keeps the current angle.
            m_rotationDegrees = XmlHelpers.getOptionalAttributeAsDouble(node, "rotationDegrees", RotationDegrees);
            int geometryIndex = 0;
            foreach (XmlNode geometryNode in node.ChildNodes)
            {
                if (geometryNode.Name == "geometry")
                {
                    // Nodes are matched to existing children by position, so the list must already
                    // hold at least as many geometries as there are geometry nodes.
                    m_geometries[geometryIndex].load(geometryNode, scaleX, scaleY, offsetX, offsetY);
                    geometryIndex++;
                }
            }
            computePathGeometry();
        }

        /// <summary>
        /// Geometry type (default line).
        /// </summary>
        public override EStripType StripType
        {
            get
            {
                return EStripType.line;
            }
            // Assignments are ignored; the composite always reports line.
            set
            {
                // unsettable
            }
        }

        /// <summary>
        /// Array of control points.
        /// </summary>
        public override List<Point> ControlPoints
        {
            get
            {
                // not available
                return new List<Point>();
            }
            set
            {
                // unsettable
            }
        }

        /// <summary>
        /// Path geometry
        /// </summary>
        public override PathGeometry PathGeometry
        {
            get
            {
                return m_pathGeometry;
            }
        }

        private void setPathGeometry(PathGeometry path)
        {
            // Replaces the union path, refreshes the concatenated LED positions and raises this
            // class's PointsOnPathChanged.
            m_pathGeometry = path;
            m_pointsOnPath = computePointsOnPath(m_nbLeds);
            PointsOnPathChanged?.Invoke(this);
        }

        /// <summary>
        /// Number of LEDs of the LEDs
        /// </summary>
        public override int NbLeds
        {
            get
            {
                return m_nbLeds;
            }
            set
            {// unsettable
            }
        }

        /// <summary>
        /// Points on the path
        /// </summary>
        public override Point[] PointsOnPath
        {
            get
            {
                return m_pointsOnPath;
            }
        }

        public override event PointsOnPathChangedHandler PointsOnPathChanged;

        /// <summary>
        /// Rotation in degrees (-180, 180]
        /// </summary>
        public override double RotationDegrees
        {
            get
            {
                return m_rotationDegrees;
            }

            set
            {
                value = Constants.angleDegreesWrap(value);
                if (value != m_rotationDegrees)
                {

                    // Each child rotates about the composite's center by the same difference, so
                    // the group turns as one piece: going from 10 to 40 adds 30 to every child's
                    // angle. Parallel.ForEach returns only after every child is done, so the
                    // stored angle is updated after the lambdas have read the old one.
                    Parallel.ForEach(m_geometries, a =>
                    {
                        a.TransformCenter = TransformCenter;
                        a.RotationDegrees += (value - m_rotationDegrees);
                    });
                    m_rotationDegrees = value;
                    computePathGeometry();
                }
            }
        }

        public void setRotationAfterLoad(double rotation)
        {
            // Stores the angle only; no child is rotated and the path is not rebuilt.
            m_rotationDegrees = rotation;
        }

        public override void flipHorizontal()
        {
            foreach (StripGeometry geometry in m_geometries)
            {
                // Children flip about the shared center, so their placement relative to each other
                // is mirrored too.
                geometry.TransformCenter = TransformCenter;
                geometry.flipHorizontal();
            }
            computePathGeometry();
        }

        public override void flipVertical()
        {
            foreach (StripGeometry geometry in m_geometries)
            {
                geometry.TransformCenter = TransformCenter;
                geometry.flipVertical();
            }
            computePathGeometry();
        }

        public override void offset(double x, double y)
        {
            if (x == 0 && y == 0)
            {
                return;
            }

            // Each child's offset shifts its own LED positions; the union is rebuilt afterwards.
            Parallel.ForEach(m_geometries, a => { a.offset(x, y); });
            computePathGeometry();
        }

        public override void scale(double scaleX, double scaleY)
        {
            Parallel.ForEach(m_geometries, a =>
            {
                a.TransformCenter = TransformCenter;
                a.scale(scaleX, scaleY);
            });
            computePathGeometry();
        }

        public override Point computeCenter()
        {
            return computeCenter(m_pathGeometry.Bounds);
        }

        private Point[] computePointsOnPath(int capacity)
        {
            // capacity is only the initial list size; the result holds however many points the
            // children currently report.
            List<Point> points = new List<Point>(capacity);
            foreach (StripGeometry geometry in m_geometries)
            {
                points.AddRange(geometry.PointsOnPath);
            }
            return points.ToArray();
        }

        public void computePathGeometry()
        {
            PathGeometry pathGeometry = new PathGeometry();

            // Each child's frozen path is added in list order, and the union is frozen before it
            // is stored.
            foreach (StripGeometry geometry in m_geometries)
            {
                pathGeometry.AddGeometry(geometry.PathGeometry);
            }

            pathGeometry.Freeze();
            setPathGeometry(pathGeometry);
        }

        /// Privates members
        private int m_nbLeds = 50;
        private Point m_transformCenter = new Point(0, 0);

        private Point[] m_pointsOnPath = new Point[0];

        private List<StripGeometry> m_geometries;

        private PathGeometry m_pathGeometry;
        private double m_rotationDegrees;
        private List<Point> m_points = new List<Point>();
    }
}
