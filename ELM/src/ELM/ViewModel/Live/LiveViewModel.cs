/*
 * Drives the Live panel for one stage by mirroring the stage model's crossfade, opacity, colour
 * filter, speed, colour temperature, zone media and layer stack into bindable properties, and by
 * turning user edits back into model calls. Two static banks of MediaButtonViewModel tiles, one
 * tile per media slot, are shared by every instance; selectThisViewModelForMedia points them at a
 * stage. Each tile follows its slot's source and thumbnail events and, while the stage's audio mix
 * is on, that slot's exclusion state. Model events mostly raise property changes directly. Callers
 * invoke refreshMediaControls and refresh to pick up crossfade, zone, chosen-media and
 * colour-filter changes, and refreshMediaControls then decides whether to rebuild the layer rows
 * or only refresh their thumbnails. Layer edits run under the console's evaluate lock, and Cleanup
 * must be called to remove every handler the constructor adds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Command;
using ELM.Model;
using ELM.Model.Audio;
using ELM.Model.Media;
using ELM.Model.Media.Anim;
using ELM.Model.Media.GLSL;
using ELM.Model.Voxel;
using ELM.View;
using ELM.View.Media;
using ELM.ViewModel.Media;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ELM.ViewModel.Stage;
using Color = System.Windows.Media.Color;

namespace ELM.ViewModel.Live
{
    public partial class LiveViewModel : ObservableObject
    {
        #region MediaButtonViewModel
        public partial class MediaButtonViewModel : ObservableObject
        {
            /// <summary>
            /// slot_SourceChange runs once before the handlers are subscribed, so m_source and
            /// every source-derived property start from the slot's current source. No stage is
            /// attached yet, so the audio-mix notifications inside it are skipped.
            /// </summary>
            public MediaButtonViewModel(MediaSlot slot)
            {
                m_slot = slot;
                slot_SourceChange(slot, MediaSlot.ESourceChangeReason.updated);
                m_slot.SourceChange += slot_SourceChange;
                m_slot.ThumbnailChange += m_slot_ThumbnailChange;
            }

            /// <summary>
            /// Points a tile at another stage; the banks are shared, so the same tile serves
            /// whichever stage last called selectThisViewModelForMedia. The old stage's handler is
            /// removed first, so a tile reacts only to its current stage. Passing null just
            /// detaches it. The handler is then invoked once by hand so the AudioMix hook matches
            /// the new stage's current state.
            /// </summary>
            public void setStage(StageViewModel stageViewModel)
            {
                if (m_stageViewModel != null)
                {
                    m_stageViewModel.Model.IsAudioMixEnabledChanged -= Model_IsAudioMixEnabledChanged;
                }

                m_stageViewModel = stageViewModel;
                if (m_stageViewModel != null)
                {
                    m_stageViewModel.Model.IsAudioMixEnabledChanged += Model_IsAudioMixEnabledChanged;
                    Model_IsAudioMixEnabledChanged(stageViewModel, stageViewModel.IsAudioMixEnabled);
                }

                OnPropertyChanged(nameof(Stage));
            }

            /// <summary>
            /// Keeps m_audioMix in step with the stage's audio-mix switch. When the mix is enabled,
            /// the tile hooks the stage's current AudioMix and re-reads IsUsableByAudioMix; when it
            /// is disabled, the tile unhooks the mix and forgets it. Visibility is raised in both
            /// cases because it depends on the enabled flag. The non-null assertion relies on the
            /// stage holding an AudioMix whenever the flag is true.
            /// </summary>
            private void Model_IsAudioMixEnabledChanged(object? sender, bool isAudioMixEnabled)
            {
                if (isAudioMixEnabled)
                {
                    // Any AudioMix hooked earlier is unhooked first, so each exclusion change
                    // notifies once.
                    if (m_audioMix != null) m_audioMix.ExcludedMediaSlotChanged -= M_robot_ExcludedMediaSlotChanged;
                    m_audioMix = m_stageViewModel!.Model.AudioMix!;
                    m_audioMix.ExcludedMediaSlotChanged += M_robot_ExcludedMediaSlotChanged;
                    OnPropertyChanged(nameof(IsUsableByAudioMix));
                }
                else if (m_audioMix != null)
                {
                    m_audioMix.ExcludedMediaSlotChanged -= M_robot_ExcludedMediaSlotChanged;
                    m_audioMix = null;
                }
                OnPropertyChanged(nameof(IsUsableByAudioMixVisible));
            }

            public MediaSlot Model
            {
                get { return m_slot; }
            }
            public string MediaIdStr
            {
                get
                {
                    return ViewConstants.formatMediaIdStr(m_slot.Id);
                }
            }
            /// <summary>
            /// Recomputed on every read from the slot, so raising Thumbnail is enough to show a new
            /// image.
            /// </summary>
            public ImageSource? Thumbnail
            {
                get
                {
                    return ViewConstants.imageForMediaSlot(m_slot);
                }
            }

			/// <summary>
			/// True only when the attached stage has the audio mix on and the slot holds a source.
			/// Stage must be set before this is read, because the getter dereferences it.
			/// </summary>
			public bool IsUsableByAudioMixVisible
			{
                get { return Stage.IsAudioMixEnabled && m_source != null; }
			}

            /// <summary>
            /// A slot counts as usable when its id is not in the mix's exclusion list, and a stage
            /// without an AudioMix treats every slot as usable. The setter passes the choice to the
            /// AudioMix and raises nothing itself; the UI hears of it through
            /// M_robot_ExcludedMediaSlotChanged when the mix reports this slot. With no AudioMix, a
            /// set is dropped.
            /// </summary>
            public bool IsUsableByAudioMix
            {
                get 
                {                    
                    AudioMix? robot = m_stageViewModel.Model.AudioMix;
                    if (robot == null) return true; else
                    return !robot.ExcludedMediaSlots.Contains(m_slot.Id);
                }

                set
                {
                    AudioMix? robot = m_stageViewModel.Model.AudioMix;
                    robot?.setSlotIsUsable(m_slot.Id, value);
                }
            }

            public bool Empty
            {
                get { return m_source == null; }
            }

            /// <summary>
            /// The hint exists only for an empty slot; otherwise it is null, so the bound text
            /// shows nothing.
            /// </summary>
            public string? AddMediaHint
            {
                get { return m_source == null ? Localizer.T("AddMedia", "Source to add in Media or Playlist panel") : null; }
            }

            public bool Is3DEffect
            {
                get { return m_slot.Source is GLSLMediaSource glsl && glsl.IsVolume; }
            }

            /// <summary>
            /// The badge shows for either a volume GLSL effect or a composite stack baked from a
            /// voxel stage.
            /// </summary>
            public bool Shows3DBadge
            {
                get { return Is3DEffect || IsStackFromA3DStage; }
            }

            /// <summary>
            /// Scans console.VoxelStages one by one and skips null entries. Example: a composite
            /// whose OriginStageId equals one VoxelStage ID gives true. An empty origin, a missing
            /// console, or an origin that matches no voxel stage gives false.
            /// </summary>
            private bool IsStackFromA3DStage
            {
                get
                {
                    if (m_slot.Source is not CompositeMediaSource c) return false;
                    if (string.IsNullOrEmpty(c.OriginStageId)) return false;
                    // The stack comes from a 3D stage when its origin is one of the console's voxel stages.
                    ELM.Model.Console? console = m_stageViewModel?.MainView?.Console;
                    if (console == null) return false;
                    foreach (VoxelStage vs in console.VoxelStages)
                    {
                        if (vs != null && vs.ID == c.OriginStageId) return true;
                    }
                    return false;
                }
            }

            public string Name
            {
                // An empty slot gives an empty string rather than null.
                get { return m_slot.Source?.Name ?? ""; }
            }

            /// <summary>
            /// False whenever any link from source through RemotelyControllable to Configuration is
            /// null.
            /// </summary>
            public bool HasConfiguration
            {
                get { return Configuration != null; }
            }

            public Configuration? Configuration
            {
                get { return m_slot.Source?.RemotelyControllable?.Configuration; }
            }

            public StageViewModel? Stage
            {
                get { return m_stageViewModel; }
            }

            #region Robots
            /// <summary>
            /// The mix raises this event for any slot. Filtering on the slot id keeps every other
            /// tile from re-notifying on each change.
            /// </summary>
            private void M_robot_ExcludedMediaSlotChanged(object? sender, int slotId)
            {
                if (slotId == m_slot.Id) OnPropertyChanged(nameof(IsUsableByAudioMix));
            }
            #endregion

            #region Private
            /// <summary>
            /// Signature matches MediaSlot.SourceChange. m_source is updated before all the
            /// notifications, because Empty, AddMediaHint, Shows3DBadge and the audio-mix
            /// properties read m_source.
            /// </summary>
            private void slot_SourceChange(MediaSlot slot, MediaSlot.ESourceChangeReason reason)
            {
                m_source = slot.Source;
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(Empty));
                OnPropertyChanged(nameof(AddMediaHint));
                OnPropertyChanged(nameof(HasConfiguration));
                OnPropertyChanged(nameof(Configuration));
                OnPropertyChanged(nameof(Is3DEffect));
                OnPropertyChanged(nameof(Shows3DBadge));
                // The audio-mix properties read Stage, so they are raised only once a stage is
                // attached, and IsUsableByAudioMix only while that stage's mix is on.
                if (this.Stage != null)
                {
                    OnPropertyChanged(nameof(IsUsableByAudioMixVisible));
                    if (this.Stage.IsAudioMixEnabled)
                    {
                        OnPropertyChanged(nameof(IsUsableByAudioMix));
                    }
                }
            }
            /// <summary>
            /// The bitmap argument is not used; the Thumbnail getter re-derives the image from the
            /// slot.
            /// </summary>
            private void m_slot_ThumbnailChange(object slot, BitmapSource bitmap)
            {
                OnPropertyChanged(nameof(Thumbnail));
            }
            /// <summary>
            /// The toolkit generates an IsSelected property with change notification.
            /// LiveViewModel's bank-selection code sets it, and at most one tile per bank is marked
            /// there.
            /// </summary>
            [ObservableProperty]
            private bool _isSelected;
            #endregion

            #region Private

            /// <summary>
            /// The slot this tile stands for; it is set once in the constructor.
            /// </summary>
            private MediaSlot m_slot;
            /// <summary>
            /// The slot's source as of the last SourceChange; null means the slot is empty.
            /// </summary>
            private MediaSource? m_source;
            /// <summary>
            /// The stage this tile is attached to; it is null until setStage runs.
            /// </summary>
            private StageViewModel? m_stageViewModel;
            /// <summary>
            /// The AudioMix whose exclusion event is currently hooked; it is null while no mix is
            /// hooked.
            /// </summary>
            private AudioMix? m_audioMix;
            #endregion
        }
        #endregion

        #region Formulas

        #region EPreviewMode
        /// <summary>Which preview the Live tab shows:
        /// the selected media, the selected layer or the whole output.</summary>
        public enum EPreviewMode
        {
            Media, // selected media (zone A/B)
            Layer, // selected layer
            Output, // baked output of full stack
        }

        #endregion

        #endregion

        #region Life cycle
        /// <summary>
        /// Subscribes to stage and main-view events, and Cleanup must undo each one. The
        /// layer-stack handler is removed by Cleanup too.
        /// </summary>
        public LiveViewModel(StageViewModel stageViewModel, MediaManager mediaManager, IMainView mainView)
        {
            m_stageViewModel = stageViewModel;
            m_mediaManager = mediaManager;
            // Every handler added here has a matching removal in Cleanup. A handler added without
            // one would keep this instance reachable from the stage model's events.
            stageViewModel.Model.OpacityChanged += Model_OpacityChanged;
            stageViewModel.Model.ColorFilterChanged += Model_ColorFilterChanged;
            stageViewModel.Model.CrossfadeMsChanged += Model_CrossfadeMsChanged;
            stageViewModel.Model.SpeedChanged += Model_SpeedChanged;
            stageViewModel.Model.TargetCCTChanged += Model_TargetCCTChanged;
            stageViewModel.Media1MatrixChanged += StageViewModel_Media1MatrixChanged;
            stageViewModel.Media2MatrixChanged += StageViewModel_Media2MatrixChanged;

            // The media banks are shared by every LiveViewModel and filled once
            // from the MediaManager slots.
            if (m_mediaBank1.Count == 0)
            {
                // Later instances skip this loop and reuse the tiles built here, whichever
                // MediaManager they receive. Each slot gets two separate tiles, so bank 1 and bank
                // 2 can each mark their own selection.
                for (int i = 0; i < mediaManager.NbSlots; i++)
                {
                    MediaButtonViewModel tuile1 = new MediaButtonViewModel(mediaManager.getSlot(i));
                    MediaButtonViewModel tuile2 = new MediaButtonViewModel(mediaManager.getSlot(i));

                    m_mediaBank1.Add(tuile1);
                    m_mediaBank2.Add(tuile2);
                }
            }

            // The ratio is computed from the stage's pixel size and used by the medium preview fit
            // below.
            double ratio = ((double)stageViewModel.Width) / ((double)stageViewModel.Height);
            // The size handler runs once by hand so PreviewWidth and PreviewHeight are set before
            // the main-view events are subscribed.
            MainView_LivePreviewSquareSizeChanged(null, EventArgs.Empty);
            m_stageViewModel.MainView.LivePreviewSquareSizeChanged += MainView_LivePreviewSquareSizeChanged;
            m_stageViewModel.MainView.LiveShowControlsInPreviewChanged += MainView_LiveShowControlsInPreviewChanged;
            // The medium preview size is fitted into a 400 by 225 box from the stage's aspect
            // ratio. This is its only assignment, so it is never recomputed afterwards.
            ViewConstants.computeSizeToFitIn(ratio, 400, 225, out double W, out double H);
            PreviewHeightMedium = H;
            PreviewWidthMedium = W;

            // Layers (EffectLayer tree lives on the Stage model)
            stageViewModel.Model.LayersChanged += Model_LayersChanged;
            // Builds the initial rows; later rebuilds come from LayersChanged.
            rebuildLayers();
        }
        private void Model_LayersChanged(ELM.Model.Stage stage)
        {
            rebuildLayers();
        }
        /// <summary>
        /// Raised by the PreviewMode setter after its property notifications, with this instance as
        /// the argument.
        /// </summary>
        public event Action<LiveViewModel>? PreviewModeChanged;

        /// <summary>
        /// Removes exactly the handlers the constructor added. The shared bank tiles keep whatever
        /// stage setStage last gave them.
        /// </summary>
        public void Cleanup()
        {
            m_stageViewModel.Model.OpacityChanged -= Model_OpacityChanged;
            m_stageViewModel.Model.ColorFilterChanged -= Model_ColorFilterChanged;
            m_stageViewModel.Model.CrossfadeMsChanged -= Model_CrossfadeMsChanged;
            m_stageViewModel.Model.SpeedChanged -= Model_SpeedChanged;
            m_stageViewModel.Model.TargetCCTChanged -= Model_TargetCCTChanged;
            m_stageViewModel.Media1MatrixChanged -= StageViewModel_Media1MatrixChanged;
            m_stageViewModel.Media2MatrixChanged -= StageViewModel_Media2MatrixChanged;
            m_stageViewModel.MainView.LivePreviewSquareSizeChanged -= MainView_LivePreviewSquareSizeChanged;
            m_stageViewModel.MainView.LiveShowControlsInPreviewChanged -= MainView_LiveShowControlsInPreviewChanged;
            m_stageViewModel.Model.LayersChanged -= Model_LayersChanged;
        }

        #endregion
        #region Accessors
        public StageViewModel Stage
        {
            get { return m_stageViewModel; }
        }
        #endregion
        #region Interface
        /// <summary>
        /// Compares the stage model with values cached by earlier calls and raises only what
        /// changed: crossfade position, zone A and B media, chosen media, and the most active
        /// zone's media. Any zone or active-media change sets userDidFullFadeBack, which then picks
        /// between rebuilding the layer rows and refreshing their thumbnails at the end. The early
        /// return after a user fade back to zone A skips that step, because rebuildLayers has
        /// already run.
        /// </summary>
        public void refreshMediaControls()
        {
            // Do a local refresh manually as we just updated the stageViewModel
            // This is used when actor updates mediaManager
            // Crossfade Position
            if (m_stageViewModel.Model.FadePosition != m_crossfade)
            {
                // m_crossfade is only updated here, so CrossfadeValue reports the model's position
                // as of the last call.
                m_crossfade = m_stageViewModel.Model.FadePosition;
                OnPropertyChanged(nameof(CrossfadeValue));
                OnPropertyChanged(nameof(IsAZoneGrayedOut));
                OnPropertyChanged(nameof(IsBZoneGrayedOut));
            }

            if (m_stageViewModel.IsAudioMixEnabled)
            {
                // These are raised on every call while the mix is on, with no change check, so the
                // activity display follows the mix's current level.
                OnPropertyChanged(nameof(AudioMixActivation));
                OnPropertyChanged(nameof(NoAudioMixActivation));
            }

            // Zones
            bool userDidFullFadeBack = false;
            // Zones are compared by media id. For example, a tile for slot 3 against zone media 5
            // triggers an update. When there is no tile and no media, both sides are null and
            // count as equal.
            if (m_mediaZone1?.Model?.Id != m_stageViewModel.Model.MediaZone1?.Media?.Id)
            {
                updateMediaZone1(m_stageViewModel.Model.MediaZone1);
                userDidFullFadeBack = true;
            }

            // -1 stands for no chosen media, which matches m_lastChosenMediaId's initial value, so
            // a stage with nothing chosen causes no update on the first call.
            int currentChosenId = m_stageViewModel.Model.CurrentMediaSlot?.Id ?? -1;
            if (currentChosenId != m_lastChosenMediaId)
            {
                m_lastChosenMediaId = currentChosenId;
                updateMediaBankSelection();
            }
            if (m_mediaZone2?.Model?.Id != m_stageViewModel.Model.MediaZone2?.Media?.Id)
            {
                updateMediaZone2(m_stageViewModel.Model.MediaZone2);
                userDidFullFadeBack = true;
            }

            // Falls back to zone A when no zone is most active. That zone's media id, or -1 when
            // it has none, is compared with the cached one.
            var activeZone = m_stageViewModel.Model.MostActiveZone ?? m_stageViewModel.Model.MediaZone1;
            int activeMediaId = activeZone?.Media?.Id ?? -1;
            if (activeMediaId != m_lastActiveMediaId)
            {
                m_lastActiveMediaId = activeMediaId;
                userDidFullFadeBack = true;
            }

            // A user crossfade back to zone A restores the layer stack baked into zone A's media.
            ELM.Model.Stage stageModel = m_stageViewModel.Model;
            // A position within 0.001 of zone A counts as fully back. The gesture flag is cleared
            // before the other checks, so the restore is attempted at most once per gesture even
            // when its conditions fail.
            if (stageModel.CrossfadeWasUserGesture && stageModel.FadePosition <= 0.001)
            {
                stageModel.CrossfadeWasUserGesture = false;
                // The restore runs only with no extra layers, a MediaManager on the stage and a
                // composite in zone A. It holds EvaluateLock so an evaluation cannot see a
                // half-restored stack. The cached active id is then refreshed, so the next call
                // does not treat the restore as a new change.
                if (stageModel.ExtraLayers.Count == 0 && stageModel.MediaManager != null
                    && stageModel.MediaZone1?.Media?.Source is CompositeMediaSource ccComp)
                {
                    lock (stageModel.EvaluateLock)
                    {
                        stageModel.restoreLayerStack(ccComp.Layers, stageModel.MediaManager);
                    }
                    rebuildLayers();
                    m_lastActiveMediaId = (stageModel.MostActiveZone ?? stageModel.MediaZone1)?.Media?.Id ?? -1;
                    return;
                }
            }

            // When a zone's media changed: without extra layers, rebuild the rows for a
            // baked stack (or when leaving one), otherwise only refresh the thumbnails.
            if (userDidFullFadeBack)
            {
                // Example: with no extra layers, a composite now most active triggers a full
                // rebuild. Leaving a baked stack for a plain clip also rebuilds, because
                // m_viewingBakedStack is still true and the rows must return to the live base.
                // With extra layers present, only the thumbnails are reloaded.
                bool canEditExisting = Stage.Model.ExtraLayers.Count == 0;
                bool activeIsComposite = (Stage.Model.MostActiveZone ?? Stage.Model.MediaZone1)?.Media?.Source is Model.Media.CompositeMediaSource;
                if (canEditExisting && (activeIsComposite || m_viewingBakedStack))
                {
                    rebuildLayers();
                }
                else
                {
                    refreshLayerThumbnails();
                }
            }
        }
        /// <summary>
        /// Runs the stage view model's refresh first. The colour filter strings are raised only
        /// here, at most once per call, however many ColorFilterChanged events arrived since the
        /// last call.
        /// </summary>
        public void refresh()
        {
            m_stageViewModel.refresh();
            if (m_colorFilterChanged)
            {
                m_colorFilterChanged = false;
                OnPropertyChanged(nameof(RedFilterStr));
                OnPropertyChanged(nameof(BlueFilterStr));
                OnPropertyChanged(nameof(GreenFilterStr));
            }
        }
        public double AudioMixActivation
        {
            get {
                // Reads 0 when the stage has no AudioMix.
                AudioMix? robot = m_stageViewModel.Model.AudioMix;
                return robot?.SoundActivation ?? 0.0;
                    }
                }

        /// <summary>
        /// Example: a mix with a device that receives no sound, or whose status has errors, gives
        /// true. No AudioMix or no audio device gives false, so setups without audio input show no
        /// warning.
        /// </summary>
        public bool NoAudioMixActivation
        {
            get
            {
                AudioMix? robot = m_stageViewModel.Model.AudioMix;
                if (robot == null) return false;
                if (!robot.HasAudioDevice) return false;
                return (!robot.IsReceivingSound) || robot.Status.HasErrors;
            }
        }

        /// <summary>
        /// The picker works with included slots while the mix stores excluded ones, so both
        /// directions subtract from the full id list. Example: slots 0 to 3 with {2} excluded
        /// preselect 0, 1 and 3. Unticking 1 stores {1, 2}. A cancelled dialog leaves the
        /// exclusions unchanged.
        /// </summary>
        public void selectAudioMixMedia()
        {
            AudioMix? robot = m_stageViewModel.Model.AudioMix;
            if (robot == null) return;
            MediaSelectorWindow w = new MediaSelectorWindow(m_mediaManager, m_mediaManager.Slots, true);
            w.SelectedSlotIds = m_mediaManager.Slots.Select(a => a.Id).Except(robot.ExcludedMediaSlots);
            w.ShowClearButton = false;
            if (!w.ShowDialog().Value) return;
            robot.ExcludedMediaSlots = new List<int>(m_mediaManager.Slots.Select(a => a.Id).Except(w.SelectedSlotIds));
        }

        public ObservableCollection<MediaButtonViewModel> MediaBank1 => m_mediaBank1;
        public ObservableCollection<MediaButtonViewModel> MediaBank2 => m_mediaBank2;
        /// <summary>
        /// The setter also raises MediaZone1Expanded, which returns this same tile or null
        /// depending on the expander state.
        /// </summary>
        public MediaButtonViewModel? MediaZone1
        {
            get { return m_mediaZone1; }
            set
            {
                if (m_mediaZone1 == value) return;
                m_mediaZone1 = value;
                OnPropertyChanged(nameof(MediaZone1));
                OnPropertyChanged(nameof(MediaZone1Expanded));
            }
        }

        // The media currently chosen on the stage, tracked apart from zone A's media.
        public MediaButtonViewModel? CurrentMedia1
         {
             // updateMediaBankSelection sets this to the bank 1 tile for the stage's
             // CurrentMediaSlot, or null when no tile matches.
             get => m_currentMedia1;
            set
            {
                if (m_currentMedia1 == value) return;
                m_currentMedia1 = value;
                OnPropertyChanged(nameof(CurrentMedia1));
            }
        }
        /// <summary>
        /// Static, so the zone A configuration expander state is shared by all LiveViewModel
        /// instances; only the instance whose setter ran raises the change.
        /// </summary>
        private static bool m_mediaZone1ConfigExpanded = true;
        public MediaButtonViewModel? MediaZone1Expanded
        {
            get
            {
                return MediaZone1ConfigExpanded ? MediaZone1 : null;
            }
        }

        public bool MediaZone1ConfigExpanded
        {
            get { return m_mediaZone1ConfigExpanded; }
            set
            {
                if (m_mediaZone1ConfigExpanded == value) return;
                m_mediaZone1ConfigExpanded = value;
                OnPropertyChanged(nameof(MediaZone1ConfigExpanded));
                OnPropertyChanged(nameof(MediaZone1Expanded));
                OnPropertyChanged(nameof(MediaZone1ConfigMaxHeight));
            }
        }
        /// <summary>
        /// A collapsed expander is capped at CONFIG_EXPANDER_HEIGHT, and an expanded one has no
        /// cap.
        /// </summary>
        public double MediaZone1ConfigMaxHeight
        {
            get { return MediaZone1ConfigExpanded ? double.PositiveInfinity : CONFIG_EXPANDER_HEIGHT; }
        }

        public MediaButtonViewModel? MediaZone2
        {
            get { return m_mediaZone2; }
            set
            {
                if (m_mediaZone2 == value) return;
                m_mediaZone2 = value;
                OnPropertyChanged(nameof(MediaZone2));
                OnPropertyChanged(nameof(MediaZone2Expanded));
            }
        }
        /// <summary>
        /// Static like its zone A counterpart, so the zone B expander state is shared across all
        /// instances.
        /// </summary>
        private static bool m_mediaZone2ConfigExpanded = true;
        public MediaButtonViewModel? MediaZone2Expanded
        {
            get
            {
                return MediaZone2ConfigExpanded ? MediaZone2 : null;
            }
        }

        public bool MediaZone2ConfigExpanded
        {
            get { return m_mediaZone2ConfigExpanded; }
            set
            {
                if (m_mediaZone2ConfigExpanded == value) return;
                m_mediaZone2ConfigExpanded = value;
                OnPropertyChanged(nameof(MediaZone2ConfigExpanded));
                OnPropertyChanged(nameof(MediaZone2Expanded));
                OnPropertyChanged(nameof(MediaZone2ConfigMaxHeight));
            }
        }
        /// <summary>
        /// Same rule as zone A: capped at CONFIG_EXPANDER_HEIGHT when collapsed, unlimited when
        /// expanded.
        /// </summary>
        public double MediaZone2ConfigMaxHeight
        {
            get { return MediaZone2ConfigExpanded ? double.PositiveInfinity : CONFIG_EXPANDER_HEIGHT; }
        }

        /// <summary>
        /// Derived from the square size; for example, a 200 square gives a 202 by 228 control.
        /// </summary>
        public double PreviewControlWidth
        {
            get { return PreviewSquareSize + 2; }
        }
        public double PreviewControlHeight
        {
            get { return PreviewSquareSize + 28; }
        }

        /// <summary>
        /// The value lives on the main view and is shared. This class learns of changes through
        /// LivePreviewSquareSizeChanged and recomputes the derived sizes there.
        /// </summary>
        public double PreviewSquareSize
        {
            get { return m_stageViewModel.MainView.LivePreviewSquareSize; }
            set { m_stageViewModel.MainView.LivePreviewSquareSize = value; }
        }

        public double PreviewZoneWidth
        {
            get { return PreviewSquareSize; }
        }
        public double PreviewZoneHeight
        {
            get { return PreviewSquareSize; }
        }

        /// <summary>
        /// The toolkit generates SlidersHeight and SlidersMargin with initial values 100 and 30.
        /// </summary>
        [ObservableProperty]
        private double _slidersHeight = 100;
        [ObservableProperty]
        private double _slidersMargin = 30;


        /// <summary>
        /// Always false whatever the main view holds. The change handler still raises it and
        /// recomputes the preview size.
        /// </summary>
        public bool ShowControlsInPreview => false;

        private void MainView_LiveShowControlsInPreviewChanged(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(ShowControlsInPreview));
            MainView_LivePreviewSquareSizeChanged(null, EventArgs.Empty);
        }
        /// <summary>
        /// Fits the stage's aspect ratio into the square preview zone and stores the result in the
        /// generated PreviewWidth and PreviewHeight, which notify themselves. It then raises the
        /// properties derived from the square size.
        /// </summary>
        private void MainView_LivePreviewSquareSizeChanged(object? sender, EventArgs e)
        {
            double sw = PreviewZoneWidth;
            double sh = PreviewZoneHeight;
            ViewConstants.computeSizeToFitIn((double)(m_stageViewModel.Width) / (double)(m_stageViewModel.Height), sw, sh, out var W, out var H);
            PreviewHeight = H;
            PreviewWidth = W;
            OnPropertyChanged(nameof(PreviewZoneWidth));
            OnPropertyChanged(nameof(PreviewZoneHeight));
            OnPropertyChanged(nameof(PreviewSquareSize));
            OnPropertyChanged(nameof(PreviewControlWidth));
            OnPropertyChanged(nameof(PreviewControlHeight));
        }

        [ObservableProperty]
        private double _previewWidth;
        [ObservableProperty]
        private double _previewHeight;

        public double PreviewWidthMedium { get; private set; }
        public double PreviewHeightMedium { get; private set; }

        /// <summary>
        /// Each stage matrix change raises both scaled variants of that zone's matrix.
        /// </summary>
        private void StageViewModel_Media1MatrixChanged(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(Media1MatrixMedium));
            OnPropertyChanged(nameof(Media1MatrixSmall));        
        }

        private void StageViewModel_Media2MatrixChanged(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(Media2MatrixMedium));
            OnPropertyChanged(nameof(Media2MatrixSmall));
        }

        /// <summary>
        /// The Medium matrices scale to the fixed 400 by 225 fit, and the Small ones to the current
        /// PreviewWidth and PreviewHeight.
        /// </summary>
        public Matrix Media1MatrixMedium
        {
            get
            {
                return computeMatrixForSize(m_stageViewModel.Media1Matrix, PreviewWidthMedium, PreviewHeightMedium);
            }

        }

        public Matrix Media2MatrixMedium
        {
            get
            {
                return computeMatrixForSize(m_stageViewModel.Media2Matrix, PreviewWidthMedium, PreviewHeightMedium);
            }
        }
        public Matrix Media1MatrixSmall
        {
            get
            {
                return computeMatrixForSize(m_stageViewModel.Media1Matrix, PreviewWidth, PreviewHeight);
            }
        }

        public Matrix Media2MatrixSmall
        {
            get
            {
                return computeMatrixForSize(m_stageViewModel.Media2Matrix, PreviewWidth, PreviewHeight);
            }
        }

        /// <summary>
        /// Rescales only the translation from stage pixels to preview pixels, so scale and rotation
        /// terms are unchanged. Matrix is a struct, so the stage's own matrix is not modified.
        /// Example: a 1920-wide stage shown 480 wide divides OffsetX by 4, so 100 becomes 25.
        /// </summary>
        private Matrix computeMatrixForSize(Matrix matrix, double width, double height)
        {
            matrix.OffsetX /= m_stageViewModel.Width / width;
            matrix.OffsetY /= m_stageViewModel.Height / height;
            return matrix;
        }
        public double TransitionSeconds
        {
            get { return m_stageViewModel.Model.CrossfadeMs / 1000.0; }
            set
            {
                // The cast truncates, so 1.5 s becomes 1500 ms and 0.9999 s becomes 999 ms. An
                // unchanged millisecond value skips the model write.
                int newMs = (int)(value * 1000.0);
                if (newMs == m_stageViewModel.Model.CrossfadeMs) return;
                m_stageViewModel.Model.CrossfadeMs = newMs;
            }
        }

        public double CrossfadeValue
        {
            get { return m_crossfade; }
            set
            {
                // Only the model is written here; the getter keeps returning m_crossfade until
                // refreshMediaControls copies the new FadePosition.
                m_stageViewModel.Model.setFadePositionManually(value);
                OnPropertyChanged(nameof(CrossfadeValue));
                OnPropertyChanged(nameof(IsAZoneGrayedOut));
                OnPropertyChanged(nameof(IsBZoneGrayedOut));
            }
        }

        // A deck is dimmed once the crossfader has (almost) left it.
        public bool IsAZoneGrayedOut => CrossfadeValue > 0.98;
        /// <summary>
        /// Example: 0.5 dims neither deck, 0.99 dims deck A, and 0.01 dims deck B.
        /// </summary>
        public bool IsBZoneGrayedOut => CrossfadeValue < 0.02;

        // Stage opacity, from 0 to 1.
        public double Intensity
        {
            get { return m_stageViewModel.Model.Opacity; }
            set
            {
                // Values outside 0 to 1 are clamped before comparison, and an unchanged value
                // skips the model write.
                value = Constants.restrainValue(value, 0, 1);
                if (m_stageViewModel.Model.Opacity == value) return;
                m_stageViewModel.Model.Opacity = value;
            }
        }
        public string IntensityStr
        {
            get
            {
                // Example: 0.456 gives 46 %. Math.Round rounds halves to even by default, so 0.125
                // gives 12 %.
                int percent = (int)Math.Round(Intensity * 100.0);
                return percent.ToString(System.Globalization.CultureInfo.CurrentCulture) + " %";
            }
        }

        // Target colour temperature in kelvin. 0 (any value at or below 1800 K) means off.
        public double TargetCCT
        {
            get
            {
                double v = m_stageViewModel.Model.TargetCCT;
                return v > 0 ? v : 1800.0;
            }
            set
            {
                // Example: setting 1500 or 1800 stores 0 (off), while 3200 is stored as is. The
                // getter reports off as 1800, so the slider rests at its minimum.
                double v = value <= 1800.0 ? 0.0 : value;
                if (m_stageViewModel.Model.TargetCCT == v) return;
                m_stageViewModel.Model.TargetCCT = v;
            }
        }
        public string TargetCCTStr
        {
            get
            {
                double v = m_stageViewModel.Model.TargetCCT;
                // Example: 3200.4 shows "3200K", and 0 or less shows "Off".
                if (v <= 0.0) return "Off";
                return ((int)Math.Round(v)).ToString(System.Globalization.CultureInfo.CurrentCulture) + "K";
            }
        }

        public double Speed
        {
            get
            {
                // The slider runs from 0 to 100, piecewise: 0 to 50 covers model speed 0 to 1, and
                // 50 to 100 covers 1 to 10. Slider 50 and model speed 1 meet at the boundary of
                // both branches. The setter applies the inverse mapping with the same split at 50.
                if (m_stageViewModel.Model.Speed > 1)
                    return Constants.scale(m_stageViewModel.Model.Speed, 1, 10, 50, 100);
                else
                    return Constants.scale(m_stageViewModel.Model.Speed, 0, 1, 0, 50);
            }
            set
            {
                if (value > 50)
                    value = Constants.scale(value, 50, 100, 1, 10);
                else
                    value = Constants.scale(value, 0, 50, 0, 1);
                m_stageViewModel.Model.Speed = value;
            }
        }
        public string SpeedStr
        {
            get
            {
                string format = "{0:0.000}";
                // One value is shown when both zones run at the same speed; otherwise it shows
                // zone A then zone B, separated by " / ", each with three decimals.
                if (m_stageViewModel.Model.SpeedMediaZone1 == m_stageViewModel.Model.SpeedMediaZone2)
                    return string.Format(format, m_stageViewModel.Model.Speed);
                else
                    return string.Format(format + " / " + format.Replace(",", ".", StringComparison.Ordinal), m_stageViewModel.Model.SpeedMediaZone1, m_stageViewModel.Model.SpeedMediaZone2);
            }
        }
        public void selectMedia1(MediaSlot slot)
        {
            // Replaces the base media without keeping the extra layers.
            applyMediaSelection(slot, false);
        }

        // Set the base (bottom layer) media, keeping every extra layer.
        public void setBaseMediaKeepingLayers(MediaSlot slot)
        {
            applyMediaSelection(slot, true);
        }

        // Common media selection through SelectBaseMediaCommand. keepLayers=true keeps the
        // extra layers and refuses a stack made from this very stage. On a volume stage the
        // media goes to the volume, otherwise to zone A.
        private void applyMediaSelection(MediaSlot slot, bool keepLayers)
        {
            // A stack baked from this very stage would contain the stage itself, so it is refused
            // when layers are kept.
            if (keepLayers && isCompositeFromThisStage(slot))
            {
                m_stageViewModel.MainView.EventHandler.onInfo("Invalid Media", "Cannot stack a stage onto itself.");
                return;
            }

            // On a volume stage the chosen slot goes to the voxel model's volume; otherwise it
            // goes to zone A. The command receives this delegate to apply the selection.
            VoxelStageViewModel? voxel = m_stageViewModel.VoxelView;
            System.Action<MediaSlot> volumeSwitch = voxel != null
                ? a => voxel.Model.setVolumeMedia(a)
                : a => m_stageViewModel.Model.MediaZone1.Media = a;
            // The change goes through the stage's executeCommand with the console's EvaluateLock,
            // rather than being written to the zone here.
            m_stageViewModel.executeCommand(new SelectBaseMediaCommand(
                m_stageViewModel.Model, slot, m_mediaManager, m_stageViewModel.MainView.Console.EvaluateLock, keepLayers, volumeSwitch));
            Model.Diagnostics.Log.Info("[LiveVM] applyMediaSelection slot=" + slot?.Id
                + " keepLayers=" + keepLayers + " stageId=" + m_stageViewModel.Model.ID);
            // After the command runs, the thumbnails, bank selection and rows are brought up to
            // date in that order.
            refreshLayerThumbnails();
            updateMediaBankSelection();
            rebuildLayers();
        }

        /// <summary>Open the media picker to replace the BASE (bottom) layer's media,
        /// keeping every extra layer (the effect on top).</summary>
        public void pickBaseMedia(EffectLayerViewModel baseRow)
        {
            // Only an editable base row opens the picker. It preselects zone A's media, or nothing
            // (-1) when zone A is empty. A cancelled dialog or an id outside the slot range
            // changes nothing.
            if (baseRow == null || !baseRow.IsBase || baseRow.IsReadOnly) return;
            var w = new MediaSelectorWindow(m_mediaManager, m_mediaManager.Slots, false);
            w.ShowClearButton = false;
            w.SelectedSlotId = m_stageViewModel.Model.MediaZone1?.Media?.Id ?? -1;
            if (w.ShowDialog() != true) return;
            int picked = w.SelectedSlotId;
            if (picked < 0 || picked >= m_mediaManager.NbSlots) return;
            setBaseMediaKeepingLayers(m_mediaManager.getSlot(picked));
        }

        /// <summary>Open the media picker to replace an EXTRA layer's media.</summary>
        public void pickMediaForLayer(EffectLayerViewModel layer)
        {
            // Only an editable extra row opens the picker. Read-only rows belong to a baked stack.
            if (layer == null || layer.IsBase || layer.IsReadOnly) return;
            var w = new MediaSelectorWindow(m_mediaManager, m_mediaManager.Slots, false);
            w.ShowClearButton = false;
            // Highlight the layer's current media so the user sees what they're replacing.
            var effectModel = layer.Model;
            w.SelectedSlotId = effectModel?.Media?.Id ?? -1;
            if (w.ShowDialog() != true) return;
            int picked = w.SelectedSlotId;
            if (picked < 0 || picked >= m_mediaManager.NbSlots) return;
            // The slot is assigned directly on the layer model; then that row and every row's
            // thumbnail are refreshed.
            layer.Model.Media = m_mediaManager.getSlot(picked);
            layer.refreshMedia();
            refreshLayerThumbnails();
            Model.Diagnostics.Log.Debug("Picked media " + picked + " for layer "
                + layer.Model?.Name);
        }


        /// <summary>Edit the parameters of an extra layer's media.</summary>
        public void editLayerParameters(EffectLayerViewModel layer)
        {
            // Only editable extra rows qualify, and a media without a Configuration only gets an
            // info message.
            if (layer == null || layer.IsBase || layer.IsReadOnly) return;

            Configuration? conf = layer.Model?.Media?.Source?.RemotelyControllable?.Configuration;
            if (conf == null)
            {
                m_stageViewModel.MainView.EventHandler.onInfo("Parameters", "This media has no parameters to edit.");
                return;
            }

            // Dedicated dialog for the layer's parameters.
            var dlg = new MahApps.Metro.Controls.MetroWindow();
            dlg.Title = "Parameters";
            dlg.SizeToContent = SizeToContent.Height;
            dlg.Width = 380;
            dlg.MaxHeight = 600;
            dlg.ResizeMode = ResizeMode.NoResize;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.ShowInTaskbar = false;
            dlg.Owner = System.Windows.Application.Current?.MainWindow;
            var content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new System.Windows.Thickness(10)
            };
            var conf2 = new AnimationMediaSourceConfigurationControl();
            conf2.DataContext = conf;
            content.Content = conf2;
            dlg.Content = content;
            var resEdit = System.Windows.Application.Current?
                .TryFindResource("metroAppWindowCustomStyle") as System.Windows.Style;
            if (resEdit != null) dlg.Style = resEdit;
            dlg.ShowDialog();
        }
        /// <summary>
        /// True only on a 3D stage in Output mode; the PreviewMode setter raises it on every mode
        /// change.
        /// </summary>
        public bool Show3DVolumePreview => m_stageViewModel.Is3D && IsPreviewOutput;

        public void selectMedia2(MediaSlot slot)
        {
            // Writes zone B's media directly, without a command.
            m_stageViewModel.Model.MediaZone2.Media = slot;
        }

        private bool isCompositeFromThisStage(Model.Media.MediaSlot? slot)
        {
            var c = slot?.Source as Model.Media.CompositeMediaSource;
            // A null slot or a non-composite source gives false. Otherwise it is true only when
            // the non-empty OriginStageId equals this stage's ID.
            return c != null && !string.IsNullOrEmpty(c.OriginStageId) && c.OriginStageId == m_stageViewModel.Model.ID;
        }
        public void OpenBigLivePreview()
        {
            m_stageViewModel.MainView.OpenBigLivePreview(Stage);
        }
        public void reverseCrossfade()
        {
            m_stageViewModel.Model.reverseCrossfade();
        }
        public void crossfade(double targetPosition)
        {
            // The model receives the target position; CrossfadeValue follows only once
            // refreshMediaControls sees the new FadePosition.
            m_stageViewModel.Model.crossfade(targetPosition);
        }


        /// <summary>
        /// Static and shared by every instance. Tile i was built for slot i, because the
        /// constructor filled both banks in slot order.
        /// </summary>
        private static ObservableCollection<MediaButtonViewModel> m_mediaBank1 = new ObservableCollection<MediaButtonViewModel>();
        private static ObservableCollection<MediaButtonViewModel> m_mediaBank2 = new ObservableCollection<MediaButtonViewModel>();

        /// <summary>Attach the shared media banks to this stage and select its zone media.</summary>
        public void selectThisViewModelForMedia()
        {
            // The banks are indexed by position, so they must hold at least NbSlots tiles. Bank
            // 1's IsSelected from zone A is then overwritten by updateMediaBankSelection, which
            // marks the chosen media instead. A missing zone media (-1) matches no tile and leaves
            // the zone tile null.
            int media1 = m_stageViewModel.Model.MediaZone1.Media?.Id ?? -1;
            int media2 = m_stageViewModel.Model.MediaZone2.Media?.Id ?? -1;
            for (int i = 0; i < m_mediaManager.NbSlots; i++)
            {
                MediaButtonViewModel tuile1 = m_mediaBank1[i];
                tuile1.setStage(m_stageViewModel);
                tuile1.IsSelected = i == media1;
                MediaButtonViewModel tuile2 = m_mediaBank2[i];
                tuile2.setStage(m_stageViewModel);
                tuile2.IsSelected = i == media2;
            }
            MediaZone1 = m_mediaBank1.FirstOrDefault(a => a.Model.Id == media1);
            MediaZone2 = m_mediaBank2.FirstOrDefault(a => a.Model.Id == media2);
            updateMediaBankSelection();
        }

        public double MediaLiveThumbnailSize
        {
            // Stored on the main view, so all instances share the same thumbnail size.
            get { return m_stageViewModel.MainView.MediaLiveThumbnailSize; }
            set
            {
                if (MediaLiveThumbnailSize == value) return;
                m_stageViewModel.MainView.MediaLiveThumbnailSize = value;
                OnPropertyChanged(nameof(MediaLiveThumbnailSize));
            }
        }

        /// <summary>
        /// The argument is not read; updateMediaBankSelection takes zone A's media from the stage
        /// model.
        /// </summary>
        private void updateMediaZone1(MediaZone? zone)
        {
            updateMediaBankSelection();
        }
        /// <summary>
        /// Example: zone B playing slot 4 marks only tile 4 in bank 2 and makes it MediaZone2. An
        /// empty zone (-1) unmarks all tiles and sets MediaZone2 to null.
        /// </summary>
        private void updateMediaZone2(MediaZone zone)
        {
            int mediaId = zone.Media?.Id ?? -1;
            foreach (MediaButtonViewModel tuile in m_mediaBank2)
            {
                tuile.IsSelected = tuile.Model.Id == mediaId;
            }
            MediaZone2 = m_mediaBank2.FirstOrDefault(a => a.Model.Id == mediaId);
        }

        private void Model_CrossfadeMsChanged(ELM.Model.Stage stage)
        {
            OnPropertyChanged(nameof(TransitionSeconds));
        }
        private void Model_OpacityChanged(ELM.Model.Stage stage)
        {
            OnPropertyChanged(nameof(Intensity));
            OnPropertyChanged(nameof(IntensityStr));
        }
        /// <summary>
        /// Each string is one channel of the model's colour filter in the current culture; they are
        /// raised only from refresh.
        /// </summary>
        public string RedFilterStr => m_stageViewModel.Model.ColorFilter.R.ToString(System.Globalization.CultureInfo.CurrentCulture);
        public string GreenFilterStr => m_stageViewModel.Model.ColorFilter.G.ToString(System.Globalization.CultureInfo.CurrentCulture);
        public string BlueFilterStr => m_stageViewModel.Model.ColorFilter.B.ToString(System.Globalization.CultureInfo.CurrentCulture);
        /// <summary>
        /// Reads and writes go through the stage view model rather than the model.
        /// </summary>
        public Color ColorFilter
        {
            get => m_stageViewModel.ColorFilter;
            set => m_stageViewModel.ColorFilter = value;
        }

        private void Model_ColorFilterChanged(ELM.Model.Stage stage)
        {
            // Only a flag is set here; the next refresh call raises the three channel strings.
            m_colorFilterChanged = true;
        }

        private void Model_SpeedChanged(ELM.Model.Stage stage)
        {
            OnPropertyChanged(nameof(Speed));
            OnPropertyChanged(nameof(SpeedStr));
        }

        private void Model_TargetCCTChanged(ELM.Model.Stage stage)
        {
            OnPropertyChanged(nameof(TargetCCT));
            OnPropertyChanged(nameof(TargetCCTStr));
        }

        #endregion
        #region Layers (EffectLayer tree driven by the Stage model)
        /// <summary>The Live panel's view of the active stage's layer stack.</summary>
        public ObservableCollection<EffectLayerViewModel> Layers => m_layers;
        /// <summary>True if the stage has a user-editable stack (UI gate).</summary>
        public bool HasLayers => m_layers.Count > 1;
        /// <summary>Number of layers (0 when no user-editable stack).</summary>
        public int LayerCount => m_layers.Count;
        /// <summary>String for the badge overlay (empty when 0 layers).</summary>
        public string LayerCountBadge => m_layers.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
        /// <summary>The highlighted layer, shown by the layer preview.</summary>
        public EffectLayerViewModel? ActiveLayer
        {
            // The setter compares by reference, so assigning the same row is a no-op. It moves the
            // IsActive flag from the old row to the new one, then updates bank selection and the
            // layer preview bitmap.
            get { return m_activeLayer; }
            set
            {
                if (ReferenceEquals(m_activeLayer, value)) return;
                if (m_activeLayer != null) m_activeLayer.IsActive = false;
                m_activeLayer = value;
                if (m_activeLayer != null) m_activeLayer.IsActive = true;
                OnPropertyChanged(nameof(ActiveLayer));
                OnPropertyChanged(nameof(HasActiveLayer));
                updateMediaBankSelection();
                refreshActiveLayerBitmap();
            }
        }
        /// <summary>
        /// Backing field for ActiveLayer. rebuildLayers also writes it directly when it recreates
        /// the rows.
        /// </summary>
        private EffectLayerViewModel? m_activeLayer;

        /// <summary>True when a layer is highlighted.</summary>
        public bool HasActiveLayer => m_activeLayer != null;

        /// <summary>The stage's layer preview bitmap, null when no layer is highlighted.</summary>
        public BitmapSource? ActiveLayerBitmap
        {
            get
            {
                // The bitmap belongs to the stage, not to the row. It shows whatever the last
                // refreshLayerPreview rendered, normally through tickLayerPreview.
                if (m_activeLayer == null) return null;
                return m_stageViewModel.LayerPreviewBitmap;
            }
        }

        public void refreshActiveLayerBitmap()
        {
            OnPropertyChanged(nameof(ActiveLayerBitmap));
        }

        public BitmapSource? OutputPreviewBitmap => m_stageViewModel.OutputPreviewBitmap;
        public BitmapSource? OutputWireBitmap => m_stageViewModel.OutputWireBitmap;

        /// <summary>Refresh the output preview while the preview is in Output mode.</summary>
        public void tickOutputPreview()
        {
            // Does nothing outside Output mode, so callers can call it on every tick.
            if (!IsPreviewOutput) return;
            m_stageViewModel.refreshOutputWirePreview();
            OnPropertyChanged(nameof(OutputWireBitmap));
        }

        /// <summary>Refresh the highlighted layer's preview while the preview is in Layer mode.
        /// The base row shows the most active zone; an extra layer is evaluated first.</summary>
        public void tickLayerPreview()
        {
            // Does nothing outside Layer mode or without a highlighted row. An extra layer without
            // media is skipped, and an extra layer is evaluated at the stage's speed so its zone
            // holds a current frame before rendering.
            if (!IsPreviewLayer || m_activeLayer == null) return;
            MediaZone? zone;
            if (m_activeLayer.IsBase)
            {
                zone = m_stageViewModel.Model.MostActiveZone ?? m_stageViewModel.Model.MediaZone1;
            }
            else
            {
                EffectLayer? layer = m_activeLayer.Model;
                if (layer?.Media == null) return;
                layer.evaluate(m_stageViewModel.Model.Speed);
                zone = layer.Zone;
            }
            if (zone == null) return;
            m_stageViewModel.refreshLayerPreview(zone);
            OnPropertyChanged(nameof(ActiveLayerBitmap));
        }

        /// <summary>If the active media bank target (zone 1) or chosen media changed, update which slot is IsSelected.</summary>
        private void updateMediaBankSelection()
        {
            // Bank 1 marks the chosen media; MediaZone1 follows zone A's media.
            int deckAId = Stage.Model.MediaZone1.Media?.Id ?? -1;
            // Example: zone A plays slot 2 while slot 5 is chosen. Tile 5 is then IsSelected,
            // MediaZone1 is tile 2 and CurrentMedia1 is tile 5.
            int chosenId = Stage.Model.CurrentMediaSlot?.Id ?? -1;
            foreach (MediaButtonViewModel tuile in m_mediaBank1)
            {
                tuile.IsSelected = tuile.Model.Id == chosenId;
            }
            MediaZone1 = m_mediaBank1.FirstOrDefault(a => a.Model.Id == deckAId);
            CurrentMedia1 = m_mediaBank1.FirstOrDefault(a => a.Model.Id == chosenId);
        }

        /// <summary>True when the panel shows a baked stack (a Media Bank active media)
        /// rather than the live base + ExtraLayers; its rows are informational only.</summary>
        public bool IsViewingBakedStack => m_viewingBakedStack;
        private bool m_viewingBakedStack;

        /// <summary>True when the panel has user-editable rows (not a baked-stack view).</summary>
        public bool HasEditableLayers => HasLayers && !m_viewingBakedStack;

        /// <summary>True when the user can add/apply/move/delete layers right now.</summary>
        public bool CanEditLayers => !m_viewingBakedStack;

        private ELM.Model.Media.MediaSlot? resolveSlot(int id)
        {
            // Gives null when there is no MediaManager.
            return m_mediaManager?.getSlotOrNull(id);
        }

        private void rebuildLayers()
        {
            // Rows are recreated, so the highlight is remembered first: the base row by flag, an
            // extra row by model reference. m_activeLayer is reset directly rather than through
            // ActiveLayer, so no bank update or bitmap refresh runs here. Baked-stack rows never
            // get the highlight back.
            bool wasActiveBase = m_activeLayer != null && m_activeLayer.IsBase;
            EffectLayer? prevActiveExtra = m_activeLayer != null && !m_activeLayer.IsBase ? m_activeLayer.Model : null;
            m_layers.Clear();
            m_activeLayer = null;
            m_viewingBakedStack = false;
            var extras = m_stageViewModel.Model.ExtraLayers;
            if (extras.Count > 0)
            {
                // Rows are listed top first. For example, ExtraLayers [L0, L1, L2] give rows L2,
                // L1, L0 and then the base row last.
                for (int i = extras.Count - 1; i >= 0; i--)
                {
                    var vm = new EffectLayerViewModel(extras[i]);
                    if (ReferenceEquals(extras[i], prevActiveExtra)) { vm.IsActive = true; m_activeLayer = vm; }
                    m_layers.Add(vm);
                }
                var baseVm = new EffectLayerViewModel(m_stageViewModel.Model);
                if (wasActiveBase) { baseVm.IsActive = true; m_activeLayer = baseVm; }
                m_layers.Add(baseVm);
            }
            else
            {
                var activeZone = m_stageViewModel.Model.MostActiveZone ?? m_stageViewModel.Model.MediaZone1;
                // A baked stack gives read-only rows: non-base entries in reverse order, then only
                // the first base entry. Each row resolves its media from SlotId.
                // m_viewingBakedStack makes CanEditLayers false until the next rebuild.
                if (activeZone?.Media?.Source is CompositeMediaSource comp)
                {
                    m_viewingBakedStack = true;
                    var stackLayers = comp.Layers;
                    // Rows of the baked stack: top layer first, base last.
                    for (int i = stackLayers.Count - 1; i >= 0; i--)
                    {
                        if (!stackLayers[i].IsBase)
                            m_layers.Add(new EffectLayerViewModel(stackLayers[i], resolveSlot(stackLayers[i].SlotId)));
                    }
                    foreach (var li in stackLayers)
                    {
                        if (li.IsBase)
                        {
                            m_layers.Add(new EffectLayerViewModel(li, resolveSlot(li.SlotId)));
                            break;
                        }
                    }
                }
                else
                {
                    // With no extras and no composite, only the live base row is shown, so
                    // HasLayers is false.
                    var baseVm = new EffectLayerViewModel(m_stageViewModel.Model);
                    if (wasActiveBase) { baseVm.IsActive = true; m_activeLayer = baseVm; }
                    m_layers.Add(baseVm);
                }
            }
            // Every count and gate derived from the rows is raised together, so the bindings see
            // one consistent state.
            OnPropertyChanged(nameof(Layers));
            OnPropertyChanged(nameof(HasLayers));
            OnPropertyChanged(nameof(HasEditableLayers));
            OnPropertyChanged(nameof(CanEditLayers));
            OnPropertyChanged(nameof(LayerCount));
            OnPropertyChanged(nameof(LayerCountBadge));
            OnPropertyChanged(nameof(IsViewingBakedStack));
        }

        /// <summary>Runs a layer mutation under the console's evaluate lock, so it cannot
        /// interleave with a stack evaluation; runs it directly when there is no console.</summary>
        private void mutateLayersLocked(Action a)
        {
            var c = m_stageViewModel?.MainView?.Console;
            if (c != null) { lock (c.EvaluateLock) a(); }
            else                             { a(); }
        }

        /// <summary>Append a new top layer and return its row, null if none was found.</summary>
        public EffectLayerViewModel? addLayer()
        {
            EffectLayerViewModel? vm = null;
            mutateLayersLocked(() =>
            {
                // The row is looked up inside the lock right after the model adds the layer. It is
                // found only if the rows were rebuilt by then; otherwise the method returns null.
                var model = m_stageViewModel.Model.addLayer();
                vm = m_layers.FirstOrDefault(a => ReferenceEquals(a.Model, model));
            });
            Model.Diagnostics.Log.Debug("addLayer: ExtraLayers now " + m_layers.Count);
            return vm;
        }

        /// <summary>Delete a user layer (not the base). If it was
        /// the active layer, clears the highlight.</summary>
        public void removeLayer(EffectLayerViewModel vm)
        {
            if (vm == null || vm.IsBase || vm.IsReadOnly) return;
            // The highlight is cleared first, while the row still exists, so the setter resets
            // that row, bank selection and the bitmap.
            if (ReferenceEquals(m_activeLayer, vm)) ActiveLayer = null;
            mutateLayersLocked(() => m_stageViewModel.Model.removeLayer(vm.Model));
        }

        /// <summary>Drop every extra layer so the stage falls back to the base media alone.</summary>
        public void clearLayers()
        {
            // Returns when there is at most one row. A highlighted base row keeps its highlight,
            // and only an extra one is cleared.
            if (!HasLayers) return;
            if (m_activeLayer != null && !m_activeLayer.IsBase) ActiveLayer = null;
            mutateLayersLocked(() => m_stageViewModel.Model.clearLayers());
        }

        /// <summary>Move one step up (next index in ExtraLayers). Not the base.</summary>
        public void moveLayerUp(EffectLayerViewModel vm)
        {
            if (vm == null || vm.IsBase || vm.IsReadOnly) return;
            mutateLayersLocked(() =>
            {
                // idx + 1 moves the layer toward the end of ExtraLayers, which the rows show
                // higher, because they list the top first. Index limits are left to the model's
                // moveLayer.
                var list = m_stageViewModel.Model.ExtraLayers.ToList();
                int idx = list.IndexOf(vm.Model);
                m_stageViewModel.Model.moveLayer(vm.Model, idx + 1);
            });
        }

        /// <summary>Move one step down (previous index in ExtraLayers). Not the base.</summary>
        public void moveLayerDown(EffectLayerViewModel vm)
        {
            if (vm == null || vm.IsBase || vm.IsReadOnly) return;
            mutateLayersLocked(() =>
            {
                // idx - 1 moves toward the start of ExtraLayers, which is shown lower, closer to
                // the base row.
                var list = m_stageViewModel.Model.ExtraLayers.ToList();
                int idx = list.IndexOf(vm.Model);
                m_stageViewModel.Model.moveLayer(vm.Model, idx - 1);
            });
        }

        /// <summary>Move dragged to target's position (drag-reorder of the layer rows).</summary>
        public void moveLayerToTarget(EffectLayerViewModel dragged, EffectLayerViewModel target)
        {
            if (dragged == null || target == null || dragged == target) return;
            if (dragged.IsBase || target.IsBase || dragged.IsReadOnly || target.IsReadOnly) return;
            // Both rows must be distinct editable extras present in ExtraLayers. Example: di 1 and
            // ti 3 run moveLayerUp twice, and each step takes the lock separately.
            var extras = m_stageViewModel.Model.ExtraLayers.ToList();
            int di = extras.IndexOf(dragged.Model);
            int ti = extras.IndexOf(target.Model);
            if (di < 0 || ti < 0 || di == ti) return;
            // Shift one step at a time toward the target.
            if (ti > di) { for (int i = di; i < ti; i++) moveLayerUp(dragged); }
            else         { for (int i = di; i > ti; i--) moveLayerDown(dragged); }
        }

        /// <summary>Reload each row's thumbnail (after a media selection / reorder).</summary>
        public void refreshLayerThumbnails()
        {
            // Reloads the media and thumbnail of every current row, including the base row.
            foreach (var l in m_layers) l.refreshMedia();
        }

        #endregion
        #region Preview mode - media vs layer (simplified UX)
        /// <summary>Current LIVE preview mode. Media = selected media, Layer = selected layer, Output = stack.</summary>
        public EPreviewMode PreviewMode
        {
            get { return m_previewMode; }
            set
            {
                // An unchanged mode raises nothing. A change raises every mode-derived flag,
                // including Show3DVolumePreview, before notifying PreviewModeChanged listeners.
                if (m_previewMode == value) return;
                m_previewMode = value;
                OnPropertyChanged(nameof(PreviewMode));
                OnPropertyChanged(nameof(IsPreviewMedia));
                OnPropertyChanged(nameof(IsPreviewLayer));
                OnPropertyChanged(nameof(IsPreviewOutput));
                OnPropertyChanged(nameof(Show3DVolumePreview));
                PreviewModeChanged?.Invoke(this);
            }
        }
        /// <summary>
        /// Starts in Output mode, the full stack preview.
        /// </summary>
        private EPreviewMode m_previewMode = EPreviewMode.Output;
        /// <summary>True when the preview is in Media mode (selected, playing clip).</summary>
        public bool IsPreviewMedia => m_previewMode == EPreviewMode.Media;

        /// <summary>True when the preview is in Layer mode (selected layer).</summary>
        public bool IsPreviewLayer => m_previewMode == EPreviewMode.Layer;

        /// <summary>True when the preview is in Output mode (full stack preview).</summary>
        public bool IsPreviewOutput => m_previewMode == EPreviewMode.Output;
        public void setPreviewMode(EPreviewMode mode)
        {
            // Same as setting PreviewMode, so the same notifications and event apply.
            PreviewMode = mode;
        }

        /// <summary>Bake the entire layer stack (base + extras) into a new user MediaSlot.
        /// The thumbnail is a fresh render of the output preview, or else the given preview frame.</summary>
        public void saveStackAsNewMedia(System.Windows.Media.Imaging.BitmapSource? previewThumbnail = null)
        {
            var model = m_stageViewModel.Model;
            // Only a stage with extra layers can be baked; without them the user just gets an info
            // message.
            if (!model.HasExtraLayers)
            {
                m_stageViewModel.MainView.EventHandler.onInfo("Save", "Nothing to save (no extra layers).");
                return;
            }
            // Re-render the composited output for the thumbnail.
            System.Windows.Media.Imaging.BitmapSource? thumb = null;
            try
            {
                // A volume stage evaluates its media under the console's evaluate lock, at the
                // console's play time with 1.0 as the last argument, before the output preview is
                // rendered.
                if (m_stageViewModel.VoxelView != null)
                {
                    // A volume stage evaluates its media under the console's lock first.
                    lock (m_stageViewModel.MainView.Console.EvaluateLock)
                    {
                        model.evaluateMediaNeeded(m_stageViewModel.MainView.Console.PlayTimeMs, 1.0);
                    }
                }
                m_stageViewModel.refresh();
                m_stageViewModel.refreshOutputPreview(model.ExtraLayers);
                var tbImg = m_stageViewModel.OutputPreviewBitmap;
                if (tbImg != null)
                {
                    // The render is copied into a frozen WriteableBitmap, so later redraws of the
                    // stage's shared preview bitmap do not change the thumbnail, and the frozen
                    // copy can be read from any thread.
                    var wbThumb = new System.Windows.Media.Imaging.WriteableBitmap(tbImg);
                    wbThumb.Freeze();
                    thumb = wbThumb;
                }
            }
            catch (Exception ex) { Model.Diagnostics.Log.Debug("[Live] thumb re-render failed: " + ex.Message); }
            // Fall back to the preview's last real frame.
            if (thumb == null) { thumb = previewThumbnail; }

            // A null result means the bake failed; the user is told and nothing else changes.
            var slot = model.bakeStackToNewMedia(m_mediaManager, thumb);
            if (slot == null)
            {
                m_stageViewModel.MainView.EventHandler.onInfo("Save", "Save failed, see log.");
                return;
            }
            // The log records where the thumbnail came from: a fresh render, the passed preview
            // frame, or none.
            Model.Diagnostics.Log.Info("[Alvorio] Live Media saved as Media #" + slot.Id + " thumb="
                + (thumb != null ? (ReferenceEquals(thumb, previewThumbnail) ? "liveframe" : "render") : "noneAtAll"));
            // Slot ids start at 0, so the message shows id + 1; for example, slot id 4 appears as
            // Media 5.
            m_stageViewModel.MainView.EventHandler.onInfo("Save",
                "Stack saved as Media " + (slot.Id + 1) + ". It appears in your Media Bank and stays in this Live state.");
        }
        #endregion

        #region Constants        
        /// <summary>
        /// Height cap for a collapsed zone configuration expander.
        /// </summary>
        private const double CONFIG_EXPANDER_HEIGHT = 35;
        #endregion
        #region Fields
        /// <summary>
        /// Media id of the most active zone as of the last refreshMediaControls call; -1 means
        /// none.
        /// </summary>
        private int m_lastActiveMediaId = -1;
        /// <summary>
        /// Chosen media id as of the last refreshMediaControls call; -1 means none.
        /// </summary>
        private int m_lastChosenMediaId = -1;
        /// <summary>
        /// Copy of the model's FadePosition, updated only by refreshMediaControls and returned by
        /// CrossfadeValue.
        /// </summary>
        private double m_crossfade = 0.0;
        /// <summary>
        /// The rows, rebuilt as a whole by rebuildLayers and never edited row by row.
        /// </summary>
        private readonly ObservableCollection<EffectLayerViewModel> m_layers = new();
        private StageViewModel m_stageViewModel;
        private MediaManager m_mediaManager;
        /// <summary>
        /// Set by Model_ColorFilterChanged and cleared by refresh, once it has raised the channel
        /// strings.
        /// </summary>
        private bool m_colorFilterChanged = false;
        /// <summary>
        /// Bank 1 tile for zone A's media, or null.
        /// </summary>
        private MediaButtonViewModel? m_mediaZone1;
        /// <summary>
        /// Bank 1 tile for the stage's chosen media, or null.
        /// </summary>
        private MediaButtonViewModel? m_currentMedia1;
        /// <summary>
        /// Bank 2 tile for zone B's media, or null.
        /// </summary>
        private MediaButtonViewModel? m_mediaZone2;
        #endregion
    }
}
