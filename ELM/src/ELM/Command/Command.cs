/*
 * Contract for undoable commands: execute reports success, undo and redo reverse and reapply the
 * change, and canMerge/merge let one command absorb another. Fixture commands also expose the
 * fixtures before and after the change.
 */
using System.Collections.Generic;
using ELM.Model;

namespace ELM.Command
{
	public interface Command
	{
		bool execute();
		void undo();
		void redo();
		bool canMerge(Command other);
		void merge(Command other);
		string Name
		{
			get;
		}
	}

	public interface CommandContext
	{
		void restore ();
	}

	public interface FixtureCommand : Command
	{
		IEnumerable<StripFixture> OriginalFixtures
		{
			get;
		}
		IEnumerable<StripFixture> ModifiedFixtures
		{
			get;
		}
	}
}
