/*
 * Event delegates for a media source's thumbnail, dimension or restart changes, each passing the
 * source.
 */
namespace ELM.Model.Media
{
	public delegate void MediaSourceThumbnailChangeHandler(MediaSource source);

	public delegate void MediaSourceDimensionsChangeHandler (MediaSource source);

	public delegate void MediaSourceRestartedHandler (MediaSource source);
}
