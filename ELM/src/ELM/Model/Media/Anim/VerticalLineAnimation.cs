/*
 * Sweeps a full-width horizontal bar down, up, or back and forth over black, with a gradient tail
 * behind it. The public render keeps a cached tail brush. With Bounce on and a single direction,
 * it draws two copies of the bar one frame height apart; otherwise it draws one. The private
 * overload turns a position into the bar's top row, then paints the tail and then the bar.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace ELM.Model.Media.Anim
{
	public class VerticalLineAnimation : Animation
	{
		private double m_trailSize = 0.3;
		private Color m_lastColor;
		LinearGradientBrush m_trailBrush;


		public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.vline; } }
		public string PrettyName { get { return "Vertical line"; } }

		public void initConfiguration(Configuration config)
		{
			config.Size1 = new Configuration.DoubleProperty()
			{
				DisplayName = new View.LocalizedString("Common:Thickness"),
				Min = 0,
				Max = 0.5,
				DefaultValue = 0.05
			};

			config.Size2 = new Configuration.DoubleProperty()
			{
				DisplayName = new View.LocalizedString("Common:Tail length"),
				Min = 0,
				Max = 1,
				DefaultValue = m_trailSize
			};
			config.Direction.IsEnabled = true;
			config.Direction.Value = (View.LocalizedEnum<Configuration.EDirection>)Configuration.EDirection.both;
			config.Direction.Values = View.LocalizedEnumExt.ToLocalized<Configuration.EDirection>(new Configuration.EDirection[]
			{
				Configuration.EDirection.up,
				Configuration.EDirection.down,
				Configuration.EDirection.both
			});
			config.Toggle1.IsEnabled = true;
			config.Toggle1.DisplayName = new View.LocalizedString("Common:Bounce");
			config.MaxWidthOrHeight = 8000;
			config.NoWidth = true;
			config.Colors.IsEnabled = true;
			config.Colors.NeedToUpdateThumbnail = true;
			config.Colors.MinCount = 1;
			config.Colors.MaxCount = 1;
			config.Colors.DisplayName = new View.LocalizedString("Common:Color");
			config.Colors.Values = new Configuration.AnimationColor[]
			{
				new Configuration.AnimationColor(System.Windows.Media.Colors.White)
			};
			config.ApplyFirstColorToThumbnail = true;
		}

		public void render(double pos, int t, AnimationMediaSource.Settings s)
		{
			bool shouldBounce = s.configuration.Toggle1.Value;

			//trail brush
			double lineWidth = Math.Max(0, s.height * s.configuration.Size2.Value);
			var color = s.configuration.Colors.ValueAt(0).GDIColor;

			if (color != m_lastColor || m_trailBrush == null || m_trailSize != s.configuration.Size2.Value)
			{
				// The brush is rebuilt only for a tail of at least 1 px. A null brush is never
				// used, because linePos is 0 for a shorter tail. m_lastColor stays unchanged in
				// that case, so the check repeats on the next frame.
				if (lineWidth >= 1)
				{
					if (m_trailBrush != null)
					{
						m_trailBrush.Dispose();
					}
					m_trailSize = s.configuration.Size2.Value;
					m_trailBrush = new LinearGradientBrush(new Point(0, 0), new Point((int)lineWidth, 0),
						color, Color.Black);
					m_lastColor = color;
				}
			}

			s.graphics.Clear(Color.Black);
			if (shouldBounce && s.configuration.Direction.Value != Configuration.EDirection.both)
			{
				//2 bounces per period
				double posUp = pos;
				// The two copies sit one frame height apart. For up, the positions are reversed
				// and offset by the bar thickness.
				double posDown = (pos + 1.0);
				if (s.configuration.Direction.Value == Configuration.EDirection.up)
				{
					posUp = 1 - pos + s.configuration.Size1.Value;
					posDown = posUp - 1.0;
				}
				render(posDown, lineWidth, s);
				render(posUp, lineWidth, s);
			}
			else
			{
				render(pos, lineWidth, s);
			}
		}

		private void render(double pos, double lineWidth, AnimationMediaSource.Settings s)
		{
			bool shouldBounce = s.configuration.Toggle1.Value;

			int thicknessHeight = (int)Math.Max(1, s.height * s.configuration.Size1.Value);

			//we use a sinusoid if should bounce
			//we don't want a bounce effect if the animation is bouncing from up to down or down to up only
			float signOfDirection = s.configuration.Direction.Value == Configuration.EDirection.both ?
				(float)Math.Sin((pos - (pos < 0.5 ? 0 : 0.5)) * 2 * Math.PI) : 1;

			int linePos = (int)(lineWidth * signOfDirection);
			double npos = pos;
			// pixelHeight is one pixel as a fraction of the height. pixelThicknessHeight is the
			// bar thickness rounded down to whole pixels.
			double pixelHeight = 1.0 / s.height;
			double pixelThicknessHeight = (int)(s.configuration.Size1.Value / pixelHeight) *
				pixelHeight;

			switch (s.configuration.Direction.RawValue)
			{
				case Configuration.EDirection.up:
					// For up, pos 0 starts the bar below the bottom edge by its thickness, and pos
					// 1 ends it above the top by the tail length, so bar and tail both leave the
					// frame.
					npos = Constants.scale(pos, 0, 1, 1 + s.configuration.Size1.Value + pixelHeight, -s.configuration.Size2.Value + pixelHeight);
					break;
				case Configuration.EDirection.down:
					// For down, the bar starts one pixel in and moves past the bottom by its
					// thickness plus tail length.
					npos = Constants.scale(pos, 0, 1, pixelHeight, 1 + s.configuration.Size1.Value + s.configuration.Size2.Value + pixelHeight);
					break;
				default:
					// Both mode follows a sine pulse from the bar thickness to just past the
					// bottom edge.
					npos = Constants.scale((Math.Sin((pos - 0.25) * 2 * Math.PI) + 1.0) / 2, 0, 1,
						Math.Max(pixelThicknessHeight, pixelHeight), 1.0 + pixelHeight);
					break;
			}

			if (shouldBounce &&
				s.configuration.Direction.Value != Configuration.EDirection.both)
			{
				// Bounce uses the raw position, so the copies placed by the public overload land
				// exactly one frame height apart.
				npos = pos;
			}

			int posVert = 0;
			if (s.configuration.Direction.Value == Configuration.EDirection.both)
			{
				// posVert is the top of the bar. In both mode it is held inside the frame. For
				// example, height 100, thickness 5 and npos 1.01 give 96, which is clamped to 95.
				posVert = (int)Constants.restrainValue(s.height * npos - thicknessHeight,
					0, s.height - thicknessHeight);
			}
			else
			{
				posVert = (int)Math.Floor(s.height * npos - thicknessHeight);
			}

			//Lines trail
			if (linePos > 0)
			{
				// When the bar moves down, the tail sits above it. The flipped scale puts the
				// bright end of the gradient against the bar, and the 90 degree turn makes the
				// gradient vertical.
				if (s.configuration.Direction.Value == Configuration.EDirection.down ||
					(s.configuration.Direction.Value == Configuration.EDirection.both && pos < 0.5))
				{
					m_trailBrush.TranslateTransform(0, posVert - linePos + 1);
					m_trailBrush.ScaleTransform(1, -signOfDirection);

					m_trailBrush.RotateTransform(90);
					s.graphics.FillRectangle(m_trailBrush,
						new Rectangle(0, posVert - linePos + 1, s.width, linePos - 1));
				}
				else
				{
					// When the bar moves up, the tail hangs below it, starting at the bar's bottom
					// edge.
					m_trailBrush.TranslateTransform(0, posVert + thicknessHeight);
					m_trailBrush.ScaleTransform(1, signOfDirection);

					m_trailBrush.RotateTransform(90);
					s.graphics.FillRectangle(m_trailBrush,
						new Rectangle(0, posVert + thicknessHeight - 1, s.width, linePos - 1));
				}
				// The brush transform is reset so the next call's translation starts from
				// identity.
				m_trailBrush.ResetTransform();
			}

			s.brush.Color = s.configuration.Colors.ValueAt(0).GDIColor;
			// The bar is drawn after the tail so it covers the tail's bright edge.
			s.graphics.FillRectangle(s.brush, 0, posVert, s.width, thicknessHeight);
		}
	}
}
