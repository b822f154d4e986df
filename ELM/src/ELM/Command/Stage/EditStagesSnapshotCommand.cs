/*
 * Sets one attribute to a single new value on chosen steps of a stages sequence, through a setter
 * delegate the caller supplies. The old values are read per step with the getter delegate at
 * construction, so the command must be built before the change is applied. undo writes each step's
 * own old value back, and redo writes the new value to all of them. Repeated edits of the same
 * attribute on the same steps merge into one entry that keeps the earliest old values.
 */
using ELM.Model.Sequences;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ELM.Command.Stage
{
    public class EditStagesSnapshotCommand<T>: Command, IStagesSnapshotCommand
    {
        public EditStagesSnapshotCommand(
            string attributeName,
            StagesSequence sequence,
            IEnumerable<int> stepIds,
            Func<StagesSnapshot, T> oldValue,
            T newValue,
            Action<StagesSnapshot, T> execute)
        {
            m_sequence = sequence;
            // Copied into an array so that the step ids and their old values line up by index for
            // the command's lifetime.
            m_stepIds = stepIds.ToArray();
            m_oldValues = m_stepIds.Select((id) => oldValue(m_sequence.Steps[id])).ToArray();
            m_newValue = newValue;
            m_execute = execute;
            m_attributeName = attributeName;
        }
        
        /// <summary>
        /// Falls back to 0 when no steps were given.
        /// </summary>
        public int FirstStepId => m_stepIds.Any() ? m_stepIds.First() : 0;

        public bool IsStepInCommand(int stepId)
        {
            return m_stepIds.Contains(stepId);
        }

        public bool execute()
        {
            bool result = false;
            int index = 0;

            foreach (var id in m_stepIds)
            {
                var step = m_sequence.Steps[id];
                m_execute(step, m_newValue); 
                
                // A change counts when any step's old value differs from the new one, with two
                // nulls treated as equal; for example, setting 5 on steps holding 5 and 7 reports
                // true.
                if (m_newValue != null)
                {
                    if (!m_newValue.Equals(m_oldValues[index]))
                        result = true;
                }
                else if (m_oldValues[index] != null)
                    result = true;

                index++;
            }
                        
            return result;
        }

        public void undo()
        {
            int index = 0;
            foreach (var id in m_stepIds)
            {
                var step = m_sequence.Steps[id];
                m_execute(step, m_oldValues[index]);
                index++;
            }
        }

        public void redo()
        {            
            foreach (var id in m_stepIds)
            {
                var step = m_sequence.Steps[id];
                m_execute(step, m_newValue);
            }
        }

        public string Name => "Edit Snapshot " + m_attributeName;
         
        #region Private

        StagesSequence m_sequence;
        int[] m_stepIds;
        T[] m_oldValues;
        T m_newValue;
        Action<StagesSnapshot, T> m_execute;
        string m_attributeName;

        #endregion

        #region Public
        public bool canMerge(Command other) 
        {
            EditStagesSnapshotCommand<T> otherCommand = other as EditStagesSnapshotCommand<T>;
            // Requires the same sequence and attribute, the same number of step ids, and every id
            // of the other command present in this one; the order of the ids may differ.
            return (otherCommand != null &&
                    otherCommand.m_sequence == m_sequence &&
                    otherCommand.m_stepIds.Length == m_stepIds.Length &&
                    !otherCommand.m_stepIds.Except(m_stepIds).Any() &&
                    otherCommand.m_attributeName == m_attributeName);
        }
        
        public void merge(Command other) 
        {
            EditStagesSnapshotCommand<T> otherCommand = other as EditStagesSnapshotCommand<T>;
            if (otherCommand != null) 
                m_oldValues = m_stepIds.Select((id) => otherCommand.m_oldValues[Array.IndexOf(otherCommand.m_stepIds, id)]).ToArray(); 
        }
        #endregion

    }
}
