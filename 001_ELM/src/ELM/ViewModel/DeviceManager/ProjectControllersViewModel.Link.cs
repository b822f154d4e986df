using ELM.Model.Devices;
using ELM.Model.Devices.DeviceManager;
using static ELM.Model.StripFixture;
using ELM.View;

namespace ELM.ViewModel.DeviceManager
{
  public partial class ProjectControllersViewModel
  {
  }
}
