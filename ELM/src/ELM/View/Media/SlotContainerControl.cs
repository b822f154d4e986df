using System;
using System.Windows.Controls;

using ELM.Model.Media;

namespace ELM.View.Media
{
    /// <summary>
    /// One row of the media library: holds the control that fits the slot's current source and swaps
    /// it when the slot's source changes, so the list itself never has to be rebuilt.
    /// </summary>
    public class SlotContainerControl : ContentControl
    {
        public SlotContainerControl(MediaSlot slot, MediaLibraryControl libraryControl, IMainView view)
        {
            m_slot = slot;
            m_libraryControl = libraryControl;
            showSlot();
            m_slot.SourceChange += Slot_SourceChange;
        }

        /// <summary>
        /// Only a video row shows a moving position; the other rows have nothing to refresh.
        /// </summary>
        public void refreshValues()
        {
            (Content as VideoSlotControl)?.refreshValues();
        }

        private void Slot_SourceChange(MediaSlot slot, MediaSlot.ESourceChangeReason reason)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(showSlot));
                return;
            }
            showSlot();
        }

        private void showSlot()
        {
            var source = m_slot.Source;
            if (source == null)
            {
                Content = new EmptySlotControl(m_slot, m_libraryControl);
            }
            else if (source.Type == MediaSourceType.video)
            {
                Content = new VideoSlotControl(m_slot, m_libraryControl);
            }
            else if (source.Type == MediaSourceType.image)
            {
                Content = new ImageSlotControl(m_slot, m_libraryControl);
            }
            else
            {
                Content = new LiveSlotControl(m_slot, m_libraryControl);
            }
        }

        private readonly MediaSlot m_slot;
        private readonly MediaLibraryControl m_libraryControl;
    }
}
