/*
 * Shows a color wheel that sets and displays the stage's color filter. Pressing on the wheel sets
 * the color at once, and dragging keeps updating it through mouse capture and temporary move and
 * up handlers. A double-click resets the filter to white, and pressing the label opens a picker
 * window. A point's angle around the centre becomes the hue and its distance becomes the
 * lightness, with saturation fixed at 1. The marker is placed by the reverse of that mapping
 * whenever the model's ColorFilterChanged fires, the control resizes or it becomes visible.
 */
using ELM.Model;
using static ELM.Model.Constants;
using ELM.Model.Output;
using ELM.Model.Threading;
using ELM.ViewModel.Live;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ELM.View.Live
{
    /// <summary>
    /// Interaction logic for ColorWheelControl.xaml
    /// </summary>
    public partial class ColorWheelControl : UserControl
    {
        public ColorWheelControl()
        {
            this.InitializeComponent();

            colorWheelContainer.MouseDown += ColorWheel_MouseDown;
            MouseDoubleClick += ColorWheelControl_MouseDoubleClick;
            labelContainer.PreviewMouseLeftButtonDown += LabelContainer_MouseDown;
            DataContextChanged += ColorWheelControl_DataContextChanged;
            SizeChanged += ColorWheelControl_SizeChanged;
            IsVisibleChanged += ColorWheelControl_IsVisibleChanged;
        }

        private void LabelContainer_MouseDown(object sender, MouseButtonEventArgs a)
        {
            // Marking the preview press handled stops its bubbling mouse-down events, so the same
            // press is not also taken as a press or double-click on the control.
            a.Handled = true;
            // The picker starts from the non-momentary filter, and each ColorChanged is written
            // straight to the stage, so the filter follows the picker live.
            ColorPickerWindow window = new ColorPickerWindow { Color = ViewModel.Stage.Model.NonMomentaryColorFilter };
            window.ColorChanged += (object? sender, System.Windows.Media.Color color) =>
            {
                ViewModel.Stage.ColorFilter = color;
            };
            window.Show();
        }

        private void ColorWheelControl_SizeChanged(object sender, SizeChangedEventArgs a)
        {
            if (ViewModel != null)
            {
                Model_ColorFilterChanged(ViewModel.Stage.Model);
            }
        }

        /// <summary>
        /// Moves the ColorFilterChanged subscription from the old view model's model to the new
        /// one, then places the marker once for the new model's current color.
        /// </summary>
        private void ColorWheelControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            if (a.OldValue != null)
            {
                (a.OldValue as LiveViewModel).Stage.Model.ColorFilterChanged -= Model_ColorFilterChanged;
            }
            if (a.NewValue != null)
            {
                LiveViewModel vm = a.NewValue as LiveViewModel;
                vm.Stage.Model.ColorFilterChanged += Model_ColorFilterChanged;
                Model_ColorFilterChanged(vm.Stage.Model);
            }
        }

        /// <summary>
        /// The marker is not moved while the control is hidden, so it is placed again here when the
        /// control is shown.
        /// </summary>
        private void ColorWheelControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            if (IsVisible)
            {
                if (ViewModel != null)
                {
                    Model_ColorFilterChanged(ViewModel.Stage.Model);
                }
            }
        }

        private void ColorWheelControl_MouseDoubleClick(object sender, MouseButtonEventArgs a)
        {
            ViewModel.Stage.ColorFilter = Colors.White;
        }

        private LiveViewModel ViewModel
            => this.DataContext as LiveViewModel;

        /// <summary>
        /// Any press sets the color at that point immediately. Capturing the mouse keeps move and
        /// up events coming when the drag leaves the wheel, and the handlers attached here are
        /// removed again in ColorWheel_MouseUp.
        /// </summary>
        private void ColorWheel_MouseDown(object sender, MouseButtonEventArgs a)
        {
            updateColorFromPos(a.GetPosition(colorWheelContainer));
            Mouse.Capture(colorWheelContainer);
            colorWheelContainer.MouseMove += ColorWheel_MouseMove;
            colorWheelContainer.MouseUp += ColorWheel_MouseUp;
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
            // HSL2RGB fills rgb through the ref argument, and each component is cast to a byte for
            // the WPF color.
            ViewModel.Stage.ColorFilter = System.Windows.Media.Color.FromRgb((byte)rgb.R,
                                                                             (byte)rgb.G,
                                                                             (byte)rgb.B);
        }

        private void Model_ColorFilterChanged(Model.Stage stage)
        {
            // Hidden controls skip the update, and IsVisibleChanged places the marker again once
            // the control is shown.
            if (!IsVisible)
            {
                return;
            }
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                double cx = colorWheelContainer.RenderSize.Width / 2;
                double cy = colorWheelContainer.RenderSize.Height / 2;
                double radius = computeRadius(colorWheelContainer.RenderSize.Width, colorWheelContainer.RenderSize.Height);

                System.Windows.Media.Color color = stage.ColorFilter;
                ColorHelpers.RGB2HSL(color.R, color.G, color.B, out float hue, out float sat, out float lightness);

                // This inverts hslFromPos, where lightness = 0.5 + (1 - d/radius)/2. For lightness
                // 0.75, (0.25*2 - 1) * -radius gives 0.5*radius. A grey with sat 0 or white with
                // lightness 1 gives 0, which puts the marker at the centre.
                double r = Math.Min(radius * sat, ((lightness - 0.5) * 2 - 1) * -radius);
                double x = r * Math.Cos(hue / 360f * 2 * Math.PI) + cx;
                // Screen y grows downward, so subtracting the sine makes hue run counterclockwise,
                // with hue 0 to the right of the centre.
                double y = cy - r * Math.Sin(hue / 360f * 2 * Math.PI);
                
                // Offsetting by half the marker's size centres the marker box on the computed
                // point.
                Canvas.SetLeft(markerBox, x - markerBox.Width / 2);
                Canvas.SetTop(markerBox, y - markerBox.Height / 2);
            });
        }

        private HSL hslFromPos(Point pos)
        {
            double cx = colorWheelContainer.RenderSize.Width / 2;
            double cy = colorWheelContainer.RenderSize.Height / 2;
            double radius = computeRadius(colorWheelContainer.RenderSize.Width, colorWheelContainer.RenderSize.Height);
            // A point outside the wheel is replaced by a point exactly radius from the centre, so
            // distance/radius below never exceeds 1.
            if (Constants.distanceBetweenTwoPoints(pos.X, pos.Y, cx, cy) > radius)
            {
                double angle = Constants.angleBetweenTwoPoints(pos.X, cy, cx, pos.Y);
                double nx = cx - radius * Math.Cos(angle / 360f * 2 * Math.PI);
                double ny = radius * Math.Sin(angle / 360f * 2 * Math.PI) + cy;
                pos.X = nx;
                pos.Y = ny;
            }

            double distance = Constants.distanceBetweenTwoPoints(cx, cy, pos.X, pos.Y);
            double hue = Constants.angleBetweenTwoPoints(cx, pos.Y, pos.X, cy);

            // Presses within 5 px of the centre count as the centre itself, which gives lightness
            // 1.
            if (distance < 5)
            {
                distance = 0;
            }
            // Near the rim (over 80% of the radius), hues within 5 degrees of a multiple of 60
            // snap to it. For example, 57 becomes 60, and 357 or 3 becomes 0.
            if (distance / radius > 0.8)
            {
                if (hue < 5 || hue > 355)
                {
                    hue = 0;
                }

                if (Math.Abs(hue - 60) < 5)
                {
                    hue = 60;
                }
                if (Math.Abs(hue - 120) < 5)
                {
                    hue = 120;
                }
                if (Math.Abs(hue - 180) < 5)
                {
                    hue = 180;
                }
                if (Math.Abs(hue - 240) < 5)
                {
                    hue = 240;
                }
                if (Math.Abs(hue - 300) < 5)
                {
                    hue = 300;
                }
            }

            double sat = 1;
            // The centre gives lightness 1 and the rim gives 0.5. Half the radius gives 0.5 +
            // 0.5/2 = 0.75.
            double lightness = 0.5 + (1 - distance / radius) / 2;
            return new HSL((float)hue, (float)sat, (float)lightness);
        }

        /// <summary>
        /// The wheel is the largest circle that fits the container, for example radius 100 for a
        /// 200x300 area.
        /// </summary>
        private double computeRadius(double width, double height) => Math.Min(width / 2, height / 2);
    }
}
