using System.Windows.Controls;

namespace ELM.View.Sequences;

/// <summary>
/// Interaction logic for SequenceControl.xaml
/// </summary>
public partial class SequenceControl : Border
{
    public SequenceControl()
    {
        // Loads the XAML-declared layout; without it the Border stays empty.
        InitializeComponent();
    }
}
