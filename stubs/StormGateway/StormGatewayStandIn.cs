// Stand-in for a network gateway's HTTP configuration service (the unit StormHttpDriver talks to): keeps its settings in memory on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace StormGateway
{
    public sealed class StormGatewayStandIn : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly object m_lock = new object();
        private readonly Dictionary<string, string> m_settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> m_commands = new List<string>();

        public StormGatewayStandIn(IDictionary<string, string> settings)
        {
            foreach (var kv in settings) m_settings[kv.Key] = kv.Value;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            m_listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            m_listener.Start();
            _ = Task.Run(Serve);
        }

        public int Port { get; }

        /// <summary>The host the driver is given: address and port.</summary>
        public string Host => "127.0.0.1:" + Port;

        public string this[string key]
        {
            get { lock (m_lock) { return m_settings.TryGetValue(key, out var v) ? v : null; } }
        }

        public IReadOnlyList<string> Commands
        {
            get { lock (m_lock) { return m_commands.ToArray(); } }
        }

        private async Task Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await m_listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                string reply = "";
                int status = 200;
                string path = ctx.Request.Url.AbsolutePath.ToLowerInvariant();
                lock (m_lock)
                {
                    if (path == "/getsettings")
                    {
                        var sb = new StringBuilder();
                        foreach (var kv in m_settings) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
                        reply = sb.ToString();
                    }
                    else if (path == "/setsettings" && ctx.Request.HttpMethod == "POST")
                    {
                        string body = new StreamReader(ctx.Request.InputStream, Encoding.ASCII).ReadToEnd();
                        foreach (string pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
                        {
                            int eq = pair.IndexOf('=');
                            if (eq <= 0) continue;
                            string[] parts = pair.Substring(eq + 1).Split(',');
                            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.UnescapeDataString(parts[i]);
                            m_settings[pair.Substring(0, eq)] = string.Join(",", parts);
                        }
                    }
                    else if (path == "/control")
                    {
                        m_commands.Add(ctx.Request.QueryString["cmd"] ?? "");
                    }
                    else
                    {
                        status = 404;
                    }
                }
                byte[] bytes = Encoding.ASCII.GetBytes(reply);
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            m_listener.Close();
        }
    }
}
