/*
 * Hosts the licence settings view; after construction, init must be called to set the DataContext
 * to a LicenseSettingsViewModel built from the given manager and main view, which the XAML
 * bindings then use.
 */
using ELM.Model.Licence;
using System.Windows.Controls;

namespace ELM.View.Config
{
    /// <summary>
    /// Interaction logic for LicenseSettingsControl.xaml
    /// </summary>
    public partial class LicenseSettingsControl : UserControl
    {
        public LicenseSettingsControl()
        {
            InitializeComponent();
        }

        public void init(LicenceManager manager, IMainView view)
        {
            DataContext = new ELM.ViewModel.Config.LicenseSettingsViewModel(manager, view);
        }
    }
}
