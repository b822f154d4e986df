/*
 * Drives a live control panel for one stage: two banks of media buttons, one per media zone, a
 * crossfader between the zones, intensity, speed, transition time and an RGB colour filter. The
 * constructor subscribes to the stage model's change events and builds a button for each media
 * slot in both banks. The handlers turn model changes into property notifications and keep each
 * bank's selection matched to its zone's media. Setters write straight to the stage model, whose
 * events come back as notifications. The crossfader position is pulled from the model by refresh,
 * which the caller has to invoke repeatedly. Cleanup detaches every handler, including those of
 * each button.
 */
using TalmeZa.Model.Media;
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalmeZa.ViewModel.Live
{
    public class LiveViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// A button for one media slot that follows the slot's current source, so a swapped source
        /// or a new thumbnail on that source raises Thumbnail again.
        /// </summary>
        public class MediaButtonViewModel : GalaSoft.MvvmLight.ViewModelBase
        {
            private bool m_isSelected;
            private MediaSlot m_slot;
            private MediaSource m_source;

            public MediaButtonViewModel(MediaSlot slot)
            {
                m_slot = slot;
                // Running the handler before subscribing hooks the thumbnail event of the source
                // already in the slot; the handler ignores the reason passed.
                slot_SourceChange(slot, MediaSlot.ESourceChangeReason.updated);
                m_slot.SourceChange += slot_SourceChange;
            }

            public MediaSlot Model
            {
                get
                {
                    return m_slot;
                }
            }

            public bool IsSelected
            {
                get
                {
                    return m_isSelected;
                }
                set
                {
                    if (m_isSelected == value) return;
                    m_isSelected = value;
                    RaisePropertyChanged("IsSelected");
                }
            }

            public String MediaIdStr
            {
                get
                {
                    return View.ViewConstants.formatMediaIdStr(m_slot.Id);
                }
            }

            public BitmapSource Thumbnail
            {
                get
                {
                    // Null when the slot holds no source.
                    if (m_slot.Source != null)
                    {
                        return m_slot.Source.Thumbnail;
                    }
                    return null;
                }
            }

            /// <summary>
            /// Without this, the slot and the current source keep references to the button through
            /// their events.
            /// </summary>
            public override void Cleanup()
            {
                m_slot.SourceChange -= slot_SourceChange;
                if (m_source != null)
                {
                    m_source.ThumbnailChange -= m_source_ThumbnailChange;
                }
                base.Cleanup();
            }

            private void slot_SourceChange(MediaSlot slot, MediaSlot.ESourceChangeReason reason)
            {
                RaisePropertyChanged("Thumbnail");

                // Detaching from the previous source before attaching to the new one keeps each
                // button listening to one source at most; a null source leaves the button
                // detached.
                if (m_source != null)
                {
                    m_source.ThumbnailChange -= m_source_ThumbnailChange;
                }
                m_source = slot.Source;
                if (m_source != null)
                {
                    m_source.ThumbnailChange += m_source_ThumbnailChange;
                }
            }

            private void m_source_ThumbnailChange(MediaSource source)
            {
                RaisePropertyChanged("Thumbnail");
            }
        }

        /// <summary>
        /// The fade position last read from the model by refresh; CrossfadeValue returns this value
        /// rather than asking the model.
        /// </summary>
        private double m_crossfade;

        private Stage.StageViewModel m_stageViewModel;
        private MediaManager m_mediaManager;

        /// <summary>
        /// Selection is kept per zone, so each slot gets a button in both banks, and those two
        /// buttons listen to the same slot.
        /// </summary>
        private ObservableCollection<MediaButtonViewModel> m_mediaBank1 = new ObservableCollection<MediaButtonViewModel>();
        private ObservableCollection<MediaButtonViewModel> m_mediaBank2 = new ObservableCollection<MediaButtonViewModel>();

        private double m_previewWidth;
        private double m_previewHeight;

        public LiveViewModel(Stage.StageViewModel stageViewModel, MediaManager mediaManager, View.IMainView mainView)
        {
            m_stageViewModel = stageViewModel;
            m_mediaManager = mediaManager;
            stageViewModel.Model.MediaZone1.MediaChanged += MediaZone1_MediaChanged;
            stageViewModel.Model.MediaZone2.MediaChanged += MediaZone2_MediaChanged;
            stageViewModel.Model.OpacityChanged += Model_OpacityChanged;
            stageViewModel.Model.ColorFilterChanged += Model_ColorFilterChanged;

            stageViewModel.Model.CrossfadeMsChanged += Model_CrossfadeMsChanged;
            stageViewModel.Model.SpeedChanged += Model_SpeedChanged;

            // -1 stands for an empty zone, so no button in that bank starts selected; otherwise
            // the loop index is compared with the media Id.
            int media1Id = stageViewModel.Model.MediaZone1.Media != null ? stageViewModel.Model.MediaZone1.Media.Id : -1;
            int media2Id = stageViewModel.Model.MediaZone2.Media != null ? stageViewModel.Model.MediaZone2.Media.Id : -1;
            for (int i = 0; i < mediaManager.NbSlots; i++)
            {
                MediaButtonViewModel b1 = new MediaButtonViewModel(mediaManager.getSlot(i));
                b1.IsSelected = i == media1Id;
                MediaButtonViewModel b2 = new MediaButtonViewModel(mediaManager.getSlot(i));
                b2.IsSelected = i == media2Id;
                m_mediaBank1.Add(b1);
                m_mediaBank2.Add(b2);
            }

            // compute preview size
            double ratio = (double)stageViewModel.Width / (double)stageViewModel.Height;
            // Landscape stages are fitted to a width of 400 and portrait or square ones to a
            // height of 300, keeping the aspect ratio. For example, 1920×1080 gives a ratio of
            // 1.78 and so 400×225, while 600×800 gives 0.75 and so 225×300.
            if (ratio > 1)
            {
                m_previewWidth = 400;
                m_previewHeight = m_previewWidth / ratio;
            }
            else
            {
                m_previewHeight = 300;
                m_previewWidth = m_previewHeight * ratio;
            }
        }

        private double m_slidersHeight = 100;
        public double SlidersHeight
        {
            get
            {
                return m_slidersHeight;
            }
            set
            {
                if (m_slidersHeight == value)
                {
                    return;
                }
                m_slidersHeight = value;
                RaisePropertyChanged("SlidersHeight");
            }
        }

        public String RedFilterStr
        {
            get
            {
                return m_stageViewModel.Model.ColorFilter.R.ToString();
            }
        }

        public String GreenFilterStr
        {
            get
            {
                return m_stageViewModel.Model.ColorFilter.G.ToString();
            }
        }

        public String BlueFilterStr
        {
            get
            {
                return m_stageViewModel.Model.ColorFilter.B.ToString();
            }
        }

        public int RedFilter
        {
            get
            {
                return m_stageViewModel.Model.ColorFilter.R;
            }
            set
            {
                // Each channel setter rebuilds the whole Color from the model's other two
                // channels. In the default unchecked context the byte cast keeps only the low
                // byte, so 256 stores 0. The model's ColorFilterChanged then refreshes all six
                // filter properties.
                m_stageViewModel.Model.ColorFilter = Color.FromRgb((byte)value, m_stageViewModel.Model.ColorFilter.G, m_stageViewModel.Model.ColorFilter.B);
            }
        }

        public int GreenFilter
        {
            get
            {
                return m_stageViewModel.Model.ColorFilter.G;
            }
            set
            {
                m_stageViewModel.Model.ColorFilter = Color.FromRgb(m_stageViewModel.Model.ColorFilter.R, (byte)value, m_stageViewModel.Model.ColorFilter.B);
            }
        }

        public int BlueFilter
        {
            get
            {
                return m_stageViewModel.Model.ColorFilter.B;
            }
            set
            {
                m_stageViewModel.Model.ColorFilter = Color.FromRgb(m_stageViewModel.Model.ColorFilter.R, m_stageViewModel.Model.ColorFilter.G, (byte)value);
            }
        }

        private void Model_ColorFilterChanged(TalmeZa.Model.Stage stage)
        {
            RaisePropertyChanged("RedFilterStr");
            RaisePropertyChanged("GreenFilterStr");
            RaisePropertyChanged("BlueFilterStr");
            RaisePropertyChanged("RedFilter");
            RaisePropertyChanged("GreenFilter");
            RaisePropertyChanged("BlueFilter");
        }

        public void selectMedia1(MediaSlot slot)
        {
            // When the stage isn't active, an opacity of zero is raised to 1 and the fader is
            // moved to 0, the zone-1 end; selectMedia2 does the same with 1 for zone 2.
            m_stageViewModel.Model.MediaZone1.Media = slot;
            if (!m_stageViewModel.IsActive)
            {
                if (m_stageViewModel.Model.Opacity == 0)
                {
                    m_stageViewModel.Model.Opacity = 1;
                }
                CrossfadeValue = 0;
            }
        }

        public void selectMedia2(MediaSlot slot)
        {
            m_stageViewModel.Model.MediaZone2.Media = slot;
            if (!m_stageViewModel.IsActive)
            {
                if (m_stageViewModel.Model.Opacity == 0)
                {
                    m_stageViewModel.Model.Opacity = 1;
                }
                CrossfadeValue = 1;
            }
        }

        public void OpenBigLivePreview()
        {
            m_stageViewModel.MainView.OpenBigLivePreview(Stage);
        }

        public void executeCrossfade()
        {
            // Positions below 0.5 pass zone 2 and then zone 1 to the model's crossfade, while any
            // other position passes zone 1 first, so exactly 0.5 takes the second branch. The
            // position is the one refresh last pulled.
            if (m_crossfade < 0.5)
            {
                m_stageViewModel.Model.crossfade(m_stageViewModel.Model.MediaZone2, m_stageViewModel.Model.MediaZone1);
            }
            else
            {
                m_stageViewModel.Model.crossfade(m_stageViewModel.Model.MediaZone1, m_stageViewModel.Model.MediaZone2);
            }
        }

        public double TransitionSeconds
        {
            get
            {
                return m_stageViewModel.Model.CrossfadeMs / 1000.0;
            }
            set
            {
                // Seconds are stored as milliseconds: 1.5 becomes 1500, and the cast truncates, so
                // 0.0019 stores 1. An unchanged millisecond value skips the model write, and with
                // it the change event.
                int ms = (int)(value * 1000.0);
                if (ms == m_stageViewModel.Model.CrossfadeMs)
                {
                    return;
                }
                m_stageViewModel.Model.CrossfadeMs = ms;
            }
        }

        public double CrossfadeValue
        {
            get
            {
                return m_crossfade;
            }
            set
            {
                // Only the model's position is written here; m_crossfade catches up when refresh
                // next reads FadePosition.
                m_stageViewModel.Model.setFadePositionManually(value);
                RaisePropertyChanged("CrossfadeValue");
            }
        }

        public double Intensity
        {
            get
            {
                return m_stageViewModel.Model.Opacity;
            }
            set
            {
                // Intensity is the model's opacity; the equality guard avoids a model write and
                // notifications when a binding echoes the same value.
                if (m_stageViewModel.Model.Opacity == value)
                {
                    return;
                }
                m_stageViewModel.Model.Opacity = value;
                RaisePropertyChanged("Intensity");
                RaisePropertyChanged("IntensityStr");
            }
        }

        public String IntensityStr
        {
            get
            {
                // Truncates rather than rounds, so an opacity of 0.756 shows as "75%".
                return ((int)(Intensity * 100.0)) + "%";
            }
        }

        public double Speed
        {
            get
            {
                // The slider works in 0–100 and the model speed in 0–10. Model speeds above 1 go
                // through scale with the range pairs 1–10 and 50–100, and others with 0–1 and
                // 0–50, so slider 50 is where the two pairs meet. The setter applies the same
                // pairs the other way round.
                if (m_stageViewModel.Model.Speed > 1)
                {
                    return TalmeZa.Model.Constants.scale(m_stageViewModel.Model.Speed, 1, 10, 50, 100);
                }
                return TalmeZa.Model.Constants.scale(m_stageViewModel.Model.Speed, 0, 1, 0, 50);
            }
            set
            {
                if (value > 50)
                {
                    value = TalmeZa.Model.Constants.scale(value, 50, 100, 1, 10);
                }
                else
                {
                    value = TalmeZa.Model.Constants.scale(value, 0, 50, 0, 1);
                }
                m_stageViewModel.Model.Speed = value;
            }
        }

        public String SpeedStr
        {
            get
            {
                String spdStr = "{0:0.0}x";
                // When both zones run at the same speed, one line shows the stage speed. Otherwise
                // the placeholder is copied with "{0" replaced by "{1", giving a two-line
                // "{0:0.0}x\r{1:0.0}x" with one line per zone, for example "1.0x" and "2.0x".
                if (m_stageViewModel.Model.SpeedMediaZone1 == m_stageViewModel.Model.SpeedMediaZone2)
                {
                    return String.Format(spdStr, m_stageViewModel.Model.Speed);
                }
                return String.Format(spdStr + "\r" + spdStr.Replace("{0", "{1"), m_stageViewModel.Model.SpeedMediaZone1, m_stageViewModel.Model.SpeedMediaZone2);
            }
        }

        private void MediaZone1_MediaChanged(MediaZone zone, MediaSlot oldMedia)
        {
            foreach (MediaButtonViewModel button in m_mediaBank1)
            {
                // Matching is done by slot Id; an empty zone deselects every button in its bank.
                button.IsSelected = zone.Media != null && zone.Media.Id == button.Model.Id;
            }
        }

        private void MediaZone2_MediaChanged(MediaZone zone, MediaSlot oldMedia)
        {
            foreach (MediaButtonViewModel button in m_mediaBank2)
            {
                button.IsSelected = zone.Media != null && zone.Media.Id == button.Model.Id;
            }
        }

        private void Model_OpacityChanged(TalmeZa.Model.Stage stage)
        {
            RaisePropertyChanged("Intensity");
            RaisePropertyChanged("IntensityStr");
        }

        private void Model_CrossfadeMsChanged(TalmeZa.Model.Stage stage)
        {
            RaisePropertyChanged("TransitionSeconds");
        }

        private void Model_SpeedChanged(TalmeZa.Model.Stage stage)
        {
            RaisePropertyChanged("Speed");
            RaisePropertyChanged("SpeedStr");
        }

        public override void Cleanup()
        {
            m_stageViewModel.Model.MediaZone1.MediaChanged -= MediaZone1_MediaChanged;
            m_stageViewModel.Model.MediaZone2.MediaChanged -= MediaZone2_MediaChanged;
            m_stageViewModel.Model.OpacityChanged -= Model_OpacityChanged;
            m_stageViewModel.Model.ColorFilterChanged -= Model_ColorFilterChanged;

            m_stageViewModel.Model.CrossfadeMsChanged -= Model_CrossfadeMsChanged;
            m_stageViewModel.Model.SpeedChanged -= Model_SpeedChanged;

            // Each button holds its own slot and source subscriptions, so each one is cleaned up
            // separately.
            foreach (MediaButtonViewModel b1 in m_mediaBank1)
            {
                b1.Cleanup();
            }
            foreach (MediaButtonViewModel b2 in m_mediaBank2)
            {
                b2.Cleanup();
            }
            base.Cleanup();
        }

        public Stage.StageViewModel Stage
        {
            get
            {
                return m_stageViewModel;
            }
        }

        public void refresh()
        {
            // Called repeatedly by the owner; the stage refreshes first, and then the fade
            // position is copied in.
            m_stageViewModel.refresh();

            // fade
            if (m_stageViewModel.Model.FadePosition != m_crossfade)
            {
                m_crossfade = m_stageViewModel.Model.FadePosition;
                RaisePropertyChanged("CrossfadeValue");
            }
        }

        public ObservableCollection<MediaButtonViewModel> MediaBank1
        {
            get
            {
                return m_mediaBank1;
            }
        }

        public ObservableCollection<MediaButtonViewModel> MediaBank2
        {
            get
            {
                return m_mediaBank2;
            }
        }

        public double PreviewWidth
        {
            get
            {
                return m_previewWidth;
            }
        }

        public double PreviewHeight
        {
            get
            {
                return m_previewHeight;
            }
        }
    }
}
