using System;

namespace ELM.Model.Audio
{
    /// <summary>
    /// Adapts a live <see cref="AudioBeatEngine"/> to the shader source contract, exposing only the beat
    /// output, a copy of the current spectrum and the sample rate.
    /// </summary>
    public sealed class AudioBeatEngineSource : ISpectrumBeatSource
    {
        private readonly AudioBeatEngine _engine;

        public AudioBeatEngineSource(AudioBeatEngine engine)
        {
            _engine = engine ?? throw new ArgumentNullException(awe.jlw(972330));
        }

        /// <summary>
        /// Passes the engine's object through unwrapped, so consumers see the live state, not a
        /// copy.
        /// </summary>
        public IBeatDetectorOutput Beat => _engine.Beat;

        /// <summary>
        /// Copy the engine's current one-sided FFT bins into <paramref name="destination"/>.
        /// </summary>
        public int CopySpectrum(Span<float> destination) => _engine.CopySpectrum(destination);

        /// <summary>
        /// Read from the engine on each access, not cached, so it follows whatever the engine
        /// reports at the time.
        /// </summary>
        public int SampleRate => _engine.SampleRate;
    }
}
