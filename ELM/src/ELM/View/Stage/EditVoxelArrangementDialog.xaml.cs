/*
 * Modal window that edits a voxel stage's arrangement through its view model, which is also the
 * data context. OK applies the changes, then closes with a true dialog result; if applying throws
 * DMXFullException, the error is reported and the dialog stays open.
 */
using static ELM.Model.DMXPatcher;
using ELM.Model.EventHandling;
using ELM.Model.Voxel;
using ELM.ViewModel.Stage;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;

namespace ELM.View.Stage
{

  public partial class EditVoxelArrangementDialog : MetroWindow
  {

    private readonly EditVoxelArrangementViewModel m_vm;

    public EditVoxelArrangementDialog(VoxelStage stage)
    {
      InitializeComponent();
      m_vm = new EditVoxelArrangementViewModel(stage);
      DataContext = m_vm;
      // Click event binding to make stage model update after click
      okBtn.Click += (a, b) => 
      {
        try
        {
          m_vm.apply();
        }
        catch (DMXFullException e)
        {
          eventHandler()?.onError(
            Localizer.errorTitle(Localizer.A0008, Localizer.A0008),
            Localizer.T(Localizer.A0022) + "\n" + e.Message);
          return;
        }
        DialogResult = true;
        Close();
      };
    }

    /// <summary>
    /// Looks up the handler from the main window on each call. It yields null when there is no
    /// application, no main window, or a main window that does not implement IMainView, and the
    /// error report is then skipped.
    /// </summary>
    private static ApplicationEventHandler? eventHandler()
    {
      var mainWindow = Application.Current?.MainWindow as IMainView;
      return mainWindow?.EventHandler;
    }
  }
}
