using ELM.Command;
using ELM.Command.Stage;
using ELM.Model;
using ELM.Model.EventHandling;
using ELM.Model.Output;
using static ELM.View.Stage.NewStripDialog;
using ELM.ViewModel;
using ELM.ViewModel.Stage;
using ELM.View.Stage.NoteOverlay;
using ELM.View.Utils;
using ShaderEffectRGBFilter;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Xml.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using HelixToolkit.Wpf;
using System.Runtime.CompilerServices;
using ELM.ViewModel.Media;

namespace ELM.View.Stage
{
    public partial class StageView : UserControl
    {
        /// <summary>
        /// Screen-pixel padding around the stage inside the scroll viewer. isPointOutOfView,
        /// makeSurePointIsVisible, computeScaleFull and setScale all add or subtract it when they
        /// convert between scroll offsets and stage coordinates, so changing it shifts every one of
        /// those conversions at once.
        /// </summary>
        public double StageContainerMargin = 50;

        /// <summary>
        /// Raised by the ZoomValue setter after the new scale has been applied, with this view as
        /// the argument, so listeners can read the new ZoomValue.
        /// </summary>
        public delegate void ZoomValueChangedHandler(StageView view);

        public event ZoomValueChangedHandler ZoomValueChanged;

        /// <summary>
        /// Scroll offsets exposed as dependency properties so makeSurePointIsVisible can animate
        /// them with BeginAnimation. The change callbacks push a new value into the ScrollViewer,
        /// and ScrollViewer_ScrollChanged writes the viewer's real offsets back.
        /// </summary>
        public static readonly DependencyProperty HorizontalScrollOffsetProperty = DependencyProperty.Register(nameof(HorizontalScrollOffset), typeof(double), typeof(StageView), new FrameworkPropertyMetadata((double)0, OnHorizontalScrollOffsetChanged));
        public static readonly DependencyProperty VerticalScrollOffsetProperty = DependencyProperty.Register(nameof(VerticalScrollOffset), typeof(double), typeof(StageView), new FrameworkPropertyMetadata((double)0, OnVerticalScrollOffsetChanged));

        /// <summary>
        /// The single open overlap-detection window, or null. The button focuses it rather than
        /// opening a second one, and its Closed handler resets this field so the next click creates
        /// a fresh window.
        /// </summary>
        DetectOverlappingStripsWindow m_detectOverlappingStripsWindow;
        /// <summary>
        /// Strip the deferred action scrolls the DataGrid to; selectStrips sets it and
        /// scrollStripListIntoView reads it 100 ms later.
        /// </summary>
        StripViewModel m_stripViewToScrollIntoView;
        /// <summary>
        /// Exists only while the view is visible: StageView_IsVisibleChanged creates it when shown
        /// and disposes it when hidden, so selections made while hidden never schedule a list
        /// scroll.
        /// </summary>
        SnappyFiltering.DeferredAction m_deferredStripListScrollIntoViewAction;
        /// <summary>
        /// Cached group transform centre in stage coordinates. An X of double.MinValue marks it
        /// invalid, which makes updateTransformCenter recompute it from the selection bounds; a
        /// rotate drag keeps it fixed for the whole gesture.
        /// </summary>
        Point m_lastTransformCenter;
        /// <summary>
        /// True while updateManipulationWidgets writes the selection bounds into the X, Y, width
        /// and height boxes, so SelectionPositionBox_ValueChanged ignores those writes instead of
        /// repositioning the strips.
        /// </summary>
        bool m_isUpdatingSelectionPositionInfo;
        /// <summary>
        /// Set once addStripBtn_Click has turned on ArtNet partial frames, so that switch and its
        /// message happen at most once per view instance.
        /// </summary>
        bool turnedOnArtNetOptimize;

        /// <summary>
        /// Offset from the press point to the selection's top-left corner when moving, or to its
        /// bottom-right corner when resizing. MouseMove subtracts it so the grabbed spot stays
        /// under the cursor instead of the corner jumping to the pointer.
        /// </summary>
        Point m_actionDeltaPosFromSelectionCorner;
        /// <summary>
        /// Set by a plain left press on the stage while no scrollbar is shown. MouseMove turns it
        /// into a rubber-band selection only after the pointer has moved far enough, and button-up
        /// clears it, so a simple click draws no rectangle.
        /// </summary>
        bool m_waitingToStartScroll;
        /// <summary>
        /// m_isScrolling marks any gesture in progress; the flags below choose which branch of
        /// containerGridScrollViewer_MouseMove runs. containerGrid_MouseLeftButtonUp clears all of
        /// them together.
        /// </summary>
        bool m_isScrolling;
        bool m_isScrollingTestingRect;
        bool m_isMovingStrips;
        bool m_isResizingStrips;
        bool m_isRotatingStrips;
        /// <summary>
        /// Geometry command created when a move, resize or rotate drag begins, before any strip
        /// changes, and executed on button-up, so the whole drag becomes a single command.
        /// </summary>
        EditStripsGeometryCommand m_scrollingCommand;
        /// <summary>
        /// Element the drag distance is measured against: containerGrid for strip gestures and the
        /// rubber band, scrollViewer for panning and the testing rectangle drag, since panning
        /// moves containerGrid itself under the pointer.
        /// </summary>
        FrameworkElement m_scrollRelativeElement;
        Point m_scrollStartPosition;
        /// <summary>
        /// Scroll offsets at the start of a pan; MouseMove sets the new offsets from these minus
        /// the drag distance rather than adding up increments.
        /// </summary>
        double m_scrollStartHScrollPos;
        double m_scrollStartVScrollPos;
        /// <summary>
        /// Testing rectangle position when its drag began; MouseMove adds the zoom-corrected drag
        /// distance to these values.
        /// </summary>
        int m_testingRectStartX;
        int m_testingRectStartY;
        /// <summary>
        /// Set between beginBulkUpdateSelection and endBulkUpdateSelection.
        /// stripList_SelectionChanged returns at once while it is set, so the DataGrid events fired
        /// by this view's own selection changes do not re-enter the selection logic.
        /// </summary>
        bool m_isBulkUpdatingSelection;
        /// <summary>
        /// Set while updateRotationBox or updateSelectionInfo write into controls, so
        /// rotationBox_ValueChanged does not treat the refresh as a user rotation.
        /// </summary>
        bool m_isUpdatingSelection;
        /// <summary>
        /// Set while the access box pushes its choice into the view model, so
        /// Model_IsLockedOrHiddenChanged does not write the index back in the middle of that
        /// change.
        /// </summary>
        bool m_isUpdatingStageAccess;
        /// <summary>
        /// Set by FixturesCountChanged and consumed on the next UI timer tick, so a burst of count
        /// changes costs one updateSelectionInfo call.
        /// </summary>
        bool m_needToUpdateFixtureCount;
        IMainView m_mainView;
        /// <summary>
        /// Strips that stay selected throughout a rubber-band drag: the selection as it was at the
        /// start when Control was held, or empty otherwise. Each MouseMove starts from this list
        /// and adds the strips the rectangle covers.
        /// </summary>
        List<StripViewModel> m_baseSelectedStrips = new List<StripViewModel>();

        /// <summary>
        /// Wires control events in code. The DataGrid gets two PreviewKeyDown handlers, one for
        /// Ctrl+C and one for Ctrl+arrow nudging, and invalidating the transform centre at the end
        /// makes the first rotation or flip compute it from the selection.
        /// </summary>
        public StageView()
        {
            InitializeComponent();
            
            // Extended full-row selection allows Ctrl and Shift multi-selection;
            // stripList_SelectionChanged translates each grid change into the strips' IsEditable
            // flags, which the rest of the view reads as the selection.
            stripList.SelectionMode = DataGridSelectionMode.Extended;
            stripList.SelectionUnit = DataGridSelectionUnit.FullRow;
            stripList.SelectionChanged += new SelectionChangedEventHandler(stripList_SelectionChanged);
            stripList.EnableColumnVirtualization = true;
            stripList.EnableRowVirtualization = true;
            stripList.CopyingRowClipboardContent += new EventHandler<DataGridRowClipboardEventArgs>(stripList_CopyingRowClipboardContent);
            stripList.PreviewKeyDown += new KeyEventHandler(StripList_PreviewKeyDown);
            stripList.MouseDoubleClick += new MouseButtonEventHandler(StripList_MouseDoubleClick);
            stripList.PreviewMouseRightButtonUp += new MouseButtonEventHandler(StripList_PreviewMouseRightButtonUp);

            // These preview handlers start their gesture and mark the event handled, so the press
            // never reaches containerGrid_MouseLeftButtonDown and its rubber-band or pan logic.
            resizeWidget.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(resizeWidget_PreviewMouseLeftButtonDown);
            moveWidget.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(MoveWidget_PreviewMouseLeftButtonDown);
            rotateWidget.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(RotateWidget_PreviewMouseLeftButtonDown);
            // This preview handler acts only on presses in the margin outside containerGrid;
            // presses inside it arrive through containerGrid_MouseLeftButtonDown instead.
            scrollViewer.PreviewMouseLeftButtonDown += StageView_PreviewMouseLeftButtonDown;
            scrollViewer.PreviewMouseWheel += new MouseWheelEventHandler(ScrollViewer_MouseWheel);
            scrollViewer.ScrollChanged += new ScrollChangedEventHandler(ScrollViewer_ScrollChanged);

            // Ctrl+arrow nudging is attached to both the canvas scroll viewer and the strip list,
            // so it works whichever of them has keyboard focus; onKeyDown covers focus elsewhere.
            scrollViewer.PreviewKeyDown += HandleStripsMove_KeyDown;
            stripList.PreviewKeyDown += HandleStripsMove_KeyDown;

            containerGrid.MouseLeftButtonDown += new MouseButtonEventHandler(containerGrid_MouseLeftButtonDown);
            // Moves are read on the scroll viewer, where mouse events from containerGrid bubble
            // up, so panning and auto-scroll keep working while the pointer is over the margin.
            scrollViewer.MouseMove += new MouseEventHandler(containerGridScrollViewer_MouseMove);
            containerGrid.MouseLeftButtonUp += new MouseButtonEventHandler(containerGrid_MouseLeftButtonUp);
            // Releasing the right button ends a gesture exactly like the left one, through the
            // same handler.
            containerGrid.MouseRightButtonUp += new MouseButtonEventHandler(containerGrid_MouseRightButtonUp);
            containerGrid.MouseRightButtonDown += containerGrid_MouseRightButtonDown;

            // A press on the testing rectangle may arm its drag before falling through to the
            // usual stage press logic.
            testingRect.MouseLeftButtonDown += new MouseButtonEventHandler(testingRect_MouseLeftButtonDown);

            locateLEDBtn.Click += new RoutedEventHandler(LocateLEDButton_Click);
            detectConflictsBtn.Click += new RoutedEventHandler(DetectConflictsBtn_Click);

            addStripInstructionBtn.Click += new RoutedEventHandler(addStripBtn_Click);
            addStripBtn.Click += new RoutedEventHandler(addStripBtn_Click);
            editDMXStripBtn.Click += new RoutedEventHandler(editDMXStripBtn_Click);

            offsetUpBtn.Click += new RoutedEventHandler(offsetUpBtn_Click);
            offsetDownBtn.Click += new RoutedEventHandler(offsetDownBtn_Click);
            offsetLeftBtn.Click += new RoutedEventHandler(offsetLeftBtn_Click);
            offsetRightBtn.Click += new RoutedEventHandler(offsetRightBtn_Click);
            offsetPreciseBtn.Click += new RoutedEventHandler(offsetPreciseBtn_Click);

            selectionXBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(SelectionPositionBox_ValueChanged);
            selectionYBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(SelectionPositionBox_ValueChanged);
            selectionWidthBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(SelectionPositionBox_ValueChanged);
            selectionHeightBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(SelectionPositionBox_ValueChanged);
            flipHorizontalBtn.Click += new RoutedEventHandler(flipHorizontalBtn_Click);
            flipVerticalBtn.Click += new RoutedEventHandler(flipVerticalBtn_Click);

            // Hooks the six align buttons, the two distribute buttons and their menu items.
            wireAlignActions();

            duplicateStripBtn.Click += new RoutedEventHandler(duplicateStripBtn_Click);

            rotationBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(rotationBox_ValueChanged);

            editBackgroundBtn.Click += new RoutedEventHandler(editBackgroundBtn_Click);
            clearBackgroundBtn.Click += new RoutedEventHandler(clearBackgroundBtn_Click);

            previewBtn.Click += new RoutedEventHandler(previewBtn_Click);

            undoBtn.Click += new RoutedEventHandler(undoBtn_Click);
            redoBtn.Click += new RoutedEventHandler(redoBtn_Click);

            stripFilterBox.FilterChanged += new FilterBox.FilterChangedHandler(stripFilterBox_FilterChanged);

            // The view attaches to the view model's events when the DataContext is set and
            // detaches when it is replaced.
            DataContextChanged += StageView_DataContextChanged;
            IsVisibleChanged += StageView_IsVisibleChanged;
            configTabControl.SelectionChanged += new SelectionChangedEventHandler(ConfigTabControl_SelectionChanged);

            invalidateTransformCenter();
        }

        /// <summary>
        /// The main window hands on keys pressed while the focus is outside this view, so the
        /// selected strips still move; inside, the view's own handlers already see them.
        /// </summary>
        public void onKeyDown(KeyEventArgs e)
        {
            if (!IsKeyboardFocusWithin)
            {
                HandleStripsMove_KeyDown(this, e);
            }
        }

        void HandleStripsMove_KeyDown(object sender, KeyEventArgs a) 
        {
            // With no selection there is nothing to nudge, and the key is left unhandled for other
            // handlers.
            if (!getSelectedStrips().Any()) return;

            // Only Ctrl+arrow is consumed. Each press moves the selection by one unit, which
            // offsetSelectedStrips turns into a grid step or two screen pixels at the current
            // zoom.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                switch (a.Key) 
                {
                    case Key.Up:
                        offsetSelectedStrips(0, -1);
                        a.Handled = true;
                        return;
                    case Key.Down:
                        offsetSelectedStrips(0, +1);
                        a.Handled = true;
                        return;
                    case Key.Left:
                        offsetSelectedStrips(-1, 0);
                        a.Handled = true;
                        return;
                    case Key.Right:
                        offsetSelectedStrips(+1, 0);
                        a.Handled = true;
                        return;
                }
        }

        public double VerticalScrollOffset 
        {
            get { return (double)GetValue(VerticalScrollOffsetProperty); }
            set { SetValue(VerticalScrollOffsetProperty, value); }
        }

        /// <summary>
        /// Comparing with the viewer's current offset breaks the loop in which
        /// ScrollToVerticalOffset raises ScrollChanged and ScrollViewer_ScrollChanged writes the
        /// same value back into this property.
        /// </summary>
        static void OnVerticalScrollOffsetChanged(DependencyObject a, DependencyPropertyChangedEventArgs b) 
        {
            var view = a as StageView;
            if (view?.scrollViewer.VerticalOffset != (double)b.NewValue) view.scrollViewer.ScrollToVerticalOffset((double)b.NewValue);
        }

        public double HorizontalScrollOffset 
        {
            get { return (double)GetValue(HorizontalScrollOffsetProperty); }
            set { SetValue(HorizontalScrollOffsetProperty, value); }
        }

        static void OnHorizontalScrollOffsetChanged(DependencyObject a, DependencyPropertyChangedEventArgs b) 
        {
            var view = a as StageView;
            if (view?.scrollViewer.HorizontalOffset != (double)b.NewValue) view.scrollViewer.ScrollToHorizontalOffset((double)b.NewValue);
        }

        /// <summary>
        /// ScrollChanged bubbles, so events from any other ScrollViewer inside this one are
        /// ignored; only the stage viewer's offsets are mirrored into the dependency properties.
        /// </summary>
        void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs a) 
        {
            if (a.OriginalSource != scrollViewer) return;
            SetValue(HorizontalScrollOffsetProperty, a.HorizontalOffset);
            SetValue(VerticalScrollOffsetProperty, a.VerticalOffset);
        }

        void DetectConflictsBtn_Click(object sender, RoutedEventArgs a) 
        {
            // Only one overlap window at a time: a second click brings the existing one to the
            // front.
            if (m_detectOverlappingStripsWindow != null)
            {
                ViewConstants.makeSureWindowIsFocused(m_detectOverlappingStripsWindow);
                return;
            }

            m_detectOverlappingStripsWindow = new DetectOverlappingStripsWindow(ViewModel);
            m_detectOverlappingStripsWindow.Closed += M_detectOverlappingStripsWindow_Closed;
            m_detectOverlappingStripsWindow.Show();
        }

        void M_detectOverlappingStripsWindow_Closed(object sender, EventArgs a) 
        {
            m_detectOverlappingStripsWindow.Closed -= M_detectOverlappingStripsWindow_Closed;
            m_detectOverlappingStripsWindow = null;
        }

        void LocateLEDButton_Click(object sender, RoutedEventArgs a) 
        {
            // The locator needs at least one selected strip; otherwise a warning is shown and
            // nothing opens.
            if (getSelectedStrips().Any()) 
            {
                ViewModel.showLocateLEDsWindow(getSelectedStrips(),
                    Localizer.T("title_led_locator", "LED Locator"),
                    false, false);
            } else 
            {
                m_mainView.EventHandler.onImportantInfo(Localizer.T("title_warning", "Warning"),
                    "You need to select a strip (to use the LED Locator or Mass Tester when state is \"selection\").");
            }
        }

