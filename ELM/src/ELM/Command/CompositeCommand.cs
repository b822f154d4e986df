/*
 * Groups several commands into one undo step. execute runs every child, undo walks the children in
 * reverse order of execution, and redo replays them in order.
 */
using ELM.Command;
using System.Collections.Generic;

namespace ELM.Command
{
    public class CompositeCommand: Command
    {
        #region Public interface

        public void add(Command command)
        {
            m_commands.Add(command);
        }

        public int Count => m_commands.Count;
        
        #endregion

        #region Command interface

        public bool execute()
        {
            // Every child runs even after one reports a change; the result is false only when none
            // did, including when there are no children.
            bool result = false;
            foreach (var c in m_commands)
            {
                if (c.execute())
                    result = true;
            }
            return result;
        }

        public void undo()
        {
            for (int i = m_commands.Count - 1; i >= 0; --i)
            {
                m_commands[i].undo();
            }
        }

        public void redo()
        {
            foreach (var c in m_commands)
            {
                c.redo();
            }
        }

        /// <summary>
        /// Never merges, so each composite stays its own history entry.
        /// </summary>
        public bool canMerge(Command other)
        {
            return false;
        }

        public void merge(Command other)
        {               
        }

        public string Name => m_commands[0].Name;

        #endregion

        List<Command> m_commands = new List<Command>();
    }

}
