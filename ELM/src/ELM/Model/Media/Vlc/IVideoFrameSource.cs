namespace ELM.Model.Media.Vlc
{
    /// <summary>
    /// The pixel face of a playing video.
    /// </summary>
    public interface IVideoFrameSource : System.IDisposable
    {
        /// <summary>The source's natural pixel size.</summary>
        System.Drawing.Size Dimensions { get; }
        /// <summary>The decoded frame.</summary>
        BitmapData Output { get; }
        /// <summary>True when the source carries an audio track.</summary>
        bool HasAudio { get; }

        event System.EventHandler DimensionsChanged;
        event System.EventHandler Opened;
        event System.EventHandler Ended;
        event System.EventHandler<string> ErrorRaised;

        bool IsPlaying { get; }

        void Open();
        void Play();
        void Pause();
        void Stop();

        /// <summary>Media length in ms.</summary>
        int DurationMs { get; }
        /// <summary>Playback position in ms.</summary>
        int PositionMs { get; set; }
        /// <summary>Playback speed.</summary>
        double PlayRate { get; set; }
    }
}
