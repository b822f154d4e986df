/*
 * Renames a stages sequence as an undoable command, capturing the old name at construction so that
 * undo can put it back.
 */
using ELM.ViewModel.Sequences;
using ELM.Model.Sequences;
using ELM.Model;

namespace ELM.Command.Stage
{
    public class EditStagesSequenceNameCommand : Command
    {
        StagesSequence m_sequence;
        string m_newName;
        string m_oldName;

        public EditStagesSequenceNameCommand(StagesSequence sequence, string newName)
        {
            m_sequence = sequence;
            m_oldName = m_sequence.Name;
            m_newName = newName;
        }

        public bool execute()
        {
            m_sequence.Name = m_newName;
            // Reports a change only when the name differs, so renaming to the same name leaves no
            // history entry.
            return m_newName != m_oldName;
        }

        public void undo()
        {
            m_sequence.Name = m_oldName;
        }

        public void redo()
        {
            m_sequence.Name = m_newName;
        }
        
        public string Name => "Edit nName of the sequence";

        #region Public
        /// <summary>
        /// Consecutive renames of the same sequence merge into one entry.
        /// </summary>
        public bool canMerge(Command other) 
        {
            EditStagesSequenceNameCommand otherNameCommand = other as EditStagesSequenceNameCommand;
            return (otherNameCommand != null && otherNameCommand.m_sequence == m_sequence);
        }
        
        /// <summary>
        /// The new command takes the older command's original name, so after renames A to B then B
        /// to C, one undo returns to A.
        /// </summary>
        public void merge(Command other) 
        {
            EditStagesSequenceNameCommand otherNameCommand = other as EditStagesSequenceNameCommand;
            if(otherNameCommand != null)
                m_oldName = otherNameCommand.m_oldName;
        }
        #endregion
    }
}
