using System.Windows;
using MahApps.Metro.Controls;

namespace ELM.View
{
    /// <summary>
    /// Asks for one line of text (a name, an address); OK closes it with a true result.
    /// </summary>
    public partial class RenameGridWindow : MetroWindow
    {
        public RenameGridWindow()
        {
            InitializeComponent();
            okBtn.Click += okBtn_Click;
            Loaded += (s, a) => { textBox.Focus(); textBox.SelectAll(); };
        }

        public string Text
        {
            get { return textBox.Text; }
            set { textBox.Text = value; }
        }

        public void setMaxTextLenght(int length)
        {
            textBox.MaxLength = length;
        }

        private void okBtn_Click(object sender, RoutedEventArgs a)
        {
            DialogResult = true;
            Close();
        }
    }
}
