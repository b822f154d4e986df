using System;
using System.Collections.Generic;
using System.Windows;

namespace ELM.Model
{
    /// <summary>
    /// Edge-based alignment and spacing for stage strips. Pure layout math over
    /// strip footprints: the caller supplies the StripGeometry values and a
    /// reference rectangle, and the geometries are moved through their offset.
    /// </summary>
    public static class StripAlignment
    {
        public enum EEdge { Left, HorizontalCenter, Right, Top, VerticalMiddle, Bottom }
        public enum EAxis { Horizontal, Vertical }

        /// <summary>
        /// Where an item sits along its container: at the start, centered, or
        /// at the end. None leaves it where it is.
        /// </summary>
        public enum EAnchor { None, Start, Center, End }

        /// <summary>
        /// The alignment reference: the stage itself, with its origin at 0,0 and
        /// its extents one less than the stage's Width and Height.
        /// </summary>
        public static Rect stageReference(double stageWidth, double stageHeight)
        {
            // The extents are one less than the stage size because strip coordinates run from 0 to
            // size−1; a 100-unit stage gives Right 99. A size of 0 or less clamps to 0 instead of
            // going negative.
            return new Rect(0, 0, Math.Max(0, stageWidth - 1),  Math.Max(0, stageHeight - 1));
        }

        /// <summary>
        /// True when /edge/ is a horizontal alignment (moves X) rather than a
        /// vertical one (moves Y). Centering is keyed off the same axis it leaves
        /// unchanged — horizontalCenter keeps Y, vertical-middle keeps X.
        /// </summary>
        public static bool isHorizontal(EEdge edge) => edge == EEdge.Left || edge == EEdge.HorizontalCenter || edge == EEdge.Right;

        /// <summary>
        /// The anchored start along one axis, judged by the item's own extent,
        /// or null when anchor is None.
        /// </summary>
        public static double? anchoredStart(
            EAnchor anchor,
            double containerStart,
            double containerEnd,
            double itemSize)
        {
            switch (anchor)
            {
                case EAnchor.Start:
                    return containerStart;
                case EAnchor.Center:
                    // Centred in the container: start 0, end 99 and size 9 give 49.5 − 4.5 = 45.
                    return (containerStart + containerEnd) / 2.0 - itemSize / 2.0;
                case EAnchor.End:
                    return containerEnd - itemSize;
                default:
                    return null;   // None = as-is
            }
        }

        /// <summary>
        /// The anchored start of a strip along one axis.
        /// @param typedStart
        ///   The strip's own coordinate along the axis — returned verbatim
        ///   for None.
        /// @param referenceStart
        ///   The reference rectangle's start along that axis.
        /// @param referenceEnd
        ///   The reference rectangle's end along that axis.
        /// @param stripSize
        ///   The strip's extent along that axis.
        /// </summary>
        public static double individualTargetStart(
            EAnchor anchor,
            double typedStart,
            double referenceStart,
            double referenceEnd,
            double stripSize)
        {
            return anchoredStart(anchor, referenceStart, referenceEnd, stripSize)
                ?? typedStart;   // None
        }

        /// <summary>
        /// Returns true when at least one geometry moved. Empty selection or an
        /// empty reference rect is a no-op. With /asOneUnit/ every geometry is
        /// moved by the same delta, computed from their joint bounds.
        /// </summary>
        public static bool align(
            IReadOnlyList<StripGeometry> geometries, EEdge edge,
            Rect reference, bool asOneUnit = false)
        {
            // reference.IsEmpty holds only for Rect.Empty; a zero-size rect from stageReference is
            // not empty and still aligns to its point.
            if (geometries == null || geometries.Count == 0 || reference.IsEmpty)
                return false;

            bool moved;
            if (asOneUnit)
            {
                // Joint bounds: the group keeps its internal layout and moves as one block, so
                // only its outer edge meets the reference.
                var bounds = StripGeometry.computeBounds(geometries);
                var delta = alignmentDelta(bounds, edge, reference);
                // An exact comparison: any nonzero floating-point remainder counts as a move.
                if (delta == 0)
                    return false;

                foreach (var geometry in geometries)
                    translate(geometry, edge, delta);
                return true;
            }
            else
            {
                moved = false;
                foreach (var geometry in geometries)
                {
                    // Each geometry is aligned on its own, so every strip touches the reference
                    // edge and their relative spacing is lost.
                    var delta = alignmentDelta(geometry.PathGeometry.Bounds, edge, reference);
                    if (delta == 0)
                        continue;
                    translate(geometry, edge, delta);
                    moved = true;
                }
            }

            return moved;
        }

        /// <summary>
        /// Spreads the middle geometries evenly between the two outermost, on /axis/,
        /// ordered by their centers. Needs at least three. Returns true when any
        /// geometry moved.
        /// </summary>
        public static bool distribute(IReadOnlyList<StripGeometry> geometries, EAxis axis)
        {
            if (geometries == null || geometries.Count < 3)
                return false;

            // Sorting is by centre, and the original index breaks ties, so strips with equal
            // centres keep the caller's order and the result is deterministic.
            var sorted = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.ThenBy(
                    System.Linq.Enumerable.OrderBy(
                        System.Linq.Enumerable.Select(geometries, (item, index) => ( geometry: item, index, center: centerOn(item.PathGeometry.Bounds, axis) )), a => a.center), a => a.index));

            var start = sorted[0].center;
            // Equal steps between the outermost centres; 0 and 90 with four strips gives a step of
            // 30 and targets of 30 and 60. The first and last never move.
            var step = (sorted[^1].center - start) / (sorted.Count - 1);

            var moved = false;
            for (var i = 1; i < sorted.Count - 1; i++)
            {
                var target = start + step * i;
                var delta = target - sorted[i].center;
                if (delta == 0)
                    continue;
                // Only the middle strips move, so the spacing is between centres, not between
                // gaps; strips of different widths can overlap.
                if (axis == EAxis.Horizontal) sorted[i].geometry.offset(delta, 0);
                else                          sorted[i].geometry.offset(0, delta);
                moved = true;
            }
            return moved;
        }

        private static double centerOn(Rect bounds, EAxis axis) =>
            axis == EAxis.Horizontal ? ( bounds.Left + bounds.Right ) / 2.0 : ( bounds.Top + bounds.Bottom ) / 2.0;

        private static double alignmentDelta(Rect bounds, EEdge edge, Rect selectionBounds)
        {
            // An empty bounds (a geometry with no figure) yields no move instead of an infinite or
            // NaN delta.
            if (bounds.IsEmpty)
                return 0;

            switch (edge)
            {
                case EEdge.Left:              return selectionBounds.Left - bounds.Left;
                case EEdge.HorizontalCenter:  return ( selectionBounds.Left + selectionBounds.Right ) / 2.0 - ( bounds.Left + bounds.Right ) / 2.0;
                case EEdge.Right:             return selectionBounds.Right - bounds.Right;
                case EEdge.Top:               return selectionBounds.Top - bounds.Top;
                case EEdge.VerticalMiddle:    return ( selectionBounds.Top + selectionBounds.Bottom ) / 2.0 - ( bounds.Top + bounds.Bottom ) / 2.0;
                case EEdge.Bottom:            return selectionBounds.Bottom - bounds.Bottom;
                default: throw new ArgumentOutOfRangeException(nameof(edge));
            }
        }

        // Moves a geometry along the axis the edge aligns on.
        private static void translate(StripGeometry geometry, EEdge edge, double delta)
        {
            if (isHorizontal(edge)) geometry.offset(delta, 0);
            else                    geometry.offset(0, delta);
        }
    }
}
