/*
 * Paints grid cells one at a time along a serpentine path: left to right, down a row, right to
 * left, and so on, at up to 20 cells per second. The frame is not cleared between calls, so
 * painted cells stay. Each full pass paints the next configured color over the last one. Position,
 * direction, timer and color index live in fields across render calls. The brush and Random are
 * created on the first render.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Media;

namespace ELM.Model.Media.Anim
{
	public class SnakeAnimation : Animation
	{
		private double m_timeAccumulator;
		private float m_x;
		private float m_y;
		private int m_curColorIndex;
		private System.Drawing.SolidBrush m_brush;

		private int m_dir = 1;
		private System.Random m_rnd;


		public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.snake; } }
		public string PrettyName { get { return "Snake"; } }

		public void initConfiguration(Configuration config)
		{
			config.Size2 = new Configuration.DoubleProperty()
			{
				DisplayName = new View.LocalizedString("Common:Columns"),
				Min = 1,
				Max = 20,
				DefaultValue = 8
			};
			config.Size3 = new Configuration.DoubleProperty()
			{
				DisplayName = new View.LocalizedString("Common:Rows"),
				Min = 1,
				Max = 20,
				DefaultValue = 7
			};
			config.Colors.IsEnabled = true;
			config.Colors.NeedToUpdateThumbnail = false;
			config.Colors.MinCount = 2;
			config.Colors.MaxCount = 20;
			config.Colors.Values = new Configuration.AnimationColor[]
			{
				new Configuration.AnimationColor(System.Windows.Media.Colors.Red),
				new Configuration.AnimationColor(System.Windows.Media.Colors.Orange),
				new Configuration.AnimationColor(System.Windows.Media.Colors.Yellow),
				new Configuration.AnimationColor(0, 255, 0),
				new Configuration.AnimationColor(System.Windows.Media.Colors.Blue),
				new Configuration.AnimationColor(System.Windows.Media.Colors.Violet),
			};
			config.TimeOffset.IsEnabled = false;
		}

		public void render(double pos, int t, AnimationMediaSource.Settings s)
		{
			if (m_brush == null)
			{
				m_brush = new SolidBrush(s.brush.Color);
				m_rnd = new Random();
				selectNewColor(s.configuration.Colors);
			}

			if (s.hasResetted)
			{
				// The accumulator is set to 1 so a cell is painted at once. The index is set to -1
				// so the first pick is color 0, which fills the frame, and the second pick makes
				// color 1 the painting color.
				m_timeAccumulator = 1;
				m_x = 0;
				m_dir = 1;
				m_y = 0;
				m_curColorIndex = -1;
				selectNewColor(s.configuration.Colors);
				s.graphics.Clear(m_brush.Color);
				selectNewColor(s.configuration.Colors);
			}

			m_timeAccumulator += s.deltaSeconds;
			// The accumulator is zeroed rather than reduced, so leftover time is dropped and at
			// most one cell is painted per frame.
			if (m_timeAccumulator >= 1.0 / 20)
			{
				m_timeAccumulator = 0;
				// Cell size is the dimension divided by the floored column or row count, at least
				// 1 px. For example, 200 px and 8.7 columns give 25 px cells.
				float stepX = Math.Max(1, (float)(s.width / Math.Floor(s.configuration.Size2.Value)));
				float stepY = Math.Max(1, (float)(s.height / Math.Floor(s.configuration.Size3.Value)));

				s.graphics.FillRectangle(m_brush, m_x, m_y, stepX, stepY);
				m_x += (m_dir * stepX);

				// A row ends when the next cell's midpoint would reach the edge. The direction
				// then flips and x snaps to the start of the new row on that side.
				if ((m_dir > 0 && m_x + stepX / 2 >= s.width) ||
					(m_dir < 0 && m_x < -stepX / 2))
				{
					m_dir = -m_dir;
					m_x = m_dir > 0 ? 0 : s.width - stepX;
					m_y += stepY;
					// After the last row the path returns to the top left and switches to the next
					// color.
					if (m_y + stepY / 2 >= s.height)
					{
						m_y = 0;
						m_dir = 1;
						m_x = 0;
						selectNewColor(s.configuration.Colors);
					}
				}
			}

		}

		private void selectNewColor(Configuration.ListProperty<Configuration.AnimationColor> colors)
		{
			// The modulo wraps the index so colors cycle. The list must not be empty, which
			// MinCount 2 requires.
			m_curColorIndex = (m_curColorIndex + 1) % colors.Count;
			Configuration.AnimationColor col = colors.ValueAt(m_curColorIndex);
			m_brush.Color = col.GDIColor;
		}
	}
}
