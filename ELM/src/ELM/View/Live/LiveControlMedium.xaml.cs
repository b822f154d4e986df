/*
 * Code-behind for a live-control panel bound to a LiveViewModel: it forwards button clicks, slider
 * double-clicks and menu choices to the ViewModel and its Stage, and keeps a preview refreshed on
 * the UI timer. Each DataContext change unhooks the previous timer handler, hooks Preview_Tick on
 * the new ViewModel's MainView, and rebuilds the embedded voxel view for 3D stages. Effect layer
 * rows can be reordered by drag and drop, chosen for the layer preview through a checkbox, and
 * edited through a menu built per row; removing or clearing layers asks for confirmation first.
 * CapturePreview renders the preview border into a bitmap that the save-as-media action hands to
 * the ViewModel.
 */
using ELM.Model;
using ELM.View.Stage;
using ELM.View.Utils;
using ELM.ViewModel.Live;
using MahApps.Metro.Controls;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ELM.Properties;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Imaging;


namespace ELM.View.Live
{
    /// <summary>
    /// Interaktionslogik für LiveControlMedium.xaml
    /// </summary>
    public partial class LiveControlMedium : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Currently hosted voxel view, or null when the stage is not 3D or has no voxel view;
        /// rebuildVoxelView cleans it up before replacing it.
        /// </summary>
        ELM.View.Stage.VoxelVolumeView component = null;

        // MainView.UITimerFired is hooked in DataContextChanged and unhooked
        // explicitly when the ViewModel changes.
        private bool m_tickHooked;
        /// <summary>
        /// Kept separately because ViewModel reads DataContext, so once the context changes the old
        /// MainView can no longer be reached through ViewModel to unhook it.
        /// </summary>
        private IMainView m_hookedMainView;

        // ==========================================================
        // Vorschau-Layer Drag & Drop (reihenfolge der Effekt-Ebenen)
        // ==========================================================
        private System.Windows.Point m_dragStart;
        /// <summary>
        /// Layer captured at mouse-down, or null when the row may not be dragged; it is cleared
        /// once a drag starts, so one press starts at most one drag.
        /// </summary>
        private EffectLayerViewModel m_dragSource;

        //
        public LiveControlMedium()
        {
            InitializeComponent();

            blackColorBtn.Click += new RoutedEventHandler(BlackColorBtn_Click);
            whiteColorBtn.Click += new RoutedEventHandler(WhiteColorBtn_Click);

            crossfadeBtn.Click += new RoutedEventHandler(crossfadeBtn_Click);

            SizeChanged += new SizeChangedEventHandler(LiveControl_SizeChanged);

            DataContextChanged += new DependencyPropertyChangedEventHandler(LiveControl_DataContextChanged);

            // Attaches the drag-thumb helper to the three main sliders; the helper instances are
            // not stored.
            new ELM.View.ViewConstants.SliderMoveThumb(intensitySlider);
            new ELM.View.ViewConstants.SliderMoveThumb(speedSlider);
            new ELM.View.ViewConstants.SliderMoveThumb(fadePositionSlider);
        }

