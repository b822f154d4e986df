/*
 * Keeps an undo stack and a redo stack of executed commands, each paired with the context that was
 * current when it first ran. execute either folds a command into the top entry, when the command
 * says it can merge with it, or pushes a new entry, and any successful execute empties the redo
 * stack. undo and redo move one entry between the stacks after restoring its saved context, and
 * raise CanUndoChange and CanRedoChange so listeners can update. IsModified compares the
 * undo-stack depth with the depth recorded at the last save, using -1 as a depth the stack can
 * never have.
 */
using System;
using System.Collections.Generic;

namespace TalmeZa.Command
{
    /// <summary>
    /// Context whose restore does nothing, used whenever no real context is set so undo and redo
    /// can call restore without a null check.
    /// </summary>
    public class NullCommandContext : CommandContext
    {
        public void restore() { }
    };
    /// <summary>
    /// Serialized command runner.
    /// </summary>
    public class CommandKeeper
    {
        public delegate void CanUndoChangeHandler();
        public delegate void CanRedoChangeHandler();

        /// <summary>
        /// Captured into each new undo entry; the Context setter swaps null for a
        /// NullCommandContext, so this field is never null.
        /// </summary>
        private CommandContext m_context = new NullCommandContext();

        private Stack<CommandInfo> m_commands = new Stack<CommandInfo>();
        private Stack<CommandInfo> m_redoCommands = new Stack<CommandInfo>();

        /// <summary>
        /// Undo-stack depth at the last save, or -1 once the saved state can no longer be reached
        /// by undo and redo, which keeps IsModified true until the next save or reset.
        /// </summary>
        private int m_lastSaveCommandSize;

        public bool IsModified
        {
            get { return m_commands.Count != m_lastSaveCommandSize; }
            set { if (value) m_lastSaveCommandSize = -1; else m_lastSaveCommandSize = m_commands.Count; }
        }
        public CommandContext Context
        {
            get { return m_context; }
            set { if (value == null) value = new NullCommandContext(); m_context = value; }
        }
        /// <summary>
        /// Empties both stacks and records the empty state as saved, so IsModified reads false
        /// afterwards; both change events are raised.
        /// </summary>
        public void reset()
        {
            m_commands.Clear();
            if (CanUndoChange != null) CanUndoChange();
            clearRedoCommands();
            m_lastSaveCommandSize = 0;
        }
        /// <summary>
        /// Execute a command
        /// This method keeps track of the command in order to restore its state is undoing.
        /// </summary>
        public void execute(Command command)
        {
            try
            {
                CommandContext ctx = Context;
                bool executed = false;
                CommandInfo lastInfo = (m_commands.Count > 0) ? m_commands.Peek() : null;
                // On success the merged command replaces the top entry's command but the entry
                // keeps its original context, so one undo reverts all the merged edits together.
                if (lastInfo != null && command.canMerge(lastInfo.command))
                {
                    command.merge(lastInfo.command);
                    if (command.execute())
                    {
                        lastInfo.command = command;
                        // A merge leaves the depth unchanged, so if the top entry was the saved
                        // state, -1 is the only way IsModified can notice the edit. Example: saved
                        // at depth 3, merge at depth 3 gives -1.
                        if (m_commands.Count == m_lastSaveCommandSize) m_lastSaveCommandSize = -1;
                        executed = true;
                    }
                }
                else if (command.execute())
                {
                    CommandInfo ci = new CommandInfo();
                    ci.command = command;
                    ci.context = ctx;
                    m_commands.Push(ci);
                    // A saved depth at or above the new depth means the saved state was undone and
                    // then overwritten by this push, so it can never return. Example: saved at 3,
                    // undo twice to 1, push makes 2; 3 >= 2 gives -1, so later reaching depth 3
                    // with other commands does not read as unmodified.
                    if (m_lastSaveCommandSize >= m_commands.Count) m_lastSaveCommandSize = -1;
                    if (CanUndoChange != null) CanUndoChange();
                    executed = true;
                }
                // Any executed command makes the redo history invalid. CanUndoChange is raised
                // when a new entry is pushed onto the undo stack.
                if (executed)
                    clearRedoCommands();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public event CanUndoChangeHandler CanUndoChange;
        public event CanRedoChangeHandler CanRedoChange;

        /// <summary>
        /// Restores the entry's context before undoing so the command reverts in the state it ran
        /// in, then moves the entry to the redo stack. An empty stack does nothing. If restore or
        /// undo throws, the entry has already been popped and does not reach the redo stack.
        /// </summary>
        public void undo()
        {
            if (m_commands.Count == 0)
                return;
            int undoables = m_commands.Count;
            int redoables = m_redoCommands.Count;
            try
            {
                CommandInfo ci = m_commands.Pop();
                ci.context.restore();
                ci.command.undo();
                m_redoCommands.Push(ci);
                if (m_commands.Count != undoables && CanUndoChange != null) CanUndoChange();
                if (m_redoCommands.Count != redoables && CanRedoChange != null) CanRedoChange();
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Mirror of undo: restores the context, reapplies the command and moves the entry back
        /// onto the undo stack.
        /// </summary>
        public void redo()
        {
            if (m_redoCommands.Count == 0)
                return;
            int undoables = m_commands.Count;
            int redoables = m_redoCommands.Count;
            try
            {
                CommandInfo ci = m_redoCommands.Pop();
                ci.context.restore();
                ci.command.redo();
                m_commands.Push(ci);
                if (m_commands.Count != undoables && CanUndoChange != null) CanUndoChange();
                if (m_redoCommands.Count != redoables && CanRedoChange != null) CanRedoChange();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public bool CanUndo { get { return m_commands.Count > 0; } }
        public bool CanRedo { get { return m_redoCommands.Count > 0; } }

        private void clearRedoCommands()
        {
            m_redoCommands.Clear();
            if (CanRedoChange != null) CanRedoChange();
        }

        /// <summary>
        /// One undo entry; command may be replaced by a merged command while context stays as first
        /// captured.
        /// </summary>
        private class CommandInfo
        {
            public Command command;
            public CommandContext context;
        }
    };
};
