/*
 * Shows each stage as a flat rectangle in a Helix 3D viewport and paints its LED colors into a
 * per-stage double-buffered bitmap that serves as that rectangle's image brush. Frames enter
 * through the merger's MergedFrameReady event, which is subscribed only while the window is
 * visible and not minimized. The handler drops frames that arrive less than REFRESH_MS apart,
 * fills every stage's back buffer in parallel, then swaps buffers and bumps m_updateVersion under
 * m_drawLock. A render-priority DispatcherTimer draws the bitmaps only when that version has
 * moved. Events from the stages view model keep m_stages, the children of m_model3DGroup and their
 * transforms in step, and camera moves flip the draw order of the stage models.
 */
using ELM.Model;
using ELM.Model.ThreeD;
using ELM.ViewModel.Stage;
using HelixToolkit.Wpf;
using MahApps.Metro.Controls;
using ShaderEffectRGBFilter;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using static ELM.Model.Constants;
using Color = System.Windows.Media.Color;

namespace ELM.View.Stage
{
    public partial class Stage3DMonitorWindow : MetroWindow
    {
        /// <summary>
        /// Per-stage render state: the view model, the brush used as the 3D material, the bitmap
        /// behind that brush, the swap flag set by refresh, and the model that sits in
        /// m_model3DGroup.
        /// </summary>
        class StageInfo
        {
            public StageWithZViewModel Stage { get; set; }
            public ImageBrush? Brush { get; set; }
            public MyDoubleBufferedWriteableBitmap? Bitmap{ get; set; }
            /// <summary>
            /// Set by refresh to its addZeroDraw result and cleared by m_stageMerger_ValuesReady
            /// once the buffers are swapped; false keeps the previously shown image.
            /// </summary>
            public bool NeedToSwapBuffers { get; set; }
            public GeometryModel3D model3D { get; set; }
        }
        /// <summary>
        /// Margin in pixels on every side of a preview bitmap; setPixel shifts by it, bitmap sizes
        /// add it twice, and the literal 4 used by refresh for bitmap.Width and bitmap.Height
        /// equals this value times two.
        /// </summary>
        const int PREVIEW_BLACK_BORDER_SIZE = 2;
        /// <summary>
        /// Kept in the same order as m_stage.Stages; handlers assign a new list rather than editing
        /// the current one, so a refresh pass that captured the old reference iterates a list that
        /// is not changed under it.
        /// </summary>
        List<StageInfo> m_stages;
        StageMerger m_stageMerger;
        DispatcherTimer m_refreshTimer;
        /// <summary>
        /// Static, so the thick-LED choice is shared by every instance of this window and survives
        /// closing and reopening it; refresh reads it to pick a 3x3 block or a single pixel per
        /// LED.
        /// </summary>
        static bool m_thickLEDs = true;
        private ViewConstants.TopmostToolWindowHelper m_topmost;
        /// <summary>
        /// Static saved position, restored in the constructor and saved on every resize and on
        /// closing.
        /// </summary>
        static ViewConstants.WindowPosition m_lastWindowPosition = new ViewConstants.WindowPosition();
        /// <summary>
        /// Used both as the minimum gap between processed merged frames and as the draw timer
        /// interval, so at most 25 frames per second are drawn.
        /// </summary>
        const int REFRESH_MS = 40;
        Stopwatch? m_refreshStopWatch;
        /// <summary>
        /// m_updateVersion is bumped after each swap pass; m_renderVersion records the last value
        /// the timer drew, so equal values mean there is nothing new to draw.
        /// </summary>
        long m_updateVersion;
        long m_renderVersion;
        Model3DGroup? m_model3DGroup;
        /// <summary>
        /// When false, m_stageMerger_ValuesReady ignores frames altogether; when true, refresh
        /// takes colors from the merged strip rather than the strip's own pixels.
        /// </summary>
        bool m_showMerge = true;
        /// <summary>
        /// True when the stage models sit in the group in m_stages order, false when they sit in
        /// reverse; create3D starts in reverse, which matches the default false.
        /// </summary>
        bool m_backSorted;
        Stages3DViewModel m_stage;
        ModelVisual3D m_boundingBox;
        /// <summary>
        /// Makes buffer swaps plus the version bump, and the timer's draw loop, mutually exclusive,
        /// so a bitmap is never swapped while it is being drawn.
        /// </summary>
        object m_drawLock = new object();
        public Stage3DMonitorWindow(Stages3DViewModel stage, StageMerger stageMerger)
        {
            InitializeComponent();
            m_topmost = new ViewConstants.TopmostToolWindowHelper(stage.MainView, this);
            // Restores the shared position saved by the previous window of this type.
            m_lastWindowPosition.restore(this);
            m_refreshStopWatch = new Stopwatch();

            // Plain left drag rotates and Shift plus left drag pans.
            viewPort.RotateGesture = new MouseGesture(MouseAction.LeftClick);
            viewPort.PanGesture = new MouseGesture(MouseAction.LeftClick, ModifierKeys.Shift);

            m_stage = stage;

            // will always have at least one stage
            m_stages = stage.Stages.Select(a => new StageInfo { Stage = a }).ToList();
            m_stageMerger = stageMerger;

            // Shows the static thick-LED setting, which may have been changed in an earlier
            // window.
            largeLEDs.IsChecked = m_thickLEDs;

            {
                // No frame subscription or timer start happens here; both begin only when these
                // handlers reach updateActivateState with the window visible and not minimized.
                IsVisibleChanged += StageMonitorWindow_IsVisibleChanged;
                StateChanged += StageMonitorWindow_StateChanged;
                SizeChanged += StageMonitorWindow_SizeChanged;
            }

            // Render priority lets ticks run alongside layout and rendering work on the window's
            // dispatcher.
            m_refreshTimer = new DispatcherTimer(DispatcherPriority.Render);
            m_refreshTimer.Interval = TimeSpan.FromMilliseconds(REFRESH_MS);
            m_refreshTimer.Tick += m_refreshTimer_Tick;

            updateTitle();
            // Must follow the m_stages assignment: create3D fills in each info.model3D, which
            // updateStagesTransform and every stage event handler then depend on.
            create3D();

            {
                homeBtn.Click += HomeBtn_Click;
                frontBtn.Click += FrontBtn_Click;
                upBtn.Click += UpBtn_Click;
                sideBtn.Click += SideBtn_Click;
                largeLEDs.Click += LargeLEDs_Click;
            }


            {
                m_stage.NameChanged += M_stage_NameChanged;
                m_stage.StagesAdded += M_stage_StagesAdded;
                m_stage.StagesRemoved += M_stage_StagesRemoved;
                m_stage.StagesMoved += M_stage_StagesMoved;
                m_stage.StageOrderChanged += M_stage_StageOrderChanged;
                m_stage.AxisChanged += M_stage_AxisChanged;
                m_stage.BoundsChanged += M_stage_BoundsChanged;
            }


            // Positions the camera only after the stage models exist, so ZoomExtents has geometry
            // to fit.
            gotoHome();
        }
        /// <summary>
        /// Ctrl+minus and Ctrl+plus (main keyboard or keypad) apply opposite zoom forces of 0.3;
        /// Ctrl+0 returns to the home view. Other keys pass through unchanged.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // ctrl 
            if((Keyboard.Modifiers & ModifierKeys.Control) > 0)
            {
                if(e.Key == Key.OemMinus || e.Key == Key.Subtract)
                {
                    viewPort.CameraController.AddZoomForce(.3);
                    e.Handled = true;
                }
                else if (e.Key == Key.OemPlus || e.Key == Key.Add)
                {
                    viewPort.CameraController.AddZoomForce(-.3);
                    e.Handled = true;
                }
                else if (e.Key == Key.D0 || e.Key == Key.NumPad0)
                {
                    gotoHome();
                    e.Handled = true;
                }
            }
            base.OnKeyDown(e);
        }

