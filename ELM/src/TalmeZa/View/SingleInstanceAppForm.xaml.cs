/*
 * A screen-centred window that simply closes when its OK button is clicked; the constructor wires
 * that single handler after loading the layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalmeZa.View
{
    /// <summary>
    /// Interaction logic for SingleInstanceAppForm.xaml
    /// </summary>
    public partial class SingleInstanceAppForm : Window
    {
        public SingleInstanceAppForm()
        {
            InitializeComponent();
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            okBtn.Click += okBtn_Click;
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
