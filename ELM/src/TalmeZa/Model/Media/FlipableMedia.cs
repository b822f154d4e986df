/*
 * Exposes read-write horizontal and vertical flip flags, FlipX and FlipY, for media.
 */
namespace TalmeZa.Model.Media
{
	public interface FlipableMedia
	{
		bool FlipX
		{
			get;
			set;
		}

		bool FlipY
		{
			get;
			set;
		}
	}
}
