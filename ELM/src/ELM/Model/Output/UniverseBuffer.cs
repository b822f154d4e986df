using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ELM.Model.Output
{
    /// <summary>
    /// A buffer holding output universe raw data that will be sent out and the channels that are in use from this buffer.
    /// </summary>
    public class UniverseBuffer
    {
        /// <summary>
        /// Count of channels, from the start of the data area, that the next send must cover;
        /// isDirty sets it and callers read it right after.
        /// </summary>
        public int NbChannels; // Nb channels in use.

        public readonly byte[] Buffer;
        /// <summary>
        /// Channel data starts right after the header, so every channel offset is shifted by the
        /// header length.
        /// </summary>
        public readonly int DataOffset;

        /// <summary>
        /// Snapshot of the last sent buffer; isDirty compares against it and cleanDirty refreshes
        /// it.
        /// </summary>
        private readonly byte[] m_previousBuffer;
        private bool m_forceDirty;

        private int m_nbFixtures;

        private const long MAX_MS_BETWEEN_SEND = 500; // Max wait before refreshing output, in case SetRawData didn't do it for some reason. Should do refresh earlier.
        private Stopwatch m_lastSendTime = new Stopwatch();

        /// <summary>
        /// The buffer is the header followed by one universe of channel data; the header is copied
        /// once and never rewritten here.
        /// </summary>
        public UniverseBuffer(byte[] header)
        {
            Buffer = new byte[header.Length + Constants.NB_CHANNELS_PER_UNIVERSE];
            header.CopyTo(Buffer, 0);
            // Starting the snapshot as an exact copy means a fresh buffer reports no change until
            // a channel is written.
            m_previousBuffer = Buffer.Clone() as byte[];
            DataOffset = header.Length;
        }

        #region Pixel Setup (Used by Fixtures)

        /// <summary>
        /// Offsets are channel indexes relative to the data area; no bounds check, so offset plus
        /// value count must stay within NB_CHANNELS_PER_UNIVERSE.
        /// </summary>
        public void setBytes(ushort offset, byte v1, byte v2, byte v3)
        {
            int o = offset + DataOffset;
            Buffer[o] = v1;
            Buffer[o + 1] = v2;
            Buffer[o + 2] = v3;
        }
        public void setBytes(ushort offset, byte v1, byte v2, byte v3, byte v4)
        {
            int o = offset + DataOffset;
            Buffer[o] = v1;
            Buffer[o + 1] = v2;
            Buffer[o + 2] = v3;
            Buffer[o + 3] = v4;
        }
        public void setBytes(ushort offset, byte v1, byte v2, byte v3, byte v4, byte v5)
        {
            int o = offset + DataOffset;
            Buffer[o] = v1;
            Buffer[o + 1] = v2;
            Buffer[o + 2] = v3;
            Buffer[o + 3] = v4;
            Buffer[o + 4] = v5;
        }
        public void setByte(ushort offset, byte v1)
        {
            int o = offset + DataOffset;
            Buffer[o] = v1;
        }
        /// <summary>
        /// Writes a 16-bit value high byte first, e.g. 0x1234 gives channel offset 0x12 and
        /// offset+1 0x34.
        /// </summary>
        public void setShort(ushort offset, ushort v1)
        {
            int o = offset + DataOffset;
            Buffer[o] = (byte)((v1 >> 8) & 0xFF);
            Buffer[o + 1] = (byte)(v1 & 0xFF);
        }
        public void setShorts(ushort offset, ushort v1, ushort v2, ushort v3)
        {
            int o = offset + DataOffset;
            Buffer[o] = (byte)((v1 >> 8) & 0xFF);
            Buffer[o + 1] = (byte)(v1 & 0xFF);
            Buffer[o + 2] =(byte)((v2 >> 8) & 0xFF);
            Buffer[o + 3] = (byte)(v2 & 0xFF);
            Buffer[o + 4] = (byte)((v3 >> 8) & 0xFF);
            Buffer[o + 5] = (byte)(v3 & 0xFF);
        }
        public void setShorts(ushort offset, ushort v1, ushort v2, ushort v3, ushort v4)
        {
            int o = offset + DataOffset;
            Buffer[o] = (byte)((v1 >> 8) & 0xFF);
            Buffer[o + 1] = (byte)(v1 & 0xFF);
            Buffer[o + 2] = (byte)((v2 >> 8) & 0xFF);
            Buffer[o + 3] = (byte)(v2 & 0xFF);
            Buffer[o + 4] = (byte)((v3 >> 8) & 0xFF);
            Buffer[o + 5] = (byte)(v3 & 0xFF);
            Buffer[o + 6] = (byte)((v4 >> 8) & 0xFF);
            Buffer[o + 7] = (byte)(v4 & 0xFF);
        }

        public void setShorts(ushort offset, ushort v1, ushort v2, ushort v3, ushort v4, ushort v5)
        {
            setShorts(offset, v1, v2, v3, v4);
            setShort((ushort)(offset + 8), v5);
        }

        #endregion

        /// <summary>
        /// Returns true when a send is due and sets NbChannels to the range to send; a forced or
        /// timed-out refresh sends the whole universe.
        /// </summary>
        public bool isDirty()
        {
            if( m_forceDirty)
            {
                NbChannels = Constants.NB_CHANNELS_PER_UNIVERSE;    // Force range to be all current buffer.
                return true;
            }
            // An unused universe is only sent when forced, such as right after its last fixture is
            // removed.
            if(!IsInUse)
            {
                return false;
            }

            // Force dirty if it's been too long since the last update.
            if( m_lastSendTime.ElapsedMilliseconds > MAX_MS_BETWEEN_SEND )
            {
                NbChannels = Constants.NB_CHANNELS_PER_UNIVERSE;    // Force range to be all current buffer.
                return true;
            }

            // Look for a change in the buffer.
            for(int i = Buffer.Length-1; i>=DataOffset;i--)
            {
                if(Buffer[i] != m_previousBuffer[i])
                {
                    NbChannels = i - DataOffset + 1;    // Update the range from the beginning of the raw buffer up to the last updated channel (that let us optimize the data send).
                    return true;
                }
            }
            return false;
        }
        public void forceDirty()
        {
            m_forceDirty = true;
        }
        /// <summary>
        /// Call after a send so the next comparison and the timeout start from what was sent.
        /// </summary>
        public void cleanDirty()
        {
            Buffer.CopyTo(m_previousBuffer, 0);
            m_forceDirty = false;
            m_lastSendTime.Restart();
        }

        /// <summary>
        /// Adding or removing a fixture changes which channels matter, so the whole universe is
        /// resent.
        /// </summary>
        public void incrementFixtures()
        {
            ++m_nbFixtures;
            m_forceDirty = true;
        }
        public void decrementFixtures()
        {
            --m_nbFixtures;
            // Clamped so extra decrements cannot leave the universe with a negative fixture count.
            if(m_nbFixtures<0)
            {
                m_nbFixtures = 0;
            }
            m_forceDirty = true;
        }

        public void setAllChannelsToZero()
        {
            for(int i = DataOffset; i < Buffer.Length;i++)
            {
                this.Buffer[i] = 0;
            }
        }

        public bool IsInUse
        {
            get
            {
                return m_nbFixtures > 0;
            }
        }
    }
}
