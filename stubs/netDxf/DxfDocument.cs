// Stands in for netDxf's DxfDocument: reads the layers and entities of an ASCII DXF file.
using System.Globalization;
using netDxf.Entities;
using netDxf.Tables;

namespace netDxf
{
    public class DrawingEntities
    {
        internal readonly List<EntityObject> m_all = new List<EntityObject>();

        /// <summary>Every entity of the ENTITIES section, in file order.</summary>
        public IEnumerable<EntityObject> All => m_all;
    }

    public class DxfDocument
    {
        readonly List<Layer> m_layers = new List<Layer>();

        /// <summary>
        /// The constructor is private here, so a document only ever comes from Load; netDxf's
        /// DxfDocument has a public constructor that makes a new, empty drawing.
        /// </summary>
        DxfDocument()
        {
            layer("0");
        }

        /// <summary>The layers of the LAYER table, plus any layer an entity names that the table lacks.</summary>
        public IEnumerable<Layer> Layers => m_layers;

        public DrawingEntities Entities { get; } = new DrawingEntities();

        /// <summary>Reads an ASCII DXF file; null when the file is not ASCII DXF (a binary DXF, say).</summary>
        public static DxfDocument Load(string file)
        {
            var lines = File.ReadAllLines(file);
            var pairs = new List<(int Code, string Value)>(lines.Length / 2);
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                // A line that is not an integer group code makes this stub return null, whereas
                // netDxf's DxfDocument.Load also reads binary DXF files instead of rejecting them.
                if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                    return null;
                pairs.Add((code, lines[i + 1]));
            }
            if (!pairs.Any(p => p.Code == 0 && p.Value == "SECTION"))
                return null;

            var doc = new DxfDocument();
            new Reader(doc, pairs).Read();
            return doc;
        }

