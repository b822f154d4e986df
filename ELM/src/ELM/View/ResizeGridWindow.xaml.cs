/*
 * Dialog for editing a grid's width, height and depth through three numeric entry controls, with
 * an option to keep their proportions and a scale-mode choice. The checkbox state and scale mode
 * sit in static fields, so the next dialog opens with the previous choices. Callers set GridWidth,
 * GridHeight and GridDepth before showing the window. When it becomes visible it hooks the value
 * handlers and captures the ratios from those values. Editing one value recomputes the other two
 * from the stored ratios, and a reentrancy flag keeps those writes from cascading.
 */
using System.Windows;

namespace ELM.View
{
    public partial class ResizeGridWindow
    {
        /// <summary>
        /// Static, so this choice carries over from one dialog instance to the next.
        /// </summary>
        private static bool m_keepAspectRatio = true;
        /// <summary>
        /// Written back only in okBtn_Click, so cancelling leaves the remembered mode unchanged.
        /// </summary>
        private static LocalizedEnum<Model.Stage.EScaleMode> m_scaleMode = Model.Stage.EScaleMode.stretch;

        /// <summary>
        /// True while a handler writes the other controls, so their ValueChanged handlers return at
        /// once instead of recomputing from the values just set.
        /// </summary>
        private bool m_isAdjustingFromAspectRatio = false;
        /// <summary>
        /// Both ratios start at 1 and are recaptured on each show; the depth ratio keeps its old
        /// value when depth is 1 or less.
        /// </summary>
        private double m_aspectRatio = 1;        // width / height
        private double m_aspectRatioDepth = 1;   // width / depth

        public ResizeGridWindow()
        {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // CenterOwner needs an owner, so the main window is used.
            Owner = Application.Current.MainWindow;

            widthUpDownBtn.MaxValue = 50000;
            heightUpDownBtn.MaxValue = 50000;

            keepAspectRatioBox.IsChecked = m_keepAspectRatio;
            keepAspectRatioBox.Click += keepAspectRatioBox_Click;

            scalingModes.ItemsSource = ViewModel.Stage.StageViewModel.ScaleModes;
            scalingModes.SelectedItem = m_scaleMode;

            okBtn.Click += okBtn_Click;

            IsVisibleChanged += Window_IsVisibleChanged;

            widthUpDownBtn.setFocus();
        }

        public bool ShowDepth
        {
            get { return depthContainer.Visibility == Visibility.Visible; }
            set { depthContainer.Visibility = ViewConstants.visibilityToBool(value); }
        }

        /// <summary>
        /// Handlers are hooked only once the window is shown, so Grid* values set before Show don't
        /// trigger ratio adjustments.
        /// </summary>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            if (IsVisible)
            {
                widthUpDownBtn.ValueChanged += WidthUpDownBtn_ValueChanged;
                heightUpDownBtn.ValueChanged += HeightUpDownBtn_ValueChanged;
                depthUpDownBtn.ValueChanged += DepthUpDownBtn_ValueChanged;

                // For example, 1920 by 1080 gives a ratio of about 1.778. If either side is 1 or
                // less, the checkbox is unchecked and hidden.
                if (GridWidth > 1 && GridHeight > 1)
                {
                    m_aspectRatio = (double)GridWidth / GridHeight;
                    if (GridDepth > 1)
                    {
                        m_aspectRatioDepth = (double)GridWidth / GridDepth;
                    }
                }
                else
                {
                    keepAspectRatioBox.IsChecked = false;
                    keepAspectRatioBox.Visibility = Visibility.Collapsed;
                }
            }
        }
        private void DepthUpDownBtn_ValueChanged(NumericEntryControl control)
        {
            if (m_isAdjustingFromAspectRatio)
            {
                return;
            }

            if (KeepAspectRatio)
            {
                m_isAdjustingFromAspectRatio = true;
                // Adding 0.5 makes a later truncation to int, as in the Grid* getters, round to
                // nearest. With depth 10 and a width/depth ratio of 4, width becomes 40.5, which
                // reads back as 40.
                widthUpDownBtn.Value = (decimal)((double)depthUpDownBtn.Value * m_aspectRatioDepth + 0.5);
                // Height is derived from the width just set, so both values follow the same width.
                heightUpDownBtn.Value = (decimal)((double)widthUpDownBtn.Value / m_aspectRatio + 0.5);
                m_isAdjustingFromAspectRatio = false;
            }
        }
        private void HeightUpDownBtn_ValueChanged(NumericEntryControl control)
        {
            if (m_isAdjustingFromAspectRatio)
            {
                return;
            }

            if (KeepAspectRatio)
            {
                m_isAdjustingFromAspectRatio = true;
                widthUpDownBtn.Value = (decimal)((double)heightUpDownBtn.Value * m_aspectRatio + 0.5);
                depthUpDownBtn.Value = (decimal)((double)widthUpDownBtn.Value / m_aspectRatioDepth + 0.5);
                m_isAdjustingFromAspectRatio = false;
            }
        }

        private void WidthUpDownBtn_ValueChanged(NumericEntryControl control)
        {
            if (m_isAdjustingFromAspectRatio)
            {
                return;
            }

            if (KeepAspectRatio)
            {
                m_isAdjustingFromAspectRatio = true;
                // With width 1000 and a ratio of 16/9, height is 562.5 + 0.5 = 563.
                heightUpDownBtn.Value = (decimal)((double)widthUpDownBtn.Value / m_aspectRatio + 0.5);
                depthUpDownBtn.Value = (decimal)((double)widthUpDownBtn.Value / m_aspectRatioDepth + 0.5);
                m_isAdjustingFromAspectRatio = false;
            }
        }

        public int GridWidth
        {
            get { return (int)widthUpDownBtn.Value; }
            set { widthUpDownBtn.Value = value; }
        }

        public int GridHeight
        {
            get { return (int)heightUpDownBtn.Value; }
            set { heightUpDownBtn.Value = value; }
        }

        public int GridDepth
        {
            get { return (int)depthUpDownBtn.Value; }
            set { depthUpDownBtn.Value = value; }
        }

        private void keepAspectRatioBox_Click(object sender, RoutedEventArgs a)
        {
            // The stored static value decides the new state, and the setter updates the checkbox
            // and the static field together.
            KeepAspectRatio = !m_keepAspectRatio;
            // Turning the option on snaps height and depth to the current width using the stored
            // ratios.
            if (KeepAspectRatio)
            {
                m_isAdjustingFromAspectRatio = true;
                heightUpDownBtn.Value = (decimal)((double)widthUpDownBtn.Value / m_aspectRatio);
                depthUpDownBtn.Value = (decimal)((double)widthUpDownBtn.Value / m_aspectRatioDepth + 0.5);
                m_isAdjustingFromAspectRatio = false;
            }
        }

        public bool KeepAspectRatio
        {
            get { return keepAspectRatioBox.IsChecked.Value; }
            set { keepAspectRatioBox.IsChecked = m_keepAspectRatio = value; }
        }

        public LocalizedEnum<Model.Stage.EScaleMode> ScaleMode
        {
            get { return (LocalizedEnum<Model.Stage.EScaleMode>)scalingModes.SelectedItem; }
            set { scalingModes.SelectedItem = m_scaleMode = value; }
        }

        private void okBtn_Click(object sender, RoutedEventArgs a)
        {
            DialogResult = true;
            // Saved before Close so the next dialog preselects this mode.
            m_scaleMode = ScaleMode;
            this.Close();
        }
    }
}
