/*
 * Exposes the maximum frame rate an implementer allows.
 */
namespace ELM.Model.Media
{
	public interface FrameRateLimiter
	{
		int MaxFrameRate
		{
			get;
		}
	}
}
