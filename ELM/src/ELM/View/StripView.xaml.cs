/*
 * Canvas that draws one LED strip bound to a StripViewModel. Clicking the path selects the strip.
 * Hovering near an LED point shows its index and DMX address in a tooltip and highlights that LED.
 * A first-LED overlay follows the view model's visibility flag. When the DataContext changes, the
 * flag subscription moves from the old view model to the new one, and the overlay is synced once
 * right away.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ELM.Model;

namespace ELM.View
{
    /// <summary>
    /// Interaction logic for StripView.xaml
    /// </summary>
    public partial class StripView : Canvas
    {
        public StripView()
        {
            InitializeComponent();
            path.MouseLeftButtonDown += path_MouseLeftButtonDown;
            DataContextChanged += StripView_DataContextChanged;
        }

        private void StripView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            if (a.OldValue is ViewModel.Stage.StripViewModel oldViewModel)
            {
                oldViewModel.IsFirstLEDVisibleChanged -= NewViewModel_IsFirstLEDVisibleChanged;
            }
            if (a.NewValue is ViewModel.Stage.StripViewModel newViewModel)
            {
                // Called directly to match the current flag before subscribing; the handler reads
                // the view model from DataContext, so null arguments are fine.
                NewViewModel_IsFirstLEDVisibleChanged(null, null);
                newViewModel.IsFirstLEDVisibleChanged += NewViewModel_IsFirstLEDVisibleChanged;
            }
        }

        // Keeps the FirstLEDControl overlay in sync with the bound
        // StripViewModel.IsFirstLEDVisible. The overlay is created lazily
        // on first show and reused on subsequent shows.
        private void NewViewModel_IsFirstLEDVisibleChanged(object? sender, EventArgs a)
        {
            var show = this.ViewModel?.IsFirstLEDVisible ?? false;
            if (show)
            {
                if (m_firstLEDControl == null)
                {
                    m_firstLEDControl = new Stage.FirstLEDControl
                    {
                        DataContext = this.ViewModel
                    };
                    // Inserted directly after the path, so it draws above the path and below any
                    // later children.
                    Children.Insert(Children.IndexOf(path) + 1, m_firstLEDControl);
                }
                else
                {
                    // DataContext is reassigned because the reused overlay may still point at a
                    // previous view model.
                    m_firstLEDControl.DataContext = this.ViewModel;
                    m_firstLEDControl.Visibility = Visibility.Visible;
                }
            }
            else if (m_firstLEDControl != null)
            {
                m_firstLEDControl.DataContext = this.ViewModel;
                m_firstLEDControl.Visibility = Visibility.Collapsed;
            }
        }


        protected override void OnMouseLeave(MouseEventArgs e)
        {
            hideToolTip();
            base.OnMouseLeave(e);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            bool showTip = false;
            // Hover hit-testing happens only when the strip is editable and its path is not
            // highlighted.
            if (ViewModel!.IsEditable && !ViewModel.HighlightPath)
            {
                var point = e.GetPosition(this);
                var points = ViewModel.Model.Geometry.PointsOnPath;

                // Five screen pixels in canvas units: at zoom 2, a point matches within 2.5 units
                // on each axis.
                double tolerance = 5 / ViewModel.ZoomLevel;
                for (int i = 0; i < points.Length; i++)
                {
                    if (Math.Abs(points[i].X - point.X) < tolerance &&
                        Math.Abs(points[i].Y - point.Y) < tolerance)
                    {
                        // Only runs once the cursor is within tolerance
                        // of a specific point.
                        ViewModel.Model.getDMXAddressesAndPoints(out var addresses, out _);
                        // When there are fewer addresses than points, a point with no address
                        // shows no tooltip.
                        if (i >= addresses.Length)
                        {
                            break;
                        }
                        var addr = addresses[i];
                        showTip = true;
                        showToolTip(i, addr);
                        break;
                    }
                }
            }

            // Hides only if a tooltip is currently attached, so ordinary moves away from points
            // don't repeat the cleanup.
            if (!showTip && path.ToolTip != null)
            {
                hideToolTip();
            }
        }

        private void showToolTip(int i, DMXAddress address)
        {
            try
            {
                // {0} is a 1-based display index (i+1), not a DMX value.
                var addr = string.Format(CultureInfo.CurrentCulture, awe.jlw(19254),
                                          i + 1, ViewModel!.formatDMXAddress(true, address.Universe, address.Address));
                // The tooltip is created once per hover and then only has its content updated as
                // the cursor moves between points.
                if (path.ToolTip == null)
                {
                    m_toolTip = new ToolTip();
                    m_toolTip.Content = addr;
                    path.ToolTip = m_toolTip;
                    m_toolTip.IsOpen = true;
                }
                m_toolTip!.Content = addr;
                ViewModel!.highlightLEDInTestingMode(address);
            }
            catch { }
        }
        private void hideToolTip()
        {
            try
            {
                if (m_toolTip != null)
                {
                    m_toolTip.IsOpen = false;
                }
                path.ToolTip = null;
                m_toolTip = null;
                // Passing null clears the testing-mode highlight set in showToolTip.
                ViewModel!.highlightLEDInTestingMode(null);
            }
            catch { }
        }

        private void path_MouseLeftButtonDown(object sender, MouseButtonEventArgs a)
        {
            ViewModel!.select(false);
            // Marked handled so the click does not route further up to parent elements.
            a.Handled = true;
        }

        /// <summary>
        /// Null whenever the DataContext is not a StripViewModel.
        /// </summary>
        private ViewModel.Stage.StripViewModel? ViewModel { get { return DataContext as ViewModel.Stage.StripViewModel; } }


        // Tooltip shown while the cursor is over an LED point.
        private ToolTip? m_toolTip;
        private Stage.FirstLEDControl? m_firstLEDControl;
    }
}
