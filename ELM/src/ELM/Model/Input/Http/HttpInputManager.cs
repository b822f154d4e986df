/*
 * Runs an HTTP server (AspNetHttpServer) and supplies grabbers that turn media outputs and stage
 * LED previews into bitmaps. start builds the server from the current port, auth and
 * static-content settings and records any failure in Status. stop and restart tear the server down
 * under the same lock. evaluate is called with the current stages: it publishes them through the
 * static Stages property, turns the static NbPacketsReceived counter into a receive timer, and can
 * release remote control once input goes quiet. The constructor overwrites the static MainView,
 * Console, MediaManager and HTTP properties, so these refer to the latest instance unless set
 * elsewhere.
 */
using ELM.Model.Media;
using ELM.Model.Threading;
using ELM.View;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Drawing = System.Drawing;
using Graphics = System.Drawing.Graphics;

namespace ELM.Model.Input.Http
{
	public class HttpInputManager
	{
		#region constructor

		public const int DEFAULT_PORT = 80;

		/// <summary>
		/// The port argument replaces the default assigned above. The server is not started here,
		/// so start must run before any request is served.
		/// </summary>
		public HttpInputManager(IMainView view, MediaManager mediaManager, int port = DEFAULT_PORT)
		{
			Prefix = "/" + "http" + "/";
			m_port = DEFAULT_PORT;
			m_basicAuthUserName = "engineer";
			m_basicAuthPassword = "tempest";
			m_lockObject = new object();
			m_status = new SubsystemStatus();
			m_lastReceiveTime = new Stopwatch();

			MainView = view;
			Console = view.Console;
			MediaManager = mediaManager;
			m_port = port;
			HTTP = this;
		}

		#endregion

		#region properties


		public string Prefix { get; }

		private int m_port;
		/// <summary>
		/// Assigning a different port stops and starts the server, even if it was not running
		/// before. Assigning the current value does nothing.
		/// </summary>
		public int Port
		{
			get => m_port;
			set
			{
				if (m_port == value)
					return;

				m_port = value;
				restart();
			}
		}

		/// <summary>
		/// start creates this directory when it is missing and hands the path to the server.
		/// </summary>
		public string StaticContentPath => Path.Combine(SystemInfo.getDataDirectory(), PublicStaticContentDir);
		public string PublicStaticContentDir => "content";

		private bool m_isBasicAuthEnabled;
		/// <summary>
		/// The auth settings also reach the running server, which reads them on every request: the
		/// project's settings are applied after the server has started.
		/// </summary>
		public bool IsBasicAuthEnabled
		{
			get => m_isBasicAuthEnabled;
			set
			{
				m_isBasicAuthEnabled = value;
				if (m_aspNetServer != null)
					m_aspNetServer.IsBasicAuthEnabled = value;
			}
		}

		private string m_basicAuthUserName;
		public string BasicAuthUserName
		{
			get => m_basicAuthUserName;
			set
			{
				m_basicAuthUserName = value;
				if (m_aspNetServer != null)
					m_aspNetServer.BasicAuthUserName = value;
			}
		}

		private string m_basicAuthPassword;
		public string BasicAuthPassword
		{
			get => m_basicAuthPassword;
			set
			{
				m_basicAuthPassword = value;
				if (m_aspNetServer != null)
					m_aspNetServer.BasicAuthPassword = value;
			}
		}

		/// <summary>
		/// Read by evaluate: when true, control held at priority 5 is dropped after more than 10 s
		/// without packets.
		/// </summary>
		public bool ReleaseRemoteControlAfterInactivity { get; set; }

		public static IMainView MainView { get; set; }
		public static Console Console { get; set; }
		public static MediaManager MediaManager { get; set; }
		/// <summary>
		/// Counts packets since the last evaluate. evaluate restarts the receive timer if the count
		/// is positive, then sets it back to zero.
		/// </summary>
		public static long NbPacketsReceived { get; set; }
		public static HttpInputManager HTTP { get; set; }
		public static IReadOnlyList<Stage> Stages { get; set; } = new List<Stage>();

