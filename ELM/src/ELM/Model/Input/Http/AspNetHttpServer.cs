/*
 * Hosts the program's remote-control HTTP API on Kestrel. StartAsync builds a WebApplication
 * through Build while holding m_lock, then starts it off the calling thread; StopAsync detaches
 * the app and disposes it. Build chooses the listeners (plain, TLS with a certificate from
 * ResolveHttpsCertificate, or both) and installs an error handler that turns APIException into a
 * status and text, then a basic-auth gate, no-cache headers and optional static files, before
 * MapRoutes registers the endpoints. Handlers read parameters from the query string or form
 * through QueryOrForm, find stages, groups and media slots by name, ID or 1-based index, and build
 * replies as anonymous JSON objects. The MJPEG routes poll a grabber and write multipart JPEG
 * frames until the client disconnects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using ELM.Model.Diagnostics;
using ELM.Model.Media;
using ELM.Model.Media.Anim;
using ELM.Model.Output;
using ELM.Model.Sequences;
using ELM.Model.Binding;
using ELM.Model.Scheduler;
using ELM.View;
using ELM.ViewModel.Stage;
using ELM.ViewModel.Config;
using ELM.ViewModel.Scheduler;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using System.Diagnostics.CodeAnalysis;

namespace ELM.Model.Input.Http
{
	/// <summary>
	/// ASP.NET Core (Kestrel) server exposing the remote-control HTTP API: system status,
	/// stages and their layers, stage groups with their sequences and performers, media
	/// slots and their parameters, media thumbnails and MJPEG live streams.
	/// Errors are answered with their status code, a text/plain body and the
	/// <c>error.message</c> response header. Optional basic authentication and optional
	/// TLS (a configured or automatically provisioned self-signed certificate).
	/// </summary>
	public sealed class AspNetHttpServer
	{
		/// <summary>
		/// Source of the Console, the stage view models, the remote-control config section, and the
		/// save and live-preview actions that the handlers call.
		/// </summary>
		private readonly IMainView m_view;
		private readonly MediaManager m_mediaManager;
		/// <summary>
		/// Guards only m_app, so StartAsync, StopAsync and IsRunning agree on whether an app
		/// exists.
		/// </summary>
		private readonly object m_lock = new object();
		/// <summary>
		/// Set by StartAsync as soon as an app is built. It is cleared when StopAsync takes the app
		/// or when a start fails to bind.
		/// </summary>
		private WebApplication? m_app;
		/// <summary>
		/// Port of the main listener. When https runs with KeepHttpWhenHttpsEnabled, plain http
		/// also listens on m_port + 1.
		/// </summary>
		private int m_port;
		/// <summary>
		/// Part separator for every MJPEG stream. It appears in the Content-Type header and before
		/// each part that WriteMjpegAsync writes.
		/// </summary>
		private const string MjpegBoundary = "Ba4oTvQMY8ew04N8dcnM";

		/// <summary>
		/// Only stores its dependencies. Nothing is bound or listening until StartAsync runs.
		/// </summary>
		public AspNetHttpServer(IMainView view, MediaManager mediaManager, int port)
		{
			m_view = view;
			m_mediaManager = mediaManager;
			m_port = port;
		}

		/// <summary>
		/// Appended to /api in the path base and to the listen addresses that StartAsync logs.
		/// </summary>
		public string Prefix { get; }
		public int Port => m_port;
		/// <summary>
		/// Read under m_lock so that a concurrent start or stop is seen consistently.
		/// </summary>
		public bool IsRunning { get { lock (m_lock) return m_app != null; } }
		/// <summary>
		/// While false, StartAsync logs and returns without building anything.
		/// </summary>
		public bool IsEnabled { get; set; } = false;

		/// <summary>
		/// Read by the auth middleware on each request, together with both credentials. Changing
		/// them affects a server that is already running.
		/// </summary>
		public bool IsBasicAuthEnabled { get; set; } = false;
		public string BasicAuthUserName { get; set; } = "admin";
		public string BasicAuthPassword { get; set; } = "";

		/// <summary>
		/// Listen with TLS (https) on <c>Port</c>. A self-signed <c>localhost</c> certificate is
		/// generated and kept in the common application data folder when no own certificate is configured.
		/// </summary>
		public bool IsHttpsEnabled { get; set; } = false;
		/// <summary>Path to a certificate file (.pem, otherwise PKCS#12; unencrypted PEMs need no password).</summary>
		public string CertPath { get; set; } = "";
		/// <summary>Password of the certificate file, if encrypted.</summary>
		public string CertPassword { get; set; } = "";
		/// <summary>Thumbprint of a certificate in the Windows certificate store (used when CertPath is unset).</summary>
		public string CertThumbprint { get; set; } = "";
		/// <summary>
		/// Also serve plain http on <c>Port + 1</c> when https is enabled.
		/// </summary>
		public bool KeepHttpWhenHttpsEnabled { get; set; } = true;

		/// <summary>
		/// Folder served as static files and searched for index.html by the root route. It is
		/// ignored when empty or when it does not exist at build time.
		/// </summary>
		public string StaticContentPath { get; set; } = "";
		/// <summary>Where the web UI is served: the content folder's own name, as the settings page shows it.</summary>
		private string StaticContentUrl => "/" + Path.GetFileName(Path.TrimEndingDirectorySeparator(StaticContentPath));

		/// <summary>
		/// Console is fetched from the view on every access, so handlers always see the view's
		/// current console.
		/// </summary>
		private Console Console => m_view.Console;
		private MediaManager MediaManager => m_mediaManager;
		/// <summary>
		/// The stage list comes from HttpInputManager's static Stages, not from the view.
		/// </summary>
		private System.Collections.Generic.IReadOnlyList<Stage> Stages => HttpInputManager.Stages;

		/// <summary>
		/// Reads UI-owned properties on the WPF thread when set (the host wires it); otherwise
		/// reads inline — useful for unit tests without a dispatcher.
		/// </summary>
		public static Func<Func<object?>, object?>? UiRead;
		/// <summary>
		/// Runs read through UiRead when the host has set it, then casts the boxed result back to
		/// T. Without UiRead, read runs on the calling request thread.
		/// </summary>
		private static T? readOnUi<T>(Func<T?> read) where T : class
		{
			Func<System.Func<object?>, object?>? uiRead = UiRead;
			if (uiRead != null)
				return (T?)uiRead(() => read());
			return read();
		}

		/// <summary>
		/// Registers the thumbnail and MJPEG routes. MapRoutes calls it last, and the paths are
		/// matched after the app's path base is removed.
		/// </summary>
		private
			void MapMediaStreamingRoutes(WebApplication app)
			{
				//--------------------------------------------------------------------
				// Media thumbnail (PNG)
				//--------------------------------------------------------------------
				app.MapGet("/api/media/{index:int}/thumbnail", (int index, HttpRequest req, HttpResponse resp) =>
				{
					// The index is 1-based. FindMediaSlot answers 404 when it is out of range.
					MediaSlot slot = FindMediaSlot(index);

					// A thumbnail that is not a BitmapSource is treated the same as no thumbnail.
					BitmapSource? thumbnail = ViewConstants.imageForMediaSlot(slot) as BitmapSource;
					// The status and message become the response through the exception handler
					// installed in Build.
					if (thumbnail == null)
						throw new APIException(status: 204, message: "Media is not loaded");

					// Computed before any rendering, so an unchanged thumbnail costs no image
					// work.
					string eTag = MediaThumbnailETag(slot);
					// The tag is found by substring search over the whole If-None-Match value, so
					// quoted tags or lists of tags still match. A match answers 304 with no body.
					var ifNoneMatch = req.Headers.IfNoneMatch;
					if (ifNoneMatch.Count > 0 && ifNoneMatch.ToString().Contains(eTag, StringComparison.Ordinal))
					{
						resp.ContentType = "image/png";
						return Results.StatusCode(StatusCodes.Status304NotModified);
					}

					using Bitmap fullSize = BitmapHelpers.convertToBitmap(thumbnail);
					using Bitmap bitmap = BitmapHelpers.resizeUniformFill(fullSize,
						(int)OptionalDoubleParam("width", 20, 500, 120, req),
						(int)OptionalDoubleParam("height", 20, 500, 120, req),
						System.Drawing.Imaging.PixelFormat.Format24bppRgb);
					// The bitmap is resized to the requested box (each side defaults to 120 and is
					// clamped to 20..500; width=1000 gives 500) and encoded to PNG in memory, so
					// the finished bytes can be returned in one piece.
					using var ms = new MemoryStream();
					bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
					// The ETag is sent only with a rendered image. Clients echo it back in
					// If-None-Match on later requests.
					resp.Headers.ETag = eTag;
					return Results.Bytes(ms.ToArray(), "image/png");
				});

				//--------------------------------------------------------------------
				// MJPEG live streams
				//--------------------------------------------------------------------
				app.MapGet("/api/media/{index:int}/mjpeg", async (int index, HttpRequest req, HttpContext ctx) =>
				{
					// Unlike the thumbnail route, this checks for a loaded Source rather than a
					// rendered image.
					var source = FindMediaSlot(index).Source;
					if (source == null)
						throw new APIException(status: 204, message: "Media is not loaded");

					// The frame size defaults to 300x300, with each side clamped to 10..2000.
					using var grabber = new HttpInputManager.MediaOutputGrabber(
						source,
						(int)OptionalDoubleParam("width", 10, 2000, 300, req),
						(int)OptionalDoubleParam("height", 10, 2000, 300, req));
					// fps defaults to 15 within 1..40. The await lasts until the client
					// disconnects, so the request stays open for the whole stream.
					await WriteMjpegAsync(ctx, grabber,
						(int)OptionalDoubleParam("fps", 1, 40, 15, req)).ConfigureAwait(false);
				});

				app.MapGet("/api/stage/{name}/mjpeg", async (string name, HttpRequest req, HttpContext ctx) =>
				{
					// The stage is found by name or ID (404 otherwise). The grabber receives the
					// stage, the console and the console's StageMerger, with the same size rules
					// as the media stream.
					using var grabber = new HttpInputManager.StageMonitorGrabber(
						FindStage(name), Console, Console.StageMerger,
						(int)OptionalDoubleParam("width", 10, 2000, 300, req),
						(int)OptionalDoubleParam("height", 10, 2000, 300, req));
					await WriteMjpegAsync(ctx, grabber,
						(int)OptionalDoubleParam("fps", 1, 40, 15, req)).ConfigureAwait(false);
				});
			}

		/// <summary>
		/// Building happens inside the lock so that two concurrent calls cannot both create an app.
		/// Starting happens outside the lock because it awaits.
		/// </summary>
		public async Task StartAsync(CancellationToken cancellationToken = default)
		{
			WebApplication app;
			lock (m_lock)
			{
				// Returns quietly when disabled or already running, so callers may call it
				// repeatedly.
				if (!IsEnabled) { Log.Info("Http: start skipped - disabled"); return; }
				if (m_app != null) { Log.Debug("Http: start skipped - already started"); return; }
				// Build also sets m_scheme and m_certSource, which the log lines below read.
				app = Build();
				m_app = app;
			}
			try
			{
				// Task.Run starts Kestrel on a pool thread rather than on the caller's context.
				await Task.Run(() => app.StartAsync(cancellationToken)).ConfigureAwait(false);
				if (m_scheme == "https")
				{
					// This extra line appears only when Build added the plain listener on m_port +
					// 1.
					string plain = KeepHttpWhenHttpsEnabled ? $"\nhttp  listening at http://localhost:{m_port + 1}{Prefix}" : "";
					Log.Info($"Http: listening at https://localhost:{m_port}{Prefix} (cert: {m_certSource ?? "self-signed"}){plain}");
				}
				else Log.Info($"Http: listening at http://localhost:{m_port}{Prefix}");
			}
			catch (Exception e)
			{
				Log.Error("Http: could not bind/listen. You may have to run ELM as administrator to allow HTTP connections.", e);
				// Clearing m_app first makes IsRunning false and lets a later StartAsync retry.
				// Disposal errors are swallowed so that the original bind error is the one
				// rethrown.
				lock (m_lock) { m_app = null; }
				try { await Task.Run(() => app.DisposeAsync().AsTask()).ConfigureAwait(false); } catch { }
				throw;
			}
		}

		/// <summary>
		/// The app is taken out under the lock, so two concurrent stops stop it only once. The
		/// second call sees null and returns.
		/// </summary>
		public async Task StopAsync(CancellationToken cancellationToken = default)
		{
			WebApplication? app;
			lock (m_lock) { app = m_app; m_app = null; }
			if (app == null)
				return;

			try
			{
				try
				{
					// Stop errors are only logged. The finally block still disposes the app and
					// logs that it stopped.
					await Task.Run(() => app.StopAsync(cancellationToken)).ConfigureAwait(false);
				}
				catch (Exception e) { Log.Warn("Http: error while stopping: " + e.Message); }
			}
			finally
			{
				try { await Task.Run(() => app.DisposeAsync().AsTask()).ConfigureAwait(false); } catch { }
				Log.Info("Http: stopped");
			}
		}

		//====================================================================
		// App construction
		//====================================================================
		public WebApplication Build()
		{
			// Public, and also called by StartAsync. It resolves the certificate first, so an
			// unreadable CertPath throws here before anything listens.
			var builder = WebApplication.CreateSlimBuilder();
			System.Security.Cryptography.X509Certificates.X509Certificate2? httpsCert = null;
			string? certSource = null;
			// The certificate must exist before the ConfigureKestrel callback below, which
			// captures httpsCert.
			if (IsHttpsEnabled)
				httpsCert = ResolveHttpsCertificate(out certSource);
			builder.WebHost.ConfigureKestrel(options =>
			{
				if (IsHttpsEnabled)
				{
					// ListenAnyIP binds every network interface. With https, the TLS listener
					// takes m_port itself.
					options.ListenAnyIP(m_port, listen => listen.UseHttps(httpsCert!));
					if (KeepHttpWhenHttpsEnabled)
						options.ListenAnyIP(m_port + 1); // plain http alongside: local clients keep working
				}
				else
					options.ListenAnyIP(m_port);
			});
			// Records the settings as they were at build time for StartAsync's log output. Later
			// property changes do not alter a running app.
			m_scheme = IsHttpsEnabled ? "https" : "http";
			m_certSource = certSource;
			// Keep property names as-is on the wire.
			builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
			// Middleware order matters from here on. The path base comes first, then the exception
			// handler, so that the handler wraps auth, headers, static files and endpoints.
			var app = builder.Build();

			// Requests starting with /api plus Prefix have that part removed before routing, and
			// other paths are routed unchanged. With an empty Prefix, both /api/api/v2/stages and
			// /api/v2/stages reach the same endpoint.
			app.UsePathBase(new PathString("/api" + Prefix));
			app.UseExceptionHandler(errorApp => errorApp.Run(async ctx =>
			{
				// Exceptions that are not APIException get a bare 500 with no body.
				var ex = ctx.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>()?.Error;
				if (ex is APIException api)
				{
					ctx.Response.StatusCode = api.Status;
					// Always keep the v1 error-header (some tools read it instead of the body).
					ctx.Response.Headers["error.message"] = api.Message;
					// The text body is written only while the response has not started.
					if (!ctx.Response.HasStarted)
					{
						ctx.Response.ContentType = "text/plain";
						await ctx.Response.WriteAsync(api.Message).ConfigureAwait(false);
					}
				}
				else
					ctx.Response.StatusCode = StatusCodes.Status500InternalServerError;
			}));
			app.Use(async (ctx, next) =>
			{
				// Counts every request, including those the auth check below refuses.
				HttpInputManager.NbPacketsReceived++;

				if (IsBasicAuthEnabled)
				{
					// The expected header is rebuilt on each request from the current settings.
					// For example, user admin with password pw gives "Basic YWRtaW46cHc=".
					string credentials = string.Format(CultureInfo.InvariantCulture, "{0}:{1}", BasicAuthUserName, BasicAuthPassword);
					string encodedCredentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
					// Exact string comparison, so any other scheme casing or spacing is refused
					// with 401 and a Basic challenge.
					if (ctx.Request.Headers.Authorization.ToString() != "Basic " + encodedCredentials)
					{
						ctx.Response.StatusCode = 401; // Unauthorized
						ctx.Response.Headers["WWW-Authenticate"] = "Basic realm=\"ELM BASIC\"";
						return;
					}
				}
				await next(ctx).ConfigureAwait(false);
			});
			app.Use(async (ctx, next) =>
			{
				// OnStarting runs just before the headers are sent, so the no-cache headers are
				// added to every response produced after this point, including static files.
				ctx.Response.OnStarting(() =>
				{
					var headers = ctx.Response.Headers;
					headers[HeaderNames.CacheControl] = "no-cache, no-store, must-revalidate";
					headers[HeaderNames.Pragma] = "no-cache";
					headers[HeaderNames.Expires] = "0";
					return Task.CompletedTask;
				});
				await next(ctx).ConfigureAwait(false);
			});
			// Static files are served under StaticContentUrl only if the folder exists when the
			// app is built.
			if (!string.IsNullOrEmpty(StaticContentPath) && Directory.Exists(StaticContentPath))
				app.UseStaticFiles(new StaticFileOptions { FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(StaticContentPath), RequestPath = StaticContentUrl });
			MapRoutes(app);
			return app;
		}

		//====================================================================
		// Routes
		//====================================================================
		private void MapRoutes(WebApplication app)
		{
				// Root: redirect to the remote control page
				app.MapGet("/", () =>
				{
					if (!string.IsNullOrEmpty(StaticContentPath) && Directory.Exists(StaticContentPath))
					{
						var index = Directory.EnumerateFiles(StaticContentPath, "index.html", SearchOption.AllDirectories)
							.FirstOrDefault();
						if (index != null)
						{
							// The trailing separator makes Uri treat the folder as a directory.
							// Without it, MakeRelativeUri would produce a path starting with the
							// folder's own name.
							var baseUri = new Uri(StaticContentPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
								? StaticContentPath : StaticContentPath + Path.DirectorySeparatorChar);
							var relativeUri = baseUri.MakeRelativeUri(new Uri(index));
							return Results.Redirect(StaticContentUrl + "/" + relativeUri, permanent: false);
						}
					}
					// Also reached when the folder exists but contains no index.html.
					throw new APIException(404, "No remote control webpage path is configured");
				});

				// Heartbeat
				app.MapGet("/pro/isConnectedToElm", () => Results.Ok());

				//--------------------------------------------------------------------
				// System
				//--------------------------------------------------------------------
				app.MapGet("/api/v2/system/status", () =>
				{
					// Each StatusData entry reports the subsystem's errors or warnings when it has
					// any. Otherwise it reports the given message while the subsystem counts as
					// active. The licence entry counts as active for any licence type except
					// Evaluation.
					var c = Console;
					var mon = m_view;
					var data = new[]
					{
						StatusData("Player", c.Player.Status, true, ""),
						StatusData("MediaManager", c.MediaManager.Status, true, ""),
						StatusData("OutputArtnet", c.OutputManager.ArtnetOutputServer.Status, c.OutputManager.ArtnetOutputServer.IsOutputActive, ""),
						StatusData("OutputSACN", c.OutputManager.ACNOutputServer.Status, c.OutputManager.ACNOutputServer.IsOutputActive, ""),
						StatusData("OutputKiNet", c.OutputManager.KiNetStatus, c.OutputManager.KiNetServer.IsOutputActive || c.OutputManager.KiNetV1Server.IsOutputActive, ""),
						StatusData("OutputNdi", mon.StagesViewModel.NDIOutputsStatus, mon.StagesViewModel.IsNDIOutputSending, "0 outputs"),
						StatusData("InputAudio", c.AudioInput.Status, c.AudioInput.IsConnected, "not connected"),
						StatusData("InputMidi", c.MidiManager.Status, c.MidiManager.IsConnected, "not connected"),
						StatusData("InputOther", c.InputManager.Status, c.InputManager.IsReceiving, "not connected"),
						StatusData("InputCitp", mon.Console.CITPServer.Status, mon.Console.CITPServer.IsEnabled, "disabled"),
						StatusData("Licence", c.LicenceManager.Status, c.LicenceManager.Licence.Type != ELM.Model.Licence.Licence.LicenceType.Evaluation, ""),
					};
					// Only the minor revision of the version is sent, and the project name comes
					// without folder or extension.
					return Results.Json(new
					{
						AppVersionMinor = c.SystemInfo.AppVersion.MinorRevision,
						ProjectName = Path.GetFileNameWithoutExtension(c.SystemInfo.ProjectPath),

						ElmFps = c.Player.DesiredFramesPerSecond,
						IsDmxOutputActive = c.IsDMXOutputActive,
						DmxUniversesOut = c.NbUsedDMXUniverses,
						Statuses = data,
					});
				});

				//--------------------------------------------------------------------
				// Master controller
				//--------------------------------------------------------------------
				app.MapGet("/api/mc", () =>
				{
					var c = Console;
					// Booleans go out as 1 or 0, as everywhere else in this API.
					return Results.Json(new
					{
						GlobalOpacity = c.MasterOpacity,
						GlobalSpeed = c.MasterSpeed,
						Fps = c.Player.DesiredFramesPerSecond,
						Dmx = c.IsDMXOutputActive ? 1 : 0,
						Schedule = c.SequenceManager.IsSchedulerActive ? 1 : 0,
					});
				});

				app.MapPost("/api/mc", async (HttpRequest req) =>
				{
					// The form must be buffered asynchronously before QueryOrForm reads req.Form.
					// Otherwise the form would be read synchronously.
					await EnsureFormAsync(req).ConfigureAwait(false);

					// Read the values
					double? opacity = OptionalDoubleParam("global_opacity", req);
					double? globalSpeed = OptionalDoubleParam("global_speed", req);
					double? playerFps = OptionalDoubleParam("fps", req);
					double? dmxActive = OptionalDoubleParam("dmx", req);
					double? scheduleEnabled = OptionalDoubleParam("schedule", req);
					var c = Console;

					// Set some global values if requested
					if (opacity.HasValue)
						c.MasterOpacity = opacity.Value;
					if (globalSpeed.HasValue)
						c.MasterSpeed = globalSpeed.Value;
					// The fps value is truncated toward zero, so 29.9 sets 29.
					if (playerFps.HasValue)
						c.Player.DesiredFramesPerSecond = (int)playerFps.Value;
					// Any positive value switches on. Zero or a negative value switches off.
					if (dmxActive.HasValue)
						c.IsDMXOutputActive = dmxActive.Value > 0;
					if (scheduleEnabled.HasValue)
						c.SequenceManager.IsSchedulerActive = scheduleEnabled.Value > 0;

					// Success is an empty 200 text body, whichever fields were sent.
					return Results.Text("");
				});

				//--------------------------------------------------------------------
				// Remote control configuration
				//--------------------------------------------------------------------

				app.MapGet("/api/remote-control/dmx", () =>
				{
					// When the DMX section is hidden, the reply carries only enabled = 0.
					var section = m_view.RemoteControlConfigViewModel;
					if (section.IsDMXConfigVisible)
					{
						// One row per DMX channel, keeping the section's order.
						var rows = new List<object>(section.DMXChannels.Count);
						foreach (var ch in section.DMXChannels)
							rows.Add(new
							{
								address = ch.Address,
								value = ch.Value,
								description = ch.Description
							});

						return Results.Json(new
						{
							enabled = 1,
							mode = section.DMXInputMode.ToString(),
							firstAddress = section.Address,
							firstUniverse = section.Universe,
							controlMode = section.DMXControlMode.ToString(),
							valueMode = section.DMXValueMode.ToString(),
							channels = rows.ToArray()
						});
					}
					else
					{
						return Results.Json(new
						{
							enabled = 0,
						});
					}
				});

				app.MapGet("/api/remote-control/osc", () =>
				{
					// Flags go out as 1 or 0, next to the port and the API description text.
					var section = m_view.RemoteControlConfigViewModel;
					return Results.Json(new
					{
						isEnabled = section.IsOSCInputEnabled ? 1 : 0,
						port = section.OSCPort,
						sendFeedback = section.OSCSendFeedback ? 1 : 0,
						description = section.OSCAPIDescription,
					});
				});

				app.MapGet("/api/remote-control/http", () =>
				{
					var section = m_view.RemoteControlConfigViewModel;
					return Results.Json(new
					{
						isEnabled = section.IsHTTPInputEnabled ? 1 : 0,
						description = section.HTTPAPIDescription,
					});
				});

				//--------------------------------------------------------------------
				// Stages
				//--------------------------------------------------------------------
				app.MapGet("/api/v2/stages", (HttpRequest req) =>
				{
					// With detail above 0 the reply is full StageData for each stage, otherwise
					// only names. Locked and hidden stages are left out either way, although the
					// by-name routes still find them.
					double? detail = OptionalDoubleParam("detail", req);
					var all = Stages.Where(s => !s.IsLocked && !s.IsHidden);
					if (detail is > 0)
						return Results.Json(new { Stages = all.Select(s => StageData(s)) });
					return Results.Json(new { Stages = all.Select(s => s.Name) });
				});

				// Ids of the available mix effects (transitions).
				app.MapGet("/api/v2/stages/transitions", () =>
				{
					// Since transitions are defined per project, we just need to
					// give one stage if they exist
					if (Stages.Count == 0)
						return Results.Json(new { MixEffect = Array.Empty<object>() });

					// Only effects with a Complexity above zero are listed, by Id.
					var effects = Stages.First().MixEffects
						.Where(fx => fx.Complexity > 0)
						.Select(fx => fx.Id);

					return Results.Json(new { MixEffect = effects });
				});

				// FindStage matches name or ID and, unlike the list route, also returns locked or
				// hidden stages.
				app.MapGet("/api/v2/stages/{name}", (string name) => Results.Json(StageData(FindStage(name))));

				app.MapGet("/api/v2/stages/{name}/layers", (string name) =>
				{
					// The view-model strips are read through readOnUi. A null result means no
					// stage view model matched, and it is turned into 404 only after the UI call
					// returns.
					var strips = readOnUi<List<object>>(() =>
					{
						var vm = FindStageViewModelOrNull(name);
						if (vm == null)
							return null;
						var list = new List<object>(vm.Strips.Count);
						// Strips are listed in DMXStartOrder, not in the view model's own order.
						foreach (var s in vm.Strips.OrderBy(strip => strip.DMXStartOrder))
							list.Add(new
							{
								Group1 = s.Group2,
								Group2 = s.Group,
								s.NbLeds,
								InputType = s.LEDType.ToString(),
								DmxType = s.DMXUniverseType.ToString(),
								DmxFirstAddress = s.formatDMXAddress(false, s.Model.DMXStartUniverse, s.Model.DMXStartAddress),
								DmxLastAddress = s.DMXLastStr,
							});
						return list;
					});
					if (strips == null)
						throw new APIException(404, $"Stage does not exist: {name}");

					return Results.Json(new { Strips = strips.ToArray() });
				});

				// Read a stage
				app.MapGet("/api/v2/stages/{name}/state", (string name) =>
				{
					Stage stage = FindStage(name);
					// Adding 1 keeps the API's 1-based media numbering.
					int currentMedia = stage.MostActiveZone.MediaId + 1;
					return Results.Json(new
					{
						MasterOpacity = stage.Opacity,
						ColorR = stage.ColorFilter.R, ColorG = stage.ColorFilter.G, ColorB = stage.ColorFilter.B,
						IsTestMode = stage.IsInTestingMode ? 1 : 0,
						IsRCControlled = stage.IsRemotelyControlled ? 1 : 0,
						IsSchedulerControlled = stage.IsSchedulerControlled ? 1 : 0,
						IsAudioMixEnabled = stage.IsAudioMixEnabled ? 1 : 0,
						CurrentMedia = currentMedia,
						MasterSpeed = stage.Speed,
						TargetCCT = stage.TargetCCT,
						MixEffect = stage.MixEffect.ToString(),
						MixDurationSecs = stage.CrossfadeMs / 1000.0,
						ExtraLayers = LayersData(stage),

					});
				});

				//--------------------------------------------------------------------
				// Stage groups
				//--------------------------------------------------------------------
				app.MapGet("/api/v2/group_sequences/all", () =>
					Results.Json(new { Groups = Console.SequenceManager.Groups.Select(group => new { Name = group.Name, Id = group.ID }) }));

				// All stages of a group
				app.MapGet("/api/v2/group_sequences/{name}/stages", (string name) =>
					Results.Json(new { Stages = FindStagesGroup(name).Stages.Select(s => StageData(s)) }));

				// Group sequences
				app.MapGet("/api/v2/group_sequences/{name}/sequences", (string name) =>
				{
					// Sequences without steps are left out of this list. The single-sequence route
					// below indexes the full array, empty sequences included.
					StagesGroup group = FindStagesGroup(name);
					return Results.Json(new
					{
						Sequences = group.StagesSequences.Sequences
								.Where(sequence => sequence.Steps.Any())
								.Select(sequence => StagesSequenceData(group, sequence))
					});
				});
				app.MapGet("/api/v2/group_sequences/{name}/sequences/{index:int}", (string name, int index) =>
				{
					StagesGroup group = FindStagesGroup(name);
					StagesSequence[] sequences = group.StagesSequences.Sequences;
					// The index is 1-based: index 1 reads sequences[0], and 0 or anything past the
					// end answers 404.
					int curId = index - 1;
					if (curId >= 0 && curId < sequences.Length)
					{
						var seq = sequences[curId];
						return Results.Json(new { Sequence = StagesSequenceData(group, seq) });
					}
					throw new APIException(404, $"Sequence index does not exist: {index}");
				});

				// Reads the sequence player
				app.MapGet("/api/v2/group_sequences/{name}/performer", (string name) =>
				{
					StagesGroup group = FindStagesGroup(name);
					// Full performer data, with the compact UI state nested inside.
					return Results.Json(StagesGroupPerformData(group.Performer));
				});

				//--------------------------------------------------------------------
				// Media
				//--------------------------------------------------------------------
				app.MapGet("/api/v2/media", (HttpRequest req) =>
				{
					// Only slots with a loaded Source are listed. Without detail the reply is
					// their 1-based ids, so loaded slots 0 and 3 give [1, 4].
					if (OptionalDoubleParam("detail", req) is > 0)
						return Results.Json(new { Media = MediaManager.Slots.FindAll(slot => slot.Source != null).Select(d => MediaSlotData(d)) });
					return Results.Json(new { ActiveMedia = MediaManager.Slots.FindAll(slot => slot.Source != null).Select(d => d.Id + 1) });
				});

				app.MapGet("/api/v2/media/{index:int}", (int index) =>
					Results.Json(MediaSlotData(FindMediaSlot(index))));

				app.MapGet("/api/v2/media/{index:int}/parameters", (int index) =>
				{
					// A slot with no source or no RemotelyControllable answers an empty list
					// rather than 404.
					var remote = FindMediaSlot(index).Source?.RemotelyControllable;
					if (remote == null)
						return Results.Json(new { Parameters = Array.Empty<object>() });
					return Results.Json(new { Parameters = AllMediaParameterData(remote) });
				});

				//--------------------------------------------------------------------
				// Write: stages
				//--------------------------------------------------------------------
				app.MapPost("/api/v2/stages/{name}", async (string name, HttpRequest req) =>
				{
					// Only mergeMode is read here. It is parsed case-insensitively, and an unknown
					// name answers 400 with nothing changed.
					await EnsureFormAsync(req).ConfigureAwait(false);
					Stage stage = FindStage(name);

					if (OptionalStringParam("mergeMode", req) is string mergeModeStr)
					{
						if (Enum.TryParse(mergeModeStr, true, out StageMerger.EMergeMode stageMerger))
							stage.MergeMode = stageMerger;
						else
							throw new APIException(400, $"Unknown merge mode: {mergeModeStr}. Available merge modes");
					}

					return Results.Ok();
				});
				//--------------------------------------------------------------------
				// Write: small media monitor
				//--------------------------------------------------------------------
				app.MapPost("/api/v2/stages/{name}/monitor", async (string name, HttpRequest req) =>
				{
					await EnsureFormAsync(req).ConfigureAwait(false);

					Stage stage = FindStage(name);
					// Any non-zero value shows the large live preview for the stage's ID. Without
					// the parameter nothing changes.
					if (OptionalDoubleParam("enabled", req) is double topEnabled)
						m_view.SetBigLivePreviewVisible(stage.ID, topEnabled != 0);
					return Results.Ok();
				});

				//--------------------------------------------------------------------
				// Write: stages
				//--------------------------------------------------------------------
				app.MapPost("/api/v2/stages/{name}/state", async (string name, HttpRequest req) =>
				{
					await EnsureFormAsync(req).ConfigureAwait(false);
					// The name may contain '*' wildcards, so one request can update several stages
					// with the same parameters.
					IReadOnlyList<Stage> stages = FindStages(name);

					foreach (var sm in stages)
					{
						// A priority above 5 means another controller holds the stage. The loop
						// returns 423 at that stage, and stages earlier in the list have already
						// been changed.
						if (sm.RemotelyControlledPriority > 5)
							return OtherRemoteControlWithHigherPriority(sm.Name);

						// Set some global values if requested on stage
						if (OptionalDoubleParam("enabled", req) is double enabled)
							sm.IsAudioMixEnabled = enabled != 0;
						// controlled=0 releases remote control at priority 5 and skips every later
						// parameter for that stage.
						if (OptionalDoubleParam("controlled", req) is double controlled)
						{
							sm.setIsRemotelyControlled(controlled != 0, 5);
							if (controlled == 0)
								continue;
						}

						if (OptionalDoubleParam("opacity", req) is double opacity)
							sm.Opacity = Constants.restrainValue(opacity, 0, 1);
						// A CCT of zero or below is stored as 0.
						if (OptionalDoubleParam("target_cct", req) is double cct)
							sm.TargetCCT = cct <= 0 ? 0 : cct;
						// Speed and crossfade are always written back. A missing value reuses the
						// current one, which is then re-clamped. For example, mixDurationSecs=12
						// gives 9999 ms, and a current 2500 ms round-trips as 2.5 s back to 2500.
						sm.Speed = Constants.restrainValue(OptionalDoubleParam("speed", req) ?? sm.Speed, 0.0, 10.0);
						sm.CrossfadeMs = (int)Constants.restrainValue((OptionalDoubleParam("mixDurationSecs", req) ?? sm.CrossfadeMs / 1000.0) * 1000.0, 0, 9999.0);

						string? transitionFxName = OptionalStringParam("mixEffect", req);
						if (transitionFxName != null)
						{
							// The effect id is matched case-insensitively, and an unknown id
							// changes nothing.
							var fx = sm.MixEffects.FirstOrDefault(effect => string.Equals(effect.Id, transitionFxName, StringComparison.OrdinalIgnoreCase));
							if (fx != null)
								sm.MixEffect = fx;
						}

						double? r = OptionalDoubleParam("r", req);
						double? g = OptionalDoubleParam("g", req);
						double? b = OptionalDoubleParam("b", req);
						if (r != null || g != null || b != null)
						{
							// The filter is read, changed and assigned back through the setter.
							// Each channel is clamped to 0..255 and truncated, so r=300.7 gives
							// 255 and g=12.9 gives 12.
							var col = sm.ColorFilter;
							col.R = (byte)Constants.restrainValue(r ?? col.R, 0.0, 255.0);
							col.G = (byte)Constants.restrainValue(g ?? col.G, 0.0, 255.0);
							col.B = (byte)Constants.restrainValue(b ?? col.B, 0.0, 255.0);
							sm.ColorFilter = col;
						}

						if (OptionalDoubleParam("currentMedia", req) is double curMedia)
						{
							// Choosing media also takes remote control at priority 5 and sets a
							// sigmoid mix curve.
							sm.MixEffectPositionTransform = PositionTransformer.ETransform.sigmoid;
							sm.setIsRemotelyControlled(true, 5);
							int index = (int)curMedia - 1; //0 = none
							// currentMedia is 1-based: 3 plays slot 2, 0 blacks the stage out, and
							// values above the slot count change nothing.
							if ((index >= 0) && (index < MediaManager.NbSlots))
								sm.playMedia(MediaManager.getSlot(index));
							else if (index == -1)
								sm.blackoutMedia(false);
						}
					}
					// An empty 200 body, unless a stage answered 423 first.
					return Results.Text("");
				});

				//--------------------------------------------------------------------
				// Write: stages group performers
				//--------------------------------------------------------------------
				app.MapPost("/api/v2/group_sequences/{name}/performer", async (string name, HttpRequest req) =>
				{
					await EnsureFormAsync(req).ConfigureAwait(false);
					StagesGroup group = FindStagesGroup(name);
					StagesGroupPerformer performer = group.Performer;

					// Another controller with a priority above 5 blocks every change here with
					// 423.
					if (performer.RemotelyControlledPriority > 5)
						return OtherRemoteControlWithHigherPriority(group.Name, true);

					// All parameters are read (and validated) before anything is changed
					double? enabled = OptionalDoubleParam("enabled", req);
					double? overrideTransitionDuration = OptionalDoubleParam("overrideValueTransitionSecs", req);
					double? r = OptionalDoubleParam("r", req);
					double? g = OptionalDoubleParam("g", req);
					double? b = OptionalDoubleParam("b", req);
					double? bumpOpacity = OptionalDoubleParam("bump_opacity", req);
					double? opacity = OptionalDoubleParam("opacity", req);
					double? blackout = OptionalDoubleParam("blackout", req);
					double? strobing = OptionalDoubleParam("strobing", req);
					double? strobingDuration = OptionalDoubleParam("strobingDurationSecs", req);
					double? bumpSpeed = OptionalDoubleParam("bump_speed", req);
					double? speed = OptionalDoubleParam("speed", req);
					double? sequenceFreeze = OptionalDoubleParam("freeze", req);
					double? followTempo = OptionalDoubleParam("followTempo", req);
					double? tempoMs = OptionalDoubleParam("tempoMs", req);
					double? tapOperator = OptionalDoubleParam("tapTempoDivider", req);
					double? autoGo = OptionalDoubleParam("autoGo", req);
					string? playModeName = OptionalStringParam("sequencePlayMode", req);
					double? nbSequenceColumns = OptionalDoubleParam("nbSequenceColumns", req);
					double? sequenceIndex = OptionalDoubleParam("sequenceIndex", req);
					double? stepIndex = OptionalDoubleParam("stepIndex", req);

					//
					// First, it's easy, turn it on and off
					//
					if (enabled.HasValue)
					{
						// Enabling an inactive performer takes remote control at priority 5.
						// Disabling releases it and stops a playing sequence.
						bool wasEnabled = performer.IsActive;
						performer.IsActive = enabled.Value != 0;
						if (!wasEnabled && performer.IsActive)
							performer.setIsRemotelyControlled(true, 5);

						// An inactive performer returns here, so the other parameters in the
						// request are ignored.
						if (!performer.IsActive)
						{
							if (wasEnabled)
							{
								performer.setIsRemotelyControlled(false, 5);

								if (performer.SequencePlayer.IsPlaying)
									performer.SequencePlayer.stop();
							}

							// if disabled, we don't update anything
							return Results.Json(StagesGroupPerformState(group.Performer));
						}
					}

					//
					// Some special case : override value transition duration
					//
					if (overrideTransitionDuration.HasValue)
					{
						// Seconds are clamped to 0..9999 and then converted to ms, so 1.5 gives
						// 1500.
						performer.OverrideValueTransitionTimeMs = (int)(Constants.restrainValue(overrideTransitionDuration.Value, 0.0, 9999.0) * 1000.0);
					}

					//
					// Color modifier (blend with colors of stages inside)
					//
					if (r != null || g != null || b != null)
					{
						// Unlike the stage route, only the channels that were sent change. The
						// result is applied with a fade.
						var col = performer.ColorFilter;
						if (r != null)
							col.R = (byte)Constants.restrainValue(r.Value, 0.0, 255.0);
						if (g != null)
							col.G = (byte)Constants.restrainValue(g.Value, 0.0, 255.0);
						if (b != null)
							col.B = (byte)Constants.restrainValue(b.Value, 0.0, 255.0);
						performer.setColorFilterOverrideWithFade(col);
					}

					//
					// Global Opacity/Strobe (multiplies inside stage opacity values)
					//
					if (opacity.HasValue)
					{
						// The opacity and speed multipliers are both clamped to 0..100 and applied
						// with a fade.
						performer.setOpacityMultiplierWithFade(Constants.restrainValue(opacity.Value, 0.0, 100.0));
					}
					// Blackout
					if (blackout.HasValue)
						performer.Blackout = blackout.Value != 0;
					// Pulse effect
					if (bumpOpacity.HasValue && bumpOpacity.Value != 0)
						performer.bumpOpacity();
					// Strobe effect
					if (strobingDuration.HasValue)
						performer.StrobeOnDurationMs = (int)(Constants.restrainValue(strobingDuration.Value, 0, 10) * 1000.0);
					// The strobe duration (clamped to 0..10 s) is set before strobing, so
					// switching strobe on in the same request uses the new duration.
					if (strobing.HasValue)
						performer.Strobing = strobing.Value != 0;

					//
					// Speed / Freeze (multiplies inside stage speed values)
					//
					if (speed.HasValue)
						performer.setSpeedMultiplierWithFade(Constants.restrainValue(speed.Value, 0.0, 100.0));
					// Freeze follows any non-zero value. Bumps fire only for a non-zero value, and
					// 0 does nothing.
					if (sequenceFreeze.HasValue)
						performer.Freeze = sequenceFreeze.Value != 0;
					if (bumpSpeed.HasValue && bumpSpeed.Value != 0)
						performer.bumpSpeed();

					//
					// Tempo tap
					//
					if (followTempo.HasValue)
					{
						// Cancel
						if (followTempo.Value == 0 && performer.IsFollowingTempo)
							performer.stopTapTempo();
					}
					// followTempo above can only cancel tempo following. tempoMs sets a new tempo
					// directly, without clamping.
					if (tempoMs.HasValue)
						performer.setTempo(tempoMs.Value, false); // we're setting a new tempo
					if (tapOperator.HasValue)
					{
						// The divider is accepted only in 1..99 and truncated, so 4.7 sets 4.
						// Other values are ignored.
						if (tapOperator.Value >= 1 && tapOperator.Value < 100)
							performer.TapTempoDivider = (int)tapOperator.Value;
					}

					//
					// Sequencing playing
					//
					if (autoGo.HasValue)
					{
						performer.setAutoGo(autoGo.Value != 0);
					}
					if (playModeName != null)
					{
						// The play mode name is parsed case-sensitively, and unknown names are
						// ignored.
						if (Enum.TryParse(playModeName, out StagesGroupPerformer.ESequencePlayMode playMode))
							performer.SequencePlayMode = playMode;
					}
					if (nbSequenceColumns.HasValue)
					{
						// Truncated to int, with no clamping.
						performer.NbSequenceColumns = (int)nbSequenceColumns.Value;
					}
					if (sequenceIndex.HasValue)
					{
						// sequenceIndex and stepIndex are 1-based.
						StagesSequence[] sequences = performer.Group.StagesSequences.Sequences;
						// Find / start sequence or tweak current one

						if (stepIndex.HasValue)
						{
							// If that sequence is already playing, only seek to the step
							if (performer.SequencePlayer.IsPlaying && performer.SequencePlayer.Sequence.Id == (int)(sequenceIndex.Value - 1))
								performer.SequencePlayer.seekStep((int)(stepIndex.Value - 1)); //we're only changing to a different step within the same sequence
							else
							{
								performer.play(sequences[(int)(sequenceIndex.Value - 1)]);
								performer.SequencePlayer.seekStep((int)(stepIndex.Value - 1));
							}
						}
						else if (sequenceIndex.Value > 0 && sequenceIndex.Value <= sequences.Length)
						{
							//1-based
							performer.play(sequences[(int)(sequenceIndex.Value - 1)]);
						}
						else
						{
							// With sequenceIndex alone, a value outside 1..Length stops playback,
							// so sequenceIndex=0 acts as stop.
							if (performer.SequencePlayer.IsPlaying)
								performer.SequencePlayer.stop();
						}
					}
					else if (stepIndex.HasValue)
						performer.SequencePlayer.seekStep((int)(stepIndex.Value - 1));

					// Replies with the compact UI state rather than the full performer data.
					return Results.Json(StagesGroupPerformState(group.Performer));
				});

				// Pushes the performer one step forward/back, or taps the tempo
				app.MapPost("/api/v2/group_sequences/{name}/performer/go", (string name) =>
				{
					// go, back and tap do nothing on an inactive performer, but the route still
					// returns its state.
					var performer = FindStagesGroup(name).Performer;
					if (performer.IsActive)
						performer.go();
					return Results.Json(StagesGroupPerformState(performer));
				});
				app.MapPost("/api/v2/group_sequences/{name}/performer/back", (string name) =>
				{
					var performer = FindStagesGroup(name).Performer;
					if (performer.IsActive)
						performer.back();
					return Results.Json(StagesGroupPerformState(performer));
				});
				app.MapPost("/api/v2/group_sequences/{name}/performer/tap", (string name) =>
				{
					var performer = FindStagesGroup(name).Performer;
					if (performer.IsActive)
						performer.tap();
					return Results.Json(StagesGroupPerformState(performer));
				});

				//--------------------------------------------------------------------
				// Write: stages layers
				//--------------------------------------------------------------------
				app.MapPost("/api/v2/stages/{name}/layers/{index:int}/set", async (string name, int index, HttpRequest req) =>
				{
					// The layer index here is 0-based, unlike media and sequence indices.
					await EnsureFormAsync(req).ConfigureAwait(false);

					Stage sm = FindStage(name);
					// Same 423 rule as the stage state route.
					if (sm.RemotelyControlledPriority > 5)
						return OtherRemoteControlWithHigherPriority(sm.Name);

					var layers = sm.ExtraLayers;
					if (layers.Count == 0 || index < 0 || index >= layers.Count)
						throw new APIException(404, $"Layer {index} does not exist in stage {name}");
					var layer = layers[index];

					if (OptionalDoubleParam("opacity", req) is double opacity)
						layer.Opacity = Constants.restrainValue(opacity, 0, 1);
					if (OptionalDoubleParam("enabled", req) is double enabled)
						layer.IsEnabled = enabled != 0;
					if (OptionalDoubleParam("solo", req) is double solo)
						layer.IsSolo = solo != 0;
					string? blendModeStr = OptionalStringParam("blendMode", req);
					// An unknown blendMode name is ignored, whereas mergeMode on the stage route
					// answers 400.
					if (blendModeStr != null && Enum.TryParse(blendModeStr, true, out StageMerger.EMergeMode blendMode))
						layer.BlendMode = blendMode;
					// Region values are fractions of the stage, each clamped to 0..1 on its own.
					double? regionX = OptionalDoubleParam("regionX", req);
					double? regionY = OptionalDoubleParam("regionY", req);
					double? regionW = OptionalDoubleParam("regionW", req);
					double? regionH = OptionalDoubleParam("regionH", req);
					if (regionX is double rx) layer.RegionX = Constants.restrainValue(rx, 0, 1);
					if (regionY is double ry) layer.RegionY = Constants.restrainValue(ry, 0, 1);
					if (regionW is double rw) layer.RegionW = Constants.restrainValue(rw, 0, 1);
					if (regionH is double rh) layer.RegionH = Constants.restrainValue(rh, 0, 1);

					if (OptionalDoubleParam("currentMedia", req) is double curMedia)
					{
						// The 1-based API value is shifted to a slot index, and the layer gets
						// whatever getSlotOrNull returns for it.
						int mediaIndex = (int)curMedia - 1; //0 = none
						layer.Media = MediaManager.getSlotOrNull(mediaIndex);
					}

					// Replies with the layer's data after the changes.
					return Results.Json(LayerData(layer, index));
				});
				//--------------------------------------------------------------------
				// Write: stages group sequence scheduling
				//--------------------------------------------------------------------
				app.MapPost("/api/v2/group_sequences/{name}/sequences/{index:int}/schedule", async (string name, int index, HttpRequest req) =>
				{
					// Only the enabled flag can change here. The reply always carries the
					// trigger's current schedule.
					await EnsureFormAsync(req).ConfigureAwait(false);
					StagesSequence[] sequences = FindStagesGroup(name).StagesSequences.Sequences;
					int curId = index - 1;
					if (curId >= 0 && curId < sequences.Length)
					{
						// Set parameters
						var seq = sequences[curId];
						if (OptionalDoubleParam("enabled", req) is double scheduleEnable)
							seq.ScheduleTrigger.IsEnabled = scheduleEnable != 0;

						return Results.Json(new { Schedule = ScheduleData(seq.ScheduleTrigger) });
					}
					throw new APIException(404, $"Sequence index does not exist: {index}");
				});
				//--------------------------------------------------------------------
				// Write: media
				//--------------------------------------------------------------------
				app.MapPost("/api/media/{index:int}", async (int index, HttpRequest req) =>
				{
					// The new source is either an uploaded file, stored in a media folder beside
					// the project, or a file parameter. An empty file parameter clears the slot.
					await EnsureFormAsync(req).ConfigureAwait(false);
					var mediaSlot = FindMediaSlot(index);
					string? filePath = null;

					// A raw file in the request body (used by the Web UI) is stored in
					// the project folder and becomes the slot's source.
					var upload = (req.HasFormContentType && req.Form.Files.Count > 0) ? req.Form.Files[0] : null;
					if (upload != null)
					{
						// The destination folder comes from ProjectPath, so uploads need a saved
						// project.
						if (Console.SystemInfo.ProjectPath == "")
							throw new APIException(status: 405, message: "Save your project before adding media from the remote control");

						try
						{
							string mediaDir = Path.Combine(Path.GetDirectoryName(Console.SystemInfo.ProjectPath)!, "media");
							// On a name clash, findUniqueFileName is given the base name plus '-'
							// and the extension without its dot. An existing clip.mp4 therefore
							// leads to a name built from "clip-" and "mp4".
							filePath = Path.Combine(mediaDir, Path.GetFileNameWithoutExtension(upload.FileName) + Path.GetExtension(upload.FileName));
							if (File.Exists(filePath))
								filePath = ViewConstants.findUniqueFileName(mediaDir, Path.GetFileNameWithoutExtension(upload.FileName) + "-", Path.GetExtension(upload.FileName).TrimStart('.'));
							if (!Directory.Exists(mediaDir))
								Directory.CreateDirectory(mediaDir);
							// Any file-system failure during the copy is reported as 507 with the
							// exception message.
							using var out1 = File.Create(filePath);
							await upload.CopyToAsync(out1).ConfigureAwait(false);
						}
						catch (Exception e) { throw new APIException(status: 507, message: e.Message); }
					}
					else
					{
						// Only read when no file was uploaded.
						filePath = OptionalStringParam("file", req); // relative paths are resolved against the project folder
						if (!string.IsNullOrEmpty(filePath))
						{
							if (Console.SystemInfo.ProjectPath == "")
								throw new APIException(status: 405, message: "Save your project before adding media from the remote control");
							// The project folder gets exactly one trailing separator, so the
							// prefix test cannot accept a sibling folder whose name merely starts
							// the same. GetFullPath resolves ".." first, so "../x.mp4" lands
							// outside and answers 403.
							string projectDir = Path.GetFullPath(Path.GetDirectoryName(Console.SystemInfo.ProjectPath)!).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
							string fullPath = Path.GetFullPath(Path.Combine(projectDir, filePath));
							if (!fullPath.StartsWith(projectDir, StringComparison.OrdinalIgnoreCase))
								throw new APIException(status: 403, message: "Media file must be inside the project folder");
							filePath = fullPath;
						}
					}

					// filePath stays null when neither an upload nor a file was sent. The slot is
					// then left untouched and no save happens.
					if (filePath != null)
					{
						// File path is specified, load it
						if (filePath == "")
						{
							// An empty file parameter reaches this point unchanged and clears the
							// slot's source.
							mediaSlot.setSourceFromPath(null, "");
						}
						else
						{
							if (!File.Exists(filePath))
								throw new APIException(status: 400, message: "Cannot find media file");

							// Reloads only when the path differs or the current source has errors,
							// passing on its ConfigurationData.
							if ((filePath != mediaSlot.Source?.FilePath) || (mediaSlot.Source?.Status.HasErrors == true))
								mediaSlot.setSourceFromPath(filePath, "", mediaSlot.Source?.ConfigurationData);
						}

						// Implicit save
						if (Console.SystemInfo.ProjectPath != "")
							m_view.save();
					}

					return Results.Json(MediaSlotData(mediaSlot));
				});

				app.MapPost("/api/media/{index:int}/parameters/{name}", async (int index, string name, HttpRequest req) =>
				{
					await EnsureFormAsync(req).ConfigureAwait(false);

					// The enabled text field is matched first, by its default display name and
					// case-insensitively. Otherwise the name goes to findTarget, and a miss
					// answers 404.
					var rc = FindMediaSlot(index).Source?.RemotelyControllable;
					if (rc?.Configuration?.Text.IsEnabled == true && string.Equals(rc.Configuration.Text.DisplayName.Default, name, StringComparison.OrdinalIgnoreCase))
					{
						// It's the text field
						rc.Configuration.Text.Value = OptionalStringParam("value", req);
						// We're done
						return Results.Json(new { Parameters = MediaParameterData(rc.Configuration.Text) });
					}
					// else
					var target = rc?.findTarget(name)
						?? throw new APIException(404, $"Parameter {name} not found");

					// A target already bound to a remote control keeps its value but still returns
					// its data. normalizedValue takes precedence over value.
					if (!target.IsRemotelyControlled)
					{
						if (OptionalDoubleParam("normalizedValue", req) is double normalizedValue)
							target.SetNormalized(normalizedValue);
						else if (OptionalDoubleParam("value", req) is double value)
							target.SetRaw(value);
					}

					return Results.Json(new { Parameters = MediaParameterData(target) });
				});

				MapMediaStreamingRoutes(app);
			}

		/// <summary>
		/// Buffers a form body asynchronously so that later QueryOrForm calls can read req.Form.
		/// Bodies that are not forms are left alone.
		/// </summary>
		private static async Task EnsureFormAsync(HttpRequest req)
		{
			if (req.HasFormContentType)
				await req.ReadFormAsync().ConfigureAwait(false);
		}

		//====================================================================
		// Helpers
		//====================================================================
		private static IResult OtherRemoteControlWithHigherPriority(string name, bool isSequence = false)
		{
			// Answers 423 directly as plain text rather than through APIException, so no
			// error.message header is added.
			string stageOr = isSequence ? "Sequence" : "Stage";
			string re = $"{stageOr} {name} is being controlled by an API with higher priority. Please disable API first.";
			return Results.Text(re, statusCode: 423);
		}

		/// <summary>
		/// Message is the status text in format "A" when there are errors or warnings. Otherwise it
		/// is activeMessage while active, and empty when inactive.
		/// </summary>
		private static object StatusData(string name, SubsystemStatus status, bool isActive, string activeMessage) => new
		{
			Name = name,
			HasErrors = status.HasErrors ? 1 : 0,
			HasWarnings = status.HasWarnings ? 1 : 0,
			Message = status.HasErrors || status.HasWarnings ? status.ToString("A") : (isActive ? activeMessage : ""),
			Value = isActive ? 1 : 0,
		};
		/// <summary>
		/// Media is reported 1-based, with 0 meaning no media.
		/// </summary>
		private static object LayerData(EffectLayer layer, int index) => new
		{
			Index = index,
			Name = layer.Name,
			Media = layer.Media != null ? layer.Media.Id + 1 : 0,
			BlendMode = layer.BlendMode.ToString(),
			Opacity = layer.Opacity,
			Enabled = layer.IsEnabled ? 1 : 0,
			Solo = layer.IsSolo ? 1 : 0,
			RegionX = layer.RegionX,
			RegionY = layer.RegionY,
			RegionW = layer.RegionW,
			RegionH = layer.RegionH,
		};
		/// <summary>
		/// Each entry's Index is the layer's position, matching the 0-based index of the
		/// layers/{index}/set route.
		/// </summary>
		private static object[] LayersData(Stage stage)
		{
			if (!stage.HasExtraLayers)
				return Array.Empty<object>();

			var layers = stage.ExtraLayers;
			var data = new object[layers.Count];
			for (int i = 0; i < layers.Count; i++)
				data[i] = LayerData(layers[i], i);
			return data;
		}
		/// <summary>
		/// Shared by the stage list, the single-stage route and the group's stage list.
		/// </summary>
		private static object StageData(Stage stage) => new
		{
			Name = stage.Name,
			Id = stage.ID,
			Width = stage.Width,
			Height = stage.Height,
			MergeMode = stage.MergeMode.ToString(),
			ExtraLayers = LayersData(stage),
		};
		/// <summary>
		/// Empty slots get a smaller shape without DurationString or ErrorWarningMessage, so
		/// clients have to handle both shapes.
		/// </summary>
		private static object MediaSlotData(MediaSlot slot)
		{
			var media = slot.Source;
			if (media == null)
				return new { Id = slot.Id + 1, Name = "", Type = "None", DurationSecs = 0, Width = 0, Height = 0, IsPlaying = 0, ThumbnailETag = "" };

			return new
			{
				Id = slot.Id + 1,
				Name = media.Name,
				Type = media.Type.ToString(),
				DurationSecs = media.DurationMs / 1000.0,
				DurationString = ViewConstants.formatTimeMinutesSecondsMs(media.DurationMs),
				Width = media.Dimensions.Width,
				Height = media.Dimensions.Height,
				IsPlaying = media.IsPlaying ? 1 : 0,
				ErrorWarningMessage = media.Status.HasErrors || media.Status.HasWarnings ? media.Status.ToString("S") : "",
				ThumbnailETag = MediaThumbnailETag(slot),
			};
		}

		/// <summary>
		/// ETag of a media slot's thumbnail: based on the custom thumbnail's modification time,
		/// otherwise on the media file path; '#' is appended while no thumbnail is available.
		/// </summary>
		private static string MediaThumbnailETag(MediaSlot slot)
		{
			// A slot with no custom thumbnail and no source gives "#". A loaded source with a
			// thumbnail gives the decimal hash of its FilePath. .NET string hashes are randomized
			// per process, so tags change when the program restarts.
			var eTag = "";
			string? customThumbnailPath = slot.CustomThumbnailPath;
			if (customThumbnailPath != null)
				try
				{
					if (File.Exists(customThumbnailPath))
					{
						var lastModificationTime = File.GetLastWriteTime(customThumbnailPath);
						// The modification time is formatted with the current culture's long date
						// and time before hashing.
						eTag = (lastModificationTime.ToLongDateString() + lastModificationTime.ToLongTimeString()).GetHashCode(StringComparison.Ordinal).ToString(CultureInfo.InvariantCulture);
					}
				}
				catch { }

			if (eTag == "")
				eTag = slot.Source?.FilePath.GetHashCode(StringComparison.Ordinal).ToString(CultureInfo.InvariantCulture) ?? "";

			if (slot.Source?.Thumbnail == null)
				eTag += "#"; //thumbnail isn't available, we want to automatically update it once the media is loaded

			return eTag;
		}

		/// <summary>The media's text parameter (when enabled) and its remotely controllable targets.</summary>
		private static IEnumerable<object> AllMediaParameterData(RemotelyControllable media)
		{
			// Yields the text parameter first when it is enabled, then each target. Evaluation is
			// lazy and happens as the JSON is written.
			if (media.Configuration?.Text.IsEnabled == true)
				yield return MediaParameterData(media.Configuration.Text);
			foreach (var target in media.Targets)
				yield return MediaParameterData(target);
		}
		private static object MediaParameterData(IBindableTarget target)
		{
			// Raw value from the normalised position (the minimum when the range is empty)
			double value = target.Max > target.Min ? target.Min + target.GetNormalized() * (target.Max - target.Min) : target.Min;
			return new
			{
				Name = target.DisplayName,
				Min = target.Min,
				Max = target.Max,
				Value = value,
				Type = ParameterTypeString(target.Kind),
				IsRemotelyControlled = target.IsRemotelyControlled ? 1 : 0,
				RemoteName = target.RemoteName,
			};
		}

		/// <summary>
		/// Any kind not listed is reported as continuous.
		/// </summary>
		private static string ParameterTypeString(BindableKind kind) => kind switch
		{
			BindableKind.Integer => "discrete",
			BindableKind.Toggle => "toggle",
			BindableKind.Choice => "choose",
			BindableKind.Trigger => "pushbutton",
			_ => "continuous",
		};

		private static object MediaParameterData(Configuration.GenericProperty<string> property) => new
		{
			Name = property.DisplayName,
			Value = property.Value,
			Type = "text",
		};

		/// <summary>
		/// Steps are numbered 1-based by their position in the list.
		/// </summary>
		private static object StagesSequenceData(StagesGroup group, StagesSequence sequence) => new
		{
			Id = sequence.Id + 1,
			Name = sequence.Name,
			Schedule = ScheduleData(sequence.ScheduleTrigger),
			NbSteps = sequence.Steps.Count,
			Steps = sequence.Steps.Select((step, index) => new { Id = index + 1, Name = step.Name }),
		};
		private static object ScheduleData(ScheduleTrigger trigger) => new
		{
			IsEnabled = trigger.IsEnabled ? 1 : 0,
			TimerEnablationDays = ScheduleTriggerViewModel.formatDays(trigger),
			TimerStartTime = ScheduleTriggerViewModel.formatStartTime(trigger),
		};
		/// <summary>
		/// SequenceId is 0 when no sequence is loaded, and StepId is CurStepId + 1.
		/// </summary>
		private static object StagesGroupPerformData(StagesGroupPerformer performer) => new
		{
			IsActive = performer.IsActive ? 1 : 0,
			Blackout = performer.Blackout ? 1 : 0,
			Strobing = performer.Strobing ? 1 : 0,
			Freeze = performer.Freeze ? 1 : 0,
			OverrideValueTransitionSecs = performer.OverrideValueTransitionTimeMs / 1000.0,
			R = performer.ColorFilter.R,
			G = performer.ColorFilter.G,
			B = performer.ColorFilter.B,
			IsBumpingOpacity = performer.IsBumpingOpacity ? 1 : 0,
			Opacity = performer.OpacityMultiplier,
			StrobingDurationSecs = performer.StrobeOnDurationMs / 1000.0,
			IsBumpingSpeed = performer.IsBumpingSpeed ? 1 : 0,
			Speed = performer.SpeedMultiplier,
			IsFollowingTempo = performer.IsFollowingTempo ? 1 : 0,
			TempoBpm = performer.TempoBpm,
			TapTempoDivider = performer.TapTempoDivider,
			AutoGo = performer.SequencePlayer.AutoGo ? 1 : 0,
			SequencePlayMode = performer.SequencePlayMode.ToString(),
			NbSequencingColumns = performer.NbSequenceColumns,
			SequenceId = performer.SequencePlayer.Sequence?.Id + 1 ?? 0,
			StepId = performer.SequencePlayer.CurStepId + 1,
			UiState = StagesGroupPerformState(performer)
		};
		/// <summary>
		/// Built on every performer write and go/back/tap, and it also forms the UiState of the
		/// full data.
		/// </summary>
		private static object StagesGroupPerformState(StagesGroupPerformer performer) => new
		{
			IsActive = performer.IsActive ? 1 : 0,
			IsPlaying = performer.SequencePlayer.IsPlaying ? 1 : 0,
			IsFollowingTempo = performer.IsFollowingTempo ? 1 : 0,
			TempoBpm = performer.TempoBpm,
			SequenceId = performer.SequencePlayer.Sequence?.Id + 1 ?? 0,
			SequenceName = performer.SequencePlayer.Sequence?.Name ?? "",
			StepId = performer.SequencePlayer.CurStepId + 1,
			StepName = performer.SequencePlayer.Sequence?.getStepName(performer.SequencePlayer.CurStepId) ?? "",
			NbSteps = performer.SequencePlayer.Sequence?.Steps.Count ?? 0,
			PlayTimeSecs = performer.SequencePlayer.PlayTimeMs / 1000.0,
			StepPlayTimeSecs = performer.SequencePlayer.StepPlayTimeMs / 1000.0,
			PlayTimeString = ViewConstants.formatTimeHoursMinutesSeconds(performer.SequencePlayer.PlayTimeMs),
			StepPlayTimeString = ViewConstants.formatTimeMinutesSecondsMs((int)performer.SequencePlayer.StepPlayTimeMs),
			Opacity = performer.LastComputedOpacity,
			Speed = performer.LastComputedSpeed,
			ColorR = performer.LastComputedColor.R,
			ColorG = performer.LastComputedColor.G,
			ColorB = performer.LastComputedColor.B,
		};

		// Case-insensitive name match, or exact ID match.
		private Stage FindStage(string name)
		{
			// Name is compared case-insensitively and ID exactly. The first match in Stages order
			// wins.
			var sm = Stages.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase) || s.ID == name);
			if (sm == null)
				throw new APIException(404, "Stage does not exist: " + name);
			return sm;
		}
		private StageViewModel? FindStageViewModelOrNull(string name)
		{
			// Returns null instead of throwing, so that the caller can raise 404 outside readOnUi.
			return m_view.StagesViewModel.Stages.FirstOrDefault(
				s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase) || s.Model.ID == name);
		}
		private StagesGroup FindStagesGroup(string name)
		{
			// Same matching rule as FindStage, over the sequence manager's groups.
			var group = Console.SequenceManager.Groups
				.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase) || g.ID == name);
			if (group == null)
				throw new APIException(404, "Stage group does not exist: " + name);
			return group;
		}
		private MediaSlot FindMediaSlot(int index)
		{
			// Converts the 1-based API index: index 1 gives slot 0, and 0 or anything above
			// NbSlots answers 404.
			int media = index - 1;
			if (media < 0 || media >= MediaManager.NbSlots)
				throw new APIException(status: 404, message: "Media does not exist: " + index.ToString());
			return MediaManager.getSlot(media);
		}

		private System.Collections.Generic.IReadOnlyList<Stage> FindStages(string stageNamePattern)
		{
			List<Stage> stages;
			// With '*' present, only names are matched, case-insensitively, so "Front*" matches
			// "front left". Without it, an exact name or ID is required.
			if (stageNamePattern.Contains('*', StringComparison.Ordinal))
			{
				// The wildcard pattern is matched against stage names only
				string regexString = WildCardToRegular(stageNamePattern);
				stages = Stages.Where(s => Regex.IsMatch(s.Name, regexString, RegexOptions.IgnoreCase)).ToList();
			}
			else
				stages = Stages.Where(s => string.Equals(s.Name, stageNamePattern, StringComparison.OrdinalIgnoreCase) || s.ID == stageNamePattern).ToList();

			// Answers 404 rather than an empty list, so callers always get at least one stage.
			if (stages.Count == 0)
				throw new APIException(status: 404, message: "No stages were found that matches this naming convention : " + stageNamePattern);

			return stages;
		}

		private static string WildCardToRegular(string value)
		{
			// Escapes everything, then turns each escaped star back into ".*", so "A*B" becomes
			// "^A.*B$".
			return "^" + Regex.Escape(value).Replace(@"\*", ".*", StringComparison.Ordinal) + "$";
		}

		/// <summary>
		/// Optional request parameter: missing → <c>null</c>; non-numeric → 400.
		/// </summary>
		internal static double? OptionalDoubleParam(string name, HttpRequest req)
		{
			string? value = QueryOrForm(name, req);
			return value is not null ? ToDouble(value) : null;
		}
		internal static double OptionalDoubleParam(string name, double min, double max, double defaultValue, HttpRequest req)
		{
			double? value = OptionalDoubleParam(name, req);
			// Clamp only values the client sent; otherwise the default
			return value is null ? defaultValue : (value < min ? min : (value > max ? max : (double)value));
		}
		internal static double MandatoryDoubleParam(string name, HttpRequest req)
		{
			string? value = QueryOrForm(name, req);
			if (value == null)
				throw new APIException(status: 400, message: "No value for in parameter " + name);
			return ToDouble(value);
		}

		/// <summary>Optional string request parameter (query string or form body).</summary>
		internal static string? OptionalStringParam(string name, HttpRequest req)
			=> QueryOrForm(name, req);

		internal static string MandatoryStringParam(string name, HttpRequest req)
		{
			return QueryOrForm(name, req) ?? throw new APIException(status: 400, message: "No value for in parameter " + name);
		}

		private static string? QueryOrForm(string name, HttpRequest req)
		{
			// The query string wins over the form. With repeated keys the last value is used, so
			// ?x=1&x=2 gives "2".
			if (req.Query.TryGetValue(name, out var query) && query.Count > 0)
				return query[query.Count - 1];
			// The form is only consulted for form content types and expects EnsureFormAsync to
			// have buffered it.
			if (req.HasFormContentType && req.Form.TryGetValue(name, out var form) && form.Count > 0)
				return form[form.Count - 1];
			return null;
		}

		private static double ToDouble(string value)
		{
			// Parsed with the invariant culture, so '.' is the decimal point whatever the system
			// culture. Any parse failure answers 400.
			try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); }
			catch (Exception) { throw new APIException(status: 400, message: "Value is not numeric: " + value); }
		}

		//====================================================================
		// TLS (optional https listener)
		//====================================================================

		/// <summary>
		/// Scheme Kestrel listens with ("https" or "http").
		/// </summary>
		private
			string? m_scheme;
		/// <summary>
		/// A description of where the TLS certificate came from, set by Build and logged by
		/// StartAsync. Null means the self-signed certificate.
		/// </summary>
		private
			string? m_certSource;
		/// <summary>
		/// Protects the exported PFX, both in the file on disk and in the in-memory re-import of a
		/// new certificate.
		/// </summary>
		private
			const string SelfSignedCertPassword = "elm-localhost";

		/// <summary>
		/// Resolves the https certificate: explicit thumbprint (certificate store),
		/// explicit file (PEM or PKCS#12, optionally password-protected), or an automatically
		/// provisioned self-signed localhost certificate that is kept per machine across restarts.
		/// </summary>
		private
			System.Security.Cryptography.X509Certificates.X509Certificate2 ResolveHttpsCertificate(out
								string source)
							{
								// A thumbprint is tried first. If neither store has it, a warning
								// is logged and CertPath is tried next, then the self-signed
								// certificate. Errors loading a CertPath file are not caught, so
								// Build fails.
								if (!string.IsNullOrWhiteSpace(CertThumbprint))
								{
									var bythumbprint = FindCertByThumbprint(CertThumbprint);
									if (bythumbprint != null)
									{
										source = $"certificate with thumbprint {CertThumbprint}";
										return bythumbprint;
									}
									Log.Warn($"Http: no certificate with thumbprint {CertThumbprint} was found in the Windows certificate store, falling back");
								}

								if (!string.IsNullOrWhiteSpace(CertPath))
								{
									source = $"certificate file {CertPath}";
									// Chosen by extension only: .pem files use the PEM loaders,
									// and any other file is loaded as PKCS#12.
									if (CertPath.EndsWith(".pem", StringComparison.OrdinalIgnoreCase))
									{
										if (!string.IsNullOrEmpty(CertPassword))
											return System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromEncryptedPemFile(CertPath, CertPassword.AsSpan());
										return System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPemFile(CertPath);
									}
									// MachineKeySet with PersistKeySet keeps the private key in
									// the machine key store. An empty password is passed as null.
									return System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(CertPath,
										string.IsNullOrEmpty(CertPassword) ? null : CertPassword,
										System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet
										| System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.PersistKeySet);
								}

								source = "auto-generated self-signed localhost certificate (per machine, reused across restarts from the ELM config folder)";
								return GetOrCreateSelfSignedLocalhostCert();
							}

		private static System.Security.Cryptography.X509Certificates.X509Certificate2? FindCertByThumbprint(string thumbprint)
		{
			// Spaces and dashes are removed and letters upper-cased, so "ab cd-ef" is searched as
			// "ABCDEF". The CurrentUser store is searched before LocalMachine.
			string normalized = thumbprint.Replace(" ", "", StringComparison.Ordinal).Replace("-", "", StringComparison.Ordinal).ToUpperInvariant();
			foreach (var location in new[] { System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine })
			{
				try
				{
					using var store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, location);
					store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
					// validOnly is false, so a match is returned without checking its chain or
					// validity dates.
					var results = store.Certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, normalized, false);
					if (results.Count > 0)
						return results[0];
				}
				catch (Exception e)
				{
					// A store that cannot be opened only logs, and the search goes on to the next
					// location.
					Log.Warn($"Http: could not read Windows certificate store {location}: {e.Message}");
				}
			}
			return null;
		}

		/// <summary>Per-machine location of the auto-generated self-signed certificate.</summary>
		internal static string SelfSignedCertPath
			=> Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Telnofen-Logic", "web-https.pfx");

		private static System.Security.Cryptography.X509Certificates.X509Certificate2 GetOrCreateSelfSignedLocalhostCert()
		{
			// Reuses the stored PFX if it loads, holds a private key and stays valid for more than
			// one more day. Otherwise a new certificate is created and written.
			string path = SelfSignedCertPath;
			try
			{
				if (File.Exists(path))
				{
					var existing = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(path,
						SelfSignedCertPassword,
						System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.PersistKeySet
						| System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);
					if (existing.NotAfter > DateTime.Now.AddDays(1) && existing.HasPrivateKey)
						return existing;
				}
			}
			catch (Exception e)
			{
				Log.Warn($"Http: could not reuse existing self-signed certificate {path}, generating a new one: {e.Message}");
			}

			var created = CreateSelfSignedLocalhostCert();
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path)!);
				byte[] pfx = created.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, SelfSignedCertPassword);
				File.WriteAllBytes(path, pfx);
			}
			catch (Exception e)
			{
				// Only logs, and the certificate in memory is still returned for this run.
				Log.Warn($"Http: could not persist self-signed certificate to {path} (it will be regenerated on next start): {e.Message}");
			}
			return created;
		}

		private static System.Security.Cryptography.X509Certificates.X509Certificate2 CreateSelfSignedLocalhostCert()
		{
			using var rsa = System.Security.Cryptography.RSA.Create(2048);
			var request = new System.Security.Cryptography.X509Certificates.CertificateRequest(
				"CN=ELM-Localhost", rsa, HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
			request.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension(
				new System.Security.Cryptography.OidCollection { new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1") }, critical: true)); // serverAuth (SslStream requires it)
			request.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509KeyUsageExtension(
				System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.DigitalSignature | System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.KeyEncipherment, false));
			request.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension(false, false, 0, false));
			var sans = new System.Security.Cryptography.X509Certificates.SubjectAlternativeNameBuilder();
			sans.AddDnsName("localhost");
			sans.AddIpAddress(IPAddress.Loopback);
			sans.AddIpAddress(IPAddress.IPv6Loopback);
			request.CertificateExtensions.Add(sans.Build());

			// Valid from one day in the past until five years ahead.
			using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
			// Re-import through PFX so the certificate carries a persisted private key usable by Kestrel.
			return System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, SelfSignedCertPassword), SelfSignedCertPassword,
				System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.PersistKeySet
				| System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);
		}

		/// <summary>
		/// Ends each JPEG part after its bytes.
		/// </summary>
		private static readonly byte[] s_crlf = Encoding.ASCII.GetBytes("\r\n");

		/// <summary>
		/// Writes an MJPEG (multipart/x-mixed-replace) stream until the request aborts,
		/// sending a JPEG part whenever the grabber has a new frame.
		/// </summary>
		private static async Task WriteMjpegAsync(HttpContext ctx, HttpInputManager.BitmapGrabber grabber, int fps)
		{
			// Each part is CRLF, boundary line, Content-Type, a Content-Length of the JPEG byte
			// count, a blank line, the JPEG bytes, then CRLF.
			ctx.Response.ContentType = "multipart/x-mixed-replace; boundary=" + MjpegBoundary;
			byte[] header = Encoding.ASCII.GetBytes(
				"\r\n--" + MjpegBoundary + "\r\nContent-Type: image/jpeg\r\nContent-Length: ");
			Stream body = ctx.Response.Body;
			CancellationToken ct = ctx.RequestAborted;
			// The poll period comes from fps with a 25 ms floor, so fps 15 gives 66 ms, fps 40
			// gives 25 ms and fps 0 gives 1000 ms.
			int periodMs = Math.Max(25, 1000 / Math.Max(1, fps));

			// Starts at 0, so the first frame goes out once the grabber's counter has moved from
			// 0. A grabber still at 0 sends nothing.
			long lastUpdateCounter = 0;
			try
			{
				using var ms = new MemoryStream();
				while (!ct.IsCancellationRequested)
				{
					if (lastUpdateCounter != grabber.UpdateCounter)
					{
						lastUpdateCounter = grabber.UpdateCounter;
						// One MemoryStream is reused for every frame, and SetLength(0) drops the
						// previous JPEG.
						ms.SetLength(0);
						grabber.Bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
						await body.WriteAsync(header, ct).ConfigureAwait(false);
						// The length line is written in ASCII right after the fixed header bytes.
						await body.WriteAsync(Encoding.ASCII.GetBytes(ms.Length + "\r\n\r\n"), ct).ConfigureAwait(false);
						ms.Position = 0;
						await ms.CopyToAsync(body, ct).ConfigureAwait(false);
						await body.WriteAsync(s_crlf, ct).ConfigureAwait(false);
						await body.FlushAsync(ct).ConfigureAwait(false);

						// A one-shot grabber ends the stream after its first frame.
						if (grabber.OneShot)
							break;
					}
					// With the abort token, Delay throws OperationCanceledException when the
					// client disconnects. The catch below then ends the stream quietly.
					await Task.Delay(periodMs, ct).ConfigureAwait(false);
				}
			}
			catch (OperationCanceledException) { }
			catch (Exception e) { Log.Warn("Http/MJPEG: " + e.Message); }
			finally
			{
				// Runs whether the stream ended by abort, by one-shot or by error. Disposal errors
				// are swallowed.
				try { grabber.Dispose(); } catch { }
			}
		}
	}
}
