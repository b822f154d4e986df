/*
 * Shows the Spout sender list, preselects its first entry and turns a confirmed selection into a
 * ConfigResult that the caller reads after the dialog closes.
 */
using System.Windows;
using System.Windows.Input;
using ELM.Model.Media;
using MahApps.Metro.Controls;

namespace ELM.View.Media
{
    /// <summary>
    /// Lists the Spout senders found on this machine; the caller reads the chosen one from Result
    /// after OK.
    /// </summary>
    public partial class SpoutMediaSourceConfigWindow : MetroWindow
    {
        public sealed class ConfigResult
        {
            public SpoutMediaSource.SenderInfo Sender { get; init; }
        }

        public SpoutMediaSourceConfigWindow()
        {
            InitializeComponent();
            // The main window becomes the owner only when one exists and is not this window, since
            // a window cannot own itself.
            if (Application.Current != null && Application.Current.MainWindow != this)
            {
                Owner = Application.Current.MainWindow;
            }
            sendersList.ItemsSource = SpoutMediaSource.Senders;
            sendersList.SelectedIndex = 0;
            sendersList.MouseDoubleClick += sendersList_MouseDoubleClick;
            okBtn.Click += (s, e) => accept();
        }

        public ConfigResult Result { get; private set; }

        private void sendersList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            accept();
        }

        private void accept()
        {
            // A double-click on an empty part of the list also lands here and accepts whatever is
            // selected. With no sender selected, nothing happens and Result stays null.
            if (sendersList.SelectedItem is SpoutMediaSource.SenderInfo sender)
            {
                Result = new ConfigResult { Sender = sender };
                DialogResult = true;
                Close();
            }
        }
    }
}
