/*
 * Contract for undoable actions: execute, then undo and redo, and optionally merge with another
 * command when canMerge allows it.
 */
namespace TalmeZa.Command
{
	public interface Command
	{
		bool execute();

		void undo();

		void redo();

		string Name
		{
			get;
		}

		bool canMerge(Command other);

		void merge(Command other);
	}
}
