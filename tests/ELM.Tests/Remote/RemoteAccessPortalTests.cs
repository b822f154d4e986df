/*
 * Gives each test its own portal server, port and directory, because xUnit builds a new instance
 * of the class per test and calls Dispose after it. The single user is an Operator granted
 * "sentry", but the registry is empty, so only the login endpoint is exercised. The tests check
 * two things. A correct login returns the session cookie and leaves exactly one success record.
 * Five wrong passwords are each refused, and the next attempt, even with the right password, is
 * throttled, which is audited as well.
 */
using System;
using System.IO;
using System.Linq;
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
    /// The Remote Access portal as Console builds it (config store, user store, sessions, audit log, service
    /// registry), on a port and in a directory the test chooses, spoken to over HTTPS on 127.0.0.1.
    /// </summary>
    public class RemoteAccessPortalTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the path is fixed when the
        /// constructor creates it.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "elm-remote-" + Guid.NewGuid().ToString("N"));
        private readonly ServiceAuditLog m_audit;
        private readonly RemoteAccessServer m_server;
        private readonly HttpClient m_http;

        public RemoteAccessPortalTests()
        {
            // The port is picked first because the config file written below must carry it.
            int port = LoopbackPort.Free();
            Directory.CreateDirectory(m_dir);
            // There is no EnabledServices key here, unlike in PortalService, since no service is
            // registered.
            File.WriteAllText(Path.Combine(m_dir, "RemoteAccess.json"), "{\"IsEnabled\":true,\"Port\":" + port + "}");
            var protector = new PlaintextServiceSecretProtector();
            var config = new RemoteAccessConfigStore(Path.Combine(m_dir, "RemoteAccess.json"), Path.Combine(m_dir, "cert.secret"), protector);
            var users = new ServiceUserStore(Path.Combine(m_dir, "users.json"), protector);
            users.Add("alice", "correct horse 1", ServiceRole.Operator, new[] { "sentry" }, out _);
            m_audit = new ServiceAuditLog(Path.Combine(m_dir, "Audit"));
            // With an empty service registry, only the portal's own endpoints such as /api/login
            // answer.
            m_server = new RemoteAccessServer(config, users, new ServiceSessionManager(), m_audit, new RemoteServiceRegistry());
            m_server.Start();
            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
            m_http = new HttpClient(handler) { BaseAddress = new Uri("https://127.0.0.1:" + port) };
        }

        public void Dispose()
        {
            // The client is disposed first and the directory is removed last, after the server
            // that wrote into it has stopped.
            m_http.Dispose();
            m_server.Stop();
            m_server.Dispose();
            try { Directory.Delete(m_dir, true); } catch (IOException) { }
        }

        [Fact]
        public async Task LoginIssuesSessionAndWritesAuditRecord()
        {
            // LastError is the assertion message, so a server that failed to start shows why.
            Assert.True(m_server.IsRunning, m_server.LastError);
            var response = await m_http.PostAsJsonAsync("/api/login", new { userName = "alice", password = "correct horse 1" });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // GetValues throws if no Set-Cookie header is present, so a missing cookie also fails
            // here.
            Assert.Contains(RemoteAccessServer.SessionCookieName, string.Join(";", response.Headers.GetValues("Set-Cookie")));
            // The window runs from five minutes back to one ahead, and Single demands exactly one
            // record, so the login must be the only audited event.
            var record = m_audit.Query(DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(1)).Single();
            Assert.Equal("alice", record.User);
            Assert.Equal(ServiceAuditActions.LoginSuccess, record.Action);
            // EndsWith also accepts a prefixed form such as an IPv4-mapped IPv6 address ending in
            // 127.0.0.1.
            Assert.EndsWith("127.0.0.1", record.Ip);
        }

        [Fact]
        public async Task WrongPasswordIsRefusedAndLocksTheAccountAfterTheFreeAttempts()
        {
            // Each of the five wrong attempts must still be a plain 401; the lock only shows on
            // the attempt after them.
            for (int i = 0; i < 5; i++)
            {
                var refused = await m_http.PostAsJsonAsync("/api/login", new { userName = "alice", password = "wrong" });
                Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            }

            // Locked now: even the right password is turned away until the delay has passed.
            var locked = await m_http.PostAsJsonAsync("/api/login", new { userName = "alice", password = "correct horse 1" });
            // 429 is Too Many Requests.
            Assert.Equal((HttpStatusCode)429, locked.StatusCode);
            Assert.True(locked.Headers.Contains("Retry-After"));
            var actions = m_audit.Query(DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(1)).Select(r => r.Action).ToList();
            // Exactly five failures means the throttled attempt is not also recorded as a failure.
            Assert.Equal(5, actions.Count(a => a == ServiceAuditActions.LoginFailure));
            // The throttle record is the newest, written after the five failures.
            Assert.Equal(ServiceAuditActions.LoginThrottled, actions.Last());
        }
    }
}
