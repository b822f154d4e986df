/*
 * Converts a 24-bit RGB bitmap, taken from a source object, into three per-pixel float arrays of
 * hue, saturation and luminance. The conversion re-runs whenever the source raises its DataChange
 * event, and this object then raises its own DataChange. The arrays are sized once from the
 * constructor's width and height and are reused, so each conversion overwrites them in place and
 * the bitmap must keep that size. Pixels that are too grey, too dark or too bright get a hue of
 * float.MinValue as a marker.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using ELM.Model.Output;

namespace ELM.Model.Media {
	public class BitmapHSIConverter : IDisposable {
		private bool m_flipY;
		private BitmapData m_source;

		private int m_width;
		private int m_height;
		private byte[] m_data;
		private float[] m_hues;
		private float[] m_saturations;
		private float[] m_intensities;
		private Rectangle m_bitmapRect;

		/// <summary>
		/// The subscription comes after init, so a source change can't reach convert before the
		/// arrays exist.
		/// </summary>
		public BitmapHSIConverter(BitmapData source, bool flipY, int width, int height) {
            m_source = source;
			m_flipY = flipY;

			init(width, height);

			source.DataChange += new BitmapData.DataChangeHandler(source_DataChange);
		}
		private void init(int width, int height) {
			m_bitmapRect = new Rectangle(0, 0, width, height);
			int	N	= width * height;

			m_hues			= new float[N];
			m_saturations	= new float[N];
			m_intensities	= new float[N];

			m_width	 = width;
			m_height = height;
		}
		public int Width {
			get { return m_width; }
		}
		public int Height {
			get { return m_height; }
		}
		public bool FlipY {
			get { return m_flipY; }
			set { m_flipY = value; }
		}
		public float[] Hues {
			get { return m_hues; }
		}
		public float[] Saturations {
			get { return m_saturations; }
		}
		public float[] Intensities {
			get { return m_intensities; }
		}
		/// <summary>
		/// Locks the bitmap as 24bpp and copies its bytes into m_data, which is allocated from the
		/// first call's stride and height. Rows are walked by Stride because rows can be padded
		/// past width*3 bytes. GDI+ stores each pixel as B,G,R, so t+2, t+1 and t are passed as
		/// red, green and blue.
		/// </summary>
		public void convert() {
			Bitmap			bmp	= m_source.Bitmap;
			System.Drawing.Imaging.BitmapData	data	= bmp.LockBits(m_bitmapRect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

			int	height = bmp.Height;
			int	width  = bmp.Width;

			if (width != m_width || height != m_height)
				throw new Exception("サイズが違います");

			int	dataSize = Math.Abs(data.Stride) * bmp.Height;
            if (m_data == null) {
				m_data   = new byte[dataSize];
			}

			Marshal.Copy(data.Scan0, m_data, 0, dataSize);
			bmp.UnlockBits(data);

			int	p = 0;
			int	i = 0;
			for (int y = 0; y < height; y++) {
				int	t = p;
                // With flipping, source row y is written to destination row height-1-y; for
                // example, with width 4 and height 3, y=0 starts at index 8, the last row.
                if (m_flipY)
                    i = width * height - width * (y + 1);
				for (int x = 0; x < width; x++) {
						ColorHelpers.RGB2HSL(m_data[t + 2], m_data[t + 1], m_data[t], out float hue, out float saturation, out float luminance);
					// Hue is kept only when saturation is above 0.07 and luminance lies strictly
					// between 0.015 and 0.990; hues above 357 are folded to 0.
					float	V = (0.07 < saturation && 0.015 < luminance && luminance < 0.990) ? hue : float.MinValue;
						if (357 < V) {
							V = 0;
						}
					m_hues[i]			= V;
					m_saturations[i]	= saturation;
					m_intensities[i]	= luminance;

					t += 3;
					i++;
				}

				p += data.Stride;
			}
			if (m_onDataChange != null)
				m_onDataChange(this);
		}
		public delegate void DataChangeHandler(BitmapHSIConverter converter);

		private DataChangeHandler m_onDataChange;
		public event DataChangeHandler DataChange {
			add		 => m_onDataChange += value;
			remove	 => m_onDataChange -= value;
		}

		/// <summary>
		/// Unsubscribing with a new delegate works because delegates compare equal by target and
		/// method; the source bitmap is not touched.
		/// </summary>
		public void Dispose() {
			m_source.DataChange -= new BitmapData.DataChangeHandler(source_DataChange);
		}

		private void source_DataChange(BitmapData data) {
			convert();
		}
	}
}
