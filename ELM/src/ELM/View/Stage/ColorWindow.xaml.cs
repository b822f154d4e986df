/*
 * Edits a brightness percentage plus temperature and tint offsets for a list of strips, and
 * applies every change straight to their models. The nested view model is the DataContext. Each of
 * its property setters raises its change notification, then calls updateStrips, which writes all
 * three values to every strip's Model and raises ValuesChanged. The window restores its position
 * from a static store when it is built and saves it on close, so a new window opens where the last
 * one was. Reset drives the same setters back to 100, 0 and 0.
 */
using ELM.ViewModel.Stage;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ELM.View.Stage
{
    /// <summary>
    /// Interaction logic for ColorCorrectionWindow.xaml
    /// </summary>
    public partial class ColorCorrectionWindow : MahApps.Metro.Controls.MetroWindow
    {
        public class ViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
        {
            // Color correction

            private float m_i = 0f;
            private float m_temperatureAdjust = 0f;
            private float m_tintAdjust = 0f;
            private List<StripViewModel> m_strips;

            public event EventHandler<ViewModel>? ValuesChanged;

            public ViewModel(List<StripViewModel> strips)
            {
                m_strips = strips;
            }

            /// <summary>
            /// Assigns the fields directly, so no change notification is raised and nothing is
            /// pushed to the strips. The incoming intensity is a fraction and is stored as a
            /// percent: 0.75 becomes 75.
            /// </summary>
            public void setInitialRawIntensity(float i, float temperatureAdjust, float tintAdjust)
            {
                m_i = i * 100f;
                m_temperatureAdjust = temperatureAdjust;
                m_tintAdjust = tintAdjust;
            }

            public float IntensityPercent
            {
                get => m_i;
                set
                {
                    m_i = value;
                    OnPropertyChanged(nameof(IntensityPercent));
                    updateStrips();
                }
            }

            public float TemperatureAdjust
            {
                get => m_temperatureAdjust;
                set
                {
                    m_temperatureAdjust = value;
                    OnPropertyChanged(nameof(TemperatureAdjust));
                    updateStrips();
                }
            }

            public float TintAdjust
            {
                get => m_tintAdjust;
                set
                {
                    m_tintAdjust = value;
                    OnPropertyChanged(nameof(TintAdjust));
                    updateStrips();
                }
            }

            private void updateStrips()
            {
                foreach (StripViewModel strip in m_strips)
                {
                    // Converts the percent back to a multiplier, so 75 becomes 0.75 and the reset
                    // value 100 becomes 1.
                    strip.Model.IntensityMult = m_i / 100f;
                    strip.Model.TemperatureAdjust = m_temperatureAdjust;
                    strip.Model.TintAdjust = m_tintAdjust;
                }
                ValuesChanged?.Invoke(this, this);
            }
        }

        private ViewModel m_viewModel;
        private List<ELM.ViewModel.Stage.StripViewModel> m_strips;
        /// <summary>
        /// Static, so one saved position is shared by every instance of this window.
        /// </summary>
        private static ViewConstants.WindowPosition m_position = new ViewConstants.WindowPosition();

        public ColorCorrectionWindow(List<ELM.ViewModel.Stage.StripViewModel> strips)
        {
            InitializeComponent();
            m_position.restore(this);
            m_viewModel = new ViewModel(strips);
            DataContext = m_viewModel;
            m_strips = strips;

            resetBtn.Click += ResetBtn_Click;
            closeBtn.Click += CloseBtn_Click;

            intensityBox.setFocus();
            this.Loaded += ColorCorrectionWindow_Loaded;
            this.Closed += ColorCorrectionWindow_Closed;
        }

        private void ColorCorrectionWindow_Closed(object? sender, EventArgs a)
        {
            m_position.save(this);
        }

        private void ColorCorrectionWindow_Loaded(object sender, RoutedEventArgs a)
        {
            // Runs after layout, so RenderSize holds the real height; pinning both the minimum and
            // maximum to it stops vertical resizing.
            this.MinHeight = this.MaxHeight = this.RenderSize.Height;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs a)
        {
            Close();
        }

        public ViewModel Result => m_viewModel;

        private void ResetBtn_Click(object sender, RoutedEventArgs a)
        {
            // Each assignment runs updateStrips on its own, so the strips are written and
            // ValuesChanged fires three times, the first time with intensity reset but the old
            // temperature and tint still in place.
            Result.IntensityPercent = 100f;
            Result.TemperatureAdjust = 0f;
            Result.TintAdjust = 0f;
        }
    }
}
