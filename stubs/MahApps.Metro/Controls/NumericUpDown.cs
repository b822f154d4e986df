// Stands in for MahApps.Metro.Controls.NumericUpDown: a number box with up/down buttons that keeps its value between Minimum and Maximum.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// Holds a value kept within [Minimum, Maximum]; the up and down buttons of its template step it
    /// by Interval.
    /// </summary>
    [TemplatePart(Name = "PART_Up", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Down", Type = typeof(ButtonBase))]
    public class NumericUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double?), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, null, coerceValue));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MinValue, onLimitChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MaxValue, onLimitChanged));

        public static readonly DependencyProperty IntervalProperty = DependencyProperty.Register(
            nameof(Interval), typeof(double), typeof(NumericUpDown), new PropertyMetadata(1.0));

        private ButtonBase m_up;
        private ButtonBase m_down;

        static NumericUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericUpDown), new FrameworkPropertyMetadata(typeof(NumericUpDown)));
        }

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public double Interval
        {
            get { return (double)GetValue(IntervalProperty); }
            set { SetValue(IntervalProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            if (m_up != null)
            {
                m_up.Click -= onUp;
            }
            if (m_down != null)
            {
                m_down.Click -= onDown;
            }
            base.OnApplyTemplate();
            m_up = GetTemplateChild("PART_Up") as ButtonBase;
            m_down = GetTemplateChild("PART_Down") as ButtonBase;
            if (m_up != null)
            {
                m_up.Click += onUp;
            }
            if (m_down != null)
            {
                m_down.Click += onDown;
            }
        }

        private void onUp(object sender, RoutedEventArgs e)
        {
            Value = (Value ?? 0) + Interval;
        }

        private void onDown(object sender, RoutedEventArgs e)
        {
            Value = (Value ?? 0) - Interval;
        }

        private static object coerceValue(DependencyObject d, object baseValue)
        {
            var n = (NumericUpDown)d;
            if (baseValue is double v)
            {
                return Math.Max(n.Minimum, Math.Min(n.Maximum, v));
            }
            return baseValue;
        }

        private static void onLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }
    }
}
