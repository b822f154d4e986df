/*
 * A modal dialog that collects the settings for a DMX map media source: a universe offset, a grid
 * width and height, a start address and a map type. The nested view model is the window's
 * DataContext, so the bound controls write straight into it. A caller shows the dialog and, if it
 * reports true, reads the same view model instance back through Result.
 */
using System.Windows;
using MahApps.Metro.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model.Media;

namespace ELM.View.Media
{
    /// <summary>
    /// Interaction logic for DMXMapMediaSourceConfigWindow.xaml
    /// </summary>
    public partial class DMXMapMediaSourceConfigWindow : MetroWindow
    {
        public class ViewModel : ObservableObject
        {
            public int UniverseOffset { get; set; }
            public int Width { get; set; } = 10;
            public int Height { get; set; } = 10;
            public int Address { get; set; } = 1;

            public DMXMapMediaSource.EMapType MapType { get; set; }

            /// <summary>
            /// The only choices offered to the map type selector.
            /// </summary>
            public DMXMapMediaSource.EMapType[] MapTypes { get; } = new DMXMapMediaSource.EMapType[]
            {
                DMXMapMediaSource.EMapType.RGB,
                DMXMapMediaSource.EMapType.Dimmer,
            };
        }

        /// <summary>
        /// Created once per window, so Result hands back the exact object the controls edited.
        /// </summary>
        private ViewModel m_viewModel = new ViewModel();

        public DMXMapMediaSourceConfigWindow()
        {
            InitializeComponent();
            okBtn.Click += okBtn_Click;

            // Parents the dialog to the application's main window so it opens over it.
            Owner = Application.Current.MainWindow;
            DataContext = m_viewModel;
            widthUpDownBtn.setFocus();
        }

        private void okBtn_Click(object sender, RoutedEventArgs a)
        {
            // A true DialogResult tells the caller to read Result; closing any other way leaves it
            // not true.
            DialogResult = true;
            Close();
        }

        public ViewModel Result
        {
            get { return m_viewModel; }
        }
    }
}
