/*
 * Records the view model's current sequence and step when created and puts them back on restore,
 * which the command keeper calls on undo or redo.
 */
using ELM.ViewModel;
using ELM.ViewModel.Sequences;
using System.Windows;
using System.Windows.Controls;

namespace ELM.Command
{
	public class EditStagesSequenceContext : CommandContext
	{
		public EditStagesSequenceContext(
            SequencesRecorderViewModel vm, 
            int modifiedStepId = -1)
		{
            m_vm = vm;
            m_sequenceId = vm.CurSequenceId;
            m_stepId = vm.CurStepId;
            // -1 means there is no step to follow; any other id is selected on restore instead of
            // the step that was current at construction.
            m_modifiedStepId = modifiedStepId;
		}

		public void restore()
		{    
            m_vm.CurSequenceId = m_sequenceId;
            
            // if the command modifed a new step we have to follow it
            if (m_modifiedStepId != -1)
            {
                m_vm.CurStepId = m_modifiedStepId;
            }
            // otherwise follow the previous selection
            else
            {
                m_vm.CurStepId = m_stepId;
            }
        }

        #region Private

        private int m_sequenceId;
        private int m_stepId;
        private int m_modifiedStepId;
        SequencesRecorderViewModel m_vm;

        #endregion
    }
}
