using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using ELM.Model.Diagnostics;
using ELM.Model.RemoteAccess.Audit;
using ELM.Model.RemoteAccess.Identity;
using ELM.Model.RemoteAccess.Tls;

namespace ELM.Model.RemoteAccess
{
    /// <summary>
    /// The HTTPS service host: Kestrel on the configured port, TLS from the resolved certificate, configuration
    /// from <see cref="RemoteAccessConfigStore.Current"/>, authentication on every request.
    /// </summary>
    public sealed class RemoteAccessServer : IDisposable
    {
        /// <summary>The session cookie name — <c>__Host-</c> prefix means Secure, Path=/, no Domain.</summary>
        public const string SessionCookieName = "__Host-elm_service";
        internal const string PrincipalKey = "elm.remoteaccess.principal";

        private readonly object m_lock = new object();
        private readonly RemoteAccessConfigStore m_configStore;
        private readonly ServiceUserStore m_users;
        private readonly ServiceSessionManager m_sessions;
        private readonly ServiceAuditLog m_audit;
        private readonly RemoteServiceRegistry m_registry;

        private WebApplication m_app;
        private System.Security.Cryptography.X509Certificates.X509Certificate2 m_certificate;
        private string m_certSource;
        private int m_boundPort;

        public RemoteAccessServer(RemoteAccessConfigStore configStore, ServiceUserStore users,
            ServiceSessionManager sessions, ServiceAuditLog audit, RemoteServiceRegistry registry)
        {
            m_configStore = configStore ?? throw new ArgumentNullException("configStore");
            m_users = users ?? throw new ArgumentNullException("users");
            m_sessions = sessions ?? throw new ArgumentNullException("sessions");
            m_audit = audit ?? throw new ArgumentNullException("audit");
            m_registry = registry ?? throw new ArgumentNullException("registry");
        }

        public RemoteServiceRegistry Registry { get { return m_registry; } }
        public ServiceUserStore Users { get { return m_users; } }
        public ServiceSessionManager Sessions { get { return m_sessions; } }
        public ServiceAuditLog Audit { get { return m_audit; } }
        public RemoteAccessConfigStore ConfigStore { get { return m_configStore; }}

        /// <summary>
        /// When set, consulted before the host starts; the host stays down while it returns false or throws.
        /// Null means the server has no independent view of the licence and does not gate itself.
        /// </summary>
        public Func<bool> IsEntitled { get; set; }

        public bool IsRunning
        {
            get { lock (m_lock) return m_app != null; }
        }

        public int BoundPort
        {
            get { lock (m_lock) return m_boundPort; }
        }

        /// <summary>Which TLS source is loaded.</summary>
        public string CertificateSource
        {
            get { lock (m_lock) return m_certSource; }
        }

        /// <summary>The certificate in use.</summary>
        public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate
        {
            get { lock (m_lock) return m_certificate; }
        }

        public string LastError { get; private set; }

        /// <summary>
        /// Synchronous host start. Safe to call repeatedly; no-op when already running. A failure is logged and
        /// kept in <see cref="LastError"/>.
        /// </summary>
        public void Start()
        {
            try
            {
                StartAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Log.Error("Remote-access host failed to start", ex);
            }
        }

        public async Task StartAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            WebApplication app;
            lock (m_lock)
            {
                if (m_app != null) return;
                RemoteAccessConfig config = m_configStore.Current;
                if (!config.IsEnabled)
                {
                    Log.Info("Remote-access host not started (setting is off); the portal is disabled and the assets return 404");
                    return;
                }
                if (!GateOpen())
                {
                    Log.Info("Remote-access host not started (not entitled); the portal is disabled and returns 'unlicensed'");
                    return;
                }
                // This check runs only at start. Removing the last user while the host runs does
                // not stop it.
                if (m_users.IsEmpty)
                {
                    // Without this check the host would come up with an empty user list and a portal that can
                    // never pair — better to say why it stayed down.
                    LastError = "no remote-access users exist; add one in Settings";
                    Log.Warn("Remote-access host not started: " + LastError);
                    return;
                }

                // Build runs inside the lock, and m_app is set before the host starts listening. A
                // second Start therefore returns early at the null check and cannot build a second
                // host on the same port.
                app = Build(config);
                m_app = app;
                m_boundPort = config.Port;
            }

