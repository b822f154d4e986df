/*
 * Dialog that collects settings for a new stage or for duplicating stages: name, pixel size, scale
 * mode, merge mode, duplicate count and an optional universe offset. The caller builds it with the
 * StagesViewModel, sets ShowDuplicateOptions and any preset values, and shows it; after a true
 * DialogResult it reads the results from the properties. Every change to the name text is checked
 * against existing stage names and enables or disables OK. The static m_scaleMode carries the last
 * confirmed scale mode into the next window created in the same process.
 */
using System;
using System.Linq;
using ELM.Model;
using static ELM.Model.StageMerger;
using ELM.ViewModel.Stage;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;
using static ELM.Model.Stage;

namespace ELM.View
{
    public partial class NewStageWindow : MetroWindow
    {
        /// <summary>
        /// Static so each new window preselects the scale mode from the last OK or the last
        /// ScaleMode assignment.
        /// </summary>
        private static LocalizedEnum<EScaleMode> m_scaleMode = EScaleMode.stretch;
        private StagesViewModel m_stagesViewModel = null;
        /// <summary>
        /// Starts true so that assigning false in the constructor passes the change check in the
        /// setter and applies the visibility.
        /// </summary>
        private bool m_showDuplicateOptions = true;

        public NewStageWindow(StagesViewModel stagesViewModel)
        {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            m_stagesViewModel = stagesViewModel;

            // Both dimensions are limited to 2 through 50000 pixels.
            widthUpDownBtn.MaxValue = 50000;
            widthUpDownBtn.MinValue = 2;
            heightUpDownBtn.MaxValue = 50000;
            heightUpDownBtn.MinValue = 2;

            ultraHDBtn.Click += UltraHDBtn_Click;
            fullHDBtn.Click += fullHDBtn_Click;
            HDBtn.Click += HDBtn_Click;

            nameBox.TextChanged += NameBox_TextChanged;

            okBtn.Click += okBtn_Click;

            // An owner is needed for CenterOwner to place the dialog.
            Owner = Application.Current.MainWindow;
            ShowDuplicateOptions = false;

            mergeModes.ItemsSource = StageViewModel.MergeModes;
            scalingModes.ItemsSource = StageViewModel.ScaleModes;
            scalingModes.SelectedItem = m_scaleMode;
            IsVisibleChanged += window_IsVisibleChanged;
        }

        private void NameBox_TextChanged(object sender,TextChangedEventArgs e)
        {
            string newName = nameBox.Text.Trim();
            bool empty = newName.Length == 0;
            // Compares the trimmed text case-insensitively, so " Main " clashes with an existing
            // "main".
            bool exists = !empty && m_stagesViewModel.Stages.Any(stage => string.Equals(stage.Name, newName, StringComparison.OrdinalIgnoreCase));
            // OK is enabled only for a non-empty, unused name; setting StageName from code also
            // raises TextChanged, so a preset name is checked too.
            okBtn.IsEnabled = !empty && !exists;
            emptyNameError.Visibility = empty? Visibility.Visible : Visibility.Collapsed;
            uniqueNameError.Visibility = exists? Visibility.Visible : Visibility.Collapsed;
        }
        private void UltraHDBtn_Click(object sender, RoutedEventArgs e)
        {
            widthUpDownBtn.Value = 3840;
            heightUpDownBtn.Value = 2160;
        }

        private void fullHDBtn_Click(object sender, RoutedEventArgs e)
        {
            widthUpDownBtn.Value = 1920;
            heightUpDownBtn.Value = 1080;
        }

        private void HDBtn_Click(object sender, RoutedEventArgs e)
        {
            widthUpDownBtn.Value = 1280;
            heightUpDownBtn.Value = 720;
        }

        // Properties
        public bool ShowDuplicateOptions
        {
            get { return m_showDuplicateOptions; }
            set
            {
                if (m_showDuplicateOptions != value)
                {
                    m_showDuplicateOptions = value;
                    duplicateCountBox.Visibility = duplicateOptions.Visibility = ViewConstants.visibilityToBool(value);
                    // In duplicate mode the normal title is collapsed and the duplicate title is
                    // shown instead.
                    if (value)
                    {
                        titleBox.Visibility = Visibility.Collapsed;
                        duplicateTitleBox.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        public string StageName
        {
            // Trimmed the same way as in the name check, so the returned name is the one that was
            // validated.
            get { return nameBox.Text.Trim(); }
            set { nameBox.Text = value; }
        }

        public int StageWidth
        {
            get { return (int)widthUpDownBtn.Value; }
            set { widthUpDownBtn.Value = value; }
        }

        public int StageHeight
        {
            get { return (int)heightUpDownBtn.Value; }
            set { heightUpDownBtn.Value = value; }
        }

        public int? DuplicateUniverseOffset
        {
            // The checkbox decides: when it is unchecked this returns null whatever the up-down
            // value holds.
            get { return universeOffsetBox.IsChecked == true ? (int)universeOffsetUpDownBtn.Value : null; }
            // Only the up-down value is set; the checkbox is left as it is, so the getter may
            // still return null.
            set { universeOffsetUpDownBtn.Value = value.Value; }
        }

        public int NbDuplicates
        {
            get { return (int)duplicateCountUpDownBtn.Value; }
            set { duplicateCountUpDownBtn.Value = value; }
        }

        public LocalizedEnum<EMergeMode> MergeMode
        {
            get { return (LocalizedEnum<EMergeMode>)mergeModes.SelectedItem; }
            set { mergeModes.SelectedItem = value; }
        }

        public LocalizedEnum<EScaleMode> ScaleMode
        {
            get { return (LocalizedEnum<EScaleMode>)scalingModes.SelectedItem; }
            // Also updates the remembered static mode, so it carries into later windows even
            // without OK.
            set { scalingModes.SelectedItem = value; m_scaleMode = value; }
        }

        // Event handlers
        void window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // On show, duplicate mode focuses the count; otherwise the whole name is selected so
            // typing replaces it.
            if (IsVisible)
            {
                if (ShowDuplicateOptions)
                {
                    duplicateCountUpDownBtn.setFocus();
                }
                else
                {
                    nameBox.SelectAll();
                    nameBox.Focus();
                }
            }

        }
        void okBtn_Click(object sender, RoutedEventArgs e)
        {
            // The mode is remembered only on OK; closing another way keeps the previous static
            // value.
            m_scaleMode = ScaleMode;
            DialogResult = true;
            Close();
        }

    }
}
