/*
 * Topmost dialog, centred on its owner, that shows the given message text and closes when its OK
 * button is clicked; it sets no owner of its own.
 */
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;

namespace ELM.View.Licence
{
    /// <summary>
    /// Interaction logic for VersionExpiredWindow.xaml
    /// </summary>
    public partial class VersionExpiredWindow : MetroWindow
    {
        public VersionExpiredWindow(string message)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Topmost = true;

            messageBox.Text = message;
            okBtn.Click += okBtn_Click;
        }

        void okBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
