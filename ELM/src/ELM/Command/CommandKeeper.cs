/*
 * Keeps the undo and redo history as two stacks of entries, each pairing a command with the
 * selection context before and after it. execute runs a command and pushes it, or folds it into
 * the top entry when the command says it can merge. undo and redo move entries between the stacks
 * and restore the matching context. The context set after a command is what redo later restores.
 * The undo stack size at the last save answers IsModified, and listeners hear of changes through
 * CanUndoChange and CanRedoChange.
 */
using System;
using System.Collections.Generic;

namespace ELM.Command
{
    public class CommandKeeper
    {
        #region Events

        public delegate void CanRedoChangeHandler();
        public event CanRedoChangeHandler CanRedoChange;

        public delegate void CanUndoChangeHandler();
        public event CanUndoChangeHandler CanUndoChange;

        #endregion

        private CommandContext m_context = new NullCommandContext();

        public bool IsModified
        {
            set
            {
                // Setting true stores -1, which no stack count can equal, so the history reads as
                // modified until it is set false or reset.
                if (value == true)
                {
                    // Invalidate
                    m_lastSaveCommandSize = -1;
                }
                else
                {
                    m_lastSaveCommandSize = m_commands.Count;
                }
            }
            // Modified means the undo stack size differs from its size at the last save; for
            // example, saving at 3 entries and undoing one gives 2, which reads as modified.
            get { return m_commands.Count != m_lastSaveCommandSize; }
        }

        public CommandContext Context
        {
            get { return m_context; }
            set
            {
                if (value == null)
                {
                    value = new NullCommandContext();
                }
                m_context = value;
                // Only the first context set after an entry is pushed becomes its after-state;
                // later sets leave it alone, and the entry keeps a null after-state until then.
                CommandInfo lastCommand = (m_commands.Count > 0) ? m_commands.Peek() : null;
                if (lastCommand != null && lastCommand.contextAfter == null)
                {
                    lastCommand.contextAfter = m_context;
                }
            }
        }

        /// <summary>
        /// Empties both stacks and marks the empty history as saved, so IsModified is false right
        /// after.
        /// </summary>
        public void reset()
        {
            m_commands.Clear();
            CanUndoChange?.Invoke();
            clearRedoCommands();
            m_lastSaveCommandSize = 0;
        }

        public void execute(Command command)
        {
            try
            {
                // Read before the command runs so the entry remembers where the selection was
                // before the change.
                var context = Context;

                bool needNotify = false;
                CommandInfo lastCommand = (m_commands.Count > 0) ? m_commands.Peek() : null;
                // A mergeable command absorbs the top entry's command and replaces it there,
                // keeping that entry's before and after contexts, so one undo reverts both edits.
                if (lastCommand != null && command.canMerge(lastCommand.command))
                {
                    // Merge commands
                    command.merge(lastCommand.command);
                    if (command.execute())
                    {
                        lastCommand.command = command;
                        needNotify = true;
                    }
                }
                else
                {
                    if (command.execute())
                    {
                        // Push instructions
                        var c = new CommandInfo();
                        c.command = command;
                        c.contextBefore = context;
                        m_commands.Push(c);
                        needNotify = true;
                    }
                }

                // When execute returned false nothing changes: no entry is added, the redo stack
                // stays and the save marker is kept. For example, saved at 3, undo to 2, then a
                // new command brings the count back to 3; 3 >= 3 sets the marker to -1, so the
                // history stays modified.
                if (needNotify)
                {
                    // The saved state is no longer reachable if it was at or above the changed entry.
                    if (m_lastSaveCommandSize >= m_commands.Count)
                        m_lastSaveCommandSize = -1;
                    CanUndoChange?.Invoke();
                    // A new or merged change drops the redo history.
                    clearRedoCommands();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        // Undo/Redo functions
        #region Undo and redo

        public Command peekUndo()
        {
           if ( m_commands.Count <= 0)
                return null;

            return m_commands.Peek().command;
        }

        public Command peekRedo()
        {
            if (m_redoCommands.Count <= 0)
                return null;

            return (Command)m_redoCommands.Peek().command;
        }
        
        public Command undo()
        {
            if (m_commands.Count == 0)
                return null;

            int commandCount = m_commands.Count;
            int redoCommandCount = m_redoCommands.Count;
            
            try
            {
                // The entry moves to the redo stack whole, contexts included, so redo can put back
                // its after-state.
                var command = m_commands.Pop();
                command.command.undo();
                command.contextBefore?.restore();
                m_redoCommands.Push(command);

                if(m_commands.Count != commandCount)
                    CanUndoChange?.Invoke();

                if (m_redoCommands.Count != redoCommandCount)
                    CanRedoChange?.Invoke();

                return command.command;
            }
            catch (Exception)
            {
                throw;   
            }
        }

        public Command redo()
        {
            if (m_redoCommands.Count == 0)
                return null;
            
            int commandCount = m_commands.Count;
            int redoCommandCount = m_redoCommands.Count;
    
            try
            {
                var command = m_redoCommands.Pop();
                command.command.redo();
                // The after-state is null when Context was not set after the command was pushed,
                // and then the selection is left as it is.
                command.contextAfter?.restore();
                m_commands.Push(command);

                if (m_commands.Count != commandCount)
                    CanUndoChange?.Invoke();

                if (m_redoCommands.Count != redoCommandCount)
                    CanRedoChange?.Invoke();

                return command.command;
            }
            catch (Exception)
            {
                throw;   
            }
        }

        public bool CanUndo => m_commands.Count > 0;

        public bool CanRedo => m_redoCommands.Count > 0;

        /// <summary>
        /// Raises CanRedoChange even when the redo stack was already empty.
        /// </summary>
        private void clearRedoCommands()
        {
            m_redoCommands.Clear();
            CanRedoChange?.Invoke();
        }

        #endregion

        #region Skeleton

        /// <summary>
        /// One history entry; its command is replaced in place when a later command merges into it.
        /// </summary>
        private class CommandInfo
        {
            public Command command;
            public CommandContext contextBefore;
            public CommandContext contextAfter;
        }

        private Stack<CommandInfo> m_commands = new Stack<CommandInfo>();
        private Stack<CommandInfo> m_redoCommands = new Stack<CommandInfo>();
        /// <summary>
        /// Undo stack size at the last save, or -1 when that saved state can no longer be reached;
        /// starting at 0 makes a fresh keeper read as unmodified.
        /// </summary>
        private int m_lastSaveCommandSize = 0;

        #endregion
    }

}
