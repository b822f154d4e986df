/*
 * Runs a full portal server in a fresh temporary directory for one service, then reads one of that
 * service's routes as a signed-in user. The config enables only the named service, and the user
 * store holds one Viewer granted that service. The descriptor factory receives the same audit log
 * the server gets, so the service's routes and the login write into one log. The caller gets the
 * status and body of a single GET, and the server is stopped and the directory removed even when
 * an assertion throws.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using ELM.Model.RemoteAccess;
using ELM.Model.RemoteAccess.Audit;
using ELM.Model.RemoteAccess.Identity;
using Xunit;

namespace ELM.Tests.Remote
{
    /// <summary>
    /// Runs the portal on 127.0.0.1 with one service registered as Console registers it, signs in a user
    /// granted that service and reads one of its routes.
    /// </summary>
    internal static class PortalService
    {
        public static async Task<(HttpStatusCode, string)> Get(string service, Func<ServiceAuditLog, RemoteServiceDescriptor> describe, string path)
        {
            // The Guid suffix gives each call its own directory, so no two calls share config,
            // user or audit files.
            string dir = Path.Combine(Path.GetTempPath(), "elm-" + service + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            int port = LoopbackPort.Free();
            // The port is spliced into the config so the server listens where the client below
            // connects, and the service is the only entry in EnabledServices.
            File.WriteAllText(Path.Combine(dir, "RemoteAccess.json"),
                "{\"IsEnabled\":true,\"Port\":" + port + ",\"EnabledServices\":[\"" + service + "\"]}");
            var protector = new PlaintextServiceSecretProtector();
            var config = new RemoteAccessConfigStore(Path.Combine(dir, "RemoteAccess.json"), Path.Combine(dir, "cert.secret"), protector);
            var users = new ServiceUserStore(Path.Combine(dir, "users.json"), protector);
            users.Add("alice", "correct horse 1", ServiceRole.Viewer, new[] { service }, out _);
            var audit = new ServiceAuditLog(Path.Combine(dir, "Audit"));
            var services = new RemoteServiceRegistry();
            // describe runs here, after the audit log exists, because the routes it maps are
            // handed that log.
            services.Register(describe(audit));
            var server = new RemoteAccessServer(config, users, new ServiceSessionManager(), audit, services);
            server.Start();
            try
            {
                // The callback accepts whatever certificate the server presents, so the HTTPS
                // handshake succeeds without a chain the client knows.
                var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
                // HttpClientHandler keeps cookies by default, so the session cookie set by the
                // login is sent with the GET below.
                using var http = new HttpClient(handler) { BaseAddress = new Uri("https://127.0.0.1:" + port) };
                var login = await http.PostAsJsonAsync("/api/login", new { userName = "alice", password = "correct horse 1" });
                Assert.Equal(HttpStatusCode.OK, login.StatusCode);

                // The status is returned rather than asserted, so callers can check refusals such
                // as NotFound.
                var response = await http.GetAsync(path);
                return (response.StatusCode, await response.Content.ReadAsStringAsync());
            }
            finally
            {
                server.Stop();
                server.Dispose();
                // An IOException on delete is swallowed so a file still in use does not fail the
                // test.
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
