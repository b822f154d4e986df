using System.Windows;
using System.Windows.Controls;

namespace ELM.View.Sentry
{
    /// <summary>
    /// Sentry settings view. The SendGrid and Twilio key boxes are write-only: their contents go to the view model
    /// on save and the boxes are cleared afterwards.
    /// </summary>
    public partial class SentryControl : UserControl
    {
        public SentryControl()
        {
            InitializeComponent();
        }

        private void saveSettings_Click(object sender, RoutedEventArgs a)
        {
            if (DataContext is not ELM.ViewModel.Sentry.SentryViewModel vm)
                return;
            // The keys are read straight from the password boxes on save only; the view never
            // holds them itself.
            vm.SaveSettings(sendGridKeyBox.Password, twilioTokenBox.Password);
            // clear the boxes after saving so the keys do not stay readable in the view
            sendGridKeyBox.Clear();
            twilioTokenBox.Clear();
        }
    }
}
