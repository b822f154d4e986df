/*
 * Code-behind for a stage editor control that shows a stage's LED strips both as a sortable,
 * filterable DataGrid list and as shapes on a zoomable canvas. It lets the user select, move,
 * resize, rotate, flip, offset, duplicate, group and edit those strips. Selection lives in each
 * StripViewModel's IsEditable flag: DataGrid selection events and the selectStrips helper keep
 * that flag and the grid's SelectedItems in step, and a bulk-update flag suppresses re-entry until
 * one final refresh. Canvas drags share a set of m_is* flags and a start position: a mouse-down
 * handler sets them and captures the mouse, containerGrid_MouseMove applies each move, and button
 * release clears them and executes the EditStripsGeometryCommand built when the drag began.
 * Whenever the DataContext changes, the view moves its subscriptions to the new StageViewModel's
 * events and mirrors fixture additions and deletions into its own ObservableCollection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using TalmeZa.Model;
using TalmeZa.Command;
using TalmeZa.Command.Console.Schedule;
using TalmeZa.Command.Stage;
using System.IO;
using TalmeZa.Model.Stage;
using System.Windows.Shapes;
using TalmeZa.View;
using TalmeZa.ViewModel.Stage;
using TalmeZa.View.Common;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using TalmeZa.ViewModel.Common;
using TalmeZa.View.Stage.Render;
using TalmeZa.ViewModel.Bridge;
using TalmeZa.Acn;
using MahApps.Metro.Controls;
using System.Windows.Threading;

namespace TalmeZa.View.Stage
{
  /// <summary>
  /// Interaction logic for StageView.xaml
  /// </summary>
  public partial class StageView : UserControl
  {
    #region Private Members

    /// <summary>
    /// Strip that selectStrips last chose to bring into view in the list; scrollStripListIntoView
    /// reads it when the deferred action fires.
    /// </summary>
    private StripViewModel m_stripViewToScrollIntoView;
    /// <summary>
    /// Created when the view becomes visible and disposed when it is hidden, so it is null while
    /// hidden and selectStrips then schedules no scroll. Each selection change pushes it back by
    /// 100 ms.
    /// </summary>
    private SnappyFiltering.DeferredAction m_deferredStripListScrollIntoViewAction;
    /// <summary>
    /// Cached pivot for group transforms. The (MinValue, MinValue) point is the "unset" marker:
    /// updateTransformCenter checks its X and, when unset, recomputes the pivot from the selection
    /// bounds.
    /// </summary>
    private Point m_lastTransformCenter = new Point(double.MinValue, double.MinValue);

    /// <summary>
    /// True during any drag: panning, rectangle selection, moving, resizing, guide sizing or
    /// testing-rect dragging. MouseMove does nothing unless it is set, and button release clears it
    /// together with the mode flags below.
    /// </summary>
    private bool m_isScrolling = false;
    private bool m_isScrollingTestingRect = false;
    private bool m_isMovingStrips = false;
    private bool m_isResizingStrips = false;
    private bool m_isResizingGuide = false;
    /// <summary>
    /// Built at the start of a move or resize drag from the selected strips' models, before any
    /// geometry changes, and executed then cleared on button release. It stays null for drags that
    /// edit no geometry, such as panning or selection.
    /// </summary>
    private EditStripsGeometryCommand m_scrollingCommand = null;
    /// <summary>
    /// Element whose coordinate space a drag is measured in. It is containerGrid for strip edits
    /// and rectangle selection, and scrollViewer for panning, so the pointer position does not
    /// shift as the content scrolls under it.
    /// </summary>
    private FrameworkElement m_scrollRelativeElement;
    private Point m_scrollStartPosition;
    /// <summary>
    /// Scroll offsets captured when a pan starts; MouseMove subtracts the pointer's travel from
    /// them.
    /// </summary>
    private double m_scrollStartHScrollPos;
    private double m_scrollStartVScrollPos;
    /// <summary>
    /// Testing rectangle position, in stage units, when a manual testing-rect drag began.
    /// </summary>
    private int m_testingRectStartX;
    private int m_testingRectStartY;

    /// <summary>
    /// While true, stripList_SelectionChanged ignores grid events. endBulkUpdateSelection clears it
    /// and calls the handler with null arguments to do one refresh.
    /// </summary>
    private bool m_isBulkUpdatingSelection;
    /// <summary>
    /// True while updateSelectionInfo writes rotationBox.Value, so rotationBox_ValueChanged does
    /// not treat that write as a user edit and rotate the strips.
    /// </summary>
    private bool m_isUpdatingSelection;

    /// <summary>
    /// Strips that were already selected when a Ctrl+Shift rectangle selection began; strips inside
    /// the rectangle are added to these on every move.
    /// </summary>
    private List<StripViewModel> m_baseSelectedStrips = new List<StripViewModel>();

    /// <summary>
    /// MinValue means no zoom has been applied yet; becoming visible in that state triggers
    /// zoomFull.
    /// </summary>
    private double m_zoomValue = double.MinValue;

    /// <summary>
    /// Pivot supplied by the view model's StartResizeGuideRequested event; guide size is measured
    /// from it.
    /// </summary>
    private Point m_resizingGuideCenter;

    /// <summary>
    /// Runs only while the view is visible and asks the view model to refresh its preview media.
    /// </summary>
    private DispatcherTimer m_refreshTimer;

    private IMainView m_mainView;

    #endregion

    #region Public events

      /// <summary>
      /// Raised by the ZoomValue setter only when the value actually changes.
      /// </summary>
      public delegate void ZoomValueChangedHandler(StageView view);
      public event ZoomValueChangedHandler ZoomValueChanged;
    #endregion

    #region Constructors

      /// <summary>
      /// Wires every control handler in code. The refresh timer is created here but only started
      /// from StageView_IsVisibleChanged.
      /// </summary>
      public StageView()
      {
      InitializeComponent();

      // Extended mode allows Ctrl and Shift multi-selection. Rows are selected whole because each
      // row is one strip.
      stripList.SelectionMode = System.Windows.Controls.DataGridSelectionMode.Extended;
      stripList.SelectionUnit = System.Windows.Controls.DataGridSelectionUnit.FullRow;
      stripList.SelectionChanged += new SelectionChangedEventHandler(stripList_SelectionChanged);

      stripList.EnableColumnVirtualization = true;
      stripList.EnableRowVirtualization = true;

      // The grid's built-in row copy is redirected to copySelectedStrips.
      stripList.CopyingRowClipboardContent += new EventHandler<DataGridRowClipboardEventArgs>(stripList_CopyingRowClipboardContent);

      // Intercepts Ctrl+C before the grid's own copy runs.
      stripList.PreviewKeyDown += new KeyEventHandler(StripList_PreviewKeyDown);

      resizeWidget.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(resizeWidget_PreviewMouseLeftButtonDown);
      moveWidget.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(MoveWidget_PreviewMouseLeftButtonDown);
      // The preview event on scrollViewer also sees clicks in the area around the stage, which
      // containerGrid's own MouseLeftButtonDown never receives.
      scrollViewer.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(StageView_PreviewMouseLeftButtonDown);
      containerGrid.MouseLeftButtonDown += new MouseButtonEventHandler(containerGrid_MouseLeftButtonDown);
      containerGrid.MouseMove += new MouseEventHandler(containerGrid_MouseMove);
      containerGrid.MouseLeftButtonUp += new MouseButtonEventHandler(containerGrid_MouseLeftButtonUp);
      containerGrid.MouseRightButtonUp += new MouseButtonEventHandler(containerGrid_MouseRightButtonUp);
      containerGrid.MouseRightButtonDown += new MouseButtonEventHandler(containerGrid_MouseRightButtonDown);
      testingRect.MouseLeftButtonDown += new MouseButtonEventHandler(testingRect_MouseLeftButtonDown);

      // Both buttons open the same new-strip dialog.
      addStripInstructionBtn.Click += new RoutedEventHandler(addStripBtn_Click);
      addStripBtn.Click += new RoutedEventHandler(addStripBtn_Click);
      editDMXStripBtn.Click += new RoutedEventHandler(editDMXStripBtn_Click);
      offsetUpBtn.Click += new RoutedEventHandler(offsetUpBtn_Click);
      offsetDownBtn.Click += new RoutedEventHandler(offsetDownBtn_Click);
      offsetLeftBtn.Click += new RoutedEventHandler(offsetLeftBtn_Click);
      offsetRightBtn.Click += new RoutedEventHandler(offsetRightBtn_Click);
      offsetPreciseBtn.Click += new RoutedEventHandler(offsetPreciseBtn_Click);
      flipHorizontalBtn.Click += new RoutedEventHandler(flipHorizontalBtn_Click);
      flipVerticalBtn.Click += new RoutedEventHandler(flipVerticalBtn_Click);
      duplicateStripBtn.Click += new RoutedEventHandler(duplicateStripBtn_Click);
      rotationBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(rotationBox_ValueChanged);
      editBackgroundBtn.Click += new RoutedEventHandler(editBackgroundBtn_Click);
      clearBackgroundBtn.Click += new RoutedEventHandler(clearBackgroundBtn_Click);
      mediaBtn.Click += new RoutedEventHandler(mediaBtn_Click);
      duplicateBtn.Click += new RoutedEventHandler(duplicateBtn_Click);
      resizeBtn.Click += new RoutedEventHandler(resizeBtn_Click);
      deleteBtn.Click += new RoutedEventHandler(deleteBtn_Click);
      previewBtn.Click += new RoutedEventHandler(previewBtn_Click);

      stripFilterBox.FilterChanged += new FilterBox.FilterChangedHandler(stripFilterBox_FilterChanged);

      DataContextChanged += new DependencyPropertyChangedEventHandler(StageView_DataContextChanged);

      // At 60 ms the timer ticks roughly sixteen times a second, at Render priority.
      m_refreshTimer = new DispatcherTimer(DispatcherPriority.Render);
      m_refreshTimer.Interval = new TimeSpan(0, 0, 0, 0, 60);
      m_refreshTimer.Tick += new EventHandler(m_refreshTimer_Tick);

      IsVisibleChanged += new DependencyPropertyChangedEventHandler(StageView_IsVisibleChanged);

      configTabControl.SelectionChanged += new SelectionChangedEventHandler(ConfigTabControl_SelectionChanged);

      // Starts with no cached transform center, then fills the selection summary and hides the
      // manipulation widgets before any DataContext has set the list's items.
      invalidateTransformCenter();
      updateSelectionInfo();
    }

    /// <summary>
    /// Begins a move drag. The command is built before any offset so it captures the strips' prior
    /// geometry. Capturing the mouse keeps moves outside the grid flowing to containerGrid. Marking
    /// the event handled keeps containerGrid's bubbling MouseLeftButtonDown from also starting a
    /// pan or a selection.
    /// </summary>
    void MoveWidget_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      m_scrollRelativeElement = containerGrid;
      m_scrollStartPosition = e.GetPosition(containerGrid);
      containerGrid.Cursor = moveWidget.Cursor;
      m_isScrolling = true;
      m_isMovingStrips = true;    
      m_scrollingCommand = new EditStripsGeometryCommand(getSelectedStrips().Select(s => s.Model));
      Mouse.Capture(containerGrid);
      e.Handled = true;

      // Hides the move widget for the duration of the drag, because m_isMovingStrips is now set.
      updateManipulationWidgets();
    }

    /// <summary>
    /// Begins a resize drag, set up the same way as a move. updateManipulationWidgets then hides
    /// the resize handle while it is being dragged.
    /// </summary>
    void resizeWidget_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      m_scrollRelativeElement = containerGrid;
      m_scrollStartPosition = e.GetPosition(containerGrid);
      containerGrid.Cursor = resizeWidget.Cursor;
      m_isScrolling = true;
      m_isResizingStrips = true;
      m_scrollingCommand = new EditStripsGeometryCommand(getSelectedStrips().Select(s => s.Model));
      Mouse.Capture(containerGrid);
      e.Handled = true;
      updateManipulationWidgets();
    }

    /// <summary>
    /// Does nothing with an empty selection; otherwise it passes the model objects, not the view
    /// models, to the view model's copy.
    /// </summary>
    private void copySelectedStrips()
    {
      var strips = getSelectedStrips();
      if (strips.Any())
      {
        ViewModel.copy(strips.Select(s => s.Model).ToList());
      }
    }

    /// <summary>
    /// The view model returns the new composite, or null when nothing was grouped. When a composite
    /// is created, the selection switches to that composite alone.
    /// </summary>
    private void GroupExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      var composite = ViewModel.groupFixtures(getSelectedStrips().Select(s => s.Model).ToList());
      if (composite != null)
      {
        selectStrips(new StripFixture[] { composite });
      }
      e.Handled = true;
    }

    /// <summary>
    /// Grouping needs at least two selected strips.
    /// </summary>
    private void GroupCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = getSelectedStrips().Count() > 1;
      e.Handled = true;
    }

    /// <summary>
    /// Only selected composites are ungrouped. The resulting fixtures are selected only when there
    /// are fewer than 100 of them; ungrouping into 150 fixtures, for example, leaves the selection
    /// untouched.
    /// </summary>
    private void UnGroupExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      var selectedComposites = getSelectedStrips().Where(s => s.IsComposite).Select(s => s.Model as StripFixtureComposite).ToList();
      var res = ViewModel.ungroupFixtures(selectedComposites);
      if (res.Count < 100)
      {
        selectStrips(res);
      }
      e.Handled = true;
    }

    private void UnGroupCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = getSelectedStrips().Any(s => s.IsComposite);
      e.Handled = true;
    }

    /// <summary>
    /// IsGridVisible also turns on grid snapping in containerGrid_MouseMove for moves and resizes.
    /// </summary>
    private void ToggleGridExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      ViewModel.IsGridVisible = !ViewModel.IsGridVisible;
      e.Handled = true;
    }

    private void ToggleGridCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = true;
      e.Handled = true;
    }

    /// <summary>
    /// Selects every strip that passes the current filter and is not selected. For example, with
    /// five visible strips of which two are selected, the other three become the selection. Strips
    /// hidden by the filter are never included.
    /// </summary>
    private void InvertSelectionExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      selectStrips(getViewFilteredStrips().Except(getSelectedStrips()), true);
      e.Handled = true;
    }

    private void InvertSelectionCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      // Items.Count counts only the strips that pass the filter.
      e.CanExecute = stripList.Items.Count > 0;
      e.Handled = true;
    }

    private void DeselectAllExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      deselectAllStrips();
      e.Handled = true;
    }

    private void DeselectAllCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = getSelectedStrips().Any();
      e.Handled = true;
    }

    private void SelectAllExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      // Selects only the strips that pass the filter, not every strip on the stage.
      selectStrips(getViewFilteredStrips());
      e.Handled = true;
    }

    private void SelectAllCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = stripList.Items.Count > 0;
      e.Handled = true;
    }

    private void DeleteStripsExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      deleteSelectedStrips();
      e.Handled = true;
    }

    private void DeleteStripsCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = getSelectedStrips().Any();
      e.Handled = true;
    }

    private void CopyExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      copySelectedStrips();
      e.Handled = true;
    }

    private void CopyCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = getSelectedStrips().Any();
      e.Handled = true;
    }

    private void PasteExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      // The view model returns the pasted fixtures so they can be selected.
      List<StripFixture> fixtures = ViewModel.paste();
      // Selection is queued on the dispatcher rather than done inline, so it runs after this
      // handler and the paste's own processing on the UI thread have finished.
      Dispatcher.BeginInvoke(new Action(() =>
      {
        selectStrips(fixtures);
      }));
      e.Handled = true;
    }

    private void PasteCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      // Enabled only when the clipboard holds data in the custom strip format.
      e.CanExecute = Clipboard.ContainsData("lighjams-led-strips");
    }

    /// <summary>
    /// Ctrl+C in the list copies the strips themselves, and handling the key stops the grid's text
    /// copy.
    /// </summary>
    void StripList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
      {
        e.Handled = true;
        copySelectedStrips();
      }
    }

    /// <summary>
    /// Any change to the filter terms re-applies the filter.
    /// </summary>
    void stripFilterBox_FilterChanged(FilterBox filterBox, string[] filters)
    {
      applyStripFilters();
    }

    /// <summary>
    /// Reassigning Filter makes the view re-evaluate every row. Deselecting all without focusing
    /// the list leaves keyboard focus where it was.
    /// </summary>
    private void applyStripFilters()
    {
      stripList.Items.Filter = isFixtureVisible;
      deselectAllStrips(false);
    }

    /// <summary>
    /// A strip is visible only when its GroupTotal contains every filter term; with no terms, every
    /// strip is visible. For example, with terms "left" and "bar", a strip named "Left Bar 2" shows
    /// and "Left Wall" is hidden.
    /// </summary>
    private bool isFixtureVisible(object o)
    {
      StripViewModel fixture = o as StripViewModel;


      foreach (string filter in stripFilterBox.Filters)
      {
        if (!isFixtureContainFilter(fixture, filter))
          return false;
      }

      return true;
    }

    private bool isFixtureContainFilter(StripViewModel fixture, string filter)
    {
      // The match is case-insensitive and may appear anywhere in the text.
      return fixture.GroupTotal.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1;
    }

    /// <summary>
    /// On show, it creates the deferred scroll action, starts the refresh timer with one immediate
    /// tick, and fits the stage if no zoom has been set yet. On hide, it stops the timer and
    /// disposes the deferred action so no pending scroll runs while hidden.
    /// </summary>
    void StageView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (IsVisible)
      {
        m_deferredStripListScrollIntoViewAction = SnappyFiltering.DeferredAction.Create(() => scrollStripListIntoView());
        m_refreshTimer.Start();
        m_refreshTimer_Tick(null, null);

        if (ZoomValue == double.MinValue)
        {
          // The fit is queued on the dispatcher instead of running inside the visibility change.
          Dispatcher.BeginInvoke(new Action(() =>
          {
            zoomFull();
          }));
        }

        this.Focus();
      }
      else
      {
        m_refreshTimer.Stop();
        if (m_deferredStripListScrollIntoViewAction != null)
        {
          m_deferredStripListScrollIntoViewAction.Dispose();
          m_deferredStripListScrollIntoViewAction = null;
        }
      }
    }

    /// <summary>
    /// Fits the stage plus a 65-unit margin in each dimension into the viewport and keeps the
    /// smaller of the two scales. For example, a 1000x600 viewport and a 935x400 stage give scaleX
    /// = 1000/1000 = 1 and scaleY = 600/465 ≈ 1.29. The scale 1 is kept, which gives ZoomValue 100.
    /// </summary>
    public void zoomFull()
    {
      double scaleX = scrollViewer.ViewportWidth / (ViewModel.Width + 65);
      double scaleY = scrollViewer.ViewportHeight / (ViewModel.Height + 65);
      ZoomValue = convertScaleToZoomValue(Math.Min(scaleX, scaleY));
    }

    void ConfigTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // SelectionChanged from nested selectors, such as the DataGrid, bubbles up to the tab
      // control; only the tab control's own changes are acted on.
      if (e.OriginalSource != configTabControl)
        return;


      // On the first tab, focus goes to the list, and the selected row becomes a focus scope that
      // holds focus, so keyboard navigation continues from that row. ContainerFromIndex returns
      // null for a row that has not been generated, and then only the list is focused.
      if (configTabControl.SelectedIndex == 0)
      {
        this.Dispatcher.BeginInvoke(new Action(() =>
          {
            stripList.Focus();
            if (stripList.SelectedIndex != -1)
            {
              DataGridRow row = (DataGridRow)stripList.ItemContainerGenerator.ContainerFromIndex(stripList.SelectedIndex);

              if (row != null)
              {
                row.SetValue(FocusManager.IsFocusScopeProperty, true);
                FocusManager.SetFocusedElement(row, row);
              }
            }
          }));
      }
    }

    /// <summary>
    /// Also called directly, with null arguments, when the view becomes visible.
    /// </summary>
    void m_refreshTimer_Tick(object sender, EventArgs e)
    {
      (this.DataContext as StageViewModel).refreshIfPreviewMediaVisible();
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Opens the media selector preset to the stage's current default media. Cancelling leaves the
    /// setting unchanged, and any error is reported through the main view's error handler.
    /// </summary>
    private void mediaBtn_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        var window = new TalmeZa.View.Media.MediaSelectorWindow(m_mainView.Console.MediaManager);
        window.SelectedSlotId = ViewModel.DefaultMediaId;
        if (!m_mainView.StagesViewModel.showDialog(window))
          return;
        ViewModel.DefaultMediaId = window.SelectedSlotId;
      }
      catch (Exception ex)
      {
        m_mainView.EventHandler.onError("Error setting stage's media", ex);
      }
    }

    /// <summary>
    /// Set by the owner. The dialog, error and console handlers all dereference it.
    /// </summary>
    public IMainView MainView
    {
      set { m_mainView = value; }
      get { return m_mainView; }
    }

    /// <summary>
    /// Opens an image file dialog, starting in the folder of the current background when a path is
    /// set. The chosen file becomes the view model's BackgroundPath; cancelling leaves it
    /// unchanged.
    /// </summary>
    private void editBackgroundBtn_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        var dialog = new System.Windows.Forms.OpenFileDialog();
        dialog.AddExtension = true;
        dialog.Filter = "Image (*.jpeg,*.jpg,*.png,*.gif)|*.jpeg;*.jpg;*.png;*.gif";
        dialog.Title = "Select a background image";
        if (ViewModel.Model.BackgroundPath != "")
          dialog.InitialDirectory = System.IO.Path.GetDirectoryName(ViewModel.Model.BackgroundPath);

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
          return;

        ViewModel.BackgroundPath = dialog.FileName;
      }
      catch (Exception ex)
      {
        m_mainView.EventHandler.onError("Error setting stage's background", ex);
      }
    }

    /// <summary>
    /// Clearing stores an empty path through the same property that the file chooser sets.
    /// </summary>
    private void clearBackgroundBtn_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        ViewModel.BackgroundPath = "";
      }
      catch (Exception ex)
      {
        m_mainView.EventHandler.onError("Error setting stage's background", ex);
      }
    }

    /// <summary>
    /// The view model asks for confirmation and performs the stage delete; any error is reported
    /// instead of thrown.
    /// </summary>
    private void deleteBtn_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        ViewModel.askForDelete();
      }
      catch (Exception ex)
      {
        m_mainView.EventHandler.onError("Error deleting stage", ex);
      }
    }

    private void resizeBtn_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        ViewModel.askForResize();
      }
      catch (Exception ex)
      {
        m_mainView.EventHandler.onError("Error resizing stage", ex);
      }
    }

    private void duplicateBtn_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        ViewModel.askForDuplicate();
      }
      catch (Exception ex)
      {
        m_mainView.EventHandler.onError("Error duplicating strips", ex);
      }
    }

    /// <summary>
    /// Returns at once for the value that updateSelectionInfo writes. The first selected strip
    /// takes the entered angle, and every other selected strip turns by the same delta. For
    /// example, if the first strip is at 30° and the others are at 10° and 45°, entering 40 gives
    /// 40°, 20° and 55°.
    /// </summary>
    void rotationBox_ValueChanged(NumericEntryControl control)
    {
      if (m_isUpdatingSelection)
        return;

      // InvalidateTransformCenter is false, so the cached group pivot survives this command and
      // repeated rotations keep turning about the same point even as the bounds change. MergeTag
      // "Rotate" tags the command for merging.
      var command = new EditStripsGeometryCommand(getSelectedStrips().Select(s => s.Model))
      {
        InvalidateTransformCenter = false,
        MergeTag = "Rotate",
      };

      updateTransformCenter();
      double rotationOffset = 0;
      var firstSelectedStrip = getFirstSelectedStrip();
      if (firstSelectedStrip != null)
      {
        rotationOffset = (double)control.Value - firstSelectedStrip.RotationDegrees;
        firstSelectedStrip.RotationDegrees = (double)control.Value;
      }
      foreach (var strip in getSelectedStrips())
      {
        if (strip != firstSelectedStrip)
          strip.RotationDegrees += rotationOffset;
      }

      // The snapshot is taken after the rotation so the command holds both the before and after
      // geometry.
      command.snapshot();
      ViewModel.executeCommand(command);
    }

    private void previewBtn_Click(object sender, RoutedEventArgs e)
    {
      // The monitor window is non-modal and is built from the stage model and the console's stage
      // merger.
      var window = new StageMonitorWindow(ViewModel.Model, m_mainView.Console.StageMerger);
      window.Show();
    }

    /// <summary>
    /// Suggests offsets so the copies land just after the selection. A selection spanning universes
    /// 3 to 5 suggests a universe offset of 3 and an address offset of 0. A selection only in
    /// universe 2, at addresses 1 to 150, suggests a universe offset of 0 and an address offset of
    /// 150.
    /// </summary>
    private void duplicateStripBtn_Click(object sender, RoutedEventArgs e)
    {
      var selectedStrips = getSelectedStrips().ToList();
      if (selectedStrips.Count == 0)
        return;

      int selectionMinUniverse = selectedStrips.Min(s => s.Model.DMXStartUniverse);
      int selectionMaxUniverse = selectedStrips.Max(s => s.Model.DMXLastUniverse);
      int selectionMinAddress = selectedStrips.Min(s => s.Model.DMXStartAddress);
      int selectionMaxAddress = selectedStrips.Max(s => s.Model.DMXLastAddress);

      var dialog = new DuplicateStripsDialog();
      dialog.Result.Group = "";
      dialog.Result.Group2 = selectedStrips.First().Group2;
      bool universeAfter = selectionMaxUniverse - selectionMinUniverse > 0;
      dialog.Result.DMXUniverseOffset = universeAfter ? selectionMaxUniverse - selectionMinUniverse + 1 : 0;
      // The bounds let the offset move the lowest universe down to 0 and the highest up to 511:
      // with universes 3 to 5, the range is -3 to 506.
      dialog.Result.MinUniverseOffset = -selectionMinUniverse;
      dialog.Result.MaxUniverseOffset = 512 - selectionMaxUniverse - 1;
      dialog.Result.DMXAddressOffset = universeAfter ? 0 : selectionMaxAddress - selectionMinAddress + 1;
      dialog.Owner = Application.Current.MainWindow;
      if (!m_mainView.StagesViewModel.showDialog(dialog))
        return;

      var stageViewModel = ViewModel;
      try
      {
        List<StripFixture> fixtures = stageViewModel.duplicateFixtures(dialog.Result, selectedStrips.Select(s => s.Model).ToList());
        // The duplicates are then selected through their view models.
        selectStrips(fixtures.Select(s => stageViewModel.findViewModel(s)));
      }
      catch (Exception ex)
      {
        m_mainView.EventHandler.onError("Error duplicating strips", ex);
      }
    }

    /// <summary>
    /// Passes an empty set, which takes selectStrips' clear-everything branch.
    /// </summary>
    private void deselectAllStrips(bool focusStripList = true)
    {
      selectStrips(new StripViewModel[] { }, focusStripList);
    }

    /// <summary>
    /// Maps each fixture to its StripViewModel through the view model before selecting.
    /// </summary>
    public void selectStrips(IEnumerable<StripFixture> fixtures)
    {
      selectStrips(fixtures.Select(f => ViewModel.findViewModel(f)));
    }

    /// <summary>
    /// Makes exactly the given strips the selection. Flags change inside a bulk update, so grid
    /// events raised by SelectedItems.Remove are ignored, and endBulkUpdateSelection then does one
    /// refresh. The scroll target is the last added strip, or the last requested strip when nothing
    /// was added.
    /// </summary>
    private void selectStrips(IEnumerable<StripViewModel> strips, bool focusStripList = true)
    {
      beginBulkUpdateSelection();
      if (strips.Any())
      {
        // Both differences are materialised before any flag changes, because getSelectedStrips is
        // lazy and reads IsEditable.
        var addedStrips = strips.Except(getSelectedStrips()).ToList();
        var removedStrips = getSelectedStrips().Except(strips).ToList();

        foreach (var removedStrip in removedStrips)
        {
          removedStrip.IsEditable = false;
        }
        foreach (var removedStrip in stripList.SelectedItems.Cast<StripViewModel>().Where(s => removedStrips.Contains(s)).ToList())
        {
          stripList.SelectedItems.Remove(removedStrip);
        }
        foreach (var newStrip in addedStrips)
        {
          newStrip.IsEditable = true;
        }
        if (addedStrips.Count > 0 || removedStrips.Count > 0)
        {
          m_stripViewToScrollIntoView = addedStrips.Count > 0 ? addedStrips.Last() : strips.Last();
          if (m_deferredStripListScrollIntoViewAction != null)
          {
            m_deferredStripListScrollIntoViewAction.Defer(TimeSpan.FromMilliseconds(100));
          }
        }
      }
      else
      {
        // An empty request clears the flag on every strip of the stage, including strips hidden by
        // the filter, and empties the grid's selection.
        foreach (var item in ViewModel.Strips)
        {
          item.IsEditable = false;
        }
        stripList.SelectedItems.Clear();
      }

      endBulkUpdateSelection();

      if (focusStripList)
        stripList.Focus();
    }

    private void scrollStripListIntoView()
    {
      if (m_stripViewToScrollIntoView != null)
      {
        stripList.ScrollIntoView(m_stripViewToScrollIntoView);
      }
    }

    private void invalidateTransformCenter()
    {
      m_lastTransformCenter = new Point(double.MinValue, double.MinValue);
    }

    /// <summary>
    /// In group mode, it reuses the cached pivot or computes the center of the selection's union
    /// bounds and caches it; every selected strip then uses that one point. Otherwise, each strip
    /// pivots about its own center. Rotations and flips keep the cache, so a sequence of them
    /// shares a fixed pivot.
    /// </summary>
    private void updateTransformCenter()
    {
      var stageVM = ViewModel;
      Point center = new Point();
      if (stageVM.TransformActAsGroup)
      {

        if (m_lastTransformCenter.X != double.MinValue)
        {
          center = m_lastTransformCenter;
        }
        else
        {
          center = StripGeometry.computeCenter(computeSelectedStripsBounds());
        }

        m_lastTransformCenter = center;
      }

      var strips = getSelectedStrips().ToList();
      foreach (StripViewModel strip in strips)
      {
        if (stageVM.TransformActAsGroup)
        {
          strip.Model.Geometry.TransformCenter = center;
        }
        else
        {
          strip.Model.Geometry.TransformCenter = strip.Model.Geometry.computeCenter();
        }
      }
    }

    /// <summary>
    /// Union of the selected strips' geometries, in stage units.
    /// </summary>
    private Rect computeSelectedStripsBounds()
    {
      return StripGeometry.computeBounds(getSelectedStrips().Select(s => s.Model.Geometry));
    }


    /// <summary>
    /// Indexing counts only filtered strips in the list's current order. (2, 1) picks zero-based
    /// positions 1, 3, 5…, so from visible rows A to E it selects B and D.
    /// </summary>
    private void stripList_selectEvenClick(object sender, RoutedEventArgs e)
    {
      selectStripsModulo(2, 1);
    }

    /// <summary>
    /// (2, 0) picks zero-based positions 0, 2, 4…, so from visible rows A to E it selects A, C and
    /// E.
    /// </summary>
    private void stripList_selectOddClick(object sender, RoutedEventArgs e)
    {
      selectStripsModulo(2, 0);
    }

    private void selectStripsModulo(int modulo, int result)
    {
      var strips = new List<StripViewModel>();
      int i = 0;
      foreach (var strip in getViewFilteredStrips())
      {
        if ((i % modulo) == result)
        {
          strips.Add(strip);
        }
        i++;
      }
      selectStrips(strips);
    }

    /// <summary>
    /// Each strip flips about the TransformCenter that updateTransformCenter has just set, so in
    /// group mode the whole selection mirrors about one point.
    /// </summary>
    private void flipVerticalBtn_Click(object sender, RoutedEventArgs e)
    {
      var command = new EditStripsGeometryCommand(getSelectedStrips().Select(s => s.Model))
      {
        InvalidateTransformCenter = false,
      };

      updateTransformCenter();
      foreach (StripViewModel strip in getSelectedStrips())
      {
        strip.Model.Geometry.flipVertical();
      }

      command.snapshot();
      ViewModel.executeCommand(command);
    }

    private void flipHorizontalBtn_Click(object sender, RoutedEventArgs e)
    {
      var command = new EditStripsGeometryCommand(getSelectedStrips().Select(s => s.Model))
      {
        InvalidateTransformCenter = false,
      };

      updateTransformCenter();
      foreach (StripViewModel strip in getSelectedStrips())
      {
        strip.Model.Geometry.flipHorizontal();
      }

      command.snapshot();
      ViewModel.executeCommand(command);
    }
    
    /// <summary>
    /// Prefills the dialog with the selection bounds rounded to three decimals, shown with one unit
    /// added to width and height; that unit is subtracted again before scaling. While the dialog is
    /// open, OffsetChanged draws the target rectangle live through SelectionRect in selection mode.
    /// </summary>
    private void offsetPreciseBtn_Click(object sender, RoutedEventArgs e)
    {
      if (!getSelectedStrips().Any())
        return;

      var bounds = computeSelectedStripsBounds();

      var window = new OffsetStripsWindow(ViewModel.Width, ViewModel.Height);
      window.X = round(bounds.X, 3);
      window.Y = round(bounds.Y, 3);
      window.Width = round(bounds.Width + 1, 3);
      window.Height = round(bounds.Height + 1, 3);
      window.OffsetChanged += window_OffsetChanged;
      ViewModel.IsInSelectionMode = true;
      window_OffsetChanged(window);

      bool showResult = window.ShowDialog().Value;
      window.OffsetChanged -= window_OffsetChanged;
      ViewModel.IsInSelectionMode = false;
      if (showResult == false)
        return;

      // Positioning is done iteratively to mitigate rounding errors caused by float mathematics
      EditStripsGeometryCommand command = null;
      bool transformed;
      int nbTries = 0;
      do
      {
        transformed = false;

        nbTries++;
        bounds = computeSelectedStripsBounds();
        // For example, bounds at X 10.0004 round to 10.0, so a target X of 12 gives an offset of
        // 2. A width of 99 is shown as 100, and entering 200 gives scaleX = 199/99 ≈ 2.0101.
        var offsetX = window.X - round(bounds.X, 3);
        var offsetY = window.Y - round(bounds.Y, 3);
        // Near-zero width or height keeps a scale of 1 on that axis rather than dividing by almost
        // nothing.
        var scaleX = bounds.Width > 1e-05 ? ((window.Width - 1) / round(bounds.Width, 3)) : 1;
        var scaleY = bounds.Height > 1e-05 ? (window.Height - 1) / round(bounds.Height, 3) : 1;
        // In a do-while loop, continue jumps to the loop condition; transformed is still false
        // there, so the loop ends once the bounds match the target.
        if (scaleX == 1 && scaleY == 1 && offsetX == 0 && offsetY == 0)
          continue;
        transformed = true;
        // The command is created lazily, so a dialog accepted without changes creates no command.
        // Its before-state is captured before the first change.
        if (command == null)
        {
          command = new EditStripsGeometryCommand(getSelectedStrips().Select(s => s.Model));
        }

        foreach (StripViewModel strip in getSelectedStrips())
        {
          if (scaleX != 1 || scaleY != 1)
          {
            // Scaling is anchored at the bounds' top-left corner, and the offset is applied
            // afterwards.
            strip.Model.Geometry.TransformCenter = new Point(bounds.X, bounds.Y);
            strip.Model.Geometry.scale(scaleX, scaleY);
          }
          strip.Model.Geometry.offset(offsetX, offsetY);
        }

      } while (transformed && nbTries < 20);

      if (command != null)
      {
        command.snapshot();
        ViewModel.executeCommand(command);
      }
    }

    void window_OffsetChanged(OffsetStripsWindow window)
    {
      ViewModel.SelectionRect = new Rect(window.X, window.Y, window.Width, window.Height);
    }

    /// <summary>
    /// Adds 0.5 and truncates toward zero. round(2.34567, 3) gives (int)2346.17 / 1000 = 2.346, and
    /// round(-1.2345, 3) gives (int)(-1234.0) / 1000 = -1.234.
    /// </summary>
    private double round(double n, int nbDecimals)
    {
      return (int)(n * Math.Pow(10, nbDecimals) + 0.5) / Math.Pow(10, nbDecimals);
    }

    private void offsetRightBtn_Click(object sender, RoutedEventArgs e)
    {
      // Each arrow button moves the selection by 2 screen pixels; offsetSelectedStrips converts
      // that amount to stage units.
      offsetSelectedStrips(+2, 0);
    }

    private void offsetLeftBtn_Click(object sender, RoutedEventArgs e)
    {
      offsetSelectedStrips(-2, 0);
    }

    private void offsetDownBtn_Click(object sender, RoutedEventArgs e)
    {
      offsetSelectedStrips(0, +2);
    }

    private void offsetUpBtn_Click(object sender, RoutedEventArgs e)
    {
      offsetSelectedStrips(0, -2);
    }

    /// <summary>
    /// Dividing by the current scale makes a step the same size on screen at any zoom; at scale 4,
    /// a 2-pixel step is 0.5 stage units. MergeTag "Offset" tags the command for merging.
    /// </summary>
    private void offsetSelectedStrips(double offsetX, double offsetY)
    {
      var command = new EditStripsGeometryCommand(getSelectedStrips().Select(s => s.Model))
      {
        MergeTag = "Offset",
      };

      offsetX = offsetX / scaleTransform.ScaleX;
      offsetY = offsetY / scaleTransform.ScaleY;

      foreach (StripViewModel strip in getSelectedStrips())
      {
        strip.Model.Geometry.offset(offsetX, offsetY);
      }

      command.snapshot();
      ViewModel.executeCommand(command);
    }

    private void deleteSelectedStrips()
    {
      try
      {
        // The view model receives a materialised list of the selected models; any failure is
        // reported instead of thrown.
        ViewModel.deleteFixtures(getSelectedStrips().Select(s => s.Model).ToList());
      }
      catch (Exception ex)
      {
        m_mainView.EventHandler.onError("Error deleting strips", ex);
      }
    }

    /// <summary>
    /// Prefills the dialog from the first selected strip. For sACN strips, the universe is shown
    /// shifted by the ACN server's output offset plus one: with an offset of 0, a stored universe 0
    /// shows as 1. Per-LED universe breaking is offered only when that strip breaks after some LEDs
    /// and no selected strip is composite.
    /// </summary>
    private void editDMXStripBtn_Click(object sender, RoutedEventArgs e)
    {
      List<StripViewModel> selectedStrips = getSelectedStrips().ToList();
      if (selectedStrips.Count == 0)
        return;

      int deviceOffset = m_mainView.Console.OutputManager.ACNServer.OutputUniverseOffset + 1;
      int universeOffset = (selectedStrips.First().DMXUniverseType == StripFixture.EDMXUniverseType.sACN) ? deviceOffset : 0;

      var editStripsWindow = new EditStripsDialog(m_mainView);
      editStripsWindow.Result.NotComposite = !selectedStrips.Any(s => s.IsComposite);
      editStripsWindow.Result.DMXUniverseType = selectedStrips.First().DMXUniverseType;
      editStripsWindow.Result.ACNStartUniverse = deviceOffset;
      editStripsWindow.Result.Group = selectedStrips.First().Group;
      editStripsWindow.Result.Group2 = selectedStrips.First().Group2;
      editStripsWindow.Result.StripType = selectedStrips.First().StripType;
      editStripsWindow.Result.NbLeds = selectedStrips.First().NbLeds;
      editStripsWindow.Result.LEDType = selectedStrips.First().LEDType;
      editStripsWindow.Result.DMXStartAddress = selectedStrips.First().DMXStartAddress;
      editStripsWindow.Result.DMXStartUniverse = selectedStrips.First().DMXStartUniverse + universeOffset;
      editStripsWindow.Result.MultipleStrips = selectedStrips.Count > 1;
      if (selectedStrips.First().DMXBreakUniverseAfter > 0 && editStripsWindow.Result.NotComposite)
      {
        editStripsWindow.Result.DMXBreakUniverseMode = EditStripsDialog.ViewModel.EDMXBreakUniverseMode.LEDs;
        editStripsWindow.Result.DMXBreakUniverseAfter = selectedStrips.First().DMXBreakUniverseAfter;
      }
      else
      {
        editStripsWindow.Result.DMXBreakUniverseAfter = 0;
        editStripsWindow.Result.DMXBreakUniverseMode = EditStripsDialog.ViewModel.EDMXBreakUniverseMode.strips;
      }

      var selectedFixtures = selectedStrips.Select(s => s.Model).ToList();
      int nbOtherStages;
      int nbStripsInOtherStages;
      // Counts matching fixtures on the other stages so the dialog can offer to apply the same
      // edit there.
      var otherStages = m_mainView.StagesViewModel.Stages.Except(new StageViewModel[] { ViewModel });
      EditFixturesAcrossStagesCommand.enumerateMatchingFixtures(otherStages, selectedFixtures, out nbOtherStages, out nbStripsInOtherStages);
      editStripsWindow.Result.NbOtherStages = nbOtherStages;
      editStripsWindow.Result.NbStripsInOtherStages = nbStripsInOtherStages;

      if (!m_mainView.StagesViewModel.showDialog(editStripsWindow))
        return;

      // The dialog's delete choice removes the selection instead of editing it.
      if (editStripsWindow.Result.Deleted)
      {
        deleteSelectedStrips();
        return;
      }

      // Universe breaks are recomputed only in per-strip mode with a positive break count.
      bool calculateBreakUniverse = editStripsWindow.Result.DMXBreakUniverseMode == EditStripsDialog.ViewModel.EDMXBreakUniverseMode.strips
        && editStripsWindow.Result.DMXBreakUniverseAfter > 0;

      try
      {
        if (editStripsWindow.Result.ApplyToOtherStages)
        {
          ViewModel.editFixturesAndApplyToOtherStages(editStripsWindow.Result, selectedFixtures, calculateBreakUniverse, otherStages);
        }
        else
        {
          ViewModel.editFixtures(editStripsWindow.Result, selectedFixtures, calculateBreakUniverse);
        }
      }
      catch (Exception ex)
      {
        m_mainView.EventHandler.onError("Error editing strips", ex);
      }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Null whenever the DataContext is not a StageViewModel.
    /// </summary>
    private StageViewModel ViewModel { get { return this.DataContext as StageViewModel; } }

    private StripViewModel getFirstSelectedStrip()
    {
      if (!getSelectedStrips().Any())
        return null;

      return getSelectedStrips().First();
    }

    /// <summary>
    /// The selection is the filtered list items whose IsEditable flag is set, so a flagged strip
    /// hidden by the filter never counts. The query is lazy and re-reads the flags on every
    /// enumeration.
    /// </summary>
    private IEnumerable<StripViewModel> getSelectedStrips()
    {
      return getViewFilteredStrips().Where(s => s.IsEditable);
    }

    private IEnumerable<StripViewModel> getViewFilteredStrips()
    {
      return stripList.Items.Cast<StripViewModel>();
    }

    /// <summary>
    /// The dialog's start universe defaults to the ACN server's output offset plus one. New strips
    /// are placed in the visible part of the stage, in stage units: at scale 2, a horizontal offset
    /// of 400 and an 800-pixel viewport on a 1000-wide stage give X = 200 and width = min(1000,
    /// 400) = 400.
    /// </summary>
    private void addStripBtn_Click(object sender, RoutedEventArgs e)
    {
      var dialog = new NewStripDialog(m_mainView);
      dialog.Result.ACNStartUniverse = m_mainView.Console.OutputManager.ACNServer.OutputUniverseOffset + 1;

      if (!m_mainView.StagesViewModel.showDialog(dialog))
        return;
      var stageViewModel = ViewModel;
      Rect drawingArea = new Rect(scrollViewer.HorizontalOffset / scaleTransform.ScaleX, scrollViewer.VerticalOffset / scaleTransform.ScaleY,
        Math.Min(stageViewModel.Width, scrollViewer.ViewportWidth / scaleTransform.ScaleX), Math.Min(stageViewModel.Height, scrollViewer.ViewportHeight / scaleTransform.ScaleY));

      try
      {
        List<StripFixture> res = stageViewModel.addFixtures(dialog.Result, drawingArea);

        if (res.Count > 0)
        {
          // nbUniverses is the span minus one: fixtures from universe 4 to 6 give 2, so the start
          // universe moves up by 3.
          int nbUniverses = res.Max(s => s.DMXLastUniverse) - res.Min(s => s.DMXStartUniverse);
          dialog.Result.DMXStartUniverse += nbUniverses + 1; // For next add
        }
        // Only results of fewer than 100 fixtures are selected.
        if (res.Count < 100)
        {
          selectStrips(res.Select(s => stageViewModel.findViewModel(s)));
        }
      }
      catch (Exception ex)
      {
        m_mainView.EventHandler.onError("Error adding strips", ex);
      }
    }

    /// <summary>
    /// A right click with exactly one strip selected adds a point at the pointer, in containerGrid
    /// units. The strip must have more than one LED and at least one existing point, and marking
    /// the event handled stops further processing.
    /// </summary>
    void containerGrid_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (getSelectedStrips().Count() == 1)
      {
        var strip = getFirstSelectedStrip();
        if (strip != null && strip.NbLeds > 1 && strip.Points.Count > 0)
        {
          var mousePosition = e.GetPosition(containerGrid);
          strip.addPoint(mousePosition.X, mousePosition.Y);
          e.Handled = true;
        }
      }
    }

    /// <summary>
    /// Ends whatever drag is active: it clears every mode flag, leaves selection mode, executes the
    /// pending geometry command, restores the cursor and releases the capture. A click that started
    /// no drag passes through untouched.
    /// </summary>
    void containerGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      if (m_isScrolling)
      {
        m_isScrollingTestingRect = false;
        m_isMovingStrips = false;
        m_isResizingGuide = false;
        m_isResizingStrips = false;
        m_isScrolling = false;
        if (ViewModel.IsInSelectionMode)
        {
          ViewModel.IsInSelectionMode = false;
        }
        if (m_scrollingCommand != null)
        {
          ViewModel.executeCommand(m_scrollingCommand);
          m_scrollingCommand = null;
        }
        containerGrid.Cursor = null;
        e.Handled = true;
        Mouse.Capture(null);
      }
    }

    /// <summary>
    /// Releasing the right button ends a drag in the same way.
    /// </summary>
    void containerGrid_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
      containerGrid_MouseLeftButtonUp(sender, e);
    }

    /// <summary>
    /// Modes are checked in a fixed order: testing rect, strip move, strip resize, guide resize,
    /// rectangle selection, and otherwise panning. Offsets are the pointer's travel from the
    /// anchor, measured in the coordinate space of m_scrollRelativeElement.
    /// </summary>
    void containerGrid_MouseMove(object sender, MouseEventArgs e)
    {
      if (m_isScrolling)
      {
        var mousePosition = e.GetPosition(m_scrollRelativeElement);

        var offsetX = (mousePosition.X - m_scrollStartPosition.X);
        var offsetY = (mousePosition.Y - m_scrollStartPosition.Y); 
        if (m_isScrollingTestingRect)
        {
          // Testing rectangle move
          ViewModel.TestingRectX = (int)Constants.restrainValue(offsetX / scaleTransform.ScaleX + m_testingRectStartX, 0, ViewModel.Width - ViewModel.TestingRectWidth);
          // The offset is converted to stage units, added to the start position and clamped so the
          // rectangle stays on the stage. On a 1000-wide stage with a 100-wide rectangle that
          // starts at 850, a 200-unit drag gives 1050, which is clamped to 900.
          ViewModel.TestingRectY = (int)Constants.restrainValue(offsetY / scaleTransform.ScaleX + m_testingRectStartY, 0, ViewModel.Height - ViewModel.TestingRectHeight);
        }
        else if (m_isMovingStrips)
        {
          if (ViewModel.IsGridVisible)
          {
            // The snapping reference is the leading edge of the selection in the direction of
            // travel: the left edge when moving left, the right edge when moving right. MaxValue
            // marks an axis with no movement, and that axis gets no snap.
            var bounds = computeSelectedStripsBounds();
            bounds.Offset(offsetX, offsetY);

            double referenceX = Double.MaxValue;
            double referenceY = Double.MaxValue;
            if (offsetX < 0)
            {
              referenceX = bounds.Left;
            }
            else if (offsetX > 0)
            {
              referenceX = bounds.Right;
            }

            if (offsetY < 0)
            {
              referenceY = bounds.Top;
            }
            else if (offsetY > 0)
            {
              referenceY = bounds.Bottom;
            }

            double snappedX;
            double snappedY;
            if (ViewModel.computePointSnappedToGrid(referenceX, referenceY, out snappedX, out snappedY))
            {
              // For example, a right edge that would land at 47 with a grid point at 50 gives a
              // snap offset of +3, added to the move.
              double snapOffsetX = (referenceX == Double.MaxValue) ? 0 : (snappedX - referenceX);
              double snapOffsetY = (referenceY == Double.MaxValue) ? 0 : (snappedY - referenceY);
              // On an axis that snapped, the anchor stays where it was, so the next move is
              // measured from the same point. On other axes, it advances to the pointer, so each
              // move applies only the new travel.
              mousePosition = new Point(snapOffsetX != 0 ? m_scrollStartPosition.X : mousePosition.X, snapOffsetY != 0 ? m_scrollStartPosition.Y : mousePosition.Y);
              offsetX += snapOffsetX;
              offsetY += snapOffsetY;
            }
          }
          foreach (StripViewModel strip in getSelectedStrips())
          {
            strip.Model.Geometry.offset(offsetX, offsetY);
          }
          m_scrollStartPosition = mousePosition;
          updateManipulationWidgets();
        }
        else if (m_isResizingStrips)
        {
          var bounds = computeSelectedStripsBounds();
          // The scale factor is the grown size over the current size: a 100-wide selection dragged
          // 50 to the right gives 1.5. With the grid shown, the factor instead puts the right or
          // bottom edge on the snapped pointer position.
          double scaleX = (offsetX + bounds.Width) / bounds.Width;
          double scaleY = (offsetY + bounds.Height) / bounds.Height;
          if (ViewModel.IsGridVisible)
          {
            double targetX = mousePosition.X;
            double targetY = mousePosition.Y;
            double snappedX;
            double snappedY;
            if (ViewModel.computePointSnappedToGrid(targetX, targetY, out snappedX, out snappedY))
            {
              scaleX = (snappedX - bounds.X) / bounds.Width;
              scaleY = (snappedY - bounds.Y) / bounds.Height;
            }
          }
          // A factor below 0.01, or one that would leave the selection 1 unit or less, is ignored
          // on that axis and set to 1.
          if (scaleX < 0.01 || Math.Abs(scaleX * bounds.Width) <= 1)
          {
            scaleX = 1;
          }
          if (scaleY < 0.01 || Math.Abs(scaleY * bounds.Height) <= 1)
          {
            scaleY = 1;
          }
          // With Shift held, the vertical factor copies the horizontal one for a uniform resize.
          if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
          {
            scaleY = scaleX;
          }
          if (scaleX == 1 && scaleY == 1)
          {
            // Nothing changes and the anchor is not advanced, so the pointer's travel keeps
            // accumulating until it produces a valid factor.
            return;
          }
          foreach (StripViewModel strip in getSelectedStrips())
          {
            strip.Model.Geometry.TransformCenter = new Point(bounds.Left, bounds.Top);
            strip.Model.Geometry.scale(scaleX, scaleY);
          }
          // Resizing may induce automatic horizontal correction of x < bounds.X because RotationCenter was originaly (0, 0).
          // Find the deviation point and offset so the resized selection keeps aligned with original selection bounds
          var newBounds = computeSelectedStripsBounds();
          var offsetDeviationX = newBounds.X - bounds.X;
          var offsetDeviationY = newBounds.Y - bounds.Y;
          if (Math.Abs(offsetDeviationX) > 0.001 || Math.Abs(offsetDeviationY) > 0.001)
          {
            foreach (StripViewModel strip in getSelectedStrips())
            {
              strip.Model.Geometry.offset(-offsetDeviationX, -offsetDeviationY);
            }
          }
          m_scrollStartPosition = mousePosition;
          updateManipulationWidgets();
        }
        else if (m_isResizingGuide)
        {
          foreach (StripViewModel strip in ViewModel.Strips)
          {
            // Every strip on the stage, not only the selected ones, gets a guide size equal to
            // twice the pointer's distance from the pivot. For example, a pointer 30 across and 40
            // down from the pivot gives a size of 100.
            strip.GuideSize = 2 * Math.Abs((mousePosition - m_resizingGuideCenter).Length);
          }
        }
        else if (ViewModel.IsInSelectionMode)
        {
          // The rectangle is normalised, so it can be dragged in any direction from the anchor.
          double left = Math.Min(m_scrollStartPosition.X, m_scrollStartPosition.X + offsetX);
          double top = Math.Min(m_scrollStartPosition.Y, m_scrollStartPosition.Y + offsetY);
          ViewModel.SelectionRect = new Rect(left, top, Math.Abs(offsetX), Math.Abs(offsetY));

          var selectionWindow = ViewModel.SelectionRect;
          var newlySelectedStrips = new List<StripViewModel>(m_baseSelectedStrips);
          foreach (StripViewModel strip in getViewFilteredStrips())
          {
            // A strip is added only when its whole path bounds lie inside the rectangle, and every
            // move replaces the selection with the base strips plus the current hits.
            if (selectionWindow.Contains(strip.Fixture.Geometry.PathGeometry.Bounds))
            {
              newlySelectedStrips.Add(strip);
            }
          }

          selectStrips(newlySelectedStrips);
        }
        else
        {
          // Dragging moves the content with the pointer, so the scroll offsets move opposite to
          // the pointer's travel.
          scrollViewer.ScrollToHorizontalOffset(m_scrollStartHScrollPos - offsetX);
          scrollViewer.ScrollToVerticalOffset(m_scrollStartVScrollPos - offsetY);
        }
      }
    }

    /// <summary>
    /// Clicks directly on the resize handle are left to that handle's own handler. A click outside
    /// the container grid on any side starts the common handler with outsideContainerGrid set,
    /// where only a Shift rectangle selection can begin.
    /// </summary>
    void StageView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      var mousePosition = e.GetPosition(containerGrid);

      if (Mouse.DirectlyOver == resizeWidget)
      {
        return;
      }

      bool IsRightOrBelowStage = mousePosition.X < 0 || mousePosition.Y < 0 || mousePosition.X >= containerGrid.RenderSize.Width || mousePosition.Y >= containerGrid.RenderSize.Height;
      if (IsRightOrBelowStage)
      {
        onMouseLeftButtonDown(e, true);
      }
    }

    void containerGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      onMouseLeftButtonDown(e, false);
    }

    /// <summary>
    /// With Shift held, it starts a rectangle selection; adding Ctrl keeps the current selection as
    /// the base. Without Shift, and only inside the grid, it starts a pan when a scrollbar is
    /// visible or when a testing-rect drag is armed. Any other click starts no drag.
    /// </summary>
    public void onMouseLeftButtonDown(MouseButtonEventArgs e, bool outsideContainerGrid)
    {
      Keyboard.Focus(stripList);
      if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
      {
        m_scrollRelativeElement = containerGrid;
        m_scrollStartPosition = e.GetPosition(containerGrid);
        ViewModel.SelectionRect = new Rect(m_scrollStartPosition.X, m_scrollStartPosition.Y, 0, 0);
        ViewModel.IsInSelectionMode = true;
        // A Shift click on the testing rectangle cancels its drag, so the rectangle selection
        // wins.
        m_isScrollingTestingRect = false;
        containerGrid.Cursor = Cursors.Cross;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
          m_baseSelectedStrips = getSelectedStrips().ToList();
        }
        else
        {
          m_baseSelectedStrips = new List<StripViewModel>();
        }
        e.Handled = true;
      }
      else if (outsideContainerGrid == false)
      {
        if (m_isScrollingTestingRect || scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible
        || scrollViewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
        {
          // A testing-rect drag takes this pan setup, so its offsets are in screen pixels;
          // MouseMove then converts them to stage units.
          m_scrollRelativeElement = scrollViewer;
          m_scrollStartPosition = e.GetPosition(scrollViewer);
          m_scrollStartHScrollPos = scrollViewer.HorizontalOffset;
          m_scrollStartVScrollPos = scrollViewer.VerticalOffset;
          ViewModel.IsInSelectionMode = false;
          containerGrid.Cursor = Cursors.ScrollAll;
          e.Handled = true;
        }
      }
      // Any started drag sets m_isScrolling and captures the mouse on containerGrid, so moves and
      // the button release reach its handlers.
      if (e.Handled)
      {
        m_isScrolling = true;
        Mouse.Capture(containerGrid);
      }
    }

    /// <summary>
    /// Dragging is armed only in manual testing-rect mode; in other modes the click behaves like an
    /// ordinary click on the grid.
    /// </summary>
    void testingRect_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (ViewModel.Model.TestingRectMode == ETestingRectMode.manual)
      {
        m_isScrollingTestingRect = true;
        m_testingRectStartX = ViewModel.TestingRectX;
        m_testingRectStartY = ViewModel.TestingRectY;
      }
      containerGrid_MouseLeftButtonDown(sender, e);
    }

    /// <summary>
    /// Pairs with endBulkUpdateSelection; grid selection events are ignored between the two calls.
    /// </summary>
    private void beginBulkUpdateSelection()
    {
      m_isBulkUpdatingSelection = true;
    }
    private void endBulkUpdateSelection()
    {
      m_isBulkUpdatingSelection = false;
      // The null arguments make the handler take its refresh branch.
      stripList_SelectionChanged(null, null);
    }


    /// <summary>
    /// Null arguments, coming from endBulkUpdateSelection, mean refresh: the cached pivot is
    /// dropped and the summary and widgets are rebuilt. A real grid event updates the strips'
    /// IsEditable flags to match and then refreshes through endBulkUpdateSelection.
    /// </summary>
    void stripList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (m_isBulkUpdatingSelection)
        return;

      if (e != null)
      {
        // Standard selection case
        beginBulkUpdateSelection();

        // When items are both removed and added, as in a plain click that replaces the selection,
        // every strip outside the added set is cleared. This includes strips flagged through
        // canvas selection but not present in the grid's SelectedItems.
        if (e.RemovedItems.Count > 0 && e.AddedItems.Count > 0)
        {
          foreach (var item in getSelectedStrips().Except(e.AddedItems.Cast<StripViewModel>()))
          {
            item.IsEditable = false;
          }
        }
        else
        {
          foreach (StripViewModel removedStrip in e.RemovedItems)
          {
            removedStrip.IsEditable = false;
          }
        }
        foreach (StripViewModel newStrip in e.AddedItems)
        {
          // Newly selected strips take the current zoom scale before they become editable.
          newStrip.ZoomLevel = scaleTransform.ScaleX;
          newStrip.IsEditable = true;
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
    /// With more than one strip selected, it reports the selection's strips and LEDs, for example
    /// "3 strips selected, 180 LEDs" for three 60-LED strips. Otherwise it reports every filtered
    /// strip, for example "12 strips, 720 LEDs".
    /// </summary>
    private void updateSelectionInfo()
    {
      m_isUpdatingSelection = true;
      int totalLeds = 0;
      var totalStrips = stripList.Items.Count;
      int selectedStrips = getSelectedStrips().Count();
      foreach (StripViewModel item in (selectedStrips > 1) ? getSelectedStrips() : getViewFilteredStrips())
      {
        totalLeds += item.NbLeds;
      }
      int trippedStrips = selectedStrips > 1 ? selectedStrips : totalStrips;


      selectionInfo.Text = String.Format("{0} {1}{2}, {3} {4}",
        trippedStrips, ViewConstants.pluralize("strip", trippedStrips), (selectedStrips > 1) ? " selected" : "",
        totalLeds, ViewConstants.pluralize("LED", totalLeds));
      // The box shows the first selected strip's rotation, or 0 when nothing is selected, while
      // the guard flag is set.
      rotationBox.Value = (decimal)(getFirstSelectedStrip()?.Model.Geometry.RotationDegrees ?? 0);
      m_isUpdatingSelection = false;

      updateManipulationWidgets();
    }

    /// <summary>
    /// Fits the outline to the selection bounds. It places the move handle above and to the left,
    /// outside the corner by its own size plus ZoomLevel, and the resize handle below and to the
    /// right with a gap of 3 plus ZoomLevel. A selection 1 unit or less in either dimension hides
    /// the outline and resize handle but keeps the move handle, and the handle being dragged is
    /// also hidden.
    /// </summary>
    private void updateManipulationWidgets()
    {
      if (getSelectedStrips().Any())
      {
        var bounds = computeSelectedStripsBounds();

        Canvas.SetTop(resizeRect, bounds.Top);
        Canvas.SetLeft(resizeRect, bounds.Left);
        resizeRect.Width = bounds.Width;
        resizeRect.Height = bounds.Height;

        Canvas.SetTop(moveWidget, bounds.Top - moveWidget.Height - ViewModel.ZoomLevel);
        Canvas.SetLeft(moveWidget, bounds.Left - moveWidget.Width - ViewModel.ZoomLevel);
        Canvas.SetTop(resizeWidget, bounds.Bottom + 3 + ViewModel.ZoomLevel);
        Canvas.SetLeft(resizeWidget, bounds.Right + 3 + ViewModel.ZoomLevel);

        resizeWidget.Visibility = moveWidget.Visibility = resizeRect.Visibility = Visibility.Visible;

        if (bounds.Width <= 1 || bounds.Height <= 1)
        {
          resizeWidget.Visibility = resizeRect.Visibility = Visibility.Hidden;
        }

        if (m_isResizingStrips)
          resizeWidget.Visibility = Visibility.Hidden;

        if (m_isMovingStrips)
          moveWidget.Visibility = Visibility.Hidden;
      }
      else
      {
        resizeWidget.Visibility = moveWidget.Visibility = resizeRect.Visibility = Visibility.Hidden;
      }
    }

    /// <summary>
    /// Moves every subscription from the old stage view model to the new one, so only the current
    /// stage's events reach this view.
    /// </summary>
    void StageView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      var oldModel = e.OldValue as StageViewModel;
      if (oldModel != null)
      {
        oldModel.FixturesCountChanged -= stageViewModel_FixturesCountChanged;
        oldModel.SelectRequested -= stageViewModel_SelectRequested;
        oldModel.StartMoveRequested -= stageViewModel_StartMoveRequested;
        oldModel.StartResizeGuideRequested -= stageViewModel_StartResizeGuideRequested;
        oldModel.CommandExecuted -= stageViewModel_CommandExecuted;
        oldModel.FixtureAdded -= stageViewModel_FixtureAdded;
        oldModel.FixtureDeleted -= stageViewModel_FixtureDeleted;
      }
      var newModel = e.NewValue as StageViewModel;
      if (newModel != null)
      {
        newModel.FixturesCountChanged += stageViewModel_FixturesCountChanged;
        newModel.SelectRequested += stageViewModel_SelectRequested;
        newModel.StartMoveRequested += stageViewModel_StartMoveRequested;
        newModel.StartResizeGuideRequested += stageViewModel_StartResizeGuideRequested;
        newModel.CommandExecuted += stageViewModel_CommandExecuted;
        newModel.FixtureAdded += stageViewModel_FixtureAdded;
        newModel.FixtureDeleted += stageViewModel_FixtureDeleted;

        // The list gets its own copy of the strips, kept in step afterwards by the FixtureAdded
        // and FixtureDeleted handlers.
        stripList.ItemsSource = new ObservableCollection<StripViewModel>(newModel.Strips);
        // Live sorting and filtering re-place a row when its DMXStartOrder or filtered values
        // change, without a full refresh.
        stripList.Items.IsLiveSorting = true;
        stripList.Items.IsLiveFiltering = true;
        stripList.Items.SortDescriptions.Add(new SortDescription("DMXStartOrder", ListSortDirection.Ascending));

        updateSelectionInfo();
      }
    }

    /// <summary>
    /// Removes the strip from the list's copy and returns focus to the list.
    /// </summary>
    void stageViewModel_FixtureDeleted(StripViewModel viewModel)
    {
      (stripList.ItemsSource as ObservableCollection<StripViewModel>).Remove(viewModel);
      stripList.Focus();
    }

    void stageViewModel_FixtureAdded(StripViewModel viewModel)
    {
      (stripList.ItemsSource as ObservableCollection<StripViewModel>).Add(viewModel);
    }

    /// <summary>
    /// Only geometry commands that request it drop the cached pivot, so rotations and flips keep
    /// it. Every executed command refreshes the summary and widgets.
    /// </summary>
    void stageViewModel_CommandExecuted(StageViewModel viewModel, Command.Command command)
    {
      if (command is EditStripsGeometryCommand && (command as EditStripsGeometryCommand).InvalidateTransformCenter)
      {
        invalidateTransformCenter();
      }
      updateSelectionInfo();
    }

    /// <summary>
    /// Ignores strips hidden by the filter. Ctrl toggles the strip within the current selection;
    /// otherwise the strip becomes the only selection.
    /// </summary>
    void stageViewModel_SelectRequested(StripViewModel viewModel)
    {
      if (!stripList.Items.Contains(viewModel))
        return;

      var selectedStrips = new List<StripViewModel>();

      if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
      {
        selectedStrips = getSelectedStrips().ToList();
        if (selectedStrips.Contains(viewModel))
        {
          selectedStrips.Remove(viewModel);
        }
        else
        {
          selectedStrips.Add(viewModel);
        }
      }
      else
      {
        selectedStrips.Add(viewModel);
      }
      selectStrips(selectedStrips);
    }

    /// <summary>
    /// Starts a move drag requested from a strip on the canvas, with the same state a move-handle
    /// drag sets up. The command captures the geometry before any change.
    /// </summary>
    void stageViewModel_StartMoveRequested(StripViewModel viewModel, MouseButtonEventArgs e)
    {
      m_scrollRelativeElement = containerGrid;
      m_scrollStartPosition = e.GetPosition(containerGrid);
      containerGrid.Cursor = Cursors.ScrollAll;
      m_isScrolling = true;
      m_isMovingStrips = true;
      m_scrollingCommand = new EditStripsGeometryCommand(getSelectedStrips().Select(s => s.Model));
      Mouse.Capture(containerGrid);
    }

    /// <summary>
    /// Starts a guide-size drag around the given pivot. No command is created, so the button
    /// release executes nothing for this drag.
    /// </summary>
    void stageViewModel_StartResizeGuideRequested(StripViewModel viewModel, MouseButtonEventArgs e, Point center)
    {
      m_scrollRelativeElement = containerGrid;
      m_scrollStartPosition = e.GetPosition(containerGrid);
      containerGrid.Cursor = Cursors.SizeAll;
      m_isScrolling = true;
      m_isResizingGuide = true;
      m_resizingGuideCenter = center;
      Mouse.Capture(containerGrid);
    }

    void stripList_CopyingRowClipboardContent(object sender, DataGridRowClipboardEventArgs e)
    {
      // The copy is queued on the dispatcher so it runs after the grid's copy handling in
      // progress.
      this.Dispatcher.BeginInvoke(new Action(() =>
        {
          copySelectedStrips();
        }));
    }

    void stageViewModel_FixturesCountChanged(StageViewModel viewModel)
    {
      updateSelectionInfo();
    }

    #endregion

    #region Properties

    /// <summary>
    /// ZoomValue is a percentage. Up to 100 it maps linearly to scale; above 100, each point counts
    /// five times. For example, 50 gives 0.5, 100 gives 1.0 and 120 gives 1 + 0.2 × 5 = 2.0.
    /// Setting the same value again does nothing.
    /// </summary>
    public double ZoomValue
    {
      set
      {
        if (value == m_zoomValue)
          return;

        double scale = value / 100;
        if (scale > 1)
        {
          scale = 1 + (scale - 1) * 5;
        }
        setScale(scale);
        m_zoomValue = value;

        if (ZoomValueChanged != null)
        {
          ZoomValueChanged(this);
        }
        updateManipulationWidgets();
      }

      get
      {
        return m_zoomValue;
      }
    }

    /// <summary>
    /// Inverse of the setter's mapping: a scale of 2.0 gives ((1 / 5) + 1) × 100 = 120.
    /// </summary>
    double convertScaleToZoomValue(double scale)
    {
      if (scale > 1)
      {
        return (((scale - 1) / 5) + 1) * 100;
      }
      else
      {
        return scale * 100;
      }
    }

    /// <summary>
    /// Keeps the stage point at the viewport's center fixed while zooming. The effective viewport
    /// is capped at the stage's scaled size, so a stage smaller than the viewport uses its own
    /// center. For example, at scale 1 with offset 0, an 800-wide viewport and a 2000-wide stage,
    /// the center is X = 400; zooming to 2 scrolls to 400 × 2 − 400 = 400.
    /// </summary>
    void setScale(double scale)
    {
      if (scale != scaleTransform.ScaleX)
      {
        // UI Adjustment
        double HScrollPos = scrollViewer.HorizontalOffset;
        double VScrollPos = scrollViewer.VerticalOffset;
        double effectiveViewportWidth = Math.Min(scrollViewer.ViewportWidth, ViewModel.Width * scaleTransform.ScaleX);
        double effectiveViewportHeight = Math.Min(scrollViewer.ViewportHeight, ViewModel.Height * scaleTransform.ScaleY);

        // Adjust scrollviewer so zooming occurs on the center of the viewport
        double X = (HScrollPos + effectiveViewportWidth / 2f) / scaleTransform.ScaleX;
        double Y = (VScrollPos + effectiveViewportHeight / 2f) / scaleTransform.ScaleY;

        scaleTransform.ScaleX = scale;
        scaleTransform.ScaleY = scale;

        var offsetX = X * scale - scrollViewer.ViewportWidth / 2f;
        var offsetY = Y * scale - scrollViewer.ViewportHeight / 2f;

        scrollViewer.ScrollToHorizontalOffset(offsetX);
        scrollViewer.ScrollToVerticalOffset(offsetY);

        // Only selected strips receive the new zoom level here; others take it when they are
        // selected.
        foreach (var strip in getSelectedStrips())
        {
          strip.ZoomLevel = scale;
        }

        ViewModel.setZoomLevel(scale);
      }
    }

    #endregion

    /// <summary>
    /// The button's Tag is an index, as text, into the seven-color palette. Choosing a color
    /// switches testing to one-color mode and copies its RGB channels to the view model.
    /// </summary>
    private void color_Click(object sender, RoutedEventArgs e)
    {
      var buttonIndex = Convert.ToInt32((sender as Button).Tag as string);
      var color = new Color[] {
          Colors.Red, Colors.Yellow, Color.FromRgb(0, 255, 0), Colors.Cyan, Colors.Blue, Colors.White, Color.FromRgb(255, 191, 0)
        }[buttonIndex];
      ViewModel.Model.TestingColorMode = ETestingColorMode.oneColor;
      ViewModel.TestingColorRed = color.R;
      ViewModel.TestingColorGreen = color.G;
      ViewModel.TestingColorBlue = color.B;
    }

    private void colorRainbow_Click(object sender, RoutedEventArgs e)
    {
      ViewModel.Model.TestingColorMode = ETestingColorMode.rainbow;
    }

    private void colorGrayGradient_Click(object sender, RoutedEventArgs e)
    {
      ViewModel.Model.TestingColorMode = ETestingColorMode.grayGradient;
    }

    /// <summary>
    /// The manual-size buttons switch the testing rectangle to manual mode, then set its width or
    /// height to the full stage size or to a bar.
    /// </summary>
    private void sizeMaxWidth_Click(object sender, RoutedEventArgs e)
    {
      ViewModel.Model.TestingRectMode = ETestingRectMode.manual;
      ViewModel.TestingRectWidth = ViewModel.Width;
    }

    private void sizeWidthBar_Click(object sender, RoutedEventArgs e)
    {
      ViewModel.Model.TestingRectMode = ETestingRectMode.manual;
      ViewModel.TestingRectHeight = ViewModel.Height;
      // A bar is one tenth of the stage plus one unit: a 1000-wide stage gives a 101-wide bar at
      // full height.
      ViewModel.TestingRectWidth = (int)(ViewModel.Width * 0.1 + 1);
    }

    private void sizeWidthMoving_Click(object sender, RoutedEventArgs e)
    {
      // In slideX mode, the view model controls the rectangle's position instead of manual
      // dragging.
      ViewModel.Model.TestingRectMode = ETestingRectMode.slideX;
    }

    private void sizeMaxHeight_Click(object sender, RoutedEventArgs e)
    {
      ViewModel.Model.TestingRectMode = ETestingRectMode.manual;
      ViewModel.TestingRectHeight = ViewModel.Height;
    }

    private void sizeHeightBar_Click(object sender, RoutedEventArgs e)
    {
      ViewModel.Model.TestingRectMode = ETestingRectMode.manual;
      // A height bar is one tenth of the stage height plus one unit, at full stage width.
      ViewModel.TestingRectHeight = (int)(ViewModel.Height * 0.1 + 1);
      ViewModel.TestingRectWidth = ViewModel.Width;
    }

    private void sizeHeightMoving_Click(object sender, RoutedEventArgs e)
    {
      ViewModel.Model.TestingRectMode = ETestingRectMode.slideY;
    }
  }
}
