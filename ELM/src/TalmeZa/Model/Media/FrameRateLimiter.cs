/*
 * Supplies a maximum frame rate that a media source reads after setFrameRateLimiter.
 */
using TalmeZa.Model.Media;

namespace TalmeZa.Model.Media
{
	public interface FrameRateLimiter
	{
		int MaxFrameRate { get; }
	}
}
