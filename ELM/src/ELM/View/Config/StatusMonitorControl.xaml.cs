using System.Windows.Controls;

namespace ELM.View.Config
{
    /// <summary>
    /// One subsystem's status row: its host sets a StatusMonitorViewModel as DataContext, or the
    /// project page's list gives one per row.
    /// </summary>
    public partial class StatusMonitorControl : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public StatusMonitorControl()
        {
            InitializeComponent();
        }
    }
}