        private void crossfadeBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.reverseCrossfade();
        }


        private void selectAudioMixMediaBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.selectAudioMixMedia();
        }

        // AudioMix-colour tabs
        private void AudioMixColorButton_Click(object sender, RoutedEventArgs a)
        {
            // The button's Tag must hold a Color; an unboxing of a missing Tag or a non-Button
            // sender throws.
            ViewModel.Stage.onAudioMixColorClicked((System.Windows.Media.Color) (sender as Button).Tag, false);
        }

        private void AudioMixColorAdd_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.Stage.addAudioMixColor();
        }

        private void AudioMixColorDelete_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.Stage.deleteAudioMixColor();
        }

        //
        private void LiveControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            updateSlidersHeight();

            // Hook the preview refresh to the UI timer and remember the hooked
            // MainView for explicit unhook when the ViewModel changes.
            unhookTick();
            ELM.ViewModel.Live.LiveViewModel vm = ViewModel;
            if (vm != null)
            {
                // Unlike rebuildVoxelView, this path expects vm.Stage to be set whenever a
                // ViewModel is present.
                vm.Stage.MainView.UITimerFired += Preview_Tick;
                m_tickHooked = true;
                m_hookedMainView = vm.Stage.MainView;
            }

            // For 3D stages a new view of the volume is created
            rebuildVoxelView();
        }

        /// <summary>
        /// (Re-)creates the voxel view for the current ViewModel.
        /// </summary>
        private void rebuildVoxelView()
        {
            // The old view is cleaned up and removed first, so voxelHost holds at most one voxel
            // view.
            if (component != null)
            {
                component.Cleanup();
                voxelHost.Children.Clear();
                component = null;
            }

            ELM.ViewModel.Live.LiveViewModel vm = ViewModel;
            // No view is built when there is no stage, the stage is not 3D, or it has no voxel
            // view model.
            if (vm?.Stage == null || !vm.Stage.Is3D || vm.Stage.VoxelView == null)
            {
                return;
            }

            component = new VoxelVolumeView(vm.Stage.VoxelView, vm.Stage.VoxelView.Console, true, true, true, false);
            voxelHost.Children.Add(component);
        }

        // Preview-mode toggle (layer / output / media)
        private void PreviewMode_Click(object sender, RoutedEventArgs a)
        {
            ELM.ViewModel.Live.LiveViewModel vm = ViewModel;
            if (vm == null) return;

            string tag = (sender as FrameworkElement)?.Tag as string;
            // The tag is compared with two fixed strings; any other tag, including a missing one,
            // selects Media.
            if (tag == awe.jlw(48584))
            {
                vm.setPreviewMode(ELM.ViewModel.Live.LiveViewModel.EPreviewMode.Layer);
            }
            else if (tag == awe.jlw(48559))
            {
                vm.setPreviewMode(ELM.ViewModel.Live.LiveViewModel.EPreviewMode.Output);
            }
            else
            {
                vm.setPreviewMode(ELM.ViewModel.Live.LiveViewModel.EPreviewMode.Media);
            }
        }


        // Tick-driven preview refresh
        private void Preview_Tick(object sender, EventArgs a)
        {
            ELM.ViewModel.Live.LiveViewModel vm = ViewModel;
            if (vm == null || !IsVisible) return;
            // On 3D stages the output preview is not refreshed by this tick; Media mode is never
            // ticked here at all.
            if (vm.Stage.Is3D && vm.IsPreviewOutput) return;
            if (vm.IsPreviewLayer)
            {
                vm.tickLayerPreview();
            }
            else if (vm.IsPreviewOutput)
            {
                vm.tickOutputPreview();
            }
        }

        /// <summary>
        /// Renders the live preview panel into an image.
        /// </summary>
        public BitmapSource CapturePreview()
        {
            try
            {
                Border target = previewBorder;
                // A missing or collapsed border yields null, since the bitmap needs at least one
                // pixel per side; a 320.6 by 180.4 border truncates to 320 by 180 pixels at 96
                // dpi.
                if (target == null || target.ActualWidth < 1 || target.ActualHeight < 1) return null;
                RenderTargetBitmap rtb = new RenderTargetBitmap((int)target.ActualWidth,
                    (int)target.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(target);
                // Freezing makes the bitmap immutable, so it can be handed on and read from other
                // threads.
                rtb.Freeze();
                return rtb;
            }
            catch
            {
                // Any rendering failure yields null, which saveAsMediaBtn_Click passes on
                // unchanged.
                return null;
            }
        }

        // Explicit unhook when the ViewModel changes
        private void unhookTick()
        {
            try
            {
                // Removal errors are swallowed and both fields are reset afterwards regardless, so
                // the control always ends in the unhooked state.
                if (m_tickHooked && m_hookedMainView != null)
                    m_hookedMainView.UITimerFired -= Preview_Tick;
            }
            catch { }
            m_tickHooked = false;
            m_hookedMainView = null;
        }

        // ==========================================================
        // Layer toolbar (add / save as media / clear)
        // ==========================================================
        private void addLayerBtn_Click(object sender, RoutedEventArgs a)
        {
            ELM.ViewModel.Live.LiveViewModel vm = ViewModel;
            if (vm == null) return;
            // addLayer may return null; only a layer that was actually created gets the media
            // picker.
            EffectLayerViewModel layer = vm.addLayer();
            if (layer != null)
            {
                vm.pickMediaForLayer(layer);
            }
        }

        private void saveAsMediaBtn_Click(object sender, RoutedEventArgs a)
        {
            // Does nothing without a ViewModel; the captured image may be null.
            ViewModel?.saveStackAsNewMedia(CapturePreview());
        }

        private void removeLayerBtn_Click(object sender, RoutedEventArgs a)
        {
            confirmAndRemoveLayer((sender as FrameworkElement)?.Tag as EffectLayerViewModel);
        }

        // Shared remove flow with confirmation (row remove button + row context menu)
        private void confirmAndRemoveLayer(EffectLayerViewModel layer)
        {
            ELM.ViewModel.Live.LiveViewModel vm = ViewModel;
            // The base layer is never removed through this path, whichever caller asks.
            if (vm == null || layer == null || layer.IsBase) return;
            // The dialog is owned by the window that hosts this control, and the layer is removed
            // only on Yes.
            if (MessageBox.Show(Window.GetWindow(this),
                Localizer.T(awe.jlw(48900), awe.jlw(48929)),
                Localizer.T(awe.jlw(48966), awe.jlw(48844)),
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                vm.removeLayer(layer);
            }
        }

        private void clearLayersBtn_Click(object sender, RoutedEventArgs a)
        {
            ELM.ViewModel.Live.LiveViewModel vm = ViewModel;
            // Without layers no dialog is shown.
            if (vm == null || !vm.HasLayers) return;
            if (MessageBox.Show(Window.GetWindow(this),
                Localizer.T(awe.jlw(48998), awe.jlw(48971)),
                Localizer.T(awe.jlw(48927), awe.jlw(48947)),
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                vm.clearLayers();
            }
        }

        // ==========================================================
        // Layer rows: drag & drop reorder, preview selection,
        // context-menu triggers
        // ==========================================================
        private void layerRow_Click(object sender, MouseButtonEventArgs a)
        {
            // Records the drag start; rows grabbed on a slider are not dragged.
            EffectLayerViewModel vm = (sender as FrameworkElement)?.Tag as EffectLayerViewModel;
            // The position is taken relative to the window root, the same reference
            // layerRow_MouseMove uses, so the two points can be compared directly.
            m_dragStart = a.GetPosition(null);
            // Base rows, read-only rows and presses that land inside a Slider (found by walking up
            // the parents) get no drag source, so dragging an opacity slider does not reorder
            // layers.
            m_dragSource = (vm != null && !vm.IsBase && !vm.IsReadOnly && !ELM.View.Utils.ViewUtils.AnyParent(a.OriginalSource as System.Windows.DependencyObject,
                c => c is Slider)) ? vm : null;
        }

        // Attaches the drag thumb helper once per layer slider.
        private void LayerOpacitySlider_Loaded(object sender, RoutedEventArgs a)
        {
            Slider s = sender as Slider;
            // The Tag set to true marks a slider already handled, so a Loaded event raised again
            // for the same slider attaches no second helper.
            if (s != null && !(s.Tag is bool))
            {
                s.Tag = true;
                try
                {
                    new ELM.View.ViewConstants.SliderMoveThumb(s);
                }
                catch
                {
                    // purely cosmetic (drag thumb) - nothing to recover from
                }
            }
        }

        // Preview-selection checkbox of a layer row
        private void layerSelect_Checked(object sender, RoutedEventArgs a)
        {
            EffectLayerViewModel vm = (sender as FrameworkElement)?.Tag as EffectLayerViewModel;
            if (vm != null && ViewModel != null)
            {
                // Checking a row makes it the active layer and switches the preview to that layer.
                ViewModel.ActiveLayer = vm;
                ViewModel.setPreviewMode(ELM.ViewModel.Live.LiveViewModel.EPreviewMode.Layer);
            }
        }

        private void layerSelect_Unchecked(object sender, RoutedEventArgs a)
        {
            EffectLayerViewModel vm = (sender as FrameworkElement)?.Tag as EffectLayerViewModel;
            // Only the row that is still active resets the selection, so unchecking an earlier row
            // after another was checked keeps the new choice; the preview then falls back to
            // Output.
            if (vm != null && ViewModel != null && ViewModel.ActiveLayer == vm)
            {
                ViewModel.ActiveLayer = null;
                ViewModel.setPreviewMode(ELM.ViewModel.Live.LiveViewModel.EPreviewMode.Output);
            }
        }

        private void layerRow_MouseMove(object sender, MouseEventArgs a)
        {
            if (m_dragSource == null || a.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            System.Windows.Point p = a.GetPosition(null);
            // The drag begins only once the pointer leaves the system minimum distance on either
            // axis; with a minimum of 4, a move of 3 by 3 is ignored while 5 by 0 starts the drag.
            if (Math.Abs(p.X - m_dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(p.Y - m_dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            EffectLayerViewModel source = m_dragSource;
            // Cleared before DoDragDrop, which runs until the drop ends, so further mouse moves
            // cannot start a second drag.
            m_dragSource = null;
            DragDrop.DoDragDrop((DependencyObject)sender, source, DragDropEffects.Move);
        }

        private void layerRow_DragOver(object sender, DragEventArgs a)
        {
            EffectLayerViewModel target = (sender as FrameworkElement)?.Tag as EffectLayerViewModel;
            EffectLayerViewModel source = a.Data.GetData(typeof(EffectLayerViewModel)) as EffectLayerViewModel;
            // A move is offered only onto another row that is not the base row; marking the event
            // handled keeps this effect from being overridden.
            bool ok = source != null && target != null && !target.IsBase && !ReferenceEquals(source, target);
            a.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
            a.Handled = true;
        }

        private void layerRow_Drop(object sender, DragEventArgs a)
        {
            EffectLayerViewModel target = (sender as FrameworkElement)?.Tag as EffectLayerViewModel;
            EffectLayerViewModel source = a.Data.GetData(typeof(EffectLayerViewModel)) as EffectLayerViewModel;
            if (target == null || source == null || ViewModel == null) return;
            // The reordering itself is left to moveLayerToTarget with the dragged and the target
            // layer.
            ViewModel.moveLayerToTarget(source, target);
            a.Handled = true;
        }

        // Right-click context menu on a layer row (row-specific actions)
        private void layerRow_RightClick(object sender, MouseButtonEventArgs a)
        {
            EffectLayerViewModel vm = (sender as FrameworkElement)?.Tag as EffectLayerViewModel;
            if (vm == null || ViewModel == null) return;
            // Read-only rows get no menu at all.
            if (vm.IsReadOnly) return;

            // A new menu is built on each right-click, and its handlers capture this row's layer.
            System.Windows.Controls.ContextMenu menu = new System.Windows.Controls.ContextMenu();
            // Other rows offer effect and parameter editing, the base row only a choice of base
            // media; every row gets up, down and remove, though remove on the base row ends in
            // confirmAndRemoveLayer's early return.
            if (!vm.IsBase)
            {
                MenuItem editEffect = new MenuItem { Header = Localizer.T(awe.jlw(48839), awe.jlw(43839)) };
                editEffect.Click += delegate (object o, RoutedEventArgs b) { ViewModel.pickMediaForLayer(vm); };
                menu.Items.Add(editEffect);
                MenuItem editParams = new MenuItem { Header = Localizer.T(awe.jlw(48772), awe.jlw(43766)) };
                editParams.Click += delegate (object o, RoutedEventArgs b) { ViewModel.editLayerParameters(vm); };
                menu.Items.Add(editParams);
                menu.Items.Add(new Separator());
            }
            else
            {
                MenuItem editBase = new MenuItem { Header = Localizer.T(awe.jlw(48875), awe.jlw(48764)) };
                editBase.Click += delegate (object o, RoutedEventArgs b) { ViewModel.pickBaseMedia(vm); };
                menu.Items.Add(editBase);
                menu.Items.Add(new Separator());
            }
            MenuItem up = new MenuItem { Header = Localizer.T(awe.jlw(49092), awe.jlw(49086)) };
            up.Click += delegate (object o, RoutedEventArgs b) { ViewModel.moveLayerUp(vm); };
            menu.Items.Add(up);
            MenuItem down = new MenuItem { Header = Localizer.T(awe.jlw(49037), awe.jlw(48927)) };
            down.Click += delegate (object o, RoutedEventArgs b) { ViewModel.moveLayerDown(vm); };
            menu.Items.Add(down);
            menu.Items.Add(new Separator());
            MenuItem remove = new MenuItem { Header = Localizer.T(awe.jlw(49065), awe.jlw(49028)) };
            remove.Click += delegate (object o, RoutedEventArgs b) { confirmAndRemoveLayer(vm); };
            menu.Items.Add(remove);

            // The menu is opened from code, and PlacementTarget positions it at the clicked row.
            menu.PlacementTarget = sender as FrameworkElement;
            menu.IsOpen = true;
        }

        //
        private void LiveControl_SizeChanged(object sender, SizeChangedEventArgs a)
        {
            updateSlidersHeight();
        }

        private void updateSlidersHeight()
        {
            if (ViewModel == null)
            {
                return;
            }
            // The height is fixed at 150 whatever the size; resizing and context changes just push
            // the same value to the current ViewModel.
            ViewModel.SlidersHeight = 150.0;
        }

        //
        private ELM.ViewModel.Live.LiveViewModel ViewModel
        {
            get
            {
                // Null when DataContext is not a LiveViewModel; the handlers that check for this
                // return early.
                return DataContext as ELM.ViewModel.Live.LiveViewModel;
            }
        }

        //
        private void IntensitySlider_MouseDoubleClick(object sender, MouseButtonEventArgs a)
        {
            // Double-click resets intensity to 1.0.
            ViewModel.Intensity = 1.0;
        }

        //
        private void WhiteColorBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.ColorFilter = System.Windows.Media.Colors.White;
        }

        //
        private void BlackColorBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.ColorFilter = System.Windows.Media.Colors.Black;
        }

        //
        private void SpeedSlider_MouseDoubleClick(object sender, MouseButtonEventArgs a)
        {
            // The speed reset writes straight to the stage model, not through the LiveViewModel.
            ViewModel.Stage.Model.Speed = 1.0;
        }
    }
}
