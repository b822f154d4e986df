/*
 * Draws point strips as coloured line wiring in a Helix viewport, with X, Y and Z arrows at the
 * bounds corner, and moves a white sphere along all strip points joined into one path. setData
 * rebuilds everything and resets to the first point. Play advances on a 33 ms timer by Speed
 * points per second, Step jumps by whole points, and both wrap around the ends of the path. Each
 * change raises CurrentChanged. ShowWiring adds or removes the wiring and sphere without
 * rebuilding them, and the axes stay shown either way.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using ELM.Model;
using System.Windows.Media;
using System.Windows.Threading;
using System;


namespace ELM.View.Stage
{
	public sealed class VoxelWirePath
	{
		private readonly HelixViewport3D m_viewport;

		private readonly List<Visual3D> m_wiring = new List<Visual3D>();

		private readonly List<Visual3D> m_axes = new List<Visual3D>();

		private SphereVisual3D m_dot;

		/// <summary>
		/// Every strip point in order; m_stripOf holds each entry's strip index at the same
		/// position.
		/// </summary>
		private List<Point3D> m_path = new List<Point3D>();

		private List<int> m_stripOf = new List<int>();

		/// <summary>
		/// Indexed like m_path; it may be shorter, and later points then get a null label.
		/// </summary>
		private List<string> m_labels;

		private DispatcherTimer m_timer;

		/// <summary>
		/// Fractional position kept in [0, Total); its integer part picks the point.
		/// </summary>
		private double m_progress;

		private bool m_showWiring = true;

		private double m_dotRadius = 1.0;

		public double Speed { get; set; } = 12.0;
		/// <summary>
		/// Arguments are point index, total, strip index and label, or (-1, 0, -1, null) for an
		/// empty path.
		/// </summary>
		public event Action<int, int, int, string> CurrentChanged;

		public VoxelWirePath(HelixViewport3D viewport)
		{
			m_viewport = viewport;
		}

		public int Total => m_path.Count;

		public bool ShowWiring
		{
			get
			{
				return m_showWiring;
			}
			set
			{
				if (m_showWiring != value)
				{
					m_showWiring = value;
					if (value)
					{
						addAll(m_wiring);
						if (m_dot != null)
						{
							m_viewport.Children.Add(m_dot);
						}
					}
					else
					{
						removeAll(m_wiring);
						if (m_dot != null)
						{
							m_viewport.Children.Remove(m_dot);
						}
					}
				}
			}
		}

		public void setData(IReadOnlyList<IReadOnlyList<Point3D>> strips, Rect3D bounds, IReadOnlyList<string> labels = null)
		{
			Pause();
			removeAll(m_wiring);
			m_wiring.Clear();
			removeAll(m_axes);
			m_axes.Clear();
			if (m_dot != null)
			{
				m_viewport.Children.Remove(m_dot);
				m_dot = null;
			}
			// The largest side sets the sizes, e.g. bounds 110x40x20 give a radius of 2, while
			// small bounds floor at 0.5.
			double extent = Math.Max(bounds.SizeX, Math.Max(bounds.SizeY, bounds.SizeZ));
			// Empty or flat bounds fall back to an extent of 1.
			if (extent <= 0.0)
			{
				extent = 1.0;
			}
			m_dotRadius = Math.Max(0.5, extent / 55.0);
			buildAxes(bounds, extent);
			m_path = new List<Point3D>();
			m_stripOf = new List<int>();
			m_labels = ((labels != null) ? new List<string>(labels) : null);
			// Only the first 4000 strips get lines, and building stops once the segment budget is
			// spent. It is checked before each strip, so the last strip may overshoot it. Points
			// are still collected for every strip, so the sphere also visits strips with no
			// wiring.
			int segmentBudget = 150000;
			for (int i = 0; i < strips.Count; i++)
			{
				IReadOnlyList<Point3D> strip = strips[i];
				for (int j = 0; j < strip.Count; j++)
				{
					m_path.Add(strip[j]);
					m_stripOf.Add(i);
				}
				if (i < 4000 && segmentBudget > 0 && strip.Count >= 2)
				{
					// Each segment is a point pair, so 4 points give 3 segments and 6 entries.
					Point3DCollection segments = new Point3DCollection((strip.Count - 1) * 2);
					for (int k = 0; k + 1 < strip.Count; k++)
					{
						segments.Add(strip[k]);
						segments.Add(strip[k + 1]);
					}
					segmentBudget -= strip.Count - 1;
					m_wiring.Add(new LinesVisual3D
					{
						Color = stripColor(i),
						Thickness = 1.4,
						Points = segments
					});
				}
			}
			if (m_path.Count > 0)
			{
				m_dot = new SphereVisual3D
				{
					Radius = m_dotRadius,
					Fill = Brushes.White,
					Center = m_path[0]
				};
			}
			if (m_showWiring)
			{
				addAll(m_wiring);
				if (m_dot != null)
				{
					m_viewport.Children.Add(m_dot);
				}
			}
			m_progress = 0.0;
			raiseCurrent();
		}

		public void Play()
		{
			// Does nothing on an empty path; the timer is created once and reused.
			if (m_path.Count != 0)
			{
				if (m_timer == null)
				{
					m_timer = new DispatcherTimer
					{
						Interval = TimeSpan.FromMilliseconds(33.0)
					};
					m_timer.Tick += delegate

					{
						// 0.033 s per tick times Speed; the default of 12 moves about 0.4 points
						// per tick.
						advance(Speed * 0.033);
					};
				}
				m_timer.Start();
			}
		}

		public void Pause()
		{
			m_timer?.Stop();
		}

		public void Step(int delta)
		{
			// Stepping pauses playback first.
			Pause();
			if (m_path.Count != 0)
			{
				advance(delta);
			}
		}

		private void advance(double a)
		{
			int count = m_path.Count;
			if (count == 0)
			{
				return;
			}
			m_progress += a;
			// Both loops wrap any overshoot: with 10 points, 9.6 + 0.4 gives 0, and 0.2 - 1 gives
			// 9.2.
			while (m_progress >= count)
			{
				m_progress -= count;
			}
			while (m_progress < 0.0)
			{
				m_progress += count;
			}
			// While the wiring is hidden, the position still advances but the sphere stays put.
			if (m_dot != null && m_showWiring)
			{
				m_dot.Center = m_path[(int)m_progress];
			}
			raiseCurrent();
		}

		private void raiseCurrent()
		{
			if (m_path.Count == 0)
			{
				this.CurrentChanged?.Invoke(-1, 0, -1, null);
				return;
			}
			int index = (int)m_progress;
			string label = ((m_labels != null && index < m_labels.Count) ? m_labels[index] : null);
			this.CurrentChanged?.Invoke(index, m_path.Count, m_stripOf[index], label);
		}

		private void buildAxes(Rect3D b, double extent)
		{
			// Arrows run 15% past the extent, and their diameter floors at 0.4.
			double axisLength = extent * 1.15;
			double diameter = Math.Max(0.4, extent / 90.0);
			Point3D origin = new Point3D(b.X, b.Y, b.Z);
			addAxis(origin, new Point3D(origin.X + axisLength, origin.Y, origin.Z), Colors.Tomato, "X", diameter);
			addAxis(origin, new Point3D(origin.X, origin.Y + axisLength, origin.Z), Colors.LimeGreen, "Y", diameter);
			addAxis(origin, new Point3D(origin.X, origin.Y, origin.Z + axisLength), Colors.DodgerBlue, "Z", diameter);
		}

		private void addAxis(Point3D from, Point3D to, Color color, string label, double dia)
		{
			ArrowVisual3D arrowVisual3D = new ArrowVisual3D
			{
				Point1 = from,
				Point2 = to,
				Diameter = dia,
				Fill = new SolidColorBrush(color)
			};
			BillboardTextVisual3D billboardTextVisual3D = new BillboardTextVisual3D
			{
				Position = to,
				Text = label,
				Foreground = new SolidColorBrush(color),
				FontSize = 14.0
			};
			// Tracked in m_axes so setData can remove them.
			m_axes.Add(arrowVisual3D);
			m_axes.Add(billboardTextVisual3D);
			m_viewport.Children.Add(arrowVisual3D);
			m_viewport.Children.Add(billboardTextVisual3D);
		}

		private void addAll(List<Visual3D> a)
		{
			foreach (Visual3D item in a)
			{
				// Skips visuals already in the viewport.
				if (!m_viewport.Children.Contains(item))
				{
					m_viewport.Children.Add(item);
				}
			}
		}

		private void removeAll(List<Visual3D> a)
		{
			foreach (Visual3D item in a)
			{
				m_viewport.Children.Remove(item);
			}
		}

		private static Color stripColor(int a)
		{
			// Steps the hue by the golden ratio: strip 0 gets 0°, strip 1 about 222°, strip 2
			// about 85°, each at saturation 0.6 and value 1.
			return fromHsv((double)a * 0.61803398875 % 1.0 * 360.0, 0.6, 1.0);
		}

		private static Color fromHsv(double a, double b, double c)
		{
			// a is hue in degrees, b saturation and c value. The sector picks which channel is
			// full, lowest, rising or falling. Hue 222.5 lands in sector 3 with fraction 0.708 and
			// gives (102, 146, 255).
			int sector = (int)(a / 60.0) % 6;
			double fraction = a / 60.0 - Math.Floor(a / 60.0);
			byte b2 = (byte)(c * 255.0);
			byte b3 = (byte)(c * (1.0 - b) * 255.0);
			byte b4 = (byte)(c * (1.0 - fraction * b) * 255.0);
			byte b5 = (byte)(c * (1.0 - (1.0 - fraction) * b) * 255.0);
			switch (sector)
			{
			case 0:
				return Color.FromRgb(b2, b5, b3);
			case 1:
				return Color.FromRgb(b4, b2, b3);
			case 2:
				return Color.FromRgb(b3, b2, b5);
			case 3:
				return Color.FromRgb(b3, b4, b2);
			case 4:
				return Color.FromRgb(b5, b3, b2);
			default:
				return Color.FromRgb(b2, b3, b4);
			}
		}
	}
}
