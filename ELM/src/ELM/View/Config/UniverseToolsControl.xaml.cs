using System.Windows.Controls;

namespace ELM.View.Config
{
    /// <summary>
    /// The range, IP-range and network-card tools of a universes page; its DataContext is the
    /// page's UniversesConfigViewModel, inherited from the page.
    /// </summary>
    public partial class UniverseToolsControl : UserControl
    {
        public UniverseToolsControl()
        {
            InitializeComponent();
        }
    }
}