        void LargeLEDs_Click(object sender, RoutedEventArgs a)
        {
            // Only the shared flag changes; the bitmaps show the new LED size at the next accepted
            // frame.
            m_thickLEDs = largeLEDs.IsChecked!.Value;
        }

        void M_stage_AxisChanged(object? sender, System.EventArgs a)
        {
            // Transforms depend on the stacking axis, so all of them are rebuilt before zooming to
            // fit with a 500 ms animation.
            updateStagesTransform();
            viewPort.ZoomExtents(500);
        }
        void M_stage_BoundsChanged(object? sender, Rect3D a)
        {
            // Queued with BeginInvoke so the zoom runs later on the window's dispatcher; it fits
            // the viewport's own extents.
            Dispatcher.BeginInvoke(() =>
            {
                viewPort.ZoomExtents(500);
            });
        }
        /// <summary>
        /// Rebuilds m_stages in the view model's new order, dropping any view model stage this
        /// window has no entry for, then re-adds the group children in the current sort direction.
        /// </summary>
        void M_stage_StageOrderChanged(object? sender, EventArgs a)
        {
            var newSorted = new List<StageInfo>(m_stages.Count);
            foreach (var s in m_stage.Stages)
            {
                var info = m_stages.FirstOrDefault(a => a.Stage == s);
                if (info != null)
                {
                    newSorted.Add(info);
                }
            }
            m_stages = newSorted;
            insertControls(m_backSorted);
            updateStagesTransform();
        }

