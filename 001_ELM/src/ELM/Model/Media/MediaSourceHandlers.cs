namespace ELM.Model.Media
{
	/// <summary>
	/// Raised when a media source's dimensions change.
	/// </summary>
	public delegate void MediaSourceDimensionsChangeHandler (MediaSource source);

	public delegate void MediaSourceRestartedHandler (MediaSource source);
}
