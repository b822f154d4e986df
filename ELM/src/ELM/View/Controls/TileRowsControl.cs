/*
 * A ListBox preset to show one container per row, stacked vertically in a recycling virtualizing
 * panel that scrolls by pixels. Each item container uses a bare ContentPresenter template and is
 * neither focusable nor a tab stop. It has no padding and stretches horizontally, so the row
 * content supplies all visuals. The list allows single selection and has no border, a transparent
 * background and no horizontal scrolling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace ELM.View.Controls;
public class TileRowsControl : ListBox
{
	static TileRowsControl()
	{
		// Maps the default style key to ListBox, so the theme's ListBox style applies instead of a
		// lookup keyed to this type.
		FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(TileRowsControl), new FrameworkPropertyMetadata(typeof(ListBox)));
	}

	public TileRowsControl()
	{
		((ItemsControl)this).ItemsPanel = buildRowsPanelTemplate();
		base.ItemContainerStyle = buildRowContainerStyle();
		base.SelectionMode = SelectionMode.Single;
		((FrameworkElement)this).Focusable = false;
		((Control)this).BorderThickness = new Thickness(0.0);
		((Control)this).Background = Brushes.Transparent;
		VirtualizingPanel.SetIsVirtualizing((DependencyObject)(object)this, true);
		VirtualizingPanel.SetVirtualizationMode((DependencyObject)(object)this, VirtualizationMode.Recycling);
		VirtualizingPanel.SetIsVirtualizingWhenGrouping((DependencyObject)(object)this, true);
		// Pixel scrolling together with CanContentScroll set to true keeps virtualization active
		// while scrolling smoothly; turning content scrolling off would disable virtualization.
		VirtualizingPanel.SetScrollUnit((DependencyObject)(object)this, ScrollUnit.Pixel);
		VirtualizingPanel.SetCacheLength((DependencyObject)(object)this, new VirtualizationCacheLength(1.0, 1.0));
		// Keeps one page of realized rows above and one below the viewport.
		VirtualizingPanel.SetCacheLengthUnit((DependencyObject)(object)this, VirtualizationCacheLengthUnit.Page);
		ScrollViewer.SetCanContentScroll((DependencyObject)(object)this, true);
		// Disabling horizontal scrolling makes rows take the viewport width instead of growing
		// sideways.
		ScrollViewer.SetHorizontalScrollBarVisibility((DependencyObject)(object)this, ScrollBarVisibility.Disabled);
		ScrollViewer.SetVerticalScrollBarVisibility((DependencyObject)(object)this, ScrollBarVisibility.Auto);
	}

	private static ItemsPanelTemplate buildRowsPanelTemplate()
	{
		FrameworkElementFactory root = new FrameworkElementFactory(typeof(VirtualizingStackPanel));
		root.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Vertical);
		ItemsPanelTemplate itemsPanelTemplate = new ItemsPanelTemplate(root);
		((FrameworkTemplate)itemsPanelTemplate).Seal();
		return itemsPanelTemplate;
	}

	private static Style buildRowContainerStyle()
	{
		FrameworkElementFactory visualTree = new FrameworkElementFactory(typeof(ContentPresenter));
		ControlTemplate controlTemplate = new ControlTemplate(typeof(ListBoxItem))
		{
			VisualTree = visualTree
		};
		((FrameworkTemplate)controlTemplate).Seal();
		Style style = new Style(typeof(ListBoxItem));
		style.Setters.Add(new Setter(Control.TemplateProperty, (object)controlTemplate));
		style.Setters.Add(new Setter(UIElement.FocusableProperty, (object)false));
		style.Setters.Add(new Setter(Control.IsTabStopProperty, (object)false));
		style.Setters.Add(new Setter(Control.PaddingProperty, (object)new Thickness(0.0)));
		style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, (object)HorizontalAlignment.Stretch));
		style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, (object)VerticalAlignment.Top));
		style.Seal();
		return style;
	}
}
