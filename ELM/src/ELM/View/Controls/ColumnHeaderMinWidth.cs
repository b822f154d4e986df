/*
 * Keeps list and grid columns at least as wide as their headers need. A MinWidth attached value on
 * a GridViewColumn hooks that column's Width changes once, and any non-Auto width below the
 * minimum is pushed back up. Setting FitHeaders on a ListView or DataGrid waits until the control
 * is loaded. It then finds the column headers in the visual tree, measures each at unlimited size
 * and records that width as its column's minimum. Header changes, and DataGrid column-collection
 * changes, trigger another fit. Per-column and per-control hook state lives in private attached
 * properties, so repeated triggers do not pile up handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
namespace ELM.View.Controls;
public static class ColumnHeaderMinWidth
{
	/// <summary>
	/// The default of 0 means no minimum: clamp acts only on values above zero.
	/// </summary>
	public static readonly DependencyProperty MinWidthProperty = DependencyProperty.RegisterAttached("MinWidth", typeof(double), typeof(ColumnHeaderMinWidth), new PropertyMetadata(0.0, onMinWidthChanged));
	private static readonly DependencyPropertyDescriptor s_widthDescriptor = DependencyPropertyDescriptor.FromProperty(GridViewColumn.WidthProperty, typeof(GridViewColumn));
	private static readonly DependencyPropertyDescriptor s_gridViewHeaderDescriptor = DependencyPropertyDescriptor.FromProperty(GridViewColumn.HeaderProperty, typeof(GridViewColumn));
	private static readonly DependencyPropertyDescriptor s_dataGridHeaderDescriptor = DependencyPropertyDescriptor.FromProperty(DataGridColumn.HeaderProperty, typeof(DataGridColumn));
	/// <summary>
	/// Marks a column whose Width change handler is already attached, so changing MinWidth again
	/// does not add a second handler.
	/// </summary>
	private static readonly DependencyProperty IsWidthHookedProperty = DependencyProperty.RegisterAttached("IsWidthHooked", typeof(bool), typeof(ColumnHeaderMinWidth), new PropertyMetadata(false));
	public static readonly DependencyProperty FitHeadersProperty = DependencyProperty.RegisterAttached("FitHeaders", typeof(bool), typeof(ColumnHeaderMinWidth), new PropertyMetadata(false, onFitHeadersChanged));
	/// <summary>
	/// Caches one refit delegate per list, because RemoveValueChanged only detaches the very
	/// delegate that was added; a fresh delegate each time would leave duplicates subscribed.
	/// </summary>
	private static readonly DependencyProperty RefitHandlerProperty = DependencyProperty.RegisterAttached("RefitHandler", typeof(EventHandler), typeof(ColumnHeaderMinWidth), new PropertyMetadata(null));
	/// <summary>
	/// Limits the DataGrid Columns.CollectionChanged subscription to one, since that handler itself
	/// calls hookHeaderChanges again.
	/// </summary>
	private static readonly DependencyProperty IsColumnsHookedProperty = DependencyProperty.RegisterAttached("IsColumnsHooked", typeof(bool), typeof(ColumnHeaderMinWidth), new PropertyMetadata(false));
	public static void SetMinWidth(GridViewColumn column, double value)
	{
		((DependencyObject)column).SetValue(MinWidthProperty, (object)value);
	}
	public static double GetMinWidth(GridViewColumn column)
	{
		return (double)((DependencyObject)column).GetValue(MinWidthProperty);
	}
	private static void onMinWidthChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
	{
		if (!(obj is GridViewColumn { } gridViewColumn))
		{
			return;
		}
		// The width hook is attached the first time MinWidth changes. The clamp below then widens
		// a column that is already too narrow, without waiting for its next width change.
		if (!(bool)((DependencyObject)gridViewColumn).GetValue(IsWidthHookedProperty))
		{
			((DependencyObject)gridViewColumn).SetValue(IsWidthHookedProperty, (object)true);
			((PropertyDescriptor)s_widthDescriptor).AddValueChanged((object)gridViewColumn, onColumnWidthChanged);
		}
		clamp(gridViewColumn);
	}
	private static void onColumnWidthChanged(object sender, EventArgs e)
	{
		if (sender is GridViewColumn { } column)
		{
			clamp(column);
		}
	}
	private static void clamp(GridViewColumn column)
	{
		double minWidth = GetMinWidth(column);
		// NaN is the Auto width and is left alone. Example: with a minimum of 80, a width of 60
		// becomes 80. Setting Width re-enters through onColumnWidthChanged, which finds 80 not
		// below 80 and stops.
		if (minWidth > 0.0 && !double.IsNaN(column.Width) && column.Width < minWidth)
		{
			column.Width = minWidth;
		}
	}
	public static void SetFitHeaders(FrameworkElement list, bool value)
	{
		((DependencyObject)list).SetValue(FitHeadersProperty, (object)value);
	}
	public static bool GetFitHeaders(FrameworkElement list)
	{
		return (bool)((DependencyObject)list).GetValue(FitHeadersProperty);
	}
	private static void onFitHeadersChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
	{
		if (!(obj is ListView) && !(obj is DataGrid))
		{
			return;
		}
		FrameworkElement frameworkElement = (FrameworkElement)(object)obj;
		// Detaching first keeps a single Loaded handler when FitHeaders is set true repeatedly.
		// Setting it false only removes this handler; header and column hooks already made stay
		// attached.
		frameworkElement.Loaded -= onListLoaded;
		if ((bool)e.NewValue)
		{
			frameworkElement.Loaded += onListLoaded;
			// Loaded does not fire again for a control that is already loaded, so the fit runs at
			// once.
			if (frameworkElement.IsLoaded)
			{
				onListLoaded(frameworkElement, null);
			}
		}
	}
	private static void onListLoaded(object sender, RoutedEventArgs e)
	{
		FrameworkElement list = (FrameworkElement)sender;
		fitHeaders(list);
		hookHeaderChanges(list);
	}
	private static void hookHeaderChanges(FrameworkElement list)
	{
		EventHandler refit = (EventHandler)((DependencyObject)list).GetValue(RefitHandlerProperty);
		if (refit == null)
		{
			// The refit is queued at Loaded dispatcher priority rather than measured inside the
			// change notification, so pending layout of the new header content runs first.
			refit = delegate
			{
				((DispatcherObject)list).Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)delegate
				{
					fitHeaders(list);
				});
			};
			((DependencyObject)list).SetValue(RefitHandlerProperty, (object)refit);
		}
		ListView listView = list as ListView;
		// A ListView is handled only when its View is a GridView; other views get no header hooks.
		if (listView is { View: GridView { } view } && view.Columns != null)
		{
			// Removing before adding leaves exactly one subscription per column, however often the
			// list loads.
			foreach (GridViewColumn column in view.Columns)
			{
				((PropertyDescriptor)s_gridViewHeaderDescriptor).RemoveValueChanged((object)column, refit);
				((PropertyDescriptor)s_gridViewHeaderDescriptor).AddValueChanged((object)column, refit);
			}
			return;
		}
		if (!(list is DataGrid dataGrid))
		{
			return;
		}
		foreach (DataGridColumn column2 in dataGrid.Columns)
		{
			((PropertyDescriptor)s_dataGridHeaderDescriptor).RemoveValueChanged((object)column2, refit);
			((PropertyDescriptor)s_dataGridHeaderDescriptor).AddValueChanged((object)column2, refit);
		}
		if (!(bool)((DependencyObject)dataGrid).GetValue(IsColumnsHookedProperty))
		{
			((DependencyObject)dataGrid).SetValue(IsColumnsHookedProperty, (object)true);
			// Columns that are added get a refit, and the re-hook attaches header watching to
			// them.
			dataGrid.Columns.CollectionChanged += delegate(object sender, NotifyCollectionChangedEventArgs e)
			{
				refit(sender, (EventArgs)(object)e);
				hookHeaderChanges(dataGrid);
			};
		}
	}
	private static void fitHeaders(FrameworkElement list)
	{
		// GridView minimums are replaced by any positive measurement, so they can shrink as well
		// as grow. Example: a header measuring 72.3 gets a minimum of 73.
		foreach (GridViewColumnHeader header in descendants<GridViewColumnHeader>(list))
		{
			if (header.Column == null)
			{
				continue;
			}
			double width = naturalWidth(header);
			if (width > 0.0)
			{
				SetMinWidth(header.Column, width);
			}
		}
		foreach (System.Windows.Controls.Primitives.DataGridColumnHeader header2 in descendants<System.Windows.Controls.Primitives.DataGridColumnHeader>(list))
		{
			if (header2.Column != null)
			{
				double width2 = naturalWidth(header2);
				// DataGrid minimums are only ever raised, never lowered, by a fit.
				if (width2 > header2.Column.MinWidth)
				{
					header2.Column.MinWidth = width2;
				}
			}
		}
	}
	private static double naturalWidth(FrameworkElement header)
	{
		// Measuring at infinite size gives the header content's unconstrained width, independent
		// of the current column width.
		header.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
		return Math.Ceiling(header.DesiredSize.Width);
	}
	private static IEnumerable<T> descendants<T>(DependencyObject root) where T : DependencyObject
	{
		Stack<DependencyObject> pending = new Stack<DependencyObject>();
		pending.Push(root);
		while (pending.Count > 0)
		{
			DependencyObject current = pending.Pop();
			// A match is returned without searching beneath it, so headers nested inside a
			// matching element are not found.
			if (current is T match)
			{
				yield return match;
				continue;
			}
			int childCount = VisualTreeHelper.GetChildrenCount(current);
			for (int i = 0; i < childCount; i++)
			{
				pending.Push(VisualTreeHelper.GetChild(current, i));
			}
		}
	}
}