		/// <summary>
		/// Guards m_aspNetServer and the receive timer across start, stop and evaluate.
		/// </summary>
		private object m_lockObject;
		private SubsystemStatus m_status;
		/// <summary>
		/// Measures time since the last evaluate that saw packets. Reset after an inactivity
		/// release stops it, so isReceiving stays false until packets arrive again.
		/// </summary>
		private Stopwatch m_lastReceiveTime;
		private AspNetHttpServer m_aspNetServer;

		public SubsystemStatus Status => m_status;

		#endregion

		#region state

		public void start()
		{
			lock (m_lockObject)
			{
				try
				{
					// Monitor locks are reentrant, so calling stop inside this lock does not
					// deadlock. It disposes any previous server before a new one takes the port.
					stop();

					// Ensure static content is existing
					if (!Directory.Exists(StaticContentPath))
						Directory.CreateDirectory(StaticContentPath);

					// The server reads UI state through this static delegate, which routes each
					// read through UiDispatch.ReadOnUI.
					AspNetHttpServer.UiRead = (Func<object> read) => UiDispatch.ReadOnUI(read);
					// Settings are copied here. Later auth changes reach the server through the
					// property setters, while a port change needs a restart. HTTPS is on only when
					// the SSL environment variable is exactly "On".
					m_aspNetServer =
						new AspNetHttpServer(MainView, MediaManager, Port)
						{
							IsEnabled = true,
							IsBasicAuthEnabled = IsBasicAuthEnabled,
							BasicAuthUserName = BasicAuthUserName,
							BasicAuthPassword = BasicAuthPassword,
							StaticContentPath = StaticContentPath,
							IsHttpsEnabled = Environment.GetEnvironmentVariable("SSL") == "On"
						};
					// Blocks until startup finishes, so that a startup failure is caught below
					// rather than left inside a task.
					m_aspNetServer.StartAsync(default).GetAwaiter().GetResult();

					m_lastReceiveTime.Restart();
					Status.clearError();
				}
				catch (Exception e)
				{
					// On failure, the half-started server is stopped, ignoring a second error, and
					// cleared so that evaluate treats the subsystem as stopped.
					Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Main, "Error in HTTP start", e);
					try
					{
						m_aspNetServer?.StopAsync(default).GetAwaiter().GetResult();
					} catch { }
					m_aspNetServer = null;
				}
			}
		}

		public void stop()
		{
			// Called both by MainView and HTTPInput before start so keep thread safe

			lock (m_lockObject)
			{
				if (m_aspNetServer != null)
				{
					try
					{
						// Errors while stopping are swallowed, so the reference is always cleared
						// and Status reset.
						m_aspNetServer.StopAsync(default).GetAwaiter().GetResult();
					}
					catch { }

					m_aspNetServer = null;
				}

				Status.clear();
			}
		}

		/// <summary>
		/// stop and start each take the lock separately, so another thread can run between them.
		/// start also calls stop itself.
		/// </summary>
		public void restart()
		{
			stop();
			start();
		}

		/// <summary>
		/// isReceiving is false when no server exists, and otherwise true while packets were
		/// counted within the last 3000 ms. Example: if packets arrive once and then stop,
		/// isReceiving turns false after 3 s, and after 10 s the release below runs.
		/// </summary>
		public void evaluate(IReadOnlyList<Stage> stages, out bool isReceiving)
		{
			isReceiving = false;
			lock (m_lockObject)
			{
				if (m_aspNetServer == null)
					return;

				if (NbPacketsReceived > 0)
					m_lastReceiveTime.Restart();

				try
				{
					// Published for the server to read. An exception here is recorded in Status
					// instead of propagating.
					Stages = stages;
					Status.clearErrorOnce(60);
				}
				catch (Exception e)
				{
					Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Main, "Error in HTTP evaluate", e);
				}

				NbPacketsReceived = 0;
			}

			isReceiving = m_lastReceiveTime.IsRunning && m_lastReceiveTime.ElapsedMilliseconds < 3000;

