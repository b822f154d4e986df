/*
 * Code-behind for a user control that switches its view model's chart on or off as the control is
 * shown or hidden, and makes a right-click in a data grid select the row under the pointer before
 * anything else handles the click.
 */
using ELM.ViewModel.Sentry;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ELM.View.Sentry
{
    /// <summary>
    /// Interaction logic for DeviceDetailControl.xaml
    /// </summary>
    public partial class DeviceDetailControl : UserControl
    {
        public DeviceDetailControl()
        {
            InitializeComponent();
            
            IsVisibleChanged += onIsVisibleChanged;
        }

        private void onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            // Does nothing when the DataContext is some other type or has no chart.
            if (DataContext is DeviceDetailViewModel viewModel)
            {
                if (viewModel.Chart != null)
                {
                    viewModel.Chart.SetActive(IsVisible);
                }
            }
        }

        private void sensorsGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs a)
        {
            // OriginalSource is usually an inner element such as a cell's text, so the handler
            // walks up from there to find the row that owns it.
            var row = findAncestor<DataGridRow>(a.OriginalSource as DependencyObject);

            if (row != null)
            {
                row.IsSelected = true;
            }
        }

        /// <summary>
        /// Returns the element itself when it is already a T, and null when neither it nor any
        /// visual ancestor is one.
        /// </summary>
        private static T findAncestor<T>(DependencyObject from) where T : DependencyObject
        {
            while (from != null && !(from is T))
            {
                from = VisualTreeHelper.GetParent(from);
            }
        
            return from as T;
        }
    }
}
