/*
 * Implements a touch- and mouse-driven color wheel that sets the performer view model's color
 * filter. A pointer position is turned into a hue from its angle around the wheel's center and a
 * lightness from its distance to the center, with saturation fixed at 1. It is then converted to
 * RGB and written to `Model.ColorFilter`. `refresh` performs the reverse mapping to place the
 * marker for a given color. A mouse press captures the mouse and attaches move and up handlers,
 * which are detached on release. A double-click resets the filter to white.
 */
using static ELM.Model.Constants;
using ELM.Model.Output;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ELM.View.Sequences
{
    /// <summary>
    /// Interaction logic for PerformerColorWheelControl.xaml
    /// </summary>
    public partial class PerformerColorWheelControl : UserControl
    {
        public PerformerColorWheelControl()
        {
            InitializeComponent();
            this.colorWheelContainer.MouseDown += ColorWheel_MouseDown;
            this.colorWheelContainer.TouchDown += ColorWheelContainer_TouchDown;
            this.MouseDoubleClick += ColorWheelControl_MouseDoubleClick;
            this.TouchMove += PerformerColorWheelControl_TouchMove;
        }

        private void ColorWheelControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.ViewModel.Model.ColorFilter = Colors.White;
        }

        /// <summary>
        /// Read from `DataContext` on each access, so it is null until a performer view model is
        /// bound; the handlers assume one is bound.
        /// </summary>
        private ELM.ViewModel.Sequences.StagesGroupPerformerViewModel ViewModel { get { return this.DataContext as ELM.ViewModel.Sequences.StagesGroupPerformerViewModel; } }
        void ColorWheel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            updateColorFromPos(e.GetPosition(this.colorWheelContainer));
            // Capturing the mouse keeps moves reported while the drag leaves the wheel. Positions
            // outside the wheel are then clamped to its rim.
            Mouse.Capture(this.colorWheelContainer);
            this.colorWheelContainer.MouseMove += ColorWheel_MouseMove;
            this.colorWheelContainer.MouseUp += ColorWheel_MouseUp;
        }

        private void ColorWheelContainer_TouchDown(object sender, TouchEventArgs e)
        {
            updateColorFromPos(e.GetTouchPoint(this.colorWheelContainer).Position);
            // Marking the touch handled keeps it from also being processed as a promoted mouse
            // press.
            e.Handled = true;
        }

        private void PerformerColorWheelControl_TouchMove(object sender, TouchEventArgs e)
        {
            // This handler is attached to the whole control, but positions are still measured
            // relative to the wheel container.
            updateColorFromPos(e.GetTouchPoint(this.colorWheelContainer).Position);
        }

        void ColorWheel_MouseMove(object sender, MouseEventArgs e)
        {
            updateColorFromPos(e.GetPosition(this.colorWheelContainer));
        }

        void ColorWheel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.colorWheelContainer.MouseMove -= ColorWheel_MouseMove;
            this.colorWheelContainer.MouseUp -= ColorWheel_MouseUp;
            Mouse.Capture(null);
        }

        private void updateColorFromPos(Point pos)
        {
            var hsl = hslFromPos(pos);
            RGB rgb = new RGB();
            ColorHelpers.HSL2RGB(hsl, ref rgb);
            ViewModel.Model.ColorFilter = Color.FromRgb(rgb.R, rgb.G, rgb.B);
        }

        /// <summary>
        /// Performs the inverse of `hslFromPos`. The marker distance is derived from lightness x as
        /// (1 - (x - 0.5) * 2) * radius, capped at radius * saturation. For example, with radius
        /// 100, x = 0.75 and saturation 1, the distance is min(100, 50) = 50. The y offset is
        /// subtracted because screen y grows downward.
        /// </summary>
        public void refresh(Color color)
        {
            var wheelCenterX = this.colorWheelContainer.RenderSize.Width / 2d;
            var wheelCenterY = this.colorWheelContainer.RenderSize.Height / 2d;
            var radius = computeRadius(this.colorWheelContainer.RenderSize.Width, this.colorWheelContainer.RenderSize.Height);

            float hue, sat, x;
            ColorHelpers.RGB2HSL(color.R, color.G, color.B, out hue, out sat, out x);
            double _dist = Math.Min(radius * sat, (((x - 0.5) * 2 - 1) * -radius));
            double _x = _dist * Math.Cos(hue / 360.0 * 2 * Math.PI) + wheelCenterX;
            double _y = wheelCenterY - _dist * Math.Sin(hue / 360.0 * 2 * Math.PI);
            Canvas.SetLeft(this.markerBox, _x - this.markerBox.Width / 2);
            Canvas.SetTop(this.markerBox, _y - this.markerBox.Height / 2);
        }

        private ELM.Model.Constants.HSL hslFromPos(Point pos)
        {
            var wheelCenterX = this.colorWheelContainer.RenderSize.Width / 2d;
            var wheelCenterY = this.colorWheelContainer.RenderSize.Height / 2d;
            var radius = computeRadius(this.colorWheelContainer.RenderSize.Width, this.colorWheelContainer.RenderSize.Height);

            // A point outside the circle is replaced by a point on the rim, derived from the angle
            // returned by `angleBetweenTwoPoints`, so hue still follows the pointer direction.
            if (ELM.Model.Constants.distanceBetweenTwoPoints(pos.X, pos.Y, wheelCenterX, wheelCenterY) > radius)
            {
                //calculate the intersection of point with center dist
                double ang = ELM.Model.Constants.angleBetweenTwoPoints(pos.X, wheelCenterY, wheelCenterX, pos.Y);
                double _x = wheelCenterX - radius * Math.Cos(ang / 360.0 * 2 * Math.PI);
                double _y = radius * Math.Sin(ang / 360.0 * 2 * Math.PI) + wheelCenterY;
                pos.X = _x;
                pos.Y = _y;
            }

            //get distance from center
            double dist = ELM.Model.Constants.distanceBetweenTwoPoints(wheelCenterX, wheelCenterY, pos.X, pos.Y);
            //get angle in degrees
            double angle = ELM.Model.Constants.angleBetweenTwoPoints(wheelCenterX, pos.Y, pos.X, wheelCenterY);
            //snap to center
            if (dist < 5) dist = 0;
            //snap to color
            if (dist / radius > 0.8)
            {
                if (angle < 5 || angle > 355) angle = 0;
                if (Math.Abs(angle - 60) < 5) angle = 60;
                if (Math.Abs(angle - 120) < 5) angle = 120;
                if (Math.Abs(angle - 180) < 5) angle = 180;
                if (Math.Abs(angle - 240) < 5) angle = 240;
                if (Math.Abs(angle - 300) < 5) angle = 300;
            }


            double sat = 1;
            // Lightness runs from 1 at the center (white) to 0.5 at the rim (full color). For
            // example, a distance of half the radius gives 0.75.
            double x = 0.5 + (1 - dist / radius) / 2;

            return new ELM.Model.Constants.HSL((float)angle, (float)sat, (float)x);
        }

        private double computeRadius(double width, double height)
        {
            // Uses the smaller half-dimension so the circle fits the container; a 200 by 150
            // container gives a radius of 75.
            return Math.Min(width / 2, height / 2);
        }
    }
}
