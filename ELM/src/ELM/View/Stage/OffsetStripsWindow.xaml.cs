/*
 * A dialog for editing a strip offset rectangle (X, Y, width, height) on a stage of known size.
 * Buttons snap X or Y to the stage's start, center or end, or stretch width or height to the stage
 * edge. Each edit of a numeric field, each property setter and each anchor button raises
 * OffsetChanged, so a subscriber can follow changes live. Width and height can be coupled by the
 * aspect ratio captured when the window becomes visible. The aspect, equidistant and
 * window-position choices live in static fields, so the next instance starts from them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using ELM.Model;

namespace ELM.View.Stage
{
    public partial class OffsetStripsWindow : MetroWindow
    {
        public delegate void OffsetChangedHandler(OffsetStripsWindow window);
        private OffsetChangedHandler chs = null;
        /// <summary>
        /// The equidistant flags are written back only when OK is pressed.
        /// </summary>
        private static bool m_equidistantX = false;       // remembered from one run to next
        private static bool m_equidistantY = false;       // remembered from one run to next
        /// <summary>
        /// Written every time the KeepAspectRatio setter runs, so it holds the checkbox state from
        /// before the latest click.
        /// </summary>
        private static bool m_keepAspectRatio = true;     // remembered from one run to next
        /// <summary>
        /// Taken from the Width and Height fields when the window becomes visible, then used to
        /// derive one size field from the other.
        /// </summary>
        private double m_aspectRatio = 1;                 // actual Width divided by actual Height
        /// <summary>
        /// Set while one size field is written from the other, so the ValueChanged handler this
        /// triggers returns early instead of writing back in a loop.
        /// </summary>
        private bool m_isAdjustingFromAspectRatio = false;
        private double m_stageWidth;                      // actual stage width
        private double m_stageHeight;                     // actual stage height
        /// <summary>
        /// (-1, -1) means no earlier position, and the constructor then centers the window on its
        /// owner.
        /// </summary>
        private static Point m_lastWindowPosition = new Point(-1, -1);

        public OffsetStripsWindow(double stageWidth, double stageHeight)
        {
            InitializeComponent();
            // Only X is tested for the -1 marker.
            if (m_lastWindowPosition.X == -1) this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            else
            {
                this.WindowStartupLocation = WindowStartupLocation.Manual;
                this.Left = m_lastWindowPosition.X;
                this.Top = m_lastWindowPosition.Y;
            }

            Owner = Application.Current.MainWindow;
            m_stageWidth = stageWidth;
            m_stageHeight = stageHeight;

            okBtn.Click += new RoutedEventHandler(okBtn_Click);
            keepAspectRatioBox.IsChecked = m_keepAspectRatio;
            equidistantXBox.IsChecked = PositionEquidistantX;
            equidistantYBox.IsChecked = PositionEquidistantY;

            keepAspectRatioBox.Click += new RoutedEventHandler(keepAspectRatioBox_Click);

            leftXBtn.Click += new RoutedEventHandler(LeftXBtn_Click);
            centerXBtn.Click += new RoutedEventHandler(centerXBtn_Click);
            rightXBtn.Click += new RoutedEventHandler(rightXBtn_Click);
            fullWidthBtn.Click += new RoutedEventHandler(FullWidthBtn_Click);

            fullHeightBtn.Click += new RoutedEventHandler(FullHeightBtn_Click);
            topYBtn.Click += new RoutedEventHandler(TopYBtn_Click);
            centerYBtn.Click += new RoutedEventHandler(centerYBtn_Click);
            bottomYBtn.Click += new RoutedEventHandler(bottomYBtn_Click);

            offsetXUpDownBtn.setFocus();
            IsVisibleChanged += new DependencyPropertyChangedEventHandler(OffsetStripsWindow_IsVisibleChanged);
        }
        public bool PositionEquidistantX
        {
            get
            {
                return m_equidistantX;
            }
        }
        public bool PositionEquidistantY
        {
            get
            {
                return m_equidistantY;
            }
        }
        public event OffsetChangedHandler OffsetChanged
        {
            add { chs += value; }
            remove { chs -= value; }
        }
        /// <summary>
        /// The four value handlers are attached here each time the window becomes visible. Width
        /// and Height here are this class's fields, not the window size. For example, 200 and 50
        /// give a ratio of 4. If either is 1 or less, aspect coupling is switched off and its
        /// checkbox is hidden.
        /// </summary>
        void OffsetStripsWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            if (IsVisible)
            {
                offsetWidthUpDownBtn.ValueChanged += new NumericEntryControl.ValueChangedHandler(offsetWidthUpDownBtn_ValueChanged);
                offsetHeightUpDownBtn.ValueChanged += new NumericEntryControl.ValueChangedHandler(offsetHeightUpDownBtn_ValueChanged);
                offsetXUpDownBtn.ValueChanged += new NumericEntryControl.ValueChangedHandler(OffsetXUpDownBtn_ValueChanged);
                offsetYUpDownBtn.ValueChanged += new NumericEntryControl.ValueChangedHandler(OffsetYUpDownBtn_ValueChanged);
                if (Width > 1 && Height > 1)
                    m_aspectRatio = Width / Height;
                else
                {
                    keepAspectRatioBox.IsChecked = false;
                    keepAspectRatioBox.Visibility = Visibility.Collapsed;
                }
            }
            else
                m_lastWindowPosition = new Point(Left, Top);
        }

        void OffsetYUpDownBtn_ValueChanged(NumericEntryControl control)
        {
            // Typing a Y value drops any anchor, so subscribers see a free position.
            VerticalAnchor = StripAlignment.EAnchor.None;
            fireOffsetChanged();
        }

        void OffsetXUpDownBtn_ValueChanged(NumericEntryControl control)
        {
            HorizontalAnchor = StripAlignment.EAnchor.None;
            fireOffsetChanged();
        }

        /// <summary>
        /// Records the last anchor button used. The offset field handlers reset it to None.
        /// </summary>
        public StripAlignment.EAnchor HorizontalAnchor { get; private set; }

        public StripAlignment.EAnchor VerticalAnchor { get; private set; }

        /// <summary>
        /// The stage bounds used by the anchor buttons, built from the size passed to the
        /// constructor.
        /// </summary>
        public Rect StageReference
        {
            get
            {
                return StripAlignment.stageReference(m_stageWidth, m_stageHeight);
            }
        }
        void keepAspectRatioBox_Click(object sender, RoutedEventArgs a)
        {
            // Click has already toggled the checkbox, so the negated stored value equals its new
            // state. When coupling is turned on, height is recomputed from width: width 300 with
            // ratio 1.5 gives 200. The flag silences the height handler, so the change is raised
            // once, explicitly.
            KeepAspectRatio = !m_keepAspectRatio;
            if (KeepAspectRatio)
            {
                m_isAdjustingFromAspectRatio = true;
                offsetHeightUpDownBtn.Value = (decimal)(((double)offsetWidthUpDownBtn.Value) / m_aspectRatio);
                fireOffsetChanged();
                m_isAdjustingFromAspectRatio = false;
            }
        }

        public bool KeepAspectRatio
        {
            get
            {
                return keepAspectRatioBox.IsChecked.Value;
            }
            set
            {
                m_keepAspectRatio = value;
                keepAspectRatioBox.IsChecked = value;
            }
        }

        public double X
        {
            get
            {
                return (double)offsetXUpDownBtn.Value;
            }
            set
            {
                offsetXUpDownBtn.Value = (decimal)value;
                fireOffsetChanged();
            }
        }

        public double Y
        {
            get
            {
                return (double)offsetYUpDownBtn.Value;
            }
            set
            {
                offsetYUpDownBtn.Value = (decimal)value;
                fireOffsetChanged();
            }
        }
        /// <summary>
        /// This declaration hides the inherited window Width, so code in this class that reads
        /// Width gets the numeric field, not the window size.
        /// </summary>
        public double Width
        {
            get
            {
                return (double)offsetWidthUpDownBtn.Value;
            }
            set
            {
                offsetWidthUpDownBtn.Value = (decimal)value;
                // A value of 1 or less disables the field.
                offsetWidthUpDownBtn.IsEnabled = value > 1.0;
                fireOffsetChanged();
            }
        }

        public double Height
        {
            get
            {
                return (double)offsetHeightUpDownBtn.Value;
            }
            set
            {
                offsetHeightUpDownBtn.Value = (decimal)value;
                offsetHeightUpDownBtn.IsEnabled = value > 1.0;
                fireOffsetChanged();
            }
        }
        /// <summary>
        /// Passes this window to every subscriber, which can then read X, Y, Width, Height and the
        /// anchors.
        /// </summary>
        void fireOffsetChanged()
        {
            if (chs != null)
                chs(this);
        }

        /// <summary>
        /// With coupling on, width follows height. Height 50 with ratio 4 gives width 200. The flag
        /// makes the width handler return early, so only the fire below runs.
        /// </summary>
        void offsetHeightUpDownBtn_ValueChanged(NumericEntryControl control)
        {
            if (m_isAdjustingFromAspectRatio)
                return;

            if (KeepAspectRatio)
            {
                m_isAdjustingFromAspectRatio = true;
                offsetWidthUpDownBtn.Value = (decimal)(((double)offsetHeightUpDownBtn.Value) * m_aspectRatio);
                m_isAdjustingFromAspectRatio = false;
            }
            fireOffsetChanged();
        }

        /// <summary>
        /// This mirrors the height handler and divides by the ratio: width 200 with ratio 4 gives
        /// height 50.
        /// </summary>
        void offsetWidthUpDownBtn_ValueChanged(NumericEntryControl control)
        {
            if (m_isAdjustingFromAspectRatio)
                return;

            if (KeepAspectRatio)
            {
                m_isAdjustingFromAspectRatio = true;
                offsetHeightUpDownBtn.Value = (decimal)(((double)offsetWidthUpDownBtn.Value) / m_aspectRatio);
                m_isAdjustingFromAspectRatio = false;
            }
            fireOffsetChanged();
        }

        private void TopYBtn_Click(object sender, RoutedEventArgs a)
        {
            setY(StripAlignment.EAnchor.Start);
        }

        private void LeftXBtn_Click(object sender, RoutedEventArgs a)
        {
            setX(StripAlignment.EAnchor.Start);
        }

        private void centerYBtn_Click(object sender, RoutedEventArgs a)
        {
            setY(StripAlignment.EAnchor.Center);
        }

        private void centerXBtn_Click(object sender, RoutedEventArgs a)
        {
            setX(StripAlignment.EAnchor.Center);
        }

        private void bottomYBtn_Click(object sender, RoutedEventArgs a)
        {
            setY(StripAlignment.EAnchor.End);
        }

        private void rightXBtn_Click(object sender, RoutedEventArgs a)
        {
            setX(StripAlignment.EAnchor.End);
        }

        private void setX(StripAlignment.EAnchor a)
        {
            Rect stage = StageReference;
            // Width - 1 and the stage's left and right edges go to anchoredStart. The anchor is
            // recorded after X is assigned, so a reset to None by the field's change handler does
            // not stick.
            X = (double)StripAlignment.anchoredStart(a, stage.Left, stage.Right, Width - 1);
            HorizontalAnchor = a;
        }

        private void setY(StripAlignment.EAnchor a)
        {
            Rect stage = StageReference;
            // Same as setX, on the vertical axis, using Height - 1 and the stage's top and bottom.
            Y = (double)StripAlignment.anchoredStart(a, stage.Top, stage.Bottom, Height - 1);
            VerticalAnchor = a;
        }

        private void FullWidthBtn_Click(object sender, RoutedEventArgs a)
        {
            // Stretches from the current X to the stage width, at least 1. A stage of 1920 with X
            // 100 gives 1820.
            Width = Math.Max(1, m_stageWidth - X);
        }

        private void FullHeightBtn_Click(object sender, RoutedEventArgs a)
        {
            // Stretches from the current Y to the stage height, never below 1.
            Height = Math.Max(1, m_stageHeight - Y);
        }

        void okBtn_Click(object sender, RoutedEventArgs a)
        {
            // Closing any other way leaves these static flags unchanged.
            m_equidistantX = equidistantXBox.IsChecked.Value;
            m_equidistantY = equidistantYBox.IsChecked.Value;

            // In WPF, DialogResult can only be set on a window opened with ShowDialog.
            DialogResult = true;
            Close();
        }
    }
}
