/*
 * Lets the user pick a color by clicking or dragging on a wheel, by typing red, green and blue
 * values through a nested view model, or from a recent-colors list shared by every picker, and
 * reports the choice through events. Every change goes through the Color property, which moves the
 * wheel marker and raises ColorChanged; the nested ViewModel turns that event into property
 * notifications for the bindings. Accepting by OK, Enter or losing focus moves the color to the
 * end of the recent list and raises Accepted. Cancel first re-sends the first color ever assigned,
 * so listeners can undo live previews.
 */
using ELM.Model;
using ELM.Model.Output;
using ELM.ViewModel;
using MahApps.Metro.Controls;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static ELM.Model.Constants;
using static ELM.View.ViewConstants;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace ELM.View
{
    public partial class ColorPickerWindow : MetroWindow
    {
        /// <summary>
        /// Static, so the position saved when one picker closes is restored by the next picker
        /// opened.
        /// </summary>
        static WindowPosition m_position = new WindowPosition();
        /// <summary>
        /// Shared by every picker for the life of the process. Index 0 holds White, which
        /// OkBtn_Click never moves or removes, and the other entries run from least to most
        /// recently accepted.
        /// </summary>
        static List<Color> m_preferredColors = new List<Color>();

        /// <summary>
        /// Set in OnClosing so that the deferred check in OnDeactivated does not accept a second
        /// time once the window has started closing.
        /// </summary>
        bool m_isClosing;

        public ColorPickerWindow()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            okBtn.Click += OkBtn_Click;
            removeBtn.Click += RemoveBtn_Click;
            cancelBtn.Click += CancelBtn_Click;

            Owner = Application.Current.MainWindow;

            colorWheelContainer.MouseDown += ColorWheel_MouseDown;

            // Seeded only once per process: White plus six full-saturation hues at 0, 60, 120,
            // 180, 240 and 300 degrees, seven colors in all.
            if(m_preferredColors.Count == 0)
            {
                m_preferredColors.Add(Colors.White);
                addPrefColors(6, 0, 60);
            }

            m_position.restore(this);
            // The view model subscribes to ColorChanged, so it has to exist before callers assign
            // Color for the bindings to see that value; OnClosing detaches it along with the other
            // subscribers.
            DataContext = new ViewModel(this);
            // A resize re-places the marker because its position is computed from the container's
            // rendered size.
            colorWheelContainer.SizeChanged += ColorWheelContainer_SizeChanged;
            redBox.setFocus();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs a)
        {
            // Re-sends the color recorded on the first Color assignment so that any listener which
            // previewed intermediate colors can restore it, and only then raises Cancelled.
            ColorChanged?.Invoke(this, m_originalColor);
            Cancelled?.Invoke();
            Close();
        }

        protected override void OnDeactivated(System.EventArgs e)
        {
            base.OnDeactivated(e);
            // The check is posted to the dispatcher instead of running inline, so it reads
            // m_isClosing after the current event has finished. Losing focus while the window
            // stays open counts as accepting the color.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (!m_isClosing)
                {
                    OkBtn_Click(null, null);
                }
            }));
        }

        private void RemoveBtn_Click(object sender, RoutedEventArgs a)
        {
            Removed?.Invoke();
            Close();
        }


        public bool CanRemove
        {
            get
            {
                return removeBtn.Visibility == Visibility.Visible;
            }

            set
            {
                removeBtn.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Clearing every event here means no subscriber, the view model included, hears from
            // this window once closing has begun.
            m_isClosing = true;
            Cancelled = null;
            Accepted = null;
            Removed = null;
            ColorChanged = null;

            m_position.save(this);
            base.OnClosing(e);
        }

        private void ColorWheelContainer_SizeChanged(object sender, SizeChangedEventArgs a)
        {
            updateFromColor(Color);
        }

        /// <summary>
        /// Adds numColors fully saturated, mid-lightness colors whose hues step by dist degrees
        /// from start; for example, 3, 0, 120 gives hues 0, 120 and 240.
        /// </summary>
        private void addPrefColors(int numColors, double start, double dist)
        {
            for (int i = 0; i < numColors; i++)
            {
                HSL hsl = new HSL((float)(dist * i + start), 1, 0.5f);
                RGB rgb = new RGB();

                ColorHelpers.HSL2RGB(hsl, ref rgb);

                m_preferredColors.Add(Color.FromRgb(rgb.R, rgb.G, rgb.B));
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marked handled so the focused control does not also act on Enter; the current
                // color is then accepted as if OK had been clicked.
                e.Handled = true;
                OkBtn_Click(this, null);

                return;
            }

            base.OnPreviewKeyDown(e);
        }

        public delegate void AcceptedHandler(Color c);
        public delegate void EmptyHandler();

        public event AcceptedHandler Accepted;
        public event EmptyHandler Cancelled;
        public event EmptyHandler Removed;

        /// <summary>
        /// For a new color on a full list of MAX_PREF_COLORS entries, index 1 is dropped: the least
        /// recently accepted non-white color. The count therefore stays at 20. A color already in
        /// the list is moved to the end instead, except White, which stays at index 0.
        /// </summary>
        private void OkBtn_Click(object sender, RoutedEventArgs a)
        {
            if (!m_preferredColors.Contains(Color))
            {
                if (m_preferredColors.Count >= MAX_PREF_COLORS)
                {
                    m_preferredColors.RemoveAt(1);
                }

                m_preferredColors.Add(Color);
            }
            else if (Color != Colors.White)
            {
                m_preferredColors.Remove(Color);
                m_preferredColors.Add(Color);
            }

            Accepted?.Invoke(Color);
            Close();
        }

        /// <summary>
        /// White gets -100 and sorts first. Hues above 340 drop by 340, so deep reds join reds near
        /// 0. Saturation under 0.2 or lightness outside 0.2 to 0.8 gives hue -10, putting greys,
        /// near-blacks and near-whites before all hues. Each 10-degree bucket spans 3 in the key,
        /// while lightness plus twice saturation stays between 0.6 and 2.8 for hued colors, so
        /// buckets never interleave. Within a bucket, lighter and more saturated colors come first.
        /// Pure red scores 0 - 0.5 - 2 = -2.5; pure green at 120 scores 36 - 2.5 = 33.5.
        /// </summary>
        IEnumerable<Color> sortedPreferredColors()
        {
            return m_preferredColors.OrderBy(a =>
            {
                if (a == Colors.White)
                    return -100;

                ColorHelpers.RGB2HSL(a.R, a.G, a.B, out float hue, out float sat, out float lum);

                if (hue > 340f)
                    hue -= 340f;
                if (sat < 0.2 || lum < 0.2 || lum > 0.8)
                    hue = -10;

                return 3 * System.Math.Floor(hue / 10) - lum - 2 * sat;
            });
        }

        const int MAX_PREF_COLORS = 20;

        /// <summary>
        /// The clicked button's Tag must hold a Color; assigning it moves the marker and notifies
        /// listeners like any other change.
        /// </summary>
        private void PreferredColorBtn_Click(object sender, RoutedEventArgs a)
        {
            Color = (Color)((sender as Button).Tag);
        }

        /// <summary>
        /// Sets the color from the press point, then captures the mouse so that move and release
        /// events keep reaching the container while the pointer is outside it. The move and up
        /// handlers last for one drag only and are removed in ColorWheel_MouseUp.
        /// </summary>
        private void ColorWheel_MouseDown(object sender, MouseButtonEventArgs a)
        {
            updateColorFromPos(a.GetPosition(colorWheelContainer));

            Mouse.Capture(colorWheelContainer);

            colorWheelContainer.MouseMove += ColorWheel_MouseMove;
            colorWheelContainer.MouseUp += ColorWheel_MouseUp;
        }

        public event System.EventHandler<Color> ColorChanged;

        /// <summary>
        /// Stays red until a caller assigns Color.
        /// </summary>
        Color m_color = Colors.Red;
        /// <summary>
        /// Transparent marks the value as not yet recorded; the first assignment through Color
        /// stores its value here for CancelBtn_Click.
        /// </summary>
        Color m_originalColor = Colors.Transparent;

        /// <summary>
        /// Every color change passes through this setter: wheel, recent-color buttons and the view
        /// model's channel setters alike.
        /// </summary>
        public Color Color
        {
            get
            {
                return m_color;
            }

            set
            {
                m_color = value;

                if (m_originalColor == Colors.Transparent)
                    m_originalColor = value;

                updateFromColor(m_color);
                ColorChanged?.Invoke(this, m_color);
            }
        }

        /// <summary>
        /// Recomputed and re-sorted on every read.
        /// </summary>
        public IEnumerable<Color> SortedPreferredColors
        {
            get
            {
                return sortedPreferredColors();
            }
        }

        private void ColorWheel_MouseMove(object sender, MouseEventArgs a)
        {
            updateColorFromPos(a.GetPosition(colorWheelContainer));
        }

        private void ColorWheel_MouseUp(object sender, MouseButtonEventArgs a)
        {
            colorWheelContainer.MouseMove -= ColorWheel_MouseMove;
            colorWheelContainer.MouseUp -= ColorWheel_MouseUp;
            Mouse.Capture(null);
        }

        private void updateColorFromPos(Point a)
        {
            HSL hsl = hslFromPos(a);
            RGB rgb = new RGB();

            ColorHelpers.HSL2RGB(hsl, ref rgb);

            Color = Color.FromRgb(rgb.R, rgb.G, rgb.B);
        }

        /// <summary>
        /// Inverse of hslFromPos. The marker sits min(radius × saturation, 2 × radius × (1 −
        /// lightness)) from the center, at the hue angle counter-clockwise from the positive x
        /// axis, because screen y grows downward. Lightness 0.5 lands on the rim and 1 at the
        /// center. Lightness 0.75 at full saturation gives half the radius. Darker colors stay
        /// inside the rim because the first term never exceeds the radius.
        /// </summary>
        private void updateFromColor(Color color)
        {
            double cx = colorWheelContainer.RenderSize.Width / 2;
            double cy = colorWheelContainer.RenderSize.Height / 2;
            double radius = computeRadius(colorWheelContainer.RenderSize.Width, colorWheelContainer.RenderSize.Height);

            ColorHelpers.RGB2HSL(color.R, color.G, color.B, out float hue, out float sat, out float lum);
            double d = System.Math.Min(radius * sat, (((lum - 0.5) * 2) - 1) * -radius);
            double x = d * System.Math.Cos(hue / 360.0f * (2 * System.Math.PI)) + cx;
            double y = cy - d * System.Math.Sin(hue / 360.0f * (2 * System.Math.PI));

            // Offsets by half the marker's size so that its center, not its top-left corner, sits
            // on the computed point.
            Canvas.SetLeft(markerBox, x - markerBox.Width / 2);
            Canvas.SetTop(markerBox, y - markerBox.Height / 2);
        }

        /// <summary>
        /// Maps a wheel point to a color with saturation fixed at 1, and lightness falling from 1
        /// at the center to 0.5 at the rim. For example, half the radius gives 0.5 + 0.5 / 2 =
        /// 0.75. A point outside the circle is first moved onto the rim at exactly the radius, so
        /// lightness never drops below 0.5.
        /// </summary>
        private HSL hslFromPos(Point pos)
        {
            double cx = colorWheelContainer.RenderSize.Width / 2;
            double cy = colorWheelContainer.RenderSize.Height / 2;
            double radius = computeRadius(colorWheelContainer.RenderSize.Width, colorWheelContainer.RenderSize.Height);

            if (Constants.distanceBetweenTwoPoints(pos.X, pos.Y, cx, cy) > radius)
            {
                double angle = Constants.angleBetweenTwoPoints(pos.X, cy, cx, pos.Y);
                double x0 = cx - radius * System.Math.Cos(angle / 360.0 * (2 * System.Math.PI));
                double y0 = radius * System.Math.Sin(angle / 360.0 * (2 * System.Math.PI)) + cy;

                pos.X = x0;
                pos.Y = y0;
            }

            double dist = Constants.distanceBetweenTwoPoints(cx, cy, pos.X, pos.Y);
            double angle2 = Constants.angleBetweenTwoPoints(cx, pos.Y, pos.X, cy);
            float sat = 1;
            float lum = (float)(0.5 + (1 - dist / radius) / 2.0);

            return new HSL((float)angle2, sat, lum);
        }

        /// <summary>
        /// Largest circle that fits the container: 300 by 200 gives a radius of 100.
        /// </summary>
        private double computeRadius(double width, double height)
        {
            return System.Math.Min(width / 2, height / 2);
        }

        /// <summary>
        /// Binding source for the window: exposes the color, its byte channels and the sorted
        /// recent list, reading each straight from the window.
        /// </summary>
        private class ViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
        {
            private ColorPickerWindow m_window;

            public ViewModel(ColorPickerWindow window)
            {
                m_window = window;
                m_window.ColorChanged += M_window_ColorChanged;
            }

            /// <summary>
            /// Any change of the window's color re-announces the color and all three channels, so a
            /// wheel drag refreshes the channel fields and a channel edit refreshes the rest.
            /// </summary>
            private void M_window_ColorChanged(object sender, Color c)
            {
                OnPropertyChanged("Color");
                OnPropertyChanged("Red");
                OnPropertyChanged("Green");
                OnPropertyChanged("Blue");
            }

            public Color Color
            {
                get
                {
                    return m_window.Color;
                }
            }

            public IEnumerable<Color> PreferredColors
            {
                get
                {
                    return m_window.SortedPreferredColors;
                }
            }

            /// <summary>
            /// Each channel setter builds an opaque color with only that byte replaced and assigns
            /// it to the window; the window's Color setter then raises the notifications for all
            /// channels.
            /// </summary>
            public byte Red
            {
                get
                {
                    return m_window.Color.R;
                }

                set
                {
                    m_window.Color = Color.FromRgb(value, m_window.Color.G, m_window.Color.B);
                }
            }

            public byte Green
            {
                get
                {
                    return m_window.Color.G;
                }

                set
                {
                    m_window.Color = Color.FromRgb(m_window.Color.R, value, m_window.Color.B);
                }
            }
            public byte Blue
            {
                get
                {
                    return m_window.Color.B;
                }

                set
                {
                    m_window.Color = Color.FromRgb(m_window.Color.R, m_window.Color.G, value);
                }
            }

        }
    }
}
