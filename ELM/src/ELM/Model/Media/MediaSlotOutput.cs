using System;


namespace ELM.Model.Media
{
    public sealed class MediaSlotOutput : IDisposable
    {
        public delegate void SourceChangeHandler(MediaSlotOutput slot);
        public event SourceChangeHandler SourceChange;

        /// <summary>
        /// Binds to the slot's current source right away and follows later source changes until it
        /// is disposed.
        /// </summary>
        public MediaSlotOutput(MediaSlot slot, int width, int height, int sliceIndex = -1)
        {
            m_slot = slot;
            m_width = width;
            m_height = height;
            m_sliceIndex = sliceIndex;
            afterSlotUpdate();
            m_slot.SourceChange += m_slot_SourceChange;
        }

        public int SliceIndex { get { return m_sliceIndex;  } }
        

        public MediaSource Source {
            get {
                return m_source;    
            }
        }

        public int Width {  get { return m_width; } }
        public int Height { get { return m_height; } }

        public BitmapData Output
        {
            get
            {
                return m_output;
            }
        }
        private void m_slot_SourceChange(MediaSlot slot, MediaSlot.ESourceChangeReason reason)
        {
            afterSlotUpdate();
        }

        /// <summary>
        /// Only video fires a data change right after acquiring. Other sources are paced by the
        /// FrameRateLimiter.
        /// </summary>
        private void afterPipeObjectsCreated(BitmapData p)
        {
            // For Video (and only for Video) we will let the framerate run at the natural speed, the FrameRateLimiter over them is for 
            // things like Live sources and other that are not naturally paced. The framerate of thise needs to be limited for not 
            // consuming all CPU power
            if (m_source.Type == MediaSourceType.video)
            {
                p.fireDataChange();
            }
        }
        /// <summary>
        /// Re-acquires a frame buffer from the new source at this output's size and slice. A null
        /// source, or one without Output, leaves m_output unchanged. Listeners are notified either
        /// way.
        /// </summary>
        private void afterSlotUpdate()
        {
            m_source = m_slot.Source;
            clean();
            if (m_source != null && m_source.Output != null)
            {
                BitmapData p = m_source.acquireOutput(m_width, m_height, m_sliceIndex);
                afterPipeObjectsCreated(p);
                m_output = p;
            }
            SourceChange?.Invoke(this);
        }

        /// <summary>
        /// Unsubscribes from the slot so a disposed output is no longer refreshed on source
        /// changes.
        /// </summary>
        public void Dispose()
        {
            if (m_slot != null)
            {
                m_slot.SourceChange -= m_slot_SourceChange;
            }
            clean();
        }

        private void clean()
        {

        }
        private MediaSlot m_slot;
        private MediaSource m_source;
        private BitmapData m_output;
        private int m_width;
        private int m_height;
        private int m_sliceIndex = -1;
        private int m_maxFPS = -1;
        private bool m_isRunning = true;
    }
}
