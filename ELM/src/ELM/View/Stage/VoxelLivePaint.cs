/*
 * Previews live LED colours of a voxel stage as a stack of textured quads in a Helix viewport,
 * with one quad and one double-buffered bitmap for each slice stage that has a non-zero size.
 * Merged frames arrive through MergedFrameReady. onValuesReady paints every slice's back buffer in
 * parallel by stamping a weighted blob for each mapped LED, then swaps the completed slices and
 * bumps version counters under m_lock. The render-priority timer calls commitLocked, which uploads
 * only the dirty region of each repainted slice. Camera changes reorder the quads and reweight
 * face brightness, while look, slice or geometry changes queue at most one dispatcher repaint or
 * rebuild at a time.
 */
using ELM.Model;
using static ELM.Model.Constants;
using ELM.Model.Threading;
using ELM.Model.Voxel;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace ELM.View.Stage
{
   public sealed class VoxelLivePaint : IDisposable
   {
      /// <summary>
      /// Minimum gap between painted merged frames in onValuesReady, and also the commit timer
      /// interval; 33 ms gives roughly 30 updates a second.
      /// </summary>
      public const int REFRESH_MS = 33;
      /// <summary>
      /// Threshold as a share of bitmap area. A dirty region at or above it is cleared with one
      /// full Array.Clear and uploaded as a whole bitmap; for example, on a 200x100 bitmap the
      /// threshold is 5000 pixels.
      /// </summary>
      private const double FULL_SURFACE_FRACTION = 0.5;
      /// <summary>
      /// Pitch used when no slice has at least two mapped points to measure from.
      /// </summary>
      private const double DEFAULT_PITCH_PX = 3.0;
      private const bool USE_EMISSION_GAIN = true;

      public int Supersample { get { return m_plan.Supersample; } }
      public double PitchPx { get { return m_plan.PitchPx; } }
      public int SliceCount { get { return m_slices.Count; } }

      /// <summary>
      /// Turning this off detaches the quad group from the container so nothing is drawn, and
      /// re-evaluates the subscription so painting also stops.
      /// </summary>
      public bool ShowColours
      {
         get { return m_show; }
         set
         {
            if (m_show == value) return;
            m_show = value;
            m_container.Content = value ? m_group : null;
            updateSubscription();
         }
      }

      private readonly HelixViewport3D m_viewport;
      private readonly Model.Console m_console;
      private readonly StageMerger m_merger;
      private readonly VoxelStage m_stage;
      private readonly ModelVisual3D m_container;
      private readonly Stopwatch m_watch = new Stopwatch();
      private readonly DispatcherTimer m_timer;
      private readonly object m_lock = new object();
      private readonly bool m_allowSupersample;
      private SliceRasterPlan m_plan;
      /// <summary>
      /// Replaced on the dispatcher by rebakeStamp and read by paintCore on parallel workers.
      /// paintCore copies it into a local, so one paint always uses a single stamp.
      /// </summary>
      private volatile VoxelPixelStamp m_stamp;
      private int m_ledCount;
      private double m_pitchPx = DEFAULT_PITCH_PX;
      /// <summary>
      /// Scratch coordinate buffers for measureRig; they only grow and are reused across
      /// measurements.
      /// </summary>
      private int[] m_xs, m_ys;
      private Model3DGroup m_group;
      private List<Slice> m_slices;
      private bool m_show = true;
      private bool m_active;
      private volatile bool m_disposed;
      /// <summary>
      /// Whether the quads are currently in reverse slice order. m_haveOrder records that an order
      /// has been applied at least once.
      /// </summary>
      private bool m_reversed;
      private bool m_haveOrder;
      /// <summary>
      /// Cached gain bytes let updateEmissionGains skip recolouring when a camera move leaves both
      /// bytes unchanged.
      /// </summary>
      private bool m_haveGains;
      private byte m_frontGain = 255;
      private byte m_backGain = 255;
      /// <summary>
      /// 0/1 flags set with Interlocked so that bursts of events queue only one dispatcher rebuild
      /// or repaint.
      /// </summary>
      private int m_rebuildPending;
      private int m_repaintPending;

      /// <summary>
      /// m_updateVersion is bumped after each swap pass. m_renderVersion records the value
      /// commitLocked last handled, so timer ticks with nothing new return at once.
      /// </summary>
      private long m_updateVersion;
      private long m_renderVersion;

      private sealed class Slice
      {
         public ELM.Model.Stage Stage;
         public ImageBrush Brush;
         public EmissiveMaterial FrontMaterial;
         public EmissiveMaterial BackMaterial;
         public GeometryModel3D SliceModel;
         public MyDoubleBufferedWriteableBitmap Bitmap;
         /// <summary>
         /// Bitmap pixels per stage unit on each axis; for example, a strip 100 wide in a
         /// 300-pixel-wide bitmap gives 3.0.
         /// </summary>
         public double ScaleX, ScaleY;
         /// <summary>
         /// Set by paintCore only when every strip was painted, so a partial paint is never swapped
         /// to the front.
         /// </summary>
         public bool NeedSwap;

         //Per buffer slot: the region stamped by that slot's last paint, erased before it is painted again.
         public DirtyRect[] Residue;
         /// <summary>
         /// LastStamped is the region from the latest paint. PendingUpload collects stamped and
         /// erased regions across swaps until commitLocked uploads them and resets it to Empty.
         /// </summary>
         public DirtyRect LastStamped, PendingUpload;

         //Region of the front buffer holding stamps; re-uploaded with every swap.
         public DirtyRect SurfaceRect;

         //Serializes a paint against the buffer swap.
         public readonly object PaintLock = new object();
         /// <summary>
         /// Bumped on each swap and copied to DrawnVersion on upload; when the two are equal,
         /// commitLocked skips the slice.
         /// </summary>
         public long PaintVersion, DrawnVersion;
      }

      /// <summary>
      /// The timer is created but not started here. Painting begins only once updateSubscription
      /// sees the view both active and shown.
      /// </summary>
      public VoxelLivePaint(HelixViewport3D viewport, Model.Console console, VoxelStage stage, bool allowSupersample = true)
      {
         m_viewport = viewport;
         m_console = console;
         m_merger = console.StageMerger;
         m_stage = stage;
         m_allowSupersample = allowSupersample;

         // Must run before the container is built, because it creates m_group and m_slices.
         buildSlices(stage);

         m_container = new ModelVisual3D { Content = m_group };
         m_viewport.Children.Add(m_container);
         m_viewport.CameraChanged += onCameraChanged;

         m_stage.PixelLookChanged += onPixelLookChanged;

         m_timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(REFRESH_MS) };
         m_timer.Tick += onTick;
         m_stage.SliceStageAdded += onSlicesChanged;
         m_stage.SliceStageRemoved += onSlicesChanged;
         m_stage.GeometryChanged += onGeometryChanged;
      }

      /// <summary>
      /// Activating subscribes to merged frames and repaints at once; deactivating unsubscribes and
      /// stops the commit timer.
      /// </summary>
      public void setActive(bool active)
      {
         if (m_active == active) return;
         m_active = active;
         updateSubscription();
      }

      /// <summary>
      /// Creates a new m_group and a new slice list, which is why callers that rebuild have to
      /// reassign the container content. Earlier slices are not reused.
      /// </summary>
      private void buildSlices(VoxelStage stage)
      {
         m_group = new Model3DGroup();
         var slices = new List<Slice>();
         var axis = stage.Axis;
         var bounds = stage.Bounds;
         ELM.Model.Voxel.VoxelSlicer.depthRange(bounds, axis, out var zMin, out var zMax);
         int sliceCount = stage.SliceCount;
         m_plan = stage.rasterPlan(m_allowSupersample);

         VoxelPixelLook look = stage.PixelLook;
         var strips = stage.SliceStages;
         for (int si = 0; si < strips.Count; si++)
         {
            var strip = strips[si];
            int fovH = strip.Width, fovV = strip.Height;
            // Zero-size stages get no quad, but si still counts them, so depths stay spaced by the
            // stage's full slice count.
            if (fovH <= 0 || fovV <= 0) continue;
            // The raster plan decides the bitmap size for the stage size, which may be
            // supersampled when allowed.
            m_plan.bitmapSizeFor(fovH, fovV, out int bmpW, out int bmpH);

            // DirectX 12 does not support BGR24. DirectX 9 requires it.
            var bitmap = new MyDoubleBufferedWriteableBitmap(bmpW, bmpH, System.Windows.Media.PixelFormats.Pbgra32);

            var brush = new System.Windows.Media.ImageBrush(bitmap.Bitmap);
            RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.Linear);
            // Places this quad at its slice depth between the stage bounds' depth limits along the
            // stack axis.
            double depth = ELM.Model.Voxel.VoxelSlicer.sliceDepth(si, zMin, zMax, sliceCount);
            var quad = quadFor(fovH, fovV, depth, axis, bounds);
            var geometry = new GeometryModel3D { Geometry = quad };
            m_group.Children.Add(geometry);

            //Material and BackMaterial are set in applyEmission below.
            Slice slice = new Slice
            {
               Stage = strip,
               Brush = brush,
               SliceModel = geometry,
               Bitmap = bitmap,
               ScaleX = (double)bmpW / fovH,
               ScaleY = (double)bmpH / fovV,
               Residue = new DirtyRect[] { DirtyRect.Empty, DirtyRect.Empty },
               LastStamped = DirtyRect.Empty,
               PendingUpload = DirtyRect.Empty,
               SurfaceRect = DirtyRect.Empty,
            };
            applyEmission(slice, look);
            slices.Add(slice);
         }

         // Order matters: gains need m_slices; measureRig needs ScaleX; rebakeStamp needs the
         // pitch and LED count it publishes; depth order needs the slice models.
         m_slices = slices;
         updateEmissionGains(true);
         measureRig();
         rebakeStamp();
         applyDepthOrder(true);
      }

      //Counts the mapped LEDs and estimates the LED pitch in bitmap pixels from the slice with the
      //most mapped points; both are published to the stage. Fewer than two points keeps the default pitch.
      private void measureRig()
      {
         m_ledCount = 0;
         m_pitchPx = DEFAULT_PITCH_PX;

         int bestIndex = -1;
         int bestCount = 0;
         for (int i = 0; i < m_slices.Count; i++)
         {
            int c = countMapped(m_slices[i]);
            m_ledCount += c;
            if (c > bestCount) { bestCount = c; bestIndex = i; }
         }
         // With fewer than two points there is nothing to measure spacing from, so the default
         // pitch and the count are published as they are.
         if (bestIndex < 0 || bestCount < 2) { m_stage.publishMeasuredStampInputs(m_pitchPx, m_ledCount); return; }

         if (m_xs == null || m_xs.Length < bestCount) { m_xs = new int[bestCount]; m_ys = new int[bestCount]; }

         //Scale by the chosen slice's bitmap-to-stage ratio, as paintCore does.
         var slice0 = m_slices[bestIndex];
         double sx = slice0.ScaleX, sy = slice0.ScaleY;
         var strips = slice0.Stage.MappedStrips;
         int n = 0;
         // Collects the same mapped points countMapped counted, stopping once bestCount have been
         // stored so the buffers cannot overflow.
         for (int si = 0; si < strips.Count && n < bestCount; si++)
         {
            var points = strips[si].Points;
            for (int pi = 0; pi < points.Length && n < bestCount; pi++)
            {
               // Points with X equal to 65535 are skipped here, in countMapped and in paintCore
               // alike.
               if (points[pi].X == 65535) continue;
               m_xs[n] = (int)(points[pi].X * sx);
               m_ys[n] = (int)(points[pi].Y * sy);
               n++;
            }
         }

         m_pitchPx = VoxelPixelStampBaker.estimatePitchPx(m_xs, m_ys, n, DEFAULT_PITCH_PX);
         m_stage.publishMeasuredStampInputs(m_pitchPx, m_ledCount);
      }

      /// <summary>
      /// Counts points across all mapped strips of the slice's stage, excluding those with X 65535.
      /// </summary>
      private static int countMapped(Slice slice)
      {
         int c = 0;
         var strips = slice.Stage.MappedStrips;
         for (int si = 0; si < strips.Count; si++)
         {
            var points = strips[si].Points;
            for (int pi = 0; pi < points.Length; pi++) { if (points[pi].X != 65535) c++; }
         }
         return c;
      }

      //Rebaked whenever PixelLook changes and after every measure.
      private void rebakeStamp()
      {
         // Bakes from the current look together with the pitch and LED count from the latest
         // measureRig; paints stay skipped while this is null.
         m_stamp = VoxelPixelStampBaker.bake(m_stage.PixelLook, m_pitchPx, m_ledCount);
      }

      private void onPixelLookChanged()
      {
         // Returns once disposed, so no dispatcher work is queued after teardown.
         if (m_disposed) return;
         //At most one repaint queued; the flag is cleared by the dispatched body before it reads the look.
         if (Interlocked.Exchange(ref m_repaintPending, 1) == 1) return;
         m_viewport.Dispatcher.BeginInvoke(new Action(applyLookNow), DispatcherPriority.Render);
      }

      //Rebake, re-tint and repaint from the look as it is now.
      private void applyLookNow()
      {
         // Cleared before reading the look, so a change arriving after this line queues another
         // pass and is not lost.
         Interlocked.Exchange(ref m_repaintPending, 0);
         if (m_disposed) return;
         // The stamp is rebaked first so the repaint below uses the new blob shape.
         rebakeStamp();
         VoxelPixelLook look = m_stage.PixelLook;
         for (int i = 0; i < m_slices.Count; i++) applyEmission(m_slices[i], look);
         // Forced, because applyEmission may have created fresh white back materials that still
         // need the current gain colour.
         updateEmissionGains(true);
         repaintNow();
      }

      //Draw from whatever merged frame is already staged, on the dispatcher.
      private void repaintNow()
      {
         if (m_disposed || !m_show || m_slices == null || m_slices.Count == 0) return;
         if (m_stamp == null) return;
         // The lease is disposed after the swap pass, so the frame stays available while every
         // slice reads it.
         using (var lease = m_merger.acquireLatestMergedFrame())
         {
            if (!lease.HasFrame) return;
            for (int i = 0; i < m_slices.Count; i++) paint(m_slices[i], lease.Frame);
            lock (m_lock)
            {
               foreach (var slice in m_slices)
                  lock (slice.PaintLock)
                  {
                     if (!slice.NeedSwap) continue;
                     // The new stamps and the regions stamped in the buffer now leaving the front
                     // are both uploaded, so old LEDs are erased on screen and new ones appear.
                     slice.PendingUpload.unionWith(slice.LastStamped);
                     slice.PendingUpload.unionWith(slice.SurfaceRect);
                     slice.PaintVersion++;
                     slice.Bitmap.swapBuffers();
                     slice.NeedSwap = false;
                  }
               m_updateVersion++;
               commitLocked();
            }
         }
      }

      //The only writer of the slice materials.
      private static void applyEmission(Slice slice, VoxelPixelLook look)
      {
         if (slice.FrontMaterial == null)
            slice.FrontMaterial = new EmissiveMaterial { Brush = slice.Brush, Color = Colors.White };
         // With emission set to all, both faces share one material so a single gain colour applies
         // to both.
         if (look.Emission == EVoxelEmission.all)
            //One material shared by both faces.
            slice.BackMaterial = slice.FrontMaterial;
         else if (slice.BackMaterial == null || ReferenceEquals(slice.BackMaterial, slice.FrontMaterial))
            slice.BackMaterial = new EmissiveMaterial { Brush = slice.Brush, Color = Colors.White };
         slice.SliceModel.Material = slice.FrontMaterial;
         slice.SliceModel.BackMaterial = slice.BackMaterial;
      }

      //Face brightness gains from the camera direction and the look's back spill, emission and
      //beam angle; recomputed on camera change and when the look changes.
      private void updateEmissionGains(bool force)
      {
         if (m_slices == null || m_slices.Count == 0) return;
         VoxelPixelLook look = m_stage.PixelLook;
         double fg = 1.0, bg = 1.0;
         if (look.Emission != EVoxelEmission.all)
         {
            ProjectionCamera cam = m_viewport.Camera;
            if (cam == null) return;
            Vector3D look3 = cam.LookDirection;
            double len = look3.Length;
            if (len < 1e-9) return;
            look3 /= len;
            // Cosine between the unit view direction and the front normal; looking straight at the
            // front face gives -1.
            double cos = Vector3D.DotProduct(look3, frontNormal(m_stage.Axis));
            double beam = beamExponent(look.BeamAngle);
            double spill = look.BackSpill;
            // Front emission is brightest when viewed head-on, so the negated cosine drives the
            // front gain and the back face gets only the spill level; the else branch mirrors this
            // for back emission.
            if (look.Emission == EVoxelEmission.front)
            {
               fg = viewGain(-cos, spill, beam);
               bg = spill;
            }
            else
            {
               bg = viewGain(cos, spill, beam);
               fg = spill;
            }
         }
         byte fgB = gainByte(fg), bgB = gainByte(bg);
         // Unless forced, colours are rewritten only when a rounded gain byte actually changes.
         if (!force && m_haveGains && fgB == m_frontGain && bgB == m_backGain) return;
         m_frontGain = fgB; m_backGain = bgB; m_haveGains = true;
         Color fc = Color.FromRgb(fgB, fgB, fgB);
         Color bc = Color.FromRgb(bgB, bgB, bgB);
         for (int i = 0; i < m_slices.Count; i++)
         {
            Slice s = m_slices[i];
            if (s.FrontMaterial != null) s.FrontMaterial.Color = fc;
            if (s.BackMaterial != null && !ReferenceEquals(s.BackMaterial, s.FrontMaterial)) s.BackMaterial.Color = bc;
         }
      }

      //Front-face normal of a slice stack for an axis.
      private static Vector3D frontNormal(EVoxelAxis axis)
      {
         switch (axis)
         {
            case EVoxelAxis.x: return new Vector3D(1, 0, 0);
            case EVoxelAxis.y: return new Vector3D(0, 1, 0);
            default: return new Vector3D(0, 0, -1);
         }
      }

      //Cosine-power beam exponent from BeamAngle: 0.5 falloff at beamAngle/2. Clamped to
      //60-180 degrees; 180 degrees gives 0 (no falloff). Capped at 64.
      private static double beamExponent(double beamAngle)
      {
         double b = beamAngle; if (double.IsNaN(b)) b = 180.0;
         if (b < 60.0) b = 60.0; else if (b > 180.0) b = 180.0;
         double cosFull = Math.Cos(b * Math.PI / 360.0);
         if (cosFull <= 1e-6) return 0.0;
         double k = Math.Log(0.5) / Math.Log(cosFull);
         return k > 64.0 ? 64.0 : k;
      }

      //Directional gain: spill when facing away, rising to 1 with pow(cos, k).
      private static double viewGain(double cos, double spill, double beamExp)
      {
         if (!(cos > 0.0)) return spill;
         if (cos > 1.0) cos = 1.0;
         double shape = beamExp <= 0.0 ? 1.0 : Math.Pow(cos, beamExp);
         return spill + ((1.0 - spill) * shape);
      }

      /// <summary>
      /// Rounds to the nearest step: 0.6 gives 153.5, stored as 153. Zero, negative and NaN gains
      /// give 0, and 1 or more gives 255.
      /// </summary>
      private static byte gainByte(double gain)
      {
         if (!(gain > 0.0)) return 0;
         if (gain >= 1.0) return 255;
         return (byte)((gain * 255.0) + 0.5);
      }

      /// <summary>
      /// Maps the slice-local corners to world space; texture coordinates 0..1 stretch the whole
      /// bitmap over the two triangles 0-1-2 and 0-2-3. The mesh is frozen, so it cannot change
      /// afterwards.
      /// </summary>
      private static MeshGeometry3D quadFor(int w, int h, double depth, EVoxelAxis axis, Rect3D b)
      {
         MeshGeometry3D mesh = new MeshGeometry3D();
         mesh.Positions = new Point3DCollection{
            ELM.Model.Voxel.VoxelSlicer.sliceLocalToWorld(0, 0, depth, axis, b),
            ELM.Model.Voxel.VoxelSlicer.sliceLocalToWorld(w, 0, depth, axis, b),
            ELM.Model.Voxel.VoxelSlicer.sliceLocalToWorld(w, h, depth, axis, b),
            ELM.Model.Voxel.VoxelSlicer.sliceLocalToWorld(0, h, depth, axis, b)};
         mesh.TextureCoordinates = new PointCollection { new System.Windows.Point(0, 0), new System.Windows.Point(1, 0), new System.Windows.Point(1, 1), new System.Windows.Point(0, 1) };
         mesh.TriangleIndices = new System.Windows.Media.Int32Collection() { 0, 1, 2, 0, 2, 3 };
         mesh.Freeze();
         return mesh;
      }

      void onValuesReady(MergedFrame frame)
      {
         // A local copy, so this pass keeps working on one list even if Dispose swaps in an empty
         // one.
         var slices = m_slices;   //A concurrent rebuild may drop and re-create the slices.
         if (!m_show || slices.Count == 0) return;
         // Frames arriving within REFRESH_MS of the last painted one are dropped rather than
         // queued.
         if (m_watch.ElapsedMilliseconds < REFRESH_MS) return;
         m_watch.Restart();
         // Slices are painted in parallel; each one has its own buffers and PaintLock. Uploading
         // is left to the commit timer.
         Parallel.ForEach(slices, slice => paint(slice, frame));
         lock (m_lock)
         {
            foreach (var slice in slices)
               lock (slice.PaintLock)
               {
                  if (!slice.NeedSwap) continue;
                  slice.PendingUpload.unionWith(slice.LastStamped);
                  slice.PendingUpload.unionWith(slice.SurfaceRect);
                  slice.PaintVersion++;
                  slice.Bitmap.swapBuffers();
                  slice.NeedSwap = false;
               }
            m_updateVersion++;
         }
      }

      void paint(Slice slice, MergedFrame frame)
      {
         // Holds the slice lock so a paint never overlaps that slice's swap.
         lock (slice.PaintLock) paintCore(slice, frame);
      }

      void paintCore(Slice slice, MergedFrame frame)
      {
         var stamp = m_stamp;   //null until the first measure finishes
         if (stamp == null) return;
         var bitmap = slice.Bitmap;
         byte[] data = bitmap.BackBuffer;
         int stride = bitmap.Stride, bw = bitmap.Width, bh = bitmap.Height;
         double scaleX = slice.ScaleX, scaleY = slice.ScaleY;
         // The back buffer still holds what this slot showed two swaps ago, which is why its
         // residue is cleared before stamping.
         int slot = bitmap.BackBufferIndex;

         //Erase what this slot's last paint stamped.
         clearRegion(data, slice.Residue[slot], stride, bw, bh, bitmap.BytesPerPixel);

         var strips = slice.Stage.MappedStrips;
         bool complete = true;

         //A strip with no merged data is skipped, unless it was excluded, which leaves the frame incomplete.
         RGB comp = default(RGB);
         DirtyRect stamped = DirtyRect.Empty;
         int R = stamp.R;
         for (int i = 0; i < strips.Count; i++)
         {
            var strip = strips[i];
            MergedStripView valueString;
            if (!frame.tryGetMergedStrip(strip, out valueString))
            {
               if (!frame.hasBeenExcluded(strip)) continue;
               complete = false;
               break;
            }

            var points = strip.Points;
            var pixels = valueString.Pixels;
            float mulAdjRed = valueString.redMult, mulAdjGreen = valueString.greenMult, mulAdjBlue = valueString.blueMult;
            RGB compAltRed, compAltGreen, compAltBlue;
            // Per-strip preview colour components, which are scaled for each LED by its channel
            // value over 255 and the strip's channel multipliers.
            m_console.LEDPreviewColorCompsFor(strip, out compAltRed, out compAltGreen, out compAltBlue);

            for (int pi = 0; pi < points.Length && pi < pixels.Length; pi++)
            {
               if (points[pi].X == 65535) continue;
               int x = (int)(points[pi].X * scaleX);
               int y = (int)(points[pi].Y * scaleY);
               comp.setAdd(compAltRed.multRet(pixels[pi].R / 255f * mulAdjRed), compAltGreen.multRet(pixels[pi].G / 255f * mulAdjGreen), compAltBlue.multRet(pixels[pi].B / 255f * mulAdjBlue));
               // Channels are passed blue, green, red to match the Pbgra32 byte order.
               blob(stamp, data, x, y, bw, bh, stride, comp.B, comp.G, comp.R);
               // Pads the bounds by the stamp radius; a point at (10,5) with radius 2 gives X0 8,
               // Y0 3, X1 13, Y1 8.
               stamped.addPoint(x, y, R);
            }
         }

         stamped = stamped.clampedTo(bw, bh);
         slice.LastStamped = stamped;
         slice.Residue[slot] = stamped;
         // An incomplete paint is not swapped; the slot stays the back buffer and its residue is
         // cleared on the next paint.
         slice.NeedSwap = complete;
      }

      //Stamps one LED: each stamp offset gets the colour scaled by its weight, alpha the largest channel;
      //pixels keep the brighter of old and new per channel.
      private static void blob(VoxelPixelStamp stamp, byte[] data, int x, int y, int w, int h, int stride, byte b, byte g, byte r)
      {
         var ox = stamp.DX;
         var oy = stamp.DY;
         var weight = stamp.W;
         for (int i = 0; i < weight.Length; i++)
         {
            byte wt = weight[i];
            // Example: blue 200 with weight 128 gives 200*128/255 = 100. Taking alpha as the
            // largest channel keeps premultiplied colour channels no higher than alpha.
            byte bw = (byte)(b * wt / 255);
            byte gw = (byte)(g * wt / 255);
            byte rw = (byte)(r * wt / 255);
            byte aw = bw; if (gw > aw) aw = gw; if (rw > aw) aw = rw;
            setPixel(data, x + ox[i], y + oy[i], w, h, stride, bw, gw, rw, aw);
         }
      }

      private static void setPixel(byte[] data, int x, int y, int w, int h, int stride, byte b, byte g, byte r, byte a)
      {
         // The unsigned cast rejects negative and too-large coordinates in one comparison.
         if ((uint)x >= (uint)w || (uint)y >= (uint)h) return;
         // Assumes four bytes per pixel in B, G, R, A order.
         int idx = (y * stride) + (x * 4);
         if (b > data[idx]) data[idx] = b;
         if (g > data[idx + 1]) data[idx + 1] = g;
         if (r > data[idx + 2]) data[idx + 2] = r;
         if (a > data[idx + 3]) data[idx + 3] = a;
      }

      //Full clear for large regions, whole rows for wide ones, else per-row spans.
      private static void clearRegion(byte[] data, DirtyRect rect, int stride, int w, int h, int bytesPerPixel)
      {
         if (rect.IsEmpty) return;
         if (rect.Area >= (double)w * h * FULL_SURFACE_FRACTION) { Array.Clear(data, 0, data.Length); return; }

         if ((rect.X1 - rect.X0) >= (w >> 1)) { Array.Clear(data, rect.Y0 * stride, (rect.Y1 - rect.Y0) * stride); return; }

         int span = (rect.X1 - rect.X0) * bytesPerPixel;
         for (int y = rect.Y0; y < rect.Y1; y++) Array.Clear(data, (y * stride) + (rect.X0 * bytesPerPixel), span);
      }

      //Dirty bounds tracking, in bitmap pixels.
      internal struct DirtyRect
      {
         public int X0, Y0, X1, Y1;   //exclusive max
         public bool IsEmpty { get { return (X1 <= X0) || !(Y1 > Y0); } }
         public int Area { get { return IsEmpty ? 0 : (X1 - X0) * (Y1 - Y0); } }

         /// <summary>
         /// Inverted extremes, so the first addPoint or unionWith sets all four bounds.
         /// </summary>
         public static readonly DirtyRect Empty = new DirtyRect { X0 = int.MaxValue, Y0 = int.MaxValue, X1 = int.MinValue, Y1 = int.MinValue };

         public void addPoint(int x, int y, int radius)
         {
            int tlx = x - radius;
            int tly = y - radius;
            int brx = x + radius + 1;
            int bry = y + radius + 1;
            if (tlx < X0) X0 = tlx;
            if (tly < Y0) Y0 = tly;
            if (brx > X1) X1 = brx;
            if (bry > Y1) Y1 = bry;
         }

         /// <summary>
         /// Empty inputs are ignored, so merging an empty region never spreads the bounds.
         /// </summary>
         public void unionWith(in DirtyRect other)
         {
            if (other.IsEmpty) return;
            if (other.X0 < X0) X0 = other.X0;
            if (other.Y0 < Y0) Y0 = other.Y0;
            if (other.X1 > X1) X1 = other.X1;
            if (other.Y1 > Y1) Y1 = other.Y1;
         }

         /// <summary>
         /// Clips to the bitmap and returns Empty when nothing is left inside it.
         /// </summary>
         public DirtyRect clampedTo(int w, int h)
         {
            if (IsEmpty) return Empty;
            DirtyRect c = this;
            if (c.X0 < 0) c.X0 = 0;
            if (c.Y0 < 0) c.Y0 = 0;
            if (c.X1 > w) c.X1 = w;
            if (c.Y1 > h) c.Y1 = h;
            return c.IsEmpty ? Empty : c;
         }

         public Int32Rect toInt32Rect()
         {
            return IsEmpty ? Int32Rect.Empty : new Int32Rect(X0, Y0, X1 - X0, Y1 - Y0);
         }
      }

      void onTick(object sender, EventArgs a)
      {
         lock (m_lock) commitLocked();
      }

      /// <summary>
      /// Upload runs only on the dispatcher, from onTick or repaintNow.
      /// </summary>
      void commitLocked()
      {
         //Caller holds m_lock.
         if (m_renderVersion == m_updateVersion) return;
         m_renderVersion = m_updateVersion;
         foreach (var slice in m_slices)
         {
            if (slice.PaintVersion == slice.DrawnVersion) continue;
            if (slice.PendingUpload.IsEmpty) continue;
            // Large regions upload the whole bitmap; smaller ones upload just the pending
            // rectangle.
            if (slice.PendingUpload.Area >= slice.Bitmap.Width * slice.Bitmap.Height * FULL_SURFACE_FRACTION)
               slice.Bitmap.draw();
            else
               slice.Bitmap.draw(slice.PendingUpload.toInt32Rect());
            // The slot now at the front keeps its stamped region, so the next swap erases those
            // pixels on screen too.
            slice.SurfaceRect = slice.Residue[slice.Bitmap.FrontBufferIndex];
            slice.PendingUpload = DirtyRect.Empty;
            slice.DrawnVersion = slice.PaintVersion;
         }
      }

      private static Vector3D axisNormal(EVoxelAxis axis)
      {
         switch (axis)
         {
            case EVoxelAxis.x: return new Vector3D(1.0, 0.0, 0.0);
            case EVoxelAxis.y: return new Vector3D(0.0, 1.0, 0.0);
            default: return new Vector3D(0.0, 0.0, 1.0);
         }
      }

      /// <summary>
      /// The group's child order is the order the quads are rendered, so it follows which way the
      /// camera looks along the stack. force rebuilds it even if the direction is unchanged.
      /// </summary>
      void applyDepthOrder(bool force)
      {
         if (m_group == null || m_group.Children.Count < 2) return;
         var camera = m_viewport.Camera as ProjectionCamera;
         if (camera == null) return;

         //The camera's direction along the stack axis decides the depth order.
         double toward = Vector3D.DotProduct(camera.LookDirection, axisNormal(m_stage.Axis));
         // The previous order is kept while the view is nearly parallel to the slices.
         if (Math.Abs(toward) < 0.001) return;   //face-on: direction ambiguous, order moot
         bool reversed = toward < 0.0;

         if (!force && m_haveOrder && reversed == m_reversed) return;

         m_group.Children.Clear();
         if (reversed)
         {
            for (int i = m_slices.Count - 1; i >= 0; i--) m_group.Children.Add(m_slices[i].SliceModel);
         }
         else
         {
            for (int i = 0; i < m_slices.Count; i++) m_group.Children.Add(m_slices[i].SliceModel);
         }
         m_reversed = reversed;
         m_haveOrder = true;
      }

      /// <summary>
      /// Called on every camera move; both steps return early when nothing they depend on has
      /// changed.
      /// </summary>
      void onCameraChanged(object sender, RoutedEventArgs a)
      {
         applyDepthOrder(false);
         updateEmissionGains(false);   //gains depend on the view angle
      }

      void onSlicesChanged(ELM.Model.Stage _)
      {
         if (m_disposed) return;
         if (Interlocked.Exchange(ref m_rebuildPending, 1) == 1) return;   //at most one rebuild queued
         // Background priority runs the rebuild after pending render work, and the flag merges a
         // burst of add, remove and geometry events into one rebuild.
         m_viewport.Dispatcher.BeginInvoke(new Action(rebuildSlices), DispatcherPriority.Background);
      }

      void onGeometryChanged()
      {
         onSlicesChanged(null);
      }

      /// <summary>
      /// Unsubscribes and stops the timer first, so no paint or commit touches the old slices while
      /// they are replaced.
      /// </summary>
      void rebuildSlices()
      {
         Interlocked.Exchange(ref m_rebuildPending, 0);
         if (m_disposed) return;
         m_merger.MergedFrameReady -= onValuesReady;
         m_timer.Stop();

         foreach (var slice in m_slices) releaseBrushes(slice);
         buildSlices(m_stage);
         // buildSlices made a new group, so the container has to point at it again.
         m_container.Content = m_show ? m_group : null;
         updateSubscription();
      }

      void updateSubscription()
      {
         // Removing first keeps the handler from ever being added twice.
         m_merger.MergedFrameReady -= onValuesReady;
         if (m_active && m_show && m_slices.Count > 0)
         {
            m_watch.Restart();
            m_merger.MergedFrameReady += onValuesReady;
            m_timer.Start();
            // Restarts the throttle clock, then draws the latest staged frame so the view is
            // current without waiting for the next merge.
            repaintNow();   //catches up a merge that completed while detached
         }
         else m_timer.Stop();
      }

      public void Dispose()
      {
         // Set first so queued rebuilds, look repaints and paints return without work.
         m_disposed = true;
         m_stage.SliceStageAdded -= onSlicesChanged;
         m_stage.SliceStageRemoved -= onSlicesChanged;
         m_stage.GeometryChanged -= onGeometryChanged;
         m_stage.PixelLookChanged -= onPixelLookChanged;
         m_active = false; m_show = false;
         m_merger.MergedFrameReady -= onValuesReady;
         m_timer.Stop();
         m_viewport.CameraChanged -= onCameraChanged;
         m_viewport.Children.Remove(m_container);
         var slices = m_slices;
         // An empty list makes onValuesReady and commitLocked loops do nothing after teardown.
         m_slices = new List<Slice>();   //A mid-flight worker iteration finds a harmless empty list.
         foreach (var slice in slices) releaseBrushes(slice);
      }

      /// <summary>
      /// Detaches the bitmap from the brush and drops the material references of a discarded slice.
      /// </summary>
      private static void releaseBrushes(Slice slice)
      {
         if (slice.Brush != null) slice.Brush.ImageSource = null;
         slice.FrontMaterial = null;
         slice.BackMaterial = null;
      }
   }
}
