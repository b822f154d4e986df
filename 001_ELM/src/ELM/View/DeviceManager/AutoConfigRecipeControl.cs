using System.Windows;
using System.Windows.Controls;

namespace ELM.View.DeviceManager
{
    public partial class AutoConfigRecipeControl : UserControl
    {
        public AutoConfigRecipeControl()
            : base()
        {
            // The XAML defines only an empty Grid, so the control shows nothing until content is
            // added.
            InitializeComponent();
        }
    }
}
