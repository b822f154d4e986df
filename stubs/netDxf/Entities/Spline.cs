// Stands in for netDxf.Entities.Spline: a NURBS curve, sampled into vertexes.
namespace netDxf.Entities
{
    public class Spline : EntityObject
    {
        public Spline(IEnumerable<Vector3> controlPoints, IEnumerable<double> weights, IEnumerable<double> knots, int degree, IEnumerable<Vector3> fitPoints) : base(EntityType.Spline)
        {
            ControlPoints = controlPoints.ToArray();
            Weights = weights.ToArray();
            Knots = knots.ToArray();
            Degree = degree;
            FitPoints = fitPoints.ToArray();
        }

        public Vector3[] ControlPoints { get; }

        /// <summary>One weight per control point; none means all weights are 1.</summary>
        public double[] Weights { get; }

        public double[] Knots { get; }

        public int Degree { get; }

        public Vector3[] FitPoints { get; }

        /// <summary>
        /// precision points evenly spaced in parameter over the curve's knot domain; a spline
        /// given only by fit points returns those points.
        /// </summary>
        public List<Vector3> PolygonalVertexes(int precision)
        {
            int n = ControlPoints.Length;
            if (n == 0)
                return FitPoints.ToList();
            int p = Math.Min(Degree, n - 1);
            double[] knots = Knots.Length == n + p + 1 ? Knots : clampedUniformKnots(n, p);
            double t0 = knots[p];
            double t1 = knots[n];
            var result = new List<Vector3>(precision);
            for (int i = 0; i < precision; i++)
            {
                double t = precision == 1 ? t0 : t0 + (t1 - t0) * i / (precision - 1);
                result.Add(evaluate(t, p, knots));
            }
            return result;
        }

        /// <summary>De Boor's algorithm on the homogeneous (weighted) control points.</summary>
        Vector3 evaluate(double t, int p, double[] knots)
        {
            int n = ControlPoints.Length;
            int k = p;
            while (k < n - 1 && t >= knots[k + 1])
                k++;

            var x = new double[p + 1];
            var y = new double[p + 1];
            var z = new double[p + 1];
            var w = new double[p + 1];
            for (int j = 0; j <= p; j++)
            {
                int index = j + k - p;
                double weight = Weights.Length == n ? Weights[index] : 1.0;
                var c = ControlPoints[index];
                x[j] = c.X * weight;
                y[j] = c.Y * weight;
                z[j] = c.Z * weight;
                w[j] = weight;
            }

            for (int r = 1; r <= p; r++)
            {
                for (int j = p; j >= r; j--)
                {
                    int i = j + k - p;
                    double denominator = knots[i + p - r + 1] - knots[i];
                    double alpha = denominator == 0 ? 0 : (t - knots[i]) / denominator;
                    x[j] = (1 - alpha) * x[j - 1] + alpha * x[j];
                    y[j] = (1 - alpha) * y[j - 1] + alpha * y[j];
                    z[j] = (1 - alpha) * z[j - 1] + alpha * z[j];
                    w[j] = (1 - alpha) * w[j - 1] + alpha * w[j];
                }
            }

            return new Vector3(x[p] / w[p], y[p] / w[p], z[p] / w[p]);
        }

        /// <summary>Knots of a clamped uniform spline, used when the file's knot vector does not fit the control points.</summary>
        static double[] clampedUniformKnots(int n, int p)
        {
            var knots = new double[n + p + 1];
            for (int i = 0; i < knots.Length; i++)
                knots[i] = i <= p ? 0 : i >= n ? n - p : i - p;
            return knots;
        }
    }
}
