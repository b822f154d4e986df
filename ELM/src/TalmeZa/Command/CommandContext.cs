/*
 * Single-method contract for an object that can be restored, with no arguments and no result.
 */
namespace TalmeZa.Command
{
	public interface CommandContext
	{
		void restore();
	}

}