			// Release remote control after inactivity
			if (m_lastReceiveTime.ElapsedMilliseconds > 10000 && ReleaseRemoteControlAfterInactivity)
			{
				// Only control at priority 5 is released, so control held at other priorities
				// stays. Released group performers are also deactivated.
				foreach (var stage in stages)
				{
					if (stage.IsRemotelyControlled && stage.RemotelyControlledPriority == 5)
						stage.setIsRemotelyControlled(false, 5);
				}
				foreach (var group in Console.SequenceManager.Groups)
				{
					if (group.Performer.IsRemotelyControlled && group.Performer.RemotelyControlledPriority == 5)
					{
						group.Performer.setIsRemotelyControlled(false, 5);
						group.Performer.IsActive = false;
					}
				}
				// Reset stops and zeroes the timer, so this block runs only once per idle period.
				m_lastReceiveTime.Reset();
			}
		}

		#endregion

		#region loop

		/// <summary>
		/// UpdateCounter increases when new content arrives, so a reader can compare it with the
		/// last value it saw. Of the implementations here, OneShot is true only for still-image
		/// sources.
		/// </summary>
		public interface BitmapGrabber : IDisposable
		{
			Drawing.Bitmap Bitmap { get; }
			long UpdateCounter { get; }
			bool OneShot { get; }
		}

		internal class MediaOutputGrabber : BitmapGrabber
		{
			/// <summary>
			/// Sizes are clamped to at least 1. The black target is drawn with SourceCopy, so
			/// drawing replaces pixels instead of blending. An image source is copied at once
			/// rather than waiting for DataChange. UpdateCounter starts at 1, so the initial state
			/// already counts as content.
			/// </summary>
			public MediaOutputGrabber(MediaSource source, int width, int height)
			{
				Source = source;
				Width = width = Math.Max(1, width);
				Height = height = Math.Max(1, height);
				m_bitmap = new Drawing.Bitmap(width, height, Drawing.Imaging.PixelFormat.Format24bppRgb);
				m_g = Graphics.FromImage(m_bitmap);
				m_g.CompositingMode = global::System.Drawing.Drawing2D.CompositingMode.SourceCopy;
				m_g.PixelOffsetMode = global::System.Drawing.Drawing2D.PixelOffsetMode.Half;

				source.Output.WantCpuBytes();
				source.Output.DataChange += Output_DataChange;

				m_g.Clear(Drawing.Color.Black);
				if (source.Type == MediaSourceType.image)
					Output_DataChange(source.Output);

				UpdateCounter = 1;
			}

			~MediaOutputGrabber()
			{
				m_sourceBitmap?.Dispose();
			}

			public MediaSource Source { get; private set; }

			UnmanagedBitmap m_sourceBitmap;
			public int Width { get; private set; }
			public int Height { get; private set; }
			public long UpdateCounter { get; private set; }
			public bool OneShot => Source.Type == MediaSourceType.image;

			bool m_isSourceYInverted;

			/// <summary>
			/// Copies each new source frame into an unmanaged 24-bit BGR buffer, reallocating it
			/// only when the source size changes, and remembers whether rows are bottom-up. A
			/// failed copy is swallowed and leaves UpdateCounter unchanged.
			/// </summary>
			void Output_DataChange(BitmapData data)
			{
				data.WantCpuBytes();
				if (data.Bitmap == null)
					return;
				try
				{
					if (m_sourceBitmap == null || m_sourceBitmap.Width != data.Bitmap.Width || m_sourceBitmap.Height != data.Bitmap.Height)
						m_sourceBitmap = new UnmanagedBitmap(data.Bitmap.Width, data.Bitmap.Height, Drawing.Imaging.PixelFormat.Format24bppRgb);

					m_isSourceYInverted = data.IsYInverted;
					BitmapHelpers.copyPixelsToBgr24(data.Bitmap, m_sourceBitmap.Buffer);
					UpdateCounter++;
				}
				catch { }
			}

			public void Dispose()
			{
				Source.Output.DataChange -= Output_DataChange;

				m_g?.Dispose();
				m_bitmap?.Dispose();
			}

			Drawing.Bitmap m_bitmap;
			Graphics m_g;

			/// <summary>
			/// Each read redraws the latest source frame, centred, into the output. Example: a
			/// 640x480 output with a fitted size of 640x360 draws at y = (480-360)&gt;&gt;1 = 60,
			/// and the bands outside keep earlier pixels, black at first. A source 1 pixel wide or
			/// high is stretched over the whole output.
			/// </summary>
			public Drawing.Bitmap Bitmap
			{
				get
				{
					var b = m_sourceBitmap?.Bitmap;
					if (b != null)
					{
						double w, h;
						if (b.Width == 1 || b.Height == 1)
						{
							w = m_bitmap.Width;
							h = m_bitmap.Height;
						}
						else
						{
							ViewConstants.computeSizeToFitIn((double)b.Width / (double)b.Height, m_bitmap.Width, m_bitmap.Height, out w, out h);
							w = Math.Round(w);
							h = Math.Round(h);
						}

						m_g.ResetTransform();
						// Translating by the height and then scaling Y by -1 maps row y to height
						// - y, which turns bottom-up sources upright.
						if (m_isSourceYInverted)
						{
							m_g.TranslateTransform(0, m_bitmap.Height);
							m_g.ScaleTransform(1, -1);
						}
						m_g.DrawImage(b, new System.Drawing.Rectangle(((int)(m_bitmap.Width - w) >> 1), ((int)(m_bitmap.Height - h) >> 1), (int)w, (int)h));
					}
					return m_bitmap;
				}
			}
		}

		/// <summary>
		/// Renders a stage's mapped LEDs as a preview. Each merged frame is drawn into BackBuffer
		/// and swapped with Buffer under m_bufferLock. The Bitmap getter copies Buffer into the
		/// unmanaged memory that m_bitmap wraps.
		/// </summary>
		internal class StageMonitorGrabber : BitmapGrabber
		{
			const int PREVIEW_BLACK_BORDER_SIZE = 1;

			/// <summary>
			/// The preview keeps the stage's aspect ratio inside width x height. The bitmap is
			/// built over HGlobal memory allocated here, so that memory must outlive it.
			/// </summary>
			public StageMonitorGrabber(Stage stage, Console console, StageMerger a, int width, int height)
			{
				ViewConstants.computeSizeToFitIn((double)stage.Width / (double)stage.Height, width, height, out double w, out double h);

				Width = width = Math.Max(1, (int)w);
				Height = height = Math.Max(1, (int)h);
				m_stage = stage;
				m_stageMerger = a;
				m_console = console;
				m_stride = ELM.Model.Media.BitmapHelpers.Stride(width, Drawing.Imaging.PixelFormat.Format24bppRgb);

				var bytes = height * m_stride;
				BufferPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes);
				m_bitmap = new Drawing.Bitmap(width, height, m_stride, Drawing.Imaging.PixelFormat.Format24bppRgb, BufferPtr);

				Buffer = new byte[height * m_stride];
				BackBuffer = new byte[height * m_stride];

				m_stageMerger.MergedFrameReady += M_stageMerger_ValuesReadyForMonitor;
			}

			/// <summary>
			/// A stage with no mapped strips clears the front buffer directly. Otherwise the back
			/// buffer is swapped in only when updateBitmap reports it drew something.
			/// </summary>
			private void M_stageMerger_ValuesReadyForMonitor(MergedFrame frame)
			{
				if (m_stage.MappedStrips.Count == 0)
				{
					lock (m_bufferLock)
						Array.Clear(Buffer, 0, Buffer.Length);
					UpdateCounter++;
					return;
				}
				var stride = m_stride;

				if (updateBitmap(m_stage, frame, BackBuffer, stride))
				{
					lock (m_bufferLock)
					{
						var tmp = Buffer;
						Buffer = BackBuffer;
						BackBuffer = tmp;
					}
					UpdateCounter++;
				}
			}

			/// <summary>
			/// Returns false when nothing was drawn, or when an active stage has a strip missing
			/// from the merged frame, so the previous frame stays visible. An inactive stage simply
			/// skips such strips.
			/// </summary>
			private bool updateBitmap(Stage stage, MergedFrame frame, byte[] data, int stride)
			{
				var needsEval = false;
				System.Array.Clear(data, 0, data.Length);
				// The scales leave room for a 1-pixel border on each side. Example: Width 102 and
				// stage.Width 50 give scaleX 2, so point X 10 lands at (int)(10.5*2) = 21.
				var scaleX = (double)(Width - 2 * PREVIEW_BLACK_BORDER_SIZE) / stage.Width;
				var scaleY = (double)(Height - 2 * PREVIEW_BLACK_BORDER_SIZE) / stage.Height;
				var console = m_console;
				Constants.RGB rgb = new Constants.RGB();

				foreach (var strip in stage.MappedStrips)
				{

					var points = strip.Points;
					var pixels = (ReadOnlySpan<Constants.RGB>)strip.Pixels;
					var red = strip.redMult;
					var green = strip.greenMult;
					var blue = strip.blueMult;

					if (m_showMerge)
					{
						if (!frame.tryGetMergedStrip(strip, out var mergedStrip))
						{
							if (stage.IsActive)
							{
								needsEval = false;
								break;
							}
							continue;
						}

						pixels = mergedStrip.Pixels;
						red = mergedStrip.redMult;
						green = mergedStrip.greenMult;
						blue = mergedStrip.blueMult;
					}

					needsEval |= true;
					console.LEDPreviewColorCompsFor(strip, out var blackCorrect, out var whiteCorrect, out var gammaCorrect);

					for (int j = 0; j < points.Length && j < pixels.Length; j++)
					{
						var point = points[j];
						var pixel = pixels[j];

						if (points[j].X == 65535)
							continue;

						var y = (int)((point.Y + 0.5) * scaleY);
						var x = (int)((point.X + 0.5) * scaleX);

						// Each channel is normalised to 0..1 and multiplied by its strip or merged
						// multiplier. It then passes through the preview components from
						// LEDPreviewColorCompsFor before being written.
						rgb.setAdd(
							blackCorrect.multRet(pixel.R / 255f * red),
							whiteCorrect.multRet(pixel.G / 255f * green),
							gammaCorrect.multRet(pixel.B / 255f * blue));

						var b = rgb.B;
						var g = rgb.G;
						var r = rgb.R;
						// Each LED is drawn as a five-pixel plus, and the border absorbs the ±1
						// offsets at the edges.
						setPixelBGR(data, x, y - 1, stride, b, g, r);
						setPixelBGR(data, x - 1, y, stride, b, g, r);
						setPixelBGR(data, x, y, stride, b, g, r);
						setPixelBGR(data, x + 1, y, stride, b, g, r);
						setPixelBGR(data, x, y + 1, stride, b, g, r);
					}
				}
				return needsEval;
			}

			/// <summary>
			/// The border offset shifts coordinates by one pixel, so x = -1, y = 0 writes index
			/// stride, the first byte of row 1. Taking the per-channel maximum keeps the brighter
			/// colour where LEDs overlap.
			/// </summary>
			private void setPixelBGR(byte[] data, int x, int y, int stride, byte bb, byte gg, byte rr)
			{
				var i = (y + PREVIEW_BLACK_BORDER_SIZE) * stride + ((x + PREVIEW_BLACK_BORDER_SIZE) * 3);
				data[i] = Math.Max(data[i], bb);
				data[i + 1] = Math.Max(data[i + 1], gg);
				data[i + 2] = Math.Max(data[i + 2], rr);
			}

			/// <summary>
			/// The bitmap is disposed before the memory it wraps is freed. The pointer is zeroed so
			/// that a second call frees nothing.
			/// </summary>
			public void Dispose()
			{
				this.m_stageMerger.MergedFrameReady -= M_stageMerger_ValuesReadyForMonitor;
				m_bitmap?.Dispose();
				if (BufferPtr != IntPtr.Zero)
					System.Runtime.InteropServices.Marshal.FreeHGlobal(BufferPtr);
				BufferPtr = IntPtr.Zero;
			}

			public long UpdateCounter { get; private set; }

			Drawing.Bitmap m_bitmap;
			IntPtr BufferPtr { get; set; } = IntPtr.Zero;

			/// <summary>
			/// The whole front buffer is copied under the lock, so a swap cannot happen mid-copy.
			/// </summary>
			public Drawing.Bitmap Bitmap
			{
				get
				{
					lock (m_bufferLock)
						System.Runtime.InteropServices.Marshal.Copy(Buffer, 0, BufferPtr, Buffer.Length);

					return m_bitmap;
				}
			}

			readonly object m_bufferLock = new object();
			Stage m_stage;
			StageMerger m_stageMerger;
			Console m_console;
			byte[] BackBuffer { get; set; }
			int m_stride;

			bool m_showMerge = true;
			public int Width { get; }
			public int Height { get; }
			public bool OneShot => false;
			public byte[] Buffer { get; private set; }
		}
		#endregion    
	}
}