        void M_stage_StagesMoved(object? sender, EventArgs a)
        {
            updateStagesTransform();
        }
        /// <summary>
        /// Replaces the translucent box around all stages and makes its center the fixed rotation
        /// point, so rotating orbits the middle of the stack. Needs m_model3DGroup, so it can run
        /// only after create3D.
        /// </summary>
        void updateBoundingBox()
        {
            viewPort.Children.Remove(m_boundingBox);

            var bounds = m_model3DGroup!.Bounds;
            m_boundingBox = new ModelVisual3D();
            m_boundingBox.Content = createBoundingBox(bounds, Color.FromArgb(50, 255,255,255));
            viewPort.Children.Add(m_boundingBox);

            // Bounds include each stage's transform; for example X = 10 and SizeX = 100 put the
            // center at X = 60.
            Point3D center = new Point3D(bounds.X + bounds.Size.X / 2,
                                  bounds.Y + bounds.Size.Y / 2, // (width/2, height/2)
                                  bounds.Z + bounds.Size.Z / 2);
            viewPort.FixedRotationPoint = center;
        }
        /// <summary>
        /// Builds a frozen, faint box outline around rect: the color alpha of 50 is further reduced
        /// by the brush opacity of 0.1. The edge thickness comes from Constants.scale applied to
        /// the largest of the three sizes.
        /// </summary>
        public static GeometryModel3D createBoundingBox(Rect3D rect, Color color)
        {
            var thickness = Constants.scale(Math.Max(rect.SizeX, Math.Max(rect.SizeY, rect.SizeZ)), 200, 3000, 1, 5);
            MeshBuilder m = new MeshBuilder(false, false, false);
            m.AddBoundingBox(rect, thickness);

            // Freezing the mesh, brush, material and model means they can't be changed afterwards
            // and WPF does not track them for changes.
            MeshGeometry3D g = m.ToMesh(true);
            var b = new SolidColorBrush(color);
            b.Opacity = .1;
            b.Freeze();
            var mat = new DiffuseMaterial(b);
            mat.Freeze();
            var object1 = new GeometryModel3D { Geometry = g, Material = mat };
            object1.Freeze();
            return object1;
        }
        /// <summary>
        /// Recomputes every stage's placement from its width, height, Z and the current axis, then
        /// rebuilds the bounding box, whose size depends on those transforms. Each info.model3D
        /// must already be set.
        /// </summary>
        void updateStagesTransform()
        {
            foreach (var info in m_stages)
            {
                info.model3D.Transform = m_stage.transformFor(info.Stage.Width, info.Stage.Height, info.Stage.Z, m_stage.Model.Axis, true);
            }
            updateBoundingBox();
        }

        /// <summary>
        /// Takes each removed stage's model out of the group and releases its bitmap and brush,
        /// then filters m_stages by reference into a new list.
        /// </summary>
        void M_stage_StagesRemoved(object? sender, List<StageWithZViewModel> a)
        {
            foreach (var s in a)
            {
                var info = m_stages.FirstOrDefault(a => a.Stage == s);
                if (info != null)
                {
                    m_model3DGroup!.Children.Remove(info.model3D);
                    disposeStageInfo(info);
                }
            }
            m_stages = m_stages.Where(stageInfo => !a.Contains(stageInfo.Stage)).ToList();
            updateStagesTransform();
        }

        /// <summary>
        /// Detaching ImageSource lets the brush drop its bitmap. With Brush null, the dispatcher
        /// callback in updateBitmapIfRenderSizeChanged skips creating a new bitmap, so a refresh
        /// still in flight can't revive the stage.
        /// </summary>
        void disposeStageInfo(StageInfo info)
        {
            info.Bitmap = null;
            if(info.Brush != null)
            {
                info.Brush.ImageSource = null;
            }
            info.Brush = null;
        }
        /// <summary>
        /// Inserts each new stage at its model's index in m_stage.Model.Stages, in both m_stages
        /// and the group; for example, a model that is third in that list goes in at index 2. Each
        /// added model must already be in that list, because IndexOf returning -1 makes Insert
        /// throw.
        /// </summary>
        void M_stage_StagesAdded(object? sender, List<StageWithZViewModel> a)
        {
            var newStages = new List<StageInfo>(m_stages);
            foreach (var i in a)
            {
                var info = new StageInfo { Stage = i };
                var model = info.Stage.Model;
                var index = m_stage.Model.Stages.IndexOf(model);
                info.model3D = createStageModel3D(info);
                m_model3DGroup!.Children.Insert(index, info.model3D);
                newStages.Insert(index, info);
            }
            m_stages = newStages;
            updateStagesTransform();
        }


        /// <summary>
        /// For the x and y stacking axes the camera goes to Helix's right view; for any other axis,
        /// to the left view.
        /// </summary>
        void SideBtn_Click(object sender, RoutedEventArgs a)
        {
            if(m_stage.Axis == Stage3D.EStackAxis.x || m_stage.Axis == Stage3D.EStackAxis.y)
            {
                HelixToolkit.Wpf.CameraController.RightViewCommand.Execute(null, viewPort.CameraController);
            }
            else
            {
                HelixToolkit.Wpf.CameraController.LeftViewCommand.Execute(null, viewPort.CameraController);
            }
        }
        void FrontBtn_Click(object sender, RoutedEventArgs a)
        {
            HelixToolkit.Wpf.CameraController.FrontViewCommand.Execute(null, viewPort.CameraController);
        }
        /// <summary>
        /// Looks straight down the negative Z axis with negative Y as up, animated over 500 ms.
        /// </summary>
        void TopViewHandler(object sender, ExecutedRoutedEventArgs a)
        {
            viewPort.CameraController.ChangeDirection(new Vector3D(0, 0, -1), new Vector3D(0, -1, 0), 500);
        }

