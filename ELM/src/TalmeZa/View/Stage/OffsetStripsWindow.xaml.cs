/*
 * Lets the user set an offset position (X, Y) and size against a stage of known size, reporting
 * changes as they happen through the OffsetChanged event rather than only on close. The numeric
 * entries back the public X, Y, Width and Height properties, and each change path ends in
 * fireOffsetChanged so that subscribers re-read those properties. Width and height can be locked
 * to the ratio captured when the window became visible, with a guard flag that stops the two
 * entries from updating each other in a loop. The lock choice and the last window position are
 * static, so they carry over to the next window.
 */
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;

namespace TalmeZa.View.Stage
{
    /// <summary>
    /// Logique d'interaction pour OffsetStripsWindow.xaml
    /// </summary>
    public partial class OffsetStripsWindow : MetroWindow
    {
        /// <summary>
        /// Static, so the lock choice carries into the next window.
        /// </summary>
        private static bool m_keepAspectRatio = true;
        /// <summary>
        /// Raised while one size entry is written from the other, so the other handler returns at
        /// once instead of writing back.
        /// </summary>
        private bool m_isAdjustingFromAspectRatio;
        /// <summary>
        /// Width divided by height, captured when the window is shown; it stays 1.0 until then.
        /// </summary>
        private double m_aspectRatio = 1.0;
        /// <summary>
        /// (-1, -1) marks that no window has been hidden yet; after that the field holds the last
        /// Left and Top.
        /// </summary>
        private static System.Windows.Point m_lastWindowPosition = new System.Windows.Point(-1, -1);

        public OffsetStripsWindow(double stageWidth, double stageHeight)
        {
            InitializeComponent();

            // The first window centers on its owner; later windows reopen where the last one was
            // hidden.
            if (m_lastWindowPosition.X == -1)
            {
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                Left = m_lastWindowPosition.X;
                Top = m_lastWindowPosition.Y;
            }

            Owner = Application.Current.MainWindow;

            m_stageWidth = stageWidth;
            m_stageHeight = stageHeight;

            okBtn.Click += okBtn_Click;
            keepAspectRatioBox.IsChecked = m_keepAspectRatio;
            keepAspectRatioBox.Click += keepAspectRatioBox_Click;

            centerXBtn.Click += centerXBtn_Click;
            centerYBtn.Click += centerYBtn_Click;

            rightXBtn.Click += rightXBtn_Click;
            bottomYBtn.Click += bottomYBtn_Click;
            
            offsetXUpDownBtn.setFocus();

            // Value handlers are attached only on becoming visible, so values the caller assigns
            // before showing the window do not trigger the aspect-ratio sync.
            IsVisibleChanged += OffsetStripsWindow_IsVisibleChanged;
        }


        /// <summary>
        /// Handlers receive the window itself and read X, Y, Width and Height from it.
        /// </summary>
        public delegate void OffsetChangedHandler(OffsetStripsWindow window);
        public event OffsetChangedHandler OffsetChanged;

        void OffsetStripsWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {

                offsetWidthUpDownBtn.ValueChanged += new NumericEntryControl.ValueChangedHandler(offsetWidthUpDownBtn_ValueChanged);
                offsetHeightUpDownBtn.ValueChanged += new NumericEntryControl.ValueChangedHandler(offsetHeightUpDownBtn_ValueChanged);
                offsetXUpDownBtn.ValueChanged += OffsetXUpDownBtn_ValueChanged;
                offsetYUpDownBtn.ValueChanged += OffsetYUpDownBtn_ValueChanged;
                // Width and Height here are this class's properties, which hide the window's own
                // size, so the test reads the size entries: 200 by 100 gives a ratio of 2. If
                // either is 1 or less, the lock is unchecked and hidden, which also avoids
                // dividing by a zero height.
                if (Width > 1 && Height > 1)
                {
                    m_aspectRatio = Width / Height;
                }
                else
                {
                    keepAspectRatioBox.IsChecked = false;
                    keepAspectRatioBox.Visibility = System.Windows.Visibility.Hidden;
                }
            }
            else
            {
                // Stored in the static field as the next window's start position.
                m_lastWindowPosition = new System.Windows.Point(Left, Top);
            }
        }

