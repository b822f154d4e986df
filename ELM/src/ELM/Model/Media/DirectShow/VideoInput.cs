/*
 * Identifies one crossbar input by its pin index and connector type, and Default uses index -1,
 * which lies outside the indexes CollectCrossbarInputs produces.
 */
using DirectShowLib;

namespace ELM.Model.Media.DirectShow;

public sealed class VideoInput
{
	public static readonly VideoInput Default = new VideoInput(-1, PhysicalConnectorType.Video_Tuner);

	public int Index { get; }

	public PhysicalConnectorType Type { get; }

	internal VideoInput(int index, PhysicalConnectorType type)
	{
		Index = index;
		Type = type;
	}
}
