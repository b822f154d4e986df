using ELM.Model.Diagnostics;
using ELM.Model.EventHandling;
using ELM.ViewModel;
using ELM.ViewModel.Stage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace ELM.Model.TestApi
{
    public partial class TestApiServer
    {
        public const int DEFAULT_PORT = 18080;
        private readonly HttpListener m_listener;
        private readonly MainViewModel m_viewModel;
        /// <summary>
        /// The UI thread's dispatcher; request handlers run on pool threads and must marshal every
        /// view-model access through it.
        /// </summary>
        private readonly Dispatcher m_uiDispatcher;
        private readonly int m_port;
        /// <summary>
        /// Created by Start; Stop does not join it, and it ends on its own once GetContext throws
        /// after the listener is stopped.
        /// </summary>
        private global::System.Threading.Thread m_acceptThread;
        /// <summary>
        /// Volatile so the accept thread sees Stop's write without a lock; it also makes a second
        /// Start or Stop call return without doing anything.
        /// </summary>
        private volatile bool m_running;

        /// <summary>
        /// Only stores its arguments and prepares the listener; the port is opened later by Start,
        /// and the port number is not range-checked here.
        /// </summary>
        public TestApiServer(MainViewModel viewModel, Dispatcher uiDispatcher, int port)
        {
            m_viewModel = viewModel ?? throw new ArgumentNullException("viewModel");
            m_uiDispatcher = uiDispatcher ?? throw new ArgumentNullException("uiDispatcher");
            m_port = port;
            m_listener = new HttpListener();
            // HttpListener requires every prefix to end in '/'; this one matches all paths on the
            // host and port.
            m_listener.Prefixes.Add("http://127.0.0.1:" + m_port + "/");
        }

        public int Port
        {
            get
            {
                return m_port;
            }
        }

        public bool IsRunning
        {
            get
            {
                return m_running;
            }
        }

        /// <summary>
        /// Must be called before any request is served; Stop undoes it.
        /// </summary>
        public void Start()
        {
            if (m_running)
            {
                return;
            }

            // If the port is taken or the process lacks the right to listen, a warning is logged
            // and Start returns with m_running still false, so the application keeps running
            // without the server.
            try
            {
                m_listener.Start();
            }
            catch (HttpListenerException ex)
            {
                Diagnostics.Log.Warn("TestApiServer could not start on port " + m_port + ": " + ex.Message + " (ErrorCode " + ex.ErrorCode + ").");
                return;
            }

            // Set before the thread starts, because AcceptLoop's while condition would otherwise
            // be false at once and the thread would exit.
            m_running = true;
            // Background so this thread does not keep the process alive when the application
            // exits.
            m_acceptThread = new global::System.Threading.Thread(AcceptLoop) { IsBackground = true, Name = "ELM.TestApi.Accept" };
            m_acceptThread.Start();
        }

        public void Stop()
        {
            if (!m_running)
            {
                return;
            }

            // Cleared first so the accept loop does not call GetContext again once the listener is
            // stopped.
            m_running = false;
            try
            {
                // Stopping makes the blocked GetContext call throw, which is how AcceptLoop ends;
                // errors are swallowed so Stop itself never throws.
                m_listener.Stop();
            }
            catch
            {
            }

            try
            {
                m_listener.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Blocks on GetContext until a request arrives and hands each request to the thread pool.
        /// </summary>
        private void AcceptLoop()
        {
            while (m_running)
            {
                HttpListenerContext ctx;
                try
                {
                    // Any of the three exception types below means the listener was stopped or
                    // closed, so each one ends the loop.
                    ctx = m_listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (InvalidOperationException)
                {
                    break;
                }

                // The request goes to the pool so a slow handler, such as a project load that may
                // wait 30 seconds, does not hold up accepting the next request. ctx is declared
                // inside the loop, so each lambda captures its own context.
                ThreadPool.QueueUserWorkItem((_) =>
                {
                    HandleRequest(ctx);
                });
            }
        }

        /// <summary>
        /// Dispatches one request by an exact match on "METHOD /path", writes a JSON error for
        /// unknown routes or failures, and always tries to close the output stream.
        /// </summary>
        private void HandleRequest(HttpListenerContext context)
        {
            string text;
            try
            {
                // AbsolutePath excludes the query string, so query values do not affect routing.
                string abs = (context.Request.Url.AbsolutePath ?? "/");
                // Trailing slashes are trimmed, so "GET /api/layers/?x=1" and "GET /api/layers"
                // give the same key "GET /api/layers". The root path "/" becomes "GET " and falls
                // through to the 404 branch. The match is case-sensitive, so a route written with
                // a different method or case is unknown.
                text = (context.Request.HttpMethod ?? "") + " " + abs.TrimEnd(new char[] { '/' });
                // Each case returns right after its handler, so no second answer is written for
                // the same request.
                switch (text)
                {
                    case "GET /api/state":
                        {
                            HandleGetState(context);
                            return;
                        }
                    case "POST /api/project/load":
                        {
                            HandleLoadProject(context);
                            return;
                        }
                    case "POST /api/project/save":
                        {
                            HandleSaveProject(context);
                            return;
                        }
                    case "POST /api/media/load":
                        {
                            HandleLoadMedia(context);
                            return;
                        }
                    case "POST /api/staging/load-builtin-shader":
                        {
                            HandleLoadBuiltInShader(context);
                            return;
                        }
                    case "GET /api/voxel-demo/shot":
                        {
                            HandleVoxelDemoShot(context);
                            return;
                        }
                    case "POST /api/voxel/create":
                        {
                            HandleVoxelCreate(context);
                            return;
                        }
                    case "POST /api/voxel/import-csv":
                        {
                            HandleVoxelImportCsv(context);
                            return;
                        }
                    case "POST /api/voxel/set-volume":
                        {
                            HandleVoxelSetVolume(context);
                            return;
                        }
                    case "GET /api/voxel/live-shot":
                        {
                            HandleVoxelLiveShot(context);
                            return;
                        }
                    case "GET /api/voxel/raster-plan":
                        {
                            HandleVoxelRasterPlan(context);
                            return;
                        }
                    case "GET /api/devices/capture":
                        {
                            HandleCaptureDevices(context);
                            return;
                        }
                    case "GET /api/sim/update-available":
                        {
                            HandleSimUpdateAvailable(context);
                            return;
                        }
                    case "GET /api/sim/sentry-status":
                        {
                            HandleSimSentryStatus(context);
                            return;
                        }
                    case "GET /api/devices/dm-drive":
                        {
                            HandleDeviceManagerDrive(context);
                            return;
                        }
                    case "GET /api/devices/dm-project":
                        {
                            HandleDeviceManagerProject(context);
                            return;
                        }
                    case "GET /api/devices/seed":
                        {
                            HandleDevicesSeed(context);
                            return;
                        }
                    case "GET /api/rdm/poll-now":
                        {
                            HandleRdmPollNow(context);
                            return;
                        }
                    case "GET /api/devices/group-by":
                        {
                            HandleDevicesGroupBy(context);
                            return;
                        }
                    case "GET /api/devices/gateways":
                        {
                            HandleDevicesGateways(context);
                            return;
                        }
                    case "GET /api/devices/select-media-zone":
                        {
                            HandleSelectMediaZone(context);
                            return;
                        }
                    case "GET /api/devices/color-filter":
                        {
                            HandleSetStageColorFilter(context);
                            return;
                        }
                    case "GET /api/layers/new":
                        {
                            HandleLayersAdd(context);
                            return;
                        }
                    case "GET /api/layers/set":
                        {
                            HandleLayersSet(context);
                            return;
                        }
                    case "GET /api/layers":
                        {
                            HandleLayersList(context);
                            return;
                        }
                    case "GET /api/layers/render":
                        {
                            HandleLayersRender(context);
                            return;
                        }
                    case "GET /api/layers/save":
                        {
                            HandleLayersSave(context);
                            return;
                        }
                    case "GET /api/layers/flatten":
                        {
                            HandleLayersFlatten(context);
                            return;
                        }
                    case "GET /api/stages/new":
                        {
                            HandleStageNew(context);
                            return;
                        }
                    case "GET /api/stages/add-strips":
                        {
                            HandleStageAddStrips(context);
                            return;
                        }
                    case "GET /api/stages/delete-fixtures":
                        {
                            HandleStageDeleteFixtures(context);
                            return;
                        }
                    case "GET /api/media/set-number-param":
                        {
                            HandleMediaSetNumberParam(context);
                            return;
                        }
                    case "GET /api/live/select-layer":
                        {
                            HandleLiveSelectLayer(context);
                            return;
                        }
                    case "GET /api/live/select-media":
                        {
                            HandleLiveSelectMedia(context);
                            return;
                        }
                    case "GET /api/live/selection":
                        {
                            HandleLiveSelection(context);
                            return;
                        }
                    case "GET /api/stages/solo":
                        {
                            HandleStagesSolo(context);
                            return;
                        }
                    case "GET /api/live/preview-mode":
                        {
                            HandleLivePreviewMode(context);
                            return;
                        }
                    case "GET /api/live/output-bitmap":
                        {
                            HandleLiveOutputBitmap(context);
                            return;
                        }
                    case "GET /api/live/layer-bitmap":
                        {
                            HandleLiveLayerBitmap(context);
                            return;
                        }
                    case "GET /api/integrations/enable-http":
                        {
                            HandleEnableHttp(context);
                            return;
                        }
                    case "GET /api/live/element-bounds":
                        {
                            HandleElementBounds(context);
                            return;
                        }
                    case "GET /api/screenshot/control":
                        {
                            HandleScreenshotControl(context);
                            return;
                        }
                    case "GET /api/screenshot/window":
                        {
                            HandleScreenshotWindow(context);
                            return;
                        }
                    case "GET /api/screenshot/stage-monitor":
                        {
                            HandleScreenshotStageMonitor(context);
                            return;
                        }
                    case "GET /api/screenshot/stage":
                        {
                            HandleScreenshotStage(context);
                            return;
                        }
                    case "GET /api/mode":
                        {
                            HandleSetMode(context);
                            return;
                        }
                    case "GET /api/nav/tab":
                        {
                            HandleSelectTab(context);
                            return;
                        }
                    case "GET /api/locale":
                        {
                            HandleSetLocale(context);
                            return;
                        }
                    case "GET /api/nav/stage":
                        {
                            HandleSelectStage(context);
                            return;
                        }
                    case "GET /api/windows":
                        {
                            HandleListWindows(context);
                            return;
                        }
                    case "GET /api/screenshot/file":
                        {
                            HandleScreenshotWindowType(context);
                            return;
                        }
                    case "GET /api/log/mark":
                        {
                            HandleLogMark(context);
                            return;
                        }
                    case "GET /api/log/errors":
                        {
                            HandleLogErrors(context);
                            return;
                        }
                    case "GET /api/log/file":
                        {
                            HandleLogFile(context);
                            return;
                        }
                    case "GET /api/graphics":
                        {
                            HandleGraphics(context);
                            return;
                        }
                    case "GET /api/dmx":
                        {
                            HandleDmx(context);
                            return;
                        }
                    case "GET /api/output/stats":
                        {
                            HandleOutputStats(context);
                            return;
                        }
                    case "GET /api/engine/pause":
                        {
                            HandleEnginePause(context, true);
                            return;
                        }
                    case "GET /api/engine/play":
                        {
                            HandleEnginePause(context, false);
                            return;
                        }
                    case "GET /api/engine/step":
                        {
                            HandleEngineStep(context);
                            return;
                        }
                    case "GET /api/engine/fps":
                        {
                            HandleEngineFps(context);
                            return;
                        }
                    case "GET /api/engine/trace":
                        {
                            // This route is known but always answers 404 with ok set to false.
                            WriteJson(context, 404, new
                            {
                                ok = false,
                                error = "Not available"
                            });
                            return;
                        }
                    case "GET /api/engine/phases":
                        {
                            HandleEnginePhases(context);
                            return;
                        }
                    case "GET /api/wait/idle":
                        {
                            HandleWaitIdle(context);
                            return;
                        }
                    case "GET /api/benchmark/network":
                        {
                            HandleNetworkBenchmark(context);
                            return;
                        }
                    case "GET /api/benchmark/cpu":
                        {
                            HandleCpuBenchmark(context);
                            return;
                        }
                    case "GET /api/benchmark/gpu":
                        {
                            HandleGpuBenchmark(context);
                            return;
                        }
                    case "GET /api/benchmark/scale":
                        {
                            HandleScaleBenchmark(context);
                            return;
                        }
                    case "GET /api/shutdown":
                        {
                            HandleShutdown(context);
                            return;
                        }
                    case "GET /api/vm/tree":
                        {
                            HandleVmTree(context);
                            return;
                        }
                }
                // Ping is checked after the switch and echoes m_port, so a caller can confirm
                // which port it reached.
                if (text == "GET /api/ping")
                {
                    WriteJson(context, 200, new
                    {
                        ok = true,
                        port = m_port
                    });
                }
                else
                {
                    // The computed key is returned, so a caller can see, for example, that "POST
                    // /api/state" failed because only GET is routed.
                    WriteJson(context, 404, new
                    {
                        error = "Unknown route",
                        route = text
                    });
                }
            }
            catch (Exception exception)
            {
                // Any handler exception becomes a 500 with the type name, message and stack trace.
                // This write is wrapped in its own try because the handler may already have sent
                // headers or a body, in which case writing again throws, and that error is
                // ignored.
                try
                {
                    WriteJson(context, 500, new
                    {
                        error = exception.GetType().Name,
                        message = exception.Message,
                        stackTrace = exception.StackTrace
                    });
                }
                catch
                {
                }
            }
            finally
            {
                // Closing the output stream ends the response and releases the context; handlers
                // rely on this and do not close the stream themselves.
                try
                {
                    context.Response.OutputStream.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Switches the HTTP input feature on and reports the port and whether that input server
        /// has an error.
        /// </summary>
        private void HandleEnableHttp(HttpListenerContext context)
        {
            int port = 0;
            // TryParse leaves port at 0 when the parameter is missing or not an integer.
            int.TryParse(context.Request.QueryString["port"], out port);

            var result = InvokeOnUi(() =>
            {
                m_viewModel.Console.InputManager.IsHTTPInputEnabled = true;
                var srv = m_viewModel.Console.InputManager.HttpInputManager;
                // Reported as running only when the input server object exists and its status
                // holds no error.
                bool running = srv != null && srv.Status.Error == null;
                // The requested port wins when it is positive, otherwise the input server's own
                // port, otherwise 0. For example, "?port=9000" reports 9000, and no parameter with
                // a server on 8080 reports 8080. In this method the requested port is only
                // reported back.
                int effectivePort = port > 0 ? port : (srv?.Port ?? 0);
                return new { ok = true, port = effectivePort, enabled = running, url = "http://127.0.0.1:" + effectivePort + "/" };
            });
            WriteJson(context, 200, result);
        }

        private void HandleGetState(HttpListenerContext context)
        {
            // The snapshot is built in one UI-thread call, so all of its fields come from the same
            // moment; only the serializing happens on the pool thread.
            object snapshot = InvokeOnUi(() => SnapshotState());
            WriteJson(context, 200, snapshot);
        }

        /// <summary>
        /// Builds the object returned by /api/state and reused by the project load answer.
        /// </summary>
        private object SnapshotState()
        {
            // The mode flags are tested in a fixed order and the first true one wins; "None"
            // remains if no flag is set.
            string mode = "None";
            if (m_viewModel.IsInStageMode)
            {
                mode = "Stage";
            }
            else if (m_viewModel.IsInLiveMode)
            {
                mode = "Live";
            }
            else if (m_viewModel.IsInSentryMode)
            {
                mode = "Sentry";
            }
            else if (m_viewModel.IsInDeviceManagerMode)
            {
                mode = "DeviceManager";
            }
            else if (m_viewModel.IsInSettingsMode)
            {
                mode = "Settings";
            }
            else if (m_viewModel.IsInPerformMode)
            {
                mode = "Perform";
            }
            else if (m_viewModel.IsInMediaMode)
            {
                mode = "Media";
            }

            // Null-conditional reads give an empty path, zero stages or zero fps when the console,
            // player or stages are not there yet.
            string project = m_viewModel.Console?.SystemInfo?.ProjectPath ?? "";
            int stageCount = m_viewModel.StagesViewModel?.Stages?.Count ?? 0;
            int fps = m_viewModel.Console?.Player?.DesiredFramesPerSecond ?? 0;
            // A frame rate of 0 gives a tick of 0 and avoids dividing by zero. Otherwise 60 fps
            // gives 1000/60 = 16.67, rounded to 17 ms.
            int tickMs = fps > 0 ? (int)global::System.Math.Round(1000.0 / fps) : 0;

            return new
            {
                mode = mode,
                stageCount = stageCount,
                hasProject = !string.IsNullOrEmpty(project),
                projectPath = project,
                tickMs = tickMs,
                fps = fps,
                master = m_viewModel.MasterOpacity,
                masterSpeed = m_viewModel.MasterSpeed,
                readOnly = m_viewModel.IsProjectReadOnly
            };
        }

        /// <summary>
        /// Expects a JSON body such as {"path":"..."}, saves to that path on the UI thread, and
        /// reports whether the file exists afterwards.
        /// </summary>
        private void HandleSaveProject(HttpListenerContext context)
        {
            string body;
            // Uses the request's declared encoding, or UTF-8 when none is given.
            using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            string path;
            try
            {
                // An empty or malformed body, or a body that is not a JSON object, throws here and
                // becomes a 400 carrying the parser's message.
                JObject json = JObject.Parse(body);
                path = (string)json["path"];
            }
            catch (Exception ex)
            {
                WriteJson(context, 400, new
                {
                    error = "InvalidBody",
                    message = ex.Message
                });
                return;
            }

            // A missing "path" property yields null and is turned down with a 400 that has no
            // message.
            if (string.IsNullOrEmpty(path))
            {
                WriteJson(context, 400, new
                {
                    error = "InvalidBody"
                });
                return;
            }

            bool ok;
            try
            {
                // Invoke blocks until the save finishes on the UI thread and passes back its
                // exceptions, which are answered here as 500 InvokeFailed.
                ok = InvokeOnUi(() => m_viewModel.save(path));
            }
            catch (Exception e)
            {
                WriteJson(context, 500, new
                {
                    error = "InvokeFailed",
                    message = e.Message
                });
                return;
            }

            // The status follows the save's own result; the existence check runs afterwards on
            // this pool thread.
            WriteJson(context, ok ? 200 : 500, new
            {
                ok = ok,
                path = path,
                exists = File.Exists(path)
            });
        }

        /// <summary>
        /// Parses a path from the body, starts the load on the UI thread without waiting for it,
        /// then polls until the load is seen to start and finish, and answers with the state
        /// snapshot and the events raised along the way.
        /// </summary>
        private void HandleLoadProject(HttpListenerContext context)
        {
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            string path;
            try
            {
                JObject json = JObject.Parse(body);
                path = (string)json["path"];
            }
            catch (Exception ex)
            {
                WriteJson(context, 400, new
                {
                    error = "InvalidBody",
                    message = ex.Message
                });
                return;
            }

            if (string.IsNullOrEmpty(path))
            {
                WriteJson(context, 400, new
                {
                    error = "InvalidBody"
                });
                return;
            }

            // Checked before the load is queued, so a missing file gives 404 and the current
            // project is left untouched.
            if (!File.Exists(path))
            {
                WriteJson(context, 404, new
                {
                    error = "ProjectNotFound",
                    path = path
                });
                return;
            }

            // Application events raised during the load are kept for the answer; the list is
            // locked because events may arrive on a different thread from the one that reads the
            // list later.
            List<string> capturedEvents = new List<string>();
            ApplicationEventListener sink = (args) => {
                string s = args != null ? args.ToString() : "null";
                lock (capturedEvents)
                {
                    // Only the first 64 events are kept so the answer stays bounded; every event
                    // is still logged.
                    if (capturedEvents.Count < 64) capturedEvents.Add(s);
                }
                ELM.Model.Diagnostics.Log.Info("$ " + s);
            };
            // Subscribing can fail, for example when the console is not there yet; the load then
            // goes ahead without event capture.
            try { m_viewModel.Console.EventHandler.Event += sink; } catch { /* ignore */ }

            try
            {
                // BeginInvoke is used rather than Invoke so this thread is free to poll IsLoading
                // while the load runs. Exceptions from load are only logged and never reach the
                // answer.
                m_uiDispatcher.BeginInvoke(() => {
                    try {
                        m_viewModel.load(path);
                    } catch (Exception e) {
                        ELM.Model.Diagnostics.Log.Info("ERR " + e.GetType().Name + ": " + e.Message);
                    }
                });
            }
            catch (Exception e)
            {
                WriteJson(context, 500, new
                {
                    error = "InvokeFailed",
                    message = e.Message
                });
                return;
            }

            // Polls every 50 ms for up to 30 seconds. The load counts as finished only after
            // IsLoading has been seen true and then false, so a load never seen loading ends in a
            // timeout.
            DateTime stopDeadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
            bool loadStarted = false;
            bool loadFinished = false;
            while (DateTime.UtcNow < stopDeadline)
            {
                bool loading;
                try { loading = m_viewModel.StagesViewModel?.IsLoading == true; }
                catch { loading = false; }
                if (loading) loadStarted = true;
                else if (loadStarted) { loadFinished = true; break; }
                global::System.Threading.Thread.Sleep(50);
            }

            // Queues an empty action at SystemIdle, the lowest dispatcher priority, so it runs
            // only after the work queued by the load; the wait is capped at 3 seconds and goes on
            // even if that time runs out.
            ManualResetEventSlim drained = new ManualResetEventSlim(false);
            m_uiDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(() =>
            {
                drained.Set();
            }));
            drained.Wait(3000);
            // Unsubscribed only after draining, so events raised by the load's queued work are
            // still captured.
            try { m_viewModel.Console.EventHandler.Event -= sink; } catch { /* ignore */ }

            object stage = InvokeOnUi(() => SnapshotState());
            int stageCount = InvokeOnUi(() => m_viewModel.StagesViewModel?.Stages?.Count ?? 0);
            int stagesStarted = InvokeOnUi(() => m_viewModel.Console?.Stages?.Count ?? 0);
            string projectPath = InvokeOnUi(() => m_viewModel.Console?.SystemInfo?.ProjectPath ?? string.Empty);
            // Counts as a match only when at least one stage exists in either list and the
            // console's project path equals the requested path.
            bool pathMatches = (stageCount > 0 || stagesStarted > 0) && PathsEqual(projectPath, path);

            // A timeout is reported before the path check, so a load still running after 30
            // seconds always gives 504.
            if (!loadFinished)
            {
                WriteJson(context, 504, new
                {
                    error = "LoadTimeout",
                    path = path,
                    stage = stage,
                    eventsSinceStart = capturedEvents
                });
                return;
            }
            // Finished but without stages or with another project path, the answer is a 500 with
            // the snapshot and the captured events.
            if (!pathMatches)
            {
                WriteJson(context, 500, new
                {
                    error = "LoadHitErrorDialog",
                    path = path,
                    stage = stage,
                    eventsSinceStart = capturedEvents,
                    message = "Project load entered ConsoleStop without IsLoading; load never ran (likely concurrent Savvy/startup save-as-prompt aborted or show-selection blocked). MW Nav idle wait can no longer echo this as success."
                });
                return;
            }

            WriteJson(context, 200, new
            {
                stage = stage,
                eventsSinceStart = capturedEvents
            });
        }

        /// <summary>
        /// Blocks the pool thread until the action has run on the UI thread; exceptions thrown by
        /// the action come back to this caller.
        /// </summary>
        private void InvokeOnUi(Action action)
        {
            m_uiDispatcher.Invoke(action);
        }

        /// <summary>
        /// Same as above, but returns the delegate's result, so handlers can read view-model values
        /// safely from pool threads.
        /// </summary>
        private T InvokeOnUi<T>(Func<T> read)
        {
            return m_uiDispatcher.Invoke(read);
        }

        /// <summary>The answer as JSON; HandleRequest closes the stream.</summary>
        private static void WriteJson(HttpListenerContext context, int status, object payload)
        {
            WriteBytes(context, status, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)));
        }

        /// <summary>
        /// The status, content type and length are set before the first write, because headers go
        /// out with the body; the length is the byte count, so {"ok":true} sends 11.
        /// </summary>
        private static void WriteBytes(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        /// <summary>Answers once the UI thread has worked through everything queued before it.</summary>
        private void HandleWaitIdle(HttpListenerContext context)
        {
            // ApplicationIdle is below input and normal priority, so the empty action runs only
            // after that work is done. There is no timeout, so the request waits for as long as
            // the UI stays busy.
            m_uiDispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
            WriteJson(context, 200, new { ok = true });
        }

        private void HandleSimUpdateAvailable(HttpListenerContext context)
        {
            var q = context.Request.QueryString;
            // Any value other than exactly "0", including a missing parameter, counts as
            // available; the version is passed as given and may be null.
            WriteJson(context, 200, setAvailableUpdate(q["available"] != "0", q["version"]));
        }

        private void HandleSimSentryStatus(HttpListenerContext context)
        {
            var q = context.Request.QueryString;
            // Notify is true only for exactly "1"; severity and message are passed as given and
            // may be null.
            WriteJson(context, 200, setSentrySeverity(q["notify"] == "1", q["severity"], q["message"]));
        }

        private void HandleDeviceManagerDrive(HttpListenerContext context)
        {
            var q = context.Request.QueryString;
            // Tab and select become null when missing or not integers, and the import value is
            // passed as given.
            WriteJson(context, 200, setupInventoryDemo(q["import"], OptionalInt(q["tab"]), OptionalInt(q["select"])));
        }

        private void HandleDeviceManagerProject(HttpListenerContext context)
        {
            var q = context.Request.QueryString;
            // A missing links value gives null; an invalid JSON array throws here and
            // HandleRequest answers it with a 500.
            JArray links = string.IsNullOrEmpty(q["links"]) ? null : JArray.Parse(q["links"]);
            WriteJson(context, 200, setupProjectDemo(q["design"], links, OptionalInt(q["select"]), q["pane"]));
        }

        private void HandleDevicesSeed(HttpListenerContext context)
        {
            var q = context.Request.QueryString;
            // Both counts default to 1 when missing or not integers, so "?gateways=3" passes 3 and
            // 1.
            WriteJson(context, 200, seedDevicesDemo(OptionalInt(q["gateways"]) ?? 1, OptionalInt(q["perGateway"]) ?? 1));
        }

        /// <summary>The view models the main view model holds, by property, with their types.</summary>
        private void HandleVmTree(HttpListenerContext context)
        {
            // Takes the public properties without index parameters whose declared type implements
            // INotifyPropertyChanged, keyed by name; each value is the runtime type name, or null
            // when the property is null. The reflection and getters run on the UI thread because
            // getters may touch UI state.
            object tree = InvokeOnUi(() => m_viewModel.GetType().GetProperties()
                .Where(p => p.GetIndexParameters().Length == 0 && typeof(System.ComponentModel.INotifyPropertyChanged).IsAssignableFrom(p.PropertyType))
                .ToDictionary(p => p.Name, p => p.GetValue(m_viewModel)?.GetType().Name));
            WriteJson(context, 200, tree);
        }

        /// <summary>
        /// Returns null for missing, empty, non-integer or out-of-range text.
        /// </summary>
        private static int? OptionalInt(string text)
        {
            // The invariant culture and NumberStyles.Integer allow surrounding whitespace and a
            // leading sign, so " -3 " gives -3 while "12.5" gives null.
            return int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value) ? value : null;
        }
    }
}
