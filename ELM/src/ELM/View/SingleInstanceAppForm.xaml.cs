/*
 * Modal prompt centred on the screen whose OK and Cancel buttons set DialogResult to true or false
 * and close it, so ShowDialog returns the user's choice.
 */
using System.Windows;

namespace ELM.View
{
    /// <summary>
    /// Interaction logic for SingleInstanceAppForm.xaml
    /// </summary>
    public partial class SingleInstanceAppForm : Window
    {
        public SingleInstanceAppForm()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            okBtn.Click += okBtn_Click;
            cancelBtn.Click += CancelBtn_Click;
        }

        private void okBtn_Click(object sender, RoutedEventArgs a)
        {
            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs a)
        {
            DialogResult = false;
            Close();
        }
    }
}
