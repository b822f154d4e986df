using TalmeZa.ViewModel.VideoProcessing;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace TalmeZa.Model.Media
{
    public sealed class MediaZone : IDisposable
    {
        public delegate void MediaChangedHandler(MediaZone zone, MediaSlot oldMedia);

        private class MediaInfo
        {
            public byte[] pixels;
            public int pixelsUsedLength;
            public int stride;
            public bool isYInverted;
            public int width, height;
            public long frameCounter;
            public double scaleX = 1.0;
            public double scaleY = 1.0;
            public bool waitingForFirstImage = true;
            public double opacity = 1.0;
        }

        private const int BYTES_PER_PIXEL = 3;

        private long m_evaluateLastReceivedBitmapFrameCounter = -1;
        private long m_bitmapToBeTransformedFrameCounter = -1;
        private Bitmap m_bitmapToBeTransformed = null;
        private object m_evaluateTransformLock = new object();
        private long m_nbNewBitmapsWithoutTransforms = 0;
        private object m_pixelsBufferSwapLock = new object();
        private MediaInfo m_mediaInfo = new MediaInfo();
        private MediaInfo m_backMediaInfo = new MediaInfo();
        private MediaSlot m_media = null;
        private MediaSlotOutput m_output = null;
        private BitmapData m_bitmapOutput = null;
        private BitmapTransformer m_transformer;
        private readonly int m_width;
        private readonly int m_height;
        private double m_speed = 1.0;
        private double m_opacity = 1.0;

        public MediaZone(int width, int height)
        {
            this.m_width = width;
            this.m_height = height;
            this.m_transformer = new BitmapTransformer(width, height);
        }

        public void Dispose()
        {
            clean();
            this.m_transformer.Dispose();
            if (this.m_bitmapToBeTransformed != null)
            {
                this.m_bitmapToBeTransformed.Dispose();
                this.m_bitmapToBeTransformed = null;
            }
        }

        public event MediaChangedHandler MediaChanged;

        public double Opacity { get { return this.m_opacity; } set { this.m_opacity = value; } }

        public int Width { get { return this.m_width; } }

        public int Height { get { return this.m_height; } }

        public double Speed { get { return this.m_speed; } set { this.m_speed = value; } }

        public MediaSlot Media
        {
            get { return this.m_media; }
            set
            {
                if (this.m_media != value)
                {
                    MediaSlot oldMedia = this.m_media;
                    // Releases the old output and resets the buffers before switching, so no frame
                    // from the old media is shown.
                    clean();
                    this.m_media = value;
                    onSizeChanged();
                    this.MediaChanged?.Invoke(this, oldMedia);
                }
            }
        }

        public int MediaId { get { return this.m_media?.Id ?? -1; } }

        public BitmapTransformer Transformer { get { return this.m_transformer; } }

        public bool evaluate()
        {
            MediaSlot media = this.m_media;
            if (media != null)
            {
                swapPixelsBuffers();
                media.indicateInUse(this.m_opacity, this.m_speed);
                // True only when the source reports no errors. A missing source counts as false.
                return media.Source?.Status.HasErrors == false;
            }
            else
            {
                return false;
            }
        }

        public bool EvaluateTransformNeeded
        {
            get
            {
                // Work is needed when transforms are active, a transform changed, or a frame
                // arrived that has not been evaluated yet. Zones that are fully transparent or
                // have no output are skipped.
                return this.m_output != null &&
                    this.Opacity > 0.0001 &&
                    (this.m_transformer.AnyTransforms || this.m_transformer.TransformUpdatedSinceLastEvaluate || this.m_evaluateLastReceivedBitmapFrameCounter != this.m_bitmapToBeTransformedFrameCounter);
            }
        }

        public void evaluateTransforms()
        {
            if (EvaluateTransformNeeded)
            {
                lock (this.m_evaluateTransformLock)
                {
                    // The counter is captured under the lock, so a frame that arrives during
                    // evaluation still counts as unprocessed.
                    long receivedFrameCounter = this.m_bitmapToBeTransformedFrameCounter;
                    if (this.m_evaluateLastReceivedBitmapFrameCounter != receivedFrameCounter || this.m_transformer.TransformUpdatedSinceLastEvaluate)
                    {
                        MediaInfo backMedia = this.m_backMediaInfo;
                        // Transforms were added after frames had already gone straight to the back
                        // buffer. The transformer's input is rebuilt from those back pixels.
                        if (this.m_bitmapToBeTransformed == null && backMedia.pixels != null && !backMedia.waitingForFirstImage && this.m_transformer.AnyTransforms)
                        {
                            //NOTE: was the back pixels buffer updated? Create a bitmap and give it to the transformer
                            this.m_bitmapToBeTransformed = new Bitmap(backMedia.width, backMedia.height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                            System.Drawing.Imaging.BitmapData data = this.m_bitmapToBeTransformed.LockBits(new Rectangle(0, 0, this.m_bitmapToBeTransformed.Width, this.m_bitmapToBeTransformed.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, this.m_bitmapToBeTransformed.PixelFormat);
                            // pixelsUsedLength assumes the new bitmap's stride matches the stride
                            // recorded in the back buffer.
                            Marshal.Copy(backMedia.pixels, 0, data.Scan0, backMedia.pixelsUsedLength);
                            this.m_bitmapToBeTransformed.UnlockBits(data);
                            this.m_transformer.IsYInverted = backMedia.isYInverted;
                        }
                        if (this.m_bitmapToBeTransformed != null)
                        {
                            if (this.m_transformer.AnyTransforms)
                            {
                                this.m_transformer.evaluate(this.m_bitmapToBeTransformed);
                                updateBackPixelsBufferFromBitmap(this.m_transformer.Bitmap, m_transformer.IsYInverted);
                            }
                            else
                            {
                                updateBackPixelsBufferFromBitmap(this.m_bitmapToBeTransformed, m_transformer.IsYInverted);
                                // With no transforms left, the untransformed frame is published
                                // once and the transformer is reset.
                                this.m_transformer.resetTransforms();
                            }
                        }
                        this.m_evaluateLastReceivedBitmapFrameCounter = receivedFrameCounter;
                    }
                }
            }
        }

        private Bitmap copyBitmapToBuffer(Bitmap source, Bitmap dest)
        {
            if (source == null)
            {
                return dest;
            }
            if (dest != null)
            {
                if (dest.Width != source.Width || dest.Height != source.Height || dest.PixelFormat != source.PixelFormat)
                {
                    dest.Dispose();
                    dest = null;
                }
            }
            if (dest == null)
            {
                dest = BitmapHelpers.cloneBitmap(source);
            }
            else
            {
                BitmapHelpers.copyPixelsToSameSizeAndFormat(source, dest);
            }
            return dest;
        }

        public void evaluateAsDeactivated()
        {
            // Still images keep their last frame while deactivated. Other sources must wait for a
            // fresh frame.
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

        private void onSizeChanged()
        {
            clean();
            if (this.m_media != null)
            {
                this.m_output = this.m_media.acquireOutput(this.m_width, this.m_height);
                m_output_SourceChange(this.m_output);
                this.m_output.SourceChange += m_output_SourceChange;
            }
        }

        private void clean()
        {
            if (this.m_output != null)
            {
                if (this.m_bitmapOutput != null)
                {
                    this.m_bitmapOutput.DataChange -= Output_DataChange;
                }
                this.m_output.SourceChange -= m_output_SourceChange;
                this.m_media.releaseOutput(this.m_output);
                this.m_bitmapOutput = null;
                this.m_output = null;
            }
            lock (this.m_evaluateTransformLock)
            {
                // Equal counters mean no pending frame, so no stale bitmap is transformed after a
                // media or size change.
                this.m_bitmapToBeTransformedFrameCounter = this.m_evaluateLastReceivedBitmapFrameCounter;
                this.m_nbNewBitmapsWithoutTransforms = 0;
                this.m_mediaInfo.waitingForFirstImage = true;
                this.m_backMediaInfo.waitingForFirstImage = true;
            }
        }

        private void m_output_SourceChange(MediaSlotOutput slot)
        {
            if (this.m_bitmapOutput != null)
            {
                this.m_bitmapOutput.DataChange -= Output_DataChange;
            }
            this.m_bitmapOutput = this.m_output.Source != null ? this.m_output.Output : null;
            if (m_bitmapOutput != null)
            {
                if (m_output.Source.Type == MediaSourceType.image)
                {
                    // Still images may never raise DataChange again, so the current image is
                    // pulled in right away.
                    Output_DataChange(m_bitmapOutput);
                }
                this.m_bitmapOutput.DataChange += Output_DataChange;
            }
        }

        private void Output_DataChange(BitmapData bitmapData)
        {
            // Ignores events from a bitmap output that has since been replaced.
            if (bitmapData != this.m_bitmapOutput)
            {
                return;
            }
            if (this.m_transformer.AnyTransforms)
            {
                lock (this.m_evaluateTransformLock)
                {
                    this.m_transformer.IsYInverted = bitmapData.IsYInverted;
                    this.m_bitmapToBeTransformed = copyBitmapToBuffer(bitmapData.Bitmap, this.m_bitmapToBeTransformed);
                    ++this.m_bitmapToBeTransformedFrameCounter;
                    this.m_nbNewBitmapsWithoutTransforms = 0;
                }
            }
            else
            {
                // The transformer input is kept alive for up to 100 frames with no transforms, so
                // a transform added soon can start right away. After that the input is freed.
                if (this.m_bitmapToBeTransformed != null)
                {
                    lock (this.m_evaluateTransformLock)
                    {
                        this.m_transformer.IsYInverted = bitmapData.IsYInverted;
                        this.m_bitmapToBeTransformed = copyBitmapToBuffer(bitmapData.Bitmap, this.m_bitmapToBeTransformed);
                        ++this.m_bitmapToBeTransformedFrameCounter;
                        ++this.m_nbNewBitmapsWithoutTransforms;
                        if (this.m_nbNewBitmapsWithoutTransforms > 100)
                        {
                            //NOTE: if a transform was not used for the last 100 new bitmaps, the bitmap to be transformed will
                            //be disposed until a new transform is added
                            this.m_bitmapToBeTransformed.Dispose();
                            this.m_bitmapToBeTransformed = null;
                        }
                    }
                }
                else
                {
                    updateBackPixelsBufferFromBitmap(bitmapData.Bitmap, bitmapData.IsYInverted);
                }
                // Still images are always kept as transformer input, because no new frame may
                // arrive for a transform added later.
                if (m_output?.Source?.Type == MediaSourceType.image)
                {
                    lock (this.m_evaluateTransformLock)
                    {
                        this.m_bitmapToBeTransformed = copyBitmapToBuffer(bitmapData.Bitmap, this.m_bitmapToBeTransformed);
                    }
                }
            }
        }

        private void swapPixelsBuffers()
        {
            lock (this.m_pixelsBufferSwapLock)
            {
                // The writer bumps the back frame counter on every update, so a higher counter
                // means a newer frame is waiting. Without this check, a frame would be swapped
                // back and forth and the front buffer would go stale.
                if (this.m_backMediaInfo.frameCounter > this.m_mediaInfo.frameCounter)
                {
                    MediaInfo temp = this.m_mediaInfo;
                    this.m_mediaInfo = this.m_backMediaInfo;
                    // Opacity is taken at swap time, so each front buffer carries the opacity that
                    // was current when it became visible.
                    this.m_mediaInfo.opacity = this.Opacity;
                    this.m_backMediaInfo = temp;
                    // Aligning the counters stops the old front buffer from being swapped in again
                    // until it is rewritten.
                    this.m_backMediaInfo.frameCounter = this.m_mediaInfo.frameCounter;
                }
            }
        }

        private void updateBackPixelsBufferFromBitmap(Bitmap bitmap, bool isYInverted)
        {
            Rectangle sourceRect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            System.Drawing.Imaging.BitmapData srcData = bitmap.LockBits(sourceRect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            int height = bitmap.Height;
            int width = bitmap.Width;
            // Stride is taken as positive, and rows are addressed top-down from Scan0. isYInverted
            // is what records flipped images.
            int stride = Math.Abs(srcData.Stride);
            int pixelByteCount = stride * bitmap.Height;
            lock (this.m_pixelsBufferSwapLock)
            {
                MediaInfo backMedia = this.m_backMediaInfo;
                // The buffer is rebuilt when it is too small or the size changed. An array big
                // enough is reused, so pixels.Length can be larger than pixelsUsedLength.
                if (backMedia.pixels == null ||
                    pixelByteCount > backMedia.pixels.Length ||
                    backMedia.width != width ||
                    backMedia.height != height)
                {
                    var temp = new MediaInfo();
                    // A new MediaInfo is built instead of resizing in place. This keeps width,
                    // height and scale consistent with each other under the swap lock.
                    temp.pixels = backMedia.pixels != null && backMedia.pixels.Length >= pixelByteCount ? backMedia.pixels : new byte[pixelByteCount];
                    temp.pixelsUsedLength = pixelByteCount;
                    // Maps a zone coordinate in 0..m_width-1 onto 0..width-1 of the source image,
                    // plus half a zone pixel. For example, zone width 10 and source width 100 give
                    // 99/9 + 0.05 = 11.05, so x = 9 samples column (int)(99.45) = 99. A zone width
                    // of 1 divides by zero and gives an infinite or NaN scale.
                    temp.scaleX = (double)(width - 1) / (double)(this.m_width - 1) + 0.5 / this.m_width;
                    temp.scaleY = (double)(height - 1) / (double)(this.m_height - 1) + 0.5 / this.m_height;
                    temp.width = width;
                    temp.height = height;
                    // The counter is carried over so the increment below still makes the back
                    // buffer newer than the front one.
                    temp.frameCounter = backMedia.frameCounter;
                    backMedia = temp;
                }
                backMedia.stride = stride;
                backMedia.isYInverted = isYInverted;
                Marshal.Copy(srcData.Scan0, backMedia.pixels, 0, pixelByteCount);
                ++backMedia.frameCounter;
                backMedia.waitingForFirstImage = false;
                this.m_backMediaInfo = backMedia;
            }
            // Bits stay locked until the copy under the swap lock is done.
            bitmap.UnlockBits(srcData);
        }

        public bool WaitingForFirstImage { get { return this.m_mediaInfo.waitingForFirstImage; } }

        /// <summary>
        /// Returns false, leaving the outputs alone, when nothing new can be drawn. frameCounter is
        /// both input and output: passing back the last value skips frames that are unchanged.
        /// </summary>
        public bool getMediaPixels(Func<int, int, WriteableBitmap> destBitmap, ref bool isYInverted, ref long frameCounter, ref double opacity)
        {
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
                // opacity is zeroed before the opacity test, so callers see 0 when the front
                // buffer is fully transparent.
                opacity = 0;
                if (mediaInfo.opacity < 0.0001)
                {
                    return false;
                }
                WriteableBitmap map = destBitmap(mediaInfo.width, mediaInfo.height);
                map.WritePixels(new System.Windows.Int32Rect(0, 0, mediaInfo.width, mediaInfo.height), mediaInfo.pixels, mediaInfo.stride, 0);
                frameCounter = mediaInfo.frameCounter;
                isYInverted = mediaInfo.isYInverted;
                opacity = mediaInfo.opacity;

                return true;
            }
        }

        public void getPixelsAt(IntPoint[] points, Constants.RGB[] colors)
        {
            // Reads the front buffer without taking the swap lock. A swap can happen between calls
            // but not within a buffer, because only the reference is read.
            MediaInfo mediaInfo = this.m_mediaInfo;
            if (mediaInfo.pixels == null || mediaInfo.waitingForFirstImage)
            {
                return;
            }
            if (mediaInfo.isYInverted)
            {
                int height = this.m_height - 1;
                for (int i = 0; i < points.Length; ++i)
                {
                    if (points[i].X != ushort.MaxValue)
                    {
                        // Flipped images sample row (m_height-1 - Y). Points whose X equals
                        // ushort.MaxValue mark unmapped fixtures and come out black.
                        int index = ((int)((height - points[i].Y) * mediaInfo.scaleY)) * mediaInfo.stride + ((int)(points[i].X * mediaInfo.scaleX)) * BYTES_PER_PIXEL;
                        Constants.RGB color;
                        // Format24bppRgb stores bytes in B, G, R order.
                        color.B = mediaInfo.pixels[index];
                        color.G = mediaInfo.pixels[index + 1];
                        color.R = mediaInfo.pixels[index + 2];
                        colors[i] = color;
                    }
                    else
                    {
                        Constants.RGB color;
                        color.R = color.G = color.B = 0;
                        colors[i] = color;
                    }
                }
            }
            else
            {
                for (int i = 0; i < points.Length; ++i)
                {
                    if (points[i].X != ushort.MaxValue)
                    {
                        int index = ((int)(points[i].Y * mediaInfo.scaleY)) * mediaInfo.stride + ((int)(points[i].X * mediaInfo.scaleX)) * BYTES_PER_PIXEL;
                        Constants.RGB color;
                        color.B = mediaInfo.pixels[index];
                        color.G = mediaInfo.pixels[index + 1];
                        color.R = mediaInfo.pixels[index + 2];
                        colors[i] = color;
                    }
                    else
                    {
                        Constants.RGB color;
                        color.R = color.G = color.B = 0;
                        colors[i] = color;
                    }
                }
            }
        }

        public void getPixelsAtBlend(IntPoint[] points, Constants.RGB[] colors, double opacity1, double opacity2)
        {
            MediaInfo mediaInfo = this.m_mediaInfo;
            if (mediaInfo.pixels == null || mediaInfo.waitingForFirstImage)
            {
                return;
            }
            // When the two weights sum to at most 1, the result cannot go past 255, so a plain
            // cast is enough. Otherwise the value is clamped.
            if (opacity1 + opacity2 <= 1)
            {
                if (mediaInfo.isYInverted)
                {
                    int height = this.m_height - 1;
                    for (int i = 0; i < points.Length; ++i)
                    {
                        if (points[i].X != ushort.MaxValue)
                        {
                            int index = ((int)((height - points[i].Y) * mediaInfo.scaleY)) * mediaInfo.stride + ((int)(points[i].X * mediaInfo.scaleX)) * BYTES_PER_PIXEL;
                            Constants.RGB color = colors[i];
                            // opacity2 weights the media pixel and opacity1 weights the colour
                            // already in the array. For example, 200*0.5 + 100*0.5 + 0.5 rounds to
                            // 150.
                            color.B = (byte)(mediaInfo.pixels[index] * opacity2 + color.B * opacity1 + 0.5);
                            color.G = (byte)(mediaInfo.pixels[index + 1] * opacity2 + color.G * opacity1 + 0.5);
                            color.R = (byte)(mediaInfo.pixels[index + 2] * opacity2 + color.R * opacity1 + 0.5);
                            colors[i] = color;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < points.Length; ++i)
                    {
                        if (points[i].X != ushort.MaxValue)
                        {
                            int index = ((int)(points[i].Y * mediaInfo.scaleY)) * mediaInfo.stride + ((int)(points[i].X * mediaInfo.scaleX)) * BYTES_PER_PIXEL;
                            Constants.RGB color = colors[i];
                            color.B = (byte)(mediaInfo.pixels[index] * opacity2 + color.B * opacity1 + 0.5);
                            color.G = (byte)(mediaInfo.pixels[index + 1] * opacity2 + color.G * opacity1 + 0.5);
                            color.R = (byte)(mediaInfo.pixels[index + 2] * opacity2 + color.R * opacity1 + 0.5);
                            colors[i] = color;
                        }
                    }
                }
            }
            else
            {
                if (mediaInfo.isYInverted)
                {
                    int height = this.m_height - 1;
                    for (int i = 0; i < points.Length; ++i)
                    {
                        if (points[i].X != ushort.MaxValue)
                        {
                            int index = ((int)((height - points[i].Y) * mediaInfo.scaleY)) * mediaInfo.stride + ((int)(points[i].X * mediaInfo.scaleX)) * BYTES_PER_PIXEL;
                            Constants.RGB color = colors[i];
                            color.B = Constants.RGB.clamp(mediaInfo.pixels[index] * opacity2 + color.B * opacity1 + 0.5);
                            color.G = Constants.RGB.clamp(mediaInfo.pixels[index + 1] * opacity2 + color.G * opacity1 + 0.5);
                            color.R = Constants.RGB.clamp(mediaInfo.pixels[index + 2] * opacity2 + color.R * opacity1 + 0.5);
                            colors[i] = color;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < points.Length; ++i)
                    {
                        if (points[i].X != ushort.MaxValue)
                        {
                            int index = ((int)(points[i].Y * mediaInfo.scaleY)) * mediaInfo.stride + ((int)(points[i].X * mediaInfo.scaleX)) * BYTES_PER_PIXEL;
                            Constants.RGB color = colors[i];
                            color.B = Constants.RGB.clamp(mediaInfo.pixels[index] * opacity2 + color.B * opacity1 + 0.5);
                            color.G = Constants.RGB.clamp(mediaInfo.pixels[index + 1] * opacity2 + color.G * opacity1 + 0.5);
                            color.R = Constants.RGB.clamp(mediaInfo.pixels[index + 2] * opacity2 + color.R * opacity1 + 0.5);
                            colors[i] = color;
                        }
                    }
                }
            }
        }
    }
}
