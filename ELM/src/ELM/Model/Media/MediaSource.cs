using System;
using System.Drawing;
using System.Windows.Media.Imaging;
using System.Xml;
using ELM.View;
using ELM.Model;
using System.Collections.Generic;


namespace ELM.Model.Media
{

    /// <summary>
    /// Contract for any slot content. MediaSlot drives it through play, restart and stop on each
    /// evaluation, and disposes it when it is replaced.
    /// </summary>
    public interface MediaSource : IDisposable
    {
        string Name { get; } //< Resource friendly name
        string FilePath { get;  } //< Resource path on disk
        MediaSourceType Type { get; } //< Kind of Resource
        MediaSourceSubType SubType { get; } //< Subkind of resource.
        SubsystemStatus Status { get; } //< Status of resource (Errors, info, debug )
        /// <summary>
        /// MediaSlot consults this to choose between retrying with backoff and simply stopping the
        /// source.
        /// </summary>
        Boolean IsErrorRecoverable { get; } //<Check if the status contains errors that are recoverables
        BitmapSource Thumbnail { get; } //< A Thumbnail to represent the Resource
        Size Dimensions { get; }
        int DurationMs { get; }
        bool CanConfigure { get; }
        void configure();
        XmlNode ConfigurationData { get; }
        BitmapTransform Transform { get; }

        RemotelyControllable RemotelyControllable { get; }



        /// <summary>
        /// MediaSlot sets this each cycle to the highest speed requested by the slot's users.
        /// </summary>
        double RequestedPlayRate { get; set; } 
        double EffectivePlayRate { get; } 
        /// <summary>
        /// MediaSlot sets this each cycle to the highest activation requested by the slot's users.
        /// </summary>
        double PlayActivation { get; set; } 

        Boolean HasAudio { get; } 

        // When true the source produces no audible output. VWVideoPlayer
        // hoists the idle-state mute and forwards the value here, so this is
        // the source-level signal for "don't bother packaging PCM for this
        // source".
        Boolean AudioMuted { get; set; }

        int PositionMs { get; }
        void syncTimeWith(MediaSource other);

        void play();
        void restart();
        void stop();
        Boolean IsPlaying { get; }
        void setFrameRateLimiter(FrameRateLimiter limiter);

        BitmapData Output { get; }
        /// <summary>
        /// MediaSlotOutput calls this with the size requested by a slot user.
        /// </summary>
        BitmapData acquireOutput(int width, int height);

        // Slice-aware acquisition. Only sources that set SupportsSliceOutput
        // honor the slice; the default implementation ignores the index and
        // falls back to acquireOutput(width, height).
        BitmapData acquireOutput(int width, int height, int sliceIndex)
        {
            return acquireOutput(width, height);
        }

        // Whether this source can produce per-slice Output for 3D LED volumes.
        // Default false; MediaSlot consults this property before passing
        // a non-negative slice index downstream, so sources that haven't been
        // updated still produce the legacy single-plane feed.
        bool SupportsSliceOutput { get { return false; } }
        /// <summary>
        /// Sizes given here are the ones still in use. Buffers of any other size may be freed.
        /// </summary>
        void releaseNotNeededOutputs(List<Size> remainingOutputSizes);

        event MediaSourceThumbnailChangeHandler ThumbnailChange;
        event MediaSourceDimensionsChangeHandler DimensionsChange;
        event MediaSourceRestartedHandler Restarted;   // Fires when this source restarts (source change, loop, error recovery). Used by the compositor to invalidate on source A/B change.
        event EventHandler ConfigurationChanged;   // Fires when a setting used by captureConfiguration changes, so templates auto-save.

    }
}
