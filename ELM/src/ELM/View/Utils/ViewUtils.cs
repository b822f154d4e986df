using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ELM.View.Utils
{
    /// <summary>
    /// Tree walks the screens share: "was this click inside a row", "which scroll viewer holds me",
    /// and putting the keyboard on a grid's current row.
    /// </summary>
    public static class ViewUtils
    {
        /// <summary>
        /// The nearest element above the given one that matches, or null. Text parts that are not
        /// visuals are walked through their logical parent.
        /// </summary>
        public static DependencyObject GetParent(DependencyObject element, Func<DependencyObject, bool> predicate)
        {
            var current = element == null ? null : parentOf(element);
            while (current != null)
            {
                if (predicate(current))
                {
                    return current;
                }
                current = parentOf(current);
            }
            return null;
        }

        /// <summary>
        /// True when the element itself or one above it matches, so a click on a row's own border
        /// counts as a click in the row.
        /// </summary>
        public static bool AnyParent(this DependencyObject element, Func<DependencyObject, bool> predicate)
        {
            if (element == null)
            {
                return false;
            }
            return predicate(element) || GetParent(element, predicate) != null;
        }

        /// <summary>
        /// Brings the selected tab's header into view when there are more headers than fit.
        /// </summary>
        public static void scrollToSelectedTabHeader(this TabControl tabControl)
        {
            var header = tabControl.ItemContainerGenerator.ContainerFromItem(tabControl.SelectedItem) as FrameworkElement;
            header?.BringIntoView();
        }

        /// <summary>
        /// Moves the keyboard focus onto the selected row (the first when none is selected), so the
        /// arrow keys work at once; an empty grid takes the focus itself.
        /// </summary>
        public static void focusDataGrid(DataGrid grid)
        {
            if (grid.Items.Count == 0)
            {
                grid.Focus();
                return;
            }
            int index = grid.SelectedIndex >= 0 ? grid.SelectedIndex : 0;
            grid.ScrollIntoView(grid.Items[index]);
            grid.UpdateLayout();
            if (grid.ItemContainerGenerator.ContainerFromIndex(index) is DataGridRow row)
            {
                row.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
            else
            {
                grid.Focus();
            }
        }

        private static DependencyObject parentOf(DependencyObject element)
        {
            if (element is Visual || element is Visual3D)
            {
                return VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element);
            }
            return LogicalTreeHelper.GetParent(element);
        }
    }
}
