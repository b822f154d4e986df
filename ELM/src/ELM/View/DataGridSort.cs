/*
 * Keeps a DataGrid's sort under program control. The constructor picks the starting column and
 * direction, and restore attaches to a grid and reapplies them. Header clicks are intercepted and
 * routed through sortOn, which rebuilds the grid's SortDescriptions from the column plus any
 * registered tie-breaker columns and records the result for the next restore.
 * ValueNbColumnsConverter turns an available width into a column count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ELM.View
{
   public class DataGridSort
   {
      /// <summary>
      /// Takes the first column that already shows a sort direction. If none does, the column at
      /// defaultColumnIndex is used with Ascending; a sorted column with an empty SortMemberPath
      /// also falls back to that index.
      /// </summary>
      public DataGridSort(DataGrid grid, int defaultColumnIndex)
      {
         string sortMemberPath = "";
         int ci = 0;
         ListSortDirection direction = ListSortDirection.Ascending;
         foreach (var c in grid.Columns)
         {
            if (c.SortDirection != null)
            {
               sortMemberPath = c.SortMemberPath;
               direction = c.SortDirection.Value;
               break;
            }
            else
            {
               ci++;
            }
         }

         if (sortMemberPath == "")
         {
            ci = defaultColumnIndex;
            sortMemberPath = grid.Columns[defaultColumnIndex].SortMemberPath;
         }

         m_columnIndex = ci;
         m_sortMemberPath = sortMemberPath;
         m_sortDirection = direction;
      }

      /// <summary>
      /// After setSecondSortOrderColumn(2, 0), sorting on column 2 also orders equal rows by column
      /// 0, in the same direction. A later call for the same first column replaces the earlier one.
      /// </summary>
      public void setSecondSortOrderColumn(int firstColumn, int secondColumn)
      {
         m_secondSortOrderColumns[firstColumn] = secondColumn;
      }

      public void setThirdSortOrderColumn(int firstColumn, int thirdColumn)
      {
         m_thirdSortOrderColumns[firstColumn] = thirdColumn;
      }

      /// <summary>
      /// Detaches from the previous grid so header clicks are not handled twice. The column's
      /// SortDirection is cleared because sortOn flips an existing direction; without this the
      /// saved direction could come back reversed.
      /// </summary>
      public void restore(DataGrid grid)
      {
         if (m_grid != null) { m_grid.Sorting -= grid_Sorting; }
         m_grid = grid;
         grid.Sorting += grid_Sorting;
         var column = grid.Columns[m_columnIndex];
         column.SortDirection = null;
         sortOn(column, m_sortDirection);
      }

      /// <summary>
      /// Clearing every column's direction first makes sortOn apply the requested direction as
      /// given rather than toggling it.
      /// </summary>
      public void sort(int columnIndex, ListSortDirection direction = ListSortDirection.Ascending)
      {
         foreach (var c in m_grid.Columns)
         {
            c.SortDirection = null;
         }
         var column = m_grid.Columns[columnIndex];
         sortOn(column, direction);
         column.SortDirection = direction;
      }

      /// <summary>
      /// sortOn flips Ascending when the column is already sorted, so repeated clicks alternate
      /// Ascending, Descending, Ascending. Handled stops the DataGrid's own sorting.
      /// </summary>
      private void grid_Sorting(object? sender, DataGridSortingEventArgs e)
      {                                      // Let us handle the sorting
         sortOn(e.Column, ListSortDirection.Ascending);
         e.Handled = true;
      }

      /// <summary>
      /// Existing SortDescriptions are cleared so only this column and its tie-breakers apply, in
      /// that priority order.
      /// </summary>
      private void sortOn(DataGridColumn column, ListSortDirection direction)
      {
         ListSortDirection sortDir = direction;
         if (column.SortDirection != null)
         {
            if (column.SortDirection.Value == ListSortDirection.Ascending)
            {
               sortDir = ListSortDirection.Descending;
            }
            else
            {
               sortDir = ListSortDirection.Ascending;
            }
         }
         int c = m_grid.Columns.IndexOf(column);
         m_grid.Items.SortDescriptions.Clear();
         m_grid.Items.SortDescriptions.Add(new SortDescription(column.SortMemberPath, sortDir));
         if (m_secondSortOrderColumns.ContainsKey(c))
         {
            m_grid.Items.SortDescriptions.Add(new SortDescription(m_grid.Columns[m_secondSortOrderColumns[c]].SortMemberPath, sortDir));
         }
         if (m_thirdSortOrderColumns.ContainsKey(c))
         {
            m_grid.Items.SortDescriptions.Add(new SortDescription(m_grid.Columns[m_thirdSortOrderColumns[c]].SortMemberPath, sortDir));
         }
         column.SortDirection = sortDir;
         m_columnIndex = c;
         m_sortDirection = sortDir;
      }

      private DataGrid m_grid;
      private int m_columnIndex;
      private System.ComponentModel.ListSortDirection m_sortDirection;
      private Dictionary<int, int> m_secondSortOrderColumns = new();
      private Dictionary<int, int> m_thirdSortOrderColumns = new();
      private string m_sortMemberPath = "";
   }

   /// <summary>
   /// The bound value must be a boxed double. It is divided by the parameter (200 when none is
   /// given, parsed with invariant culture), floored and kept at least 1: 650 gives 3, and 150
   /// gives 1.
   /// </summary>
   public class ValueNbColumnsConverter : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         double maxW = 200;
         if (parameter != null)
         {
            maxW = System.Convert.ToDouble(parameter, System.Globalization.CultureInfo.InvariantCulture);
         }
         return (int)Math.Max(1, Math.Floor((double)value / maxW));
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         return false;
      }
   }
}