        /// <summary>
        /// Scroll requests from the view model are forwarded here, so the view model can ask for
        /// auto-scroll or centring without touching the scroll viewer.
        /// </summary>
        void StageViewModel_MoveTowardPointIfOutOfView(object sender, Point a) 
        {
            moveTowardThisPointIfOutOfView(a);
        }
        void StageViewModel_MakeSurePointIsVisible(object sender, Point a) 
        {
            makeSurePointIsVisible(a);
        }

        /// <summary>
        /// Tests a stage-coordinate point against the visible part of the scroll viewer with a
        /// 15-pixel screen tolerance. The point is clamped to the stage extended by the margin,
        /// then mapped to screen as coordinate times scale plus StageContainerMargin. Example at
        /// scale 2, horizontal offset 300, viewport 800: x = 100 maps to 250, and 300 &gt; 250 -
        /// 15, so outToLeft is true; outToRight needs 1100 &lt; 265, which is false.
        /// </summary>
        void isPointOutOfView(Point a, out bool outToLeft, out bool outToRight, out bool outToTop, out bool outToBottom) 
        {
            var v = 15.0;
            var x = Model.Constants.restrainValue(a.X, -StageContainerMargin * scaleTransform.ScaleX, ViewModel.Width + StageContainerMargin * scaleTransform.ScaleX);
            var y = Model.Constants.restrainValue(a.Y, -StageContainerMargin * scaleTransform.ScaleX, ViewModel.Height + StageContainerMargin * scaleTransform.ScaleX);
            var b = new Point(x, y);

            // Left and top only count once the viewer is scrolled away from zero, since at offset
            // 0 there is nothing further to reveal on those sides.
            outToLeft = scrollViewer.HorizontalOffset > 0 && scrollViewer.HorizontalOffset > b.X * scaleTransform.ScaleX - v + StageContainerMargin;
            outToRight = scrollViewer.HorizontalOffset + scrollViewer.ViewportWidth < b.X * scaleTransform.ScaleX + v + StageContainerMargin;

            outToTop = scrollViewer.VerticalOffset > 0 && scrollViewer.VerticalOffset > b.Y * scaleTransform.ScaleY - v + StageContainerMargin;
            outToBottom = scrollViewer.VerticalOffset + scrollViewer.ViewportHeight < b.Y * scaleTransform.ScaleY + v + StageContainerMargin;
        }
        /// <summary>
        /// Auto-scroll used during drags: each call nudges the viewer 3 pixels toward every side
        /// the point has left, so the scroll speed follows how often MouseMove fires while the
        /// pointer stays beyond the edge.
        /// </summary>
        void moveTowardThisPointIfOutOfView(Point a) 
        {
            bool outToLeft, outToRight, outToTop, outToBottom;

            isPointOutOfView(a, out outToLeft, out outToRight, out outToTop, out outToBottom);

            var b = 3.0;

            if (outToLeft) 
            {
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - b);
            }

