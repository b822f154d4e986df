using System.Windows.Controls;

namespace ELM.View.Config
{
    /// <summary>
    /// Diagnostics monitor page. It needs no external model wiring.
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
