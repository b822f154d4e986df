// Stands in for the Babylon licence server: answers the v2 activate, refresh and deactivate calls on 127.0.0.1 and refuses every one.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BabylonServer;

/// <summary>
/// A licence server that never grants: every activation, refresh and deactivation is answered
/// 403 with a JSON refusal, so no token ever comes from it. Listens on 127.0.0.1 only, on a
/// free port; a run points the program's licence-server setting at <see cref="BaseUrl"/>.
/// </summary>
public sealed class RefusingLicenceServer : IDisposable
{
    private static readonly string[] s_routes = { "/v2/activate", "/v2/refresh", "/v2/deactivate" };

    private const string RefusalBody =
        "{\"error\":\"refused\",\"message\":\"This licence server stand-in refuses every request.\"}";

    private readonly HttpListener m_listener = new HttpListener();
    private readonly Task m_loop;

    public RefusingLicenceServer()
    {
        int port = FreePort();
        BaseUrl = "http://127.0.0.1:" + port + "/";
        m_listener.Prefixes.Add(BaseUrl);
        m_listener.Start();
        m_loop = Task.Run(ServeAsync);
    }

    /// <summary>The address to give the program's licence-server setting.</summary>
    public string BaseUrl { get; }

    /// <summary>How many requests were answered, so a caller can tell the server was reached.</summary>
    public int RequestCount => Volatile.Read(ref m_requestCount);

    private int m_requestCount;

    public void Dispose()
    {
        m_listener.Close();
        try { m_loop.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }

    private async Task ServeAsync()
    {
        while (m_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await m_listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (!m_listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return;
            }

            Interlocked.Increment(ref m_requestCount);
            using HttpListenerResponse response = context.Response;
            bool known = context.Request.HttpMethod == "POST"
                && Array.IndexOf(s_routes, context.Request.Url?.AbsolutePath) >= 0;
            byte[] body = Encoding.UTF8.GetBytes(known ? RefusalBody : "{\"error\":\"not found\"}");
            response.StatusCode = known ? (int)HttpStatusCode.Forbidden : (int)HttpStatusCode.NotFound;
            response.ContentType = "application/json";
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body).ConfigureAwait(false);
        }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
