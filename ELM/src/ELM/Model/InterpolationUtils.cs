/*
 * Turns a polyline into smooth cubic Bézier segments. Each segment between consecutive input
 * points becomes a triple of first control point, second control point and end point. Control
 * points come from the midpoints of the previous, current and next edges, weighted by edge length.
 * The caller must supply the first point itself, because it is never emitted.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;

namespace ELM.Model
{
    public class InterpolationUtils
    {
        /// <summary>
        /// Lazily yields 3 points per segment. Open curves give Count-1 segments and closed curves
        /// give Count segments, the last one returning to points[0].
        /// </summary>
        public static IEnumerable<Point> InterpolatePointWithBeizerCurves(List<Point> points, bool isClosedCurve)
        {
            // With fewer than three points nothing is yielded, not even a straight line.
            if (points.Count < 3)
                yield break;

            var pointCount = points.Count;
            // line is the index of the last segment, so j runs from 0 to line inclusive.
            var line = isClosedCurve
                ? pointCount - 1
                : pointCount - 2;

            for (var j = 0; j <= line; j++)
            {
                // prePrevPoint* holds the segment's start point, points[j]; currentPoint* holds
                // its end point.
                var prePrevPointX = points[j].X;
                var prePrevPointY = points[j].Y;

                // Both indices wrap to 0, so on a closed curve the last segment ends at points[0].
                var prevPointIndex = j + 1;
                if (prevPointIndex >= pointCount)
                    prevPointIndex = 0;

                var pointIndex2 = prevPointIndex + 1;
                if (pointIndex2 >= pointCount)
                    pointIndex2 = 0;

                var currentPointX = points[prevPointIndex].X;
                var currentPointY = points[prevPointIndex].Y;

                double prevPrevPointX, prevPrevPointY;
                // The neighbour before the start: the last point on a closed curve, or the start
                // point itself on an open one, which makes the first edge zero-length.
                if (j == 0)
                {
                    if (isClosedCurve)
                    {
                        var lastPoint = points.Last();
                        prevPrevPointX = lastPoint.X;
                        prevPrevPointY = lastPoint.Y;
                    }
                    else
                    {
                        prevPrevPointX = prePrevPointX;
                        prevPrevPointY = prePrevPointY;
                    }
                }
                else
                {
                    prevPrevPointX = points[j - 1].X;
                    prevPrevPointY = points[j - 1].Y;
                }

                double afterPrevPointX, afterPrevPointY;
                // The neighbour after the end: on the last segment of an open curve the end point
                // is reused, so the trailing edge is zero-length.
                if (j == line)
                {
                    if (isClosedCurve)
                    {
                        var nextPoint = points[pointIndex2];
                        afterPrevPointX = nextPoint.X;
                        afterPrevPointY = nextPoint.Y;
                    }
                    else
                    {
                        var nextPoint = points[prevPointIndex];
                        afterPrevPointX = nextPoint.X;
                        afterPrevPointY = nextPoint.Y;
                    }
                }
                else
                {
                    afterPrevPointX = points[pointIndex2].X;
                    afterPrevPointY = points[pointIndex2].Y;
                }

                // Midpoints of the incoming edge, the segment itself and the outgoing edge.
                var midX1 = (prevPrevPointX + prePrevPointX) / 2.0;
                var midY1 = (prevPrevPointY + prePrevPointY) / 2.0;
                var midX2 = (prePrevPointX + currentPointX) / 2.0;
                var midY2 = (prePrevPointY + currentPointY) / 2.0;
                var midX3 = (currentPointX + afterPrevPointX) / 2.0;
                var midY3 = (currentPointY + afterPrevPointY) / 2.0;

                var len1 = Math.Sqrt((prePrevPointX - prevPrevPointX) * (prePrevPointX - prevPrevPointX) + (prePrevPointY - prevPrevPointY) * (prePrevPointY - prevPrevPointY));
                var len2 = Math.Sqrt((currentPointX - prePrevPointX) * (currentPointX - prePrevPointX) + (currentPointY - prePrevPointY) * (currentPointY - prePrevPointY));
                var len3 = Math.Sqrt((afterPrevPointX - currentPointX) * (afterPrevPointX - currentPointX) + (afterPrevPointY - currentPointY) * (afterPrevPointY - currentPointY));

                // A zero-length pair of edges would divide by zero, so such segments fall back to
                // the straight-line triple below.
                if (len1 + len2 != 0 && len2 + len3 != 0)
                {
                    const double smoothValue = 0.8;

                    // c1 and c2 split the midpoint chords in proportion to edge length, placing
                    // pm1 and pm2 nearer the shorter edge.
                    var c1 = len1 / (len1 + len2);
                    var c2 = len2 / (len2 + len3);

                    var pm1X = midX1 + (midX2 - midX1) * c1;
                    var pm1Y = midY1 + (midY2 - midY1) * c1;
                    var pm2X = midX2 + (midX3 - midX2) * c2;
                    var pm2Y = midY2 + (midY3 - midY2) * c2;
                    // Simplified, smooth1 = start + 0.8*(mid2 - pm1) and smooth2 = end + 0.8*(mid2
                    // - pm2). For example, open (0,0),(10,0),(10,10) at j=0 gives len 0,10,10,
                    // c1=0, c2=0.5, pm2=(7.5,2.5), smooth2=(8,-2), and yields (0,0),(8,-2),(10,0).
                    var smoothX1 = pm1X + (midX2 - pm1X) * smoothValue + prePrevPointX - pm1X;
                    var smoothY1 = pm1Y + (midY2 - pm1Y) * smoothValue + prePrevPointY - pm1Y;
                    var smoothX2 = pm2X + (midX2 - pm2X) * smoothValue + currentPointX - pm2X;
                    var smoothY2 = pm2Y + (midY2 - pm2Y) * smoothValue + currentPointY - pm2Y;

                    // At the free ends of an open curve the outer control point is pinned to the
                    // endpoint, so the curve leaves and arrives without a tangent bend.
                    yield return j == 0 && !isClosedCurve
                        ? new Point(prePrevPointX, prePrevPointY)
                        : new Point(smoothX1, smoothY1);
                    yield return j == line && !isClosedCurve
                        ? new Point(currentPointX, currentPointY)
                        : new Point(smoothX2, smoothY2);
                    yield return new Point(currentPointX, currentPointY);
                }
                else
                {
                    // Control points equal to the endpoints draw the segment as a straight line.
                    yield return new Point(prePrevPointX, prePrevPointY);
                    yield return new Point(currentPointX, currentPointY);
                    yield return new Point(currentPointX, currentPointY);
                }
            }
        }
    }
}
