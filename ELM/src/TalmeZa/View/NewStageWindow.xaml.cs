/*
 * A modal dialog, owned by the main window, for the name and size of a new stage, with optional
 * duplication settings for copying schedules and choosing a merge mode. Callers set the
 * properties, show the dialog, and read them back after the OK button sets DialogResult to true.
 * Preset buttons fill 1280x720 or 1920x1080. Duplication options start collapsed; setting
 * ShowDuplicateOptions to true reveals them and replaces the title text.
 */
using TalmeZa.Model;
using TalmeZa.ViewModel.Stage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TalmeZa.View
{
    /// <summary>
    /// Interaction logic for NewStageWindow.xaml
    /// </summary>
    public partial class NewStageWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Starts true so the constructor's assignment of false gets past the equality check and
        /// actually collapses the panel.
        /// </summary>
        private bool m_showDuplicateOptions = true;

        public NewStageWindow()
        {
            InitializeComponent();
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

            // Both dimensions are capped at 50000.
            widthUpDownBtn.MaxValue = 50000;
            heightUpDownBtn.MaxValue = 50000;

            fullHDBtn.Click += fullHDBtn_Click;
            HDBtn.Click += HDBtn_Click;
            okBtn.Click += okBtn_Click;

            Owner = System.Windows.Application.Current.MainWindow;

            ShowDuplicateOptions = false;
            // SelectedItem is filled from this list, which is why MergeMode can cast it straight
            // to EMergeMode.
            mergeModes.ItemsSource = StageViewModel.MergeModes;

            IsVisibleChanged += window_IsVisibleChanged;
        }

        private void HDBtn_Click(object sender, RoutedEventArgs e)
        {
            widthUpDownBtn.Value = 1280;
            heightUpDownBtn.Value = 720;
        }

        private void fullHDBtn_Click(object sender, RoutedEventArgs e)
        {
            widthUpDownBtn.Value = 1920;
            heightUpDownBtn.Value = 1080;
        }

        public bool ShowDuplicateOptions
        {
            get
            {
                return m_showDuplicateOptions;
            }

            // Does nothing when the value is unchanged. Setting it back to false collapses the
            // options but leaves the duplicate title text in place.
            set
            {
                if (m_showDuplicateOptions == value)
                    return;
                
                m_showDuplicateOptions = value;
                duplicateOptions.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                if( value)
                {
                    titleBox.Text = "Duplicate your stage to get a new layer. Merges occur from left to right, following the stage list. Drag and drop to reorder.";
                }
            }
        }

        public string StageName
        {
            get
            {
                return nameBox.Text;
            }
            set
            {
                nameBox.Text = value;
            }
        }

        public int StageWidth
        {
            get
            {
                // The up-down value is cast to int for callers.
                return (int)widthUpDownBtn.Value;
            }
            set
            {
                widthUpDownBtn.Value = value;
            }
        }

        public int StageHeight
        {
            get
            {
                return (int)heightUpDownBtn.Value;
            }
            set
            {
                heightUpDownBtn.Value = value;
            }
        }

        public bool DuplicateSchedules
        {
            get
            {
                return duplicateSchedulesBox.IsChecked.Value;
            }
            set
            {
                duplicateSchedulesBox.IsChecked = value;
            }
        }

        public StageMerger.EMergeMode MergeMode
        {
            get
            {
                return (StageMerger.EMergeMode)(mergeModes.SelectedItem);
            }
            set
            {
                mergeModes.SelectedItem = value;
            }
        }

        /// <summary>
        /// Each time the window becomes visible, the name is selected and focused so typing
        /// replaces the default name.
        /// </summary>
        void window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                nameBox.SelectAll();
                nameBox.Focus();
            }
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {

            DialogResult = true;
            Close();
        }

        
    }
}
