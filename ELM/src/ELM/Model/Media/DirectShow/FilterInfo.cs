/*
 * Immutable pair of a device's display name and the moniker string that rebinds it.
 */
namespace ELM.Model.Media.DirectShow;

public sealed class FilterInfo
{
	public string Name { get; }

	public string MonikerString { get; }

	public FilterInfo(string name, string monikerString)
	{
		Name = name;
		MonikerString = monikerString;
	}
}
