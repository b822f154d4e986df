/*
 * Feeds an element's usable width into the TileRowsView attached to it. The width is pushed when
 * the RowsView is set, when the element loads, when its width changes and when WidthPadding
 * changes. The value is ActualWidth minus WidthPadding (default 20), floored at zero.
 */
using System.Windows;
namespace ELM.View.Controls;
public static class TileRowLayout
{
	public static readonly DependencyProperty RowsViewProperty = DependencyProperty.RegisterAttached("RowsView", typeof(TileRowsView), typeof(TileRowLayout), new PropertyMetadata(null, onRowsViewChanged));

	public static readonly DependencyProperty WidthPaddingProperty = DependencyProperty.RegisterAttached("WidthPadding", typeof(double), typeof(TileRowLayout), new PropertyMetadata(20.0, onWidthPaddingChanged));

	public static void SetRowsView(DependencyObject element, TileRowsView value)
	{
		element.SetValue(RowsViewProperty, (object)value);
	}

	public static TileRowsView GetRowsView(DependencyObject element)
	{
		return (TileRowsView)element.GetValue(RowsViewProperty);
	}

	public static void SetWidthPadding(DependencyObject element, double value)
	{
		element.SetValue(WidthPaddingProperty, (object)value);
	}

	public static double GetWidthPadding(DependencyObject element)
	{
		return (double)element.GetValue(WidthPaddingProperty);
	}

	private static void onRowsViewChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
	{
		if (!(obj is FrameworkElement { } frameworkElement))
		{
			return;
		}
		// Detaching first keeps a single handler of each kind when RowsView is reassigned.
		// Clearing it to null leaves both handlers detached.
		frameworkElement.SizeChanged -= onSizeChanged;
		frameworkElement.Loaded -= onLoaded;
		if (e.NewValue != null)
		{
			frameworkElement.SizeChanged += onSizeChanged;
			frameworkElement.Loaded += onLoaded;
			// Before the first layout ActualWidth is 0, so this push gives 0 (0 - 20 floored). The
			// Loaded and SizeChanged pushes later supply the real width.
			push(frameworkElement);
		}
	}

	private static void onWidthPaddingChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
	{
		if (obj is FrameworkElement { } frameworkElement)
		{
			push(frameworkElement);
		}
	}

	private static void onLoaded(object sender, RoutedEventArgs e)
	{
		push(sender as FrameworkElement);
	}

	private static void onSizeChanged(object sender, SizeChangedEventArgs e)
	{
		// Height-only changes are ignored, as only the width is used.
		if (e.WidthChanged)
		{
			push(sender as FrameworkElement);
		}
	}

	private static void push(FrameworkElement element)
	{
		if (element == null)
		{
			return;
		}
		TileRowsView rowsView = GetRowsView(element);
		if (rowsView != null)
		{
			// Example: ActualWidth 820 with the default padding gives 800.
			double width = element.ActualWidth - GetWidthPadding(element);
			rowsView.AvailableWidth = ((width > 0.0) ? width : 0.0);
		}
	}
}