        /// <summary>
        /// Passes a look direction first and an up vector second. For the y axis the camera looks
        /// down -Z with up (-1,0,-1) normalized to about (-0.707,0,-0.707); otherwise it looks
        /// along (-0.1,0,-1) with an up vector that normalizes to about (-0.9995,-0.0003,-0.033).
        /// </summary>
        void UpBtn_Click(object sender, RoutedEventArgs a)
        {
            if (m_stage.Axis == Stage3D.EStackAxis.y)
            {
                var lookAt = new Vector3D(-1, 0, -1);
                lookAt.Normalize();
                viewPort.CameraController.ChangeDirection(new Vector3D(0, 0, -1), lookAt, 500);
            }
            else
            {
                var lookAt = new Vector3D(-304 * 100, -10, -1 * 1000);
                lookAt.Normalize();
                viewPort.CameraController.ChangeDirection(new Vector3D(-.1, 0, -1), lookAt, 500);
            }
        }
        
        void HomeBtn_Click(object sender, RoutedEventArgs a)
        {
            gotoHome();
        }
        /// <summary>
        /// Resets the camera to the origin so SetCameraView's target becomes the old look
        /// direction, jumps to the PMP isometric direction with no animation, then fits all stages
        /// over 500 ms.
        /// </summary>
        void gotoHome()
        {

            viewPort.Camera.Position = new Point3D(0, 0, 0);
            CameraController.SetCameraView(viewPort, CameraController.eCameraViews.Isometric_PMP, 0);
            viewPort.ZoomExtents(500);
        }


        /// <summary>
        /// Adds the stage models in reverse order of m_stages, which matches m_backSorted's default
        /// of false. All stages share one ModelVisual3D so they can be reordered inside one group.
        /// </summary>
        void create3D()
        {
            Model3DGroup stageModelGroup = new Model3DGroup();
            foreach (var info in m_stages.Reverse<StageInfo>())
            {
                var model = createStageModel3D(info);
                info.model3D = model;
                stageModelGroup.Children.Add(model);
            }
            m_model3DGroup = stageModelGroup;

            var modelVisual = new ModelVisual3D { Content = stageModelGroup };
            viewPort.Children.Add(modelVisual);

            updateBoundingBox();
        }

