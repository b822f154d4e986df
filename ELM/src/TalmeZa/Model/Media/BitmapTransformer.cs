/*
 * Renders a source bitmap into its own 24-bit output bitmap of fixed size, applying rotation,
 * scale and translation set through public properties. The requested size first passes through
 * Constants.restrainSize with a limit of 1280; the output bitmap and its Graphics are created on
 * the first evaluate and reused after that. evaluate builds the transform about the bitmap centre,
 * clears to black and draws the source stretched to the output, then records the parameters so
 * TransformUpdatedSinceLastEvaluate can report later changes. Bitmap is null until the first
 * evaluate and again after Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;

namespace TalmeZa.Model.Media
{
    /// <summary>
    /// An object that take a raw bitmap and add transformation to it like zomming, rotating, etc.
    /// </summary>
    public class BitmapTransformer : IDisposable
    {
        private int m_width;
        private int m_height;

        private Graphics m_graphics;           // Reusable graphic context for output bitmap transformation.
        private Bitmap m_bitmap;

        public BitmapTransformer(int width, int height)
        {
            Constants.restrainSize(ref width, ref height, 1280);
            m_width = width;
            m_height = height;
            IsYInverted = false;
            resetTransforms();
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

        /// <summary>
        /// Rotation is taken modulo 360, so 360 or -720 degrees count as no transform here, though
        /// evaluate still applies them.
        /// </summary>
        public bool AnyTransforms
        {
            get
            {
                return RotationDegrees % 360 != 0 || TranslateX != 0 || TranslateY != 0 || ScaleX != 1 || ScaleY != 1;
            }
        }

        /// <summary>
        /// Compares only rotation, translation and scale with the values recorded by the last
        /// evaluate or resetTransforms; a change to IsYInverted alone does not make this true.
        /// </summary>
        public bool TransformUpdatedSinceLastEvaluate
        {
            get
            {
                return !m_lastEvaluateParams.areParamsEquals(this);
            }
        }

        public float RotationDegrees { get; set; }
        public float TranslateX { get; set; }
        public float TranslateY { get; set; }
        public float ScaleX { get; set; }
        public float ScaleY { get; set; }
        public bool IsYInverted { get; set; }

        public Bitmap Bitmap
        {
            get
            {
                return m_bitmap;
            }
        }

        /// <summary>
        /// The identity values are also recorded as evaluated, so TransformUpdatedSinceLastEvaluate
        /// is false right after a reset.
        /// </summary>
        public void resetTransforms()
        {
            ScaleX = 1;
            ScaleY = 1;
            RotationDegrees = 0;
            TranslateX = 0;
            TranslateY = 0;

            m_lastEvaluateParams.update(this);
        }

        /// <summary>
        /// Field initializers run before the constructor body, so resetTransforms can call update
        /// from the constructor.
        /// </summary>
        private EvaluateParams m_lastEvaluateParams = new EvaluateParams();
        private class EvaluateParams
        {
            public float RotationDegrees { get; set; }
            public float TranslateX { get; set; }
            public float TranslateY { get; set; }
            public float ScaleX { get; set; }
            public float ScaleY { get; set; }
            public bool Stretch { get; set; }
            public bool IsYInverted {get;set;}

            public void update(BitmapTransformer obj)
            {
                this.RotationDegrees = obj.RotationDegrees;
                this.TranslateX = obj.TranslateX;
                this.TranslateY = obj.TranslateY;
                this.ScaleX = obj.ScaleX;
                this.ScaleY = obj.ScaleY;
            }
            public bool areParamsEquals(BitmapTransformer obj)
            {
                // Exact float comparison: any change, however small, counts as an update.
                return this.RotationDegrees == obj.RotationDegrees &&
                       this.TranslateX == obj.TranslateX &&
                       this.TranslateY == obj.TranslateY &&
                       this.ScaleX == obj.ScaleX &&
                       this.ScaleY == obj.ScaleY;
            }
        }

        /// <summary>
        /// Evaluate the source to produce the destination bitmap according to current transformations.
        /// </summary>
        /// <param name="source"></param>
        public void evaluate(Bitmap source)
        {
            if (m_graphics == null)
            {
                m_bitmap = new Bitmap(m_width, m_height, PixelFormat.Format24bppRgb);
                m_graphics = Graphics.FromImage(m_bitmap);
                m_graphics.InterpolationMode = InterpolationMode.NearestNeighbor;   // The transformer work on the output image (downscaled to output size). Its the faster algorithm, so it shouldn't affect much.
                m_graphics.CompositingQuality = CompositingQuality.HighSpeed;
                m_graphics.CompositingMode = CompositingMode.SourceCopy;           // Should be faster.
                m_graphics.SmoothingMode = SmoothingMode.None;
                m_graphics.PixelOffsetMode = PixelOffsetMode.Half;                 // Apparently also faster.
            }

            // Every later step uses MatrixOrder.Append, so without this reset each evaluate would
            // stack onto the matrix of the previous call.
            m_graphics.ResetTransform();        // Important ...
            // Rotation is done about the centre: move the centre to the origin, rotate, move it
            // back.
            if (RotationDegrees != 0)
            {
                // In our coordinate system, Y is inverted. We must thus rotate the opposite sense to get expected output.
                m_graphics.TranslateTransform(m_bitmap.Width / -2f, m_bitmap.Height / -2f, MatrixOrder.Append);
                // With RotationDegrees 90 and IsYInverted false, the graphics rotate by -90.
                m_graphics.RotateTransform(IsYInverted ? RotationDegrees : -RotationDegrees, MatrixOrder.Append);
                m_graphics.TranslateTransform(m_bitmap.Width / 2f, m_bitmap.Height / 2f, MatrixOrder.Append);
            }

            // Applied after rotation and again about the centre: for a 640x360 output with ScaleX
            // 2, the image is moved by (-320, -180), doubled in X and moved back, so the centre
            // stays in place.
            if (ScaleX != 1 || ScaleY != 1)
            {
                float scaleX = ScaleX == 0 ? 0.0001f : ScaleX;      // Avoid inverted coordinates when setting scaling to zero in the inspector
                float scaleY = ScaleY == 0 ? 0.0001f : ScaleY;      // Avoid inverted coordinates when setting scaling to zero in the inspector
                m_graphics.TranslateTransform(m_bitmap.Width / -2f, m_bitmap.Height / -2f, MatrixOrder.Append);
                m_graphics.ScaleTransform(scaleX, scaleY, MatrixOrder.Append);
                m_graphics.TranslateTransform(m_bitmap.Width / 2f, m_bitmap.Height / 2f, MatrixOrder.Append);
            }

            if (TranslateX != 0 || TranslateY != 0)
            {
                // Applied last, in output pixels, so it is not affected by scale or rotation;
                // TranslateY 10 becomes -10 when IsYInverted is set.
                m_graphics.TranslateTransform(TranslateX, IsYInverted ? -TranslateY : TranslateY, MatrixOrder.Append);
            }

            // Areas left uncovered by the transformed image stay black.
            m_graphics.Clear(Color.Black);
            // The source is stretched to the full output size, whatever its own dimensions, before
            // the transform matrix applies.
            m_graphics.DrawImage(source, 0, 0, m_bitmap.Width, m_bitmap.Height);

            m_lastEvaluateParams.update(this);
        }

        /// <summary>
        /// A later evaluate would create a new bitmap and Graphics, because m_graphics is null
        /// again.
        /// </summary>
        public void Dispose()
        {
            if (m_graphics != null)
            {
                m_graphics.Dispose();
                m_graphics = null;
            }
            if (this.m_bitmap != null)
            {
                this.m_bitmap.Dispose();
                this.m_bitmap = null;
            }
        }
    }
}
