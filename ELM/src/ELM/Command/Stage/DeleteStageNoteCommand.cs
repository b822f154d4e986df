/*
 * Removes one note from the stage and restores the same note object on undo.
 */
using ELM.Model;

namespace ELM.Command.Stage
{
  public class DeleteStageNoteCommand : Command
  {
    private ELM.Model.Stage m_stage;
    private ELM.Model.StageNote m_note;

    public DeleteStageNoteCommand(ELM.Model.Stage stage, ELM.Model.StageNote note)
    {
      m_stage = stage;
      m_note = note;
    }

    #region Command
    public bool execute()
    {
      m_stage.deleteNote(m_note);
      return true;
    }
    public void undo()
    {
      // Note display is turned on so the restored note can be seen; redo deletes it again.
      m_stage.IsNotesVisible = true;
      m_stage.addNote(m_note);
    }
    public void redo()
    {
      m_stage.deleteNote(m_note);
    }
    public string Name => "Com.Cmd.DelNote";
    public bool canMerge(Command other)
    {
      return false;
    }
    public void merge(Command other)
    {
    }
    #endregion
  }
}
