/*
 * Counted set of samples; TryGetPlanePoint gives stage X, Y and depth for an index.
 */
namespace ELM.Model.Media
{
	public interface ISampleField
	{
		int Count
		{
			get;
		}

		bool TryGetPlanePoint (int index, out double stageX, out double stageY, out double depth);
	}
}
