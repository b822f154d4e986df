/*
 * Test automation endpoints that drive the running WPF app for end-to-end suites by running their
 * work on the UI dispatcher held in m_uiDispatcher. They act on the shared main view model
 * m_viewModel or on controls found in the main window. Results are plain strings, byte arrays or
 * anonymous objects, where null or ok=true means success and an error text or ok=false means
 * failure. createWindowShot builds a window from a caller-supplied factory, shows it off-screen,
 * lets its layout settle and renders it to PNG. runBenchmark differs from the rest: it blocks the
 * calling thread across several dispatcher round trips and waits for work queued on the UI thread,
 * so it must be called from another thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ELM.Model.Output;
using ELM.Model.Diagnostics;
using ELM.Model.Benchmark;
using ELM.ViewModel;
using ELM.ViewModel.Stage;
using ELM.ViewModel.Config;
using ELM.ViewModel.DeviceManager;
using ELM.View.Config;

namespace ELM.Model.TestApi
{
    /// <summary>
    /// Test-only automation helpers for the e2e suites. All UI work runs on the UI
    /// dispatcher.
    /// </summary>
    public partial class TestApiServer
    {
        /// <summary>
        /// Selects a tab of the tab control found by AutomationId, optionally also a tab
        /// of the tab control nested in the selected tab.
        /// </summary>
        public string selectTab(string automationId, int index, bool hasNested, int nestedIndex)
        {
            // Invoke runs the lambda synchronously on the UI thread and hands back its string to
            // the caller.
            return m_uiDispatcher.Invoke(() =>
            {
                TabControl tc = FindByAutomationId(Application.Current.MainWindow, automationId) as TabControl;
                if (tc == null)
                {
                    return "no tab control with AutomationId '" + automationId + "'";
                }
                // This returns before the selection changes, so an index that is too large leaves
                // the outer tab as it was.
                if (index >= tc.Items.Count)
                {
                    return "tab index " + index + " out of range (count " + tc.Items.Count + ")";
                }
                tc.SelectedIndex = index;

                if (hasNested)
                {
                    // Retry while the selected tab's content materializes.
                    TabControl nested = null;
                    // There are at most five probes, and the loop ends early once nested is set.
                    // Each failed probe yields at Render priority so the content of the newly
                    // selected tab can be generated.
                    for (int attempt = 0; attempt < 5 && nested == null; attempt++)
                    {
                        tc.UpdateLayout();
                        // ContainerFromIndex gives null while the TabItem container for that index
                        // has not been generated yet, which is why there is a fallback.
                        DependencyObject container = tc.ItemContainerGenerator.ContainerFromIndex(index) as TabItem;
                        if (container == null)
                        {
                            // Fall back to searching from the tab control itself.
                            container = tc;
                        }
                        TabControl found = FindByTypeName(container, "TabControl") as TabControl;
                        // If the typed match found the outer control itself, look
                        // for a distinct nested tab control directly.
                        if (found == null || found == tc)
                        {
                            // As a second strategy, FindNestedTabControl gets the outer control
                            // and the selected index.
                            found = FindNestedTabControl(tc, index);
                        }
                        // A match that is tc itself is rejected, so the outer control is never
                        // taken as the nested one.
                        if (found != null && found != tc)
                        {
                            nested = found;
                            break;
                        }
                        // Yield so the UI can attach the control before the next probe.
                        m_uiDispatcher.Invoke(() => { }, DispatcherPriority.Render);
                    }
                    // This is reached after five probes have failed.
                    if (nested == null)
                    {
                        return "nested tab control not found";
                    }
                    if (nestedIndex >= nested.Items.Count)
                    {
                        return "nested tab index " + nestedIndex + " out of range (count " + nested.Items.Count + ")";
                    }
                    nested.SelectedIndex = nestedIndex;
                    // UpdateLayout lays out the newly selected nested content before the call
                    // returns, so a following query or screenshot sees it.
                    nested.UpdateLayout();
                }
                // Null tells the caller that every requested selection was applied.
                return null;
            });
        }

        /// <summary>
        /// Makes the stage at the given index the current stage of the main view.
        /// </summary>
        public string selectStage(int index)
        {
            // The stage list comes from StagesViewModel, and the chosen entry is assigned to
            // CurStage of the main window.
            return m_uiDispatcher.Invoke(() =>
            {
                ObservableCollection<ELM.ViewModel.Stage.StageViewModel> stages = m_viewModel.StagesViewModel?.Stages;
                if (stages == null)
                {
                    return "no StagesViewModel";
                }
                // Both bounds are checked. For example, with 3 stages an index of 3 returns "stage
                // index 3 out of range (count 3)".
                if (index < 0 || index >= stages.Count)
                {
                    return "stage index " + index + " out of range (count " + stages.Count + ")";
                }
                // The main window must implement IMainView; otherwise no stage is changed.
                ELM.View.IMainView v = Application.Current.MainWindow as ELM.View.IMainView;
                if (v == null)
                {
                    return "no main view";
                }
                v.CurStage = stages[index];
                return null;
            });
        }

        /// <summary>
        /// Builds a window for the shared view model, shows it off-screen and applies optional size
        /// and test-state query parameters. It then settles the layout and returns either PNG bytes
        /// or an error text. The window is closed on every path.
        /// </summary>
        public WindowShotResult? createWindowShot(Func<MainViewModel, Window> factory, HttpListenerContext ctx)
        {
            return m_uiDispatcher.Invoke(() =>
            {
                Window window = null;
                try
                {
                    // The factory receives the shared view model, and a null result means there is
                    // no window for the requested kind.
                    window = factory(m_viewModel);
                    if (window == null)
                    {
                        return new WindowShotResult { Error = "no window for kind" };
                    }
                    window.WindowStartupLocation = WindowStartupLocation.Manual;
                	// The window is placed at -10000,-10000 so nothing appears on screen, while
                	// Show still creates it and lays it out.
                	window.Left = -10000;
                	window.Top = -10000;
                	// Off-screen, not activated and not in the taskbar.
                	window.ShowActivated = false;
                	window.ShowInTaskbar = false;
                	window.Show();
                    string wq = ctx.Request.QueryString["w"];
                    string hq = ctx.Request.QueryString["h"];
                    double w, h;
                    // The w and h query values are parsed with the invariant culture, so "1280.5"
                    // reads the same under any locale. Values that fail to parse or fall outside
                    // 64 to 8192 keep the window's own size; for example, w=32 is ignored.
                    if (double.TryParse(wq, NumberStyles.Float, CultureInfo.InvariantCulture, out w) && w >= 64 && w <= 8192)
                    {
                        window.Width = w;
                    }
                    if (double.TryParse(hq, NumberStyles.Float, CultureInfo.InvariantCulture, out h) && h >= 64 && h <= 8192)
                    {
                        window.Height = h;
                    }
                    // Seed the test state of windows that support it.
                    var inventoryWindow = window as ELM.View.Devices.IInventoryTestWindow;
                    if (inventoryWindow != null)
                    {
                        // Inventory and sentry windows both read the same radios and irlib
                        // parameters. ApplyTestState is called only when at least one of them is
                        // present, and either one may be null.
                        string gr = ctx.Request.QueryString["radios"];
                        string pr = ctx.Request.QueryString["irlib"];
                        if (gr != null || pr != null)
                        {
                            inventoryWindow.ApplyTestState(gr, pr);
                        }
                    }
                    // A window that implements both test interfaces gets ApplyTestState through
                    // each of them.
                    var sentryWindow = window as ELM.View.Sentry.ISentryTestWindow;
                    if (sentryWindow != null)
                    {
                        string sq = ctx.Request.QueryString["radios"];
                        string oq = ctx.Request.QueryString["irlib"];
                        if (sq != null || oq != null)
                        {
                            sentryWindow.ApplyTestState(sq, oq);
                        }
                    }

                    // Let the layout settle: each pass updates the layout and then
                    // pumps the dispatcher until it is idle.
                    for (int pass = 0; pass < 4; pass++)
                    {
                        window.UpdateLayout();
                        // Each pass queues a callback at SystemIdle, the lowest priority, that
                        // ends the nested frame. PushFrame therefore returns only after all
                        // higher-priority work queued so far, such as layout, binding and render,
                        // has run. Four passes give work that queues further work a chance to
                        // finish.
                        var frame = new DispatcherFrame();
                        m_uiDispatcher.BeginInvoke(
                            DispatcherPriority.SystemIdle,
                            (Action)(() => { frame.Continue = false; }));
                        Dispatcher.PushFrame(frame);
                    }
                    // RenderToPng runs while the window is still shown; the window is closed only
                    // afterwards, in finally.
                    return new WindowShotResult { Png = RenderToPng(window) };
                }
                catch (Exception ex)
                {
                    // Exceptions from the factory, Show, the test state or rendering become an
                    // Error text made of the exception type name and its message, instead of
                    // escaping through Invoke.
                    return new WindowShotResult { Error = ex.GetType().Name + ": " + ex.Message };
                }
                finally
                {
                    // Failures in Close are swallowed so they cannot replace the result already
                    // chosen. window is still null when the factory threw.
                    try { window?.Close(); } catch { }
                }
            });
        }

        /// <summary>Pauses or resumes the console's playback.</summary>
        public void setBenchmarkPaused(bool pause)
        {
            // The console is read in one dispatcher call and the flag is set in a second one. When
            // Console is null nothing happens and no error is reported.
            Console console = m_uiDispatcher.Invoke(() => m_viewModel.Console);
            if (console != null)
            {
                m_uiDispatcher.Invoke(() => console.Paused = pause);
            }
        }

        /// <summary>
        /// This follows the same two-step pattern as setBenchmarkPaused, and fps is passed to the
        /// player without a range check.
        /// </summary>
        public void setBenchmarkFps(int fps)
        {
            Console console = m_uiDispatcher.Invoke(() => m_viewModel.Console);
            if (console != null)
            {
                m_uiDispatcher.Invoke(() => console.Player.DesiredFramesPerSecond = fps);
            }
        }

        /// <summary>
        /// Returns a copy of one universe buffer's data, or null when the console, output manager,
        /// buffer array or buffer is missing, or when the index is past the end of the array.
        /// </summary>
        public byte[]? readOutputBuffer(StripFixture.EDMXUniverseType type, int universeIdx)
        {
            return m_uiDispatcher.Invoke(() =>
            {
                OutputManager om = m_viewModel.Console?.OutputManager;
                if (om == null)
                {
                    return null;
                }
                UniverseBuffer[] buffers = om.universeBuffersFor(type);
                if (buffers == null || universeIdx >= buffers.Length)
                {
                    return null;
                }
                UniverseBuffer ub = buffers[universeIdx];
                if (ub == null)
                {
                    return null;
                }
                // The result is always 512 bytes long, and any part not covered by the buffer
                // stays zero. For example, a Buffer.Length of 300 with a DataOffset of 44 gives
                // avail 256, so bytes 256 to 511 are zero; when avail is 0 or less, all 512 bytes
                // are zero.
                byte[] data = new byte[512];
                int avail = Math.Min(ub.Buffer.Length - ub.DataOffset, 512);
                if (avail > 0)
                {
                    Buffer.BlockCopy(ub.Buffer, ub.DataOffset, data, 0, avail);
                }
                return data;
            });
        }

        /// <summary>
        /// Runs the capability benchmark unattended and reports its summary. Uses the
        /// view model of the shown page when it is open, otherwise a headless one.
        /// cards: null = keep the current selection; "none" = loopback only;
        /// otherwise comma-separated IPs.
        /// </summary>
        public object runBenchmark(int fps, string cards, int maxDurationMs)
        {
            // viaPage is set inside the dispatcher lambda and is reported so the caller can tell
            // whether the open page's view model was used.
            bool viaPage = false;
            CapabilitySimulatorViewModel vm = m_uiDispatcher.Invoke(() =>
            {
                // This searches the main window for an open CapabilitySimulatorControl that has a
                // view model.
                var control = FindByTypeName(Application.Current.MainWindow, "CapabilitySimulatorControl")
                    as ELM.View.Config.CapabilitySimulatorControl;
                if (control?.ViewModel != null)
                {
                    viaPage = true;
                    return control.ViewModel;
                }
                // Otherwise a new view model is built on the shared console and main view, and
                // onLoaded is called on it before it is returned.
                var local = new CapabilitySimulatorViewModel(
                    m_viewModel.Console, Application.Current.MainWindow as ELM.View.IMainView);
                local.onLoaded();
                return local;
            });
            // A null cards value leaves the current NIC selection untouched.
            if (cards != null)
            {
                m_uiDispatcher.Invoke(() =>
                {
                    // Refresh the list first when it is empty or the previous selection
                    // is requested.
                    if (vm.Nics.Count == 0 || cards == "__previous__")
                    {
                        vm.refreshNics();
                    }
                    if (cards == "__previous__")
                    {
                        // "__previous__" only refreshes the list and keeps whatever selection that
                        // leaves.
                        return 0;
                    }
                    HashSet<string> wanted = new HashSet<string>(cards.Split(','), StringComparer.Ordinal);
                    foreach (BenchmarkNic nic in vm.Nics)
                    {
                        // "none" selects exactly the loopback NICs. Otherwise a NIC is selected
                        // only when its Ip is listed, so every unlisted NIC is deselected.
                        nic.IsSelected = cards == "none"
                            ? nic.Loopback
                            : (cards != "__previous__" && wanted.Contains(nic.Ip));
                    }
                    return 0;
                });
            }
            // The run starts on the UI thread, so its continuations are scheduled there; this
            // thread then waits for the returned task.
            Task<ShowScaleBenchmark.ShowScaleResult> run =
                m_uiDispatcher.Invoke(() => vm.runUnattendedAsync(fps, maxDurationMs));
            using (ManualResetEventSlim done = new ManualResetEventSlim(false))
            {
                // OnCompleted sets the event once the run finishes, and GetResult below then
                // returns the result or rethrows the run's exception.
                run.GetAwaiter().OnCompleted(() => done.Set());
                done.Wait();
            }
            ShowScaleBenchmark.ShowScaleResult result = run.GetAwaiter().GetResult();
            // A second wait queues a callback at ApplicationIdle so that pending UI-thread updates
            // to the view model's texts run before they are read.
            using (ManualResetEventSlim done2 = new ManualResetEventSlim(false))
            {
                // Let the view model's texts settle before they are read.
                m_uiDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => done2.Set()));
                done2.Wait();
            }
            // Texts and NIC data are copied into anonymous objects on the UI thread, and ToList
            // materializes the lists there. The returned summary therefore no longer reads the
            // view model's collections.
            var summary = m_uiDispatcher.Invoke(() => new
            {
                position = CapabilitySimulatorViewModel.positionName(result.Position),
                pcHeadline = vm.PcHeadline,
                limit = vm.LimitText,
                showHubLine = vm.ShowHubLine,
                projectHeadline = vm.ProjectHeadline,
                projectVerdict = vm.ProjectVerdict,
                measurementNote = vm.MeasurementNote,
                status = vm.StatusText,
                cardLines = vm.CardLines.ToList(),
                nics = vm.Nics
                    .Select(n => new
                    {
                        name = n.Name,
                        ip = n.Ip,
                        linkSpeedBps = n.LinkSpeedBps,
                        loopback = n.Loopback,
                        selected = n.IsSelected,
                        projectUniverses = n.ProjectUniverses
                    })
                    .ToList()
            });
            return new { viaPage, summary };
        }

        /// <summary>
        /// available=true stores the version and then raises the flag; false calls
        /// AcknowledgeUpdate and ignores version. The state is read back afterwards, so the caller
        /// sees what AcknowledgeUpdate left.
        /// </summary>
        public object setAvailableUpdate(bool available, string version)
        {
            return m_uiDispatcher.Invoke(() =>
            {
                if (available)
                {
                    m_viewModel.AvailableUpdateVersion = version;
                    m_viewModel.IsUpdateAvailable = true;
                }
                else
                {
                    m_viewModel.AcknowledgeUpdate();
                }
                return new { ok = true, available = m_viewModel.IsUpdateAvailable, version = m_viewModel.AvailableUpdateVersion };
            });
        }

        /// <summary>
        /// Sets the given sentry severity in the engine's subsystem status and, when
        /// <c>notify</c> is set, also sends a test alert for that level.
        /// </summary>
        public object setSentrySeverity(bool notify, string severity, string message)
        {
            // The explicit object type argument is needed because the lambda returns two different
            // anonymous types, so C# could not infer a common return type.
            return m_uiDispatcher.Invoke<object>(() =>
            {
                ELM.Model.Sentry.SentryRuleEngine engine = m_viewModel?.Console?.SentryEngine;
                if (engine == null)
                {
                    return new { ok = false, message = "console has no SentryEngine" };
                }
                if (notify)
                {
                    // "error" and "both" map to Error and "clear" and "ok" map to Info. Any other
                    // value, including null, maps to Warning.
                    ELM.Model.Sentry.SentrySeverity level = severity == "error" || severity == "both"
                        ? ELM.Model.Sentry.SentrySeverity.Error
                        : (severity == "clear" || severity == "ok"
                            ? ELM.Model.Sentry.SentrySeverity.Info
                            : ELM.Model.Sentry.SentrySeverity.Warning);
                    // A failing test alert is only logged, and the status below is still updated.
                    try
                    {
                        engine.SendTestAlert(level);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("setSentrySeverity failed: " + ex.Message);
                    }
                }
                // Hold the status while a non-clear severity is under test.
                engine.HoldStatusForTest = severity != "clear" && severity != "ok";
                // The switch uses the same grouping as the alert level. "clear" and "ok" clear
                // both events. "error" and "both" replace the warning with an error, so "both"
                // ends with an error and no warning. Any other value, including null, replaces the
                // error with a warning. A null message falls back to a default text.
                switch (severity)
                {
                    case "clear":
                    case "ok":
                        engine.Status.clearError();
                        engine.Status.clearWarning();
                        break;
                    case "error":
                    case "both":
                        engine.Status.clearWarning();
                        engine.Status.Error = new SubsystemStatus.Event(
                            SubsystemStatus.EventClass.SENTRY_TRIGGERED, message ?? "Recovery faulted", null);
                        break;
                    default:
                        engine.Status.clearError();
                        engine.Status.Warning = new SubsystemStatus.Event(
                            SubsystemStatus.EventClass.SENTRY_TRIGGERED, message ?? "Sentry triggered", null);
                        break;
                }
                // The flags are read back from the status after the change, not derived from the
                // request.
                return new { ok = true, severity, errors = engine.Status.HasErrors, warnings = engine.Status.HasWarnings };
            });
        }

        // --- Device Manager workspace automation ---------------------------------
        public object setupInventoryDemo(string import, int? tab, int? select)
        {
            // When the workspace is null nothing changes, and the result has ok=false with tab -1.
            return m_uiDispatcher.Invoke(() =>
            {
                DeviceManagerWorkspaceViewModel vm = m_viewModel.DeviceManagerWorkspace;
                if (vm != null)
                {
                    if (!string.IsNullOrEmpty(import))
                    {
                        // The import runs through the workspace's own import command, reading the
                        // text from PasteText.
                        vm.PasteText = import;
                        vm.ImportAssignmentsCommand.Execute(null);
                    }
                    if (tab.HasValue) vm.SelectedTab = tab.Value;
                    if (select.HasValue)
                    {
                        FastObservableCollection<ELM.Model.Devices.Gateway> gateways =
                            m_viewModel.Console?.DeviceRegistry?.Gateways;
                        // An out-of-range gateway index is ignored, and selected then reports the
                        // previous selection.
                        if (gateways != null && select.Value >= 0 && select.Value < gateways.Count)
                        {
                            vm.SelectedGateway = gateways[select.Value];
                        }
                    }
                }
                return new { ok = vm != null, tab = vm?.SelectedTab ?? -1, selected = vm?.SelectedGateway?.DisplayLabel };
            });
        }

        public object setupProjectDemo(string design, JArray links, int? select, string pane)
        {
            // The steps run in this order: import the design, link controllers to gateways,
            // rebuild the project rows, select a row and open a pane.
            return m_uiDispatcher.Invoke<object>(() =>
            {
                var console = m_viewModel.Console;
                var vm = m_viewModel.DeviceManagerWorkspace;
                ELM.Model.Devices.DeviceManager.ProjectControllerTable table =
                    console?.DeviceManager?.ProjectControllers;
                if (vm == null || table == null)
                {
                    return new { ok = false, message = "no Device Manager workspace" };
                }
                if (!string.IsNullOrEmpty(design))
                {
                    // Errors from reading the design and from building the layout are both joined
                    // with "; " into the message.
                    ELM.Model.PixelDesigner.PixelDesignerReadResult read =
                        ELM.Model.PixelDesigner.PixelDesignerReader.Read(design);
                    if (!read.IsValid)
                    {
                        return new { ok = false, message = string.Join("; ", read.Errors) };
                    }
                    ELM.Model.ACN.ACNServer server = console.OutputManager.ACNOutputServer;
                    // The layout's universe base is the ACN output server's OutputUniverseOffset
                    // plus its FirstUniverseDisplayOffset.
                    ELM.Model.PixelDesigner.PixelDesignerLayout layout =
                        ELM.Model.PixelDesigner.PixelDesignerLayout.Build(
                            read.Design, server.OutputUniverseOffset + server.FirstUniverseDisplayOffset);
                    if (!layout.IsValid)
                    {
                        return new { ok = false, message = string.Join("; ", layout.Errors) };
                    }
                    ELM.View.IMainView mainView = Application.Current.MainWindow as ELM.View.IMainView;
                    if (mainView == null)
                    {
                        return new { ok = false, message = "no main view" };
                    }
                    // The import runs before the linking and before Rebuild, so both of them see
                    // its result.
                    new ELM.Command.Stage.ImportPixelDesignerCommand(mainView, layout).execute();
                }
                FastObservableCollection<ELM.Model.Devices.Gateway> gateways =
                    console.DeviceRegistry.Gateways;
                // Each link entry holds a "controller" id string and a "gateway" index. For
                // example, {"controller":"A","gateway":0} links controller A to the MAC address of
                // the first gateway. Entries with an unknown id or an out-of-range index are
                // skipped.
                foreach (JToken l in links ?? new JArray())
                {
                    ELM.Model.Devices.DeviceManager.ProjectController controller =
                        table.Controllers.FirstOrDefault(a => a.Id == l["controller"]?.Value<string>());
                    int gi = l["gateway"]?.Value<int?>() ?? -1;
                    if (controller != null && gi >= 0 && gi < gateways.Count)
                    {
                        table.Link(controller, gateways[gi].MacAddress);
                    }
                }
                // The first tab is selected and the rows are rebuilt so they reflect the links
                // made above.
                vm.SelectedTab = 0;
                ProjectControllersViewModel project = vm.Project;
                project.Rebuild();
                if (select.HasValue && select.Value >= 0 && select.Value < project.Rows.Count)
                {
                    project.SelectedRow = project.Rows[select.Value];
                }
                // "setup" runs StartLinkCommand, "preview" runs SetUpCommand and "settings" runs
                // ShowSettingsCommand. Any other value leaves the pane as it is.
                if (pane == "setup") project.StartLinkCommand.Execute(null);
                else if (pane == "preview") project.SetUpCommand.Execute(null);
                else if (pane == "settings") project.ShowSettingsCommand.Execute(null);
                // The result reports the resulting pane mode and a snapshot of each row's state,
                // detail, MAC and IP.
                return new
                {
                    ok = true,
                    pane = project.PaneMode.ToString(),
                    rows = project.Rows
                        .Select(r => new { id = r.Id, state = r.State.ToString(), detail = r.StatusDetail, mac = r.Mac, ip = r.Ip })
                        .ToList()
                };
            });
        }

        public object seedDevicesDemo(int gateways, int devicesPerGateway)
        {
            // Invoke<object> is needed here as well, since the two branches return different
            // anonymous types.
            return m_uiDispatcher.Invoke<object>(() =>
            {
                ELM.Model.Devices.DeviceRegistry registry = m_viewModel.Console?.DeviceRegistry;
                if (registry == null)
                {
                    return new { ok = false, message = "no device registry" };
                }
                ELM.ViewModel.Devices.FoundationDemoSeeder.SeedDevices(
                    registry, gateways, devicesPerGateway);
                // total is the registry's gateway count read after seeding, not the requested
                // number, and it is -1 when Gateways is null.
                return new
                {
                    ok = true,
                    seeded_gateways = gateways,
                    seeded_per_gateway = devicesPerGateway,
                    total = registry.Gateways?.Count ?? -1
                };
            });
        }
    }
}
