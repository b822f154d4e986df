/*
 * Graphics card preference, with explicit values from 0 to 2.
 */
namespace ELM.Model.Gpu
{
	public enum GraphicsCardChoice
	{
		HighPerformance = 0,
		PowerSaving = 1,
		LetWindowsDecide = 2
	}
}
