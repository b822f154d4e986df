/*
 * Panel that lays out its children in square cells, using as many columns as fit at
 * MinColumnWidth. MeasureOverride computes the column count, row count and cell size into fields,
 * and ArrangeOverride reads them, so arranging relies on a previous measure.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELM.View
{
    /// <summary>
    /// Uniform grid of square cells.
    /// </summary>
    public class UniformSquareGrid : Panel
    {
        public UniformSquareGrid()
        {
        }

        public double MinColumnWidth
        {
            get
            {
                return (double)GetValue(MinColumnWidthProperty);
            }
            set
            {
                SetValue(MinColumnWidthProperty, value);
            }
        }

        /// <summary>
        /// The default of double.MaxValue yields a single column, and changing the value triggers a
        /// new measure.
        /// </summary>
        public static readonly DependencyProperty MinColumnWidthProperty = DependencyProperty.Register(awe.jlw(19204), typeof(double), typeof(UniformSquareGrid), new FrameworkPropertyMetadata(double.MaxValue, FrameworkPropertyMetadataOptions.AffectsMeasure), new ValidateValueCallback(ValidateMinColumnWidth));

        private static bool ValidateMinColumnWidth(object value)
        {
            return (double)value >= 0;
        }

        /// <summary>
        /// For example, a width of 500 with a minimum of 120 gives 4 columns of 125. Ten children
        /// then need 3 rows, so the panel asks for 500 by 375.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            _minColumnWidth = this.MinColumnWidth;
            // Math.Max guarantees at least one column even when the width is less than the
            // minimum.
            _columns = (int)Math.Max(1, Math.Floor(constraint.Width / _minColumnWidth));

            _columnWidth = constraint.Width / _columns;
            // At least one row, even with no children.
            _rows = (int)Math.Max(1, Math.Ceiling(this.InternalChildren.Count / (double)_columns));

            var childConstraint = new Size(_columnWidth, _columnWidth);
            foreach (UIElement child in this.InternalChildren)
            {
                child.Measure(childConstraint);
            }

            return new Size(_columns * _columnWidth, _rows * _columnWidth);
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            // The smaller fit keeps cells square: at 500 by 300 with 4 columns and 3 rows, the
            // cells are min(125, 100) = 100.
            var cellSize = Math.Min(arrangeSize.Width / _columns, arrangeSize.Height / _rows);
            var rect = new Rect(0, 0, cellSize, cellSize);
            var delta = rect.Width;
            // Wrapping at width - 1 rather than at the full width leaves room for small rounding
            // errors in the summed X positions.
            var maxX = arrangeSize.Width - 1;

            foreach (UIElement child in this.InternalChildren)
            {
                child.Arrange(rect);
                // Collapsed children are still arranged but take no cell.
                if (child.Visibility == Visibility.Collapsed)
                {
                    continue;
                }

                rect.X += delta;
                if (rect.X >= maxX)
                {
                    rect.Y += rect.Height;
                    rect.X = 0;
                }
            }

            return arrangeSize;
        }

        private int _rows;
        private int _columns;
        private double _columnWidth = 1;
        private double _minColumnWidth = double.MaxValue;
    }
}
