// Stands in for HelixToolkit.Wpf.MeshBuilder: collects triangles (box faces, bounding-box edges, cubes, prisms, cylinders) into a MeshGeometry3D.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>
    /// Builds one triangle mesh. Normals and texture coordinates are written only when asked for in
    /// the constructor; tangents are not produced.
    /// </summary>
    public class MeshBuilder
    {
        private readonly Point3DCollection m_positions = new Point3DCollection();
        private readonly Int32Collection m_indices = new Int32Collection();
        private readonly Vector3DCollection m_normals;
        private readonly PointCollection m_textureCoordinates;

        public MeshBuilder(bool generateNormals, bool generateTextureCoordinates, bool generateTangents)
        {
            m_normals = generateNormals ? new Vector3DCollection() : null;
            m_textureCoordinates = generateTextureCoordinates ? new PointCollection() : null;
        }

        /// <summary>
        /// Adds the chosen faces of the box, four vertices each, Top before Bottom. Top runs
        /// (X1,Y1) (X0,Y1) (X0,Y0) (X1,Y0) and Bottom (X0,Y1) (X1,Y1) (X1,Y0) (X0,Y0), each wound
        /// counter-clockwise seen from outside, with texture coordinates that put (0,0) at Y0.
        /// </summary>
        public void AddBox(Rect3D rect, BoxFaces faces)
        {
            double x0 = rect.X, x1 = rect.X + rect.SizeX, y0 = rect.Y, y1 = rect.Y + rect.SizeY;
            double z0 = rect.Z, z1 = rect.Z + rect.SizeZ;
            if ((faces & BoxFaces.Top) != 0)
            {
                addQuad(new Point3D(x1, y1, z1), new Point3D(x0, y1, z1), new Point3D(x0, y0, z1), new Point3D(x1, y0, z1),
                    new Vector3D(0, 0, 1), new Point(1, 1), new Point(0, 1), new Point(0, 0), new Point(1, 0));
            }
            if ((faces & BoxFaces.Bottom) != 0)
            {
                addQuad(new Point3D(x0, y1, z0), new Point3D(x1, y1, z0), new Point3D(x1, y0, z0), new Point3D(x0, y0, z0),
                    new Vector3D(0, 0, -1), new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0));
            }
        }

        /// <summary>Adds the twelve edges of the box as square bars of the given thickness.</summary>
        public void AddBoundingBox(Rect3D rect, double diameter)
        {
            var c = new Point3D[8];
            for (int i = 0; i < 8; i++)
            {
                c[i] = new Point3D(rect.X + ((i & 1) != 0 ? rect.SizeX : 0),
                                   rect.Y + ((i & 2) != 0 ? rect.SizeY : 0),
                                   rect.Z + ((i & 4) != 0 ? rect.SizeZ : 0));
            }
            int[] edges = { 0, 1, 2, 3, 4, 5, 6, 7, 0, 2, 1, 3, 4, 6, 5, 7, 0, 4, 1, 5, 2, 6, 3, 7 };
            for (int i = 0; i < edges.Length; i += 2)
            {
                AddPrism(c[edges[i]], c[edges[i + 1]], diameter / 2);
            }
        }

        /// <summary>A closed mesh is finished: it comes back frozen and takes no more changes.</summary>
        public MeshGeometry3D ToMesh(bool closed)
        {
            var mesh = new MeshGeometry3D { Positions = m_positions, TriangleIndices = m_indices };
            if (m_normals != null)
            {
                mesh.Normals = m_normals;
            }
            if (m_textureCoordinates != null)
            {
                mesh.TextureCoordinates = m_textureCoordinates;
            }
            if (closed)
            {
                mesh.Freeze();
            }
            return mesh;
        }

        /// <summary>An axis-aligned cube around the centre.</summary>
        internal void AddCube(Point3D center, double half)
        {
            var size = new Size3D(half * 2, half * 2, half * 2);
            AddClosedBox(new Point3D(center.X - half, center.Y - half, center.Z - half), size);
        }

        /// <summary>A bar with a square section from one point to the other.</summary>
        internal void AddPrism(Point3D from, Point3D to, double half)
        {
            Vector3D dir = to - from;
            if (dir.Length == 0)
            {
                return;
            }
            perpendiculars(dir, out Vector3D u, out Vector3D v);
            u *= half;
            v *= half;
            var ring = new[] { u + v, -u + v, -u - v, u - v };
            int start = m_positions.Count;
            foreach (var r in ring)
            {
                addVertex(from + r, r);
                addVertex(to + r, r);
            }
            for (int i = 0; i < 4; i++)
            {
                int a = start + i * 2, b = start + ((i + 1) % 4) * 2;
                addTriangle(a, b, a + 1);
                addTriangle(b, b + 1, a + 1);
            }
            // End caps.
            addTriangle(start, start + 4, start + 2);
            addTriangle(start, start + 6, start + 4);
            addTriangle(start + 1, start + 3, start + 5);
            addTriangle(start + 1, start + 5, start + 7);
        }

        /// <summary>A closed cone or cylinder from one point to the other; a zero end radius makes a point.</summary>
        internal void AddCylinder(Point3D from, Point3D to, double fromRadius, double toRadius, int segments)
        {
            Vector3D dir = to - from;
            if (dir.Length == 0)
            {
                return;
            }
            perpendiculars(dir, out Vector3D u, out Vector3D v);
            int start = m_positions.Count;
            for (int i = 0; i < segments; i++)
            {
                double a = 2 * Math.PI * i / segments;
                Vector3D r = u * Math.Cos(a) + v * Math.Sin(a);
                addVertex(from + r * fromRadius, r);
                addVertex(to + r * toRadius, r);
            }
            int fromCenter = m_positions.Count;
            addVertex(from, -dir);
            int toCenter = m_positions.Count;
            addVertex(to, dir);
            for (int i = 0; i < segments; i++)
            {
                int a = start + i * 2, b = start + ((i + 1) % segments) * 2;
                addTriangle(a, b, a + 1);
                addTriangle(b, b + 1, a + 1);
                addTriangle(fromCenter, b, a);
                addTriangle(toCenter, a + 1, b + 1);
            }
        }

        /// <summary>A sphere of latitude and longitude strips.</summary>
        internal void AddSphere(Point3D center, double radius, int segments)
        {
            int rows = segments / 2;
            int start = m_positions.Count;
            for (int i = 0; i <= rows; i++)
            {
                double theta = Math.PI * i / rows;
                for (int j = 0; j <= segments; j++)
                {
                    double phi = 2 * Math.PI * j / segments;
                    var n = new Vector3D(Math.Sin(theta) * Math.Cos(phi), Math.Sin(theta) * Math.Sin(phi), Math.Cos(theta));
                    addVertex(center + n * radius, n);
                }
            }
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < segments; j++)
                {
                    int a = start + i * (segments + 1) + j, b = a + segments + 1;
                    addTriangle(a, b, a + 1);
                    addTriangle(a + 1, b, b + 1);
                }
            }
        }

        internal void AddClosedBox(Point3D origin, Size3D size)
        {
            double x0 = origin.X, x1 = origin.X + size.X, y0 = origin.Y, y1 = origin.Y + size.Y, z0 = origin.Z, z1 = origin.Z + size.Z;
            addQuad(new Point3D(x1, y1, z1), new Point3D(x0, y1, z1), new Point3D(x0, y0, z1), new Point3D(x1, y0, z1), new Vector3D(0, 0, 1), default, default, default, default);
            addQuad(new Point3D(x0, y1, z0), new Point3D(x1, y1, z0), new Point3D(x1, y0, z0), new Point3D(x0, y0, z0), new Vector3D(0, 0, -1), default, default, default, default);
            addQuad(new Point3D(x1, y0, z0), new Point3D(x1, y1, z0), new Point3D(x1, y1, z1), new Point3D(x1, y0, z1), new Vector3D(1, 0, 0), default, default, default, default);
            addQuad(new Point3D(x0, y1, z0), new Point3D(x0, y0, z0), new Point3D(x0, y0, z1), new Point3D(x0, y1, z1), new Vector3D(-1, 0, 0), default, default, default, default);
            addQuad(new Point3D(x1, y1, z0), new Point3D(x0, y1, z0), new Point3D(x0, y1, z1), new Point3D(x1, y1, z1), new Vector3D(0, 1, 0), default, default, default, default);
            addQuad(new Point3D(x0, y0, z0), new Point3D(x1, y0, z0), new Point3D(x1, y0, z1), new Point3D(x0, y0, z1), new Vector3D(0, -1, 0), default, default, default, default);
        }

        private void addQuad(Point3D p0, Point3D p1, Point3D p2, Point3D p3, Vector3D normal, Point t0, Point t1, Point t2, Point t3)
        {
            int start = m_positions.Count;
            addVertex(p0, normal, t0);
            addVertex(p1, normal, t1);
            addVertex(p2, normal, t2);
            addVertex(p3, normal, t3);
            addTriangle(start, start + 1, start + 2);
            addTriangle(start, start + 2, start + 3);
        }

        private void addVertex(Point3D p, Vector3D normal, Point texture = default)
        {
            m_positions.Add(p);
            m_normals?.Add(normal);
            m_textureCoordinates?.Add(texture);
        }

        private void addTriangle(int a, int b, int c)
        {
            m_indices.Add(a);
            m_indices.Add(b);
            m_indices.Add(c);
        }

        /// <summary>Two unit vectors at right angles to each other and to the direction.</summary>
        private static void perpendiculars(Vector3D dir, out Vector3D u, out Vector3D v)
        {
            dir.Normalize();
            Vector3D other = Math.Abs(dir.X) < 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0);
            u = Vector3D.CrossProduct(dir, other);
            u.Normalize();
            v = Vector3D.CrossProduct(dir, u);
        }
    }
}
