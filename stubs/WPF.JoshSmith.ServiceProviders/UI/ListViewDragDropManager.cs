// Stands in for WPF.JoshSmith.ServiceProviders.UI.ListViewDragDropManager<T>: reorders the items of a list by dragging them with the mouse.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WPF.JoshSmith.ServiceProviders.UI
{
    /// <summary>
    /// Lets the user drag an item of a list to another position. On the drop, ProcessDrop is raised
    /// when it has handlers (they do the move); without handlers the item is moved in ItemsSource.
    /// </summary>
    public class ListViewDragDropManager<T> where T : class
    {
        private const string DRAG_FORMAT = "ListViewDragDropManager.Item";

        private ListBox m_listView;
        private Point m_mouseDown;
        private int m_downIndex = -1;
        private int m_dragIndex = -1;
        private DragAdorner m_adorner;

        /// <summary>
        /// Takes a ListBox, where the library class takes a ListView; since ListView derives from
        /// ListBox, either can be passed here.
        /// </summary>
        public ListViewDragDropManager(ListBox listView)
        {
            ListBox = listView;
        }

        /// <summary>The list whose items are dragged; null detaches the manager from its list.</summary>
        public ListBox ListBox
        {
            get { return m_listView; }
            set
            {
                if (m_listView != null)
                {
                    m_listView.PreviewMouseLeftButtonDown -= onMouseDown;
                    m_listView.PreviewMouseLeftButtonUp -= onMouseUp;
                    m_listView.PreviewMouseMove -= onMouseMove;
                    m_listView.DragOver -= onDragOver;
                    m_listView.DragLeave -= onDragLeave;
                    m_listView.Drop -= onDrop;
                }
                m_listView = value;
                m_downIndex = -1;
                if (m_listView != null)
                {
                    m_listView.AllowDrop = true;
                    m_listView.PreviewMouseLeftButtonDown += onMouseDown;
                    m_listView.PreviewMouseLeftButtonUp += onMouseUp;
                    m_listView.PreviewMouseMove += onMouseMove;
                    m_listView.DragOver += onDragOver;
                    m_listView.DragLeave += onDragLeave;
                    m_listView.Drop += onDrop;
                }
            }
        }

        /// <summary>When set, a press on a focusable element inside an item (a text box) starts no drag.</summary>
        public bool IgnoreFocusableElements { get; set; }

        /// <summary>When set, a press on a button inside an item starts no drag.</summary>
        public bool IgnoreButtons { get; set; }

        public bool ShowDragAdorner { get; set; } = true;

        public double DragAdornerOpacity { get; set; } = 0.7;

        public event EventHandler<ProcessDropEventArgs<T>> ProcessDrop;

        private void onMouseDown(object sender, MouseButtonEventArgs e)
        {
            m_mouseDown = e.GetPosition(m_listView);
            var source = e.OriginalSource as DependencyObject;
            m_downIndex = ignored(source) ? -1 : indexAt(source);
        }

        private void onMouseUp(object sender, MouseButtonEventArgs e)
        {
            m_downIndex = -1;
        }

        /// <summary>Whether the pressed element, up to its list item, is a button or focusable element that keeps its own press.</summary>
        private bool ignored(DependencyObject element)
        {
            for (var cur = element; cur != null && !(cur is ListBoxItem) && cur != m_listView;
                cur = cur is Visual || cur is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(cur) : LogicalTreeHelper.GetParent(cur))
            {
                if (IgnoreButtons && cur is System.Windows.Controls.Primitives.ButtonBase)
                {
                    return true;
                }
                if (IgnoreFocusableElements && cur is UIElement ui && ui.Focusable)
                {
                    return true;
                }
            }
            return false;
        }

        private void onMouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only from an item, with the left button held, past the system drag
            // distance, and not while another control inside the list (a button, a scroll bar) holds the mouse.
            if (m_downIndex < 0 || m_dragIndex >= 0 || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            if (Mouse.Captured != null && Mouse.Captured != m_listView)
            {
                return;
            }
            Vector moved = e.GetPosition(m_listView) - m_mouseDown;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            var item = m_listView.Items[m_downIndex] as T;
            if (item == null)
            {
                return;
            }
            m_dragIndex = m_downIndex;
            m_downIndex = -1;
            try
            {
                if (ShowDragAdorner)
                {
                    showAdorner();
                }
                DragDrop.DoDragDrop(m_listView, new DataObject(DRAG_FORMAT, item), DragDropEffects.Move);
            }
            finally
            {
                removeAdorner();
                m_dragIndex = -1;
            }
        }

        private void onDragOver(object sender, DragEventArgs e)
        {
            e.Effects = m_dragIndex >= 0 && e.Data.GetDataPresent(DRAG_FORMAT) ? DragDropEffects.Move : DragDropEffects.None;
            if (m_adorner != null)
            {
                m_adorner.MoveTo(e.GetPosition(m_listView) - m_mouseDown);
            }
            e.Handled = true;
        }

        private void onDragLeave(object sender, DragEventArgs e)
        {
            m_adorner?.MoveTo(new Vector(double.NaN, double.NaN));
        }

        private void onDrop(object sender, DragEventArgs e)
        {
            if (m_dragIndex < 0 || !e.Data.GetDataPresent(DRAG_FORMAT))
            {
                return;
            }
            int oldIndex = m_dragIndex;
            int newIndex = indexAt(e.OriginalSource as DependencyObject);
            // Dropped below the last item: the item goes to the end.
            if (newIndex < 0)
            {
                newIndex = m_listView.Items.Count - 1;
            }
            e.Handled = true;
            if (newIndex == oldIndex || newIndex < 0)
            {
                return;
            }
            if (ProcessDrop != null)
            {
                ProcessDrop(this, new ProcessDropEventArgs<T>(oldIndex, newIndex));
            }
            else if (m_listView.ItemsSource is ObservableCollection<T> items)
            {
                items.Move(oldIndex, newIndex);
            }
            else if (m_listView.ItemsSource is IList list && !list.IsReadOnly && !list.IsFixedSize)
            {
                object moved = list[oldIndex];
                list.RemoveAt(oldIndex);
                list.Insert(newIndex, moved);
            }
            else if (m_listView.ItemsSource == null)
            {
                object moved = m_listView.Items[oldIndex];
                m_listView.Items.RemoveAt(oldIndex);
                m_listView.Items.Insert(newIndex, moved);
            }
        }

        /// <summary>Index of the list item that holds the given element, or -1.</summary>
        private int indexAt(DependencyObject element)
        {
            if (element == null)
            {
                return -1;
            }
            var container = ItemsControl.ContainerFromElement(m_listView, element);
            return container == null ? -1 : m_listView.ItemContainerGenerator.IndexFromContainer(container);
        }

        private void showAdorner()
        {
            var container = m_listView.ItemContainerGenerator.ContainerFromIndex(m_dragIndex) as FrameworkElement;
            var layer = AdornerLayer.GetAdornerLayer(m_listView);
            if (container == null || layer == null)
            {
                return;
            }
            Point origin = container.TranslatePoint(new Point(0, 0), m_listView);
            m_adorner = new DragAdorner(m_listView, container, origin, DragAdornerOpacity);
            layer.Add(m_adorner);
        }

        private void removeAdorner()
        {
            if (m_adorner != null)
            {
                AdornerLayer.GetAdornerLayer(m_listView)?.Remove(m_adorner);
                m_adorner = null;
            }
        }

        /// <summary>A see-through picture of the dragged item that follows the mouse over the list.</summary>
        private sealed class DragAdorner : Adorner
        {
            private readonly Rectangle m_picture;
            private readonly Point m_origin;
            private Vector m_offset;

            public DragAdorner(UIElement adornedElement, FrameworkElement item, Point origin, double opacity)
                : base(adornedElement)
            {
                m_origin = origin;
                m_picture = new Rectangle
                {
                    Width = item.ActualWidth,
                    Height = item.ActualHeight,
                    Fill = new VisualBrush(item),
                    Opacity = opacity,
                };
                IsHitTestVisible = false;
                AddVisualChild(m_picture);
            }

            public void MoveTo(Vector offset)
            {
                m_offset = offset;
                m_picture.Visibility = double.IsNaN(offset.X) ? Visibility.Hidden : Visibility.Visible;
                (Parent as AdornerLayer)?.Update(AdornedElement);
                InvalidateArrange();
            }

            protected override int VisualChildrenCount => 1;

            protected override Visual GetVisualChild(int index) => m_picture;

            protected override Size MeasureOverride(Size constraint)
            {
                m_picture.Measure(constraint);
                return m_picture.DesiredSize;
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                m_picture.Arrange(new Rect(m_picture.DesiredSize));
                return finalSize;
            }

            public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
            {
                var result = new GeneralTransformGroup();
                result.Children.Add(base.GetDesiredTransform(transform));
                double x = double.IsNaN(m_offset.X) ? 0 : m_offset.X;
                double y = double.IsNaN(m_offset.Y) ? 0 : m_offset.Y;
                result.Children.Add(new TranslateTransform(m_origin.X + x, m_origin.Y + y));
                return result;
            }
        }
    }
}
