using System.Drawing;

namespace TalmeZa.Model.Media
{
    /// <summary>
    /// A bitmap that also holds information about how its data was generated.
    /// This object doesn't know how to save or load from file because it can be used in different context.
    /// </summary>
    public class BitmapData
    {
        /// <summary>
        /// Raised from the thread that updates the bitmap; handlers run on that thread.
        /// </summary>
        public delegate void DataChangeHandler(BitmapData data);
        public event DataChangeHandler DataChange;

        private Bitmap m_bitmap;       
        /// <summary>
        /// Not created or disposed here; the setter only replaces the reference.
        /// </summary>
        private Bitmap m_defaultBitmap;     // When stopping media, the bitmap can be restored to this previously set default.

        public BitmapData(Bitmap bitmap)
        {
            m_bitmap = bitmap;
        }

        public void fireDataChange()
        {
            if( DataChange != null )
            {
                DataChange(this);
            }
        }

        /// <summary>
        /// A bitmap that can be used to setup fixtures.
        /// </summary>
        public Bitmap Bitmap
        {
            get
            {
                return m_bitmap;
            }
            set
            {
                m_bitmap = value;
            }
        }

        /// <summary>
        /// True if the bitmap is flipped vertically.
        /// </summary>
        public bool IsYInverted
        {
            get;
            set;
        }

        /// <summary>
        /// The default bitmap is the bitmap set when stopping media (video, image or LORs). Can be null. Is the starting point for ANY custom idle animations.
        /// </summary>
        public Bitmap DefaultBitmap
        {
            get
            {
                return m_defaultBitmap;
            }
            set
            {
                m_defaultBitmap = value;
            }
        }
    }
}
