/*
 * Keeps one ControlPointControl child for each point of the StripViewModel set as DataContext and
 * updates them whenever that view model raises PointsChanged. Building waits until the control is
 * visible, has a view model, and that view model shows control points. It then happens once per
 * instance: the enclosing canvas named m_stripsCanvas is found, the scale is applied and the
 * markers are created. Markers stay in the same order in m_controlPoints and in Children, and each
 * marker's index is its position at creation, so points are added and removed only at the end.
 */
using System.Windows;
using System.Windows.Controls;
using ELM.View.Utils;
using ELM.ViewModel.Stage;

namespace ELM.View.Stage;

public partial class ControlPointsControl : Canvas
{
    /// <summary>
    /// Set once the first build has run; it is never cleared, so later visibility or DataContext
    /// changes do not repeat the first build.
    /// </summary>
    private bool m_isInitialized;
    private double m_scale = 1.0;
    private List<ControlPointControl> m_controlPoints = [];

    public ControlPointsControl()
    {
        InitializeComponent();
        DataContextChanged += StripView_DataContextChanged;
        IsVisibleChanged += ControlPointsControl_IsVisibleChanged;
    }

    private void ControlPointsControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
    {
        lazyLoad();
    }

    private void lazyLoad()
    {
        if (IsVisible)
        {
            // If control points are hidden when the control becomes visible, nothing is built
            // until a later visibility or DataContext change finds them shown.
            if (ViewModel != null && ViewModel.IsControlPointsVisible && !m_isInitialized)
            {
                m_isInitialized = true;
                // The enclosing canvas is what markers use for cursor positions and tooltip
                // placement during a drag.
                StripsCanvas = ViewUtils.GetParent(this, p => (p as Canvas)?.Name == "m_stripsCanvas") as Canvas;
                setScale(ViewModel.ControlPointsScale);
                // Runs the same update as a PointsChanged event, which creates every marker the
                // first time.
                NewViewModel_PointsChanged(this, null!);
            }
        }
    }

    public Canvas StripsCanvas { get; private set; }

    /// <summary>
    /// Events are moved from the old view model to the new one, so only the current view model can
    /// update the markers.
    /// </summary>
    private void StripView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs a)
    {
        if (a.OldValue is StripViewModel oldViewModel)
        {
            oldViewModel.PointsChanged -= NewViewModel_PointsChanged;
            oldViewModel.ZoomLevelUpdated -= NewViewModel_ZoomLevelUpdated;
            oldViewModel.LoopChanged -= NewViewModel_LoopChanged;
        }

        if (a.NewValue is StripViewModel newViewModel)
        {
            newViewModel.PointsChanged += NewViewModel_PointsChanged;
            newViewModel.ZoomLevelUpdated += NewViewModel_ZoomLevelUpdated;
            newViewModel.LoopChanged += NewViewModel_LoopChanged;
            lazyLoad();
        }
    }

    private void NewViewModel_LoopChanged(object sender, bool a)
    {
        updateLastPoint();
    }

    private void NewViewModel_ZoomLevelUpdated(object sender, double a)
    {
        setScale(ViewModel.ControlPointsScale);
    }

    public Point getPointAtIndex(int index)
    {
        return ViewModel.Points[index];
    }
    
    /// <summary>
    /// The scale is stored even before any marker exists, so markers created later get it in
    /// newControlPoint.
    /// </summary>
    private void setScale(double scale)
    {
        if (scale == m_scale)
        {
            return;
        }
        m_scale = scale;
        
        foreach (var cp in m_controlPoints)
        {
            cp.setScale(scale);
        }
    }

    /// <summary>
    /// oldCount holds the number of model points and newCount the number of existing markers. Extra
    /// markers are removed from the end, existing ones are moved, and missing ones are appended.
    /// For example, with 3 markers, 5 points and Loop on, the third marker loses its last-point
    /// border, two markers are added, and updateLastPoint marks the fifth.
    /// </summary>
    private void NewViewModel_PointsChanged(object sender, EventArgs a)
    {
        var viewModel = ViewModel;
        List<Point> modelPoints = ViewModel.Points;
        var oldCount = modelPoints.Count;
        var newCount = m_controlPoints.Count;
        // True only when markers are being created for the first time, which is the one case that
        // marks the first point.
        bool oldEmpty = oldCount > 0 && m_controlPoints.Count == 0;
        // True when the point count differs from the marker count while the strip loops.
        bool loopChanged = oldCount != newCount && viewModel.Loop;

        if (loopChanged)
        {
            // When markers will be appended, the current last marker is no longer last and is
            // reset before new ones are added.
            if (oldCount > newCount && newCount > 1)
            {
                m_controlPoints.Last().setIsLast(false);
            }
        }

        //
        // Remove
        //
        if (oldCount < newCount)
        {
            // Removing from the end of both collections at the same positions keeps every
            // remaining marker's index matching its point.
            var nbToRemove = newCount - oldCount;
            m_controlPoints.RemoveRange(oldCount, nbToRemove);
            Children.RemoveRange(oldCount, nbToRemove);
        }

        //
        // Update/Add
        //
        for (var i = 0; i < oldCount; i++)
        {
            var vmcp = modelPoints[i];
            if (i < newCount)
            {
                m_controlPoints[i].setPos(vmcp.X, vmcp.Y);
            }
            else
            {
                newControlPoint(vmcp.X, vmcp.Y);
            }
        }

        // First() is safe here because oldEmpty requires at least one model point, and every point
        // got a marker above.
        if (oldEmpty)
        {
            m_controlPoints.First().setIsFirst(true);
        }

        if (loopChanged)
        {
            updateLastPoint();
        }
    }

    private void updateLastPoint()
    {
        if (!m_controlPoints.Any())
        {
            return;
        }
        // A loop marker needs more than two points; with two or fewer the last point gets the
        // ordinary border.
        m_controlPoints.Last().setIsLast(ViewModel.Loop && m_controlPoints.Count > 2);
    }

    private void newControlPoint(double x, double y)
    {
        // The new marker's index is the current count, which is the index of the point it shows.
        var cp = new ControlPointControl(m_controlPoints.Count, this);
        cp.setPos(x, y);
        cp.setScale(m_scale);
        Children.Add(cp);
        m_controlPoints.Add(cp);
    }

    public StripViewModel? ViewModel => DataContext as StripViewModel;
}
