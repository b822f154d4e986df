/*
 * Code-behind for a Canvas whose content comes from its XAML.
 */
using System.Windows.Controls;

namespace ELM.View.Stage
{

  public partial class FirstLEDControl : Canvas
  {

    public FirstLEDControl()
    {
      InitializeComponent();
    }
  }
}
