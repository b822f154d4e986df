/*
 * Displays a caller-supplied message in a centred, topmost window that closes when OK is clicked.
 */
#region

using System.Windows;
using MahApps.Metro.Controls;

#endregion

namespace TalmeZa.View.Licence
{
    public partial class VersionExpiredWindow : MetroWindow
    {
        public VersionExpiredWindow (string message)
        {
            InitializeComponent();

            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            // Topmost keeps the window above other non-topmost windows, including those of other
            // applications.
            Topmost = true;

            messageBox.Text = message;

            okBtn.Click += okBtn_Click;
        }

        private void okBtn_Click (object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
