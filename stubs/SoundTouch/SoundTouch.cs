// Stands in for SoundTouch's SoundTouch<TSampleType, TLongSampleType>: rate change (tempo and pitch together) of interleaved float audio.
namespace SoundTouch
{
    /// <summary>
    /// Plays interleaved samples back at another rate by linear resampling: a rate of 2 gives half
    /// as many output frames, each channel interpolated between neighbouring input frames.
    /// Only float samples are supported.
    /// </summary>
    public class SoundTouch<TSampleType, TLongSampleType> where TSampleType : struct
    {
        int m_channels = 1;
        int m_sampleRate = 44100;
        double m_rate = 1.0;

        /// <summary>Input frames not yet consumed, interleaved.</summary>
        readonly List<float> m_input = new List<float>();

        /// <summary>Resampled frames waiting to be received, interleaved.</summary>
        readonly List<float> m_output = new List<float>();

        /// <summary>Read position in input frames, relative to the first frame of m_input.</summary>
        double m_position;

        public void SetSampleRate(int sampleRate)
        {
            if (sampleRate <= 0)
                throw new ArgumentOutOfRangeException(nameof(sampleRate));
            m_sampleRate = sampleRate;
        }

        public void SetChannels(int channels)
        {
            if (channels < 1)
                throw new ArgumentOutOfRangeException(nameof(channels));
            m_channels = channels;
            Clear();
        }

        public void SetRate(TLongSampleType rate)
        {
            double value = Convert.ToDouble(rate);
            if (value <= 0)
                throw new ArgumentOutOfRangeException(nameof(rate));
            m_rate = value;
        }

        /// <summary>Frames ready to be received.</summary>
        public int AvailableSamples => m_output.Count / m_channels;

        /// <summary>Appends numSamples frames from the start of samples and resamples what it can.</summary>
        public void PutSamples(TSampleType[] samples, int numSamples)
        {
            var data = asFloat(samples);
            int count = Math.Min(numSamples * m_channels, data.Length);
            for (int i = 0; i < count; i++)
                m_input.Add(data[i]);
            process();
        }

        /// <summary>Moves up to maxSamples frames into output and returns how many it moved.</summary>
        public int ReceiveSamples(TSampleType[] output, int maxSamples)
        {
            var data = asFloat(output);
            int frames = Math.Min(Math.Min(maxSamples, AvailableSamples), data.Length / m_channels);
            int count = frames * m_channels;
            m_output.CopyTo(0, data, 0, count);
            m_output.RemoveRange(0, count);
            return frames;
        }

        /// <summary>Pushes the last input frames out, padding the end with silence.</summary>
        public void Flush()
        {
            if (m_input.Count == 0)
                return;
            for (int i = 0; i < m_channels; i++)
                m_input.Add(0f);
            process();
            m_input.Clear();
            m_position = 0;
        }

        public void Clear()
        {
            m_input.Clear();
            m_output.Clear();
            m_position = 0;
        }

        void process()
        {
            int frames = m_input.Count / m_channels;
            while (m_position + 1 < frames)
            {
                int i = (int)m_position;
                float fraction = (float)(m_position - i);
                for (int c = 0; c < m_channels; c++)
                {
                    float a = m_input[i * m_channels + c];
                    float b = m_input[(i + 1) * m_channels + c];
                    m_output.Add(a + (b - a) * fraction);
                }
                m_position += m_rate;
            }

            int consumed = Math.Min((int)m_position, frames);
            m_input.RemoveRange(0, consumed * m_channels);
            m_position -= consumed;
        }

        static float[] asFloat(TSampleType[] samples)
        {
            return samples as float[] ?? throw new NotSupportedException("Only float samples are supported.");
        }
    }
}
