/*
 * Gives a consumer a frame buffer of one slot's current source at a fixed width and height.
 * Whenever the slot's source changes, afterSlotUpdate acquires a BitmapData of this size from the
 * new source and raises this object's own SourceChange. Dispose detaches from the slot.
 */
using System;

namespace TalmeZa.Model.Media
{
    public sealed class MediaSlotOutput : IDisposable
    {
        #region Private members 
        private MediaSlot m_slot;
        private MediaSource m_source;
        private BitmapData m_output;
        private int m_width;
        private int m_height;
        private int m_maxFPS = -1;

        private bool m_isRunning = true;
        #endregion

        #region Constructor
        public MediaSlotOutput(MediaSlot slot, int width, int height)
        {
            m_slot = slot;
            m_width = width;
            m_height = height;

            // Runs before the slot subscription and before any consumer can subscribe, so the
            // initial binding raises SourceChange to no one.
            afterSlotUpdate();
            m_slot.SourceChange += new MediaSlot.SourceChangeHandler(m_slot_SourceChange);
        }
        #endregion

        void m_slot_SourceChange(MediaSlot slot, MediaSlot.ESourceChangeReason reason)
        {
            afterSlotUpdate();
        }

        #region Public properties
        public MediaSource Source
        {
            get
            {
                return m_source;
            }
        }

        public int Width
        {
            get
            {
                return m_width;
            }
        }

        public int Height
        {
            get
            {
                return m_height;
            }
        }

        public BitmapData Output
        {
            get
            {
                return m_output;
            }
        }
        #endregion

        #region Source management
        public delegate void SourceChangeHandler(MediaSlotOutput slot);
        public event SourceChangeHandler SourceChange;

        private void afterPipeObjectsCreated(BitmapData outputForConverter)
        {
            // For video sources only, the newly acquired buffer fires a data change at once.
            if (m_source.Type == MediaSourceType.video)
            {
                outputForConverter.fireDataChange();
            }
        }

        private void afterSlotUpdate()
        {
            m_source = m_slot.Source;
            clean();
            // Without a source or a source output, m_output keeps its previous value.
            if (m_source != null &&
                m_source.Output != null)
            {
                var outputForConverter = m_source.acquireOutput(m_width, m_height);
                afterPipeObjectsCreated(outputForConverter);
                m_output = outputForConverter;
            }
            if (SourceChange != null)
            {
                SourceChange(this);
            }
        }
        #endregion

        #region Cleaning
        public void Dispose()
        {
            if (m_slot != null)
            {
                m_slot.SourceChange -= new MediaSlot.SourceChangeHandler(m_slot_SourceChange);
            }
            clean();
        }

        private void clean()
        {
        }
        #endregion
    }
}
