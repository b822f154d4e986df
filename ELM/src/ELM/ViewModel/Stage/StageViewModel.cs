/*
 * Binds one Model.Stage to the WPF stage editor. It mirrors stage properties for data binding,
 * turns stage, audio-mix and ACN events into PropertyChanged notifications, and keeps one
 * StripViewModel per fixture and one NoteViewModel per note. Fixture edits go through
 * executeCommand and a CommandKeeper, whose modified flag backs HasBeenModified. Callers drive
 * refreshIfPreviewMediaVisible and refresh, which pull both media zones' pixels into pooled
 * WriteableBitmaps and, when extra layers exist, composite them with GDI+ into
 * OutputPreviewBitmap; refreshOutputWirePreview renders mapped strips from the stage merger's
 * latest frame. Cleanup undoes the constructor's named subscriptions, drops the deck bitmaps and
 * disposes the NDI sender.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Command;
using ELM.Command.Stage;
using ELM.Model;
using ELM.Model.Audio;
using ELM.Model.Diagnostics;
using ELM.Model.Media;
using ELM.Model.Threading;
using ELM.ViewModel.Live;
using ELM.View;
using ELM.View.Stage;
using SnappyFiltering;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Matrix = System.Windows.Media.Matrix;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using BitmapData = System.Drawing.Imaging.BitmapData;
using Point = System.Windows.Point;

namespace ELM.ViewModel.Stage
{
    public partial class StageViewModel : ObservableObject
    {
        /// <summary>
        /// Created by updateNDISender only while the stage's SendOutputViaNDI is set and nulled
        /// when it is cleared; IsNDIOutputActive reports whether it is present.
        /// </summary>
        ELM.Model.NDIStageMonitorSender? m_ndiStageMonitorSender = null;
        /// <summary>
        /// Set by the deferred rename action so the next updateNDISender disposes and rebuilds the
        /// sender even though one already exists; cleared as soon as that rebuild starts.
        /// </summary>
        bool m_needToRecreateNDISender = false;
        bool m_displayArtnetHexadecimal = true;
        /// <summary>
        /// Transforms last read from the two media zones. refreshMediaZone edits them in place
        /// through ref and raises the matrix notifications and changed events only when a component
        /// differs.
        /// </summary>
        Matrix m_media1Matrix = Matrix.Identity, m_media2Matrix = Matrix.Identity;
        /// <summary>
        /// Pool of deck bitmaps retired by getOrCreateBitmap, newest first, so a zone that switches
        /// back to an earlier resolution reuses the old bitmap instead of allocating; the pool
        /// never holds more than nine.
        /// </summary>
        List<WriteableBitmap> m_bitmapStack = new List<WriteableBitmap>();
        Model.Stage m_stage;
        IMainView m_mainView;
        LiveViewModel m_liveViewModel;
        /// <summary>
        /// Current deck bitmaps, frame counters and flip flags. The counters are passed by ref to
        /// MediaZone.getMediaPixels, and the flips are copied from each frame's transform so
        /// refreshOutputPreviewCore can mirror the decks while compositing.
        /// </summary>
        WriteableBitmap? m_media1Bitmap, m_media2Bitmap;
        long m_media1FrameCounter, m_media2FrameCounter;
        bool m_media1FlipX, m_media1FlipY, m_media2FlipX, m_media2FlipY;
        /// <summary>
        /// Last ColorFilter announced to the view; refresh compares the stage against it so
        /// ColorFilter is raised only on change.
        /// </summary>
        Color m_colorFilter;
        /// <summary>
        /// Bitmap and frame counter used by refreshLayerPreview, kept apart from the deck fields
        /// even though they draw on the same bitmap pool.
        /// </summary>
        WriteableBitmap? m_layerPreviewBitmap;
        long m_layerPreviewFrameCounter;
        WriteableBitmap? m_outputPreviewBitmap;
        /// <summary>
        /// Wire preview bitmap and its managed staging buffer, always resized together; the buffer
        /// is rendered into under the console lock and then copied to the bitmap.
        /// </summary>
        WriteableBitmap? m_outputWireBitmap;
        byte[]? m_outputWireBuffer;
        /// <summary>
        /// Pixels added on each side of the wire preview, so each dimension grows by twice this.
        /// </summary>
        const int OUTPUT_WIRE_BORDER = 2;
        public event EventHandler<Point>? MoveTowardPointIfOutOfView;
        public event EventHandler<Point>? MakeSurePointIsVisible;

        /// <summary>
        /// Subscriptions come first so later changes are seen, then existing fixtures and notes are
        /// replayed through the same handlers that live additions use. The deck bitmaps start at
        /// 1x1 and are replaced on the first refresh, m_backgroundAR is seeded from the current
        /// background size so the aspect lock starts consistent, and an NDI sender is built at once
        /// if the stage already asks for one.
        /// </summary>
        public StageViewModel(Model.Stage stage, IMainView mainView)
        {
            m_stage = stage;
            m_mainView = mainView;
            m_displayArtnetHexadecimal = mainView.DisplayArtnetHexadecimal;
            stage.NameChanged += new Model.Stage.NameChangedHandler(stage_NameChanged);
            stage.FixturesAdded += new Model.Stage.FixturesAddedHandler(stage_FixturesAdded);
            stage.FixturesDeleted += new Model.Stage.FixturesDeletedHandler(stage_FixturesDeleted);
            stage.NoteAdded += Stage_NoteAdded;
            stage.NoteDeleted += Stage_NoteDeleted;
            stage.SendOutputViaNDIChanged += Stage_SendOutputViaNDIChanged;
            stage.IsNotesVisibleChanged += Stage_IsNotesVisibleChanged;
            stage.OpacityChanged += new Model.Stage.OpacityChangedHandler(stage_OpacityChanged);
            stage.IsActiveChanged += new Model.Stage.IsActiveChangedHandler(stage_IsActiveChanged);
            stage.IsRemotelyControlledChanged += stage_IsRemotelyControlledChanged;
            stage.IsSchedulerControlledChanged += new Model.Stage.IsSchedulerControlledChangedHandler(stage_IsSchedulerControlledChanged);
            stage.IsAudioMixEnabledChanged += stage_IsAudioMixEnabledChanged;
            stage.MixEffectChanged += new Model.Stage.MixEffectChangedHandler(stage_MixEffectChanged);
            stage.IsLockedChanged += Stage_IsLockedChanged;
            stage.IsHiddenChanged += Stage_IsHiddenChanged;
            stage.MergeModeChanged += Stage_MergeModeChanged;
            // Only HasExtraLayers depends on the layer list in this view model, so a layer change
            // raises just that property.
            stage.LayersChanged += s => OnPropertyChanged("HasExtraLayers");

            // Audio-mix status handlers are attached only when a mix already exists;
            // stage_IsAudioMixEnabledChanged attaches them later when one appears.
            if (stage.AudioMix != null)
            {
                Model.AudioMix.Status.OnEvent += AudioMixStatus_OnEvent;
                Model.AudioMix.Status.OnEventCleared += AudioMixStatus_OnEventCleared;
            }

            mainView.Console.OutputManager.ACNOutputServer.OutputUniverseOffsetChange += ACNServer_OutputUniverseOffsetChange;

            // Null entries are filtered out so each StripViewModel wraps a real fixture.
            stage_FixturesAdded(stage.Fixtures.Where(a => a != null).ToList());

            // Notes are iterated over a copy of the list, and null notes are skipped.
            foreach (StageNote n in new List<StageNote>(stage.Notes))
            {
                if (n == null)
                    continue;

                Stage_NoteAdded(stage, n);
            }

            m_media1Bitmap = new WriteableBitmap(1, 1, 96, 96, PixelFormats.Bgr24, null);
            m_media2Bitmap = new WriteableBitmap(1, 1, 96, 96, PixelFormats.Bgr24, null);

            m_liveViewModel = new LiveViewModel(this, mainView.Console.MediaManager, mainView);

            m_commandKeeper.CanRedoChange += new CommandKeeper.CanRedoChangeHandler(m_commandKeeper_CanRedoChange);
            m_commandKeeper.CanUndoChange += new CommandKeeper.CanUndoChangeHandler(m_commandKeeper_CanUndoChange);
            // Both background sizes are at least 1, so this ratio has a non-zero divisor; a 1920 x
            // 1080 background gives about 1.78.
            m_backgroundAR = BackgroundSizeX / BackgroundSizeY;

            // The input is 1 - min(1, smaller stage side / 720): 0 for sides of 720 or more, 0.5
            // for a 360-pixel side, nearer 1 for smaller stages. Constants.scale receives it with
            // the ranges 0..1 and 1..4.
            ZoomMultiplier = Constants.scale(1 - Math.Min(1, Math.Min(Width, Height) / 720d), 0, 1, 1, 4);

            updateNDISender();
        }

        /// <summary>
        /// Writes only the monitor window's ShowMerge flag and window state, and only when
        /// saveMonitors is true and a monitor is open; loadView reopens the monitor when it finds
        /// this child.
        /// </summary>
        public void saveView(XmlNode node, bool saveMonitors = true)
        {
            if (saveMonitors)
            {
                if (MonitorWindow != null)
                {
                    XmlNode monitorNode = XmlHelpers.createChild(node, "Monitor");
                    XmlHelpers.setAttribute(monitorNode, "ShowMerge", MonitorWindow.ShowMerge);
                    ELM.View.ViewConstants.saveWindowState(MonitorWindow, monitorNode);
                }
            }
        }

        /// <summary>
        /// Missing attributes keep current values: SnapControlPoints falls back to false and each
        /// grid attribute to the property's present value. Each grid setter raises Background when
        /// its value changes, so the grid brush is rebuilt for every attribute that differs.
        /// </summary>
        public void loadView(XmlNode node)
        {
            SnapControlPoints = XmlHelpers.getOptionalAttributeAsBool(node, "SnapControlPoints", false);

            XmlNode? gridNode = XmlHelpers.getOptionalChild(node, "Grid");
            if (gridNode != null)
            {
                IsGridVisible = XmlHelpers.getOptionalAttributeAsBool(gridNode, "IsVisible", IsGridVisible);
                GridSquareWidth = XmlHelpers.getOptionalAttributeAsDouble(gridNode, "SquareWidth", GridSquareWidth);
                GridSquareHeight = XmlHelpers.getOptionalAttributeAsDouble(gridNode, "SquareHeight", GridSquareHeight);
                GridSquareOffsetX = XmlHelpers.getOptionalAttributeAsInt(gridNode, "SquareOffsetX", GridSquareOffsetX);
                GridSquareOffsetY = XmlHelpers.getOptionalAttributeAsInt(gridNode, "SquareOffsetY", GridSquareOffsetY);
            }

            XmlNode? monitorNode = XmlHelpers.getOptionalChild(node, "Monitor");
            if (monitorNode != null)
            {
                // The window has to exist before ShowMerge and the saved window state can be
                // applied to it.
                openMonitor();
                if (MonitorWindow != null)
                {
                    MonitorWindow.ShowMerge = XmlHelpers.getOptionalAttributeAsBool(monitorNode, "ShowMerge", MonitorWindow.ShowMerge);
                    ELM.View.ViewConstants.loadWindowState(MonitorWindow, monitorNode);
                }
            }
        }

        /// <summary>
        /// Only disposes the sender; the field stays set, whereas Cleanup both disposes and clears
        /// it.
        /// </summary>
        public void stop()
        {
            m_ndiStageMonitorSender?.Dispose();
        }

        public bool SendOutputViaNDI
        {
            get { return m_stage.SendOutputViaNDI; }
            set { m_stage.SendOutputViaNDI = value; }
        }

        /// <summary>
        /// The work runs through UiDispatch: the change marks the project modified, is
        /// re-announced, and creates or disposes the sender through updateNDISender.
        /// </summary>
        private void Stage_SendOutputViaNDIChanged(object? sender, bool e)
        {
            UiDispatch.CheckBeginInvokeOnUI(delegate
            {
                HasBeenModified = true;
                OnPropertyChanged("SendOutputViaNDI");
                updateNDISender();
            });
        }

        public bool IsNDIOutputActive
        {
            get { return m_ndiStageMonitorSender is not null; }
        }

        /// <summary>
        /// False both when there is no sender and when the sender exists but is not streaming.
        /// </summary>
        public bool IsNDIOutputSending
        {
            get { return m_ndiStageMonitorSender?.IsStreaming ?? false; }
        }

        /// <summary>
        /// Repeated calls with an unchanged flag do nothing. With SendOutputViaNDI set, a sender is
        /// built only when none exists or a rebuild was requested, disposing the old one first, and
        /// its status is parented under the stages view model's NDI output status. With the flag
        /// clear, any sender is disposed and the field nulled.
        /// </summary>
        private void updateNDISender()
        {
            if (m_stage.SendOutputViaNDI)
            {
                if (m_needToRecreateNDISender || m_ndiStageMonitorSender is null)
                {
                    m_ndiStageMonitorSender?.Dispose();
                    m_needToRecreateNDISender = false;
                    m_ndiStageMonitorSender = new ELM.Model.NDIStageMonitorSender(m_stage, m_mainView.Console.StageMerger, m_mainView.Console);
                    m_ndiStageMonitorSender.Status.Parent = m_mainView.StagesViewModel.NDIOutputsStatus;
                }
            }
            else
            {
                m_ndiStageMonitorSender?.Dispose();
                m_ndiStageMonitorSender = null;
            }
        }

        private void Stage_IsNotesVisibleChanged(object? sender, EventArgs e)
        {
            OnPropertyChanged("IsNotesVisible");
        }

        /// <summary>
        /// Both raise view events carrying a stage-space point and leave scrolling to the view; the
        /// locate window's selection handler uses fireMakeSurePointIsVisible.
        /// </summary>
        public void fireMoveTowardPointIfOutOfView(Point p)
        {
            MoveTowardPointIfOutOfView?.Invoke(this, p);
        }

        public void fireMakeSurePointIsVisible(Point p)
        {
            MakeSurePointIsVisible?.Invoke(this, p);
        }

        private void stage_MixEffectChanged(Model.Stage stage)
        {
            OnPropertyChanged("MixEffect");
        }

        /// <summary>
        /// Order matters: the live view model is cleaned first, then each named handler attached in
        /// the constructor is removed, the deck bitmaps are dropped and announced so bindings let
        /// go of them, undo history is reset, and the NDI sender is disposed and cleared.
        /// </summary>
        public void Cleanup()
        {
            Model.Stage stage = m_stage;

            m_liveViewModel.Cleanup();

            stage.NameChanged -= stage_NameChanged;
            stage.FixturesAdded -= stage_FixturesAdded;
            stage.FixturesDeleted -= stage_FixturesDeleted;
            stage.NoteAdded -= Stage_NoteAdded;
            stage.NoteDeleted -= Stage_NoteDeleted;
            stage.IsNotesVisibleChanged -= Stage_IsNotesVisibleChanged;
            stage.SendOutputViaNDIChanged -= Stage_SendOutputViaNDIChanged;
            stage.OpacityChanged -= stage_OpacityChanged;
            stage.IsActiveChanged -= stage_IsActiveChanged;
            stage.IsRemotelyControlledChanged -= stage_IsRemotelyControlledChanged;
            stage.IsSchedulerControlledChanged -= stage_IsSchedulerControlledChanged;
            stage.IsAudioMixEnabledChanged -= stage_IsAudioMixEnabledChanged;
            stage.MixEffectChanged -= stage_MixEffectChanged;
            stage.IsLockedChanged -= Stage_IsLockedChanged;
            stage.IsHiddenChanged -= Stage_IsHiddenChanged;
            stage.MergeModeChanged -= Stage_MergeModeChanged;

            // Removing a handler that is not attached is harmless for C# events, so this runs
            // whenever the stage holds a mix.
            if (stage.AudioMix != null)
            {
                stage.AudioMix.Status.OnEvent -= AudioMixStatus_OnEvent;
                stage.AudioMix.Status.OnEventCleared -= AudioMixStatus_OnEventCleared;
            }

            m_mainView.Console.OutputManager.ACNOutputServer.OutputUniverseOffsetChange -= ACNServer_OutputUniverseOffsetChange;

            m_media1Bitmap = null;
            m_media2Bitmap = null;
            OnPropertyChanged("Media1Bitmap");
            OnPropertyChanged("Media2Bitmap");

            m_commandKeeper.reset();

            m_ndiStageMonitorSender?.Dispose();
            m_ndiStageMonitorSender = null;
        }

        public IMainView MainView { get { return m_mainView; } }

        public LiveViewModel LiveViewModel { get { return m_liveViewModel; } }

        public bool Is3D { get; set; }

        VoxelStageViewModel? m_voxelView;
        /// <summary>
        /// Moves the test-mode Changed subscription from the previous voxel view's model to the new
        /// one, so IsInTestingMode notifications follow the attached voxel view; assigning the same
        /// instance does nothing.
        /// </summary>
        public VoxelStageViewModel? VoxelView
        {
            get => m_voxelView;
            set
            {
                if (m_voxelView == value)
                {
                    return;
                }

                Model.Voxel.VoxelTestMode oldTestMode = m_voxelView?.Model?.TestMode;
                if (oldTestMode != null)
                {
                    oldTestMode.Changed -= onVoxelTestModeChanged;
                }

                m_voxelView = value;

                Model.Voxel.VoxelTestMode newTestMode = m_voxelView?.Model?.TestMode;
                if (newTestMode != null)
                {
                    newTestMode.Changed += onVoxelTestModeChanged;
                }
            }
        }

        /// <summary>
        /// The notification is posted through UiDispatch so bindings observe it on the UI thread.
        /// </summary>
        void onVoxelTestModeChanged()
        {
            UiDispatch.CheckBeginInvokeOnUI(delegate
            {
                OnPropertyChanged("IsInTestingMode");
            });
        }

        /// <summary>
        /// A change asks each strip view model to reformat its displayed address; no notification
        /// is raised for this property itself.
        /// </summary>
        public bool DisplayArtnetHexadecimal
        {
            get { return m_displayArtnetHexadecimal; }
            set
            {
                if (m_displayArtnetHexadecimal == value)
                {
                    return;
                }

                m_displayArtnetHexadecimal = value;

                foreach (StripViewModel sm in Strips)
                {
                    sm.updateDisplayArtnetHexadecimal();
                }
            }
        }

        /// <summary>
        /// The ACN server's universe offset plus one, so an offset of 0 is shown as universe 1.
        /// </summary>
        public int ACNUniverseDisplayOffset
        {
            get
            {
                return m_mainView.Console.OutputManager.ACNOutputServer.OutputUniverseOffset + 1;
            }
        }

        public List<Model.Media.MediaCrossfader.TransitionEffect> MixEffects
        {
            get
            {
                return m_stage.MixEffects;
            }
        }

        public Model.Media.MediaCrossfader.TransitionEffect? MixEffect
        {
            get
            {
                return m_stage.MixEffect;
            }
            set
            {
                m_stage.MixEffect = value;
            }
        }

        public WriteableBitmap? Media1Bitmap
        {
            get
            {
                return m_media1Bitmap;
            }
        }

        public WriteableBitmap? Media2Bitmap
        {
            get
            {
                return m_media2Bitmap;
            }
        }

        public event EventHandler? Media1MatrixChanged;
        public event EventHandler? Media2MatrixChanged;

        public Matrix Media1Matrix
        {
            get { return m_media1Matrix; }
        }

        public Matrix Media2Matrix
        {
            get { return m_media2Matrix; }
        }

        /// <summary>
        /// Recomputes preview visibility, raising IsPreviewMediaVisible on change, and pulls media
        /// frames only when the preview is shown. In testing mode it re-raises the colour or
        /// rectangle properties of whichever testing mode is active so their bindings re-read the
        /// stage on each call. The unmapped LED count is copied on every call, which also raises
        /// AreUnmappedLeds when it changes.
        /// </summary>
        public void refreshIfPreviewMediaVisible()
        {
            if (updateIsPreviewMediaVisible())
            {
                refresh();
            }

            if (IsInTestingMode)
            {
                if (m_stage.TestingColorMode != ELM.Model.Stage.ETestingColorMode.none)
                {
                    OnPropertyChanged("TestingColorMode");
                    OnPropertyChanged("TestingColorModeExcludeRect");
                    OnPropertyChanged("TestingColorModeOnlyRect");
                    OnPropertyChanged("TestingRectBrush");
                }

                if (m_stage.TestingRectMode != ELM.Model.Stage.ETestingRectMode.none)
                {
                    OnPropertyChanged("TestingRectMode");
                    OnPropertyChanged("TestingRectStrobe");
                    OnPropertyChanged("TestingRectPan");
                    OnPropertyChanged("IsTestingRectDraggable");
                }
            }

            NbUnmappedLeds = m_stage.NbUnmappedLeds;
        }

        /// <summary>
        /// With stage opacity at zero only the colour filter is checked. A zone that isZoneOff
        /// rejects counts as opacity 0. If any visible zone is still waiting for its first image,
        /// both decks keep their previous bitmaps and opacities for this pass, so they only update
        /// together; extra layers are composited either way.
        /// </summary>
        public void refresh()
        {
            if (m_colorFilter != m_stage.ColorFilter)
            {
                m_colorFilter = m_stage.ColorFilter;
                OnPropertyChanged("ColorFilter");
            }

            if (m_stage.Opacity > 0d)
            {
                // o1 and o2 start as the zones' own opacities and are passed by ref into
                // getMediaPixels before they become Media1Opacity and Media2Opacity.
                double o1 = isZoneOff(m_stage.MediaZone1) ? 0 : m_stage.MediaZone1.Opacity;
                double o2 = isZoneOff(m_stage.MediaZone2) ? 0 : m_stage.MediaZone2.Opacity;

                bool zoneActive = (m_stage.MediaZone1.WaitingForFirstImage && o1 > 0) || (m_stage.MediaZone2.WaitingForFirstImage && o2 > 0);
                if (!zoneActive)
                {
                    refreshMediaZone(m_stage.MediaZone1, ref m_media1Bitmap, ref m_media1Matrix, ref m_media1FrameCounter, ref o1, "Media1");
                    refreshMediaZone(m_stage.MediaZone2, ref m_media2Bitmap, ref m_media2Matrix, ref m_media2FrameCounter, ref o2, "Media2");
                    Media1Opacity = o1;
                    Media2Opacity = o2;
                }

                if (m_stage.HasExtraLayers)
                {
                    refreshOutputPreview(m_stage.ExtraLayers);
                }
            }
        }

        /// <summary>
        /// A zone is off when its opacity is below 0.0001, when any link from zone to media, source
        /// and status is missing, or when that status has errors; a zone at opacity 1 whose source
        /// reports an error still counts as off.
        /// </summary>
        bool isZoneOff(MediaZone zone)
        {
            MediaSlot media = zone.Media;
            MediaSource src = media?.Source;
            SubsystemStatus status = src?.Status;
            return zone.Opacity < 0.0001 || media == null || src == null || status == null || status.HasErrors;
        }

        /// <summary>
        /// The size callback asks getOrCreateBitmap for a bitmap of the requested size and records
        /// it in the captured newBitmap; if getMediaPixels never calls it, newBitmap stays the old
        /// bitmap and no bitmap notification is raised. The frame's flip flags are stored per deck
        /// for the output compositor, and the matrix components are copied one by one so the ref
        /// field is updated in place.
        /// </summary>
        void refreshMediaZone(MediaZone zone, ref WriteableBitmap? bitmap, ref Matrix matrix, ref long frameCounter, ref double opacity, string uiName)
        {
            WriteableBitmap? oldBitmap = bitmap;
            WriteableBitmap? newBitmap = bitmap;
            zone.getMediaPixels((int aw, int ah) => { return newBitmap = getOrCreateBitmap(aw, ah, oldBitmap); }, out MediaZone.TransformMatrix tm, ref frameCounter, ref opacity);

            // Any zone other than MediaZone1 updates the deck-2 fields.
            if (zone == m_stage.MediaZone1)
            {
                m_media1FlipX = tm.isXInverted;
                m_media1FlipY = tm.isYInverted;
            }
            else
            {
                m_media2FlipX = tm.isXInverted;
                m_media2FlipY = tm.isYInverted;
            }

            // Bitmap and AspectRatio notifications are raised only when a different instance was
            // handed out; new pixels written into the same WriteableBitmap reach the screen
            // without a notification.
            if (oldBitmap != newBitmap)
            {
                bitmap = newBitmap;
                OnPropertyChanged(uiName + "Bitmap");
                OnPropertyChanged(uiName + "AspectRatio");
            }

            // Comparing each component keeps the matrix events silent on frames whose transform
            // did not change.
            if (matrix.M11 != tm.m11 || matrix.M12 != tm.m12 || matrix.M21 != tm.m21 || matrix.M22 != tm.m22 || matrix.OffsetX != tm.tx || matrix.OffsetY != tm.ty)
            {
                matrix.M11 = tm.m11;
                matrix.M12 = tm.m12;
                matrix.M21 = tm.m21;
                matrix.M22 = tm.m22;
                matrix.OffsetX = tm.tx;
                matrix.OffsetY = tm.ty;
                OnPropertyChanged(uiName + "Matrix");

                if (zone == m_stage.MediaZone1)
                {
                    Media1MatrixChanged?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    Media2MatrixChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// A previous bitmap of the same size is returned as is. Otherwise the previous one goes to
        /// the front of the pool, the pool is searched for an exact size, and a match is removed
        /// and reused. With no match, the oldest entry is dropped once the pool holds more than
        /// eight, and a new 96 DPI Bgr24 bitmap is made. A deck alternating between 1280x720 and
        /// 1920x1080 thus swaps two bitmaps forever. Width and Height are device-independent units,
        /// equal to pixels at 96 DPI.
        /// </summary>
        WriteableBitmap getOrCreateBitmap(int width, int height, WriteableBitmap? previous)
        {
            if (previous != null && previous.Width == width && previous.Height == height)
                return previous;

            if (previous != null)
                m_bitmapStack.Insert(0, previous);

            WriteableBitmap? b = m_bitmapStack.FirstOrDefault(a => a.Width == width && a.Height == height);
            if (b != null)
            {
                m_bitmapStack.Remove(b);
                return b;
            }

            // Trimming happens before the new bitmap is made and the new one is not pooled, which
            // keeps the pool at nine entries or fewer.
            if (m_bitmapStack.Count > 8)
            {
                m_bitmapStack.RemoveAt(m_bitmapStack.Count - 1);
            }

            return new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr24, null);
        }

        public WriteableBitmap? LayerPreviewBitmap => m_layerPreviewBitmap;

        /// <summary>
        /// Pulls one zone's frame into a separate preview bitmap at opacity 1; the transform is
        /// discarded, so no flip or matrix is applied here. A null zone leaves the preview
        /// unchanged.
        /// </summary>
        public void refreshLayerPreview(MediaZone? zone)
        {
            if (zone == null)
            {
                return;
            }

            WriteableBitmap? oldBitmap = m_layerPreviewBitmap;
            WriteableBitmap? newBitmap = m_layerPreviewBitmap;
            double opacity = 1.0;
            zone.getMediaPixels((int aw, int ah) => { return newBitmap = getOrCreateBitmap(aw, ah, oldBitmap); }, out MediaZone.TransformMatrix _, ref m_layerPreviewFrameCounter, ref opacity);
            if (oldBitmap != newBitmap)
            {
                m_layerPreviewBitmap = newBitmap;
                OnPropertyChanged(nameof(LayerPreviewBitmap));
            }
        }

        public BitmapSource? OutputPreviewBitmap => m_outputPreviewBitmap;

        public BitmapSource? OutputWireBitmap => m_outputWireBitmap;

        public bool HasExtraLayers => m_stage.HasExtraLayers;

        /// <summary>
        /// Errors while compositing are logged at debug level and not rethrown, so whatever was
        /// last written stays on screen and the caller carries on.
        /// </summary>
        public void refreshOutputPreview(IReadOnlyList<EffectLayer>? layers)
        {
            try
            {
                refreshOutputPreviewCore(layers);
            }
            catch (Exception ex)
            {
                Log.Debug("StageViewModel.refreshOutputPreview: " + ex.Message);
            }
        }

        /// <summary>
        /// Same error handling as refreshOutputPreview: a failed render is logged at debug level
        /// and the previous wire image stays.
        /// </summary>
        public void refreshOutputWirePreview()
        {
            try
            {
                refreshOutputWirePreviewCore();
            }
            catch (Exception ex)
            {
                Log.Debug("StageViewModel.refreshOutputWirePreview: " + ex.Message);
            }
        }

        // Renders the output of the mapped strips onto the stage wire bitmap.
        void refreshOutputWirePreviewCore()
        {
            // Without a console or a stage merger there is no frame to sample, so the bitmap is
            // left untouched.
            Model.Console? console = m_mainView?.Console;
            StageMerger? merger = console?.StageMerger;
            if (console is null || merger is null) return;

            // Fits the stage's aspect ratio inside a 400 x 225 box, trying width 400 first and
            // falling back to height 225 when that would be too tall. A 1920 x 1080 stage gives
            // 400 x 225 and a square stage 225 x 225; the border then adds 4, giving 404 x 229 and
            // 229 x 229. Stage sides of 0 count as 1.
            double displayAR = (double)Math.Max(1, m_stage.Width) / Math.Max(1, m_stage.Height);
            double TARGET_WIDTH = 400.0, TARGET_HEIGHT = 225.0;
            double targetW = TARGET_WIDTH;
            double targetH = TARGET_WIDTH / displayAR;
            if (targetH > TARGET_HEIGHT)
            {
                targetH = TARGET_HEIGHT;
                targetW = TARGET_HEIGHT * displayAR;
            }
            int width = (int)Math.Ceiling(targetW) + OUTPUT_WIRE_BORDER * 2;
            int height = (int)Math.Ceiling(targetH) + OUTPUT_WIRE_BORDER * 2;

            // Bitmap and buffer are reallocated together whenever the size changes, and the new
            // instance is announced so the view rebinds.
            if (m_outputWireBitmap == null || m_outputWireBitmap.PixelWidth != width || m_outputWireBitmap.PixelHeight != height)
            {
                m_outputWireBitmap = new WriteableBitmap(width, height, 96d, 96d, PixelFormats.Bgr24, null);
                m_outputWireBuffer = new byte[m_outputWireBitmap.BackBufferStride * height];
                OnPropertyChanged(nameof(OutputWireBitmap));
            }

            int stride = m_outputWireBitmap.BackBufferStride;
            bool hadStripsWithOutputMapping;
            bool renderedOutput;
            // The merged-frame lease is taken first and the console's EvaluateLock inside it, so
            // the mapped-strip count and the render see the same locked state; the lock is
            // released before the lease.
            using (FrameRing<MergedFrame>.Lease frameLease = merger.acquireLatestMergedFrame())
            lock (console.EvaluateLock)
            {
                hadStripsWithOutputMapping = m_stage.MappedStrips.Count > 0;
                renderedOutput = StageOutputRenderer.render(
                    m_stage, frameLease.Frame, console, m_stage.MappedStrips,
                    m_outputWireBuffer!, width, height, stride,
                    3,
                    OUTPUT_WIRE_BORDER, true);
            }
            // With strips mapped but nothing rendered, the bitmap keeps its previous contents;
            // with no mapped strips the buffer is shown as rendered.
            if (renderedOutput || !hadStripsWithOutputMapping)
            {
                m_outputWireBitmap.WritePixels(new Int32Rect(0, 0, width, height), m_outputWireBuffer!, stride, 0);
            }
        }

        /// <summary>
        /// Applies the static overload with this stage's size.
        /// </summary>
        void resolveDegenerateCanvas(ref int outW, ref int outH)
        {
            resolveDegenerateCanvas(ref outW, ref outH, Width, Height);
        }

        // A canvas smaller than 2 pixels on an axis carries no usable aspect ratio; derive it from the stage.
        internal static void resolveDegenerateCanvas(ref int outW, ref int outH, int stageWidth, int stageHeight)
        {
            bool widthOk = outW >= 2;
            bool heightOk = outH >= 2;
            if (widthOk && heightOk) return;
            if (!widthOk && !heightOk)
            {
                // A 0 x 0 canvas on a 1920 x 1080 stage becomes 1920 x 1080.
                outW = stageWidth;
                outH = stageHeight;
                if (outW < 2 || outH < 2)
                {
                    // Stage itself is degenerate; pick a sane 16:9 fallback.
                    outW = 320; outH = 180;
                }
            }
            else
            {
                // Extend the degenerate axis with the stage's aspect ratio.
                int sw = Math.Max(1, stageWidth);
                int sh = Math.Max(1, stageHeight);
                // A 640 x 1 canvas on a 1920 x 1080 stage becomes 640 x 360; the derived side is
                // at least 2.
                if (widthOk) outH = Math.Max(2, (int)Math.Round((double)outW * sh / sw));
                else outW = Math.Max(2, (int)Math.Round((double)outH * sw / sh));
            }
        }

        /// <summary>
        /// The canvas takes the size of the more opaque deck's bitmap, deck 1 on a tie and the
        /// other deck when that one is null, corrected by resolveDegenerateCanvas so the initial
        /// 1x1 bitmaps yield the stage size. Both decks are drawn over black, the pixels are copied
        /// into a managed array, enabled layers are blended into that array in list order, and the
        /// bytes are written to OutputPreviewBitmap.
        /// </summary>
        void refreshOutputPreviewCore(IReadOnlyList<EffectLayer>? layers)
        {
            double op1 = Media1Opacity;
            double op2 = Media2Opacity;
            WriteableBitmap? baseWbm = op2 > op1 ? (m_media2Bitmap ?? m_media1Bitmap) : (m_media1Bitmap ?? m_media2Bitmap);
            int outW = baseWbm?.PixelWidth ?? 0;
            int outH = baseWbm?.PixelHeight ?? 0;
            resolveDegenerateCanvas(ref outW, ref outH);

            using (Bitmap composite = new Bitmap(outW, outH, PixelFormat.Format24bppRgb))
            {
                // Compose the two deck frames at the final output size, scaled with nearest neighbour.
                using (Graphics g = Graphics.FromImage(composite))
                {
                    g.Clear(System.Drawing.Color.Black);
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    drawDeckInto(g, m_media1Bitmap, op1, outW, outH, m_media1FlipX, m_media1FlipY);
                    drawDeckInto(g, m_media2Bitmap, op2, outW, outH, m_media2FlipX, m_media2FlipY);
                }
                // GDI+ Format24bppRgb keeps bytes in blue, green, red order, the same layout as
                // WPF Bgr24, so rows can be written to the WriteableBitmap unchanged; the stride
                // can include row padding, hence a buffer of stride times height.
                BitmapData dstData = composite.LockBits(new Rectangle(0, 0, outW, outH), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                int dstStride = dstData.Stride;
                byte[] dst = new byte[dstStride * outH];
                try
                {
                    Marshal.Copy(dstData.Scan0, dst, 0, dst.Length);
                }
                finally
                {
                    composite.UnlockBits(dstData);
                }

                if (layers != null)
                {
                    foreach (EffectLayer layer in layers)
                    {
                        // Null entries, disabled layers and layers without media are skipped, as
                        // is any layer whose zone yields no frame.
                        if (layer is null || !layer.IsEnabled || layer.Media is null)
                        {
                            continue;
                        }

                        // renderZoneFrame returns a new bitmap at the canvas size, owned here and
                        // disposed after blending.
                        using (Bitmap? layerBitmap = renderZoneFrame(layer.Zone, outW, outH))
                        {
                            if (layerBitmap is null) continue;
                            blendLayerInto2D(dst, dstStride, layerBitmap, outW, outH, layer);
                        }
                    }
                }

                // The preview bitmap is reallocated and announced only when the canvas size
                // changes.
                if (m_outputPreviewBitmap == null || m_outputPreviewBitmap.PixelWidth != outW || m_outputPreviewBitmap.PixelHeight != outH)
                {
                    m_outputPreviewBitmap = new WriteableBitmap(outW, outH, 96d, 96d, PixelFormats.Bgr24, null);
                    OnPropertyChanged(nameof(OutputPreviewBitmap));
                }
                m_outputPreviewBitmap.WritePixels(new Int32Rect(0, 0, outW, outH), dst, dstStride, 0);
            }
        }

        // Scales a deck bitmap onto the shared output canvas, applying its horizontal/vertical flip.
        internal static void drawDeckInto(Graphics g, WriteableBitmap? wbm, double opacity, int outW, int outH, bool flipX = false, bool flipY = false)
        {
            // Null, empty or fully transparent decks draw nothing; opacity above 1 is clamped.
            if (wbm is null || wbm.PixelWidth < 1 || wbm.PixelHeight < 1 || opacity <= 0)
                return;
            if (opacity > 1)
                opacity = 1;

            using (Bitmap bm = BitmapHelpers.convertToBitmap(wbm))
            using (ImageAttributes attrs = new ImageAttributes())
            {
                // Flips are applied to the converted GDI+ bitmap before drawing; both flags
                // together use a 180-degree rotation, which equals flipping both axes.
                if (flipX || flipY)
                    bm.RotateFlip(flipX && flipY ? RotateFlipType.Rotate180FlipNone
                        : flipX ? RotateFlipType.RotateNoneFlipX : RotateFlipType.RotateNoneFlipY);
                // TileFlipXY makes samples past the source edge mirror the image, so scaled edges
                // do not pull in outside pixels.
                attrs.SetWrapMode(WrapMode.TileFlipXY);
                // Matrix33 is the alpha scale of a GDI+ ColorMatrix, so the deck is drawn
                // translucently over what is already on the canvas: deck 2 at 0.4 over an opaque
                // deck 1 leaves 60% of deck 1. Opacities from 0.999 up are drawn opaque.
                if (opacity < 0.999)
                {
                    ColorMatrix cm = new ColorMatrix();
                    cm.Matrix33 = (float)opacity;
                    attrs.SetColorMatrix(cm);
                }
                // The whole source is stretched over the full canvas, so differing aspect ratios
                // are not preserved.
                g.DrawImage(
                    bm,
                    new Rectangle(0, 0, outW, outH),
                    0, 0, bm.Width, bm.Height,
                    GraphicsUnit.Pixel,
                    attrs);
            }
        }

        /// <summary>
        /// Pulls one frame into a throwaway bitmap, with a local frame counter of 0 and opacity 1,
        /// applies the zone's flip flags and scales it with nearest-neighbour to width x height.
        /// Returns null when no frame was produced; the caller owns and disposes the result.
        /// </summary>
        Bitmap? renderZoneFrame(MediaZone zone, int width, int height)
        {
            WriteableBitmap? wbm = null;
            double opacity = 1.0;
            long frameCounter = 0;
            zone.getMediaPixels((int aw, int ah) => wbm = new WriteableBitmap(Math.Max(1, aw), Math.Max(1, ah), 96d, 96d, PixelFormats.Bgr24, null), out MediaZone.TransformMatrix tm, ref frameCounter, ref opacity);
            if (wbm == null || wbm.PixelWidth < 1)
            {
                return null;
            }

            using (Bitmap source = BitmapHelpers.convertToBitmap(wbm))
            {
                if (tm.isXInverted || tm.isYInverted)
                {
                    source.RotateFlip(tm.isXInverted && tm.isYInverted ? RotateFlipType.Rotate180FlipNone
                        : tm.isXInverted ? RotateFlipType.RotateNoneFlipX : RotateFlipType.RotateNoneFlipY);
                }

                Bitmap result = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                using (Graphics g = System.Drawing.Graphics.FromImage(result))
                {
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    // Exceptions from DrawImage are caught and ignored, and the bitmap is returned
                    // as drawn so far.
                    try
                    {
                        g.DrawImage(source, 0, 0, width, height);
                    }
                    catch
                    {
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// frame must be at least width x height in 24bpp, as renderZoneFrame makes it. The region
        /// is given as fractions of the canvas: RegionX 0.25 with RegionW 0.5 on a 400-pixel canvas
        /// covers columns 100 to 299, and the rounded bounds are clamped to the canvas. Each byte
        /// is first combined with the layer's byte by the blend mode, then mixed with the original
        /// by the layer opacity clamped to 0..1.
        /// </summary>
        static void blendLayerInto2D(byte[] dst, int dstStride, Bitmap frame, int width, int height, EffectLayer layer)
        {
            BitmapData frameData = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            int frameStride = frameData.Stride;
            byte[] src = new byte[frameStride * height];
            try
            {
                Marshal.Copy(frameData.Scan0, src, 0, src.Length);
            }
            finally
            {
                frame.UnlockBits(frameData);
            }

            int left = Math.Max(0, (int)Math.Round(layer.RegionX * width));
            int top = Math.Max(0, (int)Math.Round(layer.RegionY * height));
            int right = Math.Min(width, (int)Math.Round((layer.RegionX + layer.RegionW) * width));
            int bottom = Math.Min(height, (int)Math.Round((layer.RegionY + layer.RegionH) * height));
            float alpha = (float)Math.Max(0, Math.Min(1, layer.Opacity));
            StageMerger.EMergeMode mode = layer.BlendMode;

            for (int y = top; y < bottom; y++)
            {
                int dstRow = y * dstStride;
                int srcRow = y * frameStride;
                for (int x = left; x < right; x++)
                {
                    int dstIdx = dstRow + x * 3;
                    int srcIdx = srcRow + x * 3;
                    byte dr = dst[dstIdx], dg = dst[dstIdx + 1], db = dst[dstIdx + 2];
                    byte lr = src[srcIdx], lg = src[srcIdx + 1], lb = src[srcIdx + 2];
                    // Whatever the variable names suggest, b is blended from byte 0 of both
                    // buffers and written to byte 0, g to byte 1 and r to byte 2, so each channel
                    // only meets itself.
                    byte r = CompositeMediaSource.blend(mode, db, lb);
                    byte g = CompositeMediaSource.blend(mode, dg, lg);
                    byte b = CompositeMediaSource.blend(mode, dr, lr);
                    // Linear mix with +0.5 rounding: original 100, blended 200 and alpha 0.5 give
                    // 150.5, stored as 150; alpha 0 leaves the pixel unchanged.
                    dst[dstIdx] = (byte)(dr * (1f - alpha) + b * alpha + 0.5f);
                    dst[dstIdx + 1] = (byte)(dg * (1f - alpha) + g * alpha + 0.5f);
                    dst[dstIdx + 2] = (byte)(db * (1f - alpha) + r * alpha + 0.5f);
                }
            }
        }

        /// <summary>
        /// Marks the project modified; Name and NameForDisplay are raised from the stage's
        /// NameChanged event, not here.
        /// </summary>
        public string Name
        {
            get { return m_stage.Name; }
            set
            {
                m_stage.Name = value;
                HasBeenModified = true;
            }
        }

        /// <summary>
        /// Names that are empty or only whitespace show the placeholder.
        /// </summary>
        public string NameForDisplay
        {
            get
            {
                return (Name.Trim() != "") ? Name : "[Undefined]";
            }
        }

        public int Width
        {
            get { return m_stage.Width; }
        }

        public int Height
        {
            get { return m_stage.Height; }
        }

        public string SizeStr
        {
            get { return Width.ToString() + " x " + Height.ToString(); }
        }

        /// <summary>
        /// The stage's LED count, as the stage manager's rows show it.
        /// </summary>
        public int NbPixels
        {
            get { return Model.NbLeds; }
        }

        public int NbStrips
        {
            get { return Strips.Count; }
        }

        /// <summary>
        /// Width:Height reduced by their greatest common divisor, e.g. 1920 x 1080 gives "16:9".
        /// </summary>
        public string AspectRatio
        {
            get
            {
                // Euclid's algorithm leaves the greatest common divisor in a: 1920 and 1080 pass
                // through 1080/840, 840/240, 240/120 and 120/0, giving 120. A 0 x 0 stage ends
                // with a at 0 and shows 0:0 as is.
                int a = Width, b = Height;
                while (b != 0)
                {
                    (a, b) = (b, a % b);
                }
                return a > 0 ? (Width / a) + ":" + (Height / a) : Width + ":" + Height;
            }
        }

        public bool AreUnmappedLeds
        {
            get { return NbUnmappedLeds > 0; }
        }

        public string NbLedsStr
        {
            get { return ViewConstants.pluralizeAndPrepend("stage", Model.NbLeds); }
        }

        public delegate void CommandExecutedHandler(StageViewModel viewModel, ELM.Command.Command command);

        public event EventHandler<bool>? TransformActAsGroupChanged;

        bool m_transformActAsGroup = true;

        /// <summary>
        /// Raises both the property and TransformActAsGroupChanged on every set, even when the
        /// value does not change.
        /// </summary>
        public bool TransformActAsGroup
        {
            get { return m_transformActAsGroup; }
            set
            {
                m_transformActAsGroup = value;
                OnPropertyChanged("TransformActAsGroup");
                TransformActAsGroupChanged?.Invoke(this, m_transformActAsGroup);
            }
        }

        /// <summary>
        /// While the attached voxel view has a test mode, that test mode decides: the getter
        /// reports whether it overrides output and the setter does nothing. Otherwise the stage's
        /// flag is used, and setting it raises each property that depends on the control mode.
        /// </summary>
        public bool IsInTestingMode
        {
            get
            {
                if (m_voxelView?.Model?.TestMode is ELM.Model.Voxel.VoxelTestMode voxelTest)
                {
                    return voxelTest.IsOverridingOutput;
                }
                return m_stage.IsInTestingMode;
            }
            set
            {
                if (m_voxelView?.Model?.TestMode != null)
                {
                    return;
                }

                m_stage.IsInTestingMode = value;
                raisePropertiesAfterControlModeChanged();
            }
        }

        /// <summary>
        /// Hidden while remotely controlled or testing, even with the mix enabled.
        /// </summary>
        public bool IsAudioMixControlVisible
        {
            get
            {
                return IsAudioMixEnabled && !IsRemotelyControlled && !IsInTestingMode;
            }
        }

        /// <summary>
        /// Errors from the stage setter go to the main view's error handler instead of propagating,
        /// and HasBeenModified is set only when the assignment succeeds.
        /// </summary>
        public bool IsAudioMixEnabled
        {
            get
            {
                return m_stage?.IsAudioMixEnabled ?? false;
            }
            set
            {
                try
                {
                    m_stage.IsAudioMixEnabled = value;
                    HasBeenModified = true;
                }
                catch (Exception ex)
                {
                    MainView.EventHandler.onError("IsAudioMixEnabled", ex);
                }
            }
        }

        ObservableCollection<Color> m_audioMixColors = new ObservableCollection<Color>();
        /// <summary>
        /// Each read builds a fresh collection from the mix's preferred colours and moves the
        /// CollectionChanged handler onto it, so only the most recently returned collection writes
        /// back, and raising AudioMixColors hands bindings a new instance.
        /// </summary>
        public ObservableCollection<Color> AudioMixColors
        {
            get
            {
                if (m_audioMixColors != null)
                {
                    m_audioMixColors.CollectionChanged -= AudioMixColors_CollectionChanged;
                }

                ObservableCollection<Color> result = new ObservableCollection<Color>(m_stage.AudioMix?.PreferredColors ?? new List<Color>());
                result.CollectionChanged += AudioMixColors_CollectionChanged;
                m_audioMixColors = result;

                return m_audioMixColors;
            }
        }

        /// <summary>
        /// Opens a non-modal colour picker for one preferred colour, or for a new one when isNew is
        /// set, in which case it starts from the current last colour. Accepting a colour already in
        /// the list changes nothing; otherwise the first entry equal to the edited colour is
        /// replaced, or the colour is appended for a new entry. Removing deletes every entry equal
        /// to the edited colour, and is offered only while more than one colour remains.
        /// </summary>
        public void onAudioMixColorClicked(Color c, bool isNew = false)
        {
            try
            {
                if (isNew)
                {
                    c = m_stage.AudioMix.PreferredColors.Last();
                }

                ColorPickerWindow w = new ColorPickerWindow();
                w.Color = c;
                w.CanRemove = m_stage.AudioMix.PreferredColors.Count() > 1;
                w.Accepted += delegate (Color color)
                {
                    if (!m_stage.AudioMix.PreferredColors.Contains(color))
                    {
                        List<Color> newColors = new List<Color>(m_stage.AudioMix.PreferredColors);
                        int i = newColors.IndexOf(c);
                        if (isNew)
                        {
                            newColors.Add(color);
                        }
                        else
                        {
                            newColors[i] = color;
                        }
                        m_stage.AudioMix.PreferredColors = newColors;

                        fireAudioMixPreferredColorsChanged();

                        HasBeenModified = true;
                    }
                };
                w.Removed += delegate ()
                {
                    m_stage.AudioMix.PreferredColors = new List<Color>(m_stage.AudioMix.PreferredColors.Except(new Color[] { c }));

                    fireAudioMixPreferredColorsChanged();

                    HasBeenModified = true;
                };
                w.Show();
            }
            catch (Exception ex)
            {
                MainView.EventHandler.onError("onAudioMixColorClicked", ex);
            }
        }

        /// <summary>
        /// AudioMixColors is raised so the binding fetches a rebuilt collection, together with the
        /// add and delete availability.
        /// </summary>
        void fireAudioMixPreferredColorsChanged()
        {
            OnPropertyChanged("AudioMixColors");
            OnPropertyChanged("CanDeleteAudioMixColor");
            OnPropertyChanged("CanAddAudioMixColor");
        }

        /// <summary>
        /// The picker's add path is offered up to seven preferred colours; false when there is no
        /// mix.
        /// </summary>
        public bool CanAddAudioMixColor
        {
            get
            {
                AudioMix mix = m_stage.AudioMix;
                if (mix == null)
                {
                    return false;
                }

                return mix.PreferredColors.Count() < 7;
            }
        }

        public bool CanDeleteAudioMixColor
        {
            get
            {
                AudioMix mix = m_stage.AudioMix;
                if (mix == null)
                {
                    return false;
                }

                return mix.PreferredColors.Count() > 1;
            }
        }

        /// <summary>
        /// Shown as a percentage: a stored 0.8 reads 80 and setting 50 stores 0.5. Without a mix
        /// the getter shows 100 and the setter still marks the project modified.
        /// </summary>
        public double AudioMixMaxIntensity
        {
            get
            {
                AudioMix mix = m_stage.AudioMix;
                if (mix == null)
                {
                    return 100;
                }
                return mix.MaxIntensity * 100;
            }
            set
            {
                AudioMix mix = m_stage.AudioMix;
                if (mix != null)
                {
                    mix.MaxIntensity = value / 100;
                }
                HasBeenModified = true;
            }
        }

        /// <summary>
        /// Same percentage mapping as the maximum, showing 0 when there is no mix.
        /// </summary>
        public double AudioMixMinIntensity
        {
            get
            {
                AudioMix mix = m_stage.AudioMix;
                if (mix == null)
                {
                    return 0;
                }
                return mix.MinIntensity * 100;
            }
            set
            {
                AudioMix mix = m_stage.AudioMix;
                if (mix != null)
                {
                    mix.MinIntensity = value / 100;
                }
                HasBeenModified = true;
            }
        }

        /// <summary>
        /// Reads true when there is no mix; the setter marks the project modified even without one.
        /// </summary>
        public bool IsAudioMixStrobeEnabled
        {
            get
            {
                return m_stage.AudioMix?.IsStrobeEnabled ?? true;
            }
            set
            {
                AudioMix mix = m_stage.AudioMix;
                if (mix != null)
                {
                    mix.IsStrobeEnabled = value;
                }
                HasBeenModified = true;
            }
        }

        /// <summary>
        /// Only these three change modes are offered, in this order; the first entry is the display
        /// fallback.
        /// </summary>
        public static LocalizedEnum<AudioMix.EChangeMode>[] AudioMixChangeModes { get; } = LocalizedEnumExt.ToLocalized<AudioMix.EChangeMode>(new AudioMix.EChangeMode[] { AudioMix.EChangeMode.Auto, AudioMix.EChangeMode.Switch, AudioMix.EChangeMode.Crossfade });

        /// <summary>
        /// The getter returns the entry matching the mix's mode, or the first entry when there is
        /// no mix or the mode is not listed. The setter ignores a null value or a missing mix but
        /// still raises the dependent properties and marks the project modified.
        /// </summary>
        public LocalizedEnum<AudioMix.EChangeMode> AudioMixChangeMode
        {
            get
            {
                AudioMix.EChangeMode mode = m_stage.AudioMix?.ChangeMode ?? AudioMix.EChangeMode.Auto;
                return AudioMixChangeModes.FirstOrDefault(a => a.Value.Equals(mode)) ?? AudioMixChangeModes[0];
            }
            set
            {
                AudioMix mix = m_stage.AudioMix;
                if (mix != null && value != null)
                {
                    mix.ChangeMode = value.Value;
                }
                OnPropertyChanged("AudioMixChangeMode");
                OnPropertyChanged("MusicChangeFrequencyVisible");
                OnPropertyChanged("IsAudioMixChangeMetered");
                HasBeenModified = true;
            }
        }

        /// <summary>
        /// Metered means any mode other than Auto; without a mix the mode counts as Auto, so this
        /// reads false.
        /// </summary>
        public bool IsAudioMixChangeMetered
        {
            get { return (m_stage.AudioMix?.ChangeMode ?? AudioMix.EChangeMode.Auto) != AudioMix.EChangeMode.Auto; }
        }

        /// <summary>
        /// Shows 8 when there is no mix; fractional values are truncated on set, so 7.9 stores 7.
        /// </summary>
        public double AudioMixBeatsPerChange
        {
            get
            {
                return m_stage.AudioMix?.BeatsPerChange ?? 8;
            }
            set
            {
                AudioMix mix = m_stage.AudioMix;
                if (mix != null)
                {
                    mix.BeatsPerChange = (int)value;
                }
                OnPropertyChanged("AudioMixBeatsPerChange");
                HasBeenModified = true;
            }
        }

        /// <summary>
        /// Opens the picker in add mode; the Transparent argument is replaced by the last preferred
        /// colour before the picker sees it.
        /// </summary>
        public void addAudioMixColor()
        {
            onAudioMixColorClicked(Colors.Transparent, true);
        }

        /// <summary>
        /// Removes the last preferred colour, but never the only one.
        /// </summary>
        public void deleteAudioMixColor()
        {
            if (m_stage.AudioMix.PreferredColors.Count() == 1)
            {
                return;
            }

            List<Color> newPreferredColors = new List<Color>(m_stage.AudioMix.PreferredColors);
            newPreferredColors.RemoveAt(newPreferredColors.Count - 1);
            m_stage.AudioMix.PreferredColors = newPreferredColors;

            fireAudioMixPreferredColorsChanged();

            HasBeenModified = true;
        }

        /// <summary>
        /// Fires for edits made through the collection last returned by AudioMixColors and copies
        /// its full contents back to the mix.
        /// </summary>
        private void AudioMixColors_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            AudioMix mix = m_stage.AudioMix;
            if (mix != null)
            {
                mix.PreferredColors = new List<Color>(m_audioMixColors);
            }
        }

        /// <summary>
        /// Testing, remote, scheduler and audio-mix control mask one another in
        /// IsRemotelyControlled, IsSchedulerControlled, IsAudioMixControlVisible and the opacity
        /// getters, so any of them changing re-raises the lot and recomputes preview visibility.
        /// </summary>
        void raisePropertiesAfterControlModeChanged()
        {
            OnPropertyChanged("IsInTestingMode");
            OnPropertyChanged("IsAudioMixControlVisible");
            OnPropertyChanged("IsRemotelyControlled");
            OnPropertyChanged("IsSchedulerControlled");
            OnPropertyChanged("ComputedPreviewMediaOpacity");
            updateIsPreviewMediaVisible();
            OnPropertyChanged("MediaOpacity");
            OnPropertyChanged("TestingRectBrush");
        }

        bool m_isUpdatingSelectedStrips = false;
        /// <summary>
        /// While true, ShouldShowIndividualLEDs reads false and per-change strip updates are held
        /// back; switching back to false makes each editable strip re-evaluate once.
        /// </summary>
        public bool IsUpdatingSelectedStrips
        {
            get { return m_isUpdatingSelectedStrips; }
            set
            {
                if (m_isUpdatingSelectedStrips == value)
                {
                    return;
                }

                m_isUpdatingSelectedStrips = value;

                if (!IsUpdatingSelectedStrips)
                {
                    foreach (StripViewModel sm in Strips.Where(a => a.IsEditable))
                    {
                        sm.updateStageShouldShowIndividualLEDs();
                    }
                }
            }
        }

        /// <summary>
        /// Individual LEDs are drawn only while no selection update is running and fewer than 10000
        /// LEDs are selected.
        /// </summary>
        public bool ShouldShowIndividualLEDs
        {
            get { return !m_isUpdatingSelectedStrips && m_nbSelectedLEDS < 10000; }
        }

        int m_nbSelectedLEDS = 0;
        /// <summary>
        /// Editable strips re-evaluate only when the count actually changes and no selection update
        /// is running; the end of such an update triggers the re-evaluation instead.
        /// </summary>
        public void setNbSelectedLEDs(int nbLEDs)
        {
            if (m_nbSelectedLEDS == nbLEDs)
            {
                return;
            }

            m_nbSelectedLEDS = nbLEDs;

            if (!IsUpdatingSelectedStrips)
            {
                foreach (StripViewModel sm in Strips.Where(a => a.IsEditable))
                {
                    sm.updateStageShouldShowIndividualLEDs();
                }
            }
        }

        public bool TestingOnlySelectedStrips
        {
            get { return m_stage.TestingOnlySelectedStrips; }
            set { m_stage.TestingOnlySelectedStrips = value; }
        }

        public bool TestingHighlightFirstLEDs
        {
            get { return m_stage.TestingHighlightFirstLEDs; }
            set { m_stage.TestingHighlightFirstLEDs = value; }
        }

        /// <summary>
        /// The stage holds the rectangle as a Rect value, so each edge setter replaces it whole;
        /// reads truncate to int.
        /// </summary>
        public int TestingRectX
        {
            get { return (int)m_stage.TestingRect.X; }
            set
            {
                m_stage.TestingRect = new Rect(value, m_stage.TestingRect.Y, m_stage.TestingRect.Width, m_stage.TestingRect.Height);
                OnPropertyChanged("TestingRectStrobe");
            }
        }

        public int TestingRectY
        {
            get { return (int)m_stage.TestingRect.Y; }
            set
            {
                m_stage.TestingRect = new Rect(m_stage.TestingRect.X, value, m_stage.TestingRect.Width, m_stage.TestingRect.Height);
                OnPropertyChanged("TestingRectStrobe");
            }
        }

        /// <summary>
        /// The width goes through Constants.restrainValue with bounds 1 and Width, then X is pulled
        /// left if the rectangle would overrun the stage: on a 100-wide stage with X at 80, a width
        /// of 50 moves X to 50.
        /// </summary>
        public int TestingRectWidth
        {
            get { return (int)m_stage.TestingRect.Width; }
            set
            {
                value = (int)Constants.restrainValue(value, 1, Width);
                m_stage.TestingRect = new Rect(m_stage.TestingRect.X, m_stage.TestingRect.Y, value, m_stage.TestingRect.Height);
                OnPropertyChanged("TestingRectStrobe");
                OnPropertyChanged("TestingRectPan");

                if (TestingRectX + TestingRectWidth > Width)
                {
                    TestingRectX = Width - TestingRectWidth;
                }
            }
        }

        /// <summary>
        /// Same rule vertically: the height is restrained to 1..Height, then Y moves up so the
        /// rectangle ends no lower than the stage's bottom edge.
        /// </summary>
        public int TestingRectHeight
        {
            get { return (int)m_stage.TestingRect.Height; }
            set
            {
                value = (int)Constants.restrainValue(value, 1, Height);
                m_stage.TestingRect = new Rect(m_stage.TestingRect.X, m_stage.TestingRect.Y, m_stage.TestingRect.Width, value);
                OnPropertyChanged("TestingRectStrobe");
                OnPropertyChanged("TestingRectPan");

                if (TestingRectY + TestingRectHeight > Height)
                {
                    TestingRectY = Height - TestingRectHeight;
                }
            }
        }

        /// <summary>
        /// Shown as a percentage and stored as a fraction, e.g. 40 becomes 0.4, passed through
        /// Constants.restrainValue with bounds 0 and 1.
        /// </summary>
        public double TestingColorIntensity
        {
            get { return m_stage.TestingColorIntensity * 100; }
            set
            {
                m_stage.TestingColorIntensity = Constants.restrainValue(value / 100, 0, 1);
                OnPropertyChanged("TestingColorIntensity");
                OnPropertyChanged("TestingRectBrush");
            }
        }

        /// <summary>
        /// The System.Drawing colour is rebuilt with the other two channels kept; the
        /// three-argument FromArgb makes it fully opaque.
        /// </summary>
        void updateTestingRectBrush(byte r, byte g, byte b)
        {
            m_stage.TestingColor = System.Drawing.Color.FromArgb(r, g, b);
            OnPropertyChanged("TestingRectBrush");
        }

        public byte TestingColorRed
        {
            get { return m_stage.TestingColor.R; }
            set { updateTestingRectBrush(value, m_stage.TestingColor.G, m_stage.TestingColor.B); OnPropertyChanged("TestingColorRed"); }
        }

        public byte TestingColorGreen
        {
            get { return m_stage.TestingColor.G; }
            set { updateTestingRectBrush(m_stage.TestingColor.R, value, m_stage.TestingColor.B); OnPropertyChanged("TestingColorGreen"); }
        }

        public byte TestingColorBlue
        {
            get { return m_stage.TestingColor.B; }
            set { updateTestingRectBrush(m_stage.TestingColor.R, m_stage.TestingColor.G, value); OnPropertyChanged("TestingColorBlue"); }
        }

        /// <summary>
        /// Built anew on each read from the testing colour scaled by intensity and rounded, so red
        /// 255 at intensity 0.5 gives 128. The brush is frozen, which makes it read-only and usable
        /// from any thread.
        /// </summary>
        public System.Windows.Media.SolidColorBrush? TestingRectBrush
        {
            get
            {
                SolidColorBrush sb = new SolidColorBrush(Color.FromRgb(
                    (byte)((m_stage.TestingColor.R * m_stage.TestingColorIntensity) + 0.5),
                    (byte)((m_stage.TestingColor.G * m_stage.TestingColorIntensity) + 0.5),
                    (byte)((m_stage.TestingColor.B * m_stage.TestingColorIntensity) + 0.5)));
                sb.Freeze();
                return sb;
            }
        }

        /// <summary>
        /// Dragging is offered only while the rectangle is smaller than the stage on at least one
        /// axis.
        /// </summary>
        public bool IsTestingRectDraggable
        {
            get
            {
                return TestingRectWidth < Width || TestingRectHeight < Height;
            }
        }

        /// <summary>
        /// Divided by the zoom so that, once the view scales by the zoom, the outline stays one
        /// unit thick on screen; 0.5 stage units at zoom 2.
        /// </summary>
        public double SelectionRectThickness
        {
            get
            {
                return 1.0 / m_zoomLevel;
            }
        }

        /// <summary>
        /// Fields marked ObservableProperty get generated public properties such as IsSelected and
        /// NbUnmappedLeds; NbUnmappedLeds also raises AreUnmappedLeds.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AreUnmappedLeds))]
        private int _nbUnmappedLeds;

        [ObservableProperty]
        private bool _isInSelectionMode;

        [ObservableProperty]
        private Rect _selectionRect;

        const double MANIPULATION_WIDGET_SIZE = 20.0;
        double m_manipulationWidgetSize = MANIPULATION_WIDGET_SIZE;
        public double ManipulationWidgetSize { get { return m_manipulationWidgetSize; } }

        /// <summary>
        /// OFFSET grows with the smaller stage side: 5 x side / 1000, restrained to 0..5, divided
        /// by 10 and added to 0.9, giving 1.4 for a 1080 side. Below zoom 1 the widget is 20 / zoom
        /// stage units, 40 at zoom 0.5. From zoom 1 up it is the smaller of 20 / zoom + OFFSET x
        /// zoom - OFFSET and 6 / ZoomMultiplier x 20 / zoom; at zoom 2, OFFSET 1.4 and
        /// ZoomMultiplier 1 that is min(11.4, 60) = 11.4.
        /// </summary>
        double computeManipulationWidgetSize()
        {
            double OFFSET = 0.9 + Constants.restrainValue(5 * Math.Min(Width, Height) / 1000.0, 0.0, 5.0) / 10.0;
            double zl = m_zoomLevel;
            if (zl < 1.0)
            {
                return MANIPULATION_WIDGET_SIZE / zl;
            }
            else
            {
                return Math.Min(MANIPULATION_WIDGET_SIZE / zl + OFFSET * zl - OFFSET, 6.0 / ZoomMultiplier * MANIPULATION_WIDGET_SIZE / zl);
            }
        }

        /// <summary>
        /// Ratio of the current widget size to its 20-unit base, e.g. 2 at zoom 0.5.
        /// </summary>
        public double ManipulationWidgetScale { get { return ManipulationWidgetSize / MANIPULATION_WIDGET_SIZE; } }
        public double ZoomMultiplier { get; private set; }

        double m_zoomLevel = 1;
        public event EventHandler<double>? ZoomLevelChanged;
        /// <summary>
        /// On change the widget size is recomputed before the strips update, so strips reading
        /// ManipulationWidgetSize during updateZoomLevel see the new value; preview visibility is
        /// recomputed because a high zoom can disable the preview.
        /// </summary>
        public double ZoomLevel
        {
            get { return m_zoomLevel; }
            set
            {
                if (m_zoomLevel == value)
                {
                    return;
                }

                m_zoomLevel = value;
                m_manipulationWidgetSize = computeManipulationWidgetSize();

                foreach (StripViewModel sm in Strips)
                {
                    sm.updateZoomLevel();
                }

                updateIsPreviewMediaVisible();

                OnPropertyChanged("ZoomLevel");
                OnPropertyChanged("SelectionRectThickness");
                OnPropertyChanged("ManipulationWidgetSize");
                ZoomLevelChanged?.Invoke(this, m_zoomLevel);
            }
        }

        public bool IsBackgroundVisible { get { return BackgroundPath != null && BackgroundPath != ""; } }

        /// <summary>
        /// Clearing the path resets the background transform: the aspect lock is released so width
        /// and height can be set independently to the stage size, then relocked, which recaptures
        /// that ratio for later resizes; rotation and offsets return to zero.
        /// </summary>
        public string BackgroundPath
        {
            get { return m_stage.BackgroundPath; }
            set
            {
                if (BackgroundPath == value)
                {
                    return;
                }

                m_stage.BackgroundPath = value;
                HasBeenModified = true;

                if (value == "")
                {
                    BackgroundKeepAspectRatio = false;
                    BackgroundRotation = 0;
                    BackgroundSizeX = Width;
                    BackgroundSizeY = Height;
                    BackgroundTranslateX = BackgroundTranslateY = 0;
                    BackgroundKeepAspectRatio = true;
                    OnPropertyChanged("BackgroundOpacity");
                    OnPropertyChanged("BackgroundRotationFlip");
                }

                OnPropertyChanged("BackgroundPath");
                OnPropertyChanged("BackgroundBitmap");
                OnPropertyChanged("IsBackgroundVisible");
            }
        }

        /// <summary>
        /// Decoded from disk on every read, with the stage width passed to bitmapSourceFromFile;
        /// any load error shows no background instead of throwing.
        /// </summary>
        public BitmapSource? BackgroundBitmap
        {
            get
            {
                String path = BackgroundPath;
                if (path != null && path != "")
                {
                    try
                    {
                        return BitmapHelpers.bitmapSourceFromFile(path, m_stage.Width);
                    }
                    catch
                    {
                        return null;
                    }
                }
                return null;
            }
        }

        public double BackgroundRotation
        {
            get { return m_stage.BackgroundRotation; }
            set
            {
                m_stage.BackgroundRotation = value;
                OnPropertyChanged("BackgroundRotation");
                OnPropertyChanged("BackgroundRotationFlip");
            }
        }

        public double BackgroundOpacity
        {
            get { return m_stage.BackgroundOpacity; }
            set
            {
                m_stage.BackgroundOpacity = value;
                OnPropertyChanged("BackgroundOpacity");
            }
        }

        public double BackgroundTranslateX
        {
            get { return m_stage.BackgroundOffset.X; }
            set
            {
                m_stage.BackgroundOffset = new Point(value, m_stage.BackgroundOffset.Y);
                OnPropertyChanged("BackgroundTranslateX");
            }
        }

        /// <summary>
        /// Background offsets are bounded by plus or minus the stage size on each axis.
        /// </summary>
        public double BackgroundMinTranslateX
        {
            get { return -Width; }
        }

        public double BackgroundMaxTranslateX
        {
            get { return Width; }
        }

        public double BackgroundMinTranslateY
        {
            get { return -Height; }
        }

        public double BackgroundMaxTranslateY
        {
            get { return Height; }
        }

        public double BackgroundTranslateY
        {
            get { return m_stage.BackgroundOffset.Y; }
            set
            {
                m_stage.BackgroundOffset = new Point(m_stage.BackgroundOffset.X, value);
                OnPropertyChanged("BackgroundTranslateY");
            }
        }

        bool m_backgroundKeepAspectRatio = true;
        /// <summary>
        /// Toggling the lock captures the current size ratio; while locked, setting one size
        /// derives the other from that captured ratio.
        /// </summary>
        public bool BackgroundKeepAspectRatio
        {
            get { return m_backgroundKeepAspectRatio; }
            set
            {
                if (m_backgroundKeepAspectRatio == value)
                {
                    return;
                }

                m_backgroundAR = BackgroundSizeX / BackgroundSizeY;
                m_backgroundKeepAspectRatio = value;
                OnPropertyChanged("BackgroundKeepAspectRatio");
            }
        }

        /// <summary>
        /// Stored as a scale relative to the stage width and read back rounded and at least 1. With
        /// the lock on, setting 300 on a 2:1 background sets the height to 150;
        /// m_isUpdatingBackgroundSize stops the height setter from writing the width back, which
        /// would recurse.
        /// </summary>
        public double BackgroundSizeX
        {
            get { return Math.Max(1, Math.Round(m_stage.BackgroundScale.X * m_stage.Width)); }
            set
            {
                BackgroundScaleX = Math.Max(1, value) / m_stage.Width;

                if (!m_isUpdatingBackgroundSize && BackgroundKeepAspectRatio)
                {
                    m_isUpdatingBackgroundSize = true;
                    BackgroundSizeY = BackgroundSizeX / m_backgroundAR;
                    m_isUpdatingBackgroundSize = false;
                    OnPropertyChanged("BackgroundSizeY");
                }
            }
        }

        double m_backgroundAR = 1;
        bool m_isUpdatingBackgroundSize = false;
        /// <summary>
        /// Mirror of BackgroundSizeX for the vertical axis; the derived width is this height times
        /// the captured ratio.
        /// </summary>
        public double BackgroundSizeY
        {
            get { return Math.Max(1, Math.Round(m_stage.BackgroundScale.Y * m_stage.Height)); }
            set
            {
                BackgroundScaleY = Math.Max(1, value) / m_stage.Height;

                if (!m_isUpdatingBackgroundSize && BackgroundKeepAspectRatio)
                {
                    m_isUpdatingBackgroundSize = true;
                    BackgroundSizeX = BackgroundSizeY * m_backgroundAR;
                    m_isUpdatingBackgroundSize = false;
                    OnPropertyChanged("BackgroundSizeX");
                }
            }
        }

        public double BackgroundScaleX
        {
            get { return m_stage.BackgroundScale.X; }
            set
            {
                m_stage.BackgroundScale = new Point(value, m_stage.BackgroundScale.Y);
                OnPropertyChanged("BackgroundScaleX");
            }
        }

        public double BackgroundScaleY
        {
            get { return m_stage.BackgroundScale.Y; }
            set
            {
                m_stage.BackgroundScale = new Point(m_stage.BackgroundScale.X, value);
                OnPropertyChanged("BackgroundScaleY");
            }
        }

        /// <summary>
        /// These return -1 when flipped and +1 otherwise, so a view can multiply them into a scale.
        /// </summary>
        public double BackgroundScaleFlipX
        {
            get { return m_stage.BackgroundFlipX ? -1 : +1; }
        }

        public double BackgroundScaleFlipY
        {
            get { return m_stage.BackgroundFlipY ? -1 : +1; }
        }

        public bool BackgroundFlipX
        {
            get { return m_stage.BackgroundFlipX; }
            set
            {
                m_stage.BackgroundFlipX = value;
                OnPropertyChanged("BackgroundFlipX");
                OnPropertyChanged("BackgroundScaleFlipX");
            }
        }

        public bool BackgroundFlipY
        {
            get { return m_stage.BackgroundFlipY; }
            set
            {
                m_stage.BackgroundFlipY = value;
                OnPropertyChanged("BackgroundFlipY");
                OnPropertyChanged("BackgroundScaleFlipY");
            }
        }

        public bool IsActive
        {
            get { return m_stage.IsActive; }
        }

        /// <summary>
        /// Testing mode hides remote control: a remotely controlled stage in testing mode reports
        /// false.
        /// </summary>
        public bool IsRemotelyControlled
        {
            get { return m_stage.IsRemotelyControlled && !m_stage.IsInTestingMode; }
        }

        /// <summary>
        /// Scheduler control is masked both by testing mode and by an enabled audio mix.
        /// </summary>
        public bool IsSchedulerControlled
        {
            get { return m_stage.IsSchedulerControlled && !m_stage.IsInTestingMode && !m_stage.IsAudioMixEnabled; }
        }

        /// <summary>
        /// Sets the stage opacity the way the live view's intensity does; the stage's
        /// OpacityChanged raises this property again. Ignored in testing mode, where it reads 0.
        /// </summary>
        public double MediaOpacity
        {
            get { return !IsInTestingMode ? m_stage.Opacity : 0.0; }
            set
            {
                if (!IsInTestingMode)
                {
                    m_liveViewModel.Intensity = value;
                }
            }
        }

        /// <summary>
        /// A preview opacity of 0 hides the preview, so each change re-evaluates visibility.
        /// </summary>
        public double PreviewMediaOpacity
        {
            get { return m_stage.PreviewMediaOpacity; }
            set
            {
                m_stage.PreviewMediaOpacity = value;
                OnPropertyChanged("PreviewMediaOpacity");
                OnPropertyChanged("IsPreviewMediaDisabled");
                updateIsPreviewMediaVisible();
            }
        }

        /// <summary>
        /// Set as a side effect of computeIsPreviewMediaVisible.
        /// </summary>
        [ObservableProperty]
        private bool _isPreviewDisabledBecauseTooZoomed;

        /// <summary>
        /// Caches the computed visibility and raises IsPreviewMediaVisible only on transitions; the
        /// returned value is the fresh result.
        /// </summary>
        bool updateIsPreviewMediaVisible()
        {
            bool b = computeIsPreviewMediaVisible();
            if (m_wasPreviewMediaVisible != b)
            {
                m_wasPreviewMediaVisible = b;
                OnPropertyChanged("IsPreviewMediaVisible");
            }
            return b;
        }

        /// <summary>
        /// Media counts as live when the stage is active, its opacity is positive and at least one
        /// zone is not off. The preview is then disabled for zoom when its opacity is positive, the
        /// zoom is above 1 and the larger stage side times the zoom exceeds 10000, e.g. 1920 at
        /// zoom 6 gives 11520. Computing this updates IsPreviewDisabledBecauseTooZoomed as a side
        /// effect.
        /// </summary>
        bool computeIsPreviewMediaVisible()
        {
            bool isActive = (m_stage.Opacity > 0.0) && (!isZoneOff(m_stage.MediaZone1) || !isZoneOff(m_stage.MediaZone2)) && IsActive;
            IsPreviewDisabledBecauseTooZoomed = ((ComputedPreviewMediaOpacity > 0.0) && (m_zoomLevel > 1.0) && (Math.Max(Width, Height) * m_zoomLevel) > 10000.0 && isActive);
            return !IsPreviewDisabledBecauseTooZoomed && (ComputedPreviewMediaOpacity > 0.0) && isActive;
        }

        /// <summary>
        /// Testing mode forces the preview opacity to 0, which hides the preview.
        /// </summary>
        public double ComputedPreviewMediaOpacity
        {
            get { return !IsInTestingMode ? PreviewMediaOpacity : 0.0; }
        }

        private bool m_wasPreviewMediaVisible = false;
        public bool IsPreviewMediaVisible
        {
            get { return m_wasPreviewMediaVisible; }
        }

        /// <summary>
        /// Deck opacities are set only by refresh and raise notifications only on real changes;
        /// refreshOutputPreviewCore reads them to pick the canvas size and weight the decks.
        /// </summary>
        double m_media1Opacity = 0;
        public double Media1Opacity
        {
            get { return m_media1Opacity; }
            private set
            {
                if (m_media1Opacity == value)
                {
                    return;
                }

                m_media1Opacity = value;
                OnPropertyChanged("Media1Opacity");
            }
        }

        double m_media2Opacity = 0;
        public double Media2Opacity
        {
            get { return m_media2Opacity; }
            private set
            {
                if (m_media2Opacity == value)
                {
                    return;
                }

                m_media2Opacity = value;
                OnPropertyChanged("Media2Opacity");
            }
        }

        /// <summary>
        /// Builds a new localized array on every read, whereas MergeModes is built once.
        /// </summary>
        public static LocalizedEnum<ELM.Model.Stage.EScaleMode>[] ScaleModes
        {
            get { return LocalizedEnumExt.ToLocalized<ELM.Model.Stage.EScaleMode>(new ELM.Model.Stage.EScaleMode[] { ELM.Model.Stage.EScaleMode.none, ELM.Model.Stage.EScaleMode.uniform, ELM.Model.Stage.EScaleMode.stretch }); }
        }

        public static LocalizedEnum<StageMerger.EMergeMode>[] MergeModes { get; } = LocalizedEnumExt.ToLocalized<StageMerger.EMergeMode>(new StageMerger.EMergeMode[] { StageMerger.EMergeMode.overwrite, StageMerger.EMergeMode.multiply, StageMerger.EMergeMode.screen, StageMerger.EMergeMode.overlay, StageMerger.EMergeMode.darken, StageMerger.EMergeMode.lighten, StageMerger.EMergeMode.difference, StageMerger.EMergeMode.add, StageMerger.EMergeMode.subtract, StageMerger.EMergeMode.blackkey, StageMerger.EMergeMode.intensityCrossFade, StageMerger.EMergeMode.intensityWhiteFade });

        /// <summary>
        /// Converts between LocalizedEnum and the enum by cast; setting marks the project modified,
        /// and the change comes back as a notification through Stage_MergeModeChanged.
        /// </summary>
        public LocalizedEnum<StageMerger.EMergeMode> MergeMode
        {
            get => (LocalizedEnum<StageMerger.EMergeMode>)m_stage.MergeMode;
            set
            {
                m_stage.MergeMode = (StageMerger.EMergeMode)value;
                HasBeenModified = true;
            }
        }

        /// <summary>
        /// Stage3DProjection stages are proxies: deleting, grouping, ungrouping and pasting return
        /// early for them, and CanModifyX and CanModifyY defer to the projection.
        /// </summary>
        public bool IsProxy
        {
            get { return m_stage is ELM.Model.ThreeD.Stage3DProjection; }
        }

        public bool IsNotProxy
        {
            get { return !IsProxy; }
        }

        public bool CanModifyX
        {
            get { return (m_stage as ELM.Model.ThreeD.Stage3DProjection)?.CanModifyX ?? true; }
        }

        public bool CanModifyY
        {
            get { return (m_stage as ELM.Model.ThreeD.Stage3DProjection)?.CanModifyY ?? true; }
        }

        public bool CanModifyXY
        {
            get { return CanModifyX && CanModifyY; }
        }

        bool m_canShowControlPoints = true;
        /// <summary>
        /// Only editable strips are told when the value changes.
        /// </summary>
        public bool CanShowControlPoints
        {
            get
            {
                return m_canShowControlPoints;
            }
            set
            {
                if (m_canShowControlPoints == value)
                {
                    return;
                }

                m_canShowControlPoints = value;
                foreach (StripViewModel sm in Strips.Where(a => a.IsEditable))
                {
                    sm.updateStageCanShowControlPoints();
                }
            }
        }

        ObservableCollection<StripViewModel> _strips = new ObservableCollection<StripViewModel>();
        public ObservableCollection<StripViewModel> Strips
        {
            get { return _strips; }
        }

        public bool IsNotesVisible
        {
            get { return m_stage.IsNotesVisible; }
            set { m_stage.IsNotesVisible = value; }
        }

        ObservableCollection<View.Stage.NoteViewModel> _notes = new ObservableCollection<View.Stage.NoteViewModel>();
        public ObservableCollection<View.Stage.NoteViewModel> Notes
        {
            get { return _notes; }
        }

        public Model.Stage Model { get { return m_stage; } }

        /// <summary>
        /// Fixture edits run through executeCommand so they land on the undo stack; addFixtures
        /// returns an empty list when the command left Fixtures null.
        /// </summary>
        public IEnumerable<StripFixture> addFixtures(ELM.View.Stage.NewStripDialog.ViewModel newConfig)
        {
            AddFixturesCommand add = new AddFixturesCommand(m_stage, newConfig);
            executeCommand(add);
            return add.Fixtures ?? new List<StripFixture>();
        }

        public IEnumerable<StripFixture> duplicateFixtures(ELM.View.Stage.DuplicateStripsDialog.ViewModel newConfig, List<StripFixture> sourceFixtures)
        {
            DuplicateFixturesCommand duplicate = new DuplicateFixturesCommand(m_stage, newConfig, sourceFixtures);
            executeCommand(duplicate);
            return duplicate.ModifiedFixtures;
        }

        public IEnumerable<StripFixture> editFixtures(ELM.View.Stage.EditStripsDialog.ViewModel newConfig, List<StripFixture> fixtures, bool dmxBreakAfterEachStripUpdated)
        {
            EditFixturesCommand edit = new EditFixturesCommand(m_stage, newConfig, fixtures, dmxBreakAfterEachStripUpdated);
            executeCommand(edit);
            return edit.ModifiedFixtures;
        }

        public IEnumerable<StripFixture> editFixturesAndApplyToOtherStages(ELM.View.Stage.EditStripsDialog.ViewModel newConfig, List<StripFixture> fixtures, bool dmxBreakAfterEachStripUpdated, IEnumerable<StageViewModel> otherStages)
        {
            EditFixturesAcrossStagesCommand edit = new EditFixturesAcrossStagesCommand(m_stage, otherStages, newConfig, fixtures, dmxBreakAfterEachStripUpdated);
            executeCommand(edit);
            return edit.ModifiedFixtures;
        }

        public void deleteFixtures(List<StripFixture> fixtures)
        {
            if (IsProxy) return;
            executeCommand(new DeleteFixturesCommand(m_stage, fixtures));
        }

        /// <summary>
        /// Refused for proxies, for fewer than two fixtures, and when the fixtures mix DMX universe
        /// types. Each fixture's addresses are then added to one shared table, and the first
        /// overlap aborts with a warning naming the conflicting address; otherwise a single
        /// GroupFixturesCommand builds the composite, which is returned.
        /// </summary>
        public StripFixture? groupFixtures(List<StripFixture> fixtures)
        {
            if (IsProxy)
            {
                return null;
            }

            if (fixtures.Count < 2)
            {
                return null;
            }

            if (fixtures.Select(a => a.DMXUniverseType).Distinct().Count() > 1)
            {
                m_mainView.EventHandler.onImportantInfo(Localizer.T("DMXUniverseTypesAreDifferent", "This strip composite could not be created because the DMX universe types found in its children strips do not match. Change this before you can create strip composites with these strips."), "");
                return null;
            }

            Dictionary<DetectOverlappingStripsWindow.DMXTypeAndAddress, StripViewModel> used = new Dictionary<DetectOverlappingStripsWindow.DMXTypeAndAddress, StripViewModel>();
            DetectOverlappingStripsWindow.DMXTypeAndAddress key = new DetectOverlappingStripsWindow.DMXTypeAndAddress();
            foreach (StripFixture f in fixtures)
            {
                if (DetectOverlappingStripsWindow.addFixtureToUsedAddressesAndCheckConflict(findViewModel(f), f, used, ref key))
                {
                    string addr = findViewModel(f).formatDMXAddress(true, key.address.Universe, key.address.Address);
                    m_mainView.EventHandler.onWarning(Localizer.T("CannotCreateGroup", "Cannot create group"), Localizer.T("GroupCreationAborted", "The group associated to strips \"{0}\" will not be created with the chosen settings, because it would overlap it with another strip starting at universe #1. Please change the DMX Address of one of the strips.", addr));
                    return null;
                }
            }

            GroupFixturesCommand group = new GroupFixturesCommand(m_stage, fixtures);
            executeCommand(group);
            return group.Composite;
        }

        /// <summary>
        /// Proxies get an empty list; otherwise the fixtures released by the command are returned.
        /// </summary>
        public List<StripFixture> ungroupFixtures(List<StripFixtureComposite> fixtures)
        {
            if (IsProxy)
            {
                return new List<StripFixture>();
            }
            UnGroupFixturesCommand ungroup = new UnGroupFixturesCommand(m_stage, fixtures);
            executeCommand(ungroup);
            return ungroup.Fixtures;
        }

        /// <summary>
        /// The empty-stage instructions show exactly when there are no strips; the fixture add and
        /// delete handlers raise this.
        /// </summary>
        public bool IsInstructionVisible
        {
            get { return Strips.Count == 0; }
        }

        /// <summary>
        /// Matches by fixture reference and yields null when no strip wraps the fixture.
        /// </summary>
        public StripViewModel findViewModel(StripFixture? fixture)
        {
            return Strips.FirstOrDefault(a => a.Model == fixture);
        }

        /// <summary>
        /// Clipboard format name under which copied strips are stored as an XML string.
        /// </summary>
        public const string CLIPBOARD_STRIPS = "torririo-led-strips";

        /// <summary>
        /// Stores the bounding box of all copied geometry as CopySource attributes beside one Strip
        /// child per fixture, each saved with its second argument true, then puts the XML text on
        /// the clipboard. Errors are reported, not thrown.
        /// </summary>
        public void copy(List<StripFixture> fixtures)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlNode node = XmlHelpers.createChild(doc, "SelectedStrips");

                Rect b = StripGeometry.computeBounds(fixtures.Select(a => a.Geometry));
                XmlHelpers.setAttribute(node, "CopySourceLeft", b.X);
                XmlHelpers.setAttribute(node, "CopySourceTop", b.Y);
                XmlHelpers.setAttribute(node, "CopySourceWidth", b.Width);
                XmlHelpers.setAttribute(node, "CopySourceHeight", b.Height);

                foreach (var f in fixtures)
                {
                    f.save(XmlHelpers.createChild(node, "Strip"), true);
                }
                Clipboard.SetData(CLIPBOARD_STRIPS, doc.OuterXml);
                m_mainView.EventHandler.onInfo(Localizer.T("CopyClipboardSuccessTitle", "Fixtures have been copied"), "");
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onError(Localizer.errorTitle("CopyClipboardErrorTitle", "Could not copy fixtures"), ex);
            }
        }

        /// <summary>
        /// Builds every fixture from the clipboard XML before any is added, then adds them all in
        /// one AddFixturesRawCommand so a single undo removes the whole paste. Without the
        /// clipboard format an empty list comes back; if an error stops the build, nothing is added
        /// to the stage.
        /// </summary>
        public List<StripFixture> paste()
        {
            if (IsProxy) return new List<StripFixture>();

            List<StripFixture> fixtures = new List<StripFixture>();
            try
            {
                if (!Clipboard.ContainsData(CLIPBOARD_STRIPS)) return fixtures;

                XmlDocument docLoad = new XmlDocument();
                docLoad.LoadXml(Clipboard.GetData(CLIPBOARD_STRIPS) as string);

                XmlNode loadingNode = XmlHelpers.getMandatoryChild(docLoad, "SelectedStrips");

                foreach (XmlNode node in loadingNode.ChildNodes)
                {
                    StripFixture f = StripFixture.create(node, 1, 1);
                    fixtures.Add(f);
                }

                executeCommand(new AddFixturesRawCommand(m_stage, fixtures));
                m_mainView.EventHandler.onInfo(Localizer.T("PasteClipboardSuccessTitle", "Fixtures have been pasted"), "");
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onError(Localizer.errorTitle("PasteClipboardErrorTitle", "Could not paste fixtures"), ex);
            }

            return fixtures;
        }

        /// <summary>
        /// Stored in the command keeper's IsModified flag rather than in a field here.
        /// </summary>
        public bool HasBeenModified
        {
            get { return m_commandKeeper.IsModified; }
            set { m_commandKeeper.IsModified = value; }
        }

        public double LocateX { get; set; }
        public double LocateY { get; set; }

        /// <summary>
        /// Forces testing mode while the modal window is open and restores the earlier value
        /// afterwards, also after an error, which is reported. Returns the chosen LED index only
        /// when the dialog is accepted, otherwise -1.
        /// </summary>
        public int showLocateLEDsWindow(IEnumerable<StripViewModel> strips, string title, bool okCancel = false, bool setLastLED = false)
        {
            bool tmpTestMode = IsInTestingMode;
            IsInTestingMode = true;

            int ret = -1;
            try
            {
                LocateLEDWindow w = new LocateLEDWindow(strips, this, okCancel, setLastLED);
                w.SelectionChanged += LocateWindow_SelectionChanged;
                w.Title = title;
                if (w.ShowDialog() ?? false)
                {
                    ret = w.SelectedLedIndex;
                }
                w.SelectionChanged -= LocateWindow_SelectionChanged;
                IsLocating = false;
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onError("ShowLocateLEDsWindow", ex);
            }

            IsInTestingMode = tmpTestMode;

            return ret;
        }

        /// <summary>
        /// The half-unit offset puts the marker at the centre of the LED's cell, and the view is
        /// asked to bring the LED into sight; a null selection just clears IsLocating.
        /// </summary>
        void LocateWindow_SelectionChanged(object? sender, LocateLEDWindow.LEDViewModel? e)
        {
            if (e != null)
            {
                LocateX = e.Position.X + 0.5;
                LocateY = e.Position.Y + 0.5;
                OnPropertyChanged("LocateX");
                OnPropertyChanged("LocateY");
                fireMakeSurePointIsVisible(e.Position);
            }

            IsLocating = e != null;
        }

        [ObservableProperty]
        private bool _isLocating;

        public event CommandExecutedHandler? CommandExecuted;
        private void fireCommandExecuted(ELM.Command.Command command)
        {
            CommandExecuted?.Invoke(this, command);
        }

        /// <summary>
        /// Holds this stage's undo and redo history and modified flag; Cleanup resets it.
        /// </summary>
        CommandKeeper m_commandKeeper = new CommandKeeper();

        public ELM.Command.Command? peekUndo()
        {
            return m_commandKeeper.peekUndo();
        }

        public ELM.Command.Command? peekRedo()
        {
            return m_commandKeeper.peekRedo();
        }

        /// <summary>
        /// CommandExecuted is raised only after the keeper runs the command without throwing;
        /// failures are reported under the command's name and the event is skipped.
        /// </summary>
        public void executeCommand(ELM.Command.Command command)
        {
            try
            {
                m_commandKeeper.execute(command);
                fireCommandExecuted(command);
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onError(command.Name, ex);
            }
        }

        /// <summary>
        /// Raises CommandExecuted with the command the keeper returns from undo; redo works the
        /// same way.
        /// </summary>
        public void undo()
        {
            try
            {
                fireCommandExecuted(m_commandKeeper.undo());
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onError("Undo", ex);
            }
        }

        public void redo()
        {
            try
            {
                fireCommandExecuted(m_commandKeeper.redo());
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onError("Redo", ex);
            }
        }

        public bool CanUndo { get { return m_commandKeeper.CanUndo; } }
        public bool CanRedo { get { return m_commandKeeper.CanRedo; } }

        /// <summary>
        /// Forward the keeper's availability changes as CanUndo and CanRedo notifications.
        /// </summary>
        private void m_commandKeeper_CanUndoChange()
        {
            OnPropertyChanged("CanUndo");
        }

        private void m_commandKeeper_CanRedoChange()
        {
            OnPropertyChanged("CanRedo");
        }

        /// <summary>
        /// Renaming an NDI-sending stage schedules a sender rebuild 3 seconds later through one
        /// lazily created DeferredAction reused for every rename; the action sets
        /// m_needToRecreateNDISender so updateNDISender replaces the existing sender.
        /// </summary>
        private void stage_NameChanged(Model.Stage stage)
        {
            OnPropertyChanged("Name");
            OnPropertyChanged("NameForDisplay");

            if (m_stage.SendOutputViaNDI)
            {
                m_ndiSenderUpdateDeferred ??= DeferredAction.Create(delegate
                {
                    m_needToRecreateNDISender = true;
                    updateNDISender();
                });
                m_ndiSenderUpdateDeferred.Defer(TimeSpan.FromMilliseconds(3000));
            }
        }

        private void stage_IsActiveChanged(Model.Stage stage)
        {
            OnPropertyChanged("IsActive");
        }

        private void stage_IsRemotelyControlledChanged(Model.Stage stage)
        {
            raisePropertiesAfterControlModeChanged();
        }

        private void stage_IsSchedulerControlledChanged(Model.Stage stage)
        {
            raisePropertiesAfterControlModeChanged();
        }

        public bool IsUnLocked { get { return !m_stage.IsLocked; } }

        public bool IsLocked
        {
            get { return m_stage.IsLocked; }
            set { m_stage.IsLocked = value; }
        }

        private void Stage_IsLockedChanged(object? sender, bool e)
        {
            OnPropertyChanged("IsLocked");
            OnPropertyChanged("IsUnLocked");
        }

        /// <summary>
        /// Hidden when the stage is hidden or the view hides it temporarily; the setter writes only
        /// the stage flag, so a temporary hide stays in effect.
        /// </summary>
        public bool IsHidden
        {
            get { return m_stage.IsHidden || IsTemporaryHidden; }
            set
            {
                m_stage.IsHidden = value;
            }
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsHidden))]
        private bool _isTemporaryHidden = false;

        private void Stage_IsHiddenChanged(object? sender, bool e)
        {
            OnPropertyChanged("IsHidden");
        }

        private void Stage_MergeModeChanged(object? sender, StageMerger.EMergeMode e)
        {
            UiDispatch.CheckBeginInvokeOnUI(delegate
            {
                OnPropertyChanged("MergeMode");
            });
        }

        /// <summary>
        /// Enabling or disabling the mix changes what every audio-mix property reads, so all are
        /// raised. Status handlers are removed and re-added, which attaches them to a newly created
        /// mix without doubling them on one already handled.
        /// </summary>
        private void stage_IsAudioMixEnabledChanged(object? sender, bool e)
        {
            raisePropertiesAfterControlModeChanged();
            fireAudioMixPreferredColorsChanged();
            OnPropertyChanged("CanAddAudioMixColor");
            OnPropertyChanged("IsAudioMixChangeMetered");
            OnPropertyChanged("IsAudioMixStrobeEnabled");
            OnPropertyChanged("AudioMixChangeModes");
            OnPropertyChanged("AudioMixChangeMode");
            OnPropertyChanged("AudioMixBeatsPerChange");
            OnPropertyChanged("AudioMixMinIntensity");
            OnPropertyChanged("AudioMixMaxIntensity");
            OnPropertyChanged("AudioMixStatus");
            if (this.Model.AudioMix != null)
            {
                this.Model.AudioMix.Status.OnEvent -= AudioMixStatus_OnEvent;
                this.Model.AudioMix.Status.OnEventCleared -= AudioMixStatus_OnEventCleared;
                this.Model.AudioMix.Status.OnEvent += AudioMixStatus_OnEvent;
                this.Model.AudioMix.Status.OnEventCleared += AudioMixStatus_OnEventCleared;
            }
        }

        private void AudioMixStatus_OnEvent(SubsystemStatus.Event e)
        {
            OnPropertyChanged("AudioMixStatus");
        }

        private void AudioMixStatus_OnEventCleared(SubsystemStatus.Event e)
        {
            OnPropertyChanged("AudioMixStatus");
        }

        /// <summary>
        /// Empty without a mix; the status text joined by spaces when there are errors or warnings;
        /// otherwise a localized all-clear message.
        /// </summary>
        public string AudioMixStatus
        {
            get
            {
                AudioMix mix = this.Model.AudioMix;
                if (mix == null)
                {
                    return "";
                }
                if (mix.Status.HasErrors || mix.Status.HasWarnings)
                {
                    return mix.Status.ToString(" ");
                }
                return Localizer.T("AudioMixNoProblemStatus", "No problem");
            }
        }

        private void stage_OpacityChanged(Model.Stage stage)
        {
            OnPropertyChanged("MediaOpacity");
        }

        public Color ColorFilter
        {
            get { return m_stage.ColorFilter; }
            set { m_stage.ColorFilter = value; }
        }

        public delegate void FixturesDeletedHandler(IEnumerable<StripViewModel> viewModel);
        public event FixturesDeletedHandler FixturesDeleted;
        public delegate void FixturesAddedHandler(IEnumerable<StripViewModel> viewModels);
        public event FixturesAddedHandler FixturesAdded;

        /// <summary>
        /// Runs through UiDispatch: each deleted fixture's view model is cleaned up and removed
        /// from Strips, FixturesDeleted receives only the ones actually found, and the counts and
        /// instruction flag are raised afterwards.
        /// </summary>
        void stage_FixturesDeleted(IEnumerable<StripFixture> fixtures)
        {
            UiDispatch.CheckBeginInvokeOnUI(delegate
            {
                List<StripViewModel> removedVMs = new List<StripViewModel>(fixtures.Count());
                foreach (StripFixture f in fixtures)
                {
                    StripViewModel model = findViewModel(f);
                    if (model != null)
                    {
                        removedVMs.Add(model);
                        model.Cleanup();
                        Strips.Remove(model);
                    }
                }

                FixturesDeleted?.Invoke(removedVMs);

                OnPropertyChanged("IsInstructionVisible");
                OnPropertyChanged(nameof(NbStrips));
                OnPropertyChanged(nameof(NbPixels));
                if (FixturesCountChanged != null)
                {
                    FixturesCountChanged(this);
                }
            });
        }

        /// <summary>
        /// Wraps each new fixture in a StripViewModel, appends it in the given order and raises
        /// FixturesAdded with the new models; the constructor uses this path for the stage's
        /// existing fixtures too.
        /// </summary>
        void stage_FixturesAdded(IEnumerable<StripFixture> fixtures)
        {
            UiDispatch.CheckBeginInvokeOnUI(delegate
            {
                List<StripViewModel> newVMs = new List<StripViewModel>(fixtures.Count());
                foreach (StripFixture f in fixtures)
                {
                    StripViewModel model = new StripViewModel(f, this);
                    newVMs.Add(model);
                    Strips.Add(model);
                }
                FixturesAdded?.Invoke(newVMs);
                OnPropertyChanged("IsInstructionVisible");
                OnPropertyChanged(nameof(NbStrips));
                OnPropertyChanged(nameof(NbPixels));
                FixturesCountChanged?.Invoke(this);
            });
        }

        public event EventHandler<NoteViewModel>? NoteAdded;
        public event EventHandler<NoteViewModel>? NoteDeleted;

        void Stage_NoteAdded(object? sender, StageNote e)
        {
            UiDispatch.CheckBeginInvokeOnUI(delegate
            {
                NoteViewModel n = new NoteViewModel(e, this);
                Notes.Add(n);
                NoteAdded?.Invoke(this, n);
            });
        }

        /// <summary>
        /// Notes are matched by model reference; a note with no view model raises nothing.
        /// </summary>
        void Stage_NoteDeleted(object? sender, StageNote e)
        {
            UiDispatch.CheckBeginInvokeOnUI(delegate
            {
                NoteViewModel? vm = Notes.FirstOrDefault(a => a.Model == e);
                if (vm != null)
                {
                    Notes.Remove(vm);
                    NoteDeleted?.Invoke(this, vm);
                }
            });
        }

        /// <summary>
        /// With the grid on, a new tiled grid brush is built on each read; otherwise the shared
        /// semi-transparent resource is returned.
        /// </summary>
        public Brush? Background
        {
            get
            {
                if (IsGridVisible)
                {
                    return createGridBrush(GridSquareWidth, GridSquareHeight, GridSquareOffsetX, GridSquareOffsetY);
                }
                else
                {
                    return Application.Current.FindResource("GenericSemiTransparentColorControlsStripper") as Brush;
                }
            }
        }

        public bool SnapControlPoints
        {
            get { return Model.SnapControlPoints; }
            set
            {
                if (SnapControlPoints == value)
                {
                    return;
                }
                Model.SnapControlPoints = value;
                OnPropertyChanged("SnapControlPoints");
            }
        }

        public bool IsGridVisible
        {
            get { return Model.IsGridVisible; }
            set
            {
                if (IsGridVisible == value)
                {
                    return;
                }
                Model.IsGridVisible = value;
                OnPropertyChanged("IsGridVisible");
                OnPropertyChanged("Background");
            }
        }
        public double GridSquareWidth
        {
            get { return Model.GridSquareWidth; }
            set
            {
                if (GridSquareWidth == value)
                {
                    return;
                }
                Model.GridSquareWidth = value;
                OnPropertyChanged("GridSquareWidth");
                OnPropertyChanged("Background");
            }
        }
        public double GridSquareHeight
        {
            get { return Model.GridSquareHeight; }
            set
            {
                if (GridSquareHeight == value)
                {
                    return;
                }
                Model.GridSquareHeight = value;
                OnPropertyChanged("GridSquareHeight");
                OnPropertyChanged("Background");
            }
        }
        public int GridSquareOffsetX
        {
            get { return Model.GridSquareOffsetX; }
            set
            {
                if (GridSquareOffsetX == value)
                {
                    return;
                }
                Model.GridSquareOffsetX = value;
                OnPropertyChanged("GridSquareOffsetX");
                OnPropertyChanged("Background");
            }
        }
        public int GridSquareOffsetY
        {
            get { return Model.GridSquareOffsetY; }
            set
            {
                if (GridSquareOffsetY == value)
                {
                    return;
                }
                Model.GridSquareOffsetY = value;
                OnPropertyChanged("GridSquareOffsetY");
                OnPropertyChanged("Background");
            }
        }

        /// <summary>
        /// Snaps each axis on its own to a grid line within a tolerance of 20% of the square size,
        /// restrained to 1..MANIPULATION_WIDGET_SIZE; with forceSnapToClosest the point always goes
        /// to the nearer line. An unsnapped coordinate near a stage edge goes to 0 or to the last
        /// pixel. Results are finally restrained to 0..Width-1 and 0..Height-1, and the return
        /// value tells whether either coordinate moved.
        /// </summary>
        public bool computePointSnappedToGrid(double x, double y, out double newX, out double newY, bool forceSnapToClosest = false)
        {
            double squareWidth = GridSquareWidth;
            double squareHeight = GridSquareHeight;

            // The offset is reduced modulo the square size, so offset 23 with squares of 10 acts
            // as 3.
            double offsetX = GridSquareOffsetX % squareWidth;
            double offsetY = GridSquareOffsetY % squareHeight;

            double minimumOffsetX = Constants.restrainValue(squareWidth * 0.2, 1, MANIPULATION_WIDGET_SIZE);
            double minimumOffsetY = Constants.restrainValue(squareHeight * 0.2, 1, MANIPULATION_WIDGET_SIZE);

            newX = x;
            newY = y;

            double moduloX = (x - offsetX) % squareWidth;
            double clampedX = Math.Floor((x - offsetX) / squareWidth);

            // With squares of 10, offset 0 and tolerance 2: x = 21 leaves 1 and snaps down to 20;
            // x = 29 leaves 9 and snaps up to 30; x = 25 stays unless forceSnapToClosest, which
            // sends it to 20 because 5 is not above half a square. A negative cell index snaps to
            // the offset itself, so x = -1 gives 0.
            if (Math.Abs(moduloX) < minimumOffsetX ||
                (forceSnapToClosest && moduloX <= GridSquareWidth / 2))
            {
                newX = ((clampedX > 0) ? (clampedX * squareWidth) : 0) + offsetX;
            }
            else if (moduloX > squareWidth - minimumOffsetX ||
                     (forceSnapToClosest && moduloX > GridSquareWidth / 2))
            {
                newX = (clampedX + 1) * squareWidth + offsetX;
            }
            else if (x < minimumOffsetX)
            {
                newX = 0;
            }
            else if (x > Width - minimumOffsetX)
            {
                newX = Width - 1;
            }

            // The vertical axis follows the same rules as the horizontal one.
            double moduloY = (y - offsetY) % squareHeight;
            double clampedY = Math.Floor((y - offsetY) / squareHeight);

            if (Math.Abs(moduloY) < minimumOffsetY ||
                (forceSnapToClosest && moduloY <= GridSquareHeight / 2))
            {
                newY = ((clampedY > 0) ? (clampedY * squareHeight) : 0) + offsetY;
            }
            else if (moduloY > squareHeight - minimumOffsetY ||
                     (forceSnapToClosest && moduloY > GridSquareHeight / 2))
            {
                newY = (clampedY + 1) * squareHeight + offsetY;
            }
            else if (y < minimumOffsetY)
            {
                newY = 0;
            }
            else if (y > Height - minimumOffsetY)
            {
                newY = Height - 1;
            }

            newX = Constants.restrainValue(newX, 0, Width - 1);
            newY = Constants.restrainValue(newY, 0, Height - 1);

            return newX != x || newY != y;
        }

        /// <summary>
        /// Tries each control point of the moved strips, composites expanded, at the proposed
        /// offset and stops at the first one in snap range of another strip's point. On a hit the
        /// outputs hold the extra shift from that moved point to its target: point (10,10) moved by
        /// 5 lands at (15,10), and a target at (17,10) yields (2,0). Without a hit they repeat dx
        /// and dy.
        /// </summary>
        public bool computeAnyPointsSnappedToOtherStrips(IEnumerable<StripViewModel> strips, double dx, double dy, out double newX, out double newY)
        {
            foreach (StripViewModel svm in strips)
            {
                foreach (Point p in ELM.Model.Stage.enumerateAndExplodeComposites(new StripFixture[] { svm.Model }).SelectMany(a => a.Geometry.ControlPoints))
                {
                    if (computePointSnappedToOtherStrips(strips, p.X + dx, p.Y + dy, out double tmpX, out double tmpY))
                    {
                        newX = tmpX - (p.X + dx);
                        newY = tmpY - (p.Y + dy);
                        return true;
                    }
                }
            }
            newX = dx;
            newY = dy;
            return false;
        }

        /// <summary>
        /// The snap radius is 10 / ZoomLevel stage units, 5 at zoom 2. Strips being moved are
        /// excluded, and the first control point found within range wins, which need not be the
        /// nearest.
        /// </summary>
        public bool computePointSnappedToOtherStrips(IEnumerable<StripViewModel> excludedStrips, double x, double y, out double newX, out double newY)
        {
            double snapDistance = 10.0 / ZoomLevel;

            foreach (StripViewModel svm in Strips.Except(excludedStrips))
            {
                foreach (Point p in ELM.Model.Stage.enumerateAndExplodeComposites(new StripFixture[] { svm.Model }).SelectMany(a => a.Geometry.ControlPoints))
                {
                    if (Constants.distanceBetweenTwoPoints(p.X, p.Y, x, y) < snapDistance)
                    {
                        newX = p.X;
                        newY = p.Y;
                        return true;
                    }
                }
            }

            newX = x;
            newY = y;
            return false;
        }

        public event SelectRequestedHandler? SelectRequested;
        public delegate void SelectRequestedHandler(StripViewModel viewModel, bool scrollIntoView);
        public void selectRequested(StripViewModel viewModel, bool scrollIntoView)
        {
            SelectRequested?.Invoke(viewModel, scrollIntoView);
        }

        public delegate void FixturesCountChangedHandler(StageViewModel viewModel);
        public event FixturesCountChangedHandler? FixturesCountChanged;

        /// <summary>
        /// A universe offset change marks the project modified, and each strip refreshes its
        /// displayed universe numbers on the UI thread.
        /// </summary>
        private void ACNServer_OutputUniverseOffsetChange(ELM.Model.ACN.ACNServer server, int offset)
        {
            UiDispatch.CheckBeginInvokeOnUI(delegate
            {
                HasBeenModified = true;
                foreach (StripViewModel strip in Strips)
                {
                    strip.updateACNUniverseDisplayOffset();
                }
            });
        }

        public View.Stage.StageMonitorWindow? MonitorWindow { get; private set; }

        /// <summary>
        /// At most one monitor window per stage: an open one is focused instead of duplicated, and
        /// Monitor_Closed clears the reference so the next call makes a fresh window.
        /// </summary>
        public void openMonitor()
        {
            if (MonitorWindow != null)
            {
                ViewConstants.makeSureWindowIsFocused(MonitorWindow);
                return;
            }

            MonitorWindow = new View.Stage.StageMonitorWindow(this, MainView.Console.StageMerger);
            MonitorWindow.Closed += Monitor_Closed;
            MonitorWindow.Show();
        }

        private void Monitor_Closed(object? sender, EventArgs a)
        {
            MonitorWindow.Closed -= Monitor_Closed;
            MonitorWindow = null;
        }

        /// <summary>
        /// Writes a PNG at stage size with each mapped LED position set to white. Nothing is
        /// exported for a stage without LEDs, one above 625,000,000 pixels, or when the save dialog
        /// is cancelled; the suggested name follows the project file name, and mapped strips are
        /// iterated over a copy of the list.
        /// </summary>
        public void exportLEDImage()
        {
            string? fn = null;
            try
            {
                if (Model.NbLeds == 0)
                {
                    MainView.EventHandler.onInfo(Localizer.T("ExportLEDImageNoLEDPopupTitle", "Export LED Image"), "");
                    return;
                }

                if (Model.Width * Model.Height > 1000000 * 625)
                {
                    MainView.EventHandler.onInfo(Localizer.T("ExportLEDImageTooBigPopupTitle", "Export LED Image"), Localizer.T("ExportLEDImageTooBigPopupMessage", "The stage is too big to export it as an image"));
                    return;
                }

                fn = ELM.View.ViewConstants.browseForFileSave(Localizer.T("ExportLEDImageTitle", "Export LED Image"), "", "PNG file (*.png)|*.png", MainView.Console.SystemInfo.ProjectPath != "" ? Path.GetFileNameWithoutExtension(MainView.Console.SystemInfo.ProjectPath) + ".png" : "*.png");
                if (fn == null)
                {
                    return;
                }

                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                {
                    foreach (var l in new List<MappedString>(m_stage.MappedStrips))
                    {
                        foreach (IntPoint p in l.Points)
                        {
                            // Points whose X is 65535 are skipped.
                            if (p.X != 65535)
                            {
                                bmp.SetPixel((int)p.X, (int)p.Y, System.Drawing.Color.White);
                            }
                        }
                    }
                    bmp.Save(fn, System.Drawing.Imaging.ImageFormat.Png);
                }

                MainView.EventHandler.onInfo(Localizer.doneTitle("ExportArtnetDoneTitle", "Exported"), "");
            }
            catch (Exception ex)
            {
                MainView.EventHandler.onError(Localizer.errorTitle("ExportArtnetDoneTitle", "Exported"), ex);
            }
        }

        SnappyFiltering.DeferredAction? m_ndiSenderUpdateDeferred;

        /// <summary>
        /// Draws one grid square as a filled, stroked rectangle on a canvas and tiles it with a
        /// VisualBrush in absolute units, so each tile is one square in stage coordinates, shifted
        /// by the grid offset plus half a unit; the stroke is 0.5 / ZoomMultiplier thick.
        /// </summary>
        Brush createGridBrush(double width, double height, int offsetX, int offsetY)
        {
            Brush? backgroundBrush = Application.Current.FindResource("GenericSemiTransparentColorControlsStripper") as Brush;
            Brush? lineColor = Application.Current.FindResource("GenericTextColorWithLowOpacity") as Brush;
            double thickness = 0.5 / ZoomMultiplier;

            Canvas canvas = new Canvas();
            System.Windows.Shapes.Rectangle r = new System.Windows.Shapes.Rectangle();
            r.Width = width;
            r.Height = height;
            r.Fill = backgroundBrush;
            r.Stroke = lineColor;
            r.StrokeThickness = thickness;
            canvas.Children.Add(r);

            VisualBrush result = new VisualBrush(canvas);
            result.Viewport = new Rect(offsetX + 0.5, offsetY + 0.5, width, height);
            result.TileMode = TileMode.Tile;
            result.ViewportUnits = BrushMappingMode.Absolute;
            result.Viewbox = new Rect(0, 0, width, height);
            result.ViewboxUnits = BrushMappingMode.Absolute;
            return result;
        }
    }
}
