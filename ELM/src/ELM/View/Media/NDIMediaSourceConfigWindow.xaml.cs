/*
 * Shows the NDI sender list as a dialog owned by the main window and turns a confirmed selection
 * into a ConfigResult.
 */
using System.Windows;
using System.Windows.Input;
using ELM.Model.Media;
using MahApps.Metro.Controls;

namespace ELM.View.Media
{
    /// <summary>
    /// Lists the NDI senders found on the network; the caller reads the chosen one from Result
    /// after OK.
    /// </summary>
    public partial class NDIMediaSourceConfigWindow : MetroWindow
    {
        public sealed class ConfigResult
        {
            public NDIMediaSource.SenderInfo Sender { get; init; }
        }

        public NDIMediaSourceConfigWindow(IMainView mainView)
        {
            InitializeComponent();
            Owner = mainView.MainWindow;
            // No sender is preselected, so OK does nothing until the user picks one.
            sendersList.ItemsSource = NDIMediaSource.Senders;
            sendersList.MouseDoubleClick += sendersList_MouseDoubleClick;
            okBtn.Click += (s, e) => accept();
        }

        public ConfigResult Result { get; private set; }

        private void sendersList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            accept();
        }

        /// <summary>
        /// OK and double-click both end here. Without a selected sender the window stays open and
        /// Result stays null. Setting DialogResult only works on a window shown with ShowDialog.
        /// </summary>
        private void accept()
        {
            if (sendersList.SelectedItem is NDIMediaSource.SenderInfo sender)
            {
                Result = new ConfigResult { Sender = sender };
                DialogResult = true;
                Close();
            }
        }
    }
}
