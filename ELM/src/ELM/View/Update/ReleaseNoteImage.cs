using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using ELM.Model.Diagnostics;

namespace ELM.View.Update
{
    /// <summary>
    /// Builds the bitmap <see cref="Image"/> used for release note listings, enforcing
    /// safety. The update feed (and the version history it contains) is a remote, network-sourced,
    /// user-influenceable document, so the image URI must be <b>https</b> and on an exact host
    /// allow-list before we will ever request it. Anything else (non-https, other hosts)
    /// is dropped and the note simply renders without a picture, the release
    /// notes themselves are unaffected.
    /// Decoding is also bounded and image failures are non-fatal (the updater
    /// dialog must never crash because a release-note image failed to load).
    /// </summary>
    public static class ReleaseNoteImage
    {
        /// <summary>
        /// Exact hosts allowed to serve release note images. Exact matches only, no
        /// wildcards or suffix matching, so a lookalike such as
        /// <c>githubusercontent.com.attacker.test</c> is rejected.
        /// </summary>
        private static readonly string[] AllowedHosts = new[]
        {
            "github.com",
            "github.io",
            "githubusercontent.com",
            "raw.githubusercontent.com",
            "user-images.githubusercontent.com",
        };

        /// <summary>
        /// Returns true only when <paramref name="url"/> is an absolute https URI whose
        /// host is on <see cref="AllowedHosts"/>.
        /// </summary>
        public static bool IsAllowed(string url)
        {
            // Null, empty and whitespace-only URLs are never allowed.
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }
            // TryCreate keeps malformed input from throwing, and UriKind.Absolute rejects relative
            // paths that could resolve against a local base.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return false;
            }
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false; // file://, http (non-TLS), custom schemes: all dropped.
            }
            // Uri.Host holds only the host name, without scheme, port, path or user info, so only
            // the name is compared, case-insensitively.
            foreach (var host in AllowedHosts)
            {
                if (string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a safe release note <see cref="Image"/>, or returns <c>null</c> when the
        /// URL fails validation (non-https or off the allow-list). Rendering is best-effort:
        /// load/decode failures hide the image and log via <see cref="Log"/> and
        /// never propagate.
        /// </summary>
        public static Image TryCreate(string url, int maxDecodeWidth = 1100, double maxRenderHeight = 320.0)
        {
            if (!IsAllowed(url))
            {
                return null;
            }

            // Shrink-only, so small GIF/SVG/bitmaps are not upscaled and become blurry.
            var image = new Image
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly, // shrink only, never upscale a small verification GIF/SVG/bitmap (upscaling blurs it)
                HorizontalAlignment = HorizontalAlignment.Left,
                MaxHeight = maxRenderHeight,
                Margin = new Thickness(0, 8, 0, 8),
                SnapsToDevicePixels = true
            };
            // The image is only ever shrunk, so the high-quality mode governs downscaling.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

            // Collapsing the image and clearing its source frees the layout space it held, so a
            // failed picture leaves no gap in the notes.
            void Hide(string reason, Exception error)
            {
                image.Visibility = Visibility.Collapsed;
                image.Source = null;
                Log.Event("Updater", "Release note image hidden", ("url", (object)url), ("reason", (object)reason));
            }

            try
            {
                // CacheOption=OnLoad so the decoded bitmap is fully materialised synchronously
                // and the network stream is released; DecodePixelWidth keeps memory bounded
                // for very large release images. Aspect ratio is preserved by the decoder.
                var bitmap = new BitmapImage();
                // Every property must be set between BeginInit and EndInit. The failure handlers
                // are attached first so that failures raised while loading are caught.
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bitmap.DecodePixelWidth = maxDecodeWidth;
                bitmap.UriSource = new Uri(url, UriKind.Absolute);
                bitmap.DownloadFailed += (_, a) => Hide("download failed", a.ErrorException);
                bitmap.DecodeFailed += (_, a) => Hide("decode failed", a.ErrorException);
                bitmap.EndInit();
                image.Source = bitmap;
            }
            catch (Exception ex)
            {
                // A synchronous failure returns null, so the caller adds nothing to the panel.
                Hide("exception", ex);
                return null;
            }

            // Covers failures that the Image reports itself after it has been returned and placed
            // in the panel.
            image.ImageFailed += (_, a) => Hide("image failed", a.ErrorException);
            return image;
        }
    }
}
