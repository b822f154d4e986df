using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using ELM.Model.RemoteAccess;
using ELM.Model.RemoteAccess.Audit;
using ELM.Model.RemoteAccess.Identity;
using ELM.Model.RemoteAccess.Routes;
using ELM.Model.Sentry;
using Xunit;

namespace ELM.Tests.Remote
{
    /// <summary>
    /// The Sentry service mounted on the portal as Console registers it; its rule list answers a signed-in user.
    /// The route's own path is a hidden string (awe.jlw), read here through the program's own call.
    /// </summary>
    public class SentryRoutesTests
    {
        [Fact]
        public async Task RulesRouteListsTheStoredRules()
        {
            (HttpStatusCode status, string body) = await GetRules(licensed: true);

            Assert.Equal(HttpStatusCode.OK, status);
            using var doc = JsonDocument.Parse(body);
            Assert.Equal("Hot", doc.RootElement[0].GetProperty("name").GetString());
        }

        [Fact]
        public async Task SentryIsNotMountedWithoutTheLicenceForIt()
        {
            (HttpStatusCode status, _) = await GetRules(licensed: false);

            Assert.Equal(HttpStatusCode.NotFound, status);
        }

        /// <summary>Signs a granted user in and reads the rule list; <paramref name="licensed"/> is the service's licence check.</summary>
        private static async Task<(HttpStatusCode, string)> GetRules(bool licensed)
        {
            string dir = Path.Combine(Path.GetTempPath(), "elm-sentry-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText(Path.Combine(dir, "RemoteAccess.json"),
                "{\"IsEnabled\":true,\"Port\":" + port + ",\"EnabledServices\":[\"sentry\"]}");
            var protector = new PlaintextServiceSecretProtector();
            var config = new RemoteAccessConfigStore(Path.Combine(dir, "RemoteAccess.json"), Path.Combine(dir, "cert.secret"), protector);
            var users = new ServiceUserStore(Path.Combine(dir, "users.json"), protector);
            users.Add("alice", "correct horse 1", ServiceRole.Viewer, new[] { "sentry" }, out _);
            var audit = new ServiceAuditLog(Path.Combine(dir, "Audit"));
            var rules = new RuleStore();
            rules.AddOrUpdateRule(new SentryRule { Name = "Hot", Threshold = 60, Comparison = ThresholdComparison.Above });
            var registry = new RemoteServiceRegistry();
            registry.Register(new RemoteServiceDescriptor("sentry", "Sentry", "RDM monitoring and alerts", () => licensed,
                group => SentryRoutes.Map(group, new SentryRoutesContext { Rules = rules, Audit = audit }), "sentry"));
            var server = new RemoteAccessServer(config, users, new ServiceSessionManager(), audit, registry);
            server.Start();
            try
            {
                var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
                using var http = new HttpClient(handler) { BaseAddress = new Uri("https://127.0.0.1:" + port) };
                var login = await http.PostAsJsonAsync("/api/login", new { userName = "alice", password = "correct horse 1" });
                Assert.Equal(HttpStatusCode.OK, login.StatusCode);

                var response = await http.GetAsync("/api/sentry/" + awe.jlw(143863));
                return (response.StatusCode, await response.Content.ReadAsStringAsync());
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
