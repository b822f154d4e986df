using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ELM.Model.Benchmark;
using ELM.Model.Diagnostics;
using ELM.Model.Gpu;
using ELM.Model.Media.GLSL;
using ELM.Model.Output;
using ELM.Model.Rendering;
using ELM.ViewModel.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ELM.Model.TestApi
{
	/// <summary>
	/// Developer/automation HTTP surface onto a running instance.
	/// </summary>
	public partial class TestApiServer
	{
		private void HandleScreenshotWindowType(HttpListenerContext context)
		{
			var typeName = context.Request.QueryString["type"];
			if (string.IsNullOrEmpty(typeName))
			{
				WriteJson(context, 400, new { error = "Missing ?type=" });
				return;
			}

			if (!TestWindowFactory.TryGet(typeName, out var factory))
			{
				WriteJson(context, 404, new { error = "Unknown window type", type = typeName, known = new List<string>(TestWindowFactory.Keys) });
				return;
			}

			WindowShotResult result = createWindowShot(factory, context);
			if (result.Error != null)
			{
				WriteJson(context, 500, new { error = "Screenshot failed", type = typeName, detail = result.Error });
				return;
			}

			WriteBytes(context, 200, "image/png", result.Png);
		}

		// ── Logging capture - for automating "click around to surface errors" passes ─────────────

		/// <summary>Drop the log capture. The driver calls this right before the UI interactions it wants error-reported.</summary>
		private void HandleLogMark(HttpListenerContext context)
		{
			// Capture is switched on before the reset, so entries logged from this point on are
			// kept; 2000 is passed as the capture size.
			Log.EnableInMemoryCapture(2000);
			Log.ResetCapture();
			WriteJson(context, 200, new { ok = true });
		}

		/// <summary>Warnings and errors captured since the last <c>/logmark</c> - plus totals - so a driver can assert a run came back clean.</summary>
		private void HandleLogErrors(HttpListenerContext context)
		{
			Log.LogEntry[] entries = Log.SnapshotWarningsAndErrors();
			long unhandled = Log.DispatcherUnhandledCount;
			int errorCount = 0, warnCount = 0;
			var list = new List<object>(entries.Length);
			foreach (Log.LogEntry e in entries)
			{
				// Anything not at ERROR level in the snapshot is counted as a warning.
				if (string.Equals(e.Level, "ERROR", StringComparison.OrdinalIgnoreCase))
				{
					errorCount++;
				}
				else
				{
					warnCount++;
				}
				// Round-trip "O" format with invariant culture keeps timestamps sortable and
				// parseable by the driver regardless of machine locale.
				list.Add(new { level = e.Level, ts = e.TimestampUtc.ToString("O", CultureInfo.InvariantCulture), message = e.Message });
			}
			WriteJson(context, 200, new { unhandledExceptions = unhandled, errors = errorCount, warnings = warnCount, entries = list });
		}

		/// <summary>The graphics adapter(s) and which one the app is rendering on - lets the test suite assert GPU selection.</summary>
		private void HandleGraphics(HttpListenerContext context)
		{
			GraphicsCardReport report = GraphicsCards.Report();
			WriteJson(context, 200, new
			{
				// Identity of the card the app actually renders on.
				inUse = report.InUse?.Renderer,
				vendor = report.InUse?.Vendor,
				// Roles the GPU settings put each card in.
				highPerformance = report.HighPerformance?.Description,
				powerSaving = report.PowerSaving?.Description,
				hasTwoCards = report.HasTwoCards,
				onHighPerformance = report.OnHighPerformance,
				// The saved choice (the next launch) and the choice this launch started on.
				savedChoice = GraphicsCardSettings.Saved?.ToString(),
				startedWith = GraphicsCardSettings.StartedWith?.ToString(),
			});
		}

		/// <summary>Where the active session log lives - tests need this to find their own session file.</summary>
		private void HandleLogFile(HttpListenerContext context)
		{
			WriteJson(context, 200, new { path = Log.CurrentFile, logDirectory = Log.LogDirectory });
		}

		/// <summary>
		/// Depth-first walk of the live window for an element whose runtime type - or any base
		/// type up to, but excluding, <c>object</c> - has the given name.
		/// </summary>
		private static Visual? FindByTypeName(DependencyObject? root, string typeName)
		{
			if (root == null)
			{
				return null;
			}

			var queue = new Stack<DependencyObject>();
			// Guard against cycles - a cyclic subtree would otherwise loop forever.
			var seen = new HashSet<DependencyObject>();
			queue.Push(root);

			while (queue.Count > 0)
			{
				DependencyObject current = queue.Pop();
				// Null entries and nodes already visited are skipped; the same node can be pushed
				// twice because it may appear in both the visual and the logical child lists.
				if (current == null || !seen.Add(current))
				{
					continue;
				}

				if (current is Visual visual)
				{
					// Walks the whole base-type chain, so asking for a base class name matches any
					// derived element. Matching is by short type name only, not namespace.
					for (Type? t = current.GetType(); t != null; t = t.BaseType)
					{
						if (t.Name == typeName)
						{
							return visual;
						}
					}
				}

				int childCount = 0;
				try
				{
					childCount = VisualTreeHelper.GetChildrenCount(current);
				}
				catch
				{
					// Not every DependencyObject is a Visual with a resolvable visual parent.
				}

				// Visual children are pushed before logical ones, so logical children are popped
				// first from the stack.
				for (int i = 0; i < childCount; i++)
				{
					DependencyObject child = VisualTreeHelper.GetChild(current, i);
					if (child != null)
					{
						queue.Push(child);
					}
				}

				// Content that is not rendered right now is only reachable through the logical
				// tree, so walk that as well.
				try
				{
					foreach (object child in LogicalTreeHelper.GetChildren(current))
					{
						if (child is DependencyObject dep)
						{
							queue.Push(dep);
						}
					}
				}
				catch
				{
					// LogicalTreeHelper only accepts a FrameworkElement/FrameworkContentElement.
				}
			}

			return null;
		}

		/// <summary>
		/// Depth-first walk for an element whose <see cref="AutomationProperties.GetAutomationId"/> equals
		/// <paramref name="id"/>.
		/// </summary>
		private static Visual? FindByAutomationId(DependencyObject root, string id)
		{
			if (root == null)
			{
				return null;
			}
			var stack = new Stack<DependencyObject>();
			var seen = new HashSet<DependencyObject>();
			Visual? lingering = null;
			stack.Push(root);
			while (stack.Count > 0)
			{
				DependencyObject current = stack.Pop();
				if (current == null || !seen.Add(current))
				{
					continue;
				}

				if (current is Visual v)
				{
					string automationId = AutomationProperties.GetAutomationId(current);
					if (!string.IsNullOrEmpty(automationId) && automationId == id)
					{
						// Prefer a match that is actually rendered. Remember the first hidden hit
						// and keep walking for a visible one.
						if (!(v is UIElement ce) || ce.IsVisible)
						{
							return v;
						}
						if (lingering == null)
						{
							lingering = v;
						}
					}
				}

				int n = 0;
				try { n = VisualTreeHelper.GetChildrenCount(current); } catch { }
				for (int i = 0; i < n; i++)
				{
					DependencyObject ch = VisualTreeHelper.GetChild(current, i);
					if (ch != null)
					{
						stack.Push(ch);
					}
				}
				try
				{
					foreach (object child in LogicalTreeHelper.GetChildren(current))
					{
						if (child is DependencyObject dep)
						{
							stack.Push(dep);
						}
					}
				}
				catch { }
			}
			// Only returned when no visible match exists anywhere in the tree; null when there was
			// no match at all.
			return lingering;
		}

		/// <summary>Render a dependency-object visual to PNG bytes.</summary>
		private static byte[] RenderToPng(Visual visual)
		{
			double width, height;
			// A window's descendant bounds may exclude its chrome, so ActualWidth/Height is used
			// when laid out.
			if (visual is Window w && w.ActualWidth > 0 && w.ActualHeight > 0)
			{
				width = w.ActualWidth;
				height = w.ActualHeight;
			}
			else
			{
				Rect bounds = VisualTreeHelper.GetDescendantBounds(visual);
				width = bounds.Width;
				height = bounds.Height;
				// Descendant bounds are empty (infinite) or zero for an element with nothing
				// rendered; fall back to the layout size.
				if (double.IsInfinity(width) || width <= 0 || double.IsInfinity(height) || height <= 0)
				{
					if (visual is FrameworkElement fe)
					{
						width = fe.ActualWidth;
						height = fe.ActualHeight;
					}
				}
			}

			// RenderTargetBitmap rejects zero sizes, so an unmeasurable visual becomes a 1x1 image
			// instead of throwing.
			if (width <= 0 || height <= 0)
			{
				width = 1;
				height = 1;
			}

			// Ceiling avoids clipping a fractional edge; for example 800.4 x 600.2 DIPs renders as
			// 801 x 601 pixels at 96 DPI.
			var render = new RenderTargetBitmap((int)System.Math.Ceiling(width), (int)System.Math.Ceiling(height), 96, 96, PixelFormats.Pbgra32);
			render.Render(visual);
			var encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(render));

			using var stream = new MemoryStream();
			encoder.Save(stream);
			return stream.ToArray();
		}
		private void HandleOutputStats(HttpListenerContext context)
		{
			// Returns null when no Console is loaded, which the caller maps to 503.
			var snapshot = InvokeOnUi(() =>
			{
				OutputManager? output = m_viewModel.Console?.OutputManager;
				if (output == null)
				{
					return null;
				}

				// Built on the UI thread.
				return output.TransportStats().Select(cardStats => new
				{
					card = cardStats.CardKey,
					label = cardStats.CardLabel,
					lanes = cardStats.Lanes,
					frames = cardStats.FramesCompleted,
					packets = cardStats.PacketsSent,
					skipped = cardStats.FramesSkipped,
					sendFailures = cardStats.SendFailures
				}).ToList();
			});

			if (snapshot == null)
			{
				WriteJson(context, 503, new { ok = false, error = "No Console is loaded" });
				return;
			}

			WriteJson(context, 200, new { ok = true, cards = snapshot });
		}
		private void HandleEnginePause(HttpListenerContext context, bool pause)
		{
			Console? console = InvokeOnUi(() => m_viewModel.Console);
			if (console == null)
			{
				WriteJson(context, 503, new { ok = false, error = "No Console is loaded" });
				return;
			}

			// Only the pause flag is set on the UI thread; the step counter and play time are then
			// read on the worker.
			InvokeOnUi(() => { console.Paused = pause; });

			WriteJson(context, 200, new
			{
				ok = true,
				paused = pause,
				completedSteps = console.StepGate.CompletedSteps,
				playTimeMs = console.PlayTimeMs
			});
		}
		private void HandleEngineFps(HttpListenerContext context)
		{
			JObject? body = ReadJsonBody(context);
			// A missing body or field yields 0, which the range check rejects.
			int fps = body?["fps"]?.Value<int?>() ?? 0;

			if (fps < 1 || fps > 120)
			{
				WriteJson(context, 400, new { ok = false, error = "Body {\"fps\":N} expects an integer 1-120" });
				return;
			}

			Console? console = InvokeOnUi(() => m_viewModel.Console);
			if (console == null)
			{
				WriteJson(context, 503, new { ok = false, error = "No Console is loaded" });
				return;
			}

			InvokeOnUi(() => console.Player.DesiredFramesPerSecond = fps);

			WriteJson(context, 200, new { ok = true, fps = console.Player.DesiredFramesPerSecond });
		}
		private void HandleEngineStep(HttpListenerContext context)
		{
			JObject? body = null;
			try
			{
				body = ReadJsonBody(context);
			}
			catch (JsonReaderException)
			{
				// An empty/absent body means "step once" - tolerate it rather than 400.
			}

			// A missing or non-numeric "frames" falls back to one step; only values outside 1-600
			// are rejected.
			int count = body?["frames"]?.Value<int?>() ?? 1;
			if (count < 1 || count > 600)
			{
				WriteJson(context, 400, new { ok = false, error = "Body {\"frames\":N} expects an integer 1-600" });
				return;
			}

			// Fetch the console on the UI thread.
			Console? console = InvokeOnUi(() => m_viewModel.Console);
			if (console == null)
			{
				WriteJson(context, 503, new { ok = false, error = "No Console is loaded" });
				return;
			}

			// Step gating only applies while the engine is paused.
			if (!console.Paused)
			{
				WriteJson(context, 409, new
				{
					ok = false,
					error = "Engine is not paused - step gating only applies while paused. POST /engine/pause or start a captured profile first."
				});
				return;
			}

			EngineStepGate gate = console.StepGate;
			// Progress is measured relative to the counter before the request, so steps completed
			// by earlier calls are not counted toward this batch.
			long startSteps = gate.CompletedSteps;
			gate.Request(count);

			// Wait for the engine to complete the granted steps. Bail out if playback stopped
			// mid-wait or the engine did not complete within a deadline scaled to the frame
			// budget; the grant is cancelled in both cases.
			int fpsNow = Math.Max(1, console.Player.DesiredFramesPerSecond);
			// Deadline is four times the nominal time for the batch, never under 2 s. Example: 600
			// frames at 44 fps gives 600*1000/44*4 ≈ 54545 ms; 1 frame at 44 fps gives about 91
			// ms, raised to 2000.
			double deadlineMs = Math.Max(2000, count * 1000.0 / fpsNow * 4);
			var sw = Stopwatch.StartNew();
			// Busy-polls every 2 ms on the HTTP worker thread; this request's response is held
			// until the steps finish, playback resumes or the deadline passes.
			while (gate.CompletedSteps - startSteps < count)
			{
				// If playback resumed mid-wait the remaining grant is cancelled so the engine does
				// not stay gated on steps nobody is waiting for.
				if (!console.Paused)
				{
					gate.Cancel();
					WriteJson(context, 409, new { ok = false, error = "Playback stopped while stepping", stepsGranted = gate.CompletedSteps - startSteps });
					return;
				}
				if (sw.ElapsedMilliseconds > deadlineMs)
				{
					gate.Cancel();
					WriteJson(context, 504, new
					{
						ok = false,
						error = "Timed out waiting for the engine to complete the requested steps - the order thread may be wedged",
						stepsGranted = gate.CompletedSteps - startSteps
					});
					return;
				}
				Thread.Sleep(2);
			}

			WriteJson(context, 200, new
			{
				ok = true,
				stepsGranted = count,
				completedSteps = gate.CompletedSteps,
				playTimeMs = console.PlayTimeMs
			});
		}
		private void HandleEnginePhases(HttpListenerContext context)
		{
			Console? console = InvokeOnUi(() => m_viewModel.Console);
			if (console == null)
			{
				WriteJson(context, 503, new { ok = false, error = "No Console is loaded" });
				return;
			}

			EnginePhaseSnapshot snap = console.EnginePhases;
			GlslRenderSnapshot glsl = GlslRenderStats.Shared.Latest;

			// UI-thread responsiveness. Stale is distinct from 'no samples' so a driver does
			// not mistake a disarmed probe for a perfectly responsive UI.
			Console.UiWindow ui = console.UiResponsiveness;
			long now = Stopwatch.GetTimestamp();
			// ageMs is -1 when no sample has been taken, letting a driver tell "never measured"
			// apart from a fresh sample.
			double ageMs = ui.TakenAtTicks == 0
				? -1
				: (now - ui.TakenAtTicks) * 1000.0 / Stopwatch.Frequency;
			// A sample older than MonitorPumpStats.MaxAgeTicks, or one never taken (ticks 0), is
			// reported as empty rather than as the last stale numbers.
			var up = ui.TakenAtTicks == 0 || (now - ui.TakenAtTicks) > MonitorPumpStats.MaxAgeTicks
				? UiResponsivenessProbe.Snapshot.Empty
				: ui.Snapshot;
			// The monitor UI's own ingest rate and handler duration.
			MonitorPumpStats mon = console.StageMerger.PumpStatsAt(now);

			// Which engine is active, so a driver attributes each measurement correctly.
			string renderPath = console.RenderBackendKind == RenderBackendKind.Gpu ? "gpu" : "cpu";

			WriteJson(context, 200, new
			{
				ok = true,
				renderPath,
				paused = console.Paused,
				since = new
				{
					frames = snap.Frames,
					avgTotalMs = snap.AvgTotalMs,
					maxTotalMs = snap.MaxTotalMs,
					lateFrames = new
					{
						late0 = snap.LateFrames(0),
						late1 = snap.LateFrames(1),
						late2 = snap.LateFrames(2)
					},
					avgMs = new
					{
						@lock = snap.AvgMs(EnginePhase.Lock),
						show = snap.AvgMs(EnginePhase.Show),
						media = snap.AvgMs(EnginePhase.Media),
						sample = snap.AvgMs(EnginePhase.Sample),
						merge = snap.AvgMs(EnginePhase.Merge),
						write = snap.AvgMs(EnginePhase.Write),
						gate = snap.AvgMs(EnginePhase.Gate),
						output = snap.AvgMs(EnginePhase.Output)
					}
				},
				gpu = new
				{
					frames = glsl.Frames,
					planesPerFrame = glsl.PlanesPerFrame,
					drawMs = glsl.DrawMs,
					mapWaitMs = glsl.MapWaitMs,
					deliverMs = glsl.DeliverMs,
					busyMsPerSecond = glsl.BusyMsPerSecond,
					wglLockMsPerSecond = glsl.WglLockMsPerSecond,
					wglLockMaxMs = glsl.WglLockMaxMs
				},
				shaders = (object?)null,
				output = (object?)null,
				uiResponsiveness = new
				{
					maxDelayMs = up.MaxDelayMs,
					p95DelayMs = up.P95DelayMs,
					monitorFps = mon.Fps,
					monitorMaxHandlerMs = mon.MaxHandlerMs,
					samples = up.Samples,
					ageMs
				}
			});
		}
		private void HandleDmx(HttpListenerContext context)
		{
			var q = context.Request.QueryString;
			if (!int.TryParse(q["universe"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int universeIdx) || universeIdx < 0)
			{
				WriteJson(context, 400, new { error = "Missing or invalid ?universe=<index> (a shown strip's universe index)" });
				return;
			}

			// Protocol defaults to Art-Net and is matched case-insensitively after trimming.
			string protocol = (q["protocol"] ?? "artnet").Trim().ToLowerInvariant();
			StripFixture.EDMXUniverseType type;
			switch (protocol)
			{
				case "artnet":
					type = StripFixture.EDMXUniverseType.ArtNet;
					break;
				case "sacn":
					type = StripFixture.EDMXUniverseType.sACN;
					break;
				case "kinetv2":
				case "kinet_v2":
					type = StripFixture.EDMXUniverseType.KiNetV2;
					break;
				case "kinet":
					type = StripFixture.EDMXUniverseType.KiNetV1;
					break;
				default:
					WriteJson(context, 400, new { error = "Unknown ?protocol= (artnet | sacn | kinetv2 | kinet)" });
					return;
			}

			// Read on the UI thread, like every other Console access here.
			byte[]? frame = readOutputBuffer(type, universeIdx);
			// Null covers both "no Console loaded" and "no such universe" for the chosen protocol;
			// both answer 404.
			if (frame == null)
			{
				WriteJson(context, 404, new
				{
					error = "No such shown universe on the Console (check /engine/phases for the device count and indices)",
					universe = universeIdx,
					protocol
				});
				return;
			}

			WriteBytes(context, 200, "application/octet-stream", frame);
		}
		private void HandleNetworkBenchmark(HttpListenerContext context)
		{
			var q = context.Request.QueryString;
			int durationMsPerNic = 400;
			string? durationRaw = q["durationMs"];
			if (!string.IsNullOrEmpty(durationRaw))
			{
				// An unparseable value makes TryParse write 0, which the clamp below turns into 50
				// ms.
				int.TryParse(durationRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out durationMsPerNic);
			}

			// Per-NIC duration is held to 50-3000 ms.
			durationMsPerNic = Math.Max(50, Math.Min(3000, durationMsPerNic));

			var opts = new NetworkBenchmark.Options { Mode = NetworkBenchmark.BenchmarkMode.Loopback, MaxDurationMsPerNic = durationMsPerNic };
			NetworkBenchmark.NetworkBenchmarkResult result;
			try
			{
				// UTC so a perf document's timestamp is comparable across hosts in different zones.
				result = NetworkBenchmark.Run(opts, DateTime.UtcNow, CancellationToken.None);
			}
			catch (Exception ex)
			{
				WriteJson(context, 500, new { error = "Network benchmark failed", detail = ex.Message, stack = ex.StackTrace });
				return;
			}

			WriteJson(context, 200, result);
		}
		private void HandleCpuBenchmark(HttpListenerContext context)
		{
			var q = context.Request.QueryString;
			int maxTotalDurationMs = 800;
			string? rawDuration = q["durationMs"];
			if (!string.IsNullOrEmpty(rawDuration))
			{
				// A value that fails to parse becomes 0 and is then clamped up to 100 ms.
				int.TryParse(rawDuration, NumberStyles.Integer, CultureInfo.InvariantCulture, out maxTotalDurationMs);
			}

			// Cap knob: maps to Options.MaxWorkUnitsCeiling.
			int plugAtCap = 64;
			string? rawCap = q["plugAtCap"];
			if (!string.IsNullOrEmpty(rawCap))
			{
				int.TryParse(rawCap, NumberStyles.Integer, CultureInfo.InvariantCulture, out plugAtCap);
			}

			maxTotalDurationMs = Math.Max(100, Math.Min(30000, maxTotalDurationMs));

			// plugAtCap=0 means no ceiling (thread scaling then uses 256 work units); negative
			// values become a ceiling of 1.
			int? ceiling = plugAtCap != 0 ? Math.Max(1, plugAtCap) : null;
			var opts = new CpuBenchmark.Options
			{
				MaxTotalDurationMs = maxTotalDurationMs,
				MaxWorkUnitsCeiling = ceiling,
				ThreadScalingWorkUnits = ceiling ?? 256
			};

			CpuBenchmark.CpuBenchmarkResult result;
			try
			{
				// UTC so a perf document's timestamp is comparable across hosts in different zones.
				result = CpuBenchmark.Run(opts, DateTime.UtcNow, CancellationToken.None);
			}
			catch (Exception ex)
			{
				WriteJson(context, 500, new { error = "CPU benchmark failed", detail = ex.Message, stack = ex.StackTrace });
				return;
			}

			WriteJson(context, 200, result);
		}
		private void HandleScaleBenchmark(HttpListenerContext context)
		{
			int fps = 44;
			string? fpsRaw = context.Request.QueryString["fps"];
			if (!string.IsNullOrEmpty(fpsRaw) && !int.TryParse(fpsRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out fps))
			{
				WriteJson(context, 400, new { error = "Invalid ?fps=" });
				return;
			}

			// Only the known frame rates are accepted.
			if (Array.IndexOf(ShowScale.FRAME_RATES, fps) < 0)
			{
				WriteJson(context, 400, new { error = "Invalid ?fps=", fps, frameRates = ShowScale.FRAME_RATES });
				return;
			}

			int maxDurationMs = 120000;
			string? durationRaw = context.Request.QueryString["maxDurationMs"];
			if (!string.IsNullOrEmpty(durationRaw))
			{
				int.TryParse(durationRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out maxDurationMs);
			}

			// The budget covers the whole ladder, not a single stage.
			maxDurationMs = Math.Max(10000, Math.Min(240000, maxDurationMs));

			// The page's view model, or a headless one, runs the ladder (runBenchmark, beside setBenchmarkFps).
			WriteJson(context, 200, runBenchmark(fps, context.Request.QueryString["cards"], maxDurationMs));
		}
		private void HandleGpuBenchmark(HttpListenerContext context)
		{
			var q = context.Request.QueryString;

			int maxTotalDurationMs = 1500;
			string? rawDuration = q["durationMs"];
			if (!string.IsNullOrEmpty(rawDuration))
			{
				int.TryParse(rawDuration, NumberStyles.Integer, CultureInfo.InvariantCulture, out maxTotalDurationMs);
			}
			maxTotalDurationMs = Math.Max(200, Math.Min(6000, maxTotalDurationMs));

			int maxShaders = 8;
			string? rawShaders = q["shaders"];
			if (!string.IsNullOrEmpty(rawShaders))
			{
				int.TryParse(rawShaders, NumberStyles.Integer, CultureInfo.InvariantCulture, out maxShaders);
			}
			maxShaders = Math.Max(1, Math.Min(64, maxShaders));

			// A zero blend budget skips the blend-throughput measurement.
			int blendBudgetMs = 1000;
			string? rawBlend = q["blendBudgetMs"];
			if (!string.IsNullOrEmpty(rawBlend))
			{
				int.TryParse(rawBlend, NumberStyles.Integer, CultureInfo.InvariantCulture, out blendBudgetMs);
			}
			blendBudgetMs = Math.Max(0, Math.Min(6000, blendBudgetMs));

			var opts = new GpuBenchmark.Options
			{
				MaxTotalDurationMs = maxTotalDurationMs,
				MaxShaders = maxShaders,
				MeasureBlendThroughput = blendBudgetMs > 0,
				BlendBudgetMs = blendBudgetMs
			};

			GpuBenchmark.GpuBenchmarkResult result;
			try
			{
				// UTC so a perf document's timestamp is comparable across hosts in different zones.
				result = GpuBenchmark.Run(opts, DateTime.UtcNow, CancellationToken.None);
			}
			catch (Exception ex)
			{
				WriteJson(context, 500, new { error = "GPU benchmark failed", detail = ex.Message, stack = ex.StackTrace });
				return;
			}

			WriteJson(context, 200, result);
		}
		private void HandleShutdown(HttpListenerContext context)
		{
			// The reply is written before shutdown is queued so the client gets its response
			// before the app goes away.
			WriteJson(context, 200, new { ok = true });

			// Shutdown is marshalled to the UI thread.
			try
			{
				// BeginInvoke queues shutdown without waiting, so this handler returns
				// immediately; any failure to queue or to shut down is swallowed.
				m_uiDispatcher.BeginInvoke(() =>
				{
					try { Application.Current?.Shutdown(); } catch { }
				});
			}
			catch { }
		}
	}
}
