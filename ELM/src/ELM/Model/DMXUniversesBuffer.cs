/*
 * Holds the channel values of many DMX universes in a single 2D byte array of universes × 512
 * channels. Writers copy a block into one universe under a lock and increment that universe's
 * write counter and a global write counter. Readers get single bytes or big-endian 16-bit values
 * and increment the universe's read counter, except through peekValue. Comparing write and read
 * counters therefore shows which universes are fed and which are read. IsActive raises
 * IsActiveChange only when its value actually changes.
 */
namespace ELM.Model
{
    public class DMXUniversesBuffer
    {
        public event EventHandler<bool>? IsActiveChange;
        bool m_isActive = false;
        public bool IsActive
        {
            get => m_isActive;
            set
            {
                // Setting the same value again raises no event.
                if (m_isActive == value)
                    return;

                m_isActive = value;
                IsActiveChange?.Invoke(this, m_isActive);
            }
        }

        int m_nbUniverses;
        /// <summary>
        /// Counters are indexed by universe and only grow; nothing here resets them.
        /// </summary>
        long[] m_universeWriteCounters;
        long[] m_universeReadCounters;
        long m_globalWriteCounter = 0;
        /// <summary>
        /// Indexed [universe, channel]. The array is contiguous, so slot [u, a] sits at byte u *
        /// 512 + a, and BlockCopy relies on that layout.
        /// </summary>
        byte[,] m_buffer;
        object m_lockObject = new object();

        public DMXUniversesBuffer(int nbUniverses)
        {
            m_nbUniverses = nbUniverses;
            m_buffer = new byte[nbUniverses, DMX.DMX_NB_CHANNELS];
            m_universeWriteCounters = new long[nbUniverses];
            m_universeReadCounters = new long[nbUniverses];
            // By default every allocated universe counts as usable.
            NbUsableUniverses = m_nbUniverses;
        }

        public int NbUniverses => m_nbUniverses;

        public int NbUsableUniverses { get; set; }

        public int MediaUniverseOffset { get; set; } = 0;

        public void write(int universe, byte[] data, int offset, int length)
        {
            //this is a limitation, we do write at most DMX channels size
            //this can lead to an imcomplete write at the last universe, but that is not an issue since readers will always read what is written
            if (length > DMX.DMX_NB_CHANNELS)
                length = DMX.DMX_NB_CHANNELS;

            lock (m_lockObject)
            {
                // The copy always starts at channel 0 of the target universe. The universe and
                // offset are passed straight to BlockCopy without a bounds check here.
                System.Buffer.BlockCopy(data, offset, m_buffer, universe * DMX.DMX_NB_CHANNELS, length);
                m_universeWriteCounters[universe]++;
                m_globalWriteCounter++;
            }
        }

        public long GlobalWriteCounter => m_globalWriteCounter;

        public long writeCounter(int universe)
        {
            // An out-of-range universe gives 0 instead of throwing, as do the other readers below.
            if (universe < 0 || universe >= m_nbUniverses) return 0;
            return m_universeWriteCounters[universe];
        }

        public long readCounter(int universe)
        {
            if (universe < 0 || universe >= m_nbUniverses) return 0;
            return m_universeReadCounters[universe];
        }

        public byte value(int universe, int address)
        {
            if (universe < 0 || universe >= m_nbUniverses) return 0;
            if (address<0 || address > DMX.DMX_ADDRESS_MAX) return 0;
            // The read counter changes outside the lock, and only when the read is in range.
            m_universeReadCounters[universe]++;

            return m_buffer[universe, address];
        }

        /// <summary>
        /// Value of one slot without counting as a read.
        /// </summary>
        public byte peekValue(int universe, int address)
        {
            if (universe < 0 || universe >= m_nbUniverses) return 0;
            if (address<0 || address > DMX.DMX_ADDRESS_MAX) return 0;
            return m_buffer[universe, address];
        }

        /// <summary>
        /// Big-endian 16 bit value that starts in this slot, counted as one read.
        /// </summary>
        public ushort value16(int universe, int address)
        {
            if (universe < 0 || universe >= m_nbUniverses) return 0;
            // Both bytes must be valid, so the highest start address is 510. If slot 10 holds 0x12
            // and slot 11 holds 0x34, the result is 0x1234 = 4660.
            if (address < 0 || address + 1 > DMX.DMX_ADDRESS_MAX) return 0;
            m_universeReadCounters[universe]++;

            return (ushort)((m_buffer[universe, address] << 8) + m_buffer[universe, address+1]);
        }

        public void clearValues()
        {
            // Taking the same lock as write means a clear cannot interleave with a copy. The
            // counters are left untouched.
            lock (m_lockObject)
            {
                for (int i = 0; i < m_nbUniverses; i++)
                {
                    for (int j = 0; j < DMX.DMX_NB_CHANNELS; j++)
                    {
                        m_buffer[i, j] = 0;
                    }
                }
            }
        }
    }
}
