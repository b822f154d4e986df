using System.Net;
using System.Threading.Tasks;
using ELM.Model.Devices;
using ELM.Model.Devices.DeviceManager;
using ELM.Model.RemoteAccess;
using ELM.Model.RemoteAccess.Routes;
using Xunit;

namespace ELM.Tests.Remote
{
    /// <summary>
    /// The Device Manager service mounted on the portal as Console registers it.
    /// </summary>
    public class DeviceManagerRoutesTests
    {
        [Fact]
        public async Task GatewayListAnswersWithTheRegistrysGateways()
        {
            var registry = new DeviceRegistry();
            using var manager = new DeviceManagerService(registry);

            // The routes are mounted under the service's group, so their own /api/dm prefix follows it.
            (HttpStatusCode status, string body) = await PortalService.Get("devicemanager", audit => new RemoteServiceDescriptor("devicemanager",
                "Device Manager", "Node inventory and assignments", () => true,
                group => DeviceManagerRoutes.Map(group, new DeviceManagerRoutesContext { Registry = registry, Manager = manager, Audit = audit }),
                "devicemanager"), "/api/devicemanager/api/dm/gateways");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("[]", body);
        }
    }
}
