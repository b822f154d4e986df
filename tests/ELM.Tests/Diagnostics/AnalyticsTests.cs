/*
 * Runs the static Analytics engine against a local HTTP listener and a per-test temporary folder.
 * The first test tracks events with no listener, restarts the engine, and expects them delivered
 * once from the on-disk queue; the second expects nothing stored or sent without consent. Dispose
 * stops the engine and removes the folder, so the next test's Init starts clean.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using ELM.Model.Diagnostics.Analytics;
using Xunit;

namespace ELM.Tests.Diagnostics
{
    /// <summary>
    /// Analytics is one static engine, so its tests run one after the other in this class.
    /// </summary>
    public class AnalyticsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "elm-analytics-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Chosen up front, but nothing listens until startEndpoint, so sends before it cannot
        /// connect.
        /// </summary>
        private readonly int m_port = LoopbackPort.Free();
        private HttpListener m_listener;
        private readonly ConcurrentQueue<string> m_bodies = new ConcurrentQueue<string>();

        /// <summary>
        /// The stand-in analytics endpoint on this machine: answers every batch with 204.
        /// </summary>
        private void startEndpoint()
        {
            m_listener = new HttpListener();
            m_listener.Prefixes.Add($"http://127.0.0.1:{m_port}/");
            m_listener.Start();
            // Background loop; GetContextAsync throws once the listener stops, which ends the
            // loop.
            _ = Task.Run(async () =>
            {
                while (m_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await m_listener.GetContextAsync(); } catch { return; }
                    // Records the whole body before answering 204.
                    using (var reader = new StreamReader(ctx.Request.InputStream)) m_bodies.Enqueue(await reader.ReadToEndAsync());
                    ctx.Response.StatusCode = 204;
                    ctx.Response.Close();
                }
            });
        }

        /// <summary>
        /// Each call makes a new ephemeral identity but keeps the same folder and port, so a second
        /// Init finds the first run's queue. The hour-long flush interval leaves sending to the
        /// explicit FlushAsync calls, and delays return at once so retries never wait.
        /// </summary>
        private AnalyticsInitOptions options(bool consent)
        {
            var identity = InstallIdentity.CreateEphemeral(Guid.NewGuid(), "key", "dev", new byte[] { 1, 2, 3 });
            return new AnalyticsInitOptions
            {
                ConsentGranted = consent,
                Channel = "test",
                Paths = new TelemetryPaths(m_dir),
                Identity = identity,
                Transport = new HttpAnalyticsTransport(new HttpAnalyticsTransportOptions
                {
                    EventsEndpoint = new Uri($"http://127.0.0.1:{m_port}/telemetry/events"),
                    Identity = identity,
                }),
                FlushInterval = TimeSpan.FromHours(1),
                DelayProvider = (d, ct) => Task.CompletedTask,
            };
        }

        [Fact]
        public async Task EventsTrackedOfflineAreKeptAcrossARestartAndSentOnceWhenTheEndpointAnswers()
        {
            Analytics.Init(options(true));
            Analytics.Track("Offline A");
            Analytics.Track("Offline B");
            await Analytics.FlushAsync();
            await Analytics.StopAsync();
            // With no endpoint the flush fails and the events stay as JSON files in the queue
            // folder.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(m_dir, "queue"), "*.json"));

            startEndpoint();
            // Second run with the endpoint up.
            Analytics.Init(options(true));
            await Analytics.FlushAsync();
            // A second flush lets a second batch go out.
            await Analytics.FlushAsync();
            await Analytics.StopAsync();

            // The pump may have leased A alone before B was tracked, so the events may come in one batch or two.
            var sent = m_bodies.SelectMany(b => JsonDocument.Parse(b).RootElement.GetProperty("events").EnumerateArray()).Select(e => e.GetProperty("event").GetString());
            // Each event exactly once, in the order tracked.
            Assert.Equal(new[] { "Offline A", "Offline B" }, sent);
            // Delivered events are removed from disk.
            Assert.Empty(Directory.GetFiles(Path.Combine(m_dir, "queue"), "*.json"));
        }

        [Fact]
        public async Task NothingIsQueuedOrSentWhileStatisticsAreOff()
        {
            startEndpoint();
            Analytics.Init(options(false));
            Analytics.Track("Not wanted");
            await Analytics.FlushAsync();
            await Analytics.StopAsync();

            Assert.Empty(m_bodies);
            // Not even the queue folder is created.
            Assert.False(Directory.Exists(Path.Combine(m_dir, "queue")));
        }

        public void Dispose()
        {
            // Stops the engine so the next test can Init again; failures stopping the listener or
            // removing the folder are ignored.
            Analytics.StopAsync().GetAwaiter().GetResult();
            try { m_listener?.Stop(); } catch { }
            try { Directory.Delete(m_dir, true); } catch { }
        }
    }
}
