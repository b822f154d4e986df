/*
 * Edits the console's LED preview colours. Each LEDPreviewColorInfo is wrapped in an
 * LEDColorViewModel, which writes intensity and temperature straight back to the model and marks
 * the main view as modified. The list is rebuilt from m_mainView.Console.LEDColors whenever the
 * control becomes visible, so init must have set the main view before that. The reset buttons act
 * on the wrappers built most recently.
 */
using static ELM.Model.Console;
using static ELM.Model.Constants;
using ELM.Model.Output;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ELM.View.Config {
    public partial class ColorsConfigControl : UserControl {
        private IMainView m_mainView;

        public ColorsConfigControl() {
            InitializeComponent();

            resetBtn.Click += ResetBtn_Click;
            IsVisibleChanged += Control_IsVisibleChanged;
        }

        private void ResetBtn_Click(object sender, RoutedEventArgs a) {
            foreach (LEDColorViewModel led in m_colors) {
                led.reset();
            }
        }

        public void init(IMainView mainView) {
            m_mainView = mainView;
        }

        List<LEDColorViewModel> m_colors = new List<LEDColorViewModel>();

        /// <summary>
        /// Reads the current console's colour list each time the control is shown instead of
        /// caching it; becoming hidden changes nothing.
        /// </summary>
        private void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a) {
            if (IsVisible == true) {
                m_colors = new List<LEDColorViewModel>();
                foreach (var ledInfo in m_mainView.Console.LEDColors) {
                    m_colors.Add(new LEDColorViewModel(ledInfo, m_mainView));
                }

                DataContext = m_colors;
            }
        }

        /// <summary>
        /// The button's Tag carries the LEDColorViewModel of its row, so one handler serves every
        /// row.
        /// </summary>
        private void WhiteButton_Click(object sender, RoutedEventArgs a) {
            ((sender as Button).Tag as LEDColorViewModel).reset();
        }

        public class LEDColorViewModel : ObservableObject {
            private LEDPreviewColorInfo m_ledColorInfo;

            public LEDColorViewModel(LEDPreviewColorInfo led, IMainView mainView) {
                m_ledColorInfo = led;
                this.MainView = mainView;
            }

            public string Name {
                get { return m_ledColorInfo.Name.Value; }
            }

            public string Description {
                get { return m_ledColorInfo.Description.Value; }
            }

            private IMainView MainView {
                get;
                set;
            }

            /// <summary>
            /// Setting an equal value returns early, so rebinding the same value neither raises a
            /// change notification nor flags the main view as modified; Temperature follows the
            /// same rule.
            /// </summary>
            public float Intensity {
                get { return m_ledColorInfo.Intensity; }
                set {
                    if (m_ledColorInfo.Intensity == value) {
                        return;
                    }
                    m_ledColorInfo.Intensity = value;
                    OnPropertyChanged(nameof(Intensity));
                    MainView.HasBeenModified = true;
                }
            }

            public float Temperature {
                get { return m_ledColorInfo.Temperature; }
                set {
                    if (m_ledColorInfo.Temperature == value) {
                        return;
                    }
                    m_ledColorInfo.Temperature = value;
                    OnPropertyChanged(nameof(Temperature));
                    MainView.HasBeenModified = true;
                }
            }

            /// <summary>
            /// Temperature bounds in Kelvin, also used as the range of ColorTemperatureStops.
            /// </summary>
            public int MinTemperature {
                get { return 1000; }
            }

            public int MaxTemperature {
                get { return 10000; }
            }

            /// <summary>
            /// The model resets its own values, and both properties are announced again because the
            /// wrapper cannot tell which of them changed.
            /// </summary>
            public void reset() {
                m_ledColorInfo.reset();

                OnPropertyChanged(nameof(Intensity));
                OnPropertyChanged(nameof(Temperature));
                MainView.HasBeenModified = true;
            }

            /// <summary>
            /// Built anew on each read with 20 stops. Kelvin rises by (10000 - 1000) / 20 = 450 per
            /// stop, giving 1000, 1450, ... 9550 K. Offsets i / 19 spread the stops evenly from 0
            /// to 1, and each colour comes from ColorHelpers.Kelvin2RGB.
            /// </summary>
            public GradientStopCollection ColorTemperatureStops {
                get {

                    GradientStop[] stops = new GradientStop[20];
                    double kelvin = MinTemperature;
                    double bump = (double)(MaxTemperature - MinTemperature) / stops.Length;
                    for (int i = 0; i < stops.Length; i++) {
                        RGB rgb = ColorHelpers.Kelvin2RGB(kelvin);
                        stops[i] = new GradientStop(Color.FromRgb(rgb.R, rgb.G, rgb.B), i / ((double)stops.Length - 1));
                        kelvin += bump;
                    }
                    return new GradientStopCollection(stops);
                }
            }
        }
    }
}
