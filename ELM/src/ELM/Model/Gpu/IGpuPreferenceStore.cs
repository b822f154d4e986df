/*
 * Reads and writes a stored preference string keyed by executable path.
 */
namespace ELM.Model.Gpu
{
	public interface IGpuPreferenceStore
	{
		string Read (string exePath);
		void Write (string exePath, string data);
	}
}