            try
            {
                // Kestrel starts outside the lock, so IsRunning and BoundPort stay readable during
                // the bind. IsRunning is already true while the host is still starting.
                await Task.Run(() => app.StartAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
                LastError = null;
                m_audit.Start();
                Log.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Remote-access host listening on port {0} (TLS: {1})", m_boundPort,
                    m_certSource ?? "unknown"));
            }
            catch (Exception)
            {
                // Roll back so a failed start is retryable and Dispose stays safe
                lock (m_lock)
                {
                    m_app = null;
                    m_boundPort = 0;
                }
                try { await app.DisposeAsync().ConfigureAwait(false); } catch (Exception) { }
                throw;
            }
        }

        /// <summary>
        /// Synchronous host stop. Safe to call repeatedly; no-op when not running. The host is always disposed,
        /// even when stopping it fails.
        /// </summary>
        public void Stop()
        {
            try
            {
                StopAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Warn("Remote-access host stop: " + ex.Message);
            }
        }

        public async Task StopAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            WebApplication app;
            lock (m_lock)
            {
                // The host is taken and cleared inside the lock, so two concurrent stops cannot
                // both dispose it. The second caller sees null and only clears sessions.
                app = m_app;
                m_app = null;
                m_boundPort = 0;
            }
            // Dropping the sessions makes every paired browser re-authenticate against the next host
            m_sessions.Clear();
            if (app == null) return;

            try
            {
                // Task.Run keeps the synchronous Stop wrapper from blocking on a captured context.
                await Task.Run(() => app.StopAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warn("Remote-access host stop: " + ex.Message);
            }
            finally
            {
                try { await app.DisposeAsync().ConfigureAwait(false); } catch (Exception) { }
            }
            try { m_audit.Flush(); } catch (Exception) { }
            Log.Info("Remote-access host stopped");
        }

        /// <summary>Stop then Start — after an applied configuration change or new TLS material.</summary>
        public void Restart()
        {
            Stop();
            Start();
        }

        public void Dispose()
        {
            Stop();
            // The audit log and certificate are disposed after Stop, so the final flush in
            // StopAsync can still write.
            try { m_audit.Dispose(); } catch (Exception) { }
            try { m_certificate?.Dispose(); } catch (Exception) { }
        }

        /// <summary>
        /// Builds, but does not start, the host: Kestrel on <c>0.0.0.0:port</c> with TLS, then the
        /// exception-handling, security-header, authentication and route pipeline.
        /// </summary>
        public WebApplication Build(RemoteAccessConfig config)
        {
            if (config == null) throw new ArgumentNullException("config");

            string source;
            var cert = TlsCertificateProvider.Resolve(config, m_configStore.CertPassword, out source);
            // The new certificate replaces the old reference without disposing it. Only Dispose
            // releases the last one.
            m_certificate = cert;
            m_certSource = source;

            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.ConfigureKestrel(options =>
            {
                // ListenAnyIP binds every interface, so the host is reachable from the network and
                // not only from this machine.
                options.ListenAnyIP(config.Port, listenOptions => listenOptions.UseHttps(cert));
                options.AddServerHeader = false;
            });
            builder.Services.ConfigureHttpJsonOptions(json =>
            {
                json.SerializerOptions.PropertyNamingPolicy =
                    System.Text.Json.JsonNamingPolicy.CamelCase;
            });
            var app = builder.Build();
            app.UseExceptionHandler(handler => handler.Run(async ctx =>
            {
                var feature = ctx.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>();
                Log.Error("Remote-access request failed: " + ctx.Request.Path, feature?.Error);
                ctx.Response.StatusCode = 500;
                // If the response has already started, headers and status can no longer change, so
                // only the log entry is made. The status assignment there has no effect.
                if (!ctx.Response.HasStarted)
                {
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.WriteAsync("{\"error\":\"internal error\"}").ConfigureAwait(false);
                }
            }));
            // The order matters. Security headers are registered before authentication, so every
            // response, including 401/403 and error responses, carries them. Authentication must
            // come before MapRoutes so the endpoint filters see the principal.
            app.Use(SecurityHeaders);
            app.Use(AuthenticateRequest);
            MapRoutes(app, config);
            return app;
        }

        /// <summary>The security headers owned by the remote-access host (Kestrel: <c>AddServerHeader = false</c>).</summary>
        private static Task SecurityHeaders(HttpContext ctx, Func<Task> next)
        {
            // OnStarting sets the headers just before they are sent. This means they apply however
            // the endpoint writes its response, and cannot be overwritten by earlier handler code.
            ctx.Response.OnStarting(() =>
            {
                var headers = ctx.Response.Headers;
                headers["Strict-Transport-Security"] = "max-age=31536000";
                headers["X-Content-Type-Options"] = "nosniff";
                headers["X-Frame-Options"] = "DENY";
                headers["Referrer-Policy"] = "no-referrer";
                // The CSP only allows same-origin scripts, styles and connections, so the portal
                // assets must be served from this host with no inline script.
                headers["Content-Security-Policy"] =
                    "default-src 'none'; connect-src 'self'; img-src 'self' data:; style-src 'self'; script-src 'self'; manifest-src 'self'; base-uri 'none'; frame-ancestors 'none'";
                return Task.CompletedTask;
            });
            return next();
        }

        /// <summary>
        /// Resolves the session cookie into a principal. Never writes a response — an unauthenticated request
        /// simply has no principal, and the endpoint/filter layer decides what that earns it. Sessions of
        /// unknown or disabled users are dropped and their cookie expired.
        /// </summary>
        private async Task AuthenticateRequest(HttpContext ctx, Func<Task> next)
        {
            // An absent or unknown cookie leaves the request without a principal. It is not
            // rejected here, so public routes such as the portal assets and /api/login still work.
            string sessionId = ctx.Request.Cookies[SessionCookieName];
            if (!string.IsNullOrEmpty(sessionId))
            {
                ServiceSession session = m_sessions.Validate(sessionId);
                if (session != null)
                {
                    ServiceUser user = m_users.FindById(session.UserId);
                    if (user != null && !user.IsDisabled)
                    {
                        // Effective services are recomputed on every request, so revoking a grant,
                        // disabling a service or losing the licence takes effect on the next
                        // request without a new login.
                        ctx.Items[PrincipalKey] = new RemoteAccessPrincipal(session.Id, user,
                            EffectiveServices(user), ClientAddress(ctx));
                    }
                    else
                    {
                        // A user that was deleted or disabled has its session ended on its next
                        // request, not only at expiry.
                        m_sessions.Remove(sessionId);
                        ExpireCookie(ctx);
                    }
                }
            }
            await next().ConfigureAwait(false);
        }

        /// <summary>
        /// The service IDs this host can serve for the user: the account's grants intersected with the
        /// operator's enable switch and with the licence.
        /// </summary>
        public IReadOnlyList<string> EffectiveServices(ServiceUser user)
        {
            var list = new List<string>();
            if (user == null) return list;
            RemoteAccessConfig config = m_configStore.Current;
            // All three conditions must hold. For example, a user granted two services, one of
            // which the operator has switched off, gets a list with one entry.
            foreach (RemoteServiceDescriptor descriptor in m_registry.All)
            {
                if (user.HasService(descriptor.Id)
                    && config.IsServiceEnabled(descriptor.Id)
                    && RemoteServiceRegistry.SafeIsEntitled(descriptor))
                {
                    list.Add(descriptor.Id);
                }
            }
            return list;
        }

        /// <summary>
        /// Whether this host may currently start, per <see cref="IsEntitled"/>. With no callback wired the
        /// host trusts the service that owns it; a throwing callback counts as closed.
        /// </summary>
        private bool GateOpen()
        {
            Func<bool> callback = IsEntitled;
            if (callback == null) return true;
            // A throwing callback keeps the host down instead of letting the exception escape from
            // StartAsync.
            try { return callback(); }
            catch (Exception) { return false; }
        }

        private static string ClientAddress(HttpContext ctx)
        {
            // A connection with no remote address gives an empty string, so all such clients share
            // the address key "addr:".
            return ctx.Connection.RemoteIpAddress?.ToString() ?? "";
        }

        internal sealed class LoginRequest
        {
            public string UserName { get; set; }
            public string Password { get; set; }
        }

        private void MapRoutes(WebApplication app, RemoteAccessConfig config)
        {
            PortalAssets.MapRoutes(app);

            // This answers without authentication, so the portal can tell that a host is up before
            // pairing.
            app.MapGet("/_pairing/info", () => Results.Ok(new { available = true }));

            var api = app.MapGroup("/api");
            api.MapPost("/login", (HttpContext ctx, LoginRequest body) => HandleLogin(ctx, body));
            api.MapPost("/logout", HandleLogout);
            api.MapGet("/session", HandleSession);

            // Each active service's API, behind a filter that requires a principal granted that service.
            foreach (RemoteServiceDescriptor svc in m_registry.ActiveFor(config))
            {
                if (svc.MapRoutes == null) continue;
                var group = api.MapGroup("/" + svc.Id);
                // The filter applies to every endpoint in the group. A service's own handlers
                // therefore only need RequireOperator for state changes, not a login or grant
                // check.
                group.AddEndpointFilter(async (invocation, next) =>
                {
                    HttpContext ctx = invocation.HttpContext;
                    var principal = GetPrincipal(ctx);
                    if (principal == null) return Unauthorized(ctx);
                    // HasService checks the per-request effective list, so a mounted service that
                    // was later revoked answers 403, not 404.
                    if (!principal.HasService(svc.Id))
                        return Forbidden(ctx, "no '" + svc.DefaultDisplayName + "' service");
                    return await next(invocation).ConfigureAwait(false);
                });
                svc.MapRoutes(group);
                Log.Info("Remote-access service API mounted: /api/" + svc.Id);
            }
        }

        /// <summary>
        /// Validates credentials and issues a session. Failures are recorded against the account name and the
        /// client address through <see cref="ServiceSessionManager"/>; lockout responses carry the remaining
        /// delay in a Retry-After header.
        /// </summary>
        private async Task<IResult> HandleLogin(HttpContext ctx, LoginRequest body)
        {
            await Task.CompletedTask.ConfigureAwait(false);
            string userName = body?.UserName ?? "";
            string password = body?.Password ?? "";
            string clientAddress = ClientAddress(ctx);
            // The prefixes keep account keys and address keys apart in the throttle table, so a
            // user name that looks like an IP address cannot share a counter with that address. A
            // missing body gives "acct:" with an empty name, which still counts and throttles.
            string accountKey = "acct:" + userName;
            string addressKey = "addr:" + clientAddress;

            TimeSpan delay;
            // The address key is checked as well as the account key, so a locked-out client cannot
            // go on by changing the user name. When both keys are throttled, the short-circuit
            // reports only the account key's delay.
            if (m_sessions.IsThrottled(accountKey, out delay) || m_sessions.IsThrottled(addressKey, out delay))
            {
                m_audit.Write(userName, "", "", ServiceAuditActions.LoginThrottled, "", null,
                    "login attempted during lockout", clientAddress);
                ctx.Response.Headers["Retry-After"] =
                    ((int)Math.Ceiling(delay.TotalSeconds)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                return Results.Json(new { error = "locked out; try again later" }, statusCode: 429);
            }

            ServiceUser user;
            AuthResult result = m_users.Authenticate(userName, password, out user);
            if (result != AuthResult.Success)
            {
                // Each failure counts against both the account key and the address key, so
                // guessing many passwords for one name and trying names from one address are both
                // throttled. The address limit (20) is looser than the account limit (4), which
                // leaves room for several users sharing one address.
                m_sessions.RecordFailure(accountKey, 4);
                m_sessions.RecordFailure(addressKey, 20);
                m_audit.Write(userName, user?.Id ?? "", "", ServiceAuditActions.LoginFailure, "", result.ToString(),
                    "credentials rejected", clientAddress);
                return Results.Json(new { error = "invalid credentials" }, statusCode: 401);
            }

            // Success resets both counters, so earlier failures from this account or address stop
            // counting toward a lockout.
            m_sessions.RecordSuccess(accountKey);
            m_sessions.RecordSuccess(addressKey);
            // Idle timeout and the absolute ceiling come from the configuration
            var config = m_configStore.Current;
            // These are written on every login, so a configuration change to the timeouts applies
            // from the next login onward, not at restart.
            m_sessions.IdleTimeout = TimeSpan.FromMinutes(config.SessionIdleMinutes);
            m_sessions.AbsoluteTimeout = TimeSpan.FromHours(config.SessionAbsoluteHours);

            ServiceSession session = m_sessions.Create(user, clientAddress);
            IssueCookie(ctx, session);
            m_audit.Write(user.Name, user.Id, user.Role.ToString(), ServiceAuditActions.LoginSuccess, "", null,
                "paired", clientAddress);
            return Results.Ok(new { userName = user.Name, role = user.Role.ToString(), services = EffectiveServices(user) });
        }

        private IResult HandleLogout(HttpContext ctx)
        {
            string sessionId = ctx.Request.Cookies[SessionCookieName];
            RemoteAccessPrincipal principal = GetPrincipal(ctx);
            // The session is removed and the cookie expired even when no valid principal exists,
            // so logout always clears the browser. An audit entry is written only for an
            // authenticated session.
            if (!string.IsNullOrEmpty(sessionId)) m_sessions.Remove(sessionId);
            ExpireCookie(ctx);
            if (principal != null)
            {
                m_audit.Write(principal.UserName, principal.UserId, principal.Role.ToString(),
                    ServiceAuditActions.Logout, "", null, "", principal.RemoteAddress);
            }
            return Results.Ok(new { ok = true });
        }

        private IResult HandleSession(HttpContext ctx)
        {
            var principal = GetPrincipal(ctx);
            if (principal == null) return Unauthorized(ctx);
            var services = new List<object>();
            foreach (string id in principal.Services)
            {
                RemoteServiceDescriptor descriptor = m_registry.Find(id);
                if (descriptor != null)
                {
                    // The id / name / ui-module triple comes from the descriptor, not from the client.
                    services.Add(new { id = descriptor.Id, name = descriptor.DefaultDisplayName,
                        uiModule = descriptor.UiModule });
                }
            }
            return Results.Ok(new
            {
                userName = principal.UserName,
                role = principal.Role.ToString(),
                isOperator = principal.Role == ServiceRole.Operator,
                services = services
            });
        }

        /// <summary>
        /// The principal for the request, or null if unauthenticated.
        /// </summary>
        public static RemoteAccessPrincipal GetPrincipal(HttpContext ctx)
        {
            if (ctx == null) return null;
            object value;
            // The "as" cast returns null for anything else stored under the key, so callers see an
            // unauthenticated request and not an invalid cast.
            return ctx.Items.TryGetValue(PrincipalKey, out value) ? value as RemoteAccessPrincipal : null;
        }

        public static IResult Unauthorized(HttpContext ctx)
        {
            return Results.Json(new { error = "authentication required" }, statusCode: 401);
        }

        public static IResult Forbidden(HttpContext ctx, string message)
        {
            return Results.Json(new { error = message ?? "forbidden" }, statusCode: 403);
        }

        /// <summary>
        /// True when the principal may make changes. Viewers browse and watch output but never change state.
        /// </summary>
        public static bool RequireOperator(HttpContext ctx, out IResult failure)
        {
            failure = null;
            RemoteAccessPrincipal principal = GetPrincipal(ctx);
            if (principal == null)
            {
                failure = Unauthorized(ctx);
                return false;
            }
            if (principal.Role != ServiceRole.Operator)
            {
                failure = Forbidden(ctx, "this account is view-only");
                return false;
            }
            return true;
        }

        private void IssueCookie(HttpContext ctx, ServiceSession session)
        {
            // The __Host- prefix requires Secure, Path=/ and no Domain. A browser rejects the
            // cookie if any of these is changed. No Expires is set, so it is a browser-session
            // cookie, and lifetime is enforced on the server.
            ctx.Response.Cookies.Append(SessionCookieName, session.Id, new CookieOptions
            {
                Secure = true,
                HttpOnly = true,
                SameSite = SameSiteMode.Strict,
                Path = "/",
                IsEssential = true
            });
        }

        private static void ExpireCookie(HttpContext ctx)
        {
            // The options match the ones used when issuing, so the browser accepts the deletion of
            // the __Host- cookie.
            ctx.Response.Cookies.Delete(SessionCookieName, new CookieOptions
            {
                Secure = true,
                HttpOnly = true,
                SameSite = SameSiteMode.Strict,
                Path = "/"
            });
        }
    }
}
