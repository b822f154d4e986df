using System.Windows;
using System.Windows.Controls;

namespace ELM.View.DeviceManager
{
    public partial class AutoConfigRecipeControl : UserControl
    {
        public AutoConfigRecipeControl()
            : base()
        {
            // The DataContext is the workspace's AutoConfigViewModel, set by the Auto-configure
            // tab of DeviceManagerWorkspaceControl.
            InitializeComponent();
        }
    }
}
