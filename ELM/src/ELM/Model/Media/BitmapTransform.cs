
/*
 * Holds a 2D transform for an image of fixed width and height: rotation in degrees, translation,
 * scale and X/Y inversion. Each setter bumps UpdateCount only when the value really changes, so a
 * consumer can detect changes by comparing against a stored count.
 */
namespace ELM.Model.Media {
	public class BitmapTransform {
		private double m_rotationDegrees;
		private double m_translateX;
		private double m_translateY;
		private double m_scaleX;
		private double m_scaleY;
		private bool m_isXInverted;
		private bool m_isYInverted;

		/// <summary>
		/// After construction UpdateCount is 3. IsYInverted=false changes nothing, ScaleX and
		/// ScaleY going from 0 to 1 bump it once each, zero rotation and translation don't, and
		/// resetTransforms adds one more.
		/// </summary>
		public BitmapTransform(int width, int height) {
			IsYInverted	= false;
			Width	= width;
			Height	= height;
			resetTransforms();
		}
		/// <summary>
		/// Inversion flags are not considered here; rotation is tested modulo 360, so 720 or -360
		/// counts as no rotation.
		/// </summary>
		public bool AnyTransforms {
			get {
				return (RotationDegrees % 360) != 0
					|| TranslateX != 0
					|| TranslateY != 0
					|| ScaleX != 1
					|| ScaleY != 1;
			}
		}
		public int Width { get; }

		public int Height { get; }

		public double RotationDegrees {
			get => m_rotationDegrees;
			set {
				if (m_rotationDegrees == value)
					return;
				m_rotationDegrees = value;
				UpdateCount++;
			}
		}

		public double TranslateX { 
			get	 => m_translateX;
			set {
				if (m_translateX == value)
					return;
				m_translateX = value;
				UpdateCount++;
			}
		}

		public double TranslateY {
			get => m_translateY;
			set {
				if (m_translateY == value)
					return;
				m_translateY = value;
				UpdateCount++;
			}
		}

		public double ScaleX {
			get	 => m_scaleX;
			set {
				if (m_scaleX == value)
					return;
				m_scaleX = value;
				UpdateCount++;
			}
		}

		public double ScaleY {
			get	 => m_scaleY;
			set {
				if (m_scaleY == value)
					return;
				m_scaleY = value;
				UpdateCount++;
			}
		}

		public bool IsXInverted {
			get	 => m_isXInverted;
			set {
				if (m_isXInverted == value)
					return;
				m_isXInverted = value;
				UpdateCount++;
			}
		}

		public bool IsYInverted {
			get	 => m_isYInverted;
			set {
				if (m_isYInverted == value)
					return;
				m_isYInverted = value;
				UpdateCount++;
			}
		}

		private void resetTransforms() {
			ScaleX = 1.0;
			ScaleY = 1.0;

			RotationDegrees	= 0.0;
			TranslateX		= 0.0;
			TranslateY		= 0.0;
			UpdateCount++;
		}

		public long UpdateCount	{ get; private set; }
	}
}
