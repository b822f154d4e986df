/*
 * Shows a dialog for editing an animation Configuration. The constructor places the given
 * configuration in a small observable view model and makes that view model the DataContext. OK
 * sets DialogResult to true before closing, and Cancel only closes. Callers read the view model
 * back through Result.
 */
using System.Windows;
using System.Windows.Controls;

using CommunityToolkit.Mvvm.ComponentModel;

using ELM.Model.Media.Anim;

using MahApps.Metro.Controls;

using Configuration = ELM.Model.Media.Anim.Configuration;

namespace ELM.View.Media;

public partial class TextMediaSourceConfigWindow : MetroWindow
{
    public TextMediaSourceConfigWindow(Configuration configuration)
    {
        InitializeComponent();
        okBtn.Click += okBtn_Click;
        cancelBtn.Click += CancelBtn_Click;
        Owner       =  Application.Current.MainWindow;
        // The view model is created by the field initializer, so it already exists when the
        // configuration is assigned and before it becomes the DataContext.
        m_viewModel.Configuration = configuration;
        DataContext = m_viewModel;
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs a)
    {
        // DialogResult is left unset here, so ShowDialog reports false.
        Close();
    }

    private void okBtn_Click(object sender, RoutedEventArgs a)
    {
        DialogResult = true;
        Close();
    }

    public ViewModel Result => m_viewModel;

    private ViewModel m_viewModel = new();

    public class ViewModel : ObservableObject
    {
        public Configuration Configuration
        {
            get => m_configuration;
            set
            {
                if (m_configuration == value)
                    return;
                m_configuration = value;
                // Change notification is raised only when a different value is assigned.
                OnPropertyChanged("Configuration");
            }
        }
        private Configuration m_configuration;
    }
}
