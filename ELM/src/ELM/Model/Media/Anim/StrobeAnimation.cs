/*
 * Flashes the configured color at a fixed rhythm counted in frame ticks and shows black for the
 * rest of each cycle. A tick of 0 restarts the rhythm, and a play rate that is not positive shows
 * only black.
 */
using System;
using System.Drawing;

namespace ELM.Model.Media.Anim
{
	public class StrobeAnimation : Animation
	{
		private int m_lastStrobeTick;

		public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.strobe; } }
		public string PrettyName { get { return "Strobe"; } }

		public void initConfiguration(Configuration config)
		{
			config.Size1 = new Configuration.DoubleProperty()
			{
				DisplayName = new View.LocalizedString("Common:Strobing speed"),
				Min = 0,
				Max = 1,
				DefaultValue = 0.7
			};
			config.Size2 = new Configuration.DoubleProperty()
			{
				DisplayName = new View.LocalizedString("Common:Duration"),
				Min = 0.1,
				Max = 1.9,
				DefaultValue = 1
			};
			config.NoHeight = true;
			config.NoWidth = true;
			config.Speed.IsEnabled = false;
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

		public void render(double pos, int tick, AnimationMediaSource.Settings s)
		{
			if (tick == 0)
			{
				m_lastStrobeTick = 0;
			}

			if (s.playRate > 0)
			{

				// Ticks per cycle are fps / playRate times Duration. For example, 30 fps, rate 1
				// and duration 1 give 30 ticks, which is then held to 2..100.
				double tickPerSec = s.fps / s.playRate;
				double tickStrobe = tickPerSec * s.configuration.Size2.Value;
				//restrain the value because one single frame can't be displayed
				int restrainedTickStrobe = (int)Constants.restrainValue(tickStrobe, 2, 100);

				// Size1 is mapped from 0..1 onto tickStrobe - 1 down to 1. This is the number of
				// ticks after a flash that the color stays lit, so a higher speed gives a shorter
				// flash.
				int timeBlack = (int)Constants.scale(s.configuration.Size1.Value, 0, 1, tickStrobe - 1, 1);

				var color = s.configuration.Colors.ValueAt(0).GDIColor;

				// Once a full cycle has passed since the last flash, a new flash starts and is
				// recorded. Math.Abs means the distance also counts when tick is below the stored
				// value.
				if (Math.Abs(tick - m_lastStrobeTick) >= restrainedTickStrobe)
				{
					s.graphics.Clear(color);
					m_lastStrobeTick = tick;
					return;
				}
				else
				{
					if (Math.Abs(tick - m_lastStrobeTick) < timeBlack)
					{
						s.graphics.Clear(color);
						return;
					}
				}

				s.graphics.Clear(Color.Black);
			}
			else
			{
				s.graphics.Clear(Color.Black);
			}
		}
	}
}
