/*
 * Composites several media slots into one 24-bit RGB output, frame by frame. The path string
 * carries an XML layer list, which the constructor parses. buildOutput then sizes the output,
 * acquires a same-size output from each layer's slot and subscribes to its frames. Each incoming
 * frame is scaled into a per-layer bitmap under that layer's lock. When play renders, it clears to
 * black, blends every layer that has a frame in list order into a byte copy of the output, writes
 * the bytes back and fires the data change. Dispose unhooks every layer and releases its slot
 * output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Xml;
using ELM.View;
using WPF = System.Windows.Media;

namespace ELM.Model.Media
{
	/// <summary>
	/// A media source which composites other slots together, frame by frame.
	/// 
	/// It holds a flat, ordered list of references to existing slots, bottom first,
	/// each with a blend mode, opacity and a relative rectangle. Each layer reads its
	/// target slot's output, keeps a scaled CPU copy of the latest frame and blends it
	/// into this source's own output whenever it plays.
	/// </summary>
	public sealed class CompositeMediaSource : MediaSource, IDisposable
	{
		/// <summary>
		/// parse strips exactly this many leading characters and pathForLayers prepends it, so a
		/// composite path is this prefix followed directly by the XML.
		/// </summary>
		public const string COMPOSITE_PREFIX = "@composite";

		/// <summary>
		/// Resolves slot ids to slots in buildOutput; when null, no layer gets a slot and play
		/// skips every layer.
		/// </summary>
		private readonly MediaManager m_manager;

		private readonly string m_originalPath;

		/// <summary>
		/// Kept in XML order, bottom first; play blends in this order, so later entries land on top
		/// of earlier ones.
		/// </summary>
		private readonly List<Layer> m_layers = new List<Layer>();

		private readonly Anim.Configuration m_configuration = new Anim.Configuration();

		public string OriginStageId { get; private set; } = "";

		private bool m_isPlaying;

		/// <summary>
		/// m_width and m_height are the size of m_bitmap; layer frames are scaled to this size, and
		/// blendLayerInto relies on both buffers sharing it.
		/// </summary>
		private int m_width;

		private int m_height;

		private Bitmap m_bitmap;

		/// <summary>
		/// Wraps m_bitmap and is what consumers subscribe to; buildOutput replaces it whenever the
		/// size changes.
		/// </summary>
		private BitmapData m_output;

		/// <summary>
		/// Set once, by the first play that actually blended a layer.
		/// </summary>
		private WPF::Imaging.BitmapSource m_thumbnail;

		private FrameRateLimiter m_frameLimiter;

		private readonly SubsystemStatus m_status = new SubsystemStatus();

		/// <summary>
		/// Exceptions from parsing or building the first buffer are recorded in Status instead of
		/// thrown, so a failed instance may hold partial layers, a null RemotelyControllable and a
		/// null m_bitmap.
		/// </summary>
		public CompositeMediaSource(string path, MediaManager manager)
		{
			m_manager = manager;
			m_originalPath = path;

			try
			{
				parse(path);

				RemotelyControllable = new RemotelyControllable(m_configuration);

				// A 1x1 placeholder, so Output is usable before the first acquireOutput; it also
				// acquires 1x1 outputs from each slot.
				buildOutput(1, 1);
			}
			catch (Exception ex)
			{
				m_status.Error = new SubsystemStatus.Event(
					SubsystemStatus.EventClass.composition,
					Localizer.T("composite_load_failed", "Stage composition could not be loaded."),
					ex);
			}
		}

		/// <summary>
		/// Resolved layer descriptions, bottom first.
		/// </summary>
		public IReadOnlyList<LayerInfo> Layers
		{
			get
			{
				// A fresh snapshot on each call; it does not follow later layer changes.
				var result = new List<LayerInfo>(m_layers.Count);

				foreach (var layer in m_layers)
				{
					result.Add(new LayerInfo(
						layer.SlotId,
						layer.Blend,
						layer.Opacity,
						layer.RX,
						layer.RY,
						layer.RW,
						layer.RH,
						layer.IsBase));
				}

				return result;
			}
		}

		/// <summary>
		/// Build a composite path from ready layer entries (bottom first).
		/// </summary>
		public static string pathForLayers(int baseSlotId, IEnumerable<(int SlotId, StageMerger.EMergeMode Blend, double Opacity, double RX, double RY, double RW, double RH)> effectLayers, string originStageId = "")
		{
			var xmlDocument = new XmlDocument();

			var root = XmlHelpers.createChild(xmlDocument, "composite");
			XmlHelpers.setAttribute(root, "originStageId", originStageId ?? "");

			if (baseSlotId >= 0)
				writeLayer(root, baseSlotId, StageMerger.EMergeMode.overwrite, 1.0, 0.0, 0.0, 1.0, 1.0, true);

			foreach (var layer in effectLayers)
				writeLayer(root, layer.SlotId, layer.Blend, layer.Opacity, layer.RX, layer.RY, layer.RW, layer.RH, false);

			return COMPOSITE_PREFIX + root.OuterXml;
		}

		private static void writeLayer(
			XmlNode root,
			int slot,
			StageMerger.EMergeMode blend,
			double opacity,
			double rx,
			double ry,
			double rw,
			double rh,
			bool isBase)
		{
			var node = XmlHelpers.createChild(root, "layer");

			// The base attribute is written only when true; parse defaults it to false.
			if (isBase)
				XmlHelpers.setAttribute(node, "base", true);

			XmlHelpers.setAttribute(node, "slotId", slot);
			XmlHelpers.setAttribute(node, "blend", blend.ToString());
			XmlHelpers.setAttribute(node, "opacity", opacity);
			XmlHelpers.setAttribute(node, "rx", rx);
			XmlHelpers.setAttribute(node, "ry", ry);
			XmlHelpers.setAttribute(node, "rw", rw);
			XmlHelpers.setAttribute(node, "rh", rh);
		}

		private void parse(string path)
		{
			// Assumes the path begins with COMPOSITE_PREFIX; the prefix itself is not checked.
			var dataXml = path.Substring(COMPOSITE_PREFIX.Length);

			var xmlDocument = new XmlDocument
			{
				InnerXml = dataXml
			};

			var root = XmlHelpers.getMandatoryChild(xmlDocument, "composite");

			OriginStageId = XmlHelpers.getOptionalAttributeAsString(root, "originStageId", "");

			foreach (XmlNode node in root.ChildNodes)
			{
				// Text, comments and other elements inside the root are ignored.
				if (node.Name != "layer")
					continue;

				// slotId is mandatory; missing attributes default to screen blend, opacity 1, the
				// full-frame rectangle 0,0,1,1 and not base.
				m_layers.Add(new Layer
				{
					SlotId = XmlHelpers.getMandatoryAttributeAsInt(node, "slotId"),
					Blend = XmlHelpers.getOptionalAttributeAsEnum<StageMerger.EMergeMode>(node, "blend", StageMerger.EMergeMode.screen),
					Opacity = XmlHelpers.getOptionalAttributeAsDouble(node, "opacity", 1.0),
					RX = XmlHelpers.getOptionalAttributeAsDouble(node, "rx", 0.0),
					RY = XmlHelpers.getOptionalAttributeAsDouble(node, "ry", 0.0),
					RW = XmlHelpers.getOptionalAttributeAsDouble(node, "rw", 1.0),
					RH = XmlHelpers.getOptionalAttributeAsDouble(node, "rh", 1.0),
					IsBase = XmlHelpers.getOptionalAttributeAsBool(node, "base", false)
				});
			}

			// An explicitly flagged base wins. Old project XML may only have bottom-to-top
			// order; keep that as the fallback, with screen+full-size as a composit base.
			if (m_layers.Count <= 0 || m_layers.Exists((layer) => layer.IsBase))
				return;

			// Layer is a class, so setting IsBase here changes the entry stored in the list.
			var first = m_layers[0];

			// The tolerances absorb rounding in stored doubles. For example, opacity 0.9995 with
			// rw 0.99995 still qualifies, but rx 0.001 does not.
			if (first.Blend == StageMerger.EMergeMode.screen && first.Opacity >= 0.999 && first.RX <= 0.0001 && first.RY <= 0.0001 && first.RW >= 0.9999 && first.RH >= 0.9999)
				first.IsBase = true;
		}

		public string Name => "Stage composition";

		public string FilePath => m_originalPath;

		public MediaSourceType Type => MediaSourceType.animation;

		public MediaSourceSubType SubType => MediaSourceSubType.file;

		public SubsystemStatus Status => m_status;

		public bool IsErrorRecoverable => false;

		public WPF::Imaging.BitmapSource Thumbnail => m_thumbnail;

		/// <summary>
		/// Size and duration are reported as zero; the real output size comes from the caller
		/// through acquireOutput.
		/// </summary>
		public Size Dimensions => new Size(0, 0);

		public int DurationMs => 0;

		public bool CanConfigure => false;

		public void configure()
		{
			// Nothing to configure.
		}

		public XmlNode ConfigurationData => null;

		public BitmapTransform Transform => null;

		public RemotelyControllable RemotelyControllable { get; private set; }

		private double m_playRate = 1.0;

		public double RequestedPlayRate
		{
			get => m_playRate;
			set => m_playRate = value;
		}

		/// <summary>
		/// Requested and effective rates are one value, which play passes to each slot's
		/// indicateInUse.
		/// </summary>
		public double EffectivePlayRate => m_playRate;

		public double PlayActivation { get; set; }

		public bool HasAudio => false;

		public bool AudioMuted { get; set; }

		public int PositionMs => 0;

		public bool IsPlaying => m_isPlaying;

		public void syncTimeWith(MediaSource other)
		{
		}

		public void setFrameRateLimiter(FrameRateLimiter limiter)
		{
			m_frameLimiter = limiter;
		}

		public BitmapData Output => m_output;

		/// <summary>
		/// Clamps the size to at least 1x1 and rebuilds only on a size change, so same-size calls
		/// return the same BitmapData. After a rebuild, an earlier returned object is no longer
		/// drawn into.
		/// </summary>
		public BitmapData acquireOutput(int width, int height)
		{
			if (width < 1)
				width = 1;

			if (height < 1)
				height = 1;

			if (m_bitmap == null || width != m_width || height != m_height)
				buildOutput(width, height);

			return m_output;
		}

		/// <summary>
		/// Releases the old slot outputs and layer frames first, so no handler writes into stale
		/// buffers. Every layer then shows nothing until its slot delivers a new frame. A slot the
		/// manager cannot find leaves Slot null, and play skips that layer.
		/// </summary>
		private void buildOutput(int width, int height)
		{
			releaseLayerOutputs();

			m_bitmap?.Dispose();

			m_width = width;
			m_height = height;
			m_bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
			m_output = new BitmapData(m_bitmap);

			foreach (var layer in m_layers)
			{
				layer.Slot = m_manager?.getSlot(layer.SlotId);

				if (layer.Slot == null)
					continue;

				layer.Output = layer.Slot.acquireOutput(width, height);

				hookLayer(layer);
			}
		}

		private void hookLayer(Layer layer)
		{
			// A small internal Bitmap per layer, captured whenever that slot has a frame.
			// Stage output then gets the expensive blend once, on the CPU, and every
			// output format comes from the same composited pixels.

			layer.OutputData = layer.Output?.Output;
			// The delegates are stored on the layer so that onLayerSourceChange and
			// releaseLayerOutputs can unsubscribe the exact instances.
			layer.OnFrame = data => onLayerFrame(layer, data);
			layer.OnSource = _ => onLayerSourceChange(layer);

			if (layer.OutputData != null)
			{
				layer.OutputData.WantCpuBytes();
				layer.OutputData.DataChange += layer.OnFrame;
			}

			if (layer.Output != null)
				layer.Output.SourceChange += layer.OnSource;
		}

		/// <summary>
		/// Moves the frame handler from the old BitmapData to the output's current one, so frames
		/// keep arriving. The cached Frame stays until the next frame overwrites it.
		/// </summary>
		private void onLayerSourceChange(Layer layer)
		{
			if (layer.OutputData != null)
				layer.OutputData.DataChange -= layer.OnFrame;

			layer.OutputData = layer.Output?.Output;

			if (layer.OutputData != null)
			{
				layer.OutputData.WantCpuBytes();
				layer.OutputData.DataChange += layer.OnFrame;
			}
		}

		/// <summary>
		/// Can run apart from play, so FrameLock guards Frame and HasFrame. The frame is
		/// reallocated whenever its size differs from the output, for example after a rebuild.
		/// </summary>
		private void onLayerFrame(Layer layer, BitmapData data)
		{
			data?.WantCpuBytes();

			Bitmap bitmap = data?.Bitmap;

			if (bitmap == null)
				return;

			lock (layer.FrameLock)
			{
				if (layer.Frame == null || layer.Frame.Width != m_width || layer.Frame.Height != m_height)
				{
					layer.Frame?.Dispose();
					layer.Frame = new Bitmap(m_width, m_height, PixelFormat.Format24bppRgb);
				}

				using (var g = Graphics.FromImage(layer.Frame))
				{
					// SourceCopy replaces the pixels outright, and the source is stretched to the
					// full output size rather than into the layer rectangle.
					g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
					g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;

					try
					{
						g.DrawImage(bitmap, 0, 0, m_width, m_height);
					}
					catch (Exception)
					{
						// Source may have been resized concurrently. Keep the previous layer pixels.
					}
				}

				// Set even when DrawImage failed; Frame then holds the previous pixels, or the
				// contents of a newly allocated bitmap.
				layer.HasFrame = true;
			}
		}

		public void play()
		{
			// Both early returns still mark the source playing but render nothing: there is no
			// buffer yet, or nobody listens to the output.
			if (m_bitmap == null)
			{
				m_isPlaying = true;
				return;
			}

			if (!m_output.HasDataSubscribers)
			{
				m_isPlaying = true;
				return;
			}

			var rate = EffectivePlayRate;
			bool renderedAnyLayer = false;

			// The first layer is blended onto black; an overwrite base at opacity 1 replaces it
			// completely.
			using (var g = Graphics.FromImage(m_bitmap))
				g.Clear(Color.Black);

			var data = m_bitmap.LockBits(new Rectangle(0, 0, m_width, m_height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);

			try
			{
				var stride = data.Stride;
				var byteCount = stride * m_height;
				// The whole locked buffer, stride padding included, is copied to a managed array,
				// blended there and copied back once.
				var pixels = new byte[byteCount];
				Marshal.Copy(data.Scan0, pixels, 0, byteCount);

				foreach (var layer in m_layers)
				{
					if (layer.Slot == null)
						continue;

					// Called for every layer with a slot, before the opacity and frame checks, so
					// a hidden or idle layer still reports use.
					layer.Slot.indicateInUse(1.0, rate);

					if (layer.Opacity <= 0.0)
						continue;

					lock (layer.FrameLock)
					{
						if (!layer.HasFrame || layer.Frame == null)
							continue;

						blendLayerInto(pixels, stride, layer);
						renderedAnyLayer = true;
					}
				}

				Marshal.Copy(pixels, 0, data.Scan0, byteCount);
			}
			finally
			{
				m_bitmap.UnlockBits(data);
			}

			m_isPlaying = true;
			// Fired after UnlockBits, so subscribers see the finished pixels.
			m_output.fireDataChange();

			if (m_thumbnail == null && renderedAnyLayer)
			{
				try
				{
					// The thumbnail width is capped at 256 pixels.
					m_thumbnail = BitmapHelpers.convertToBitmapSource(m_bitmap, Math.Min(256, m_width));
					ThumbnailChange?.Invoke(this);
				}
				catch (Exception)
				{
					// Thumbnail is advisory; the compositor output must not depend on it.
				}
			}
		}

		private void blendLayerInto(byte[] pixels, int stride, Layer layer)
		{
			var layerData = layer.Frame.LockBits(new Rectangle(0, 0, m_width, m_height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

			try
			{
				var layerByteCount = layerData.Stride * m_height;
				var layerPixels = new byte[layerByteCount];
				Marshal.Copy(layerData.Scan0, layerPixels, 0, layerByteCount);

				// Converts the relative rectangle to pixels. Example: width 640, rx 0.25 and rw
				// 0.5 give x0 160 and x1 480; rx -0.1 gives -64, which is clamped to 0. The layer
				// pixel comes from the same coordinates, so the rectangle crops the scaled frame
				// instead of fitting it.
				int x0 = (int)Math.Round(layer.RX * m_width);
				int y0 = (int)Math.Round(layer.RY * m_height);
				int x1 = (int)Math.Round((layer.RX + layer.RW) * m_width);
				int y1 = (int)Math.Round((layer.RY + layer.RH) * m_height);

				x0 = Math.Max(0, x0);
				y0 = Math.Max(0, y0);
				x1 = Math.Min(m_width, x1);
				y1 = Math.Min(m_height, y1);

				// Opacity is clamped to 0..1 and used as a linear mix. Example: composite 100,
				// blended 200, amount 0.5 gives 50 + 100 + 0.5, which truncates to 150.
				var amount = (float)Math.Max(0.0, Math.Min(1.0, layer.Opacity));

				for (int y = y0; y < y1; ++y)
				{
					var rowDstBase = y * stride;
					var rowSrcBase = y * layerData.Stride;

					for (int x = x0; x < x1; ++x)
					{
						// 24bpp rows hold 3 bytes per pixel in blue, green, red order.
						var i = rowDstBase + x * 3;
						var s = rowSrcBase + x * 3;

						var b0 = pixels[i];
						var g0 = pixels[i + 1];
						var r0 = pixels[i + 2];

						var bL = layerPixels[s];
						var gL = layerPixels[s + 1];
						var rL = layerPixels[s + 2];

						var b = blend(layer.Blend, b0, bL);
						var g = blend(layer.Blend, g0, gL);
						var r = blend(layer.Blend, r0, rL);

						pixels[i]     = (byte)(b0 * (1.0f - amount) + b * amount + 0.5f);
						pixels[i + 1] = (byte)(g0 * (1.0f - amount) + g * amount + 0.5f);
						pixels[i + 2] = (byte)(r0 * (1.0f - amount) + r * amount + 0.5f);
					}
				}
			}
			finally
			{
				layer.Frame.UnlockBits(layerData);
			}
		}

		private static byte clamp(int value)
			=> (byte)(value < 0 ? 0 : value > 255 ? 255 : value);

		/// <summary>
		/// a is the composite value and b the layer value, per channel, with integer division.
		/// Example: screen with 100 and 100 gives 255 - 155*155/255 = 161, and multiply gives
		/// 10000/255 = 39. Overwrite and any mode not listed return the layer value.
		/// </summary>
		internal static byte blend(StageMerger.EMergeMode mode, byte a, byte b)
		{
			switch (mode)
			{
				case StageMerger.EMergeMode.add:      return clamp(a + b);
				case StageMerger.EMergeMode.subtract: return clamp(a - b);
				case StageMerger.EMergeMode.multiply: return (byte)(a * b / 255);
				case StageMerger.EMergeMode.screen:   return (byte)(255 - (255 - a) * (255 - b) / 255);
				case StageMerger.EMergeMode.darken:   return a < b ? a : b;
				case StageMerger.EMergeMode.lighten:  return a > b ? a : b;
				case StageMerger.EMergeMode.difference: return (byte)Math.Abs(a - b);
				case StageMerger.EMergeMode.overlay:
					return a < 128
						? (byte)(2 * a * b / 255)
						: clamp(255 - 2 * (255 - a) * (255 - b) / 255);
				default:                              return b; // overwrite
			}
		}

		public void restart()
		{
			// Only clears the flag; buffers and subscriptions stay as they are.
			m_isPlaying = false;
		}

		public void stop()
		{
			m_isPlaying = false;
		}

		/// <summary>
		/// Nothing is freed here, so the same-size check in acquireOutput can reuse the buffer.
		/// </summary>
		public void releaseNotNeededOutputs(List<Size> remainingOutputSizes)
		{
			// Keep the buffer for the next acquireOutput.
		}

		/// <summary>
		/// For each layer, in turn: unsubscribe both handlers, return the slot output, then drop
		/// the cached frame under its lock, so a late frame callback cannot draw into a disposed
		/// bitmap.
		/// </summary>
		private void releaseLayerOutputs()
		{
			foreach (var layer in m_layers)
			{
				if (layer.OutputData != null && layer.OnFrame != null)
					layer.OutputData.DataChange -= layer.OnFrame;

				if (layer.Output != null && layer.OnSource != null)
					layer.Output.SourceChange -= layer.OnSource;

				layer.OnFrame = null;
				layer.OnSource = null;

				try
				{
					if (layer.Slot != null && layer.Output != null)
						layer.Slot.releaseOutput(layer.Output);
				}
				catch (Exception)
				{
					// The target may already have reverted/unloaded.
				}

				layer.Output = null;
				layer.OutputData = null;

				lock (layer.FrameLock)
				{
					layer.Frame?.Dispose();
					layer.Frame = null;
					layer.HasFrame = false;
				}
				// Slot reference kept.
			}
		}

		/// <summary>
		/// m_bitmap is nulled, so a later play only sets the playing flag.
		/// </summary>
		public void Dispose()
		{
			releaseLayerOutputs();
			m_bitmap?.Dispose();
			m_bitmap = null;
			RemotelyControllable?.Dispose();

			m_status.clear();
		}

		public event MediaSourceThumbnailChangeHandler? ThumbnailChange;

		public event MediaSourceDimensionsChangeHandler? DimensionsChange;

		public event MediaSourceRestartedHandler? Restarted;

		public event EventHandler? ConfigurationChanged;

		/// <summary>
		/// Holds a layer's parsed XML settings plus its runtime state: the resolved slot, that
		/// slot's output, the latest scaled frame and the handlers hooked to them.
		/// </summary>
		private sealed class Layer
		{
			public int SlotId;
			public StageMerger.EMergeMode Blend;
			public double Opacity = 1.0;
			public double RX;
			public double RY;
			public double RW = 1.0;
			public double RH = 1.0;
			public bool IsBase;

			public MediaSlot Slot;
			public MediaSlotOutput Output;

			// Latest CPU frame of this layer.
			public Bitmap Frame;
			public bool HasFrame;
			public readonly object FrameLock = new object();

			public BitmapData OutputData;
			public BitmapData.DataChangeHandler OnFrame;
			public MediaSlotOutput.SourceChangeHandler OnSource;
		}

		/// <summary>
		/// An immutable copy of a layer's parsed settings, returned by Layers.
		/// </summary>
		public readonly struct LayerInfo
		{
			public LayerInfo(int slotId, StageMerger.EMergeMode blend, double opacity, double rx, double ry, double rw, double rh, bool isBase)
			{
				SlotId = slotId;
				Blend = blend;
				Opacity = opacity;
				RX = rx;
				RY = ry;
				RW = rw;
				RH = rh;
				IsBase = isBase;
			}

			public int SlotId { get; }
			public StageMerger.EMergeMode Blend { get; }
			public double Opacity { get; }
			public double RX { get; }
			public double RY { get; }
			public double RW { get; }
			public double RH { get; }
			public bool IsBase { get; }
		}
	}
}
