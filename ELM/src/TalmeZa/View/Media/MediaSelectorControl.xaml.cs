/*
 * Presents the manager's slots as a selectable list of numbered entries with a name and a
 * thumbnail or a type-based placeholder brush, in single or extended selection mode. init builds
 * one SlotViewModel per slot and restores the selection from a static id shared by all instances,
 * so a new selector opens on the slot last chosen in any selector. Selection is read back as a
 * single slot id or a list of ids, and a double-click is passed on through the MediaDoubleClick
 * event.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using TalmeZa.Model.Props;
using TalmeZa.Model.Props.Templates;
using TalmeZa.Model.Props.Assemblies;
using TalmeZa.Model.Media;
using TalmeZa.Controller;
using TalmeZa.View;

namespace TalmeZa.View.Media
{
    public partial class MediaSelectorControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Static, so it outlives each control instance; it is updated whenever the selection
        /// changes to a non-null item.
        /// </summary>
        private static int          m_lastSelectedId        = 0;

        private string              m_instructionText       = "Select your media.";
        private MediaManager        m_manager;
        private List<System.Windows.Controls.Primitives.ToggleButton> m_outputTypeButtons = new List<System.Windows.Controls.Primitives.ToggleButton>();

        public delegate void            MediaDoubleClickHandler();

        public              MediaSelectorControl()
        {
            InitializeComponent();
            mediaList.MouseDoubleClick  += new System.Windows.Input.MouseButtonEventHandler(mediaList_MouseDoubleClick);
            mediaList.SelectionChanged  += new System.Windows.Controls.SelectionChangedEventHandler(mediaList_SelectionChanged);
        }

        public string                   InstructionText
        {
            get { return m_instructionText; }
            set { m_instructionText = value; }
        }

        public bool                     AllowMultipleSelections
        {
            get { return mediaList.SelectionMode == SelectionMode.Extended; }
            set { mediaList.SelectionMode = value? SelectionMode.Extended : SelectionMode.Single; }
        }

        public void                     setFocus()
        {
            Dispatcher.BeginInvoke( new Action(() => mediaList.Focus()));
        }

        public event MediaDoubleClickHandler MediaDoubleClick;

        public void                     init(MediaManager manager)
        {
            m_manager                   = manager;
            foreach(MediaSlot it in manager.Slots)
            {
                SlotViewModel slot = new SlotViewModel(it, this);
                mediaList.Items.Add(slot);
            }
            // The stored id is applied as a list index, which matches because items were just
            // added in the manager's slot order.
            SelectedSlotId      = m_lastSelectedId;      
        }

        /// <summary>
        /// Snapshot of one slot for binding: values are read once in the constructor and do not
        /// follow later changes to the slot.
        /// </summary>
        private class SlotViewModel
        {
            string                      m_id;
            string                      m_name;
            System.Windows.Media.Imaging.BitmapSource m_thumbnail;
            System.Windows.Media.Brush  m_defaultThumbnail;
            MediaSlot                   m_slot;

            public                      SlotViewModel(MediaSlot slot, FrameworkElement parent)
            {
                m_slot                  = slot;
                // Shown 1-based with two digits, so slot id 0 reads "01" and id 11 reads "12".
                m_id                    = String.Format("{0:00}", slot.Id+1);
                if (m_slot.Source != null) 
                {
                    m_name              = m_slot.Source.Name;
                    m_thumbnail         = m_slot.Source.Thumbnail;
                    // The placeholder brush is looked up only when the source has no thumbnail; an
                    // empty slot gets an empty name and neither image.
                    if (m_thumbnail == null) m_defaultThumbnail = (System.Windows.Media.Brush)parent.FindResource(ResourceImageForMediaSource(m_slot.Source));
                }
                else m_name             = "";
            }

            public string               Id
            { get { return m_id; } }

            public string               Name
            { get { return m_name; } }

            public System.Windows.Media.Imaging.BitmapSource Thumbnail
            { get { return m_thumbnail; } }

            public System.Windows.Media.Brush DefaultThumbnail
            { get { return m_defaultThumbnail; } }

            public MediaSlot            Slot
            { get { return m_slot; } }
        }

        public int                      SelectedSlotId
        {
            get 
            { 
                // -1 signals that nothing, or an item that is not a slot entry, is selected.
                int slotId  = -1; 
                if (mediaList.SelectedItem is SlotViewModel)
                {
                    slotId      = ((SlotViewModel)mediaList.SelectedItem).Slot.Id;
                }
                return slotId; 
            }
            set 
            { 
                // Setting -1 clears the selection, which is how the selector window's clear button
                // reports that no slot was chosen.
                mediaList.SelectedIndex     = value;
                mediaList.ScrollIntoView(mediaList.SelectedItem);
            }
        }

        public List<int>                SelectedSlotIds
        {
            get 
            {
                List<int> slotIds           = new List<int>();
                foreach(var it in mediaList.SelectedItems)
                {
                    SlotViewModel slotModel = it as SlotViewModel;
                    if (slotModel != null) slotIds.Add(slotModel.Slot.Id);
                }
                return slotIds; 
            }
        }

        /// <summary>
        /// Maps a source to the resource key of its placeholder brush; a null source, or a live
        /// source whose subtype is not one of the three listed, falls back to the video brush.
        /// </summary>
        public static string            ResourceImageForMediaSource(MediaSource source)
        {
            if (source != null)
            {
                if (source.Type == MediaSourceType.image) return "MediaImageBrush";
                else if (source.Type == MediaSourceType.video) return "MediaVideoBrush";
                else if (source.Type == MediaSourceType.live)
                {
                    if (source.SubType == MediaSourceSubType.camera) return "MediaCaptureBrush";
                    if (source.SubType == MediaSourceSubType.streamMJPEG) return "MediaStreamBrush";
                    if (source.SubType == MediaSourceSubType.streamJPEG) return "MediaStreamJPEGBrush";
                }
            }
            return "MediaVideoBrush";
        }

        private void mediaList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (MediaDoubleClick != null) MediaDoubleClick();
        }

        private void mediaList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mediaList.SelectedItem != null)
            {
                m_lastSelectedId            = (mediaList.SelectedItem as SlotViewModel).Slot.Id;
            }
        }
    }

}
