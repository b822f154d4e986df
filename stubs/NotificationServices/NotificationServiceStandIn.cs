// Stand-in for the e-mail (SendGrid) and SMS (Twilio) web services the Sentry alerts go out through: takes their POSTs on 127.0.0.1 and keeps what was sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace NotificationServices
{
    public sealed class NotificationServiceStandIn : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly object m_lock = new object();
        private readonly List<Request> m_requests = new List<Request>();

        public sealed class Request
        {
            public string Path;
            public string Authorization;
            public string Body;
        }

        public NotificationServiceStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            m_listener.Prefixes.Add(BaseUrl);
            m_listener.Start();
            _ = Task.Run(Serve);
        }

        public string BaseUrl { get; }

        /// <summary>Recipients the service refuses with 400, as it does an unverified address.</summary>
        public HashSet<string> RejectedRecipients { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyList<Request> Requests
        {
            get { lock (m_lock) { return m_requests.ToArray(); } }
        }

        private async Task Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await m_listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var request = new Request { Path = ctx.Request.Url.AbsolutePath, Authorization = ctx.Request.Headers["Authorization"], Body = body };
                bool rejected = false;
                lock (m_lock)
                {
                    m_requests.Add(request);
                    // A body containing the address anywhere, raw or URL-escaped, is refused, even
                    // when the address is not a recipient.
                    foreach (string r in RejectedRecipients)
                        rejected |= body.Contains(r, StringComparison.OrdinalIgnoreCase) || body.Contains(Uri.EscapeDataString(r), StringComparison.OrdinalIgnoreCase);
                }
                // Mail sends answer 202 Accepted, message creation 201 Created.
                ctx.Response.StatusCode = ctx.Request.HttpMethod != "POST" ? 405
                    : rejected ? 400
                    : request.Path.EndsWith("/Messages.json", StringComparison.Ordinal) ? 201 : 202;
                // The reply has no body and no credentials are checked, whereas Twilio answers a
                // created message with its JSON and both services refuse a bad key with 401.
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            m_listener.Close();
        }
    }
}
