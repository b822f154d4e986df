/*
 * Keeps a double-buffered copy of the frames that a media slot output produces for a fixed-size
 * zone, and samples that copy at stage points. Each bitmap data-change event copies the new frame
 * into the back buffer under a lock. evaluate then swaps that buffer to the front when its frame
 * counter is higher, so readers see a whole frame. Callers first compute sample positions with
 * updateTransformedStageBitmapPosAndPointsForMedia, which inverts the combined source and zone
 * transform, and then read colours with the getPixelsAt methods; TransformUpdateCount and
 * PixelsStale tell them when those positions must be rebuilt. Setting Media or SliceIndex releases
 * the old output and acquires a new one.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media.Imaging;

namespace ELM.Model.Media
{
    public sealed class MediaZone : IDisposable
    {
        /// <summary>
        /// Raised from the Media setter after the new slot's output has been acquired; oldMedia is
        /// the previous slot and may be null.
        /// </summary>
        public delegate void MediaChangedHandler(MediaZone zone, MediaSlot oldMedia);

        /// <summary>
        /// The affine part of the zone's transform, media pixels to zone pixels; the flips are
        /// given apart so a view can mirror the bitmap itself.
        /// </summary>
        public struct TransformMatrix
        {
            /// <summary>
            /// m11..m22 are the linear part and tx, ty the translation added after it, in the same
            /// row-vector form that compose uses.
            /// </summary>
            public double m11, m12, m21, m22, tx, ty;
            public bool isXInverted, isYInverted;
        }

        /// <summary>
        /// One frame buffer together with the layout it was copied with; two instances alternate as
        /// front and back, and readers take a local reference to the front before using it.
        /// </summary>
        private class MediaInfo
        {
            public byte[] pixels;
            /// <summary>
            /// Bytes of the current frame, stride times height; a reused array can be longer, so
            /// offsets are bounded by this value and not by pixels.Length.
            /// </summary>
            public int pixelsUsedLength;
            public int stride;
            public bool isYInverted;
            public int width, height;
            /// <summary>
            /// Goes up by one for each frame copied in; the swap promotes the back buffer only when
            /// its count is higher than the front's.
            /// </summary>
            public long frameCounter;
            /// <summary>
            /// Factors from zone pixels to source pixels, recomputed only when the buffer is
            /// rebuilt for a new frame size; they stay 1.0 until then.
            /// </summary>
            public double scaleX = 1.0;
            public double scaleY = 1.0;
            /// <summary>
            /// True until a frame has been copied in, and set again when the output is released or
            /// a non-image zone is deactivated; readers skip a buffer while it holds.
            /// </summary>
            public bool waitingForFirstImage = true;
            /// <summary>
            /// Zone opacity captured by the swap that made this buffer the front; getMediaPixels
            /// hands it to views.
            /// </summary>
            public double opacity = 1.0;
        }

        /// <summary>
        /// Frames are locked as Format24bppRgb, so each pixel is three bytes, stored as B, G, R in
        /// memory as the readers index them.
        /// </summary>
        private const int BYTES_PER_PIXEL = 3;

        /// <summary>
        /// Guards the two MediaInfo references and their contents between the frame copy and
        /// evaluate or getMediaPixels.
        /// </summary>
        private object m_pixelsBufferSwapLock = new object();
        private MediaInfo m_mediaInfo = new MediaInfo();
        private MediaInfo m_backMediaInfo = new MediaInfo();
        private MediaSlot m_media = null;
        private MediaSlotOutput m_output = null;
        /// <summary>
        /// The bitmap of the output's current source whose DataChange this zone listens to; it is
        /// replaced on each SourceChange.
        /// </summary>
        private BitmapData m_bitmapOutput = null;
        private readonly BitmapTransform m_transformer;
        private readonly int m_width;
        private readonly int m_height;
        private double m_speed = 1.0;
        private double m_opacity = 1.0;
        private int m_sliceIndex = -1;
        /// <summary>
        /// Changed only through Interlocked so it can be read from other threads; transform changes
        /// raise it, and so does a swap to a frame with another layout.
        /// </summary>
        private long m_transformUpdateCount;
        /// <summary>
        /// Values last seen by refreshTransformUpdateCount; replacing the source transform object
        /// counts as a change even when its count is equal.
        /// </summary>
        private long m_seenZoneTransformCount = -1;
        private long m_seenSourceTransformCount = -1;
        private BitmapTransform m_seenSourceTransform;
        /// <summary>
        /// Layout of the frame the last bitmap positions were computed for; a width of -1 matches
        /// no copied frame, so reads are refused until positions have been computed once.
        /// </summary>
        private (int width, int height, int stride, bool isYInverted) m_positionsLayout = (-1, -1, -1, false);

        public MediaZone(int width, int height)
        {
            this.m_width = width;
            this.m_height = height;
            this.m_transformer = new BitmapTransform(width, height);
        }

        public void Dispose()
        {
            // Releases the output and its event subscriptions but leaves Media set, so a later
            // SliceIndex change acquires an output again.
            clean();
        }

        public event MediaChangedHandler MediaChanged;

        public double Opacity { get { return this.m_opacity; } set { this.m_opacity = value; } }

        public int Width { get { return this.m_width; } }

        public int Height { get { return this.m_height; } }

        public double Speed { get { return this.m_speed; } set { this.m_speed = value; } }

        /// <summary>
        /// The volume slice this zone shows; a change takes a new output of the media for it.
        /// </summary>
        public int SliceIndex
        {
            get { return this.m_sliceIndex; }
            set
            {
                // The output is acquired again only when the value actually changes.
                if (this.m_sliceIndex != value)
                {
                    this.m_sliceIndex = value;
                    onSizeChanged();
                }
            }
        }

        public MediaSlot Media
        {
            get { return this.m_media; }
            set
            {
                if (this.m_media != value)
                {
                    MediaSlot oldMedia = this.m_media;
                    // clean must run before m_media changes, because it returns the output through
                    // m_media, the slot that issued it.
                    clean();
                    this.m_media = value;
                    // Acquires an output from the new slot (none when it is null) and refreshes
                    // the counter before listeners hear of the change.
                    onSizeChanged();
                    this.MediaChanged?.Invoke(this, oldMedia);
                }
            }
        }

        /// <summary>
        /// -1 when no media is set.
        /// </summary>
        public int MediaId { get { return this.m_media?.Id ?? -1; } }

        /// <summary>
        /// The zone's own transform, in zone pixels; the crossfade effects move, zoom and turn the
        /// zones through it.
        /// </summary>
        public BitmapTransform Transformer { get { return this.m_transformer; } }

        /// <summary>
        /// Moves whenever the sample positions handed out by
        /// <see cref="updateTransformedStageBitmapPosAndPointsForMedia"/> no longer hold: a zone or
        /// source transform changed, or the frame came in another size or layout.
        /// </summary>
        public long TransformUpdateCount
        {
            get
            {
                // Reading folds in any transform change made since the last evaluate, so that
                // change shows at once.
                refreshTransformUpdateCount();
                return Interlocked.Read(ref this.m_transformUpdateCount);
            }
        }

        /// <summary>
        /// True while the front frame has another layout than the one the last bitmap positions
        /// were computed for, so sampling now would read the wrong pixels.
        /// </summary>
        public bool PixelsStale
        {
            get
            {
                // False before any frame arrives or while waiting for one, so a zone without
                // pixels is not reported as stale.
                MediaInfo front = this.m_mediaInfo;
                return front.pixels != null && !front.waitingForFirstImage && !positionsFit(front);
            }
        }

        /// <summary>
        /// Promotes a newer back frame, reports use to the slot with the zone's opacity and speed,
        /// and returns true only when the slot has a source whose status has no errors.
        /// </summary>
        public bool evaluate()
        {
            MediaSlot media = this.m_media;
            if (media != null)
            {
                swapPixelsBuffers();
                media.indicateInUse(this.m_opacity, this.m_speed);
                refreshTransformUpdateCount();
                return media.Source?.Status.HasErrors == false;
            }
            else
            {
                return false;
            }
        }

        public void evaluateAsDeactivated()
        {
            // For still images the front frame is kept and marked ready, so it can be shown again
            // without a new DataChange; other media wait for a fresh frame in both buffers.
            if (m_output?.Source?.Type == MediaSourceType.image)
            {
                //NOTE: keep the last image
                m_mediaInfo.waitingForFirstImage = false;
            }
            else
            {
                m_mediaInfo.waitingForFirstImage = true;
                m_backMediaInfo.waitingForFirstImage = true;
            }
        }

        private static (int, int, int, bool) layoutOf(MediaInfo m)
        {
            return (m.width, m.height, m.stride, m.isYInverted);
        }

        /// <summary>
        /// The layout is copied when positions are computed, because the buffer objects
        /// themselves are swapped and rewritten.
        /// </summary>
        private bool positionsFit(MediaInfo m)
        {
            return layoutOf(m) == this.m_positionsLayout;
        }

        /// <summary>
        /// Folds the zone transform and the current source's transform into one counter, so a
        /// caller compares a single number.
        /// </summary>
        private void refreshTransformUpdateCount()
        {
            // Null when there is no output or no source, and its count then reads -1.
            BitmapTransform sourceTransform = this.m_output?.Source?.Transform;
            long sourceCount = sourceTransform?.UpdateCount ?? -1;
            long zoneCount = this.m_transformer.UpdateCount;
            // Example: the zone count moving from 4 to 5 with the source unchanged raises the
            // combined counter once; a second call with no change leaves it alone.
            if (sourceTransform != this.m_seenSourceTransform || sourceCount != this.m_seenSourceTransformCount || zoneCount != this.m_seenZoneTransformCount)
            {
                this.m_seenSourceTransform = sourceTransform;
                this.m_seenSourceTransformCount = sourceCount;
                this.m_seenZoneTransformCount = zoneCount;
                Interlocked.Increment(ref this.m_transformUpdateCount);
            }
        }

        /// <summary>
        /// Builds the media-to-zone matrix from the source transform (translation in units of its
        /// own size) followed by the zone transform, both about the zone centre.
        /// </summary>
        public TransformMatrix CurrentTransformMatrix
        {
            get
            {
                // Starts from identity; composing the source first and the zone second gives the
                // mapping from media to zone.
                var m = new TransformMatrix { m11 = 1, m22 = 1 };
                BitmapTransform sourceTransform = this.m_output?.Source?.Transform;
                bool flipX = false, flipY = false;
                if (sourceTransform != null)
                {
                    m = compose(toMatrix(sourceTransform), m);
                    // Flips stay outside the matrix and are combined by XOR, so mirroring twice
                    // along one axis cancels.
                    flipX ^= sourceTransform.IsXInverted;
                    flipY ^= sourceTransform.IsYInverted;
                }
                m = compose(toMatrix(this.m_transformer), m);
                m.isXInverted = flipX ^ this.m_transformer.IsXInverted;
                m.isYInverted = flipY ^ this.m_transformer.IsYInverted;
                return m;
            }
        }

        /// <summary>
        /// Rotation and scale about the zone centre cx, cy, then a translation scaled from the
        /// transform's own size to zone pixels; tx and ty are chosen so that the centre maps to
        /// itself plus dx, dy. Example: zone width 100, t.Width 200 and TranslateX 50 give dx = 25.
        /// </summary>
        private TransformMatrix toMatrix(BitmapTransform t)
        {
            double a = t.RotationDegrees * Math.PI / 180.0;
            double cos = Math.Cos(a), sin = Math.Sin(a);
            double cx = (this.m_width - 1) / 2.0, cy = (this.m_height - 1) / 2.0;
            // Math.Max(1, ...) keeps a zero width or height from dividing by zero.
            double dx = t.TranslateX * this.m_width / Math.Max(1, t.Width);
            double dy = t.TranslateY * this.m_height / Math.Max(1, t.Height);
            var m = new TransformMatrix
            {
                m11 = cos * t.ScaleX,
                m12 = sin * t.ScaleX,
                m21 = -sin * t.ScaleY,
                m22 = cos * t.ScaleY,
            };
            m.tx = cx + dx - (cx * m.m11 + cy * m.m21);
            m.ty = cy + dy - (cx * m.m12 + cy * m.m22);
            return m;
        }

        /// <summary>first, then second (row vectors, as WPF's Matrix).</summary>
        private static TransformMatrix compose(TransformMatrix second, TransformMatrix first)
        {
            // Example: first a scale of 2, then a translation with tx 3, gives m11 2 and tx 3, so
            // x = 1 maps to 1*2 + 3 = 5.
            return new TransformMatrix
            {
                m11 = first.m11 * second.m11 + first.m12 * second.m21,
                m12 = first.m11 * second.m12 + first.m12 * second.m22,
                m21 = first.m21 * second.m11 + first.m22 * second.m21,
                m22 = first.m21 * second.m12 + first.m22 * second.m22,
                tx = first.tx * second.m11 + first.ty * second.m21 + second.tx,
                ty = first.tx * second.m12 + first.ty * second.m22 + second.ty,
            };
        }

        /// <summary>
        /// For each stage point in zone pixels, finds the media pixel shown there: transformed
        /// points feed the blurred reads, bitmap positions (byte offsets into the current frame,
        /// -1 outside it) the plain ones.
        /// </summary>
        public void updateTransformedStageBitmapPosAndPointsForMedia(IntPoint[] points, IntPoint[] transformedPoints, int[] bitmapPositions)
        {
            // The matrix maps media to zone, so each stage point is solved back through its
            // inverse.
            TransformMatrix m = CurrentTransformMatrix;
            // A determinant near zero, as with a zero scale, leaves every point undefined instead
            // of dividing by it.
            double det = m.m11 * m.m22 - m.m12 * m.m21;
            MediaInfo mediaInfo = this.m_mediaInfo;
            for (int i = 0; i < points.Length; ++i)
            {
                IntPoint p = points[i];
                IntPoint q;
                // Starts undefined and stays so for an undefined input, a singular matrix or a
                // point that lands outside the zone.
                q.X = IntPoint.UNDEFINED_COORD;
                q.Y = 0;
                if (p.X != IntPoint.UNDEFINED_COORD && Math.Abs(det) > 1e-12)
                {
                    // Inverse of the 2x2 part after removing the translation. Example: a scale of
                    // 2 with no translation gives det 4, and point (10,6) becomes (20/4, 12/4) =
                    // (5,3).
                    double px = p.X - m.tx, py = p.Y - m.ty;
                    double x = (px * m.m22 - py * m.m21) / det;
                    double y = (py * m.m11 - px * m.m12) / det;
                    // The flips mirror within the zone size, because the matrix carries them
                    // separately.
                    if (m.isXInverted) x = this.m_width - 1 - x;
                    if (m.isYInverted) y = this.m_height - 1 - y;
                    // Rounds to the nearest zone pixel; only coordinates inside the zone are
                    // stored, as ushort.
                    int ix = (int)Math.Round(x), iy = (int)Math.Round(y);
                    if (ix >= 0 && iy >= 0 && ix < this.m_width && iy < this.m_height)
                    {
                        q.X = (ushort)ix;
                        q.Y = (ushort)iy;
                    }
                }
                transformedPoints[i] = q;
                // The offset is taken from the front buffer as read above, and its layout is
                // recorded after the loop so readers can tell when the offsets no longer fit.
                bitmapPositions[i] = bitmapPosition(mediaInfo, q);
            }
            this.m_positionsLayout = layoutOf(mediaInfo);
        }

        private int bitmapPosition(MediaInfo mediaInfo, IntPoint q)
        {
            if (q.X == IntPoint.UNDEFINED_COORD || mediaInfo.pixels == null)
            {
                return -1;
            }
            // Scales the zone coordinate to the source pixel, then adds row times stride to column
            // times three. Example: scale 2.0, stride 600 and q = (10,4) give 8*600 + 20*3 = 4860,
            // which is kept only if its last byte, 4862, is below pixelsUsedLength.
            int y = mediaInfo.isYInverted ? this.m_height - 1 - q.Y : q.Y;
            int index = ((int)(y * mediaInfo.scaleY)) * mediaInfo.stride + ((int)(q.X * mediaInfo.scaleX)) * BYTES_PER_PIXEL;
            return index + 2 < mediaInfo.pixelsUsedLength ? index : -1;
        }

        private void onSizeChanged()
        {
            // Acquires a fresh output for the zone size and slice, hooks up its current source,
            // and subscribes for later changes; the counter refresh then sees a possibly new
            // source transform.
            clean();
            if (this.m_media != null)
            {
                this.m_output = this.m_media.acquireOutput(this.m_width, this.m_height, this.m_sliceIndex);
                // Called directly once so the current source is hooked up before any SourceChange
                // fires.
                m_output_SourceChange(this.m_output);
                this.m_output.SourceChange += m_output_SourceChange;
            }
            refreshTransformUpdateCount();
        }

        private void clean()
        {
            if (this.m_output != null)
            {
                // Unsubscribes before releasing, so no callback from a released output reaches
                // this zone.
                if (this.m_bitmapOutput != null)
                {
                    this.m_bitmapOutput.DataChange -= Output_DataChange;
                }
                this.m_output.SourceChange -= m_output_SourceChange;
                this.m_media.releaseOutput(this.m_output);
                this.m_bitmapOutput = null;
                this.m_output = null;
            }
            // Both buffers keep their pixels but are marked as waiting, so readers ignore them
            // until a new frame is copied.
            lock (this.m_pixelsBufferSwapLock)
            {
                this.m_mediaInfo.waitingForFirstImage = true;
                this.m_backMediaInfo.waitingForFirstImage = true;
            }
        }

        private void m_output_SourceChange(MediaSlotOutput slot)
        {
            // Moves the DataChange subscription to the output's current bitmap; a still image is
            // copied at once instead of waiting for a DataChange.
            if (this.m_bitmapOutput != null)
            {
                this.m_bitmapOutput.DataChange -= Output_DataChange;
            }
            this.m_bitmapOutput = this.m_output.Source != null ? this.m_output.Output : null;
            if (m_bitmapOutput != null)
            {
                if (m_output.Source.Type == MediaSourceType.image)
                {
                    Output_DataChange(m_bitmapOutput);
                }
                this.m_bitmapOutput.DataChange += Output_DataChange;
            }
        }

        private void Output_DataChange(BitmapData bitmapData)
        {
            // Ignores late events from a bitmap this zone no longer follows, and events that carry
            // no bitmap.
            if (bitmapData != this.m_bitmapOutput || bitmapData.Bitmap == null)
            {
                return;
            }
            updateBackPixelsBufferFromBitmap(bitmapData.Bitmap, bitmapData.IsYInverted);
        }

        private void swapPixelsBuffers()
        {
            bool layoutChanged = false;
            lock (this.m_pixelsBufferSwapLock)
            {
                // Only a strictly newer back frame is promoted.
                if (this.m_backMediaInfo.frameCounter > this.m_mediaInfo.frameCounter)
                {
                    MediaInfo temp = this.m_mediaInfo;
                    this.m_mediaInfo = this.m_backMediaInfo;
                    this.m_mediaInfo.opacity = this.Opacity;
                    this.m_backMediaInfo = temp;
                    // The old front becomes the back and takes the new count, so it is promoted
                    // again only after another copy raises that count.
                    this.m_backMediaInfo.frameCounter = this.m_mediaInfo.frameCounter;
                    // Compares against the buffer just dropped; the counter is raised outside the
                    // lock.
                    layoutChanged = layoutOf(this.m_mediaInfo) != layoutOf(temp);
                }
            }
            if (layoutChanged)
            {
                // Bitmap positions are byte offsets into the front buffer, so a new buffer asks
                // the callers for new positions.
                Interlocked.Increment(ref this.m_transformUpdateCount);
            }
        }

        private void updateBackPixelsBufferFromBitmap(Bitmap bitmap, bool isYInverted)
        {
            Rectangle sourceRect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // Locking as 24-bit RGB converts other pixel formats, so the copy is three bytes per
            // pixel.
            System.Drawing.Imaging.BitmapData srcData = bitmap.LockBits(sourceRect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            int height = bitmap.Height;
            int width = bitmap.Width;
            int stride = Math.Abs(srcData.Stride);
            int pixelByteCount = stride * bitmap.Height;
            lock (this.m_pixelsBufferSwapLock)
            {
                MediaInfo backMedia = this.m_backMediaInfo;
                // A new MediaInfo, with new scales, is built when the array is too small or the
                // frame size changed; the old array is reused if it is large enough.
                if (backMedia.pixels == null ||
                    pixelByteCount > backMedia.pixels.Length ||
                    backMedia.width != width ||
                    backMedia.height != height)
                {
                    var temp = new MediaInfo();
                    temp.pixels = backMedia.pixels != null && backMedia.pixels.Length >= pixelByteCount ? backMedia.pixels : new byte[pixelByteCount];
                    temp.pixelsUsedLength = pixelByteCount;
                    // Maps a zone coordinate in 0..m_width-1 onto 0..width-1 of the source image,
                    // plus half a zone pixel. A zone width of 1 divides by zero and gives an
                    // infinite or NaN scale.
                    temp.scaleX = (double)(width - 1) / (double)(this.m_width - 1) + 0.5 / this.m_width;
                    temp.scaleY = (double)(height - 1) / (double)(this.m_height - 1) + 0.5 / this.m_height;
                    temp.width = width;
                    temp.height = height;
                    // Carries the count over, so the increment below still makes this frame newer
                    // than the front.
                    temp.frameCounter = backMedia.frameCounter;
                    backMedia = temp;
                }
                backMedia.stride = stride;
                backMedia.isYInverted = isYInverted;
                // Copies stride times height bytes under the lock, so evaluate cannot swap in a
                // half-written buffer.
                Marshal.Copy(srcData.Scan0, backMedia.pixels, 0, pixelByteCount);
                ++backMedia.frameCounter;
                backMedia.waitingForFirstImage = false;
                this.m_backMediaInfo = backMedia;
            }
            bitmap.UnlockBits(srcData);
        }

        /// <summary>
        /// Reads the front buffer, so it turns false after evaluate swaps in a copied frame, or for
        /// a still image in evaluateAsDeactivated.
        /// </summary>
        public bool WaitingForFirstImage { get { return this.m_mediaInfo.waitingForFirstImage; } }

        /// <summary>
        /// Returns false, leaving the outputs alone, when nothing new can be drawn. frameCounter is
        /// both input and output: passing back the last value skips frames that are unchanged.
        /// The matrix is given on every call, so a view follows transform changes on still frames.
        /// </summary>
        public bool getMediaPixels(Func<int, int, WriteableBitmap> destBitmap, out TransformMatrix transformMatrix, ref long frameCounter, ref double opacity)
        {
            // Computed before the lock, since it reads only the transforms.
            transformMatrix = CurrentTransformMatrix;
            lock (this.m_pixelsBufferSwapLock)
            {
                MediaInfo mediaInfo = this.m_mediaInfo;
                if (mediaInfo.waitingForFirstImage)
                {
                    return false;
                }
                if (mediaInfo.frameCounter == frameCounter)
                {
                    return false;    //NOTE: avoids reevaluating what did not change
                }
                if (mediaInfo.pixels == null)
                {
                    return false;    //NOTE: No pixels..
                }
                if (this.m_output == null)
                {
                    return false;
                }
                // Zeroed before the last check, so a near-transparent frame returns false with
                // opacity 0 and frameCounter left as it was passed in.
                opacity = 0;
                if (mediaInfo.opacity < 0.0001)
                {
                    return false;
                }
                // The callback gets the frame size and returns the bitmap to fill; writing inside
                // the lock keeps the frame from changing during the copy.
                WriteableBitmap map = destBitmap(mediaInfo.width, mediaInfo.height);
                map.WritePixels(new System.Windows.Int32Rect(0, 0, mediaInfo.width, mediaInfo.height), mediaInfo.pixels, mediaInfo.stride, 0);
                frameCounter = mediaInfo.frameCounter;
                // The buffer's own Y inversion is folded into the flag, since the bytes are
                // written without flipping.
                transformMatrix.isYInverted ^= mediaInfo.isYInverted;
                opacity = mediaInfo.opacity;

                return true;
            }
        }

        /// <summary>
        /// Reads the front frame at the positions from
        /// <see cref="updateTransformedStageBitmapPosAndPointsForMedia"/>; -1 reads black.
        /// </summary>
        public void getPixelsAt(int[] bitmapPositions, Constants.RGB[] colors)
        {
            MediaInfo mediaInfo = this.m_mediaInfo;
            // Leaves colors untouched when the offsets were computed for another layout, because
            // they would point at the wrong bytes.
            if (mediaInfo.pixels == null || mediaInfo.waitingForFirstImage || !positionsFit(mediaInfo))
            {
                return;
            }
            byte[] pixels = mediaInfo.pixels;
            for (int i = 0; i < bitmapPositions.Length; ++i)
            {
                int index = bitmapPositions[i];
                Constants.RGB color;
                if (index >= 0)
                {
                    // Bytes are stored B, G, R in memory.
                    color.B = pixels[index];
                    color.G = pixels[index + 1];
                    color.R = pixels[index + 2];
                }
                else
                {
                    color.R = color.G = color.B = 0;
                }
                colors[i] = color;
            }
        }

        /// <summary>
        /// opacity2 weights the media pixel and opacity1 the colour already in the array.
        /// </summary>
        public void getPixelsAtBlend(int[] bitmapPositions, Constants.RGB[] colors, double opacity1, double opacity2)
        {
            MediaInfo mediaInfo = this.m_mediaInfo;
            if (mediaInfo.pixels == null || mediaInfo.waitingForFirstImage || !positionsFit(mediaInfo))
            {
                return;
            }
            byte[] pixels = mediaInfo.pixels;
            for (int i = 0; i < bitmapPositions.Length; ++i)
            {
                int index = bitmapPositions[i];
                // Entries at -1 keep their existing colour here, where getPixelsAt turns them
                // black.
                if (index >= 0)
                {
                    colors[i] = blend(colors[i], pixels[index + 2], pixels[index + 1], pixels[index], opacity1, opacity2);
                }
            }
        }

        public void getPixelsAtBlur(IntPoint[] transformedPoints, Constants.RGB[] colors, int blur)
        {
            MediaInfo mediaInfo = this.m_mediaInfo;
            // Works from transformed points rather than byte offsets, so it needs no layout check;
            // every entry is overwritten, and unmapped points become black.
            if (mediaInfo.pixels == null || mediaInfo.waitingForFirstImage)
            {
                return;
            }
            for (int i = 0; i < transformedPoints.Length; ++i)
            {
                colors[i] = averageAround(mediaInfo, transformedPoints[i], blur, out _);
            }
        }

        public void getPixelsAtBlendBlur(IntPoint[] transformedPoints, Constants.RGB[] colors, double opacity1, double opacity2, int blur)
        {
            MediaInfo mediaInfo = this.m_mediaInfo;
            if (mediaInfo.pixels == null || mediaInfo.waitingForFirstImage)
            {
                return;
            }
            for (int i = 0; i < transformedPoints.Length; ++i)
            {
                Constants.RGB c = averageAround(mediaInfo, transformedPoints[i], blur, out bool any);
                // Points with no readable pixel keep their existing colour.
                if (any)
                {
                    colors[i] = blend(colors[i], c.R, c.G, c.B, opacity1, opacity2);
                }
            }
        }

        private static Constants.RGB blend(Constants.RGB color, byte r, byte g, byte b, double opacity1, double opacity2)
        {
            // When the two weights sum to at most 1, the result cannot go past 255. For example,
            // 200*0.5 + 100*0.5 + 0.5 rounds to 150.
            color.R = Constants.RGB.clamp(r * opacity2 + color.R * opacity1 + 0.5);
            color.G = Constants.RGB.clamp(g * opacity2 + color.G * opacity1 + 0.5);
            color.B = Constants.RGB.clamp(b * opacity2 + color.B * opacity1 + 0.5);
            return color;
        }

        /// <summary>
        /// Mean colour of the zone pixels within blur of the point (a square), read from the frame
        /// the zone pixels map to; an unmapped point is black.
        /// </summary>
        private Constants.RGB averageAround(MediaInfo mediaInfo, IntPoint point, int blur, out bool any)
        {
            Constants.RGB color;
            color.R = color.G = color.B = 0;
            any = false;
            if (point.X == IntPoint.UNDEFINED_COORD)
            {
                return color;
            }
            // Window of up to (2*blur+1) squared zone pixels, clipped at the zone edges, each
            // mapped to the source as in bitmapPosition. Example: blur 1 at corner (0,0) covers x
            // and y in 0..1, which is four pixels.
            int r = 0, g = 0, b = 0, n = 0;
            int x0 = Math.Max(0, point.X - blur), x1 = Math.Min(this.m_width - 1, point.X + blur);
            int y0 = Math.Max(0, point.Y - blur), y1 = Math.Min(this.m_height - 1, point.Y + blur);
            for (int y = y0; y <= y1; ++y)
            {
                int row = mediaInfo.isYInverted ? this.m_height - 1 - y : y;
                int rowIndex = ((int)(row * mediaInfo.scaleY)) * mediaInfo.stride;
                for (int x = x0; x <= x1; ++x)
                {
                    int index = rowIndex + ((int)(x * mediaInfo.scaleX)) * BYTES_PER_PIXEL;
                    // Skips source offsets past the frame's used bytes, so n counts only pixels
                    // actually read.
                    if (index + 2 >= mediaInfo.pixelsUsedLength)
                    {
                        continue;
                    }
                    b += mediaInfo.pixels[index];
                    g += mediaInfo.pixels[index + 1];
                    r += mediaInfo.pixels[index + 2];
                    ++n;
                }
            }
            if (n > 0)
            {
                // Integer division truncates, so a mean of 127.5 gives 127.
                color.R = (byte)(r / n);
                color.G = (byte)(g / n);
                color.B = (byte)(b / n);
                any = true;
            }
            return color;
        }
    }
}