            if (outToRight) 
            {
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + b);
            }

            if (outToTop) 
            {
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - b);
            }

            if (outToBottom) 
            {
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + b);
            }
        }
        /// <summary>
        /// Brings a stage point into view by animating the scroll offsets for 400 ms, so the point
        /// lands at the viewport centre on each axis where it was out of view. Example at scale 1,
        /// viewport width 800, offset 0, x = 1000: the point sits at screen 1050, the centre at
        /// 400, so the target offset is 650, clamped between 0 and the stage width times scale
        /// minus the viewport plus the margin.
        /// </summary>
        void makeSurePointIsVisible(Point a) 
        {
            bool outToLeft, outToRight, outToTop, outToBottom;

            isPointOutOfView(a, out outToLeft, out outToRight, out outToTop, out outToBottom);

            var b = new Point(a.X * scaleTransform.ScaleX + StageContainerMargin, a.Y * scaleTransform.ScaleY + StageContainerMargin);

            if (outToLeft || outToRight) 
            {
                var v1 = scrollViewer.ViewportWidth / 2 + scrollViewer.HorizontalOffset;
                var c = b.X - v1;
                var anim = new DoubleAnimation(Model.Constants.restrainValue(scrollViewer.HorizontalOffset + c, 0, Math.Max(0, ViewModel.Width * scaleTransform.ScaleX - scrollViewer.ViewportWidth + StageContainerMargin)), new Duration(TimeSpan.FromMilliseconds(400)));
                anim.EasingFunction = new CubicEase();
                // FillBehavior.Stop releases the property when the animation ends, so later
                // SetValue calls from ScrollViewer_ScrollChanged are not masked by a held animated
                // value.
                anim.FillBehavior = FillBehavior.Stop;
                BeginAnimation(StageView.HorizontalScrollOffsetProperty, anim);
            }

            if (outToTop || outToBottom) 
            {
                var v2 = scrollViewer.ViewportHeight / 2 + scrollViewer.VerticalOffset;
                var d = b.Y - v2;
                var anim = new DoubleAnimation(Model.Constants.restrainValue(scrollViewer.VerticalOffset + d, 0, Math.Max(0, ViewModel.Height * scaleTransform.ScaleY - scrollViewer.ViewportHeight + StageContainerMargin)), new Duration(TimeSpan.FromMilliseconds(400)));
                anim.EasingFunction = new CubicEase();
                anim.FillBehavior = FillBehavior.Stop;
                BeginAnimation(StageView.VerticalScrollOffsetProperty, anim);
            }
        }

        /// <summary>
        /// Starts a move drag: records where inside the selection the press happened, builds the
        /// command from the current geometry, and captures the mouse on containerGrid so moves keep
        /// arriving outside it. updateManipulationWidgets then hides the widgets because
        /// m_isMovingStrips is set.
        /// </summary>
        void MoveWidget_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs a) 
        {
            m_scrollRelativeElement = containerGrid;
            m_scrollStartPosition = a.GetPosition(containerGrid);
            var bounds = computeSelectedStripsBounds();
            m_actionDeltaPosFromSelectionCorner = new Point(m_scrollStartPosition.X - bounds.X,
                m_scrollStartPosition.Y - bounds.Y);
            containerGrid.Cursor = moveWidget.Cursor;
            m_isScrolling = true;
            m_isMovingStrips = true;
            m_scrollingCommand = new EditStripsGeometryCommand(getSelectedStrips().Select(c => c.Model))
            {
                MergeTagWhenManyFixtures = "move_selected_strips"
            };
            Mouse.Capture(containerGrid);
            a.Handled = true;
            updateManipulationWidgets();
        }

        /// <summary>
        /// Starts a resize drag. The grab offset is measured from the bottom-right corner because
        /// resizing scales about the top-left and follows the opposite corner.
        /// </summary>
        void resizeWidget_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs a) 
        {
            m_scrollRelativeElement = containerGrid;
            m_scrollStartPosition = a.GetPosition(containerGrid);
            var bounds = computeSelectedStripsBounds();
            m_actionDeltaPosFromSelectionCorner = new Point(m_scrollStartPosition.X - bounds.Right,
                m_scrollStartPosition.Y - bounds.Bottom);
            containerGrid.Cursor = resizeWidget.Cursor;
            m_isScrolling = true;
            m_isResizingStrips = true;
            m_scrollingCommand = new EditStripsGeometryCommand(getSelectedStrips().Select(c => c.Model))
            {
                MergeTagWhenManyFixtures = "resize_selected_strips"
            };
            Mouse.Capture(containerGrid);
            a.Handled = true;
            updateManipulationWidgets();
        }

        /// <summary>
        /// Starts a rotate drag. updateTransformCenter(true) puts every selected strip on the
        /// shared cached centre even when transforms act per strip, and InvalidateTransformCenter =
        /// false keeps that centre valid after the command runs, so repeated rotations turn about
        /// the same point.
        /// </summary>
        void RotateWidget_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs a) 
        {
            m_scrollRelativeElement = containerGrid;
            m_scrollStartPosition = a.GetPosition(containerGrid);
            containerGrid.Cursor = rotateWidget.Cursor;
            m_isScrolling = true;
            m_isRotatingStrips = true;
            updateTransformCenter(true);
            m_scrollingCommand = new EditStripsGeometryCommand(getSelectedStrips().Select(b => b.Model))
            {
                MergeTag = "rotate_selected_strips",
                InvalidateTransformCenter = false
            };
            Mouse.Capture(containerGrid);
            a.Handled = true;
            updateManipulationWidgets();
        }

        /// <summary>
        /// Copies the models of the selected strips through the view model; nothing happens with an
        /// empty selection.
        /// </summary>
        void copySelectedStrips() 
        {
            var selectedStrips = getSelectedStrips();
            if (selectedStrips.Any()) ViewModel.copy(selectedStrips.Select(a => a.Model).ToList());
        }

        void GroupExecuted(object sender, ExecutedRoutedEventArgs a) 
        {
            ViewModel.groupFixtures(getSelectedStrips().Select(b => b.Model).ToList()); a.Handled = true;
        }
        void GroupCanExecute(object sender, CanExecuteRoutedEventArgs a) 
        {
            // Grouping needs at least two selected strips, which Skip(1).Any() tests, and a view
            // model that is not a proxy.
            a.CanExecute = ViewModel != null && ViewModel.IsNotProxy && getSelectedStrips().Skip(1).Any(); a.Handled = true;
        }
        void UnGroupExecuted(object sender, ExecutedRoutedEventArgs a) 
        {
            // Only composite strips are ungrouped; the null filter drops any composite view model
            // whose model is not a StripFixtureComposite.
            var composites = getSelectedStrips().Where(c => c.IsComposite).Select(d => d.Model as StripFixtureComposite).Where(e => e != null).ToList();
            ViewModel.ungroupFixtures(composites);
            a.Handled = true;
        }
        void UnGroupCanExecute(object sender, CanExecuteRoutedEventArgs a) 
        {
            a.CanExecute = ViewModel != null && ViewModel.IsNotProxy && getSelectedStrips().Any(b => b.IsComposite); a.Handled = true;
        }

        void ToggleGridExecuted(object sender, ExecutedRoutedEventArgs a) 
        {
            ViewModel.IsGridVisible = !ViewModel.IsGridVisible; a.Handled = true;
        }
        void ToggleGridCanExecute(object sender, CanExecuteRoutedEventArgs a) 
        {
            a.CanExecute = true; a.Handled = true;
        }

        void ToggleSnapControlPointsExecuted(object sender, ExecutedRoutedEventArgs a) 
        {
            ViewModel.SnapControlPoints = !ViewModel.SnapControlPoints; a.Handled = true;
        }

        /// <summary>
        /// Notes visibility is stored on the model; turning notes on while none exist shows a hint
        /// on how to add one.
        /// </summary>
        void ToggleNoteExecuted(object sender, ExecutedRoutedEventArgs a) 
        {
            ViewModel.Model.IsNotesVisible = !ViewModel.Model.IsNotesVisible;
            a.Handled = true;
            if (ViewModel.Model.IsNotesVisible && !ViewModel.Notes.Any()) m_mainView.EventHandler.onInfo(Localizer.T("title_notes", "Notes"), Localizer.T("info_notes_are_visible_only_on_this_device_right_click_on_the_stage_to_add_a_new_note", "Notes are visible only on this device. Right-click on the stage to add a new note."));
        }
        /// <summary>
        /// Visible part of the stage in stage coordinates: offsets divided by the scale, with the
        /// size capped at the stage size. Example at scale 2, offset (200, 100), viewport 1000 x
        /// 600, stage 400 x 400: Rect(100, 50, 400, 300).
        /// </summary>
        Rect getWorkRect() 
        {
            return new Rect(scrollViewer.HorizontalOffset / scaleTransform.ScaleX, scrollViewer.VerticalOffset / scaleTransform.ScaleY,
                Math.Min(ViewModel.Width, scrollViewer.ViewportWidth / scaleTransform.ScaleX), Math.Min(ViewModel.Height, scrollViewer.ViewportHeight / scaleTransform.ScaleY));
        }
        /// <summary>
        /// Adds an empty note through an undoable command, placed a quarter across and a third down
        /// the visible area, with Scale set to the inverse of the zoom so it appears at a normal
        /// size on screen; notes are then made visible and the new note opens for editing.
        /// </summary>
        void AddNoteExecuted(object sender, ExecutedRoutedEventArgs a) 
        {
            var workRect = getWorkRect();
            var note = new StageNote() { Text = "", Scale = 1 / ViewModel.ZoomLevel, X = workRect.X + workRect.Width / 4, Y = workRect.Y + workRect.Height / 3 };

            ViewModel.executeCommand(new AddStageNoteCommand(ViewModel.Model, note));
            ViewModel.IsNotesVisible = true;
            noteOverlay.editNote(note);
            a.Handled = true;
        }

        /// <summary>
        /// These routed-command handlers act on the filtered list: invert selects every visible
        /// strip not currently selected, and select all picks only what the filter shows.
        /// </summary>
        void InvertSelectionExecuted(object sender, ExecutedRoutedEventArgs e) { selectStrips(getViewFilteredStrips().Except(getSelectedStrips())); e.Handled = true; }
        void InvertSelectionCanExecute(object sender, CanExecuteRoutedEventArgs e) { e.CanExecute = stripList.Items.Count > 0; e.Handled = true; }
        void DeselectAllExecuted(object sender, ExecutedRoutedEventArgs e) { deselectAllStrips(); e.Handled = true; }
        void DeselectAllCanExecute(object sender, CanExecuteRoutedEventArgs e) { e.CanExecute = getSelectedStrips().Any(); e.Handled = true; }
        void SelectAllExecuted(object sender, ExecutedRoutedEventArgs e) { selectStrips(getViewFilteredStrips()); e.Handled = true; }
        void SelectAllCanExecute(object sender, CanExecuteRoutedEventArgs e) { e.CanExecute = stripList.Items.Count > 0; e.Handled = true; }
        void DeleteStripsExecuted(object sender, ExecutedRoutedEventArgs e) { deleteSelectedStrips(); e.Handled = true; }
        void DeleteStripsCanExecute(object sender, CanExecuteRoutedEventArgs e) { e.CanExecute = ViewModel != null && ViewModel.IsNotProxy && getSelectedStrips().Any(); e.Handled = true; }
        void CopyExecuted(object sender, ExecutedRoutedEventArgs e) { copySelectedStrips(); e.Handled = true; }
        void CopyCanExecute(object sender, CanExecuteRoutedEventArgs e) { e.CanExecute = getSelectedStrips().Any(); e.Handled = true; }
        void PasteExecuted(object sender, ExecutedRoutedEventArgs e) { ViewModel.paste(); e.Handled = true; }
        /// <summary>
        /// Paste is offered only when the clipboard holds data in the "ELMStageStrips" format and
        /// the stage view model is not a proxy.
        /// </summary>
        void PasteCanExecute(object sender, CanExecuteRoutedEventArgs e) { e.CanExecute = ViewModel != null && ViewModel.IsNotProxy && Clipboard.ContainsData("ELMStageStrips"); }

        /// <summary>
        /// Ctrl+C on the list is taken before the DataGrid's own copy handling, so the strips are
        /// copied through the view model.
        /// </summary>
        void StripList_PreviewKeyDown(object sender, KeyEventArgs e) 
        {
            if (e.Key == Key.C) 
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) 
                {
                    e.Handled = true;
                    copySelectedStrips();
                }
            }
        }

        /// <summary>
        /// Double-clicks that do not land inside a row, such as on a header or empty space, are
        /// ignored; a left double-click on a row calls select(true) on the first selected strip.
        /// </summary>
        void StripList_MouseDoubleClick(object sender, MouseButtonEventArgs a) 
        {
            if (!ViewUtils.AnyParent(a.OriginalSource as DependencyObject, c => c is DataGridRow)) return;

            if (a.LeftButton == MouseButtonState.Pressed) 
            {
                if (stripList.SelectedItem != null) 
                {
                    try 
                    {
                        getSelectedStrips().First().select(true);
                    }
                    catch 
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Creates one new stage per selected strip, each sized to that strip's path bounds plus
        /// one with a minimum of 2, and shifts the clone so its bounds start at (0, 0). Example:
        /// bounds 30.5 wide give Ceiling(31.5) = 32 columns. More than five strips run through
        /// executeNowOrInThread with progress and cancellation; a cancel stops before the next
        /// strip and keeps the stages already added.
        /// </summary>
        void stripList_oneStagePerStripClick(object sender, RoutedEventArgs a) 
        {
            try 
            {
                // The size check passes 1 x 1 because each stage is sized per strip, so only the
                // 150-strip limit applies here.
                if (!validateNewStageFromStrips(getSelectedStrips().Count(), 1, 1)) return;
                var strips = getSelectedStrips().ToList();
                ViewConstants.executeNowOrInThread(strips.Count > 5, progress => 
                {
                    var i = 0;
                    foreach (var viewModel in strips) 
                    {
                        if (progress.IsCancelled) return;
                        var bounds = viewModel.Model.Geometry.PathGeometry.Bounds;
                        var stripStage = new Model.Stage((int)Math.Max(2, Math.Ceiling(bounds.Width + 1)), (int)Math.Max(2, Math.Ceiling(bounds.Height + 1)));
                        int uniqueIndex;
                        // The stage name is the strip's GroupTotal after a fixed ordinal
                        // substitution, made unique against the names of the existing stages.
                        stripStage.Name = ViewConstants.findUniqueItemNameIfDuplicated(viewModel.GroupTotal.Replace(Constants.myVeryOwnSecretTag_01, Constants.comma, StringComparison.Ordinal), m_mainView.Console.Stages.Select(a => a.Name), out uniqueIndex);
                        progress.SubTitle = stripStage.Name + "...";
                        // Progress is the share of strips finished before this one, so the last
                        // strip still shows below 100 percent. Example: 10 strips with i = 3 gives
                        // 30.
                        progress.Percent = (int)((double)i / strips.Count * 100);
                        //Trick needed because we really want to change the absolute positions of the clone but the command wants a relative offset.
                        var clone = viewModel.Model.clone(1, 1, -bounds.Left, -bounds.Top);

                        // The clone is added to its own stage before that stage joins the console.
                        stripStage.addFixtures(new StripFixture[] { clone }, false);
                        m_mainView.Console.addStage(stripStage);
                        i++;
                    }
                }, null);
            }
            catch (Exception e) { m_mainView.EventHandler.onError(Localizer.errorTitle("error_title_could_not_create_from_selection", "Could not create a new stage with the selection."), e); }
        }

        /// <summary>
        /// Like the action above, but each new stage has the current stage's size and the clone
        /// keeps its original coordinates.
        /// </summary>
        void stripList_oneStagePerStripKeepPositionsClick(object sender, RoutedEventArgs a) 
        {
            try 
            {
                if (!validateNewStageFromStrips(getSelectedStrips().Count(), 1, 1)) return;
                var strips = getSelectedStrips().ToList();
                var masterStage = m_mainView.CurStage.Model;
                ViewConstants.executeNowOrInThread(strips.Count > 5, progress => 
                {
                    var i = 0;
                    foreach (var viewModel in strips) 
                    {
                        if (progress.IsCancelled) return;
                        var stripStage = new Model.Stage(masterStage.Width, masterStage.Height);
                        int uniqueIndex;
                        stripStage.Name = ViewConstants.findUniqueItemNameIfDuplicated(viewModel.GroupTotal.Replace(Constants.myVeryOwnSecretTag_01, Constants.comma, StringComparison.Ordinal), m_mainView.Console.Stages.Select(a => a.Name), out uniqueIndex);
                        progress.SubTitle = stripStage.Name + "...";
                        progress.Percent = (int)((double)i / strips.Count * 100);
                        var clone = viewModel.Model.clone(1, 1, 0, 0);

                        stripStage.addFixtures(new StripFixture[] { clone }, false);
                        m_mainView.Console.addStage(stripStage);
                        i++;
                    }
                }, null);
            }
            catch (Exception e) { m_mainView.EventHandler.onError(Localizer.errorTitle("error_title_could_not_create_from_selection", "Could not create a new stage with the selection."), e); }
        }

        /// <summary>
        /// One stage per strip with the strip straightened: the stage is one column per LED wide
        /// and 20 high, and the strip becomes a horizontal line from x = 0 on the middle row y =
        /// 10.
        /// </summary>
        void stripList_oneStagePerStripAllLinesClick(object sender, RoutedEventArgs a) 
        {
            try 
            {
                if (!validateNewStageFromStrips(getSelectedStrips().Count(), 1, 1)) return;
                var strips = getSelectedStrips().ToList();
                ViewConstants.executeNowOrInThread(strips.Count > 5, progress => 
                {
                    var i = 0;
                    foreach (var viewModel in strips) 
                    {
                        if (progress.IsCancelled) return;
                        var stripStage = new Model.Stage(Math.Max(2, viewModel.NbLeds), Math.Max(2, 20));
                        int uniqueIndex;
                        stripStage.Name = ViewConstants.findUniqueItemNameIfDuplicated(viewModel.GroupTotal.Replace(Constants.myVeryOwnSecretTag_01, Constants.comma, StringComparison.Ordinal), m_mainView.Console.Stages.Select(a => a.Name), out uniqueIndex);
                        progress.SubTitle = stripStage.Name + "...";
                        progress.Percent = (int)((double)i / strips.Count * 100);

                        // The running LED position restarts at 0 for each stage, so every line
                        // starts at the left edge.
                        var firstPoint = 0;

                        stripStage.addFixtures(new[] { cloneStripAndMakeItALine(viewModel.Model, ref firstPoint, 1, stripStage.Height / 2) }, false);

                        m_mainView.Console.addStage(stripStage);
                        i++;
                    }
                }, null);
            }
            catch (Exception e) { m_mainView.EventHandler.onError(Localizer.errorTitle("error_title_could_not_create_from_selection", "Could not create a new stage with the selection."), e); }
        }

        void stripList_newStageWithAllStripsClick(object sender, RoutedEventArgs a) 
        {
            if (!getSelectedStrips().Any()) return;
            try 
            {
                var width = Math.Max(2, getSelectedStrips().Sum(l => l.NbLeds));
                var height = Math.Max(2, 20);
                if (!validateNewStageFromStrips(1, width, height)) return;
                var stage = new Model.Stage(width, height);
                int uniqueIndex;
                stage.Name = ViewConstants.findUniqueItemNameIfDuplicated(ViewModel.Name + Constants.myVeryOwnSecretTag_02, m_mainView.Console.Stages.Select(a => a.Name), out uniqueIndex);

                // Shared running position, passed by reference so each clone continues where the
                // previous one ended.
                var firstPoint = 0;
                var fixtures = new List<StripFixture>();
                foreach (var viewModel in getSelectedStrips()) 
                {
                    fixtures.Add(cloneStripAndMakeItALine(viewModel.Model, ref firstPoint, 1, height / 2));
                }

                stage.addFixtures(fixtures, false);

                m_mainView.Console.addStage(stage);
            }
            catch (Exception e) { m_mainView.EventHandler.onError(Localizer.errorTitle("error_title_could_not_create_from_selection", "Could not create a new stage with the selection."), e); }
        }

        /// <summary>
        /// Copies the selection into a new stage sized to the selection bounds plus one, rounded,
        /// and shifts every clone by the bounds' top-left so the group keeps its layout from the
        /// origin.
        /// </summary>
        void stripList_newStageWithAllStripsCopyClick(object sender, RoutedEventArgs a) 
        {
            if (!getSelectedStrips().Any()) return;
            try 
            {
                var bounds = computeSelectedStripsBounds();
                var width = Math.Max(2, (int)Math.Round(bounds.Width + 1));
                var height = Math.Max(2, (int)Math.Round(bounds.Height + 1));
                if (!validateNewStageFromStrips(1, width, height)) return;
                var stage = new Model.Stage(width, height);
                int uniqueIndex;
                // Named after the first selected strip's GroupTotal with a fixed substitution,
                // made unique among the existing stage names.
                stage.Name = ViewConstants.findUniqueItemNameIfDuplicated(getSelectedStrips().First().GroupTotal.Replace(Constants.myVeryOwnSecretTag_01, Constants.myVeryOwnSecretTag_02, StringComparison.Ordinal), m_mainView.Console.Stages.Select(a => a.Name), out uniqueIndex);

                var fixtures = getSelectedStrips().Select(a => a.Model.clone(1, 1, -bounds.Left, -bounds.Top)).ToList();

                stage.addFixtures(fixtures, false);

                m_mainView.Console.addStage(stage);
            }
            catch (Exception e) { m_mainView.EventHandler.onError(Localizer.errorTitle("error_title_could_not_create_from_selection", "Could not create a new stage with the selection."), e); }
        }

        void stripList_newStageWithAllStripsDifferentLinesClick(object sender, RoutedEventArgs a) 
        {
            newStageWithAllStrips(false);
        }

        void stripList_newStageWithAllStripsDifferentStretchedLinesClick(object sender, RoutedEventArgs a) 
        {
            newStageWithAllStrips(true);
        }

        /// <summary>
        /// Reduces each selected strip to a single control point on row 0, strip j at x = j, on a
        /// stage one column per strip wide and 2 high.
        /// </summary>
        void stripList_newStageWithAllStripsDifferentPointsClick(object sender, RoutedEventArgs a) 
        {
            if (!getSelectedStrips().Any()) return;
            try 
            {
                var width = Math.Max(2, getSelectedStrips().Count());
                var height = 2;
                if (!validateNewStageFromStrips(1, width, height)) return;
                var stage = new Model.Stage(width, height);
                int uniqueIndex;
                stage.Name = ViewConstants.findUniqueItemNameIfDuplicated(ViewModel.Name + Constants.myVeryOwnSecretTag_02, m_mainView.Console.Stages.Select(a => a.Name), out uniqueIndex);

                var fixtures = new List<StripFixture>();
                var j = 0;
                foreach (var viewModel in getSelectedStrips()) 
                {
                    fixtures.Add(cloneStripAndMakeItAPoint(viewModel.Model, j, 0));
                    j++;
                }

                stage.addFixtures(fixtures, false);

                m_mainView.Console.addStage(stage);
            }
            catch (Exception e) { m_mainView.EventHandler.onError(Localizer.errorTitle("error_title_could_not_create_from_selection", "Could not create a new stage with the selection."), e); }
        }

        /// <summary>
        /// One row per selected strip on a stage as wide as the longest strip in LEDs. With
        /// stretch, each line is scaled so its last LED reaches the right edge; without it, lines
        /// keep one column per LED.
        /// </summary>
        void newStageWithAllStrips(bool stretch) 
        {
            if (!getSelectedStrips().Any()) return;
            try 
            {
                var width = Math.Max(2, getSelectedStrips().Max(a => a.NbLeds));
                var height = Math.Max(2, getSelectedStrips().Count());
                if (!validateNewStageFromStrips(1, width, height)) return;
                var stage = new Model.Stage(width, height);
                int uniqueIndex;
                stage.Name = ViewConstants.findUniqueItemNameIfDuplicated(ViewModel.Name + Constants.myVeryOwnSecretTag_02, m_mainView.Console.Stages.Select(a => a.Name), out uniqueIndex);

                var fixtures = new List<StripFixture>();
                var j = 0;
                foreach (var viewModel in getSelectedStrips()) 
                {
                    // The stretch factor maps the strip's last LED index onto the stage's last
                    // column. Example: width 100 and a 50-LED strip give 99 / 49, about 2.02, so
                    // its line runs from 0 to 99; single-LED strips keep factor 1.
                    var stretchFactor = stretch && viewModel.NbLeds > 1 ? (double)(width - 1) / (viewModel.NbLeds - 1) : 1;
                    // A fresh running position per row, so every line starts at x = 0.
                    var l = 0;
                    fixtures.Add(cloneStripAndMakeItALine(viewModel.Model, ref l, stretchFactor, j));
                    j++;
                }

                stage.addFixtures(fixtures, false);

                m_mainView.Console.addStage(stage);
            }
            catch (Exception e) { m_mainView.EventHandler.onError(Localizer.errorTitle("error_title_could_not_create_from_selection", "Could not create a new stage with the selection."), e); }
        }

        /// <summary>
        /// Clones a fixture as a straight horizontal line on row yCoord. Composites recurse into
        /// their inner fixtures with the same running position, so the children are placed one
        /// after another and wrapped in a new composite.
        /// </summary>
        StripFixture cloneStripAndMakeItALine(StripFixture fixture, ref int firstPoint, double stretchFactor, int yCoord) 
        {
            if (fixture.IsComposite) 
            {
                var innerFixtures = new List<StripFixture>();
                foreach (var innerFixture in fixture.InnerFixtures) 
                {
                    innerFixtures.Add(cloneStripAndMakeItALine(innerFixture, ref firstPoint, stretchFactor, yCoord));
                }
                return new StripFixtureComposite(innerFixtures);
            } 
            else 
            {
                var clone = fixture.clone(1, 1, 0, 0);
                clone.Geometry.StripType = StripGeometry.EStripType.line;
                clone.Geometry.Loop = false;
                var controlPoints = new List<Point>(2);
                // The line spans NbLeds - 1 units, one per gap between LEDs, then the position
                // advances one more step so the next fixture starts on the following column.
                // Example: firstPoint 0, 10 LEDs, stretch 1 gives points (0, y) and (9, y) and
                // leaves firstPoint at 10.
                controlPoints.Add(new Point(firstPoint * stretchFactor, yCoord));
                firstPoint += fixture.Geometry.NbLeds - 1;
                controlPoints.Add(new Point(firstPoint * stretchFactor, yCoord));
                clone.Geometry.ControlPoints = controlPoints;
                firstPoint += 1;
                return clone;
            }
        }

        /// <summary>
        /// Clones a fixture as a single control point at (firstPoint, yCoord); composite children
        /// all receive the same point because the position is passed by value.
        /// </summary>
        StripFixture cloneStripAndMakeItAPoint(StripFixture fixture, int firstPoint, int yCoord) 
        {
            if (fixture.IsComposite) 
            {
                var innerFixtures = new List<StripFixture>();
                foreach (var innerFixture in fixture.InnerFixtures) 
                {
                    innerFixtures.Add(cloneStripAndMakeItAPoint(innerFixture, firstPoint, yCoord));
                }
                return new StripFixtureComposite(innerFixtures);
            } 
            else 
            {
                var clone = fixture.clone(1, 1, 0, 0);
                clone.Geometry.StripType = StripGeometry.EStripType.line;
                clone.Geometry.Loop = false;
                var controlPoints = new List<Point>(1);
                controlPoints.Add(new Point(firstPoint, yCoord));
                clone.Geometry.ControlPoints = controlPoints;
                firstPoint++;
                return clone;
            }
        }
      
        /// <summary>
        /// Guards new-stage creation: refuses more than 150 items at once and any stage side above
        /// 50000, warning the user in each case.
        /// </summary>
        bool validateNewStageFromStrips(int count, int width, int height) 
        {
            if (count > 150) 
            {
                m_mainView.EventHandler.onWarning(Localizer.T("operation_cancelled", "Operation cancelled"), Localizer.T("too_many_strips_merge_would_be_complicated_to_handle_please_try_with_less_strips", "Too many strips. The merge would be complicated to handle, please try with less strips."));
                return false;
            }

            if (width > 50000 || height > 50000) 
            {
                m_mainView.EventHandler.onWarning(Localizer.T("operation_cancelled", "Operation cancelled"), Localizer.T("the_new_stage_would_be_too_big_larger_than_50000_x_50000_please_try_with_a_smaller_selection", "The new stage would be too big (larger than {0} pixels). Please try with a smaller selection.", $"{50000} x {50000}"));
                return false;
            }

            return true;
        }

		void stripFilterBox_FilterChanged(FilterBox a, string[] filters) 
        {
			applyStripFilters();
		}

		/// <summary>
		/// Installs the predicate as the list filter and clears the whole selection, so strips that
		/// become hidden do not stay selected unseen.
		/// </summary>
		void applyStripFilters() 
        {
			stripList.Items.Filter = isFixtureVisible;
			deselectAllStrips();
		}

		/// <summary>
		/// A strip is shown only if every filter term appears in its GroupTotal, ignoring case;
		/// with no terms every strip passes.
		/// </summary>
		bool isFixtureVisible(object a) 
        {
			var fixture = a as StripViewModel;
			foreach (var filter in stripFilterBox.Filters) {
				if (!isFixtureContainFilter(fixture, filter)) return false;
			}
			return true;
		}

		bool isFixtureContainFilter(StripViewModel fixture, string filter) 
        {
			return fixture.GroupTotal.IndexOf(filter, StringComparison.OrdinalIgnoreCase) != -1;
		}

		/// <summary>
		/// On show: creates the deferred list-scroll action, fits the stage on the first show while
		/// ZoomValue still holds its double.MinValue marker, focuses the canvas and refreshes the
		/// selection text. The fit and the focus are posted to the dispatcher so they run after
		/// this handler returns.
		/// </summary>
		void StageView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a) 
        {
			if (IsVisible) 
            {
				m_deferredStripListScrollIntoViewAction = SnappyFiltering.DeferredAction.Create(() => scrollStripListIntoView());
				if (ZoomValue == double.MinValue) 
                {
					Dispatcher.BeginInvoke(new Action(() => zoomFull()));
				}
				Dispatcher.BeginInvoke(new Action(() => scrollViewer.Focus()));
				updateSelectionInfo();
			}
            else 
            {
				if (m_deferredStripListScrollIntoViewAction != null) 
                {
					m_deferredStripListScrollIntoViewAction.Dispose();
					m_deferredStripListScrollIntoViewAction = null;
				}
			}
		}

		/// <summary>
		/// Scale that fits the whole stage inside the viewport minus the margin on each side,
		/// divided out of the zoom multiplier. Example: viewport 1100 x 700, stage 500 x 300,
		/// multiplier 1: min(1000 / 500, 600 / 300) = 2.
		/// </summary>
		double computeScaleFull() 
        {
			var scaleX = (scrollViewer.ViewportWidth - 2 * StageContainerMargin) / (ViewModel.Width * ViewModel.ZoomMultiplier);
			var scaleY = (scrollViewer.ViewportHeight - 2 * StageContainerMargin) / (ViewModel.Height * ViewModel.ZoomMultiplier);
			return Math.Min(scaleX, scaleY);
		}

		/// <summary>
		/// Fits the stage: the fit scale is multiplied back by ZoomMultiplier, clamped to 0.001 to
		/// 6 times it, and converted to a zoom value whose setter applies it. Example: scale 2 with
		/// multiplier 1 gives ZoomValue 120.
		/// </summary>
		public void zoomFull() 
        {
			ZoomValue = convertScaleToZoomValue(Model.Constants.restrainValue(computeScaleFull() * ViewModel.ZoomMultiplier, 0.001 * ViewModel.ZoomMultiplier, 6 * ViewModel.ZoomMultiplier));
		}

		void ConfigTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e) 
        {
			if (e.OriginalSource != configTabControl) return;
			if (configTabControl.SelectedItem == stripsTab || configTabControl.SelectedItem == transformTab) 
            {
				//We need to focus scrollviewer because else the keyboard input (ctrl + z etc.) isn't processed by the stage.
				Dispatcher.BeginInvoke(new Action(() => scrollViewer.Focus()));
			}
		}

		/// <summary>
		/// Runs on each UI timer tick while visible: applies a pending fixture-count refresh, then
		/// refreshes the preview media.
		/// </summary>
		void MainView_UITimerFired(object sender, EventArgs a) 
        {
			if (!IsVisible) return;

			if (m_needToUpdateFixtureCount) 
            {
				m_needToUpdateFixtureCount = false;
				updateSelectionInfo();
			}

			ViewModel.refreshIfPreviewMediaVisible();
		}

		public IMainView MainView 
        {
			get { return m_mainView; }
			set { m_mainView = value; }
		}

		void editBackgroundBtn_Click(object sender, RoutedEventArgs a) 
        {
			try 
            {
				// When a background is already set, the file dialog opens in that image's folder.
				if (ViewModel.Model.BackgroundPath != "") 
                {
					ViewConstants.OpenFileDlg.InitialDirectory = Path.GetDirectoryName(ViewModel.Model.BackgroundPath);
				}
				var path = ViewConstants.browseForFile(Localizer.T("select_image_file", "Select an image file"), "", "Images" + Constants.myVeryOwnSecretTag_03);
				// A null path means the dialog was cancelled, and the background is left
				// unchanged.
				if (path == null) return;
				ViewModel.BackgroundPath = path;
			}
            catch (Exception e) { m_mainView.EventHandler.onError(Localizer.errorTitle("error_title_could_not_edit_background_image", "Could not edit the background image."), e); }
        }

        void clearBackgroundBtn_Click(object sender, RoutedEventArgs a) 
        {
			try 
            {
				ViewModel.BackgroundPath = "";
			}
            catch (Exception e) { m_mainView.EventHandler.onError(Localizer.errorTitle("error_title_could_not_clear_background_image", "Could not clear background image."), e); }
        }

        /// <summary>
        /// Applies the typed angle to the first selected strip and adds the same difference to the
        /// others, so their relative rotations are kept. Example: strips at 30, 10 and 50 with 45
        /// entered give a delta of 15 and results 45, 25 and 65. Refreshes of the box are skipped
        /// through m_isUpdatingSelection.
        /// </summary>
        void rotationBox_ValueChanged(NumericEntryControl control) 
        {
            if (m_isUpdatingSelection) return;
            var geometryCommand = new EditStripsGeometryCommand(getSelectedStrips().Select(a => a.Model))
            {
                InvalidateTransformCenter = false,
                MergeTag = "set_selected_strips_rotation"
            };

            // Sets each strip's transform centre before rotating: the shared group centre when
            // transforms act as a group, each strip's own centre otherwise.
            updateTransformCenter(false);

            var deltaDegrees = 0.0;
            var firstViewModel = getFirstSelectedStrip();
            if (firstViewModel != null) 
            {
                deltaDegrees = (double)control.Value - firstViewModel.RotationDegrees;
                firstViewModel.RotationDegrees = (double)control.Value;
            }

            Parallel.ForEach(getSelectedStrips(), c => 
            {
                if (c != firstViewModel)
                    c.RotationDegrees += deltaDegrees;
            });

            // The command was created before the rotation and is snapshot after it, the order
            // every immediate geometry edit in this view follows.
            geometryCommand.snapshot();
            ViewModel.executeCommand(geometryCommand);
        }

        void previewBtn_Click(object sender, RoutedEventArgs a) 
        {
            ViewModel.openMonitor();
        }

        void undoBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.undo();
        }

        void redoBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.redo();
        }

        /// <summary>
        /// Opens the duplicate dialog with offsets that place the copies right after the originals.
        /// If the selection spans several universes, copies shift by the universe count; otherwise
        /// they shift by the address span. Example: universes 3 to 5 give a universe offset of 3;
        /// one universe with addresses 1 to 150 gives an address offset of 150.
        /// </summary>
        void duplicateStripBtn_Click(object sender, RoutedEventArgs a) 
        {
            var strips = getSelectedStrips().ToList();
            if (strips.Count == 0) return;
            var minU = strips.Min(k => k.Model.DMXStartUniverse);
            var maxU = strips.Max(l => l.Model.DMXLastUniverse);
            var minAddress = strips.Min(m => m.Model.DMXStartAddress);
            var maxAddress = strips.Max(n => n.Model.DMXLastAddress);
            var d = new DuplicateStripsDialog();
            d.Result.Group = "";
            d.Result.Group2 = strips.First().Group2;
            //Do we put universes after universes or addresses after addresses ?
            var putUniAfterUni = maxU - minU > 0;
            d.Result.DMXUniverseOffset = putUniAfterUni ? maxU - minU + 1 : 0;
            // The offset bounds keep copies between universe 0 and 32767: the lowest original
            // cannot go below 0 and the highest cannot pass 32767.
            d.Result.MinUniverseOffset = -minU;
            d.Result.MaxUniverseOffset = 32768 - maxU - 1;
            d.Result.DMXAddressOffset = putUniAfterUni ? 0 : maxAddress - minAddress + 1;
            d.Owner = Application.Current.MainWindow;
            // Cancelling the dialog duplicates nothing.
            if (!m_mainView.StagesViewModel.showDialog(d)) return;
            var viewModel = ViewModel;
            try 
            {
                viewModel.duplicateFixtures(d.Result, strips.Select(o => o.Model).ToList());
            }
            catch (Exception e) { m_mainView.EventHandler.onError(Localizer.errorTitle("error_title_could_not_duplicate", "Could not duplicate strips."), e); }
        }

        void deselectAllStrips() 
        {
            selectStrips(new StripViewModel[] { });
        }

        /// <summary>
        /// Public entry taking models: each is mapped to its view model in this stage before
        /// selecting.
        /// </summary>
        public void selectStrips(IEnumerable<StripFixture> fixtures) 
        {
            selectStrips(fixtures.Select(a => ViewModel.findViewModel(a)));
        }

        /// <summary>
        /// Replaces the selection with exactly the given strips by setting IsEditable, the flag
        /// getSelectedStrips reads. Strips leaving the selection are cleared first and the grid's
        /// cells unselected; any change schedules a deferred list scroll to the last given strip.
        /// Control points are shown only for fewer than 50 strips. An empty input clears every
        /// strip of the stage, filtered or not.
        /// </summary>
        void selectStrips(IEnumerable<StripViewModel> strips) 
        {
            // The bulk guard keeps the grid's SelectionChanged events out while flags change;
            // endBulkUpdateSelection then refreshes the info and widgets once.
            beginBulkUpdateSelection();

            if (strips.Any()) 
            {
                var selectList = strips.ToList();

                var toDeselect = getSelectedStrips().Except(selectList).ToList();

                foreach (var selectedStripView in toDeselect) 
                {
                    selectedStripView.IsEditable = false;
                }
                if (toDeselect.Any()) stripList.UnselectAllCells();

                //DataGrid and SelectAll workaround
                var needScroll = toDeselect.Any();

                ViewModel.CanShowControlPoints = selectList.Count < 50;

                foreach (var strip in selectList) 
                {
                    needScroll |= !strip.IsEditable;
                    strip.IsEditable = true;
                }

                // The scroll is deferred by 100 ms and pushed back by each new request, so a burst
                // of selection changes scrolls the list once; it is skipped while the view is
                // hidden because the action is null then.
                if (needScroll) 
                {
                    m_stripViewToScrollIntoView = selectList.Count > 0 ? selectList.Last() : strips.Last();
                    if (m_deferredStripListScrollIntoViewAction != null) 
                    {
                        m_deferredStripListScrollIntoViewAction.Defer(TimeSpan.FromMilliseconds(100));
                    }
                }
            }
            else 
            {
                foreach (var stripView in ViewModel.Strips) 
                {
                    stripView.IsEditable = false;
                }
                stripList.UnselectAllCells();
            }

            endBulkUpdateSelection();
        }

        /// <summary>
        /// Does nothing until a scroll target has been set.
        /// </summary>
        void scrollStripListIntoView() 
        {
            if (m_stripViewToScrollIntoView != null) 
            {
                stripList.ScrollIntoView(m_stripViewToScrollIntoView);
            }
        }

        /// <summary>
        /// Marks the cached centre invalid; the next updateTransformCenter recomputes it from the
        /// selection.
        /// </summary>
        void invalidateTransformCenter() 
        {
            m_lastTransformCenter = new Point(double.MinValue, double.MinValue);
        }

        /// <summary>
        /// Sets TransformCenter on each selected strip. In group mode, or when forced for a rotate
        /// drag, all strips share one centre, reused from the cache while valid or computed from
        /// the selection bounds with proxies measured through their proxied fixture. Otherwise each
        /// strip uses its own centre and the cache is left untouched.
        /// </summary>
        void updateTransformCenter(bool a = false) 
        {
            var vm = ViewModel;
            var center = default(Point);
            if (vm.TransformActAsGroup || a) 
            {
                if (m_lastTransformCenter.X != double.MinValue) center = m_lastTransformCenter;
                else center = StripGeometry.computeCenter(computeSelectedStripsBoundsForCenter());
                m_lastTransformCenter = center;
            }

            foreach (var viewModel in getSelectedStrips()) 
            {
                if (vm.TransformActAsGroup || a)
                    viewModel.Model.Geometry.TransformCenter = center;
                else
                    viewModel.Model.Geometry.TransformCenter = viewModel.Model.Geometry.computeCenter();
            }
        }

        Rect computeSelectedStripsBounds() 
        {
            return computeStripsBounds(getSelectedStrips());
        }

        Rect computeSelectedStripsBoundsForCenter() 
        {
            return computeStripsBoundsForCenter(getSelectedStrips());
        }

        /// <summary>
        /// Bounds of the first selected strip alone, or Rect.Empty with no selection; used when
        /// transforms act per strip.
        /// </summary>
        Rect computeFirstStripBounds() 
        {
            var firstViewModel = getFirstSelectedStrip();
            if (firstViewModel == null)
                return Rect.Empty;
            return computeStripsBounds(new StripViewModel[] { firstViewModel });
        }

        Rect computeStripsBounds(IEnumerable<StripViewModel> strips) 
        {
            return StripGeometry.computeBounds(strips.Select(a => a.Model.Geometry));
        }

        /// <summary>
        /// Like computeStripsBounds, but proxy strips contribute their proxied fixture's geometry,
        /// so the transform centre follows the real fixtures.
        /// </summary>
        Rect computeStripsBoundsForCenter(IEnumerable<StripViewModel> strips) 
        {
            return StripGeometry.computeBounds(strips.Select(a => (a.IsProxy ? a.Model.ProxiedFixture : a.Model).Geometry));
        }

        void stripList_selectEvenClick(object sender, RoutedEventArgs a) 
        {
            selectStripsModulo(2, 1);
        }

        /// <summary>
        /// Selects every strip whose zero-based position in the filtered list leaves the given
        /// remainder. The even click passes (2, 1), so positions 1, 3, 5 are picked: the second,
        /// fourth and sixth rows.
        /// </summary>
        void selectStripsModulo(int a, int result) 
        {
            var toSelect = new List<StripViewModel>();
            var i = 0;
            foreach (var strip in getViewFilteredStrips()) 
            {
                if (i % a == result) 
                {
                    toSelect.Add(strip);
                }
                i++;
            }
            selectStrips(toSelect);
        }

        /// <summary>
        /// Centres the canvas on the focus point of the first selected strip; does nothing with no
        /// selection.
        /// </summary>
        void stripList_goToSelectionClick(object sender, RoutedEventArgs a) 
        {
            if (getSelectedStrips().Any()) 
            {
                var p = getSelectedStrips().First().Model.getFocusPoint();
                makeSurePointIsVisible(p);
            }
        }

        /// <summary>
        /// Flips every selected strip about its transform centre, which updateTransformCenter sets
        /// first; InvalidateTransformCenter = false keeps the cached group centre for a following
        /// flip or rotation.
        /// </summary>
        void flipVerticalBtn_Click(object sender, RoutedEventArgs a) 
        {
            var geometryCommand = new EditStripsGeometryCommand(getSelectedStrips().Select(d => d.Model))
            {
                InvalidateTransformCenter = false,
                MergeTagWhenManyFixtures = Constants.myVeryOwnSecretTag_04
            };

            updateTransformCenter(false);
            foreach (var viewModel in getSelectedStrips()) 
            {
                viewModel.Model.Geometry.flipVertical();
            }

            geometryCommand.snapshot();
            ViewModel.executeCommand(geometryCommand);
        }

        void flipHorizontalBtn_Click(object sender, RoutedEventArgs a) 
        {
            var geometryCommand = new EditStripsGeometryCommand(getSelectedStrips().Select(d => d.Model))
            {
                InvalidateTransformCenter = false,
                MergeTagWhenManyFixtures = Constants.myVeryOwnSecretTag_05
            };

            updateTransformCenter(false);
            foreach (var viewModel in getSelectedStrips()) 
            {
                viewModel.Model.Geometry.flipHorizontal();
            }

            geometryCommand.snapshot();
            ViewModel.executeCommand(geometryCommand);
        }

        /// <summary>
        /// Opens the precise offset dialog prefilled with the selection bounds, or the first
        /// strip's in per-strip mode, with sizes shown as bounds plus one. While it is open,
        /// selection mode draws the dialog's rectangle, updated live through OffsetChanged and once
        /// before showing; cancelling leaves the strips untouched.
        /// </summary>
        void offsetPreciseBtn_Click(object sender, RoutedEventArgs a) 
        {
            if (!getSelectedStrips().Any()) return;

            var bounds = ViewModel.TransformActAsGroup ? computeSelectedStripsBounds() : computeFirstStripBounds();

            var window = new OffsetStripsWindow(ViewModel.Width, ViewModel.Height)
            {
                X = round(bounds.X, 3),
                Y = round(bounds.Y, 3),
                Width = round(bounds.Width + 1, 3),
                Height = round(bounds.Height + 1, 3)
            };

            window.OffsetChanged += OffsetStripsWindow_OffsetChanged;

            ViewModel.IsInSelectionMode = true;

            OffsetStripsWindow_OffsetChanged(window);
            var valueBool = window.ShowDialog().Value;

            window.OffsetChanged -= OffsetStripsWindow_OffsetChanged;
            ViewModel.IsInSelectionMode = false;

            if (!valueBool) return;

            positionSelectedStripsTo(window.X, window.Y, window.Width, window.Height, window.PositionEquidistantX, window.PositionEquidistantY, window.HorizontalAnchor, window.VerticalAnchor);
        }

        /// <summary>
        /// Moves and scales the selection so its bounds match x, y, width and height, where
        /// double.MinValue means keep that value and width or height is the target bounds size plus
        /// one. It repeats up to 20 passes until no delta remains, since scaling and rounding to
        /// three decimals can leave a residue. stretchX or stretchY keep sizes and instead spread
        /// the strips over the span. One command records everything and is created only once
        /// something changes.
        /// </summary>
        void positionSelectedStripsTo(double x, double y, double width, double height, bool stretchX, bool stretchY,
            StripAlignment.EAnchor horizontalAnchor = StripAlignment.EAnchor.None,
            StripAlignment.EAnchor verticalAnchor = StripAlignment.EAnchor.None) 
        {

            EditStripsGeometryCommand geometryCommand = null;

            var again = false;
            var tryCount = 0;
            // Per-strip mode: each strip is placed on its own, relative to the stage reference and
            // the anchors.
            var onlyOne = ViewModel.TransformActAsGroup == false;

            var stage = StripAlignment.stageReference(ViewModel.Width, ViewModel.Height);
            // In group mode the anchor turns the requested position into the start of the
            // selection's span once, before the loop.
            if (!onlyOne) 
            {
                if (x != double.MinValue && width != double.MinValue)
                {
                    x = round(StripAlignment.individualTargetStart(horizontalAnchor, x, stage.Left, stage.Right, width - 1), 3);
                }
                if (y != double.MinValue && height != double.MinValue)
                {
                    y = round(StripAlignment.individualTargetStart(verticalAnchor, y, stage.Top, stage.Bottom, height - 1), 3);
                }
            }

            do 
            {
                again = false;
                tryCount++;

                // Bounds are measured again on every pass, so the deltas shrink toward zero as
                // earlier passes land.
                var selectionBounds = ViewModel.TransformActAsGroup ? computeSelectedStripsBounds() : computeFirstStripBounds();

                var deltaX = x != double.MinValue ? x - round(selectionBounds.X, 3) : 0;
                var deltaY = y != double.MinValue ? y - round(selectionBounds.Y, 3) : 0;

                // Scale factor from the current bounds to the requested size. Example: bounds 100
                // wide and a requested width of 201 give 200 / 100 = 2. Near-zero bounds keep
                // factor 1, which avoids dividing by zero.
                var deltaWidth = width != double.MinValue && selectionBounds.Width > 0.00001 ? (width - 1) / round(selectionBounds.Width, 3) : 1;
                var deltaHeight = height != double.MinValue && selectionBounds.Height > 0.00001 ? (height - 1) / round(selectionBounds.Height, 3) : 1;

                // When spreading, sizes are never scaled; only the distribution below changes
                // positions.
                if (stretchX) deltaWidth = 1;
                if (stretchY) deltaHeight = 1;

                // In per-strip mode the first strip can already be in place while others are not,
                // so every strip is checked against its own target and a pass is forced when any
                // differs.
                var doAnyway = onlyOne && deltaWidth == 1 && deltaHeight == 1 && deltaX == 0 && deltaY == 0 && getSelectedStrips().Any(a => 
                {
                    var bounds = computeStripsBounds(new StripViewModel[] { a });
                    return (x != double.MinValue && round(StripAlignment.individualTargetStart(horizontalAnchor, x, stage.Left, stage.Right, bounds.Width), 3) != round(bounds.X, 3)) ||
                        (y != double.MinValue && round(StripAlignment.individualTargetStart(verticalAnchor, y, stage.Top, stage.Bottom, bounds.Height), 3) != round(bounds.Y, 3));
                });


                if (deltaWidth != 1 || deltaHeight != 1 || deltaX != 0 || deltaY != 0 || doAnyway) 
                {
                    again = true;
                    if (geometryCommand == null) 
                    {
                        // Changes under 2 units and within 5 percent of scale get the
                        // precise_positioning merge tag, so a series of fine adjustments share it.
                        var verySmallChanges = !doAnyway && Math.Abs(deltaX) < 2 && Math.Abs(deltaY) < 2 && Math.Abs(deltaWidth - 1) < 0.05 && Math.Abs(deltaHeight - 1) < 0.05;
                        geometryCommand = new EditStripsGeometryCommand(getSelectedStrips().Select(dg => dg.Model))
                        {
                            MergeTagWhenManyFixtures = "set_selected_strips_position",
                            MergeTag = verySmallChanges ? "precise_positioning" : null
                        };
                    }
                    foreach (var viewModel in getSelectedStrips()) 
                    {
                        if (deltaWidth != 1 || deltaHeight != 1) 
                        {
                            if (ViewModel.TransformActAsGroup) 
                            {
                                // Group scaling anchors at the selection's top-left, so that
                                // corner stays put and the far corner moves.
                                viewModel.Model.Geometry.TransformCenter = selectionBounds.TopLeft;
                                viewModel.Model.Geometry.scale(deltaWidth, deltaHeight);
                            }
                            else 
                            {
                                // Per-strip scaling uses each strip's own bounds and top-left
                                // anchor, so every strip gets the requested size.
                                selectionBounds = computeStripsBounds(new StripViewModel[] { viewModel });
                                var width2 = width != double.MinValue && selectionBounds.Width > 0.00001 ? (width - 1) / round(selectionBounds.Width, 3) : 1;
                                var height2 = height != double.MinValue && selectionBounds.Height > 0.00001 ? (height - 1) / round(selectionBounds.Height, 3) : 1;
                                viewModel.Model.Geometry.TransformCenter = selectionBounds.TopLeft;
                                viewModel.Model.Geometry.scale(width2, height2);
                            }
                        }

                        // In per-strip mode the offset is recomputed for each strip from its own
                        // bounds and anchor.
                        if (onlyOne) 
                        {
                            selectionBounds = computeStripsBounds(new StripViewModel[] { viewModel });
                            deltaX = x != double.MinValue ? round(StripAlignment.individualTargetStart(horizontalAnchor, x, stage.Left, stage.Right, selectionBounds.Width), 3) - round(selectionBounds.X, 3) : 0;
                            deltaY = y != double.MinValue ? round(StripAlignment.individualTargetStart(verticalAnchor, y, stage.Top, stage.Bottom, selectionBounds.Height), 3) - round(selectionBounds.Y, 3) : 0;
                        }

                        viewModel.Model.Geometry.offset(deltaX, deltaY);
                    }
                }
            } while (again && tryCount < 20);

            // Spreads strips horizontally across x to x + width - 1 in selection order: the first
            // starts at x, the last ends at the right edge, and the rest start at evenly spaced
            // points. Example: x 0, width 101, three strips, the last 20 wide: the middle strip
            // starts at (100 - 20) / 2 = 40.
            if (stretchX) 
            {
                if (geometryCommand == null) 
                    geometryCommand = new EditStripsGeometryCommand(getSelectedStrips().Select(d => d.Model));

                var j = 0;
                var count = getSelectedStrips().Count();
                var singleStripSpace = getSelectedStrips().Last().Model.Geometry.PathGeometry.Bounds.Width;
                foreach (var stripViewModel in getSelectedStrips()) 
                {
                    var stripSpace = (width - 1 - singleStripSpace) / (count - 1) * j;
                    var stripBounds = stripViewModel.Model.Geometry.PathGeometry.Bounds;
                    //-stripBounds.X + stripSpace = strip bounds' left position is 1 to strip space
                    // + x = strip bounds' left position not counting stripspace
                    var deltaX = -stripBounds.X + stripSpace + x;
                    if (j == 0) 
                    {
                        deltaX = -stripBounds.X + x;
                    }
                    else if (j == count - 1) 
                    {
                        deltaX = x + width - stripBounds.X - stripBounds.Width - 1;
                    }
                    stripViewModel.Model.Geometry.offset(deltaX, 0);
                    j++;
                }
            }

            // The same even spreading vertically, with the last strip's height used for the
            // spacing.
            if (stretchY) 
            {
                if (geometryCommand == null) 
                    geometryCommand = new EditStripsGeometryCommand(getSelectedStrips().Select(d => d.Model));

                var j = 0;
                var count = getSelectedStrips().Count();
                var singleStripSpace = getSelectedStrips().Last().Model.Geometry.PathGeometry.Bounds.Height;
                foreach (var stripViewModel in getSelectedStrips()) 
                {
                    var stripSpace = (height - 1 - singleStripSpace) / (count - 1) * j;
                    var stripBounds = stripViewModel.Model.Geometry.PathGeometry.Bounds;
                    var deltaY = -stripBounds.Y + stripSpace + y;
                    if (j == 0) 
                    {
                        deltaY = -stripBounds.Y + y;
                    }
                    else if (j == count - 1) 
                    {
                        deltaY = y + height - stripBounds.Y - stripBounds.Height - 1;
                    }
                    stripViewModel.Model.Geometry.offset(0, deltaY);
                    j++;
                }
            }

            // The command is executed only when some change was made.
            if (geometryCommand != null) 
            {
                geometryCommand.snapshot();
                ViewModel.executeCommand(geometryCommand);
            }
        }

        /// <summary>
        /// Live preview of the dialog's values as the selection rectangle.
        /// </summary>
        void OffsetStripsWindow_OffsetChanged(OffsetStripsWindow window) 
        {
            ViewModel.SelectionRect = new Rect(window.X, window.Y, window.Width, window.Height);
        }

        /// <summary>
        /// Rounds halves away from zero, so 2.5 gives 3 where the default Math.Round would give 2.
        /// </summary>
        double round(double a, int b) 
        {
            return Math.Round(a, b, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Applies one edited box: only its value is passed and the others as double.MinValue, so
        /// the remaining dimensions stay. Width and height below 2 are reset to 1 and applied as
        /// 1.1, which makes the target bounds size 0.1 rather than zero or negative.
        /// </summary>
        void SelectionPositionBox_ValueChanged(NumericEntryControl control) 
        {
            if (m_isUpdatingSelectionPositionInfo) return;
            var value = (double)control.Value;
            if (control == selectionWidthBox || control == selectionHeightBox) 
            {
                if (control.Value < 2) 
                {
                    control.Value = 1;
                    value = 1.1;
                }
            }

            positionSelectedStripsTo(control == selectionXBox ? value : double.MinValue, control == selectionYBox ? value : double.MinValue, control == selectionWidthBox ? value : double.MinValue, control == selectionHeightBox ? value : double.MinValue, false, false);
        }

        void offsetRightBtn_Click(object sender, RoutedEventArgs a) 
        {
            offsetSelectedStrips(1, 0);
        }

        void offsetLeftBtn_Click(object sender, RoutedEventArgs a) 
        {
            offsetSelectedStrips(-1, 0);
        }

        void offsetDownBtn_Click(object sender, RoutedEventArgs a) 
        {
            offsetSelectedStrips(0, 1);
        }

        void offsetUpBtn_Click(object sender, RoutedEventArgs a) 
        {
            offsetSelectedStrips(0, -1);
        }

        /// <summary>
        /// Nudges the selection one step. With the grid shown, the selection's top-left is snapped
        /// first: if the snap already moves it in the requested direction, only the snap is
        /// applied; otherwise it moves one grid square past the snap, not below 0, and an already
        /// aligned edge moves a full square. Example with a grid 10 wide, X 23 moving right: a snap
        /// to 30 moves 7, a snap to 20 moves to 30. Without the grid the step is 2 screen pixels in
        /// stage units, 0.5 at scale 4.
        /// </summary>
        void offsetSelectedStrips(double offsetX, double offsetY) 
        {
            var geometryCommand = new EditStripsGeometryCommand(getSelectedStrips().Select(c => c.Model))
            {
                MergeTag = Constants.myVeryOwnSecretTag_06
            };

            if (ViewModel.IsGridVisible) 
            {
                var rect = computeSelectedStripsBounds();
                //We snap the rect anyway, even if the strips doesn't currently snap to the grid, to allow freezing again the elements that are unfrozen. 
                double resultX;
                double resultY;
                ViewModel.computePointSnappedToGrid(rect.X, rect.Y, out resultX, out resultY, true);
                if (offsetX != 0) 
                {
                    if (Math.Sign(resultX - rect.X) == Math.Sign(offsetX)) 
                    {
                        //Sign is the same so we only remove the beginning offset 
                        offsetX = (resultX - rect.X);
                    } else 
                    {
                        offsetX = Model.Constants.restrainValue(resultX + offsetX * ViewModel.GridSquareWidth, 0, double.MaxValue) - rect.X;
                    }
                }

                if (offsetY != 0) 
                {
                    if (Math.Sign(resultY - rect.Y) == Math.Sign(offsetY)) 
                    {
                        //Sign is the same so we only remove the beginning offset 
                        offsetY = (resultY - rect.Y);
                    } else 
                    {
                        offsetY = Model.Constants.restrainValue(resultY + ((double)offsetY * ViewModel.GridSquareHeight), 0, double.MaxValue) - rect.Y;
                    }
                }
            } 
            else 
            {
                offsetX *= 2;
                offsetY *= 2;
                //Adapt the offset based on the zoom value. 
                offsetX /= scaleTransform.ScaleX;
                offsetY /= scaleTransform.ScaleY;
            }

            // Every selected strip gets the same offset, so the selection moves as one piece.
            Parallel.ForEach(getSelectedStrips(), c => c.Model.Geometry.offset(offsetX, offsetY));

            geometryCommand.snapshot();
            ViewModel.executeCommand(geometryCommand);
        }

        /// <summary>
        /// Deletes the selected models through the view model and reports any error to the user.
        /// </summary>
        void deleteSelectedStrips() 
        {
            try 
            {
                ViewModel.deleteFixtures(getSelectedStrips().Select(a => a.Model).ToList());
            } catch (Exception e) { m_mainView.EventHandler.onError(Localizer.errorTitle("error_title_could_not_delete", "Could not delete"), e); }
        }

        /// <summary>
        /// Opens the strip editing dialog with the selection, a default new universe one past the
        /// ACN output server's universe offset, and counts of matching fixtures in the other stages
        /// for the apply-to-others option.
        /// </summary>
        void editDMXStripBtn_Click(object sender, RoutedEventArgs a) 
        {
            var strips = getSelectedStrips().ToList();
            if (strips.Count == 0) return;
            var defaultNewUniverse = m_mainView.Console.OutputManager.ACNOutputServer.OutputUniverseOffset + 1;
            var d = new EditStripsDialog(m_mainView, ViewModel, strips, defaultNewUniverse);
            var selectedFixtures = strips.Select(l => l.Model).ToList();
            int nbOtherStagesToCheck;
            int nbStripsInOtherStages;
            EditFixturesAcrossStagesCommand.enumerateMatchingFixtures(
                m_mainView.StagesViewModel.Stages.Except(new StageViewModel[] { ViewModel }),
                selectedFixtures, out nbOtherStagesToCheck, out nbStripsInOtherStages); 
            d.Result.NbOtherStages = nbOtherStagesToCheck;
            d.Result.NbStripsInOtherStages = nbStripsInOtherStages;

            if (!d.ShowDialog().Value) return;

            // Re-patching or joining returns its own list of strips to edit, whose models replace
            // the selection's; the original strips are selected again.
            if (d.Result.RePatch || d.Result.JoinStrips) 
            {
                selectedFixtures = d.Result.RePatchStrips.Select(m => m.Model).ToList();
                selectStrips(strips);
            }

            // Universe spans are fixed only in strip break mode with a positive break count.
            var fixSpans = d.Result.DMXBreakUniverseMode == NewStripDialog.ViewModel.EDMXBreakUniverseMode.strips && d.Result.DMXBreakUniverseAfter > 0;

            try 
            {
                // Edits either this stage alone or also the matching fixtures in every other
                // stage.
                if (d.Result.ApplyToOtherStages) 
                {
                    ViewModel.editFixturesAndApplyToOtherStages(d.Result, selectedFixtures, fixSpans, m_mainView.StagesViewModel.Stages.Except(new StageViewModel[] { ViewModel }));
                }
                else 
                {
                    ViewModel.editFixtures(d.Result, selectedFixtures, fixSpans);
                }
            } catch (Exception e) { m_mainView.EventHandler.onError(Localizer.errorTitle("error_title_cannot_edit_strips", "Cannot edit strips"), e); }
        }

        /// <summary>
        /// Null whenever the DataContext is not a StageViewModel.
        /// </summary>
        StageViewModel ViewModel { get { return DataContext as StageViewModel; } }

        StripViewModel getFirstSelectedStrip() 
        {
            if (!getSelectedStrips().Any()) return null;
            return getSelectedStrips().First();
        }

        /// <summary>
        /// The selection is every strip in the filtered list with IsEditable set. It is a lazy
        /// query, so each call walks the list again, and strips hidden by the filter never count as
        /// selected.
        /// </summary>
        IEnumerable<StripViewModel> getSelectedStrips() 
        {
            return getViewFilteredStrips().Where(a => a.IsEditable);
        }

        /// <summary>
        /// Strips in the DataGrid's current order, with the filter applied.
        /// </summary>
        IEnumerable<StripViewModel> getViewFilteredStrips() 
        {
            return stripList.Items.Cast<StripViewModel>();
        }

        /// <summary>
        /// Opens the new-strip dialog, defaulting the universe type to the one all existing strips
        /// share when they share exactly one.
        /// </summary>
        void addStripBtn_Click(object sender, RoutedEventArgs a) 
        {
            var dialog = new NewStripDialog(m_mainView, ViewModel.Model);
            dialog.Result.init();

            if (ViewModel.Strips.Count > 0) 
            {
                if (ViewModel.Strips.GroupBy(h => h.DMXUniverseType).Count() == 1) dialog.Result.DMXUniverseType = ViewModel.Strips.First().DMXUniverseType;
            }

            if (!m_mainView.StagesViewModel.showDialog(dialog)) return;
            var viewModel = ViewModel;
            try 
            {
                var addedFixtures = viewModel.addFixtures(dialog.Result);
                if (addedFixtures.Any()) 
                {
                    // Moves the dialog result's start universe past the range just used. Example:
                    // added fixtures spanning universes 4 to 6 add 3.
                    var universeCountAdded = addedFixtures.Max(i => i.DMXLastUniverse) - addedFixtures.Min(j => j.DMXStartUniverse);
                    dialog.Result.DMXStartUniverse += universeCountAdded + 1;

                    // Once the stage holds more than 64 strips with ArtNet output, partial frames
                    // are switched on one time and the user is informed.
                    if (dialog.Result.DMXUniverseType == StripFixture.EDMXUniverseType.ArtNet && !turnedOnArtNetOptimize && ViewModel.Strips.Count > 64 && !m_mainView.Console.OutputManager.ArtnetOutputServer.SendPartialFrames) 
                    {
                        turnedOnArtNetOptimize = true;
                        m_mainView.Console.OutputManager.ArtnetOutputServer.SendPartialFrames = true;
                        m_mainView.EventHandler.onInfo(Constants.myVeryOwnSecretTag_07, "{TODO}");
                    }

                    // Scrolls to the first control point of the first added fixture.
                    makeSurePointIsVisible(addedFixtures.First().Geometry.ControlPoints.First());
                }
            }
            catch (Exception e) { m_mainView.EventHandler.onError(Localizer.errorTitle("title_error_cannot_add_strips", "Cannot add strip(s)"), e); }
        }

        /// <summary>
        /// Right-click with exactly one strip selected adds a control point under the mouse, if the
        /// strip has more than one LED and already has points; the event is then handled.
        /// </summary>
        void containerGrid_MouseRightButtonDown(object sender, MouseButtonEventArgs a) 
        {
            if (getSelectedStrips().Count() == 1) 
            {
                var strip = getFirstSelectedStrip();
                if (strip != null && strip.NbLeds > 1 && strip.Points.Count > 0) 
                {
                    var mousePosition = a.GetPosition(containerGrid);
                    strip.addPoint(mousePosition.X, mousePosition.Y);
                    a.Handled = true;
                }
            }
        }

        /// <summary>
        /// Ends any gesture: clears every mode flag, leaves selection mode, executes the command
        /// recorded for a strip drag, resets the cursor and releases capture. Clearing
        /// m_waitingToStartScroll first means a click that never dragged starts nothing.
        /// </summary>
        void containerGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs a) 
        {
            m_waitingToStartScroll = false;
            if (m_isScrolling) 
            {
                m_isScrollingTestingRect = false;
                m_isMovingStrips = false;
                m_isResizingStrips = false;
                m_isRotatingStrips = false;
                m_isScrolling = false;
                if (ViewModel.IsInSelectionMode) {
                    ViewModel.IsInSelectionMode = false;
                }
                if (m_scrollingCommand != null) 
                {
                    ViewModel.executeCommand(m_scrollingCommand);
                    m_scrollingCommand = null;
                }
                containerGrid.Cursor = null;
                a.Handled = true;
                Mouse.Capture(null);
            }
        }

        void containerGrid_MouseRightButtonUp(object sender, MouseButtonEventArgs a) 
        {
            containerGrid_MouseLeftButtonUp(sender, a);
        }

        /// <summary>
        /// Drives every drag gesture. Before one starts, a held left button with no capture becomes
        /// a rubber-band selection once the pointer has moved more than 10 / ZoomLevel stage units
        /// from the press, about 10 screen pixels; at zoom 2 that is 5 units. During a gesture, dx
        /// and dy are the distance from m_scrollStartPosition measured in m_scrollRelativeElement.
        /// </summary>
        void containerGridScrollViewer_MouseMove(object sender, MouseEventArgs a) 
        {
            if (!m_isScrolling) 
            {
                if (m_waitingToStartScroll && a.LeftButton == MouseButtonState.Pressed && Mouse.Captured == null) 
                {
                    Point current = a.GetPosition(containerGrid);
                    if ((m_scrollStartPosition - current).Length > 10 / ViewModel.ZoomLevel) 
                    {
                        startSelectionRect(m_scrollStartPosition);
                        m_isScrolling = true;

                        Mouse.Capture(containerGrid);
                    }
                }
                return;
            }

            // Panning and the rubber band keep the start fixed; rotating resets it after each step
            // and moving resets it when snapping, so there the distance becomes an increment.
            var mousePosition = a.GetPosition(m_scrollRelativeElement);
            var dx = mousePosition.X - m_scrollStartPosition.X;
            var dy = mousePosition.Y - m_scrollStartPosition.Y;

            // The screen-pixel drag is divided by the scale and added to the start position,
            // clamped so the rectangle stays inside the stage. Both axes use ScaleX, which
            // setScale keeps equal to ScaleY.
            if (m_isScrollingTestingRect) 
            {
                ViewModel.TestingRectX = (int)Model.Constants.restrainValue((dx / scaleTransform.ScaleX) + m_testingRectStartX, 0, ViewModel.Width - ViewModel.TestingRectWidth);
                ViewModel.TestingRectY = (int)Model.Constants.restrainValue((dy / scaleTransform.ScaleX) + m_testingRectStartY, 0, ViewModel.Height - ViewModel.TestingRectHeight);
            }
            else if (m_isMovingStrips) 
            {
                // realDX and realDY keep the raw drag direction; dx and dy are then recomputed as
                // the offset that puts the selection's top-left at the mouse minus the grab
                // offset, so the selection follows the pointer absolutely rather than by
                // increments.
                var realDX = dx;
                var realDY = dy;
                var bounds = computeSelectedStripsBounds(); 

                dx = mousePosition.X - bounds.Left - m_actionDeltaPosFromSelectionCorner.X;
                dy = mousePosition.Y - bounds.Top - m_actionDeltaPosFromSelectionCorner.Y;

                double resultX;
                double resultY;
                // Snapping to other strips' points takes priority over the grid, and its
                // correction is added to the offset.
                if (ViewModel.SnapControlPoints && ViewModel.computeAnyPointsSnappedToOtherStrips(getSelectedStrips(), dx, dy, out resultX, out resultY)) 
                {
                    dx += resultX;
                    dy += resultY;
                    m_scrollStartPosition = mousePosition;
                } 
                else if (ViewModel.IsGridVisible) 
                {
                    // Grid snap: the target bounds are clipped to the stage and the leading edge
                    // in the drag direction is snapped, left or top when moving back, right or
                    // bottom when moving forward. An axis with no movement keeps double.MaxValue
                    // and is zeroed, so the selection moves only along axes the pointer moved.
                    bounds.Offset(dx, dy);
                    bounds.Intersect(new Rect(0, 0, ViewModel.Width, ViewModel.Height));
                    
                    if (!bounds.IsEmpty) 
                    {
                        var stripSourcePositionX = double.MaxValue;
                        var stripSourcePositionY = double.MaxValue;

                        if (realDX < 0) 
                        {
                            stripSourcePositionX = bounds.Left;
                        } else if (realDX > 0) 
                        {
                            stripSourcePositionX = bounds.Right;
                        }

                        if (realDY < 0) 
                        {
                            stripSourcePositionY = bounds.Top;
                        } else if (realDY > 0) 
                        {
                            stripSourcePositionY = bounds.Bottom;
                        }

                        if (ViewModel.computePointSnappedToGrid(stripSourcePositionX, stripSourcePositionY, out resultX, out resultY)) 
                        {
                            var resultDX = stripSourcePositionX != double.MaxValue ? resultX - stripSourcePositionX : 0;
                            var resultDY = stripSourcePositionY != double.MaxValue ? resultY - stripSourcePositionY : 0;
                            dx += resultDX;
                            dy += resultDY;
                            m_scrollStartPosition = mousePosition;
                        }

                        if (stripSourcePositionX == double.MaxValue) 
                        {
                            dx = 0; 
                        }

                        if (stripSourcePositionY == double.MaxValue) 
                        {
                            dy = 0; 
                        }
                    }
                }

                // Applies the same offset to every selected strip, then auto-scrolls toward the
                // pointer and moves the widgets to the new bounds.
                Parallel.ForEach(getSelectedStrips(), b => b.Model.Geometry.offset(dx, dy));
                moveTowardThisPointIfOutOfView(mousePosition);
                updateManipulationWidgets();
            }
            else if (m_isResizingStrips) 
            {
                // Scale factors about the top-left corner that put the bottom-right at the mouse
                // minus the grab offset. Example: rect X 100 and width 50, mouse X 180, grab
                // offset 5: (180 - 100 - 5) / 50 = 1.5.
                var rect = computeSelectedStripsBounds();
                var scaleX = (mousePosition.X - rect.X - m_actionDeltaPosFromSelectionCorner.X) / rect.Width;
                var scaleY = (mousePosition.Y - rect.Y - m_actionDeltaPosFromSelectionCorner.Y) / rect.Height;
                // With the grid, the considered corner is clamped to the stage and snapped, and
                // the snapped position replaces the scale on each axis where snapping changed it.
                if (ViewModel.IsGridVisible) 
                {
                    //If we take the mouse position as a reference we would resize to the 
                    //dismissed mouse position only after it has reached the next grid square so we subtract the m_actionDeltaPosFromSelectionCorner
                    var consideredPositionX = Model.Constants.restrainValue(mousePosition.X - m_actionDeltaPosFromSelectionCorner.X, 0, ViewModel.Width - 1);
                    var consideredPositionY = Model.Constants.restrainValue(mousePosition.Y - m_actionDeltaPosFromSelectionCorner.Y, 0, ViewModel.Height - 1);
                    double resultX;
                    double resultY;

                    if (ViewModel.computePointSnappedToGrid(consideredPositionX, consideredPositionY,
                        out resultX, out resultY)) 
                    {
                        if (consideredPositionX != resultX) scaleX = (resultX - rect.X) / rect.Width;
                        if (consideredPositionY != resultY) scaleY = (resultY - rect.Y) / rect.Height;
                    }
                }

                // Tiny or negative results set the size to 0.1 units instead of flipping or
                // collapsing the selection.
                if (scaleX < 0.01 || Math.Abs(scaleX * rect.Width) <= 1) scaleX = 0.1 / rect.Width;
                if (scaleY < 0.01 || Math.Abs(scaleY * rect.Height) <= 1) scaleY = 0.1 / rect.Height; //We don't want to make scaling of less than 1 pixel 
                // Shift forces uniform scaling by copying the horizontal factor.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) > 0) 
                {
                    scaleY = scaleX;
                }

                if (scaleX != 1 || scaleY != 1) 
                {
                    Parallel.ForEach(getSelectedStrips(), a => 
                    {
                        // Every strip scales about the shared selection top-left.
                        a.Model.Geometry.TransformCenter = new Point(rect.Left, rect.Top);
                        a.Model.Geometry.scale(scaleX, scaleY);
                    });

                    // The top-left can drift from floating-point error; any drift over 0.001 is
                    // offset back so the anchor stays fixed.
                    var diff = computeSelectedStripsBounds();

                    var errorX = diff.X - rect.X;
                    var errorY = diff.Y - rect.Y;
                    if (Math.Abs(errorX) > 0.001 || Math.Abs(errorY) > 0.001) 
                    {
                        //We must have floating point error, we correct it.
                        Parallel.ForEach(getSelectedStrips(), a => 
                        {
                            a.Model.Geometry.offset(-errorX, -errorY);
                        });
                    }

                    moveTowardThisPointIfOutOfView(mousePosition);
                    updateManipulationWidgets();
                }
            }
            else if (m_isRotatingStrips) 
            {
                // Rotates by the change in angle around the cached centre between the previous and
                // current pointer positions. Steps of 0.1 degree or less are not applied and the
                // start point is kept, so slow movements add up until they pass the threshold.
                var center = m_lastTransformCenter;
                var angle = Model.Constants.angleBetweenTwoPoints(mousePosition.X - center.X, mousePosition.Y - center.Y, 0, 0);
                var oldAngle = Model.Constants.angleBetweenTwoPoints(mousePosition.X - center.X - dx, mousePosition.Y - center.Y - dy, 0, 0);
                var deltaAngle = angle - oldAngle;
                if (Math.Abs(deltaAngle) > 0.1) 
                {
                    Parallel.ForEach(getSelectedStrips(), a => a.Model.Geometry.RotationDegrees += deltaAngle);
                    m_scrollStartPosition = mousePosition;
                    updateSelectionInfo();
                }

                updateRotationBox();
                updateManipulationWidgets();
            }
            else if (ViewModel.IsInSelectionMode) 
            {
                // Rubber-band selection: the rectangle is normalised so any drag direction gives a
                // positive width and height.
                var x = Math.Min(m_scrollStartPosition.X, m_scrollStartPosition.X + dx);
                var y = Math.Min(m_scrollStartPosition.Y, m_scrollStartPosition.Y + dy);
                ViewModel.SelectionRect = new Rect(x, y, Math.Abs(dx), Math.Abs(dy));
                var selectionRect = ViewModel.SelectionRect;
                // Dragging right to left selects every strip whose path touches the rectangle's
                // outline or lies inside it; left to right selects only strips whose bounds the
                // rectangle fully contains.
                var inverseSelection = dx < 0;
                RectangleGeometry selectRectGeo = null;
                Pen outlinePen = null;
                if (inverseSelection) 
                {
                    // The geometry and 1-pixel pen are frozen once and reused for every strip's
                    // hit test.
                    selectRectGeo = new RectangleGeometry(selectionRect);
                    selectRectGeo.Freeze();
                    outlinePen = new Pen(Brushes.White, 1);
                    outlinePen.Freeze();
                }

                // Starts from the base selection, so a Control-drag adds to what was already
                // selected.
                var toSelect = new List<StripViewModel>(m_baseSelectedStrips);
                foreach (var strip in getViewFilteredStrips()) 
                {
                    if (inverseSelection) 
                    {
                        if (strip.Model.Geometry.PathGeometry.StrokeContainsWithDetail(outlinePen, selectRectGeo) ==
                            IntersectionDetail.Intersects ||
                            selectionRect.Contains(strip.Model.Geometry.PathGeometry.Bounds))
                            toSelect.Add(strip);
                    }
                    else if (selectionRect.Contains(strip.Model.Geometry.PathGeometry.Bounds)) 
                    {
                        toSelect.Add(strip);
                    }
                }

                selectStrips(toSelect);
                moveTowardThisPointIfOutOfView(mousePosition);
            }
            else 
            {
                // Panning: offsets are set from the offsets at the press minus the drag distance,
                // so the stage follows the pointer.
                scrollViewer.ScrollToHorizontalOffset(m_scrollStartHScrollPos - dx);
                scrollViewer.ScrollToVerticalOffset(m_scrollStartVScrollPos - dy);
            }
        }

        /// <summary>
        /// Handles presses in the scroll viewer margin; notes and the resize widget keep their own
        /// press handling, and presses inside containerGrid are left to its own handler.
        /// </summary>
        void StageView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs a) 
        {
            if (a.Source is NoteControl) return;
            var position = a.GetPosition(containerGrid);
            if (Mouse.DirectlyOver == resizeWidget) return;
            if (position.X < 0 || position.Y < 0 ||
                position.X >= containerGrid.RenderSize.Width ||
                position.Y >= containerGrid.RenderSize.Height) 
            {
                onMouseLeftButtonDown(a, true);
            }
        }

        void containerGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs a) 
        {
            onMouseLeftButtonDown(a, false);
        }

        /// <summary>
        /// True when either scrollbar is shown; a plain left drag then pans rather than drawing a
        /// selection rectangle.
        /// </summary>
        bool ScrollbarsVisible => scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible || 
            scrollViewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible;

        /// <summary>
        /// Begins a rubber-band selection at the press point in containerGrid coordinates; with
        /// Control held the existing selection becomes the base, so the rectangle adds to it.
        /// </summary>
        void startSelectionRect(Point position) 
        {
            m_scrollRelativeElement = containerGrid;
            m_scrollStartPosition = position;
            ViewModel.SelectionRect = new Rect(m_scrollStartPosition.X, m_scrollStartPosition.Y, 0, 0);
            ViewModel.IsInSelectionMode = true;
            m_isScrollingTestingRect = false; 
            containerGrid.Cursor = Cursors.Cross;
            if ((Keyboard.Modifiers & ModifierKeys.Control) > 0) 
            {
                m_baseSelectedStrips = getSelectedStrips().ToList();
            } 
            else 
            {
                m_baseSelectedStrips = new List<StripViewModel>();
            }
        }

        /// <summary>
        /// Chooses the gesture for a left press. Shift always starts a rubber band at once. Inside
        /// containerGrid, a testing rectangle drag or visible scrollbars start a pan measured in
        /// the scroll viewer. With no scrollbars the press only arms m_waitingToStartScroll. A
        /// margin press while scrollbars are shown starts nothing.
        /// </summary>
        public void onMouseLeftButtonDown(MouseButtonEventArgs e, bool outsideContainerGrid) 
        {
            var startScrolling = false;

            if ((Keyboard.Modifiers & ModifierKeys.Shift) > 0) 
            {
                startSelectionRect(e.GetPosition(containerGrid));
                startScrolling = true;
            }
            else if (!outsideContainerGrid && (m_isScrollingTestingRect || ScrollbarsVisible)) 
            {
                m_scrollRelativeElement = scrollViewer;
                m_scrollStartPosition = e.GetPosition(scrollViewer);
                m_scrollStartHScrollPos = scrollViewer.HorizontalOffset;
                m_scrollStartVScrollPos = scrollViewer.VerticalOffset;
                ViewModel.IsInSelectionMode = false;
                containerGrid.Cursor = Cursors.ScrollAll;
                startScrolling = true;
            }
            else if (!ScrollbarsVisible) 
            {
                m_scrollStartPosition = e.GetPosition(containerGrid);
                m_waitingToStartScroll = true;
            }
     
            if (startScrolling) {
                m_isScrolling = true;
                Mouse.Capture(containerGrid);
            }
        }

        /// <summary>
        /// In manual mode a press on the testing rectangle arms its drag; the ordinary press logic
        /// then starts a pan-style gesture, which MouseMove routes to the rectangle because
        /// m_isScrollingTestingRect is set.
        /// </summary>
        void testingRect_MouseLeftButtonDown(object sender, MouseButtonEventArgs a) 
        {
            if (ViewModel.Model.TestingRectMode == Model.Stage.ETestingRectMode.manual) 
            {
                m_isScrollingTestingRect = true;
                m_testingRectStartX = ViewModel.TestingRectX;
                m_testingRectStartY = ViewModel.TestingRectY;
            }

            containerGrid_MouseLeftButtonDown(sender, a);
        }

        /// <summary>
        /// Opens a colour picker for the testing colour. The mode switches to one colour while
        /// picking; live changes and acceptance write the RGB values, and cancelling restores the
        /// previous mode.
        /// </summary>
        void testingColorLabel_MouseDown(object sender, MouseButtonEventArgs a) 
        {
            a.Handled = true;

            var k = new ColorPickerWindow();
            k.Color = Color.FromRgb(ViewModel.TestingColorRed, ViewModel.TestingColorGreen, ViewModel.TestingColorBlue);
            k.ColorChanged += new EventHandler<Color>(colorPickerWindowForTestingColor_ColorChanged);

            var oldMode = ViewModel.Model.TestingColorMode;
            ViewModel.Model.TestingColorMode = Model.Stage.ETestingColorMode.oneColor;

            k.Accepted += (Color color) => 
            {
                colorPickerWindowForTestingColor_ColorChanged(this, color);
            };
            k.Cancelled += () => 
            {
                ViewModel.Model.TestingColorMode = oldMode;
            };
            k.Show();
        }

        void colorPickerWindowForTestingColor_ColorChanged(object sender, Color a) 
        {
            ViewModel.TestingColorRed = a.R;
            ViewModel.TestingColorGreen = a.G;
            ViewModel.TestingColorBlue = a.B;
        }

        /// <summary>
        /// Bulk updates also tell the view model through IsUpdatingSelectedStrips for their
        /// duration.
        /// </summary>
        void beginBulkUpdateSelection() 
        {
            m_isBulkUpdatingSelection = true;
            ViewModel.IsUpdatingSelectedStrips = true;
        }

        /// <summary>
        /// Calling the selection handler with null arguments takes its refresh branch, which
        /// invalidates the transform centre and updates the selection info and widgets once for the
        /// whole batch.
        /// </summary>
        void endBulkUpdateSelection() 
        {
            m_isBulkUpdatingSelection = false;
            //update the graphic
            stripList_SelectionChanged(null, null);
            ViewModel.IsUpdatingSelectedStrips = false;
        }

        /// <summary>
        /// A right-button release on the list is consumed and the list's context menu opened
        /// directly.
        /// </summary>
        void StripList_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs a) 
        {
            a.Handled = true;
            stripList.ContextMenu.PlacementTarget = stripList;
            stripList.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Turns DataGrid selection changes into IsEditable flags inside a bulk update. When an
        /// event reports both removed and added items, everything except the added items is
        /// deselected. Otherwise removed items are cleared, and if a multi-item removal leaves the
        /// grid's selection and the flags out of step, the flags are rebuilt from the grid's
        /// selected items. Added items are then flagged.
        /// </summary>
        void stripList_SelectionChanged(object sender, SelectionChangedEventArgs a) 
        {
            if (m_isBulkUpdatingSelection) return;
            if (a != null) 
            {
                beginBulkUpdateSelection();
                if (a.RemovedItems.Count > 0 && a.AddedItems.Count > 0) 
                {
                    //Weird behavior of the DataGrid, it sporadically inverts added and removed when you CTRL+click unselected items.

                    var toDeselect = getSelectedStrips().Except(a.AddedItems.Cast<StripViewModel>()).ToList();
                    foreach (var selectedStripView in toDeselect) 
                    {
                        selectedStripView.IsEditable = false;
                    }
                }
                else 
                {
                    foreach (StripViewModel selectedStripView in a.RemovedItems) 
                    {
                        selectedStripView.IsEditable = false;
                    }

                    //Weird behavior of the DataGrid when you use shift+Up or shift+Down even if you enable the multiple selection.
                    if (a.RemovedItems.Count > 1 && stripList.SelectedItems.Count != getSelectedStrips().Count()) 
                    {
                        foreach (var l in getSelectedStrips().Except(stripList.SelectedItems.Cast<StripViewModel>())) 
                        {
                            l.IsEditable = false;
                        }

                        foreach (StripViewModel selectedStripView in stripList.SelectedItems) 
                        {
                            selectedStripView.IsEditable = true;
                        }
                    }
                }

                // Control points are shown only while fewer than 50 strips are selected.
                ViewModel.CanShowControlPoints = getSelectedStrips().Count() + a.AddedItems.Count < 50;
                foreach (StripViewModel selectedStripView in a.AddedItems) 
                {
                    selectedStripView.IsEditable = true;
                }

                endBulkUpdateSelection();
            } 
            else 
            {
                invalidateTransformCenter();
                updateSelectionInfo();
            }
        }

        /// <summary>
        /// Builds the footer text: with more than one strip selected it counts the selection,
        /// otherwise all filtered strips, plus their LED total. Example: two selected strips of 30
        /// and 40 LEDs give "2 selected / 70 LED". The view model receives the selected LED count,
        /// a single strip's count, or 0 with no selection.
        /// </summary>
        void updateSelectionInfo() 
        {
            m_isUpdatingSelection = true;
            var totalLeds = 0;
            //One area for optimisation: computing each time the X Y positions and sizes is still probably absurdly slow for thousands of selected strips.
            foreach (var viewModel in getSelectedStrips().Count() > 1 ? getSelectedStrips() : getViewFilteredStrips()) 
            {
                totalLeds += viewModel.NbLeds;
            }
            var totalObjects = getSelectedStrips().Count() > 1 ? getSelectedStrips().Count() : stripList.Items.Count;
            var totalObjectsString = "";
            if (getSelectedStrips().Count() > 1) totalObjectsString = Localizer.T("selected_total_space", "{0} selected", totalObjects.ToString(CultureInfo.CurrentCulture));
            else totalObjectsString = Localizer.T("total_total_space", "{0} Total", totalObjects.ToString(CultureInfo.CurrentCulture));
            totalObjectsString += Localizer.T("slash_space_space_space_space_number_of_led", " / {0} LED", totalLeds.ToString(CultureInfo.CurrentCulture));
            selectionInfo.Text = totalObjectsString;
            ViewModel.setNbSelectedLEDs(getSelectedStrips().Count() > 1 ? totalLeds : getFirstSelectedStrip()?.NbLeds ?? 0);

            m_isUpdatingSelection = false;
            updateRotationBox();
            updateManipulationWidgets();
        }

        /// <summary>
        /// Refreshes the rotation box from the first selected strip, 0 with none, under the
        /// m_isUpdatingSelection guard so the new value is not applied as a rotation.
        /// </summary>
        void updateRotationBox() 
        {
            m_isUpdatingSelection = true;
            rotationBox.IsEnabled = ViewModel.CanModifyXY;
            rotationBox.Value = (decimal)(getFirstSelectedStrip()?.Model.Geometry.RotationDegrees ?? 0);

            m_isUpdatingSelection = false;
        }

        /// <summary>
        /// Places the selection frame and widgets on the canvas in stage coordinates: move widget
        /// above-left of the top-left, resize widget below-right, rotate widget above-right, with a
        /// gap of at least 1 unit that shrinks as the zoom multiplier grows. Also fills the
        /// position boxes and enables the nudge and flip buttons per axis permission.
        /// </summary>
        void updateManipulationWidgets() 
        {
            if (getSelectedStrips().Any()) 
            {
                var firstViewModel = getFirstSelectedStrip();
                var bounds = computeSelectedStripsBounds();
                Canvas.SetTop(resizeRect, bounds.Top);
                Canvas.SetLeft(resizeRect, bounds.Left);
                resizeRect.Width = bounds.Width + 1;
                resizeRect.Height = bounds.Height + 1;

                Canvas.SetTop(moveWidget, bounds.Top - moveWidget.Height);
                Canvas.SetLeft(moveWidget, bounds.Left - moveWidget.Width);
                var offset = Math.Max(1, 3 / ViewModel.ZoomMultiplier);
                Canvas.SetTop(resizeWidget, bounds.Bottom + offset);
                Canvas.SetLeft(resizeWidget, bounds.Right + offset);

                Canvas.SetTop(rotateWidget, bounds.Top - rotateWidget.Height);
                Canvas.SetLeft(rotateWidget, bounds.Right + offset);

                selectionInfoPanel.IsEnabled = true;
                // The guard keeps the writes into the boxes from triggering
                // SelectionPositionBox_ValueChanged.
                m_isUpdatingSelectionPositionInfo = true;

                if (ViewModel.TransformActAsGroup) 
                {
                    selectionInfoName.Content = Localizer.T("selection", "Selection");
                    updateSelectionSizes(bounds.X, bounds.Y, bounds.Width, bounds.Height);
                } 
                else 
                {
                    selectionInfoName.Content = Localizer.T("title_this_strip", "This strip");
                    var firstBounds = StripGeometry.computeBounds(new StripGeometry[] { firstViewModel.Model.Geometry });
                    updateSelectionSizes(firstBounds.X, firstBounds.Y, firstBounds.Width, firstBounds.Height);
                }

                m_isUpdatingSelectionPositionInfo = false;

                resizeRect.Visibility = Visibility.Visible;
                resizeWidget.Visibility = moveWidget.Visibility = ViewConstants.visibilityToBool(ViewModel.CanModifyX || ViewModel.CanModifyY);

                rotateWidget.Visibility = ViewConstants.visibilityToBool(ViewModel.CanModifyXY);
                // Resizing divides by the selection's width and height, so for a zero-size axis
                // the resize widget and frame are hidden.
                if (isSizeZero(bounds.Width) || isSizeZero(bounds.Height)) 
                {
                    resizeWidget.Visibility = resizeRect.Visibility = Visibility.Collapsed;
                }

                // A selection no bigger than one unit each way, after roundSize, offers no rotate
                // widget.
                if (roundSize(bounds.Width) <= 1 && roundSize(bounds.Height) <= 1) 
                {
                    rotateWidget.Visibility = Visibility.Collapsed;
                }

                // All widgets hide during a drag gesture.
                if (m_isResizingStrips || m_isMovingStrips || m_isRotatingStrips) 
                {
                    resizeWidget.Visibility = moveWidget.Visibility = rotateWidget.Visibility = Visibility.Collapsed;
                }
            } 
            else 
            {
                resizeWidget.Visibility = moveWidget.Visibility = rotateWidget.Visibility = resizeRect.Visibility = Visibility.Collapsed;
                selectionInfoPanel.IsEnabled = false;
            }

            offsetDownBtn.IsEnabled = offsetUpBtn.IsEnabled = flipVerticalBtn.IsEnabled = ViewModel.CanModifyY;
            offsetLeftBtn.IsEnabled = offsetRightBtn.IsEnabled = flipHorizontalBtn.IsEnabled = ViewModel.CanModifyX;
            offsetPreciseBtn.IsEnabled = ViewModel.CanModifyXY;

            updateAlignActions();
        }

        // Wires each align and distribute button to a click and its menu entry,
        // and refreshes their state when the reference frame changes.
        void wireAlignActions() 
        {
            // Local helpers: each button and its menu item call the same action with the captured
            // edge or axis.
            void wireAlign(StripAlignment.EEdge edge, Button button, MenuItem menuItem) 
            {
                button.Click += (s, e) => alignSelectedStrips(edge);
                menuItem.Click += (s, e) => alignSelectedStrips(edge);
            }
            void wireDistribute(StripAlignment.EAxis axis, Button button, MenuItem menuItem) 
            {
                button.Click += (s, e) => distributeSelectedStrips(axis);
                menuItem.Click += (s, e) => distributeSelectedStrips(axis);
            }

            wireAlign(StripAlignment.EEdge.Left, alignLeftBtn, alignLeftMenuItem);
            wireAlign(StripAlignment.EEdge.HorizontalCenter, alignCenterHBtn, alignCenterHMenuItem);
            wireAlign(StripAlignment.EEdge.Right, alignRightBtn, alignRightMenuItem);
            wireAlign(StripAlignment.EEdge.Top, alignTopBtn, alignTopMenuItem);
            wireAlign(StripAlignment.EEdge.VerticalMiddle, alignMiddleVBtn, alignMiddleVMenuItem);
            wireAlign(StripAlignment.EEdge.Bottom, alignBottomBtn, alignBottomMenuItem);

            wireDistribute(StripAlignment.EAxis.Horizontal, distributeHBtn, distributeHMenuItem);
            wireDistribute(StripAlignment.EAxis.Vertical, distributeVBtn, distributeVMenuItem);

            alignReferenceBox.SelectionChanged += (s, e) => updateAlignActions();
        }

        // Reference frame of the align/distribute actions: the stage bounds or the union of the selected strips.
        bool IsAlignRelativeToStage => alignReferenceBox.SelectedIndex == 1;

        /// <summary>
        /// Horizontal edges need X permission, vertical ones Y permission.
        /// </summary>
        bool canAlign(int count, bool horizontal) 
        {
            var allowed = horizontal ? ViewModel.CanModifyX : ViewModel.CanModifyY;
            // Aligning to the stage edges works on a single strip; the union alignment needs two.
            return allowed && count >= (IsAlignRelativeToStage ? 1 : 2);
        }

        /// <summary>
        /// Distributing along an axis needs that axis's permission and at least three selected
        /// strips.
        /// </summary>
        bool canDistribute(int count, StripAlignment.EAxis axis) 
        {
            var allowed = axis == StripAlignment.EAxis.Horizontal ? ViewModel.CanModifyX : ViewModel.CanModifyY;
            return allowed && count >= 3;
        }

        /// <summary>
        /// Enables the align and distribute controls from the selection count and the chosen
        /// reference; skipped before a view model is set.
        /// </summary>
        void updateAlignActions() 
        {
            if (ViewModel == null) return;

            var count = getSelectedStrips().Count();
            var canH = canAlign(count, true);
            var canV = canAlign(count, false);

            alignLeftBtn.IsEnabled = alignCenterHBtn.IsEnabled = alignRightBtn.IsEnabled = canH;
            alignLeftMenuItem.IsEnabled = alignCenterHMenuItem.IsEnabled = alignRightMenuItem.IsEnabled = canH;
            alignTopBtn.IsEnabled = alignMiddleVBtn.IsEnabled = alignBottomBtn.IsEnabled = canV;
            alignTopMenuItem.IsEnabled = alignMiddleVMenuItem.IsEnabled = alignBottomMenuItem.IsEnabled = canV;
            distributeHBtn.IsEnabled = distributeHMenuItem.IsEnabled = canDistribute(count, StripAlignment.EAxis.Horizontal);
            distributeVBtn.IsEnabled = distributeVMenuItem.IsEnabled = canDistribute(count, StripAlignment.EAxis.Vertical);
        }

        /// <summary>
        /// Aligns the selected strips' chosen edge to the reference, either the stage bounds or the
        /// union of the selection. The change is recorded in one command, executed only when record
        /// returns one.
        /// </summary>
        void alignSelectedStrips(StripAlignment.EEdge edge) 
        {
            var strips = getSelectedStrips().ToList();
            if (!canAlign(strips.Count, StripAlignment.isHorizontal(edge))) return;

            var geometries = strips.Select(a => a.Model.Geometry).ToList();
            var relativeToStage = IsAlignRelativeToStage;
            var reference = relativeToStage
                ? StripAlignment.stageReference(ViewModel.Width, ViewModel.Height)
                : StripGeometry.computeBounds(geometries);
            // Each strip aligns to the stage individually unless the strips act combined.
            var asOneUnit = relativeToStage && ViewModel.TransformActAsGroup;

            var geometryCommand = EditStripsGeometryCommand.record(
                strips.Select(a => a.Model), () => StripAlignment.align(geometries, edge, reference, asOneUnit));
            if (geometryCommand != null) ViewModel.executeCommand(geometryCommand);
        }

        /// <summary>
        /// Distributes the selected strips along the axis, recorded and executed the same way as
        /// alignment.
        /// </summary>
        void distributeSelectedStrips(StripAlignment.EAxis axis) 
        {
            var strips = getSelectedStrips().ToList();
            if (!canDistribute(strips.Count, axis)) return;

            var geometries = strips.Select(a => a.Model.Geometry).ToList();
            var geometryCommand = EditStripsGeometryCommand.record(
                strips.Select(a => a.Model), () => StripAlignment.distribute(geometries, axis));
            if (geometryCommand != null) ViewModel.executeCommand(geometryCommand);
        }

        /// <summary>
        /// Fills the position boxes: X and Y rounded, sizes shown as bounds plus one; size boxes
        /// are disabled for zero-size axes, and every box follows its axis permission.
        /// </summary>
        void updateSelectionSizes(double x, double y, double width, double height) 
        {
            selectionXBox.Value = (decimal)Math.Round(x);
            selectionYBox.Value = (decimal)Math.Round(y);
            selectionWidthBox.Value = (decimal)roundSize(width);
            selectionWidthBox.IsEnabled = !isSizeZero(width) && ViewModel.CanModifyX;
            selectionHeightBox.Value = (decimal)roundSize(height);
            selectionHeightBox.IsEnabled = !isSizeZero(height) && ViewModel.CanModifyY;
            selectionXBox.IsEnabled = ViewModel.CanModifyX;
            selectionYBox.IsEnabled = ViewModel.CanModifyY;
        }

        /// <summary>
        /// Displayed size: bounds size plus one, rounded. Example: 9.4 gives 10.
        /// </summary>
        double roundSize(double size) 
        {
            return Math.Round(size + 1);
        }

        /// <summary>
        /// Sizes up to 0.05 count as zero, as for a line lying along one axis.
        /// </summary>
        bool isSizeZero(double size) 
        {
            return size <= 0.05;
        }

        /// <summary>
        /// Moves the event subscriptions from the old view model to the new one. Both values being
        /// set at once throws, so a new stage can only be set after the DataContext has passed
        /// through null. The new stage's strips are copied into a FastObservableCollection kept in
        /// step by FixturesAdded and FixturesDeleted and sorted live by Index.
        /// </summary>
        void StageView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs a) 
        {
            var oldViewModel = a.OldValue as StageViewModel;
            if (oldViewModel != null) 
            {
                oldViewModel.FixturesCountChanged -= stageViewModel_FixturesCountChanged;
                oldViewModel.SelectRequested -= new StageViewModel.SelectRequestedHandler(stageViewModel_SelectRequested);
                oldViewModel.CommandExecuted -= new StageViewModel.CommandExecutedHandler(stageViewModel_CommandExecuted);
                oldViewModel.MoveTowardPointIfOutOfView -= StageViewModel_MoveTowardPointIfOutOfView;
                oldViewModel.MakeSurePointIsVisible -= StageViewModel_MakeSurePointIsVisible;
                oldViewModel.ZoomLevelChanged -= StageViewModel_ZoomLevelChanged;
                oldViewModel.FixturesAdded -= stageViewModel_FixturesAdded;
                oldViewModel.FixturesDeleted -= stageViewModel_FixturesDeleted;
                oldViewModel.TransformActAsGroupChanged -= StageViewModel_TransformActAsGroupChanged;
                oldViewModel.Model.IsLockedChanged -= Model_IsLockedOrHiddenChanged;
                oldViewModel.Model.IsHiddenChanged -= Model_IsLockedOrHiddenChanged;

                stageAccessBox.SelectionChanged -= StageAccessBox_SelectionChanged;

                // Releases the preview canvas effect and the note overlay tied to the old stage.
                ViewConstants.disposeShaderEffectRGBFilter(previewCanvas);
                noteOverlay.cleanup();
                oldViewModel.MainView.UITimerFired -= MainView_UITimerFired;
            }
            var newViewModel = a.NewValue as StageViewModel;
            if (newViewModel != null) 
            {
                if (oldViewModel != null)
                    throw new Exception(Constants.myVeryOwnSecretTag_08);

                newViewModel.FixturesCountChanged += stageViewModel_FixturesCountChanged;
                newViewModel.SelectRequested += new StageViewModel.SelectRequestedHandler(stageViewModel_SelectRequested);
                newViewModel.CommandExecuted += new StageViewModel.CommandExecutedHandler(stageViewModel_CommandExecuted);
                newViewModel.MoveTowardPointIfOutOfView += StageViewModel_MoveTowardPointIfOutOfView;
                newViewModel.MakeSurePointIsVisible += StageViewModel_MakeSurePointIsVisible;
                newViewModel.ZoomLevelChanged += StageViewModel_ZoomLevelChanged;
                newViewModel.FixturesAdded += stageViewModel_FixturesAdded;
                newViewModel.FixturesDeleted += stageViewModel_FixturesDeleted;
                newViewModel.TransformActAsGroupChanged += StageViewModel_TransformActAsGroupChanged;
                newViewModel.Model.IsLockedChanged += Model_IsLockedOrHiddenChanged;
                newViewModel.Model.IsHiddenChanged += Model_IsLockedOrHiddenChanged;
                // Syncs the access box to the new stage's lock and hidden state before its handler
                // is attached.
                Model_IsLockedOrHiddenChanged(null, false);
                
                stageAccessBox.SelectionChanged += StageAccessBox_SelectionChanged;

                var strips = new FastObservableCollection<StripViewModel>();
                strips.ReplaceItems(newViewModel.Strips);
                stripList.ItemsSource = strips;
                // Live sorting and filtering re-apply the sort and filter when strip properties
                // change.
                stripList.Items.IsLiveSorting = true;
                stripList.Items.IsLiveFiltering = true;
                stripList.Items.SortDescriptions.Add(new SortDescription("Index", ListSortDirection.Ascending));
                noteOverlay.setModel(newViewModel);
                updateSelectionInfo();

                newViewModel.MainView.UITimerFired += MainView_UITimerFired;
            }
        }

        void StageViewModel_TransformActAsGroupChanged(object sender, bool a) 
        {
            updateManipulationWidgets();
        }

        /// <summary>
        /// Index 0 is normal, 1 locked, 2 hidden; the guard stops the model's change events from
        /// writing the index back meanwhile.
        /// </summary>
        void StageAccessBox_SelectionChanged(object sender, SelectionChangedEventArgs a) 
        {
            m_isUpdatingStageAccess = true;
            switch (stageAccessBox.SelectedIndex) 
            {
                case 1: ViewModel.IsLocked = true; ViewModel.IsHidden = false; break;
                case 2: ViewModel.IsLocked = false; ViewModel.IsHidden = true; break;
                default: ViewModel.IsLocked = false; ViewModel.IsHidden = false; break;
            }
            m_isUpdatingStageAccess = false;
        }

        /// <summary>
        /// When raised off the UI thread the handler re-posts itself to the dispatcher. Hidden
        /// takes precedence over locked when both are set.
        /// </summary>
        void Model_IsLockedOrHiddenChanged(object sender, bool e) 
        {
            if (!Dispatcher.CheckAccess()) 
            {
                Dispatcher.BeginInvoke(new Action(() => Model_IsLockedOrHiddenChanged(sender, e)));
                return;
            }

            if (m_isUpdatingStageAccess) return;

            if (ViewModel.IsHidden) stageAccessBox.SelectedIndex = 2;
            else if (ViewModel.IsLocked) stageAccessBox.SelectedIndex = 1;
            else stageAccessBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Keeps the list collection in step with fixtures removed from the stage.
        /// </summary>
        void stageViewModel_FixturesDeleted(IEnumerable<StripViewModel> a) 
        {
            (stripList.ItemsSource as FastObservableCollection<StripViewModel>).RemoveItems(a.ToList(), a.Count());
        }

        /// <summary>
        /// Keeps the list collection in step with fixtures added to the stage.
        /// </summary>
        void stageViewModel_FixturesAdded(IEnumerable<StripViewModel> a) 
        {
            (stripList.ItemsSource as FastObservableCollection<StripViewModel>).AddItems(a.ToList(), a.Count());
        }

        /// <summary>
        /// After any command: invalidates the transform centre if the geometry command asks for it,
        /// then selects the command's modified fixtures if they belong to this stage, else its
        /// original fixtures if those do, and finally refreshes the info.
        /// </summary>
        void stageViewModel_CommandExecuted(StageViewModel a, Command.Command b) 
        {
            if (b is EditStripsGeometryCommand geometryCommand && geometryCommand.InvalidateTransformCenter) 
            {
                invalidateTransformCenter();
            }

            if (b is FixtureCommand fixtureCommand) 
            {
                IEnumerable<StripFixture> newSelection = null;
                if (fixtureCommand.ModifiedFixtures.Any() && ViewModel.findViewModel(fixtureCommand.ModifiedFixtures.First()) != null) 
                {
                    newSelection = fixtureCommand.ModifiedFixtures;
                }
                else if (fixtureCommand.OriginalFixtures.Any() && ViewModel.findViewModel(fixtureCommand.OriginalFixtures.First()) != null) 
                {
                    newSelection = fixtureCommand.OriginalFixtures;
                }

                if (newSelection != null) 
                {
                    // Reselects only when the count or the members differ, so an unchanged
                    // selection is not reset.
                    if (getSelectedStrips().Count() != newSelection.Count() ||
                        getSelectedStrips().Select(f => f.Model).Except(newSelection).Any()) 
                    {
                        selectStrips(newSelection);
                    }
                }
            }

            updateSelectionInfo();
        }

        /// <summary>
        /// Selection request from the canvas: Control toggles the strip in the current selection,
        /// otherwise it becomes the only selected strip; b also scrolls the canvas to it. Strips
        /// hidden by the filter are ignored.
        /// </summary>
        void stageViewModel_SelectRequested(StripViewModel a, bool b) 
        {
            if (!stripList.Items.Contains(a)) return;

            var l = new List<StripViewModel>();
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) 
            {
                l = getSelectedStrips().ToList();
                if (l.Contains(a)) l.Remove(a);
                else l.Add(a);
            } 
            else 
            {
                l.Add(a);
            }

            selectStrips(l);

            if (b) 
            {
                stripList_goToSelectionClick(null, null);
            }
        }

        /// <summary>
        /// Posts the strip copy to the dispatcher so it runs after the DataGrid's row clipboard
        /// handling.
        /// </summary>
        void stripList_CopyingRowClipboardContent(object sender, DataGridRowClipboardEventArgs a) 
        {
            Dispatcher.BeginInvoke(new Action(() => copySelectedStrips()));
        }

        /// <summary>
        /// Only marks the count dirty; MainView_UITimerFired does the refresh.
        /// </summary>
        void stageViewModel_FixturesCountChanged(StageViewModel a) 
        {
            m_needToUpdateFixtureCount = true;
        }

        /// <summary>
        /// True only for the duration of a Ctrl+wheel zoom, so setScale keeps the point under the
        /// pointer still.
        /// </summary>
        bool UseMousePositionForZoom { get; set; }

        /// <summary>
        /// double.MinValue marks a view that was never zoomed; its first show fits the stage.
        /// </summary>
        double m_zoomValue = double.MinValue;
        /// <summary>
        /// Zoom percentage mapped to a scale: up to 100 it is linear, above that each point counts
        /// five times. Example: 120 gives 1 + 0.2 * 5 = 2. The result is clamped to 0.001 to 6 and
        /// multiplied by ZoomMultiplier. A value of exactly 10, the wheel's minimum, is also capped
        /// at the fit scale so the whole stage stays visible.
        /// </summary>
        public double ZoomValue 
        {
            get { return m_zoomValue; }
            set 
            {
                if (value == m_zoomValue) return;

                var zoomTemp = value / 100;
                if (zoomTemp > 1) 
                {
                    zoomTemp = 1 + (zoomTemp - 1) * 5;
                }

                var scale = ViewModel.ZoomMultiplier * Model.Constants.restrainValue(zoomTemp, 0.001, 6);

                if (value == 10) 
                {
                    setScaleMakeSureEverythingIsVisible(scale);
                } 
                else 
                {
                    setScale(scale);
                }
                
                m_zoomValue = value;
                ZoomValueChanged?.Invoke(this);
                updateManipulationWidgets();
            }
        }

        /// <summary>
        /// Inverse of the ZoomValue mapping. Example: scale 2 with multiplier 1 gives ((2 - 1) / 5
        /// + 1) * 100 = 120; scale 0.5 gives 50.
        /// </summary>
        double convertScaleToZoomValue(double scale) 
        {
            scale /= ViewModel.ZoomMultiplier;
            if (scale > 1) 
            {
                return (((scale - 1) / 5) + 1) * 100;
            } 
            else 
            {
                return scale * 100;
            }
        }

        void setScaleMakeSureEverythingIsVisible(double scale) 
        {
            setScale(Math.Min(scale, computeScaleFull()));
        }

        /// <summary>
        /// Applies a new scale while adjusting the scroll offsets. With the mouse option, the stage
        /// point under the pointer stays there: new offset = point * newScale - mouseX + margin.
        /// Example: old scale 1, new scale 2, offset 0, mouse X 150, margin 50: stage point 100,
        /// new offset 100. Otherwise the stage point at the centre of the used viewport stays at
        /// the viewport centre.
        /// </summary>
        void setScale(double scale) 
        {
            var oldScale = scaleTransform.ScaleX;
            if (scale != oldScale) 
            {
                var currentOffsetH = scrollViewer.HorizontalOffset;
                var currentOffsetV = scrollViewer.VerticalOffset;

                var scrollOffsetH = currentOffsetH;
                var scrollOffsetV = currentOffsetV;

                if (UseMousePositionForZoom) 
                {
                    var mousePosition = Mouse.GetPosition(scrollViewer);

                    var oldZoomedOutX = (currentOffsetH + mousePosition.X - StageContainerMargin) / oldScale;
                    var oldZoomedOutY = (currentOffsetV + mousePosition.Y - StageContainerMargin) / oldScale;

                    var newZoomedOutX = (currentOffsetH + mousePosition.X - StageContainerMargin) / scale;
                    var newZoomedOutY = (currentOffsetV + mousePosition.Y - StageContainerMargin) / scale;

                    var diffX = newZoomedOutX - oldZoomedOutX;
                    var diffY = newZoomedOutY - oldZoomedOutY;

                    scrollOffsetH = currentOffsetH - diffX * scale;
                    scrollOffsetV = currentOffsetV - diffY * scale;
                } 
                else 
                {
                    //Weird experimental code made by trial and error. To redo all-over if the StageContainerMargin is set to a different value.
                    var usedWidth = Math.Min(scrollViewer.ViewportWidth, ViewModel.Width * oldScale);
                    var usedHeight = Math.Min(scrollViewer.ViewportHeight, ViewModel.Height * oldScale);

                    var zoomedOutX = (currentOffsetH + (usedWidth / 2)) / oldScale;
                    var zoomedOutY = (currentOffsetV + (usedHeight / 2)) / oldScale;

                    var viewScreenWidthHalf = scrollViewer.ViewportWidth / 2;
                    var viewScreenHeightHalf = scrollViewer.ViewportHeight / 2;
                
                    scrollOffsetH = zoomedOutX * scale - viewScreenWidthHalf;
                    scrollOffsetV = zoomedOutY * scale - viewScreenHeightHalf;
                }

                // Both axes always get the same scale; this file reads ScaleX for both axes in
                // places, such as the testing rectangle drag.
                scaleTransform.ScaleX = scale;
                scaleTransform.ScaleY = scale;

                scrollViewer.ScrollToHorizontalOffset(scrollOffsetH);
                scrollViewer.ScrollToVerticalOffset(scrollOffsetV);

                // If setting ZoomLevel raises ZoomLevelChanged, its handler returns early because
                // the transform already has this scale.
                ViewModel.ZoomLevel = scale;
                noteOverlay.setScale(scale);
            }
        }

        /// <summary>
        /// Zoom changes coming from the view model are converted to a zoom value unless the
        /// transform already has that scale.
        /// </summary>
        void StageViewModel_ZoomLevelChanged(object sender, double a) 
        {
            if (scaleTransform.ScaleX == a) return;
            ZoomValue = convertScaleToZoomValue(a);
        }

        /// <summary>
        /// Ctrl+wheel zooms around the pointer by 10 zoom points per 120-unit notch, kept within 10
        /// to 200; Shift+wheel scrolls sideways by the wheel delta in pixels.
        /// </summary>
        void ScrollViewer_MouseWheel(object sender, MouseWheelEventArgs a) 
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) > 0) 
            {
                UseMousePositionForZoom = true;
                var delta = (double)a.Delta / 120;
                var nz = Model.Constants.restrainValue(ZoomValue + delta * 10, 10, 200);
                ZoomValue = nz;
                UseMousePositionForZoom = false;
                a.Handled = true;
            } 
            else if (Keyboard.Modifiers == ModifierKeys.Shift) 
            {
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - a.Delta);
                a.Handled = true;
            }
        }

        /// <summary>
        /// Colour buttons carry an index in their Tag into this seven-colour table; choosing one
        /// switches the testing pattern to a single colour.
        /// </summary>
        void color_Click(object sender, RoutedEventArgs a) 
        {
            var i = Convert.ToInt32((sender as Button).Tag as string, CultureInfo.InvariantCulture);
            var roundedColor = new Color[] { Colors.Red, Colors.Yellow, Color.FromRgb(0, 255, 0), Colors.Cyan, Colors.Blue, Colors.White, Color.FromRgb(255, 191, 0) };
            var color = roundedColor[i];
            ViewModel.Model.TestingColorMode = Model.Stage.ETestingColorMode.oneColor;
            ViewModel.TestingColorRed = color.R;
            ViewModel.TestingColorGreen = color.G;
            ViewModel.TestingColorBlue = color.B;
        }

        void colorRainbow_Click(object sender, RoutedEventArgs a) 
        {
            ViewModel.Model.TestingColorMode = Model.Stage.ETestingColorMode.rainbow;
        }
        void colorGrayGradient_Click(object sender, RoutedEventArgs a) 
        {
            ViewModel.Model.TestingColorMode = Model.Stage.ETestingColorMode.grayGradient;
        }
        /// <summary>
        /// Testing rectangle presets switch to manual mode; the bar presets make a bar 10 percent
        /// of the stage plus one and span the other dimension. Example: a stage 300 wide gives a
        /// bar 31 wide.
        /// </summary>
        void sizeMaxWidth_Click(object sender, RoutedEventArgs a) 
        {
            ViewModel.Model.TestingRectMode = Model.Stage.ETestingRectMode.manual;
            ViewModel.TestingRectWidth = ViewModel.Width;
        }
        void sizeWidthBar_Click(object sender, RoutedEventArgs a) 
        {
            ViewModel.Model.TestingRectMode = Model.Stage.ETestingRectMode.manual;
            ViewModel.TestingRectHeight = ViewModel.Height;
            ViewModel.TestingRectWidth = (int)(ViewModel.Width * 0.1) + 1;
        }
        /// <summary>
        /// The moving presets hand the rectangle's position over to the slide modes instead of
        /// manual dragging.
        /// </summary>
        void sizeWidthMoving_Click(object sender, RoutedEventArgs a) 
        {
            ViewModel.Model.TestingRectMode = Model.Stage.ETestingRectMode.slideX;
        }
        void sizeMaxHeight_Click(object sender, RoutedEventArgs a) 
        {
            ViewModel.Model.TestingRectMode = Model.Stage.ETestingRectMode.manual;
            ViewModel.TestingRectHeight = ViewModel.Height;
        }
        void sizeHeightBar_Click(object sender, RoutedEventArgs a) 
        {
            ViewModel.Model.TestingRectMode = Model.Stage.ETestingRectMode.manual;
            ViewModel.TestingRectHeight = (int)(ViewModel.Height * 0.1) + 1;
            ViewModel.TestingRectWidth = ViewModel.Width;
        }
        void sizeHeightMoving_Click(object sender, RoutedEventArgs a) 
        {
            ViewModel.Model.TestingRectMode = Model.Stage.ETestingRectMode.slideY;
        }

        /// <summary>
        /// Selects every strip, composites included, that has a sub-fixture with LEDs outside the
        /// mapped stage area, reports the count and scrolls to the first one.
        /// </summary>
        void LEDsOutsideStage_MouseDown(object sender, MouseButtonEventArgs a) 
        {
            try 
            {
                var mapped = ViewModel.Model.MappedStrips;
                var outsideStrips = mapped.Where(i => i.AnyUnmappedPoints).Select(j => j.Source).ToList();
                var outsideStripsVM = ViewModel.Strips.Where(a =>
                    Model.Stage.enumerateAndExplodeComposites(new StripFixture[] { a.Model }).Any(b => outsideStrips.Contains(b))).ToList();

                if (!outsideStripsVM.Any()) return;
                selectStrips(outsideStripsVM);
                m_mainView.EventHandler.onInfo(Localizer.T("info_selecting_1_strip_outside_the_stage", "Selecting {0} strip outside the stage.", outsideStripsVM.Count.ToString(CultureInfo.CurrentCulture)), "");
                var a2 = outsideStripsVM.First().Model.getFocusPoint();
                makeSurePointIsVisible(a2);
            }
            catch (Exception e) { m_mainView.EventHandler.onError(Localizer.errorTitle("error_title_error_while_trying_to_find_strip_outside_of_the_stage_zone", "Error while trying to find strip outside of the stage zone."), e); }
        }
    }
}
