/*
 * Talks to a unit over HTTP: it reads settings as key-value text, posts settings as a form body
 * and sends control commands, building each URL from the codec's paths. Non-2xx answers raise
 * StormApiException carrying the status. Without an injected handler, it builds its own handler
 * whose connect callback can bind each connection to a local address returned by the static
 * LocalAddressForHost hook, and logs the source address actually used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ELM.Model.Diagnostics;

namespace ELM.Model.Devices.DeviceManager
{
    /// <summary>Thrown for non-2xx answers from the unit. Carries the HTTP status so callers can react.</summary>
    public sealed class StormApiException : Exception
    {
        public StormApiException(HttpStatusCode status) : base("sMPTE Storm request failed: " + (int)status + " " + status) { Status = status; }
        public HttpStatusCode Status { get; }
    }

    public sealed class StormHttpDriver : IDeviceConfigDriver, IDisposable
    {
        private readonly HttpClient m_http;
        private readonly bool m_ownsHandler;

        /// <summary>
        /// Given a host name, returns the local address to bind from; a null result, an unset hook
        /// or a thrown exception all leave the choice to the OS routing.
        /// </summary>
        public static Func<string, IPAddress> LocalAddressForHost { get; set; }

        public StormHttpDriver(HttpMessageHandler handler = null)
        {
            // An injected handler stays with its caller (disposeHandler false); only a self-built
            // handler is owned and released with the client.
            m_ownsHandler = handler == null;
            m_http = handler != null
                ? new HttpClient(handler, disposeHandler: false)
                : new HttpClient(BuildBindingHandler(), disposeHandler: true);
            m_http.Timeout = TimeSpan.FromSeconds(15);
        }

        private static SocketsHttpHandler BuildBindingHandler()
        {
            // Pooled connections live at most 5 seconds, so later requests open new ones and rerun
            // the callback, which picks up a changed bind address.
            return new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromSeconds(5),
                ConnectCallback = async (context, ct) =>
                {
                    IPAddress localIp = null;
                    try { localIp = LocalAddressForHost?.Invoke(context.DnsEndPoint.Host); }
                    catch (Exception) { localIp = null; }

                    // This constructor makes a dual-mode socket where the OS allows, which is why
                    // the local address can come back IPv4-mapped and is converted before logging.
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        // Binding with port 0 fixes only the source address; the OS picks the
                        // port.
                        if (localIp != null)
                            socket.Bind(new IPEndPoint(localIp, 0));

                        await socket.ConnectAsync(context.DnsEndPoint, ct).ConfigureAwait(false);
                        var ep = socket.LocalEndPoint as IPEndPoint;
                        var got = ep?.Address == null
                            ? "(none)" : (ep.Address.IsIPv4MappedToIPv6 ? ep.Address.MapToIPv4() : ep.Address).ToString();
                        Log.Info(localIp == null
                            ? $"Storm: [{context.DnsEndPoint.Host}] connected, default-route source {got}"
                            : $"Storm: [{context.DnsEndPoint.Host}] connected, source {got} (bind requested)");
                        // The stream owns the socket, so disposing the connection closes it.
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Storm: [" + context.DnsEndPoint.Host + "] connect failed"
                               + (localIp == null ? "" : $" bind {localIp}")
                               + ": " + ex.GetType().Name + ": " + ex.Message);
                        // The socket is released only on failure, and the exception is rethrown so
                        // HttpClient reports the connect error.
                        socket.Dispose();
                        throw;
                    }
                },
            };
        }

        public async Task<IReadOnlyDictionary<string, string>> ReadConfigAsync(string host, CancellationToken ct)
        {
            using (var response = await m_http.GetAsync(BaseUrl(host) + StormConfigCodec.GetSettingsPath, ct).ConfigureAwait(false))
            {
                // The status is checked before the body is read, so an error answer is never
                // parsed as settings.
                ThrowIfNotSuccess(response);
                string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                return StormConfigCodec.ParseKeyValues(text);
            }
        }

        public async Task ApplySettingsAsync(string host, IReadOnlyList<KeyValuePair<string, string>> fields, CancellationToken ct)
        {
            // The body is sent ASCII-encoded as a form post; of the response, only the status is
            // checked.
            var body = StormConfigCodec.BuildSettingsBody(fields);
            using (var content = new StringContent(body, Encoding.ASCII, "application/x-www-form-urlencoded"))
            using (var response = await m_http.PostAsync(BaseUrl(host) + StormConfigCodec.SetSettingsPath, content, ct).ConfigureAwait(false))
            {
                ThrowIfNotSuccess(response);
            }
        }

        public async Task SendCommandAsync(string host, string command, CancellationToken ct)
        {
            using (var response = await m_http.GetAsync(BaseUrl(host) + StormConfigCodec.ControlPath + command, ct).ConfigureAwait(false))
            {
                ThrowIfNotSuccess(response);
            }
        }

        private static string BaseUrl(string host) => StormConfigCodec.HttpBase + (host ?? "").TrimEnd('/');

        private static void ThrowIfNotSuccess(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
                throw new StormApiException(response.StatusCode);
        }

        public void Dispose()
        {
            // Only a self-built client is disposed, which also disposes its handler.
            if (m_ownsHandler) m_http.Dispose();
        }
    }
}
