/*
 * A draggable marker for one point in a strip's list of control points, placed by its index on the
 * parent ControlPointsControl canvas. A left press captures the mouse on the parent and hooks the
 * parent's move and button-up events, so the drag keeps updating even when the cursor leaves the
 * small marker. Button-up unhooks those events and releases the capture. Each move clamps the
 * cursor to the view model's size, lets the view model adjust the point, then moves the marker and
 * reports the new point. A right click opens a menu to insert, delete or reset points.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ELM.View.Utils;

namespace ELM.View.Stage;

public partial class ControlPointControl : Canvas
{
    /// <summary>
    /// Position of this marker in the parent's list, used for every view model call, so it must
    /// stay equal to the point's index in ViewModel.Points.
    /// </summary>
    private readonly int m_index;
    private readonly ControlPointsControl m_parent;

    public ControlPointControl(int index, ControlPointsControl parent)
    {
        InitializeComponent();
        m_index = index;
        m_parent = parent;
    }

    /// <summary>
    /// Positions the marker on the parent canvas; the view model's point coordinates are used
    /// directly as canvas coordinates.
    /// </summary>
    public void setPos(double x, double y)
    {
        SetValue(Canvas.LeftProperty, x);
        SetValue(Canvas.TopProperty, y);
    }

    /// <summary>
    /// setIsFirst and setIsLast both write the same Stroke, so whichever call comes last decides
    /// the border colour.
    /// </summary>
    public void setIsFirst(bool isFirst)
    {
        dot.Stroke = FindResource(isFirst ? "stripFirstPointForeground" : "stripControlPointBorder") as Brush;
    }

    public void setIsLast(bool isLast)
    {
        // With isLast false this resets the dot to the ordinary control-point border.
        dot.Stroke = FindResource(isLast ? "stripLastPointForeground" : "stripControlPointBorder") as Brush;
    }

    /// <summary>
    /// The scale is applied to the marker's transform only; its canvas position is left unchanged.
    /// </summary>
    public void setScale(double scale)
    {
        scaleTransform.ScaleX = scaleTransform.ScaleY = scale;
    }

#region Mouse/Window

    /// <summary>
    /// The hover ellipse is shown only while the cursor is over the marker.
    /// </summary>
    protected override void OnMouseEnter(MouseEventArgs e)
    {
        ellipse.Visibility = Visibility.Visible;
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        ellipse.Visibility = Visibility.Collapsed;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        handleMouseLeftButtonDown(this, e);
    }

    private void M_parent_MouseLeftButtonUp(object sender, MouseButtonEventArgs a)
    {
        handleMouseUp(this, a);
    }

    private void ControlPointControl_MouseMove(object sender, MouseEventArgs a)
    {
        handleMouseMove(this, a);
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        showContextMenu(this);
        e.Handled = true;
    }

    /// <summary>
    /// Clamps each axis on its own; for example, a point (120, -5) in Rect(0, 0, 99, 49) becomes
    /// (99, 0).
    /// </summary>
    private static void restrainPointToRect(ref Point a, Rect b)
    {
        if (a.X < b.Left)
        {
            a.X = b.Left;
        }

        if (a.X > b.Right)
        {
            a.X = b.Right;
        }

        if (a.Y < b.Top)
        {
            a.Y = b.Top;
        }

        if (a.Y > b.Bottom)
        {
            a.Y = b.Bottom;
        }
    }

    private void handleMouseLeftButtonDown(object sender, MouseEventArgs a)
    {
        m_parent.MouseMove += ControlPointControl_MouseMove;
        m_parent.MouseLeftButtonUp += M_parent_MouseLeftButtonUp;
        // Capturing on the parent rather than on this marker keeps the parent's MouseMove and
        // MouseLeftButtonUp arriving, and both handlers are hooked there.
        Mouse.Capture(m_parent);
        a.Handled = true;

        // Shows the tooltip at once with the point's stored coordinates, before any movement
        // happens.
        Point localCP = Mouse.GetPosition(m_parent.StripsCanvas);
        Point vmCP = m_parent.getPointAtIndex(m_index);
        showToolTip(vmCP.X, vmCP.Y, localCP, m_parent.ViewModel.ZoomLevel);
    }
    
    private void handleMouseMove(object sender, MouseEventArgs a)
    {
        // System.Windows.Point is a struct, so vmCP is a copy; changing it below does not change
        // the list and is only passed to onPointDragged.
        var vmCP = m_parent.getPointAtIndex(m_index);
        var localCP = Mouse.GetPosition(m_parent.StripsCanvas);
        // The allowed area runs from 0 to MaxWidth - 1 and from 0 to MaxHeight - 1; for example,
        // MaxWidth 100 clamps X to 0..99.
        var modelR = new Rect(0, 0, m_parent.ViewModel.MaxWidth - 1, m_parent.ViewModel.MaxHeight - 1);
        restrainPointToRect(ref localCP, modelR);

        double px = localCP.X;
        double py = localCP.Y;
        // The view model gets the clamped cursor position and may rewrite px and py by reference
        // before they are applied.
        m_parent.ViewModel.onPointDragging(m_index, localCP.X, localCP.Y, ref px, ref py);

        bool changed = false;
        // An axis counts as moved only when it differs from the stored value by more than 0.001,
        // so a tiny jitter neither moves the marker nor notifies the view model.
        if (Math.Abs(px - vmCP.X) > 0.001)
        {
            SetValue(Canvas.LeftProperty, px);
            vmCP.X = px;
            changed = true;
        }

        if (Math.Abs(py - vmCP.Y) > 0.001)
        {
            SetValue(Canvas.TopProperty, py);
            vmCP.Y = py;
            changed = true;
        }

        if (changed)
        {
            m_parent.ViewModel.onPointDragged(m_index, vmCP);
            showToolTip(vmCP.X, vmCP.Y, localCP, m_parent.ViewModel.ZoomLevel);
        }

        a.Handled = true;
    }

    /// <summary>
    /// Undoes everything the left press set up, so a later press does not stack a second pair of
    /// handlers.
    /// </summary>
    private void handleMouseUp(object sender, MouseEventArgs a)
    {
        hideToolTip();
        m_parent.MouseMove -= ControlPointControl_MouseMove;
        m_parent.MouseLeftButtonUp -= M_parent_MouseLeftButtonUp;
        Mouse.Capture(null);
    }

    /// <summary>
    /// Any exception from building or placing the tooltip is swallowed, so the tooltip can fail
    /// without interrupting the drag.
    /// </summary>
    private void showToolTip(double x, double y, Point localCP, double zoom)
    {
        try
        {
            // Math.Round uses banker's rounding, so (119.6, 45.5) shows as "120W x 46H" and (12.5,
            // 3.5) as "12W x 4H".
            var text = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}W x {1}H", Math.Round(x), Math.Round(y));
            // The tooltip is created and opened only on the first call of a drag; later calls only
            // move it and change its text.
            if (!(ToolTip is ToolTip toolTip))
            {
                toolTip = new ToolTip();
                toolTip.PlacementTarget = m_parent.StripsCanvas;
                toolTip.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
                ToolTip = toolTip;
                toolTip.IsOpen = true;
            }

            // The cursor size is divided by the zoom so the tooltip sits about one cursor-width
            // away from the cursor at any zoom; at zoom 2 a 32-unit cursor gives a 16-unit offset.
            toolTip.HorizontalOffset = localCP.X + SystemParameters.CursorWidth / zoom;
            toolTip.VerticalOffset = localCP.Y - SystemParameters.CursorHeight / zoom;
            toolTip.Content = text;
        }
        catch
        {
            // ignored
        }
    }

    private void hideToolTip()
    {
        try
        {
            if (ToolTip is ToolTip toolTip)
            {
                toolTip.IsOpen = false;
            }

            ToolTip = null;
        }
        catch
        {
            // ignored
        }
    }

#endregion
#region Menu

    /// <summary>
    /// The menu is rebuilt on every right click, so the enabled state of Delete and the presence of
    /// Reset always reflect the current point count and index.
    /// </summary>
    private void showContextMenu(FrameworkElement a)
    {
        var cm = new ContextMenu();

        var mi = new MenuItem();
        mi.Header = Localizer.T("StripView_ContextMenu_InsertPointBefore", "Insert Point Before");
        mi.Click += delegate
        {
            m_parent.ViewModel.insertPointBefore(m_index);
        };
        cm.Items.Add(mi);

        mi = new MenuItem();
        mi.Header = Localizer.T("StripView_ContextMenu_InsertPointAfter", "Insert Point After");
        mi.Click += delegate
        {
            m_parent.ViewModel.insertPointAfter(m_index);
        };
        cm.Items.Add(mi);

        mi = new MenuItem();
        mi.Header = Localizer.T("StripView_ContextMenu_DeletePoint", "Delete Point");
        // Delete is available only while more than two points exist, so this menu never takes a
        // strip below two points.
        mi.IsEnabled = m_parent.ViewModel.Points.Count > 2;
        mi.Click += delegate
        {
            m_parent.ViewModel.deletePoint(m_index);
        };
        cm.Items.Add(mi);

        // Reset is offered only on the first point's menu.
        if (m_index == 0)
        {
            cm.Items.Add(new Separator());
            mi = new MenuItem();
            mi.Header = Localizer.T("StripView_Reset_TT", "Reset");
            mi.Click += delegate
            {
                m_parent.ViewModel.resetControlPoints();
            };
            cm.Items.Add(mi);
        }

        cm.PlacementTarget = a;
        cm.IsOpen = true;
    }

#endregion
}
