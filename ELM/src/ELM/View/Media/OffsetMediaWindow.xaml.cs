/*
 * A modal dialog owned by the main window that asks for a media slot number. A static field holds
 * the last value the user confirmed, so each new instance opens with it, starting at 1.
 */
namespace ELM.View.Media {
    using System.Windows;

    /**
     * Interaction logic for the OffsetMediaWindow.xaml
     */
    public partial class OffsetMediaWindow : MahApps.Metro.Controls.MetroWindow {
        public OffsetMediaWindow() {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;

            mediaSlotBox.Value = m_lastMediaSlotId;

            okBtn.Click += OkBtn_Click;

            mediaSlotBox.setFocus();
        }

        /**
         * Get media slot id
         */
        public int MediaSlotId {
            get {
                return m_lastMediaSlotId;
            }
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e) {
            // Only OK writes the static field, so cancelling leaves the remembered slot unchanged.
            m_lastMediaSlotId = (int)mediaSlotBox.Value;

            DialogResult = true;
            Close();
        }

        private static int m_lastMediaSlotId = 1;
    }
}
