/*
 * Presents one stage model to a WPF view. The constructor subscribes to the stage's events and to
 * the console's ACN server, and turns them into property-change notifications. It also builds one
 * StripViewModel per fixture, and adds or removes them on the UI thread as fixtures come and go.
 * refreshIfPreviewMediaVisible and refresh pull frames from the stage's two media zones into
 * pooled bitmaps. Fixture edits run as command objects through a CommandKeeper, which backs undo,
 * redo and HasBeenModified. When the stage raises OnDisposing, every subscription made in the
 * constructor is removed again. Testing-rectangle and color editing, grid snapping, a background
 * image, and copy and paste of strips as clipboard XML sit on the same state.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TalmeZa.Command;
using TalmeZa.Command.Stage;
using TalmeZa.Model;
using TalmeZa.Model.ACN;
using TalmeZa.Model.Media;
using TalmeZa.View;
using TalmeZa.View.Stage.DuplicateStripsDialog;
using TalmeZa.View.Stage.EditStripsDialog;
using TalmeZa.View.Stage.NewStripDialog;
using TalmeZa.ViewModel.Live;
using TalmeZa.ViewModel.Scheduler;
using System.IO;
using TalmeZa.Model.Overlays;
using System.Linq;
using System.Xml;
using System.Collections.Concurrent;
using System.Windows.Threading;
using System.Windows.Input;
using System.Timers;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.IO;
using GalaSoft.MvvmLight.Threading;

namespace TalmeZa.ViewModel.Stage
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// </summary>
    public class StageViewModel : ViewModelBase
    {
		/// <summary>
		/// Filled from the main view in the constructor, and pushed to every strip when the
		/// DisplayArtnetHexadecimal setter changes it.
		/// </summary>
		bool m_displayArtnetHexadecimal = true;
		LiveViewModel m_liveViewModel;

        /// <summary>
        /// The wrapped model. Almost every property reads through it, so its values, not copies
        /// here, are the source of truth.
        /// </summary>
        Model.Stage m_stage;
        IMainView m_mainView;
        /// <summary>
        /// Last visibility reported by refreshIfPreviewMediaVisible. IsPreviewMediaVisible is
        /// raised only when the freshly computed value differs from this one.
        /// </summary>
        bool m_wasPreviewMediaVisible = true;
        /// <summary>
        /// Set through a ref argument by MediaZone.getMediaPixels. When true, Media1ScaleTransformY
        /// returns -1 so the view flips the image vertically.
        /// </summary>
        bool m_isMedia1YInverted = false;
        bool m_isMedia2YInverted = false;
        private WriteableBitmap m_media1Bitmap;
        /// <summary>
        /// Pool of bitmaps that were retired because the frame size changed. Newest entries sit at
        /// index 0, and getOrCreateBitmap keeps at most eight between calls.
        /// </summary>
        List<WriteableBitmap> m_bitmapStack = new List<WriteableBitmap>();

        private WriteableBitmap m_media2Bitmap;
        /// <summary>
        /// Passed by ref to the zone on every refresh and kept between calls. Only the zone reads
        /// and updates it.
        /// </summary>
        long m_media1FrameCounter;
        long m_media2FrameCounter;
        /// <summary>
        /// Cached so the NbUnmappedLeds setter notifies only on a real change.
        /// </summary>
        int m_nbUnmappedLeds = 0;
        /// <summary>
        /// Built in the constructor from the stage's scheduler and exposed as StagePlaylists.
        /// </summary>
        StagePlaylistsViewModel m_stagePlaylists;
        /// <summary>
        /// Field initializers, including m_commandKeeper, run before this body, so subscribing to
        /// the keeper at the end is valid. Every subscription made here must have a matching
        /// removal in stage_OnDisposing.
        /// </summary>
        public StageViewModel(Model.Stage stage, IMainView mainView)
        {
            m_stage = stage;
            m_mainView = mainView;
            // Written to the field directly, bypassing the setter. Strips is still empty here, so
            // there is nothing to propagate.
            m_displayArtnetHexadecimal = mainView.DisplayArtnetHexadecimal;

            stage.NameChanged += stage_NameChanged;
            stage.FixtureAdded += stage_FixtureAdded;
            stage.FixtureDeleted += stage_FixtureDeleted;
            stage.OpacityChanged += stage_OpacityChanged;
            stage.ColorFilterChanged += stage_ColorFilterChanged;
            stage.IsActiveChanged += stage_IsActiveChanged;
            stage.IsRemotelyControlledChanged += stage_IsRemotelyControlledChanged;
            stage.IsSchedulerControlledChanged += stage_IsSchedulerControlledChanged;
            stage.MixEffectChanged += stage_MixEffectChanged;
            stage.OnDisposing += stage_OnDisposing;
            mainView.Console.OutputManager.ACNServer.OutputUniverseOffsetChange += ACNServer_OutputUniverseOffsetChange;
            m_stagePlaylists = new StagePlaylistsViewModel(stage.Scheduler, mainView);

            // fixtures
            foreach (var fixture in new List<StripFixture>(stage.Fixtures))
            {
                // Uses the live FixtureAdded handler so existing fixtures get the same wiring as
                // new ones. The loop runs over a copied list, so changes to stage.Fixtures cannot
                // break the enumeration. On the UI thread each strip is added at once; elsewhere
                // it is queued.
                stage_FixtureAdded(fixture);
            }

            // source change
            if (stage.DefaultMediaId != -1)
            {
                // -1 means no default media. The DefaultMediaId setter moves this subscription
                // when the id changes.
                stage.MediaManager.getSlot(stage.DefaultMediaId).SourceChange += StageViewModel_SourceChange;
            }

            // default bitmaps
            m_media1Bitmap = new WriteableBitmap(1, 1, 96, 96, PixelFormats.Bgr24, null);
            // 1x1 placeholders give the image bindings something non-null before the first
            // refresh. The first real frame has a different size, so getOrCreateBitmap retires
            // these into the pool.
            m_media2Bitmap = new WriteableBitmap(1, 1, 96, 96, PixelFormats.Bgr24, null);

            // Created after the bitmaps and playlists. It is cleaned up first when the stage
            // disposes.
            m_liveViewModel = new LiveViewModel(this, mainView.Console.MediaManager, mainView);

            // undo redo
            m_commandKeeper.CanRedoChange += m_commandKeeper_CanRedoChange;
            // Forward the keeper's undo and redo availability to CanUndo and CanRedo
            // notifications.
            m_commandKeeper.CanUndoChange += m_commandKeeper_CanUndoChange;
        }

		/// <summary>
		/// Stage events are forwarded as notifications without dispatching, so they reach bindings
		/// on whatever thread the stage raises them.
		/// </summary>
		void stage_MixEffectChanged(Model.Stage stage)
		{
			RaisePropertyChanged("MixEffect");
		}

		/// <summary>
		/// Teardown runs on the UI thread through CheckBeginInvokeOnUI. It mirrors the
		/// constructor's subscriptions one for one. A subscription added there but not removed here
		/// would keep this view model reachable from the stage and let handlers run after Cleanup.
		/// </summary>
		void stage_OnDisposing(Model.Stage stage)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    m_liveViewModel.Cleanup();

                    stage.NameChanged -= stage_NameChanged;
                    stage.FixtureAdded -= stage_FixtureAdded;
                    stage.FixtureDeleted -= stage_FixtureDeleted;
                    stage.OpacityChanged -= stage_OpacityChanged;
                    stage.ColorFilterChanged -= stage_ColorFilterChanged;
                    stage.IsActiveChanged -= stage_IsActiveChanged;
                    stage.IsRemotelyControlledChanged -= stage_IsRemotelyControlledChanged;
                    stage.IsSchedulerControlledChanged -= stage_IsSchedulerControlledChanged;
					stage.MixEffectChanged -= stage_MixEffectChanged;
					stage.OnDisposing -= stage_OnDisposing;

                    // The default-media subscription exists only when an id is set, so the removal
                    // uses the same -1 test as the constructor.
                    if (stage.DefaultMediaId != -1)
                    {
                        stage.MediaManager.getSlot(m_stage.DefaultMediaId).SourceChange -= StageViewModel_SourceChange;
                    }

                    m_mainView.Console.OutputManager.ACNServer.OutputUniverseOffsetChange -= ACNServer_OutputUniverseOffsetChange;

                    // force refresh
                    m_media1Bitmap = null;
                    m_media2Bitmap = null;
                    RaisePropertyChanged("Media1Bitmap");
                    RaisePropertyChanged("Media2Bitmap");

                    this.Cleanup();
                });
        }

        public IMainView MainView { get { return m_mainView; } }

		public LiveViewModel LiveViewModel { get { return m_liveViewModel; } }

		/// <summary>
		/// Raises no change notification of its own. An unchanged value returns early; otherwise
		/// the new value is copied onto every current strip.
		/// </summary>
		public bool DisplayArtnetHexadecimal {
			get { return m_displayArtnetHexadecimal; }
			set {
				if (m_displayArtnetHexadecimal == value)
					return;
				m_displayArtnetHexadecimal = value;
				foreach (var strip in Strips)
					strip.DisplayArtnetHexadecimal = m_displayArtnetHexadecimal;
			}
		}

		#region Bitmap
		/// <summary>
		/// Both properties read through to the model on every access. The setter writes to the
		/// model, and notification arrives through stage_MixEffectChanged.
		/// </summary>
		public List<MediaCrossfader.TransitionEffect> MixEffects { get { return Model.MixEffects; } }
		public MediaCrossfader.TransitionEffect MixEffect { get { return Model.MixEffect; } set { Model.MixEffect = value; } }
		public WriteableBitmap Media1Bitmap { get { return m_media1Bitmap; } }
        public WriteableBitmap Media2Bitmap { get { return m_media2Bitmap; } }
        
        /// <summary>
        /// A factor of -1 mirrors the image vertically. It flips whenever the zone reports inverted
        /// rows.
        /// </summary>
        public double Media1ScaleTransformY { get { return m_isMedia1YInverted ? -1 : 1; } }
        public double Media2ScaleTransformY { get { return m_isMedia2YInverted ? -1 : 1; } }

        /// <summary>
        /// Computes IsPreviewMediaVisible once per call. It notifies only on a visibility
        /// transition, and pulls new frames only while the preview is visible. In testing mode it
        /// re-raises the color or rectangle properties, but only for the testing modes that are not
        /// off, so bindings re-read the model's current values. The unmapped-LED count is copied
        /// last; its setter suppresses duplicates.
        /// </summary>
        public void refreshIfPreviewMediaVisible()
        {
            bool isPreviewMediaVisible = IsPreviewMediaVisible;
            if (isPreviewMediaVisible != m_wasPreviewMediaVisible)
            {
                m_wasPreviewMediaVisible = isPreviewMediaVisible;
                RaisePropertyChanged("IsPreviewMediaVisible");
            }

            if (isPreviewMediaVisible)
            {
                refresh();
            }

            if (IsInTestingMode)
            {
                if (m_stage.TestingColorMode != TalmeZa.Model.Stage.ETestingColorMode.off)
                {
                    RaisePropertyChanged("TestingRectBrush");
                    RaisePropertyChanged("TestingColorRed");
                    RaisePropertyChanged("TestingColorGreen");
                    RaisePropertyChanged("TestingColorBlue");
                }

                if (m_stage.TestingRectMode != TalmeZa.Model.Stage.ETestingRectMode.off)
                {
                    RaisePropertyChanged("TestingRectX");
                    RaisePropertyChanged("TestingRectY");
                    RaisePropertyChanged("TestingRectWidth");
                    RaisePropertyChanged("TestingRectHeight");
                }
            }

            NbUnmappedLeds = m_stage.NbUnmappedLeds;
        }

        /// <summary>
        /// A stage at zero or negative opacity shows nothing, so no frames are pulled. A zone that
        /// isZoneOff reports as off gets opacity 0, whatever its own setting.
        /// </summary>
        public void refresh()
        {
            // no need if not visible
            if (m_stage.Opacity <= 0)
                return;

            double opacity1 = isZoneOff(m_stage.MediaZone1) ? 0 : m_stage.MediaZone1.Opacity;
            double opacity2 = isZoneOff(m_stage.MediaZone2) ? 0 : m_stage.MediaZone2.Opacity;

            // If any zone that would be shown still waits for its first image, the whole refresh
            // is skipped. Neither bitmap nor opacity then changes until every visible zone has a
            // frame. For example, zone 1 ready and zone 2 waiting at opacity 0.5 means nothing
            // updates; zone 2 waiting at opacity 0 does not block.
            if ((m_stage.MediaZone1.WaitingForFirstImage && opacity1 > 0) || (m_stage.MediaZone2.WaitingForFirstImage && opacity2 > 0))
                return;

            // Opacity goes in by ref, so the zone can adjust it. The result then lands in
            // Media1Opacity and Media2Opacity, whose setters raise only on change.
            refreshMediaZone(m_stage.MediaZone1, ref m_media1Bitmap, ref m_isMedia1YInverted, ref m_media1FrameCounter, ref opacity1, "Media1");
            refreshMediaZone(m_stage.MediaZone2, ref m_media2Bitmap, ref m_isMedia2YInverted, ref m_media2FrameCounter, ref opacity2, "Media2");
            Media1Opacity = opacity1;
            Media2Opacity = opacity2;
        }

        /// <summary>
        /// A zone counts as off when its opacity is below 0.0001, so 0.00005 is off. It is also off
        /// when it has no slot, the slot has no source, the source has no status, or the status
        /// reports errors. The null-conditional chain turns a missing slot or source into a null
        /// status.
        /// </summary>
        bool isZoneOff(MediaZone zone)
        {
            MediaSlot slot = zone.Media;
            var status = slot?.Source?.Status;
            return zone.Opacity < 0.0001 ||
                slot == null ||
                slot.Source == null ||
                status == null ||
                status.HasErrors;
        }

        /// <summary>
        /// The zone asks the callback for a bitmap of the frame's width and height, then fills it
        /// and updates the ref inversion, counter and opacity. Ref parameters cannot be captured by
        /// a lambda in C#, so the callback works on the local copies oldBitmap and newBitmap. The
        /// field is replaced only afterwards.
        /// </summary>
        void refreshMediaZone(MediaZone zone, ref WriteableBitmap bitmap, ref bool isInverted, ref long frameCounter, ref double opacity, string mediaPrefix)
        {
            // copy
            var oldIsMediaInverted = isInverted;

            var oldBitmap = bitmap;
            var newBitmap = bitmap;
            zone.getMediaPixels((w, h) =>
            {
                newBitmap = getOrCreateBitmap(w, h, oldBitmap);
                return newBitmap;
            }, ref isInverted, ref frameCounter, ref opacity);

            // raise updates if bitmap changed
            if (oldBitmap != newBitmap)
            {
                bitmap = newBitmap;
                RaisePropertyChanged(mediaPrefix + "Bitmap");
            }
            // The prefix builds names such as "Media1ScaleTransformY", so it must match the
            // property names exactly.
            if (oldIsMediaInverted != isInverted)
                RaisePropertyChanged(mediaPrefix + "ScaleTransformY");
        }

        /// <summary>
        /// Width and Height here are in device-independent units. At the 96 DPI used for every
        /// bitmap this method creates, they equal the pixel size. A size match reuses the old
        /// bitmap. Otherwise the old one goes to the front of the pool, and the pool is searched
        /// front first, so the most recently retired match wins. A hit is taken out of the pool and
        /// returned.
        /// </summary>
        WriteableBitmap getOrCreateBitmap(int width, int height, WriteableBitmap oldBitmap)
        {
            // reuse if identical
            if (oldBitmap != null && oldBitmap.Width == width && oldBitmap.Height == height)
                return oldBitmap;

            // recycle old bitmap
            if (oldBitmap != null)
                m_bitmapStack.Insert(0, oldBitmap);

            // find matching bitmap in  cache
            var result = m_bitmapStack.FirstOrDefault(b => b.Width == width && b.Height == height);
            if (result != null)
            {
                m_bitmapStack.Remove(result);
                return result;
            }

            // create bitmap
            if (m_bitmapStack.Count > 8)
                m_bitmapStack.RemoveAt(m_bitmapStack.Count - 1);
            return new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr24, null);
        }
        #endregion

        #region Strip
        /// <summary>
        /// Renaming marks the stage modified. The notification comes back through
        /// stage_NameChanged.
        /// </summary>
        public string Name { get { return m_stage.Name; } set { m_stage.Name = value; HasBeenModified = true; } }
        public int Width { get { return m_stage.Width; } }
        public int Height { get { return m_stage.Height; } }

        /// <summary>
        /// AreUnmappedLeds is derived from this count, so both names are raised together.
        /// </summary>
        public int NbUnmappedLeds 
        { 
            get { return m_nbUnmappedLeds; }
            set {
                if (m_nbUnmappedLeds == value)
                    return;
                m_nbUnmappedLeds = value;
                RaisePropertyChanged("NbUnmappedLeds");
                RaisePropertyChanged("AreUnmappedLeds");
            }
        }

        public bool AreUnmappedLeds { get { return NbUnmappedLeds > 0; } }

		public StagePlaylistsViewModel StagePlaylists { get { return m_stagePlaylists; } }

		#endregion

		#region Creation / Duplication / Deletion / resize
		/// <summary>
		/// These three requests only raise events carrying this view model. Whoever subscribes
		/// performs the duplication, deletion or resize. With no subscriber, the call does nothing.
		/// </summary>
		public delegate void AskForDuplicateHandler(StageViewModel stage);
        public event AskForDuplicateHandler AskForDuplicate;
        public void askForDuplicate() {if (AskForDuplicate != null) AskForDuplicate(this); }

        public delegate void AskForDeleteHandler(StageViewModel stage);
        public event AskForDeleteHandler AskForDelete;
        public void askForDelete() { if (AskForDelete != null) AskForDelete(this); }

        public delegate void AskForResizeHandler(StageViewModel stage);
        public event AskForResizeHandler AskForResize;
        public void askForResize() { if (AskForResize != null) AskForResize(this); }

        /// <summary>
        /// A plain flag. Its setter raises on every assignment, even an equal one.
        /// </summary>
        bool m_transformActAsGroup = true;
        public bool TransformActAsGroup
        {
            get { return m_transformActAsGroup; }
            set { m_transformActAsGroup = value; RaisePropertyChanged("TransformActAsGroup"); }
        }
        #endregion

        #region Default Media
        /// <summary>
        /// -1 is the stage's marker for no default media.
        /// </summary>
        public bool IsDefaultMediaSelected { get { return DefaultMediaId != -1; } }
        public BitmapSource DefaultMediaThumbnail
        {
            get
            {
                // Returns null when no default is set or its slot has no source. It is raised
                // again by StageViewModel_SourceChange when that slot's source changes.
                return (DefaultMediaId != -1 && m_stage.MediaManager.getSlot(DefaultMediaId).Source != null)
                    ? m_stage.MediaManager.getSlot(DefaultMediaId).Source.Thumbnail
                    : null;
            }
        }
        public string DefaultMediaIdStr
        {
            get
            {
                // Shown one-based with at least two digits: id 0 gives "01", id 11 gives "12".
                // With nothing selected, the text is empty.
                return IsDefaultMediaSelected 
                    ? String.Format("{0:00}", DefaultMediaId + 1) 
                    : "";
            }
        }

        public int DefaultMediaId
        {
            get { return m_stage.DefaultMediaId; }
            // The old slot must be unsubscribed before the id is overwritten. Otherwise the
            // handler would stay attached to the old slot. Setting the same id removes and re-adds
            // the handler, which nets out, and still marks the stage modified.
            set
            {
                if (m_stage.DefaultMediaId != -1)
                {
                    m_stage.MediaManager.getSlot(m_stage.DefaultMediaId).SourceChange -= StageViewModel_SourceChange;
                }
                m_stage.DefaultMediaId = value;
                if (m_stage.DefaultMediaId != -1)
                {
                    m_stage.MediaManager.getSlot(m_stage.DefaultMediaId).SourceChange += StageViewModel_SourceChange;
                }
                HasBeenModified = true;
                RaisePropertyChanged("IsDefaultMediaSelected");
                RaisePropertyChanged("DefaultMediaIdStr");
                RaisePropertyChanged("DefaultMediaThumbnail");
            }
        }
        #endregion

        #region Testing
        public bool IsInTestingMode
        {
            get { return m_stage.IsInTestingMode; }
            set
            {
                // MediaOpacity, ComputedPreviewMediaOpacity, IsPreviewMediaVisible,
                // IsRemotelyControlled and IsSchedulerControlled all depend on testing mode, so
                // each is raised along with IsInTestingMode.
                m_stage.IsInTestingMode = value;
                RaisePropertyChanged("IsInTestingMode");
                RaisePropertyChanged("MediaOpacity");
                RaisePropertyChanged("ComputedPreviewMediaOpacity");
                RaisePropertyChanged("IsPreviewMediaVisible");
                RaisePropertyChanged("IsRemotelyControlled");
                RaisePropertyChanged("IsSchedulerControlled");
            }
        }

        /// <summary>
        /// A pass-through with no notification.
        /// </summary>
        public bool TestingOnlySelectedStrips
        {
            get { return m_stage.TestingOnlySelectedStrips; }
            set { m_stage.TestingOnlySelectedStrips = value; }
        }
        #endregion

        #region TestRect
        /// <summary>
        /// Rect is a struct. Each setter therefore builds a new Rect from the current values with
        /// one field replaced, and stores it back. The getters truncate the model's doubles to int.
        /// </summary>
        public int TestingRectX
        {
            get { return (int)m_stage.TestingRect.X; }
            set
            {
                // X and Y are not clamped here. Only the width and height setters pull the origin
                // back inside the stage.
                m_stage.TestingRect = new Rect(value, m_stage.TestingRect.Y, m_stage.TestingRect.Width, m_stage.TestingRect.Height);
                RaisePropertyChanged("TestingRectX");
            }
        }
        public int TestingRectY
        {
            get { return (int)m_stage.TestingRect.Y; }
            set
            {
                m_stage.TestingRect = new Rect(m_stage.TestingRect.X, value, m_stage.TestingRect.Width, m_stage.TestingRect.Height);
                RaisePropertyChanged("TestingRectY");
            }
        }
        /// <summary>
        /// The width is restrained to 1..Width. If the rectangle then runs past the right edge, X
        /// moves left to fit. Example: on a stage 100 wide with X 80, setting width 50 moves X to
        /// 50. Since the width is at most Width, the new X is never negative.
        /// </summary>
        public int TestingRectWidth
        {
            get { return (int)m_stage.TestingRect.Width; }
            set
            {
                value = (int)TalmeZa.Model.Constants.restrainValue(value, 1, Width);
                m_stage.TestingRect = new Rect(m_stage.TestingRect.X, m_stage.TestingRect.Y, value, m_stage.TestingRect.Height);
                RaisePropertyChanged("TestingRectWidth");
                RaisePropertyChanged("IsTestingRectDraggable");

                if (TestingRectX + TestingRectWidth > Width)
                    TestingRectX = Width - TestingRectWidth;
            }
        }
        /// <summary>
        /// Same rules as the width setter, applied vertically against Height.
        /// </summary>
        public int TestingRectHeight
        {
            get { return (int)m_stage.TestingRect.Height; }
            set
            {
                value = (int)TalmeZa.Model.Constants.restrainValue(value, 1, Height);
                m_stage.TestingRect = new Rect(m_stage.TestingRect.X, m_stage.TestingRect.Y, m_stage.TestingRect.Width, value);
                RaisePropertyChanged("TestingRectHeight");
                RaisePropertyChanged("IsTestingRectDraggable");

                if (TestingRectY + TestingRectHeight > Height)
                    TestingRectY = Height - TestingRectHeight;
            }
        }
        #endregion

        #region TestColor
        /// <summary>
        /// System.Drawing.Color.FromArgb with three channels rebuilds the color at full alpha,
        /// keeping the two untouched channels. TestingRectBrush is raised too, because it is
        /// derived from the same color.
        /// </summary>
        public byte TestingColorRed
        {
            get { return m_stage.TestingColor.R; }
            set
            {
                m_stage.TestingColor = System.Drawing.Color.FromArgb(value, m_stage.TestingColor.G, m_stage.TestingColor.B);
                RaisePropertyChanged("TestingRectBrush");
                RaisePropertyChanged("TestingColorRed");
            }
        }
        public byte TestingColorGreen
        {
            get { return m_stage.TestingColor.G; }
            set
            {
                m_stage.TestingColor = System.Drawing.Color.FromArgb(m_stage.TestingColor.R, value, m_stage.TestingColor.B);
                RaisePropertyChanged("TestingRectBrush");
                RaisePropertyChanged("TestingColorGreen");
            }
        }
        public byte TestingColorBlue
        {
            get { return m_stage.TestingColor.B; }
            set
            {
                m_stage.TestingColor = System.Drawing.Color.FromArgb(m_stage.TestingColor.R, m_stage.TestingColor.G, value);
                RaisePropertyChanged("TestingRectBrush");
                RaisePropertyChanged("TestingColorBlue");
            }
        }
        /// <summary>
        /// A new brush is built on every read. Freeze makes it immutable, so WPF can share it
        /// across threads. Alpha is always full because of FromRgb.
        /// </summary>
        public SolidColorBrush TestingRectBrush 
        { 
            get 
            {
                var result = new SolidColorBrush(Color.FromRgb(m_stage.TestingColor.R, m_stage.TestingColor.G, m_stage.TestingColor.B));
                result.Freeze();
                return result;
            } 
        }
        #endregion
        /// <summary>
        /// The rectangle can be dragged only while it is smaller than the stage in at least one
        /// direction. The width and height setters raise this property.
        /// </summary>
        public bool IsTestingRectDraggable { get { return TestingRectWidth < Width || TestingRectHeight < Height; } }

        #region Selection
        bool m_isInSelectionMode = false;
        public bool IsInSelectionMode
        {
            get { return m_isInSelectionMode; }
            set
            {
                if (m_isInSelectionMode == value)
                    return;
                m_isInSelectionMode = value;
                RaisePropertyChanged("IsInSelectionMode");
            }
        }

        /// <summary>
        /// The setter stores and notifies without comparing, so every assignment raises.
        /// </summary>
        Rect m_selectionRect;
        public Rect SelectionRect
        {
            get { return m_selectionRect;  }
            set
            {
                m_selectionRect = value;
                RaisePropertyChanged("SelectionRect");
            }
        }

        /// <summary>
        /// The inverse of the zoom: at zoom 4 the thickness is 0.25 stage units.
        /// </summary>
        public double SelectionRectThickness { get { return 1 / m_zoomLevel; } }
        /// <summary>
        /// Both branches give 20 at zoom 1, so the size is continuous. At zoom 2: 10 + 3 - 1.5 =
        /// 11.5. At zoom 4: 5 + 6 - 1.5 = 9.5. At zoom 0.5: 20 / 0.5 = 40.
        /// </summary>
        public double ManipulationWidgetSize { get { return m_zoomLevel >= 1 ? 20 / m_zoomLevel + 1.5*m_zoomLevel - 1.5 : 20 / m_zoomLevel; } }
        #endregion

        #region Zoom
        double m_zoomLevel = 1.0;
        public double ZoomLevel { get { return m_zoomLevel; } }
        /// <summary>
        /// No range check on the zoom. IsPreviewMediaVisible is raised because its size limit
        /// multiplies by the zoom.
        /// </summary>
        public void setZoomLevel(double zoom)
        {
            m_zoomLevel = zoom;
            RaisePropertyChanged("IsPreviewMediaVisible");
            RaisePropertyChanged("SelectionRectThickness");
            RaisePropertyChanged("ManipulationWidgetSize");
        }
        #endregion

        /// <summary>
        /// Only the slot whose id matches the current default triggers a thumbnail update.
        /// </summary>
        void StageViewModel_SourceChange(MediaSlot slot, MediaSlot.ESourceChangeReason reason)
        {
            if (slot.Id == m_stage.DefaultMediaId)
                RaisePropertyChanged("DefaultMediaThumbnail");
        }

        #region Background
        /// <summary>
        /// A null or empty path both mean no background.
        /// </summary>
        public bool IsBackgroundVisible { get { return BackgroundPath != null && BackgroundPath != ""; } }
        public string BackgroundPath
        {
            get { return m_stage.BackgroundPath; }
            set 
            {
                // An unchanged path returns early, so the stage is not marked modified.
                if (BackgroundPath == value)
                    return;
                m_stage.BackgroundPath = value;
				HasBeenModified = true;
                RaisePropertyChanged("IsBackgroundVisible");
                RaisePropertyChanged("BackgroundPath");
                RaisePropertyChanged("BackgroundBitmap");
            }
        }
        /// <summary>
        /// Opens and decodes the file on every read. DecodePixelWidth is set to the stage width
        /// with no height, so WPF keeps the image's aspect ratio. CacheOption.OnLoad reads the
        /// whole image during EndInit, which lets the stream close when the using block ends. Any
        /// failure, such as a missing file or bad data, gives null.
        /// </summary>
        public BitmapSource BackgroundBitmap
        {
            get
            {
                string path = BackgroundPath;
                if (path != null && path != "")
                {
                    try
                    {
                        using (var fileReader = new FileStream(path, FileMode.Open, FileAccess.Read))
                        {

                            BitmapImage bitmapImage = new BitmapImage();

                            bitmapImage.BeginInit();
                            bitmapImage.StreamSource = fileReader;
                            bitmapImage.DecodePixelWidth = m_stage.Width;
                            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                            bitmapImage.EndInit();
                            bitmapImage.Freeze();
                            return bitmapImage;
                        }
                    }
                    catch {
                        return null;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// A view-only setting. Changing it does not mark the stage modified.
        /// </summary>
        double m_backgroundOpacity = 0.4;
        public double BackgroundOpacity
        {
            get { return m_backgroundOpacity; }
            set { m_backgroundOpacity = value; RaisePropertyChanged("BackgroundOpacity"); }
        }
        #endregion

        #region Remote Control
        public bool IsActive { get { return m_stage.IsActive; } }
        /// <summary>
        /// Testing mode hides the remote and scheduler indicators, which is why the IsInTestingMode
        /// setter raises both.
        /// </summary>
        public bool IsRemotelyControlled { get { return m_stage.IsRemotelyControlled && !m_stage.IsInTestingMode; } }
        public bool IsSchedulerControlled { get { return m_stage.IsSchedulerControlled && !m_stage.IsInTestingMode; } }
        #endregion

        #region Media Opacity
        /// <summary>
        /// In testing mode the media layer is shown at opacity 0, whatever the stage's opacity.
        /// </summary>
        public double MediaOpacity { get { return IsInTestingMode ? 0 : m_stage.Opacity; } }
        double m_previewMediaOpacity = 0.3;
        public double PreviewMediaOpacity
        {
            get { return m_previewMediaOpacity; }
            set {
                m_previewMediaOpacity = value;
                RaisePropertyChanged("ComputedPreviewMediaOpacity");
                RaisePropertyChanged("IsPreviewMediaVisible");
            }
        }
        public double ComputedPreviewMediaOpacity { get { return IsInTestingMode ? 0 : m_previewMediaOpacity; } }
        /// <summary>
        /// Visible only when all of these hold: the preview opacity is above zero outside testing
        /// mode; the stage has positive opacity, at least one zone on and is active; and the larger
        /// stage side times the zoom stays at or below 10000. Example: a stage 2000 wide at zoom 6
        /// gives 12000, so the preview is hidden.
        /// </summary>
        public bool IsPreviewMediaVisible
        {
            get 
            {
                bool hasSignals = m_stage.Opacity > 0 && 
                    (!isZoneOff(m_stage.MediaZone1) || !isZoneOff(m_stage.MediaZone2)) &&
                    IsActive;
                bool tooEnlarged = Math.Max(Width, Height) *ZoomLevel > 10000;
                return ComputedPreviewMediaOpacity > 0 && !tooEnlarged && hasSignals;
            }
        }

        /// <summary>
        /// Written only by refresh, through the private setter.
        /// </summary>
        double m_media1Opacity = 0;
        public double Media1Opacity
        {
            get { return m_media1Opacity; }
            private set
            {
                if (m_media1Opacity == value)
                    return;
                m_media1Opacity = value;
                RaisePropertyChanged("Media1Opacity");
            }
        }

        double m_media2Opacity = 0;
        public double Media2Opacity
        {
            get { return m_media2Opacity; }
            private set
            {
                if (m_media2Opacity == value)
                    return;
                m_media2Opacity = value;
                RaisePropertyChanged("Media2Opacity");
            }
        }

        /// <summary>
        /// A new array on every read. The order listed here is the order the modes are offered in.
        /// </summary>
        static public Model.StageMerger.EMergeMode[] MergeModes
        {
            get
            {
                return new TalmeZa.Model.StageMerger.EMergeMode[]
                {
                    TalmeZa.Model.StageMerger.EMergeMode.overwrite,
                    TalmeZa.Model.StageMerger.EMergeMode.multiply,
                    TalmeZa.Model.StageMerger.EMergeMode.screen,
                    TalmeZa.Model.StageMerger.EMergeMode.overlay,
                    TalmeZa.Model.StageMerger.EMergeMode.darken,
                    TalmeZa.Model.StageMerger.EMergeMode.lighten,
                    TalmeZa.Model.StageMerger.EMergeMode.difference,
                    TalmeZa.Model.StageMerger.EMergeMode.@add,
                    TalmeZa.Model.StageMerger.EMergeMode.subtract,
                    TalmeZa.Model.StageMerger.EMergeMode.blackkey,
                    TalmeZa.Model.StageMerger.EMergeMode.intensity
                };
            }
        }
        public Model.StageMerger.EMergeMode MergeMode
        {
            get { return m_stage.MergeMode; }
            // Marks the stage modified but raises no notification for MergeMode.
            set
            {
                m_stage.MergeMode = value;
				HasBeenModified = true;
			}
        }
        #endregion

        #region Strips
        /// <summary>
        /// Changed only inside the UI-dispatched fixture handlers, which also keep the four strip
        /// event subscriptions in step.
        /// </summary>
        ObservableCollection<StripViewModel> _strips = new ObservableCollection<StripViewModel>();
        public ObservableCollection<StripViewModel> Strips
        {
            get { return _strips; }
        }
        public Model.Stage Model { get { return m_stage; } }

        #region Actions
        /// <summary>
        /// Strips is not updated by this method; strip view models appear through the stage's
        /// FixtureAdded event. The fixtures are read from the command after executeCommand. If the
        /// command threw, the error has already been reported and the result is whatever the
        /// command holds.
        /// </summary>
        public List<StripFixture> addFixtures(NewStripDialog.ViewModel newConfig, System.Windows.Rect viewRect)
        {
            var command = new AddFixturesCommand(m_stage, newConfig, viewRect);
            executeCommand(command);
            return command.Fixtures;
        }

        public List<StripFixture> duplicateFixtures(DuplicateStripsDialog.ViewModel newConfig, List<StripFixture> sourceFixtures)
        {
            var command = new DuplicateFixturesCommand(m_stage, newConfig, sourceFixtures);
            executeCommand(command);
            return command.Fixtures;
        }

        public void editFixtures(EditStripsDialog.ViewModel newConfig, List<StripFixture> fixtures, bool dmxBreakAfterEachStripUpdated)
        {
            var command = new EditFixturesCommand(m_stage, newConfig, fixtures, dmxBreakAfterEachStripUpdated);
            executeCommand(command);
        }

        /// <summary>
        /// All stages are edited by one command, run once through this view model's executeCommand.
        /// </summary>
        public void editFixturesAndApplyToOtherStages(EditStripsDialog.ViewModel newConfig, List<StripFixture> fixtures, bool dmxBreakAfterEachStripUpdated, IEnumerable<StageViewModel> otherStages)
        {
            var command = new EditFixturesAcrossStagesCommand(m_stage, otherStages, newConfig, fixtures, dmxBreakAfterEachStripUpdated);
            executeCommand(command);
        }

        public void deleteFixtures(List<StripFixture> fixtures)
        {
            executeCommand(new DeleteFixturesCommand(m_stage, fixtures));
        }

        /// <summary>
        /// Fewer than two fixtures returns null without any message. Fixtures with mixed
        /// DMXUniverseType values, such as one ArtNet and one sACN, show an info message and return
        /// null. Only a uniform set reaches GroupFixturesCommand.
        /// </summary>
        public StripFixture groupFixtures(List<StripFixture> fixtures)
        {
            if (fixtures.Count < 2)
                return null;
            if (fixtures.Select(f => f.DMXUniverseType).Distinct().Count() > 1)
            {
                m_mainView.EventHandler.onInfo("Multiple DMX Protocols", "To create a bundle, all strips must be patched to use the same DMX protocol (ArtNet or sAcn).");
                return null;
            }
            var command = new GroupFixturesCommand(m_stage,fixtures);
            executeCommand(command);
            return command.Composite;
        }

        public List<StripFixture> ungroupFixtures(List<StripFixtureComposite> fixtures)
        {
            var command = new UnGroupFixturesCommand(m_stage,fixtures);
            executeCommand(command);
            return command.Fixtures;
        }

        /// <summary>
        /// Raised by both fixture handlers after they change Strips.
        /// </summary>
        public bool IsInstructionVisible {  get { return Strips.Count == 0;  } }

        /// <summary>
        /// Linear search by reference. Returns null when no strip wraps the fixture.
        /// </summary>
        public StripViewModel findViewModel(StripFixture fixture)
        {
            return Strips.FirstOrDefault(s => s.Fixture == fixture); 
        }


        /// <summary>
        /// Writes a root element carrying the combined bounds of all geometries, then one child per
        /// fixture. The result is put on the clipboard as a string under CLIPBOARD_STRIPS. Errors
        /// are reported through the main view's event handler, not thrown.
        /// </summary>
        public void copy(List<StripFixture> fixtures)
        {
            try
            {
                var doc = new XmlDocument();
                var root = doc.createChild("root");
                var bounds = StripGeometry.computeBounds(fixtures.Select(s=>s.Geometry));
                root.setAttribute("x", bounds.X);
                root.setAttribute("y", bounds.Y);
                root.setAttribute("width", bounds.Width);
                root.setAttribute("height", bounds.Height);

                foreach (var fixture in fixtures)
                {
                    fixture.save(root.createChild("fixture"), true);
                }

                Clipboard.SetData(CLIPBOARD_STRIPS, doc.OuterXml);
                m_mainView.EventHandler.onInfo(String.Format("{0} {1} copied", fixtures.Count, ViewConstants.pluralize("strip", fixtures.Count)), "");
            }
            catch (Exception e)
            {
                m_mainView.EventHandler.onError("Error copying strips", e);
            }
        }

        /// <summary>
        /// The custom clipboard format key. copy and paste must use the same value for data to
        /// round-trip.
        /// </summary>
        public const string CLIPBOARD_STRIPS = "torririo-led-strips";

        /// <summary>
        /// Returns an empty list when the clipboard holds nothing in this format. Each child of
        /// root becomes a fixture, and all of them are added with one command. The bounds
        /// attributes written by copy are not read here. If parsing throws, the error is reported
        /// and the fixtures parsed before the failure are returned without having been added.
        /// </summary>
        public List<StripFixture> paste()
        {
            var result = new List<StripFixture>();
            try
            {
                if (!Clipboard.ContainsData(CLIPBOARD_STRIPS))
                    return result;

                var receivedData = Clipboard.GetData(CLIPBOARD_STRIPS) as string;
                var doc = new XmlDocument();
                doc.LoadXml(receivedData);
                var root = doc.getMandatoryChild("root");

                foreach (XmlNode node in root.ChildNodes)
                {
                    var fixture = StripFixture.create(node, 1, 1);
                    result.Add(fixture);
                }
                executeCommand(new AddFixturesRawCommand(m_stage, result));

                m_mainView.EventHandler.onInfo(String.Format("{0} {1} pasted", result.Count, ViewConstants.pluralize("strip", result.Count)), "");
            }
            catch (Exception e)
            {
                m_mainView.EventHandler.onError("Error pasting strips", e);
            }
            return result;
        }
        #endregion
        #endregion

        #region UndoRedo
        /// <summary>
        /// The single source of HasBeenModified, CanUndo and CanRedo for this stage.
        /// </summary>
        CommandKeeper m_commandKeeper = new CommandKeeper();
        public bool HasBeenModified 
        {
            get { return m_commandKeeper.IsModified; }
            set { m_commandKeeper.IsModified = value; }
        }

        /// <summary>
        /// The command argument is null when the event follows an undo or a redo.
        /// </summary>
        public delegate void CommandExecutedHandler(StageViewModel viewModel, Command.Command command);
        public event CommandExecutedHandler CommandExecuted;
        void fireCommandExecuted(Command.Command command) {if (CommandExecuted != null) CommandExecuted(this, command);}

        /// <summary>
        /// CommandExecuted fires only when the keeper does not throw. A failure is reported using
        /// the command's name.
        /// </summary>
        public void executeCommand(Command.Command command)
        {
            try
            {
                m_commandKeeper.execute(command);
                fireCommandExecuted(command);
            }
            catch (Exception e)
            {
                m_mainView.EventHandler.onError(command.Name +" error", e);
            }
        }

        /// <summary>
        /// Errors are reported, not thrown, and listeners hear of the change only on success.
        /// </summary>
        public void undo()
        {
            try
            {
                m_commandKeeper.undo();
                fireCommandExecuted(null);
            }
            catch (Exception e)
            {
                m_mainView.EventHandler.onError("Undo error", e);
            }
        }

        public void redo()
        {
            try
            {
                m_commandKeeper.redo();
                fireCommandExecuted(null);
            }
            catch (Exception e)
            {
                m_mainView.EventHandler.onError("Redo error", e);
            }
        }

        public bool CanUndo { get { return m_commandKeeper.CanUndo; } }
        public bool CanRedo { get { return m_commandKeeper.CanRedo; } }

        /// <summary>
        /// Forwarded unchanged so bindings on CanUndo and CanRedo refresh.
        /// </summary>
        void m_commandKeeper_CanUndoChange()
        {
            RaisePropertyChanged("CanUndo");
        }

        void m_commandKeeper_CanRedoChange()
        {
            RaisePropertyChanged("CanRedo");
        }

        #endregion

        /// <summary>
        /// These handlers raise notifications directly, without the UI dispatching that the fixture
        /// handlers use.
        /// </summary>
        void stage_NameChanged(Model.Stage stage) { RaisePropertyChanged("Name"); }
        void stage_IsActiveChanged(Model.Stage stage) { RaisePropertyChanged("IsActive"); }
        void stage_IsRemotelyControlledChanged(Model.Stage stage) { RaisePropertyChanged("IsRemotelyControlled"); }
        void stage_IsSchedulerControlledChanged(Model.Stage stage) { RaisePropertyChanged("IsSchedulerControlled"); }
        void stage_OpacityChanged(Model.Stage stage) { RaisePropertyChanged("MediaOpacity"); }
        void stage_ColorFilterChanged(Model.Stage stage) { RaisePropertyChanged("ColorFilter"); }
        /// <summary>
        /// The setter raises nothing itself. The notification arrives through
        /// stage_ColorFilterChanged when the stage raises ColorFilterChanged.
        /// </summary>
        public Color ColorFilter
        {
            get { return m_stage.ColorFilter; }
            set { m_stage.ColorFilter = value;}
        }

        #region Fixture added / removed

        public delegate void FixtureDeletedHandler(StripViewModel viewModel);
        public event FixtureDeletedHandler FixtureDeleted;

        public delegate void FixtureAddedHandler(StripViewModel viewModel);
        public event FixtureAddedHandler FixtureAdded;

        /// <summary>
        /// Runs on the UI thread. It removes the four strip subscriptions added in
        /// stage_FixtureAdded before dropping the strip. If no strip wraps the fixture,
        /// FixtureDeleted is still raised with a null view model, and FixturesCountChanged still
        /// fires.
        /// </summary>
        void stage_FixtureDeleted(Model.StripFixture fixture)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    var viewModel = findViewModel(fixture);
                    if (viewModel != null)
                    {
                        viewModel.SelectRequested -= viewModel_SelectRequested;
                        viewModel.StartMoveRequested -= ViewModel_StartMoveRequested;
                        viewModel.StartResizeGuideRequested -= ViewModel_StartResizeGuideRequested;
                        viewModel.ShowGuide -= ViewModel_ShowGuide;
                        viewModel.Cleanup();
                        Strips.Remove(viewModel);
                    }

                    RaisePropertyChanged("IsInstructionVisible");

                    if (FixtureDeleted != null)
                        FixtureDeleted(viewModel);
                    if (FixturesCountChanged != null)
                        FixturesCountChanged(this);
                });
        }

        /// <summary>
        /// Runs on the UI thread, so Strips is only modified there. The displayed ACN universe
        /// offset is the server's current offset plus one, the same formula
        /// ACNServer_OutputUniverseOffsetChange applies later. Every handler attached here must be
        /// removed in stage_FixtureDeleted.
        /// </summary>
        void stage_FixtureAdded(Model.StripFixture fixture)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    var viewModel = new StripViewModel(fixture, m_stage.Width, m_stage.Height, this);
                    viewModel.ACNUniverseDisplayOffset = m_mainView.Console.OutputManager.ACNServer.OutputUniverseOffset +1;
                    viewModel.SelectRequested += viewModel_SelectRequested;
                    viewModel.StartMoveRequested += ViewModel_StartMoveRequested;
                    viewModel.StartResizeGuideRequested += ViewModel_StartResizeGuideRequested;
                    viewModel.ShowGuide += ViewModel_ShowGuide;

                    Strips.Add(viewModel);
                    RaisePropertyChanged("IsInstructionVisible");

                    if (FixtureAdded != null)
                        FixtureAdded(viewModel);
                    if (FixturesCountChanged != null)
                        FixturesCountChanged(this);
                });
        }

        #endregion

        #region Grid

        /// <summary>
        /// The grid brush is rebuilt on every read from the current square size and offsets. Every
        /// grid setter raises Background for this reason.
        /// </summary>
        public System.Windows.Media.Brush Background 
        { 
            get 
            {
                return m_isGridVisible
                    ? createGridBrush(GridSquareWidth, GridSquareHeight, m_gridSquareOffsetX, m_gridSquareOffsetY)
                    : Application.Current.FindResource("StageVoidBackgroundBrush") as Brush;
            } 
        }

        bool m_isGridVisible = false;

        public bool IsGridVisible
        {
            get { return m_isGridVisible; }
            set
            {
                if (m_isGridVisible == value)
                    return;
                m_isGridVisible = value;
                RaisePropertyChanged("Background");
                RaisePropertyChanged("IsGridVisible");
            }
        }

        /// <summary>
        /// NbGridRows divides the stage width and NbGridLines divides the height. For example,
        /// Width 1000 with 10 gives squares 100 wide. The grid setters raise only Background, not
        /// their own names.
        /// </summary>
        int m_nbGridRows = 10;
        public int NbGridRows
        {
            get { return m_nbGridRows; }
            set
            {
                if (m_nbGridRows == value)
                    return;
                m_nbGridRows = value;
                RaisePropertyChanged("Background");
            }
        }

        int m_nbGridLines = 10;
        public int NbGridLines
        {
            get { return m_nbGridLines; }
            set
            {
                if (m_nbGridLines == value)
                    return;
                m_nbGridLines = value;
                RaisePropertyChanged("Background");
            }
        }

        public double GridSquareWidth { get { return (double)Width / m_nbGridRows; } }
        public double GridSquareHeight { get { return (double)Height / m_nbGridLines; } }

        /// <summary>
        /// Shifts where the tiles start. The snapping code reduces it modulo the square size.
        /// </summary>
        int m_gridSquareOffsetX = 0;
        public int GridSquareOffsetX
        {
            get { return m_gridSquareOffsetX; }
            set 
            {
                if (m_gridSquareOffsetX == value)
                    return;
                m_gridSquareOffsetX = value;
                RaisePropertyChanged("Background");
            }
        }
        
        int m_gridSquareOffsetY = 0;
        public int GridSquareOffsetY
        {
            get { return m_gridSquareOffsetY; }
            set
            {
                if (m_gridSquareOffsetY == value)
                    return;
                m_gridSquareOffsetY = value;
                RaisePropertyChanged("Background");
            }
        }

        /// Returns true if the value has changed

        public bool computePointSnappedToGrid(double x, double y, out double newX, out double newY)
        { 
            // Square sizes are recomputed from Width, Height and the grid counts on every call.
            double gridWidth = GridSquareWidth;
            double gridHeight = GridSquareHeight;
            // Reducing the offset modulo the square size gives the same grid lines with a smaller
            // start. An offset of 130 on 100-wide squares acts as 30.
            double offsetX = GridSquareOffsetX % gridWidth;
            double offsetY = GridSquareOffsetY % gridHeight;
            
            // tolerance
            double tolerationX = TalmeZa.Model.Constants.restrainValue(gridWidth * 0.2, 1, 20);
            // The snap tolerance is 20% of a square, restrained to 1..20. A square 50 wide gives
            // 10, 200 wide gives 40 capped to 20, and 3 wide gives 0.6 raised to 1.
            double tolerationY = TalmeZa.Model.Constants.restrainValue(gridHeight * 0.2, 1, 20);

            // snapping
            newX = x;
            newY = y;

            // x
            double relx = (x - offsetX) % gridWidth;
            // relx is the distance past the last grid line, and xCoeff is the index of that line.
            // C# % keeps the dividend's sign, so points left of the offset give a negative relx,
            // hence Math.Abs below. Example with 100-wide squares, offset 30 and x 25: relx is -5
            // and xCoeff is -1.
            double xCoeff = Math.Floor((x - offsetX) / gridWidth);
            // Branches are tried in order: just past a line snaps back to it, just before the next
            // line snaps forward, otherwise near a stage edge snaps to that edge. With 100-wide
            // squares, offset 0 and tolerance 20: x 315 gives 300, x 390 gives 400, x 50 is
            // unchanged. A negative index snaps to the offset, so x 25 with offset 30 gives 30.
            if (Math.Abs(relx) < tolerationX)
                newX = ((xCoeff > 0) ? xCoeff * gridWidth : 0) + offsetX;
            else if (relx > gridWidth - tolerationX)
                newX = (xCoeff + 1) * gridWidth + offsetX;
            else if (x < tolerationX)
                newX = 0;
            else if (x > Width - tolerationX)
                newX = Width - 1;

            // y
            double rely = (y - offsetY) % gridHeight;
            double yCoeff = Math.Floor((y - offsetY) / gridHeight);
            // The same rules as for x, applied to y, GridSquareHeight and Height.
            if (Math.Abs(rely) < tolerationY)
                newY = ((yCoeff > 0) ? yCoeff * gridHeight : 0) + offsetY;
            else if (rely > gridHeight - tolerationY)
                newY = (yCoeff + 1) * gridHeight + offsetY;
            else if (y < tolerationY)
                newY = 0;
            else if (y > Height - tolerationY)
                newY = Height - 1;

            // ensure newX and newY are in range
            newX = TalmeZa.Model.Constants.restrainValue(newX, 0, Width - 1);
            // The final clamp keeps results on the stage. On a stage 1000 wide, x 995 snaps
            // forward to 1000 and is then clamped to 999.
            newY = TalmeZa.Model.Constants.restrainValue(newY, 0, Height - 1);
            // Exact comparison of doubles. Any snap or clamp reports true.
            return newX != x || newY != y;
        }
        #endregion

        /// <summary>
        /// A request from any one strip shows or hides the guides on every strip.
        /// </summary>
        void ViewModel_ShowGuide(bool visible)
        {
            foreach (var strip in Strips)
                strip.IsGuideVisible = visible;
        }

        #region Centralized events

        /// <summary>
        /// Strip requests are re-raised from this view model, so listeners subscribe once here
        /// instead of on each strip.
        /// </summary>
        void ViewModel_StartResizeGuideRequested(StripViewModel viewModel, MouseButtonEventArgs e, Point center)
        {
            if (StartResizeGuideRequested != null)
                StartResizeGuideRequested(viewModel, e, center);
        }

        void ViewModel_StartMoveRequested(StripViewModel viewModel, MouseButtonEventArgs e)
        {
            if (StartMoveRequested != null)
                StartMoveRequested(viewModel, e);
        }

        void viewModel_SelectRequested(StripViewModel viewModel)
        {
            if (SelectRequested != null)
                SelectRequested(viewModel);
        }
        public delegate void SelectRequestedHandler(StripViewModel viewModel);
        public event SelectRequestedHandler SelectRequested;

        public delegate void StartMoveRequestedHandler(StripViewModel viewModel, MouseButtonEventArgs e);
        public event StartMoveRequestedHandler StartMoveRequested;

        public delegate void StartResizeGuideRequestedHandler(StripViewModel viewModel, MouseButtonEventArgs e, Point center);
        public event StartResizeGuideRequestedHandler StartResizeGuideRequested;

        public delegate void FixturesCountChangedHandler(StageViewModel viewModel);
        public event FixturesCountChangedHandler FixturesCountChanged;

        /// <summary>
        /// Not dispatched to the UI thread. It marks the stage modified and updates the displayed
        /// offset, again server offset plus one, only on strips whose universe type is sACN.
        /// </summary>
        void ACNServer_OutputUniverseOffsetChange(ACNServer server, int offset)
        {
			HasBeenModified = true;
            foreach (var strip in Strips)
            {
                if (strip.DMXUniverseType != StripFixture.EDMXUniverseType.sACN)
                    continue;
                strip.ACNUniverseDisplayOffset = offset
                    + 1;
            }
				
        }
        #endregion

        /// <summary>
        /// Draws one grid cell: a rectangle filled with the tile brush and outlined with a 1-unit
        /// stroke. A VisualBrush then tiles that cell across the stage. Viewbox is the cell's own
        /// size, so the canvas maps one to one. The absolute Viewport starts at the offset, which
        /// shifts every grid line by it. FindResource throws if either resource key is missing.
        /// </summary>
        System.Windows.Media.Brush createGridBrush(double gridW, double gridH, int offsetX, int offsetY )
        {
            var tileBrush = Application.Current.FindResource("StageBackgroundBrush") as Brush;
            var gridBrush = Application.Current.FindResource("GridBrush") as Brush;
            var canvas = new Canvas();
            var rectangle = new Rectangle();
            rectangle.Width = gridW;
            rectangle.Height = gridH;
            rectangle.Fill = tileBrush;
            rectangle.Stroke = gridBrush;
            rectangle.StrokeThickness = 1;
            canvas.Children.Add(rectangle);
            var brush = new VisualBrush(canvas) 
            {
                Viewport = new Rect(offsetX, offsetY, gridW, gridH)
                ,TileMode = System.Windows.Media.TileMode.Tile
                   , ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute
                , Viewbox = new Rect(0, 0, gridW, gridH)
                , ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute };
            return brush;
        }
    }
}
