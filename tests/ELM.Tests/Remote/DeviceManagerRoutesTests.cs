using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using ELM.Model.Devices;
using ELM.Model.Devices.DeviceManager;
using ELM.Model.RemoteAccess;
using ELM.Model.RemoteAccess.Audit;
using ELM.Model.RemoteAccess.Identity;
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
            string dir = Path.Combine(Path.GetTempPath(), "elm-dm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText(Path.Combine(dir, "RemoteAccess.json"),
                "{\"IsEnabled\":true,\"Port\":" + port + ",\"EnabledServices\":[\"devicemanager\"]}");
            var protector = new PlaintextServiceSecretProtector();
            var config = new RemoteAccessConfigStore(Path.Combine(dir, "RemoteAccess.json"), Path.Combine(dir, "cert.secret"), protector);
            var users = new ServiceUserStore(Path.Combine(dir, "users.json"), protector);
            users.Add("bob", "correct horse 2", ServiceRole.Viewer, new[] { "devicemanager" }, out _);
            var audit = new ServiceAuditLog(Path.Combine(dir, "Audit"));
            var registry = new DeviceRegistry();
            using var manager = new DeviceManagerService(registry);
            var services = new RemoteServiceRegistry();
            services.Register(new RemoteServiceDescriptor("devicemanager", "Device Manager", "Node inventory and assignments", () => true,
                group => DeviceManagerRoutes.Map(group, new DeviceManagerRoutesContext { Registry = registry, Manager = manager, Audit = audit }),
                "devicemanager"));
            var server = new RemoteAccessServer(config, users, new ServiceSessionManager(), audit, services);
            server.Start();
            try
            {
                var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
                using var http = new HttpClient(handler) { BaseAddress = new Uri("https://127.0.0.1:" + port) };
                var login = await http.PostAsJsonAsync("/api/login", new { userName = "bob", password = "correct horse 2" });
                Assert.Equal(HttpStatusCode.OK, login.StatusCode);

                // The routes are mounted under the service's group, so their own /api/dm prefix follows it.
                var response = await http.GetAsync("/api/devicemanager/api/dm/gateways");

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("[]", await response.Content.ReadAsStringAsync());
            }
            finally
            {
                server.Stop();
                server.Dispose();
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
