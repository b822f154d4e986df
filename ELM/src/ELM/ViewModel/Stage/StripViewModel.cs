/*
 * Wraps one StripFixture and its geometry as a WPF view model for a stage editor, exposing its
 * group, LED, DMX and path data to bindings. The constructor subscribes to fixture and geometry
 * events. Each handler passes its work to CheckBeginInvokeOnUI, which then raises property-change
 * notifications or this class's own events such as PointsChanged, PointsOnPathUpdated and
 * IsFirstLEDVisibleChanged. Control-point edits build a new point list and write it into the
 * geometry with m_isUpdatingModel set, then hand an EditStripsGeometryCommand to the stage view
 * model. The stage view model calls the update* methods when stage-wide settings such as zoom or
 * display options change. Cleanup must be called to detach the handlers that the constructor
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Command.Stage;
using static ELM.Model.Constants;
using static ELM.Model.StripFixture;
using static ELM.Model.StripGeometry;
using static ELM.View.LocalizedEnumExt;
using static ELM.Model.Threading.UiDispatch;
using NotifyPropertyChangedWithoutCaller = CommunityToolkit.Mvvm.ComponentModel.ObservableObject;
using ELM.Model;

namespace ELM.ViewModel.Stage
{
    public partial class StripViewModel : NotifyPropertyChangedWithoutCaller
    {
        public StripViewModel(StripFixture fixture, StageViewModel stageViewModel)
        {
            // The brush fields must be non-null before any handler or binding reads StripBrush.
            // updateTagBrushFromModel at the end replaces this value if the fixture carries a tag
            // color.
            m_stripBrush = m_defaultStripBrush;

            m_fixture = fixture;
            m_stageViewModel = stageViewModel;

            m_fixture.DMXChanged += m_fixture_DMXChanged;
            m_fixture.GroupChanged += m_fixture_GroupChanged;
            m_fixture.TagColorChanged += M_fixture_TagColorChanged;

            Geometry.PointsOnPathChanged += Geometry_PointsOnPathChanged;
            Geometry.NbLedsChanged += Geometry_NbLedsChanged;
            Geometry.ControlPointsChanged += Geometry_ControlPointsChanged;
            Geometry.TypeChanged += Geometry_TypeChanged;
            Geometry.LoopChanged += Geometry_LoopChanged;

            // Syncs with the current model state once, since the handlers above only react to
            // later changes.
            updatePointViewModelsFromModel();
            updateTagBrushFromModel();
        }

        /// <summary>
        /// Detaches exactly the eight handlers attached in the constructor. Without this call, the
        /// fixture and geometry keep referencing this view model and keep raising UI notifications
        /// on it.
        /// </summary>
        public void Cleanup()
        {
            m_fixture.DMXChanged -= m_fixture_DMXChanged;
            m_fixture.GroupChanged -= m_fixture_GroupChanged;
            m_fixture.TagColorChanged -= M_fixture_TagColorChanged;

            Geometry.PointsOnPathChanged -= Geometry_PointsOnPathChanged;
            Geometry.NbLedsChanged -= Geometry_NbLedsChanged;
            Geometry.ControlPointsChanged -= Geometry_ControlPointsChanged;
            Geometry.TypeChanged -= Geometry_TypeChanged;
            Geometry.LoopChanged -= Geometry_LoopChanged;
        }

        public StripFixture Model => m_fixture;

        public bool IsComposite => Model.IsComposite;

        public bool IsProxy => Model.IsProxy;

        public int MaxWidth => m_stageViewModel.Width;
        public int MaxHeight => m_stageViewModel.Height;

        public double RotationDegrees
        {
            get => Geometry.RotationDegrees;
            set => Geometry.RotationDegrees = value;
        }

        public Color? TagColor => m_fixture.TagColor;

        /// <summary>
        /// Is null for untagged strips. Otherwise it is the same frozen brush as StripBrush, built
        /// from the tag color.
        /// </summary>
        public Brush TagBrush => TagColor != null ? StripBrush : null;

        public Brush StripBrush => m_stripBrush;
        public Brush HighlightedStripBrush => m_highlightedStripBrush;

        public string Group
        {
            get => m_fixture.Group;
            set => m_fixture.Group = value;
        }

        public string Group2
        {
            get => m_fixture.Group2;
            set => m_fixture.Group2 = value;
        }

        /// <summary>
        /// Joins Group2 and Group with ';' only when both are non-empty. For example, Group "A" and
        /// Group2 "B" give "B;A", while Group "" and Group2 "B" give "B".
        /// </summary>
        public string GroupTotal => (Group2 + (Group != string.Empty && Group2 != string.Empty ? ";" : "") + Group);

        /// <summary>
        /// Sort key: strips with equal group text are ordered by the DMXStartStr text appended to
        /// it.
        /// </summary>
        public string GroupOrder => GroupTotal + DMXStartStr;

        /// <summary>
        /// Reduces the control points to the first and last points by repeatedly removing index 1.
        /// For a loop, one extra point is kept before the last. For example, an open strip with 5
        /// points becomes [p0,p4], and a looped strip with 5 points becomes [p0,p3,p4]. The
        /// geometry is written only when toBeRemoved &gt; 1, so an open strip with 2 points or a
        /// loop with 3 points is left unchanged. PointsChanged is raised in every case.
        /// </summary>
        public void resetControlPoints()
        {
            int toBeRemoved = Points.Count - 1;
            if (Loop)
                toBeRemoved--;
            var newList = Points.ToList();
            for (int i = 1; i < toBeRemoved; i++)
            {
                newList.Remove(newList[1]);
            }
            if (toBeRemoved > 1)
            {
                updateStripGeometryControlPointsFrom(newList);
            }
            raisePointsChanged();
        }

        private void raisePointsChanged()
        {
            PointsChanged?.Invoke(this, new EventArgs());
        }

        public event EventHandler? PointsChanged;

        public List<Point> Points => Geometry.ControlPoints;

        /// <summary>
        /// Called by the stage when its individual-LED setting changes. Both visibility results
        /// depend on ShouldShowIndividualLEDs.
        /// </summary>
        public void updateStageShouldShowIndividualLEDs()
        {
            OnPropertyChanged(nameof(IsPointsOnPathVisible));
            IsFirstLEDVisibleChanged?.Invoke(this, new());
        }

        public void updateStageCanShowControlPoints()
        {
            OnPropertyChanged(nameof(IsControlPointsVisible));
        }

        bool m_isPointsOnPathDirty = true;
        /// <summary>
        /// This getter has side effects that other members rely on. It may raise
        /// PointsOnPathUpdated, it sets HighlightPath, and it refreshes FirstLEDTop and
        /// FirstLEDLeft. Individual LEDs are hidden when the on-screen spacing of the first two
        /// LEDs is below max(5, ZoomLevel*2/ZoomMultiplier + 1). For example, a spacing of 3 units
        /// at zoom 2 with multiplier 2 gives 6 px against a threshold of 5, so the LEDs are shown.
        /// </summary>
        public bool IsPointsOnPathVisible
        {
            get
            {
                bool showIt = NbLeds > 1 && m_stageViewModel.ShouldShowIndividualLEDs && IsEditable && !m_isOnePointOnly;

                if (showIt)
                {
                    // This default applies when the path has fewer than two LED positions, and it
                    // passes the minimum of 5.
                    double pixelDiameter = 7;
                    if (Geometry.PointsOnPath.Length > 1)
                    {
                        pixelDiameter = (Geometry.PointsOnPath[1] - Geometry.PointsOnPath[0]).Length * m_stageViewModel.ZoomLevel;
                    }
                    if (pixelDiameter < Math.Max(5, m_stageViewModel.ZoomLevel * 2 / m_stageViewModel.ZoomMultiplier + 1))
                    {
                        showIt = false;
                    }
                }

                bool fullPointsVisible = showIt;
                // The dirty flag makes repeated reads by bindings push the points only once per
                // geometry or zoom change.
                if (showIt && m_isPointsOnPathDirty)
                {
                    updatePointsOnPath();
                }

                // Selected strips whose individual LEDs are not drawn get a highlighted path
                // instead.
                HighlightPath = IsEditable && !fullPointsVisible;

                // Must run after HighlightPath is set above, because IsFirstLEDVisible reads it.
                if (Geometry.PointsOnPath.Length > 0 && IsFirstLEDVisible)
                {
                    FirstLEDTop = Geometry.PointsOnPath[0].Y;
                    FirstLEDLeft = Geometry.PointsOnPath[0].X;
                    OnPropertyChanged(nameof(FirstLEDTop));
                    OnPropertyChanged(nameof(FirstLEDLeft));
                }

                return fullPointsVisible;
            }
        }

        public double ZoomLevel => m_stageViewModel.ZoomLevel;

        /// <summary>
        /// The CommunityToolkit generator turns this field into a HighlightPath property that
        /// raises PropertyChanged when set. This includes the set performed inside the
        /// IsPointsOnPathVisible getter.
        /// </summary>
        [ObservableProperty]
        bool _highlightPath;

        /// <summary>
        /// Passes 3.5 times the stage's widget scale to restrainValue with bounds 0.5 and 20. For
        /// example, a scale of 2 gives 7.
        /// </summary>
        public double PathStrokeThickness => restrainValue(3.5 * m_stageViewModel.ManipulationWidgetScale, 0.5, 20);

        public event EventHandler<double>? ZoomLevelUpdated;
        /// <summary>
        /// Zoom changes the on-screen LED spacing, so only editable strips, whose LEDs can be
        /// drawn, mark the points dirty and re-notify the path.
        /// </summary>
        public void updateZoomLevel()
        {
            OnPropertyChanged(nameof(ZoomLevel));
            OnPropertyChanged(nameof(PathStrokeThickness));
            if (m_isEditable)
            {
                m_isPointsOnPathDirty = true;
                OnPropertyChanged("PointsOnPath");
                OnPropertyChanged(nameof(PathData));
                IsFirstLEDVisibleChanged?.Invoke(this, new());
            }
            ZoomLevelUpdated?.Invoke(this, m_stageViewModel.ZoomLevel);
        }

        /// <summary>
        /// Paths more than 1 unit wide or high are drawn as they are. Smaller paths are replaced by
        /// a square centred on the first LED position, with side 1/ZoomMultiplier, so a multiplier
        /// of 2 gives a 0.5-unit square. This relies on PointsOnPath having at least one entry.
        /// IsOnePointOnly becomes true for a single LED, or for a nonzero extent above 0.05, and
        /// false otherwise.
        /// </summary>
        public Geometry PathData
        {
            get
            {
                if (Geometry.PathGeometry.Bounds.Width > 1 || Geometry.PathGeometry.Bounds.Height > 1)
                {
                    IsOnePointOnly = false;
                    return Geometry.PathGeometry;
                }
                else if (NbLeds == 1 || Geometry.PathGeometry.Bounds.Width > 0.05 || Geometry.PathGeometry.Bounds.Height > 0.05)
                {
                    IsOnePointOnly = true;
                }
                else
                {
                    IsOnePointOnly = false;
                }
                PathGeometry ret = new PathGeometry();
                var point = Geometry.PointsOnPath.First();
                const double radius = 0.5;
                double scaledRadius = radius / m_stageViewModel.ZoomMultiplier;
                ret.AddGeometry(new RectangleGeometry(new Rect(point.X - scaledRadius, point.Y - scaledRadius, scaledRadius * 2, scaledRadius * 2)));
                ret.Freeze();  // avoid any changes from this point so it's faster/more memory efficient
                return ret;
            }
        }

        bool m_isOnePointOnly;
        /// <summary>
        /// Notifies only on an actual change. The flag hides per-LED display, the first-LED marker
        /// and the control points, so listeners of IsFirstLEDVisibleChanged are told to re-check.
        /// </summary>
        bool IsOnePointOnly
        {
            get => m_isOnePointOnly;
            set
            {
                if (m_isOnePointOnly == value)
                    return;
                m_isOnePointOnly = value;
                OnPropertyChanged(nameof(IsOnePointOnly));
                IsFirstLEDVisibleChanged?.Invoke(this, new());
            }
        }

        public int NbLeds
        {
            get => Geometry.NbLeds;
            set => Geometry.NbLeds = value;
        }

        /// <summary>
        /// Sort key with the LED count in the upper 32 bits and the DMX start order added below.
        /// For example, 10 LEDs at DMX order 1000 gives 10*4294967296 + 1000 = 42949673960, so
        /// equal counts are ordered by DMX start.
        /// </summary>
        public long NbLedsOrder => ((long)NbLeds << 32) + DMXStartOrder;

        public EStripType StripType
        {
            get => Geometry.StripType;
            set => Geometry.StripType = value;
        }

        public event EventHandler<bool>? LoopChanged;

        public bool Loop
        {
            get => Geometry.Loop;
            set
            {
                // IsFirstLEDVisible depends on Loop, so its listeners are told after the geometry
                // changes.
                Geometry.Loop = value;
                IsFirstLEDVisibleChanged?.Invoke(this, new());
            }
        }

        public double LEDStartOffset
        {
            // Reads the geometry's computed offset but writes the raw LEDStartOffset. The value
            // read back can therefore differ from the value assigned.
            get => Geometry.ComputedLEDStartOffset;
            set
            {
                Geometry.LEDStartOffset = value;
                IsFirstLEDVisibleChanged?.Invoke(this, new());
            }
        }

        public event EventHandler? IsFirstLEDVisibleChanged;

        /// <summary>
        /// The first-LED marker is only meaningful on a loop with a nonzero start offset. It relies
        /// on HighlightPath, which is refreshed by reading IsPointsOnPathVisible.
        /// </summary>
        public bool IsFirstLEDVisible => m_isEditable && !HighlightPath && m_stageViewModel.ShouldShowIndividualLEDs && Loop && LEDStartOffset != 0 && Geometry.NbLeds > 1 && !m_isOnePointOnly;

        /// <summary>
        /// Written by the IsPointsOnPathVisible getter from the first LED position on the path.
        /// </summary>
        public double FirstLEDTop { get; set; }
        public double FirstLEDLeft { get; set; }

        public static View.LocalizedEnum<EStripType>[] StripTypes => new EStripType[] { EStripType.line, EStripType.curve }.ToLocalized();

        public ELEDType LEDType
        {
            get => m_fixture.LEDType;
            set
            {
                m_fixture.LEDType = value;
                OnPropertyChanged(nameof(BitDepths));
            }
        }

        public EBitDepth BitDepth
        {
            get => m_fixture.BitDepth;
            set
            {
                m_fixture.BitDepth = value;
                OnPropertyChanged(nameof(LEDType));
            }
        }

        public static EBitDepth[] BitDepths => new EBitDepth[2] { EBitDepth.Bit8, EBitDepth.Bit16 };

        public static ELEDType[] LEDTypes => new ELEDType[18] { ELEDType.RGB, ELEDType.RBG, ELEDType.BGR, ELEDType.BRG, ELEDType.GBR, ELEDType.GRB, ELEDType.RGBW, ELEDType.RGBWmax, ELEDType.RBGW, ELEDType.GRBW, ELEDType.WRGB, ELEDType.WBGR, ELEDType.RGBA, ELEDType.RGBWA, ELEDType.RGBAW, ELEDType.WhiteSingle, ELEDType.WhiteDual, ELEDType.WhiteTriple };

        public EDMXUniverseType DMXUniverseType
        {
            get => m_fixture.DMXUniverseType;
            set => m_fixture.DMXUniverseType = value;
        }

        public static EDMXUniverseType[] DMXUniverseTypes => new EDMXUniverseType[5]
        {
            EDMXUniverseType.ArtNet,
            EDMXUniverseType.sACN,
            EDMXUniverseType.KiNetV1,
            EDMXUniverseType.KiNetV2,
            EDMXUniverseType.none
        };

        public int DMXStartUniverse => m_fixture.DMXStartUniverse;
        /// <summary>
        /// Shown one higher than the model's value, matching the address + 1 used in
        /// formatDMXAddress.
        /// </summary>
        public int DMXStartAddress => m_fixture.DMXStartAddress + 1;

        public int DMXAddressOffset => m_fixture.DMXAddressOffset;

        public int DMXBreakUniverseAfter => m_fixture.DMXBreakUniverseAfter;

        public int ACNUniverseDisplayOffset => m_stageViewModel.ACNUniverseDisplayOffset;
        /// <summary>
        /// Only sACN strips re-notify their universe values when the stage's sACN display offset
        /// changes.
        /// </summary>
        public void updateACNUniverseDisplayOffset()
        {
            if (DMXUniverseType == EDMXUniverseType.sACN)
            {
                OnPropertyChanged(nameof(DMXStartUniverse));
                OnPropertyChanged("DMXLastUniverse");
                return;
            }
        }

        public bool DisplayArtnetHexadecimal => m_stageViewModel.DisplayArtnetHexadecimal;
        /// <summary>
        /// Only Art-Net strips re-notify, because the hexadecimal choice in formatDMXAddress
        /// applies only to ArtNet.
        /// </summary>
        public void updateDisplayArtnetHexadecimal()
        {
            if (DMXUniverseType == EDMXUniverseType.ArtNet)
            {
                OnPropertyChanged(nameof(DMXStartUniverse));
                OnPropertyChanged("DMXLastUniverse");
                return;
            }
        }

        private int getUiverseDisplayOffset()
        {
            return View.ViewConstants.firstDisplayUniverseNumberOf(DMXUniverseType, ACNUniverseDisplayOffset);
        }

        public string DMXStartStr => formatDMXAddress(true, m_fixture.DMXStartUniverse, m_fixture.DMXStartAddress);
        public string DMXLastStr => formatDMXAddress(false, m_fixture.DMXLastUniverse, m_fixture.DMXLastAddress);

        /// <summary>
        /// Builds "Type U:universe:address", with the universe shifted by the type's display offset
        /// and the address shown one higher. Art-Net universes use hex when the stage asks for it.
        /// For example, an ArtNet strip with offset 0, universe 26 and address 9, with hex on,
        /// gives "ArtNet U:1A:10".
        /// </summary>
        public string formatDMXAddress(bool showUniverseType, int universe, int address)
        {
            int universeDisplayOffset = getUiverseDisplayOffset();
            string format = "D";
            if (DMXUniverseType == EDMXUniverseType.ArtNet && DisplayArtnetHexadecimal)
            {
                format = "X";
            }
            return $"{(showUniverseType ? m_fixture.DMXUniverseType + " U:" : "")}{(universe + universeDisplayOffset).ToString(format, CultureInfo.InvariantCulture)}:{address + 1}";
        }

        public int DMXStartOrder => dmxOrder(m_fixture.DMXUniverseType, m_fixture.DMXStartUniverse, m_fixture.DMXStartAddress);
        public int DMXLastOrder => dmxOrder(m_fixture.DMXUniverseType, m_fixture.DMXLastUniverse, m_fixture.DMXLastAddress);
        /// <summary>
        /// Sort key that groups by universe type, then universe, then address. For example, a type
        /// value of 1 with universe 2 and address 10 gives 500000 + 1024 + 10 = 501034. Types stay
        /// grouped only while universe*512 + address stays below 500000.
        /// </summary>
        public static int dmxOrder(EDMXUniverseType universeType, int universe, int address)
        {
            return (int)universeType * 500000 + universe * 512 + address;
        }

        /// <summary>
        /// Selected strips are drawn above unselected ones.
        /// </summary>
        public int ZIndex => m_isEditable ? 1 : 0;

        public void select(bool scrollIntoView = false)
        {
            m_stageViewModel.selectRequested(this, scrollIntoView);
        }

        /// <summary>
        /// A null address clears the stage's testing highlight. Otherwise the highlight uses this
        /// strip's universe type with the given address.
        /// </summary>
        public void highlightLEDInTestingMode(DMXAddress? address)
        {
            if (address != null)
            {
                Model.Stage.HighlightedLED highlightedLED = new()
                {
                    universeType = DMXUniverseType,
                    address = address.Value,
                };
                m_stageViewModel.Model.TestingHighlightedLED = highlightedLED;
            }
            else
            {
                m_stageViewModel.Model.TestingHighlightedLED = null;
            }
        }

        /// <summary>
        /// Mirrors the selection into the model. Each change, whether select or deselect, takes a
        /// new stamp from the static counter shared by all strips, so SelectionOrder ranks strips
        /// by their latest selection change.
        /// </summary>
        public bool IsEditable
        {
            get => m_isEditable;
            set
            {
                if (value == m_isEditable)
                {
                    return;
                }
                m_isEditable = value;

                m_fixture.IsSelected = value;  // in the model

                m_editableSelectionOrder = ++m_lastEditableSelectionOrder;
                OnPropertyChanged(nameof(ZIndex));
                OnPropertyChanged(nameof(SelectionOrder));
                OnPropertyChanged(nameof(IsControlPointsVisible));
                OnPropertyChanged(nameof(IsPointsOnPathVisible));

                IsFirstLEDVisibleChanged?.Invoke(this, new EventArgs());

                if (m_isEditable)
                {
                    // force recompute points on path
                    OnPropertyChanged("PointsOnPath");
                }
            }
        }

        public long SelectionOrder => m_editableSelectionOrder;

        public double ControlPointsScale => m_stageViewModel.ManipulationWidgetScale;

        /// <summary>
        /// Control points need a selected strip with more than one LED and a real path. After that,
        /// the stage decides through CanShowControlPoints.
        /// </summary>
        public bool IsControlPointsVisible => m_isEditable && Geometry.NbLeds > 1 && !m_isOnePointOnly ? m_stageViewModel.CanShowControlPoints : false;

        /// <summary>
        /// Composite strips ignore point edits here and in insertPoint and deletePoint.
        /// </summary>
        public void addPoint(double x, double y)
        {
            if (IsComposite)
                return;
            var newList = Points.ToList();
            newList.Add(new Point(x, y));
            updateStripGeometryControlPointsFrom(newList);
            raisePointsChanged();
        }

        public void insertPointBefore(int point)
        {
            insertPoint(point, false);
        }

        public void insertPointAfter(int point)
        {
            insertPoint(point, true);
        }

        /// <summary>
        /// The new point goes at the midpoint between point i and its neighbour in the chosen
        /// direction. For example, inserting after index 1 in (0,0),(10,0),(20,10) puts (15,5) at
        /// index 2. The stage is then asked to keep that point visible.
        /// </summary>
        private void insertPoint(int i, bool after)
        {
            if (IsComposite)
                return;
            var newList = Points.ToList();
            int start = i;
            var p = computeNewPointPos(start, after ? 1 : -1);
            newList.Insert(start + (after ? 1 : 0), new Point(p.X, p.Y));
            updateStripGeometryControlPointsFrom(newList);
            raisePointsChanged();
            m_stageViewModel.fireMakeSurePointIsVisible(p);
        }

        /// <summary>
        /// At an end of the list, a loop uses the point at the other end as the neighbour. An open
        /// strip, or a loop with a single point, instead gets a point 10 units to the right
        /// (forward) or to the left (backward).
        /// </summary>
        private Point computeNewPointPos(int i, int direction)
        {
            var points = Points;
            Point p = points[i];
            int to = i + direction;
            if (to >= points.Count)
            {
                if (Loop && points.Count > 1)
                {
                    to = 0;
                }
                else
                {
                    return new Point(p.X + 10, p.Y);
                }
            }
            else if (to < 0)
            {
                if (Loop && points.Count > 1)
                {
                    to = points.Count - 1;
                }
                else
                {
                    return new Point(p.X - 10, p.Y);
                }
            }
            var p2 = points[to];

            return new Point((p.X + p2.X) / 2, (p.Y + p2.Y) / 2);
        }

        /// <summary>
        /// At least two control points are always kept. With two or fewer points, nothing happens.
        /// </summary>
        public void deletePoint(int point)
        {
            if (IsComposite)
                return;
            var newList = Points.ToList();
            if (newList.Count > 2)
            {
                newList.RemoveAt(point);
                updateStripGeometryControlPointsFrom(newList);
                raisePointsChanged();
            }
        }

        /// <summary>
        /// With Shift held, the drag is locked to the horizontal or vertical axis of the previous
        /// point, or of point 1 when point 0 is dragged. Angles in 315–45 and 135–225 lock Y, and
        /// other angles lock X. With snapping enabled, the out parameters overwrite newX and newY
        /// whether or not a snap occurred. Grid snapping then overrides them when the grid is
        /// visible and no strip snap happened.
        /// </summary>
        public void onPointDragging(int point, double mouseX, double mouseY, ref double newX, ref double newY)
        {
            m_stageViewModel.fireMoveTowardPointIfOutOfView(new Point(mouseX, mouseY));

            if ((Keyboard.Modifiers & ModifierKeys.Shift) > 0)
            {
                var points = Points;
                int connected = point - 1;
                if (connected < 0 && points.Count > 1)
                {
                    connected = 1;
                }
                if (connected >= 0)
                {
                    Point p = points[connected];
                    double angle = angleBetweenTwoPoints(p.X, p.Y, mouseX, mouseY);
                    if (angle > 315 || angle < 45 || isBetween(angle, 135, 225))
                    {
                        //horizontal
                        mouseY = p.Y;
                        newY = mouseY;
                    }
                    else
                    {
                        //vertical
                        mouseX = p.X;
                        newX = mouseX;
                    }
                }
            }

            bool hasBeenSnapped = false;
            if (m_stageViewModel.SnapControlPoints)
            {
                // The snapping works on mouseX and mouseY, which already carry the Shift axis lock
                // applied above.
                hasBeenSnapped = m_stageViewModel.computePointSnappedToOtherStrips([this], mouseX, mouseY, out newX, out newY);
            }
            if (m_stageViewModel.IsGridVisible && !hasBeenSnapped)
            {
                m_stageViewModel.computePointSnappedToGrid(mouseX, mouseY, out newX, out newY, false);
            }
        }

        private bool isBetween(double a, double b, double max)
        {
            return a >= b && a <= max;
        }

        public void onPointDragged(int index, Point p)
        {
            updateStripGeometryToMovePoint(index, p);
        }

        /// <summary>
        /// The command is constructed before the geometry changes. m_isUpdatingModel makes
        /// Geometry_ControlPointsChanged ignore any event raised during the assignment, and
        /// PointsChanged is raised by the callers instead.
        /// </summary>
        private void updateStripGeometryControlPointsFrom(List<Point> points)
        {
            EditStripsGeometryCommand command = new(new StripFixture[] { m_fixture });
            m_isUpdatingModel = true;
            Geometry.ControlPoints = points;
            m_isUpdatingModel = false;
            m_stageViewModel.executeCommand(command);
        }

        /// <summary>
        /// Every move of the same point index carries the same MergeTag, for example
        /// "EditStripsGeometryCommand-MovePoint3". The list obtained from ControlPoints is modified
        /// and then assigned back, so the geometry's setter runs.
        /// </summary>
        private void updateStripGeometryToMovePoint(int i, Point p)
        {
            string mergeTag = "EditStripsGeometryCommand-MovePoint";
            mergeTag += i;
            EditStripsGeometryCommand command = new(new StripFixture[] { m_fixture });
            command.MergeTag = mergeTag;
            m_isUpdatingModel = true;
            var points = Geometry.ControlPoints;
            points[i] = p;
            Geometry.ControlPoints = points;
            m_isUpdatingModel = false;
            m_stageViewModel.executeCommand(command);
        }

        /// <summary>
        /// Group edits also change the joined GroupTotal text, so all three are re-notified on the
        /// UI dispatcher.
        /// </summary>
        private void m_fixture_GroupChanged(StripFixture fixture)
        {
            CheckBeginInvokeOnUI(()=> 
            {
                OnPropertyChanged(nameof(Group));
                OnPropertyChanged(nameof(Group2));
                OnPropertyChanged(nameof(GroupTotal));
            });
        }

        private void M_fixture_TagColorChanged(object? sender, Color? e)
        {
            CheckBeginInvokeOnUI(() => 
            { 
                updateTagBrushFromModel();
                OnPropertyChanged(nameof(TagColor));
                OnPropertyChanged(nameof(TagBrush));
                OnPropertyChanged(nameof(StripBrush));
                OnPropertyChanged(nameof(HighlightedStripBrush));
            });
        }

        /// <summary>
        /// Tagged strips use the same frozen brush for the normal and highlighted states. Untagged
        /// strips fall back to the shared resource brushes.
        /// </summary>
        private void updateTagBrushFromModel()
        {
            if (m_fixture.TagColor == null)
            {
                m_stripBrush = m_defaultStripBrush;
                m_highlightedStripBrush = m_defaultHighlightedStripBrush;
            }
            else
            {
                //Convert model color to WPF brush
                m_stripBrush = new SolidColorBrush((Color)m_fixture.TagColor);
                m_stripBrush.Freeze();
                m_highlightedStripBrush = m_stripBrush;
            }
        }

        /// <summary>
        /// Any DMX change can alter every DMX-derived sort key and display value, so all of them
        /// are re-notified together.
        /// </summary>
        private void m_fixture_DMXChanged(StripFixture fixture)
        {
            CheckBeginInvokeOnUI(() => 
            { 
                OnPropertyChanged(nameof(NbLedsOrder));
                OnPropertyChanged(nameof(GroupOrder));
                OnPropertyChanged(nameof(DMXStartOrder));
                OnPropertyChanged(nameof(DMXLastOrder));
                OnPropertyChanged(nameof(DMXStartOrder));
                OnPropertyChanged(nameof(DMXLastOrder));
                OnPropertyChanged(nameof(DMXStartUniverse));
                OnPropertyChanged(nameof(DMXStartAddress));
            });
        }

        private void Geometry_ControlPointsChanged(ELM.Model.StripGeometry strip)
        {
            // Skips echoes of this view model's own writes, which already raise PointsChanged
            // themselves.
            if (m_isUpdatingModel)
            {
                return;
            }
            CheckBeginInvokeOnUI(() => 
            {
                updatePointViewModelsFromModel();
            });
        }

        private void Geometry_NbLedsChanged(ELM.Model.StripGeometry strip)
        {
            CheckBeginInvokeOnUI(() => 
            { 
                OnPropertyChanged(nameof(NbLeds)); 
                OnPropertyChanged(nameof(IsPointsOnPathVisible));
                OnPropertyChanged(nameof(NbLedsOrder));
            });
        }

        /// <summary>
        /// Marks the LED positions stale, then reads IsPointsOnPathVisible only for its side
        /// effects. That read pushes the new points through PointsOnPathUpdated when they are
        /// visible, and refreshes HighlightPath and the first-LED position before the path is
        /// re-notified.
        /// </summary>
        private void Geometry_PointsOnPathChanged(ELM.Model.StripGeometry strip)
        {
            CheckBeginInvokeOnUI(() => 
            {
                m_isPointsOnPathDirty = true;
                _ = IsPointsOnPathVisible;
                OnPropertyChanged(nameof(PathData));
                OnPropertyChanged("PointsOnPath");
                IsFirstLEDVisibleChanged?.Invoke(this, new());
            });
        }

        /// <summary>
        /// Clearing the flag after raising the event means listeners receive points only when they
        /// are visible and have changed.
        /// </summary>
        private void updatePointsOnPath()
        {
            PointsOnPathUpdated?.Invoke(this, Geometry.PointsOnPath);
            m_isPointsOnPathDirty = false;
        }

        public delegate void PointsOnPathUpdatedHandler(StripViewModel viewModel, Point[] points);

        public event PointsOnPathUpdatedHandler? PointsOnPathUpdated;

        private void Geometry_TypeChanged(ELM.Model.StripGeometry strip)
        {
            CheckBeginInvokeOnUI(() => 
            { 
                OnPropertyChanged(nameof(StripType)); 
            });
        }

        private void Geometry_LoopChanged(object? sender, bool e)
        {
            CheckBeginInvokeOnUI(() => 
            { 
                LoopChanged?.Invoke(this, e); 
            });
        }

        /// <summary>
        /// Listeners rebuild their point views from Points when PointsChanged is raised.
        /// </summary>
        private void updatePointViewModelsFromModel()
        {
            raisePointsChanged();
        }

        private ELM.Model.StripGeometry Geometry => m_fixture.Geometry;

        private readonly StripFixture m_fixture;
        /// <summary>
        /// True only while this class assigns ControlPoints itself, so the geometry's change event
        /// can be told apart from external edits.
        /// </summary>
        private bool m_isUpdatingModel;
        private readonly StageViewModel m_stageViewModel;
        private bool m_isEditable;

        /// <summary>
        /// Static and shared by every strip, so the stamps are comparable across strips.
        /// </summary>
        private static long m_lastEditableSelectionOrder;

        private long m_editableSelectionOrder;

        private static readonly Brush m_defaultStripBrush;
        private static readonly Brush m_defaultHighlightedStripBrush;
        private Brush m_stripBrush;
        private Brush m_highlightedStripBrush;
        /// <summary>
        /// Resolves the default brushes once from the application resources. FindResource throws if
        /// a key is missing, and the as-casts give null for resources that are not brushes.
        /// </summary>
        static StripViewModel()
        {
            m_defaultStripBrush = Application.Current.FindResource("StripColor") as Brush;
            m_defaultHighlightedStripBrush = Application.Current.FindResource("StripHighlightColor") as Brush;
        }
    }
}
