using System;
using System.Collections.Generic;

namespace ELM.Model
{
    /// <summary>
    /// Paints an already-evaluated stage into a pixel buffer.
    ///
    /// When showMerge is true, each strip's pixels and multipliers are read
    /// from the MergedFrame; if a strip has no merged picture, it is skipped
    /// while the stage is inactive, and painting stops with nothing to show
    /// while the stage is active.
    /// </summary>
    public static class StageOutputRenderer
    {
        /// <summary>
        /// Clears data to black, then paints every strip's pixels with its
        /// LED colour at the mapped point on the stage.
        /// data, width, height, stride and bytesPerPixel describe the pixel
        /// surface; border is the margin reserved around the stage. stage
        /// supplies Width and Height — the extent the strip coordinates are
        /// measured in. Returns whether there is something to show.
        /// </summary>
        public static bool render(
            Stage stage,
            MergedFrame frame,
            Console console,
            IReadOnlyList<MappedString> strips,
            byte[] data,
            int width,
            int height,
            int stride,
            int bytesPerPixel,
            int border,
            bool showMerge)
        {
            // Clearing is needed because each channel below keeps the maximum of what is already
            // there, so stale bytes from the previous frame would survive.
            System.Array.Clear(data, 0, data.Length);
            var somethingToShow = false;

            // Scale from stage units to the drawable area inside the border. For example, a width
            // of 420 with a border of 10 on a stage 100 wide gives 4.0 pixels per unit.
            var multX = (double)(width - 2 * border) / stage.Width;
            var multY = (double)(height - 2 * border) / stage.Height;

            var val = new Constants.RGB();

            for (var i = 0; i < strips.Count; i++)
            {
                var mappedString = strips[i];
                var ledpoints = mappedString.Points;
                System.ReadOnlySpan<Constants.RGB> ledpixels = mappedString.Pixels;
                var fromDMX_rG = mappedString.redMult;
                var fromDMX_gG = mappedString.greenMult;
                var fromDMX_bG = mappedString.blueMult;

                Constants.RGB stageColorComps;
                Constants.RGB stageRedColorComps;
                Constants.RGB stageGreenColorComps;

                if (showMerge)
                {
                    MergedStripView view;
                    // With no frame at all, every strip counts as lacking a merged picture.
                    if (frame == null || !frame.tryGetMergedStrip(mappedString, out view))
                    {
                        if (!stage.IsActive)
                            continue;

                        // An active stage with a missing merged strip aborts the whole paint and
                        // reports nothing to show, even if earlier strips were already painted
                        // into data.
                        somethingToShow = false;
                        break;
                    }

                    ledpixels = view.Pixels;
                    fromDMX_rG = view.redMult;
                    fromDMX_gG = view.greenMult;
                    fromDMX_bG = view.blueMult;
                }

                // Set as soon as any strip gets this far, even if none of its points lie on the
                // stage.
                somethingToShow = true;

                console.LEDPreviewColorCompsFor(mappedString, out stageColorComps, out stageRedColorComps, out stageGreenColorComps);

                // Only the shorter of the points and pixels is painted, so a length mismatch drops
                // the extra entries rather than indexing past them.
                for (var j = 0; j < ledpoints.Length && j < ledpixels.Length; j++)
                {
                    // X == ushort.MaxValue marks a point off the stage.
                    if (ledpoints[j].X != ushort.MaxValue)
                    {
                        var dmx = ledpixels[j];

                        // Adding 0.5 maps the centre of a stage cell; with multY 4.0, Y 3 gives
                        // (3.5 × 4) = pixel 14. The caller must size data so that the border plus
                        // this offset stays inside the buffer.
                        var pixelY = (int)((ledpoints[j].Y + 0.5) * multY);
                        var pixelX = (int)((ledpoints[j].X + 0.5) * multX);
                        var bufferPos = (pixelY + border) * stride + (pixelX + border) * bytesPerPixel;

                        // Each DMX channel, scaled to 0..1 and by its multiplier, weights one
                        // preview colour; the three weighted colours are summed into val.
                        val.setAdd(
                            stageColorComps.multRet((dmx.R / 255.0f) * fromDMX_rG),
                            stageRedColorComps.multRet((dmx.G / 255.0f) * fromDMX_gG),
                            stageGreenColorComps.multRet((dmx.B / 255.0f) * fromDMX_bG));

                        // BGR order; the fourth byte is left untouched.
                        data[bufferPos] = Math.Max(data[bufferPos], val.B);
                        // Taking the maximum keeps the brightest LED where several points land on
                        // the same pixel, rather than letting the last strip drawn win.
                        data[bufferPos + 1] = Math.Max(data[bufferPos + 1], val.G);
                        data[bufferPos + 2] = Math.Max(data[bufferPos + 2], val.R);
                    }
                }
            }

            return somethingToShow;
        }
    }
}