        Layer layer(string name)
        {
            if (string.IsNullOrEmpty(name))
                name = "0";
            var found = m_layers.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                found = new Layer(name);
                m_layers.Add(found);
            }
            return found;
        }

        /// <summary>Walks the group code pairs: the LAYER table and the ENTITIES section; other sections are skipped.</summary>
        class Reader
        {
            readonly DxfDocument m_doc;
            readonly List<(int Code, string Value)> m_pairs;
            int m_index;

            public Reader(DxfDocument doc, List<(int Code, string Value)> pairs)
            {
                m_doc = doc;
                m_pairs = pairs;
            }

            public void Read()
            {
                while (m_index < m_pairs.Count)
                {
                    var (code, value) = m_pairs[m_index++];
                    if (code != 0 || value != "SECTION" || m_index >= m_pairs.Count)
                        continue;
                    string section = m_pairs[m_index++].Value;
                    // Only TABLES and ENTITIES are read, and within TABLES only LAYER records. The
                    // HEADER and BLOCKS sections and the other tables are skipped, so unlike
                    // netDxf this document holds no blocks, line types, text styles or header
                    // variables.
                    if (section == "TABLES")
                        readTables();
                    else if (section == "ENTITIES")
                        readEntities();
                }
            }

            bool atEndOfSection => m_index >= m_pairs.Count || (m_pairs[m_index].Code == 0 && m_pairs[m_index].Value == "ENDSEC");

            /// <summary>The pairs of one object: from after its 0 code up to the next 0 code.</summary>
            List<(int Code, string Value)> readObject()
            {
                var result = new List<(int Code, string Value)>();
                while (m_index < m_pairs.Count && m_pairs[m_index].Code != 0)
                    result.Add(m_pairs[m_index++]);
                return result;
            }

            void readTables()
            {
                while (!atEndOfSection)
                {
                    var (code, value) = m_pairs[m_index++];
                    if (code != 0 || value != "LAYER")
                        continue;
                    var data = readObject();
                    var layer = m_doc.layer(text(data, 2, "0"));
                    int color = integer(data, 62, 7);
                    layer.IsVisible = color >= 0;
                    layer.Color = has(data, 420) ? AciColor.FromTrueColor(integer(data, 420, 0)) : AciColor.FromIndex((short)Math.Clamp(Math.Abs(color), 1, 255));
                }
                if (m_index < m_pairs.Count)
                    m_index++;
            }

            void readEntities()
            {
                while (!atEndOfSection)
                {
                    var (code, type) = m_pairs[m_index++];
                    if (code != 0)
                        continue;
                    var data = readObject();
                    // Only these nine entity types become objects; any other type, such as INSERT,
                    // POINT, HATCH or DIMENSION, is dropped with its pairs. netDxf's reader builds
                    // objects for those types as well.
                    EntityObject entity = type switch
                    {
                        "LINE" => new Line(point(data, 10), point(data, 11)),
                        "LWPOLYLINE" => lwPolyline(data),
                        "POLYLINE" => polyline(data),
                        "ARC" => new Arc(point(data, 10), number(data, 40), number(data, 50), number(data, 51)),
                        "CIRCLE" => new Circle(point(data, 10), number(data, 40)),
                        "ELLIPSE" => new Ellipse(point(data, 10), point(data, 11), number(data, 40, 1), number(data, 41, 0), number(data, 42, 2 * Math.PI)),
                        "SPLINE" => spline(data),
                        "TEXT" => text(data),
                        "MTEXT" => new MText(string.Concat(texts(data, 3)) + text(data, 1, ""), point(data, 10)),
                        _ => null,
                    };
                    if (entity == null)
                        continue;
                    entity.Layer = m_doc.layer(text(data, 8, "0"));
                    entity.IsVisible = integer(data, 60, 0) == 0;
                    entity.Color = has(data, 420) ? AciColor.FromTrueColor(integer(data, 420, 0)) : AciColor.FromIndex((short)integer(data, 62, 256));
                    if (has(data, 210))
                        entity.Normal = point(data, 210);
                    m_doc.Entities.m_all.Add(entity);
                }
                if (m_index < m_pairs.Count)
                    m_index++;
            }

            static Polyline2D lwPolyline(List<(int Code, string Value)> data)
            {
                var polyline = new Polyline2D
                {
                    Elevation = number(data, 38),
                    IsClosed = (integer(data, 70, 0) & 1) != 0,
                };
                foreach (var (code, value) in data)
                {
                    if (code == 10)
                        polyline.Vertexes.Add(new Polyline2DVertex(new Vector2(parse(value), 0)));
                    else if (code == 20 && polyline.Vertexes.Count > 0)
                        polyline.Vertexes[^1].Position = new Vector2(polyline.Vertexes[^1].Position.X, parse(value));
                    else if (code == 42 && polyline.Vertexes.Count > 0)
                        polyline.Vertexes[^1].Bulge = parse(value);
                }
                return polyline;
            }

            /// <summary>An old-style POLYLINE with its VERTEX records up to SEQEND: 3D when flag 8 is set, else 2D; meshes are skipped.</summary>
            EntityObject polyline(List<(int Code, string Value)> data)
            {
                int flags = integer(data, 70, 0);
                var vertices = new List<List<(int Code, string Value)>>();
                while (m_index < m_pairs.Count && m_pairs[m_index].Code == 0 && m_pairs[m_index].Value == "VERTEX")
                {
                    m_index++;
                    vertices.Add(readObject());
                }
                if (m_index < m_pairs.Count && m_pairs[m_index].Code == 0 && m_pairs[m_index].Value == "SEQEND")
                {
                    m_index++;
                    readObject();
                }
                if ((flags & (16 | 64)) != 0)
                    return null;
                // Spline frame control points (vertex flag 16) are not on the curve.
                vertices = vertices.Where(v => (integer(v, 70, 0) & 16) == 0).ToList();
                bool closed = (flags & 1) != 0;
                if ((flags & 8) != 0)
                {
                    var polyline3D = new Polyline3D { IsClosed = closed };
                    polyline3D.Vertexes.AddRange(vertices.Select(v => point(v, 10)));
                    return polyline3D;
                }
                var polyline2D = new Polyline2D { IsClosed = closed, Elevation = point(data, 10).Z };
                foreach (var v in vertices)
                {
                    var p = point(v, 10);
                    polyline2D.Vertexes.Add(new Polyline2DVertex(new Vector2(p.X, p.Y), number(v, 42)));
                }
                return polyline2D;
            }

            static Spline spline(List<(int Code, string Value)> data)
            {
                return new Spline(points(data, 10), numbers(data, 41), numbers(data, 40), integer(data, 71, 3), points(data, 11));
            }

            static Text text(List<(int Code, string Value)> data)
            {
                var position = point(data, 10);
                if (has(data, 210))
                    position = MathHelper.ToWorld(position, point(data, 210));
                return new Text(text(data, 1, ""), position);
            }

            static bool has(List<(int Code, string Value)> data, int code) => data.Any(p => p.Code == code);

            static string text(List<(int Code, string Value)> data, int code, string fallback)
            {
                foreach (var p in data)
                    if (p.Code == code)
                        return p.Value;
                return fallback;
            }

            static IEnumerable<string> texts(List<(int Code, string Value)> data, int code) =>
                data.Where(p => p.Code == code).Select(p => p.Value);

            static double number(List<(int Code, string Value)> data, int code, double fallback = 0)
            {
                string value = text(data, code, null);
                return value == null ? fallback : parse(value);
            }

            static List<double> numbers(List<(int Code, string Value)> data, int code) =>
                data.Where(p => p.Code == code).Select(p => parse(p.Value)).ToList();

            static int integer(List<(int Code, string Value)> data, int code, int fallback)
            {
                string value = text(data, code, null);
                return value == null ? fallback : int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }

            /// <summary>The point of group codes code, code + 10 and code + 20 (x, y, z).</summary>
            static Vector3 point(List<(int Code, string Value)> data, int code)
            {
                return new Vector3(number(data, code), number(data, code + 10), number(data, code + 20));
            }

            /// <summary>Every point given by code / code + 10 / code + 20 in sequence.</summary>
            static List<Vector3> points(List<(int Code, string Value)> data, int code)
            {
                var result = new List<Vector3>();
                foreach (var (c, value) in data)
                {
                    if (c == code)
                        result.Add(new Vector3(parse(value), 0, 0));
                    else if (c == code + 10 && result.Count > 0)
                        result[^1] = new Vector3(result[^1].X, parse(value), result[^1].Z);
                    else if (c == code + 20 && result.Count > 0)
                        result[^1] = new Vector3(result[^1].X, result[^1].Y, parse(value));
                }
                return result;
            }

            static double parse(string value) => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