        /// <summary>
        /// Builds a zero-depth width x height rectangle at z = 0 from only the box's Bottom face.
        /// Texture coordinates are generated so the image brush maps over the rectangle.
        /// </summary>
        GeometryModel3D createStageModel3D(StageInfo info)
        {
            var stage = info.Stage;
            var stageWidth = stage.Width;
            var stageHeight = stage.Height;
            var front = 0;
            var meshBuilder = new MeshBuilder(false, true, false);
            meshBuilder.AddBox(new Rect3D(new Point3D(0, 0, front),
                                          new Size3D(stageWidth, stageHeight, 0)),BoxFaces.Bottom);
            MeshGeometry3D mesh = meshBuilder.ToMesh(closed: true);

            // Left unfrozen because updateBitmapIfRenderSizeChanged assigns its ImageSource later;
            // until then the rectangle has nothing to show.
            var brush = new ImageBrush();
            brush.ViewportUnits = BrushMappingMode.Absolute;
            brush.TileMode = TileMode.None;

            // Nearest-neighbor sampling keeps each LED a sharp block instead of a blurred smear
            // when the small bitmap is stretched over the rectangle.
            RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.NearestNeighbor);
            info.Brush = brush;
            // Emissive material shows the LED colors regardless of scene lighting, and using it
            // for the back material keeps the stage visible from behind.
            var mat = new EmissiveMaterial();
            mat.Brush = brush;
            return new GeometryModel3D
            {
                Geometry = mesh,
                Material = mat,
                BackMaterial = mat,
                Transform = m_stage.transformFor(stage.Width,stage.Height,stage.Z, m_stage.Model.Axis, true)
            };

        }
        /// <summary>
        /// Saves the position and picks the glow radius from the new width: 500 or more gives 3,
        /// 200 to 499 gives 1 (a 350 wide window gets 1), and below 200 gives 0.
        /// </summary>
        private void StageMonitorWindow_SizeChanged(object sender, SizeChangedEventArgs a)
        {
            m_lastWindowPosition.save(this);
            double radius = 3;
            if (a.NewSize.Width < 500)
            {
                radius = 1;
            }
            if (a.NewSize.Width < 200)
            {
                radius = 0;
            }
            glowEffect.Radius = radius;
        }

        /// <summary>
        /// Sizes the preview bitmap to fit the container (capped at 800 per side, 4 pixels margin)
        /// while keeping the stage's aspect ratio and never exceeding the stage's width. The bitmap
        /// is replaced only when that size differs from the current one.
        /// </summary>
        void updateBitmapIfRenderSizeChanged(StageInfo info)
        {
            var renderSize = Dispatcher.Invoke(() => container.RenderSize);
            // A zero render size, before layout or while collapsed, leaves the current bitmap as
            // it is.
            if(renderSize.Width == 0 || renderSize.Height == 0)
            {
                return;
            }
            var stage = info.Stage;
            var bitmap = info.Bitmap;
            var ratio = (double)stage.Width / stage.Height;
            var maxWidth = Math.Min(800, renderSize.Width - 4);
            var maxHeight = Math.Min(800, renderSize.Height - 4);
            // Example: container 1000x600 and stage 2000x1000 give ratio 2, maxWidth 800,
            // maxHeight 596, width 800 and height 400, so 804x404 with the border. A 1000x2000
            // stage hits the height cap instead: 596 high and 298 wide, so 302x600.
            var desiredWidth = Math.Min(maxWidth, stage.Width);
            var desiredHeight = desiredWidth / ratio;
            if (desiredHeight > maxHeight)
            {
                desiredHeight = maxHeight;
                desiredWidth = desiredHeight * ratio;
            }

            var newPreviewWidth = (int)Math.Ceiling(desiredWidth) + PREVIEW_BLACK_BORDER_SIZE * 2;
            var newPreviewHeight = (int)Math.Ceiling(desiredHeight) + PREVIEW_BLACK_BORDER_SIZE * 2;
            if (bitmap == null ||
                newPreviewWidth != bitmap.Width ||
                newPreviewHeight != bitmap.Height)
            {
                // Creation and the brush assignment run on the window's dispatcher thread, since
                // the brush belongs to that thread.
                Dispatcher.Invoke(() =>
                {
                    if(info.Brush == null)
                    {
                        return;
                    }
                    bitmap = new MyDoubleBufferedWriteableBitmap(newPreviewWidth, newPreviewHeight, PixelFormats.Pbgra32);
                    info.Bitmap = bitmap;
                    info.Brush.ImageSource = bitmap.Bitmap;
                });
            }
        }

        void updateTitle()
        {
            // The window title follows the stages view model's name through NameChanged.
            Title = m_stage.Name;
        }

        void M_stage_NameChanged(object? sender, string a)
        {
            updateTitle();
        }
        /// <summary>
        /// Removes every handler from the view model and the merger so neither keeps this window
        /// alive. Removing a MergedFrameReady handler that isn't attached does nothing, so this
        /// line is correct whether or not the window was active.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            m_topmost.Dispose();
            m_lastWindowPosition.save(this);
            m_stage.NameChanged -= M_stage_NameChanged;

            m_stage.StagesAdded -= M_stage_StagesAdded;
            m_stage.StagesRemoved -= M_stage_StagesRemoved;
            m_stage.StagesMoved -= M_stage_StagesMoved;
            m_stage.StageOrderChanged -= M_stage_StageOrderChanged;
            m_stage.AxisChanged -= M_stage_AxisChanged;
            m_stage.BoundsChanged -= M_stage_BoundsChanged;

            m_stageMerger.MergedFrameReady -= m_stageMerger_ValuesReady;
            // Hands focus back to the main window only when this window has it.
            if (IsActive)
            {
                Application.Current.MainWindow.Focus();
            }

            ViewConstants.disposeShaderEffectRGBFilter(viewPort);

            // Releases every stage's brush and bitmap after the frame subscription is gone.
            foreach (var info in m_stages)
            {
                disposeStageInfo(info);
            }

            base.OnClosing(e);
        }


        /// <summary>
        /// Showing or hiding the window starts or stops frame updates.
        /// </summary>
        private void StageMonitorWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            updateActivateState();
        }

        /// <summary>
        /// Minimizing or restoring the window starts or stops frame updates.
        /// </summary>
        void StageMonitorWindow_StateChanged(object? sender, EventArgs a)
        {
            updateActivateState();
        }

        /// <summary>
        /// Always unsubscribes first, so repeated visibility or state changes never attach the
        /// frame handler twice. When the window is visible and not minimized, it restarts the
        /// stopwatch, subscribes and starts the draw timer; otherwise it only stops the timer.
        /// </summary>
        void updateActivateState()
        {
            m_stageMerger.MergedFrameReady -= m_stageMerger_ValuesReady;
            if (IsVisible && WindowState != WindowState.Minimized)
            {
                m_refreshStopWatch!.Restart();
                m_stageMerger.MergedFrameReady += m_stageMerger_ValuesReady;
                m_refreshTimer.Start();
            }
            else
            {
                m_refreshTimer.Stop();
            }
        }

        /// <summary>
        /// Frame handler. With frames every 16 ms and the stopwatch restarted at 0, frames at 16
        /// and 32 are dropped and the frame at 48 is processed, so roughly every third frame is
        /// drawn.
        /// </summary>
        void m_stageMerger_ValuesReady(MergedFrame frame)
        {
            if (!m_showMerge)
            {
                return;
            }
            if (m_refreshStopWatch!.ElapsedMilliseconds < REFRESH_MS)
            {
                return;
            }
            m_refreshStopWatch!.Restart();
            // Local snapshot, so stages added, removed or reordered during this pass don't change
            // the list being iterated.
            var list = m_stages;

            // Each stage writes only its own back buffer, so stages can be filled concurrently;
            // Parallel.ForEach returns only after all of them finish, so the swaps below see
            // complete buffers.
            Parallel.ForEach(list, info =>
            {
                refresh(info, info.Stage.Model.Stage.MappedStrips, frame);
            });
            
            lock (m_drawLock)
            {
                list.ForEach(a =>
                {
                    if (a.NeedToSwapBuffers)
                    {
                        if (a.Bitmap != null)
                        {
                            a.Bitmap.swapBuffers();
                            a.NeedToSwapBuffers = false;
                        }
                    }
                });
                m_updateVersion++;
            }
        }
        
        /// <summary>
        /// Redraws one stage's back buffer from scratch: clears it to zeroes, maps each LED point
        /// into the area inside the border, and draws its color. Leaves NeedToSwapBuffers false
        /// when there is no bitmap yet or the pass is abandoned.
        /// </summary>
        void refresh(StageInfo info, List<MappedString> strips, MergedFrame frame)
        {
            updateBitmapIfRenderSizeChanged(info);
            var bitmap = info.Bitmap;
            var stage = info.Stage;
            if (bitmap == null)
            {
                return;
            }
            var stride = bitmap.Stride;
            var data = bitmap.BackBuffer;
            Array.Clear(data, 0, data.Length);
            // Maps stage units onto the area inside the border; for example, bitmap width 204 and
            // stage width 200 give a ratio of 1.0.
            var widthRatio = (double)(bitmap.Width - 4) / stage.Width;
            var heightRatio = (double)(bitmap.Height - 4) / stage.Height;
            var console = m_stage.MainView.Console;
            var addZeroDraw = true;
            RGB combined = new RGB();
            foreach (var strip in strips)
            {
                var points = strip.Points;
                ReadOnlySpan<RGB> stripColor = strip.Pixels;
                var redMult = strip.redMult;
                var greenMult = strip.greenMult;
                var blueMult = strip.blueMult;
                if (m_showMerge)
                {
                    // With no merged strip, a strip that is not excluded is just skipped, while an
                    // excluded one abandons the whole pass and leaves the previous image on
                    // screen.
                    if(frame.tryGetMergedStrip(strip,out MergedStripView mergedStrip) == false)
                    {
                        if (!frame.hasBeenExcluded(strip))
                        {
                            continue;
                        }
                        addZeroDraw = false;
                        break;
                    }
                    stripColor = mergedStrip.Pixels;
                    redMult = mergedStrip.redMult;
                    greenMult = mergedStrip.greenMult;
                    blueMult = mergedStrip.blueMult;
                }
                // Each channel's preview color is scaled by that channel's level times its
                // multiplier; for example R = 128 with redMult 1 gives about 0.5. setAdd then
                // combines the three results.
                console.LEDPreviewColorCompsFor(strip, out var stripRedColor, out var stripGreenColor, out var stripBlueColor);

                // Bounded by both lengths, so extra points without colors, or extra colors without
                // points, are ignored.
                for (int index = 0; index < points.Length && index < stripColor.Length; index++)
                {
                    var point = points[index];
                    if (point.X == 65535)
                    {
                        continue;
                    }
                    // Adding 0.5 samples the center of the LED's cell before truncation; X = 10 at
                    // ratio 1.0 gives column 10, which setPixel shifts to 12.
                    var y = (int)((point.Y + .5) * heightRatio);
                    var x = (int)((point.X + .5) * widthRatio);
                    var pixel = stripColor[index];

                    combined.setAdd(stripRedColor.multRet(pixel.R / 255f * redMult),
                                    stripGreenColor.multRet(pixel.G / 255f * greenMult),
                                    stripBlueColor.multRet(pixel.B / 255f * blueMult));

                    // Passed in blue, green, red order to match the byte layout of Pbgra32.
                    var a = combined.B;
                    var b = combined.G;
                    var c = combined.R;
                    // The 3x3 block reaches one pixel past the LED on each side, which lands in
                    // the 2-pixel border. For points inside the stage, x stays at most
                    // bitmap.Width - 5, so x + 1 plus the border stays within the row.
                    if (m_thickLEDs)
                    {
                        setPixel(data, x - 1, y - 1, stride, a, b, c);
                        setPixel(data, x, y - 1, stride, a, b, c);
                        setPixel(data, x + 1, y - 1, stride, a, b, c);

                        setPixel(data, x - 1, y, stride, a, b, c);
                        setPixel(data, x, y, stride, a, b, c);
                        setPixel(data, x + 1, y, stride, a, b, c);

                        setPixel(data, x - 1, y + 1, stride, a, b, c);
                        setPixel(data, x, y + 1, stride, a, b, c);
                        setPixel(data, x + 1, y + 1, stride, a, b, c);
                    }
                    else
                    {
                        setPixel(data, x, y, stride, a, b, c);
                    }
                }
            }
            info.NeedToSwapBuffers = addZeroDraw;
        }
        /// <summary>
        /// Writes one BGRA pixel, shifted by the border, keeping the larger value per channel so
        /// overlapping LEDs show the brightest component rather than the last write. For example,
        /// stride 816, x = 10 and y = 5 give an offset of 7*816 + 12*4 = 5760.
        /// </summary>
        void setPixel(byte[] data, int x, int y, int stride, byte blue, byte green, byte red)
        {
            var offset = (y + PREVIEW_BLACK_BORDER_SIZE) * stride + (x + PREVIEW_BLACK_BORDER_SIZE) * 4;
            data[offset] = Math.Max(data[offset], blue);
            data[offset + 1] = Math.Max(data[offset + 1], green);
            data[offset + 2] = Math.Max(data[offset + 2], red);
            // alpha
            data[offset + 3] = 200;
        }

        /// <summary>
        /// Runs on the window's dispatcher every REFRESH_MS and draws the front buffers only if a
        /// swap pass has happened since the last draw. The lock keeps a swap from interleaving with
        /// the draw.
        /// </summary>
        void m_refreshTimer_Tick(object? sender, EventArgs a)
        {
            lock (m_drawLock)
            {
                if (m_renderVersion == m_updateVersion)
                {
                    return;
                }
                m_renderVersion = m_updateVersion;

                foreach (var info in m_stages)
                {
                    info.Bitmap?.draw();
                }
            }
        }

        /// <summary>
        /// Asks the view model whether the camera is on the front side and reorders the group only
        /// when that answer flips, so ordinary camera moves don't rebuild the children. WPF 3D
        /// blends translucent surfaces in drawing order, so this order decides which stage shows
        /// through another.
        /// </summary>
        void viewPort_CameraChanged(object sender, RoutedEventArgs a)
        {
            var isFrontSorted = m_stage.isFrontSorted(viewPort.Camera.Position);
            if (isFrontSorted)
            {
                if (m_backSorted == true)
                {
                    insertControls(false);
                }
            }
            else if (m_backSorted == false)
            {
                insertControls(true);
            }
        }

        /// <summary>
        /// Removes every stage model and re-adds it: true uses m_stages order, false uses the
        /// reverse. The bounding box is a separate visual and is unaffected.
        /// </summary>
        void insertControls(bool a)
        {
            foreach (var i in m_stages)
            {
                m_model3DGroup!.Children.Remove(i.model3D);
            }
            var childrenToInsert = a ? m_stages as IEnumerable<StageInfo> : m_stages.Reverse<StageInfo>();
            foreach (var info in childrenToInsert)
            {
                m_model3DGroup!.Children.Add(info.model3D);
            }
            m_backSorted = a;
        }

        /// <summary>
        /// Inside this window the bare name CameraController resolves to this nested class, so
        /// Helix's controller is reached through its full name HelixToolkit.Wpf.CameraController.
        /// </summary>
        public static class CameraController
        {
            /// <summary>
            /// GetNormal and GetUpVector have no case for Fore or Back, so those two values throw
            /// NotSupportedException.
            /// </summary>
            public enum eCameraViews
            {
                Fore,
                Back,
                Left,
                Right,
                Top,
                Bottom,
                Isometric_PPP,
                Isometric_MPP,
                Isometric_PMP,
                Isometric_MMP,
            }
            static Vector3D GetNormal(eCameraViews view)
            {
                switch (view)
                {
                    case eCameraViews.Top:
                        return CameraViews.StandardViews.Normals.Top;
                    case eCameraViews.Bottom:
                        return CameraViews.StandardViews.Normals.Bottom;
                    case eCameraViews.Left:
                        return CameraViews.StandardViews.Normals.Left;
                    case eCameraViews.Right:
                        return CameraViews.StandardViews.Normals.Right;
                    case eCameraViews.Isometric_PPP:
                        return CameraViews.IsometricViews.Normals.PPP;
                    case eCameraViews.Isometric_MPP:
                        return CameraViews.IsometricViews.Normals.MPP;
                    case eCameraViews.Isometric_PMP:
                        return CameraViews.IsometricViews.Normals.PMP;
                    case eCameraViews.Isometric_MMP:
                        return CameraViews.IsometricViews.Normals.MMP;
                    default:
                        throw new NotSupportedException();
                }
            }

            static Vector3D GetUpVector(eCameraViews view)
            {
                switch (view)
                {
                    case eCameraViews.Top:
                        return CameraViews.StandardViews.UpVectors.Top;
                    case eCameraViews.Bottom:
                        return CameraViews.StandardViews.UpVectors.Bottom;
                    case eCameraViews.Left:
                        return CameraViews.StandardViews.UpVectors.Left;
                    case eCameraViews.Right:
                        return CameraViews.StandardViews.UpVectors.Right;
                    case eCameraViews.Isometric_PPP:
                        return CameraViews.IsometricViews.UpVectors.PPP;
                    case eCameraViews.Isometric_MPP:
                        return CameraViews.IsometricViews.UpVectors.MPP;
                    case eCameraViews.Isometric_PMP:
                        return CameraViews.IsometricViews.UpVectors.PMP;
                    case eCameraViews.Isometric_MMP:
                        return CameraViews.IsometricViews.UpVectors.MMP;
                    default:
                        throw new NotSupportedException();
                }
            }

            /// <summary>
            /// Turns the camera to the view's direction while keeping its current target point and
            /// distance. Example: position (0,0,0) and look (0,0,-10) give target (0,0,-10) and
            /// distance 10; for PMP the look becomes about (-5.77,5.77,-5.77), so the position
            /// moves to about (5.77,-5.77,-4.23). A null camera leaves the view unchanged.
            /// </summary>
            public static void SetCameraView(HelixViewport3D viewPort, eCameraViews view, double animationTime)
            {
                Vector3D normal = GetNormal(view);
                Vector3D upVector = GetUpVector(view);

                // Normals point from the target toward the camera, so the look direction is their
                // negation.
                Vector3D lookDirection = -normal;
                lookDirection.Normalize();
                upVector.Normalize();

                ProjectionCamera camera = viewPort.Camera;
                if (camera != null)
                {
                    Point3D target = camera.Position + camera.LookDirection;
                    double distance = camera.LookDirection.Length;

                    lookDirection = lookDirection * distance;

                    Point3D position = target - lookDirection;

                    viewPort.SetView(position, lookDirection, upVector, animationTime);
                }
            }
            /// <summary>
            /// Groups of fixed direction vectors: SetCameraView negates the normals to get look
            /// directions and uses the up vectors to orient the camera.
            /// </summary>
            struct CameraViews
            {
                public struct StandardViews
                {
                    public struct Normals
                    {
                        public static Vector3D Fore
                        {
                            get
                            {
                                return new Vector3D(+1, 0, 0);
                            }
                        }
                        public static Vector3D Back
                        {
                            get
                            {
                                return new Vector3D(-1, 0, 0);
                            }
                        }

                        public static Vector3D Left
                        {
                            get
                            {
                                return new Vector3D(0, +1, 0);
                            }
                        }
                        public static Vector3D Right
                        {
                            get
                            {
                                return new Vector3D(0, -1, 0);
                            }
                        }

                        public static Vector3D Top
                        {
                            get
                            {
                                return new Vector3D(0, 0, +1);
                            }
                        }
                        public static Vector3D Bottom
                        {
                            get
                            {
                                return new Vector3D(0, 0, -1);
                            }
                        }
                    }
                    public struct UpVectors
                    {
                        public static Vector3D Fore
                        {
                            get
                            {
                                return new Vector3D(0, 0, +1);
                            }
                        }
                        public static Vector3D Back
                        {
                            get
                            {
                                return new Vector3D(0, 0, +1);
                            }
                        }

                        public static Vector3D Left
                        {
                            get
                            {
                                return new Vector3D(0, 0, +1);
                            }
                        }
                        public static Vector3D Right
                        {
                            get
                            {
                                return new Vector3D(0, 0, +1);
                            }
                        }

                        public static Vector3D Top
                        {
                            get
                            {
                                return new Vector3D(0, +1, 0);
                            }
                        }
                        public static Vector3D Bottom
                        {
                            get
                            {
                                return new Vector3D(0, -1, 0);
                            }
                        }
                    }
                }

                /// <summary>
                /// Each isometric normal sits on a cube diagonal with positive Z, and the letters
                /// give the X and Y signs: P for plus, M for minus.
                /// </summary>
                public struct IsometricViews
                {
                    public struct Normals
                    {
                        public static Vector3D PPP
                        {
                            get
                            {
                                return new Vector3D(+1, +1, +1);
                            }
                        }
                        public static Vector3D MPP
                        {
                            get
                            {
                                return new Vector3D(-1, +1, +1);
                            }
                        }
                        public static Vector3D PMP
                        {
                            get
                            {
                                return new Vector3D(+1, -1, +1);
                            }
                        }
                        public static Vector3D MMP
                        {
                            get
                            {
                                return new Vector3D(-1, -1, +1);
                            }
                        }
                    }
                    public struct UpVectors
                    {
                        public static Vector3D PPP
                        {
                            get
                            {
                                return new Vector3D(-1, -1, +1);
                            }
                        }
                        public static Vector3D MPP
                        {
                            get
                            {
                                return new Vector3D(+1, -1, +1);
                            }
                        }
                        public static Vector3D PMP
                        {
                            get
                            {
                                return new Vector3D(-1, +1, +1);
                            }
                        }
                        public static Vector3D MMP
                        {
                            get
                            {
                                return new Vector3D(+1, +1, +1);
                            }
                        }
                    }
                }
            }
        }
    }
}
