/*
 * A modal dialog for entering one number. The caller builds a ViewModel with the value and limits,
 * passes it in, shows the window with ShowDialog, and on a true result reads Value back from the
 * same object.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;

namespace ELM.View
{
    public partial class EnterANumberWindow : MetroWindow
    {
        /// <summary>
        /// Only Value announces changes. The limits default to 0 to 100, the steps to 1 and 5, and
        /// decimal places to 0; later changes to these are not announced. Value is not clamped
        /// here.
        /// </summary>
        public class ViewModel : ObservableObject
        {
            public double Value
            {
                get
                {
                    return m_value;
                }

                set
                {
                    m_value = value;
                    OnPropertyChanged("Value");
                }
            }

            public double MinValue
            {
                get;
                set;
            }

            public double MaxValue
            {
                get;
                set;
            } = 100;

            public double SmallChange
            {
                get;
                set;
            } = 1;

            public double LargeChange
            {
                get;
                set;
            } = 5;

            public int DecimalPlaces
            {
                get;
                set;
            }

            double m_value;
        }

        public EnterANumberWindow(ViewModel viewModel)
        {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            m_viewModel = viewModel;
            DataContext = m_viewModel;

            okBtn.Click += okBtn_Click;
            numericControl.setFocus();
        }

        private void okBtn_Click(object sender, RoutedEventArgs a)
        {
            // Setting DialogResult to true makes ShowDialog return true; WPF throws if the window
            // was opened with Show rather than ShowDialog.
            DialogResult = true;
            Close();
        }

        ViewModel m_viewModel;
    }
}
