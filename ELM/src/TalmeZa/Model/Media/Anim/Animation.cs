/*
 * Contract for an animation that renders from a position, an int and settings, and reports its
 * type and display name.
 */
using System;
using TalmeZa.Model.Output;

namespace TalmeZa.Model.Media.Anim
{
	public interface Animation
	{
		void render(double pos, int t, AnimationMediaSource.Settings s);

		AnimationMediaSource.EAnimation Type
		{
			get;
		}

		string PrettyName
		{
			get;
		}
	}
}
