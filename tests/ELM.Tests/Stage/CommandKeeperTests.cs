/*
 * Drives the undo/redo history with CountingCommand. Its Result sets what execute reports and its
 * Mergeable sets what canMerge answers. The tests fix several rules. Undo and redo move one
 * command between the stacks. A command that reports no change is not recorded and leaves redo
 * intact. A mergeable command takes the top entry. IsModified follows the depth at which it was
 * last cleared.
 */
using ELM.Command;
using Xunit;

namespace ELM.Tests.Stage
{
    /// <summary>
    /// The undo/redo history every stage command goes through (add, edit, duplicate, group, notes).
    /// </summary>
    public class CommandKeeperTests
    {
        /// <summary>
        /// The counters are public fields so the tests can read how often each call happened.
        /// </summary>
        private class CountingCommand : ELM.Command.Command
        {
            public bool Result = true;
            public bool Mergeable;
            public int Executed, Undone, Redone, Merged;

            public bool execute() { Executed++; return Result; }
            public void undo() { Undone++; }
            public void redo() { Redone++; }
            /// <summary>
            /// It ignores the other command and answers the flag.
            /// </summary>
            public bool canMerge(ELM.Command.Command other) { return Mergeable; }
            public void merge(ELM.Command.Command other) { Merged++; }
            public string Name => "count";
        }

        [Fact]
        public void UndoThenRedoReplaysTheCommandAndMovesItBetweenStacks()
        {
            var keeper = new CommandKeeper();
            var command = new CountingCommand();
            keeper.execute(command);

            Assert.Same(command, keeper.undo());
            Assert.False(keeper.CanUndo);
            Assert.True(keeper.CanRedo);
            Assert.Same(command, keeper.redo());
            // Each count is 1, so redo calls redo and never runs execute again.
            Assert.Equal((1, 1, 1), (command.Executed, command.Undone, command.Redone));
            Assert.True(keeper.CanUndo);
            Assert.False(keeper.CanRedo);
        }

        [Fact]
        public void ACommandThatChangesNothingIsNotRecordedAndKeepsTheRedoHistory()
        {
            var keeper = new CommandKeeper();
            keeper.execute(new CountingCommand());
            keeper.undo();

            // A false result means nothing changed, so the keeper neither records it nor clears
            // the redo stack.
            keeper.execute(new CountingCommand { Result = false });

            Assert.False(keeper.CanUndo);
            Assert.True(keeper.CanRedo);
        }

        [Fact]
        public void AMergedCommandTakesTheTopEntrySoOneUndoRevertsBoth()
        {
            var keeper = new CommandKeeper();
            var first = new CountingCommand();
            var second = new CountingCommand { Mergeable = true };
            keeper.execute(first);
            keeper.execute(second);

            // The keeper called merge on the second command, and undo returns that second command,
            // so the merged command replaces the first on the stack.
            Assert.Equal(1, second.Merged);
            Assert.Same(second, keeper.undo());
            Assert.False(keeper.CanUndo);
        }

        [Fact]
        public void UndoingBackToTheSavedDepthClearsTheModifiedFlag()
        {
            var keeper = new CommandKeeper();
            // Clearing the flag at depth 0 marks that depth as saved; executing goes to depth 1
            // and undo returns to 0.
            keeper.IsModified = false;
            keeper.execute(new CountingCommand());
            Assert.True(keeper.IsModified);

            keeper.undo();

            Assert.False(keeper.IsModified);
        }

        [Fact]
        public void ANewCommandAfterUndoingBelowTheSavedDepthLeavesTheDocumentModified()
        {
            var keeper = new CommandKeeper();
            keeper.execute(new CountingCommand());
            // The saved depth is 1; undo drops to 0, and the new command reaches depth 1 again on
            // a different history, so the flag stays set.
            keeper.IsModified = false;
            keeper.undo();

            keeper.execute(new CountingCommand());

            Assert.True(keeper.IsModified);
        }
    }
}