        void OffsetYUpDownBtn_ValueChanged(NumericEntryControl control)
        {
            fireOffsetChanged();
        }

        void OffsetXUpDownBtn_ValueChanged(NumericEntryControl control)
        {
            fireOffsetChanged();
        }


        void keepAspectRatioBox_Click(object sender, RoutedEventArgs e)
        {
            // Toggles from the stored static value. When the lock turns on, height is recomputed
            // from width under the guard so the height handler stays silent and a single change is
            // fired: width 300 at ratio 2 gives height 150.
            KeepAspectRatio = !m_keepAspectRatio;
            if (KeepAspectRatio)
            {
                m_isAdjustingFromAspectRatio = true;
                offsetHeightUpDownBtn.Value = (decimal)((double)offsetWidthUpDownBtn.Value / m_aspectRatio);
                fireOffsetChanged();
                m_isAdjustingFromAspectRatio = false;
            }
        }

        /// <summary>
        /// Reads the checkbox, but writes both the checkbox and the static default.
        /// </summary>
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
        /// Hides the window's own Width, so inside this class Width means the entry value. The
        /// entry is disabled when the value is 1 or less.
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
                offsetWidthUpDownBtn.IsEnabled = value > 1.0;
                fireOffsetChanged();
            }
        }

        /// <summary>
        /// Hides Window.Height in the same way; a height of 1 or less disables its entry.
        /// </summary>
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

        private void fireOffsetChanged()
        {
            // The null check covers the case of no subscribers.
            if (OffsetChanged != null)
            { 
                OffsetChanged(this); 
            }
        }

        void offsetHeightUpDownBtn_ValueChanged(NumericEntryControl control)
        {
            if (m_isAdjustingFromAspectRatio)
            {
                return;
            }

            // With the lock on, width follows height times the ratio: height 50 at ratio 2 gives
            // width 100. The guard keeps the width handler from writing height back.
            if (KeepAspectRatio)
            {
                m_isAdjustingFromAspectRatio = true;
                offsetWidthUpDownBtn.Value = (decimal)((double)offsetHeightUpDownBtn.Value * m_aspectRatio);
                m_isAdjustingFromAspectRatio = false;
            }
            fireOffsetChanged();
        }

        void offsetWidthUpDownBtn_ValueChanged(NumericEntryControl control)
        {
            if (m_isAdjustingFromAspectRatio)
            {
                return;
            }

            // Mirror of the height handler: height becomes width divided by the ratio, under the
            // same guard.
            if (KeepAspectRatio)
            {
                m_isAdjustingFromAspectRatio = true;
                offsetHeightUpDownBtn.Value = (decimal)((double)offsetWidthUpDownBtn.Value / m_aspectRatio);
                m_isAdjustingFromAspectRatio = false;
            }
            fireOffsetChanged();
        }

        /// <summary>
        /// Stage size from the constructor, used only by the centering and edge-alignment buttons.
        /// </summary>
        double m_stageWidth;
        double m_stageHeight;

        void centerYBtn_Click(object sender, RoutedEventArgs e)
        {
            // Centers vertically: a stage height of 600 with height 100 gives Y = 250.
            Y = m_stageHeight / 2.0 - Height / 2.0;
        }

        void centerXBtn_Click(object sender, RoutedEventArgs e)
        {
            // Centers horizontally: a stage width of 1000 with width 200 gives X = 400.
            X = m_stageWidth / 2.0 - Width / 2.0;
        }

        void bottomYBtn_Click(object sender, RoutedEventArgs e)
        {
            // Aligns the bottom edge: a stage height of 600 with height 100 gives Y = 500.
            Y = m_stageHeight - Height;
        }

        void rightXBtn_Click(object sender, RoutedEventArgs e)
        {
            // Aligns the right edge: X is stage width minus width, so 800 for 1000 and 200.
            X = m_stageWidth - Width;
        }

        void okBtn_Click(object sender, RoutedEventArgs e)
        {
            // Changes were already reported as they happened; DialogResult true only marks the
            // dialog as confirmed.
            DialogResult = true;
            this.Close();
        }

    }
}
