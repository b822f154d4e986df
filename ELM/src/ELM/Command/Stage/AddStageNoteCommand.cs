/*
 * Adds a note to the stage, shifting each new note diagonally so consecutive notes don't sit
 * exactly on top of each other.
 */
using ELM.Model;

namespace ELM.Command.Stage
{
  public class AddStageNoteCommand : Command
  {
    private static int m_positionOffset; // offset for when creating note after note to avoid exact overlap
    private ELM.Model.Stage m_stage;
    private ELM.Model.StageNote m_note;

    public AddStageNoteCommand(ELM.Model.Stage stage, ELM.Model.StageNote note)
    {
      m_stage = stage;
      m_note = note;
    }

    #region Command
    public bool execute()
    {
      // The shift is 10 times the note's scale per step and cycles 0 to 9 across all instances.
      // Example: the third note in a row moves by 20 x Scale. Redo re-adds the already moved note
      // without shifting it again.
      m_note.X += 10 * m_note.Scale * m_positionOffset;
      m_note.Y += 10 * m_note.Scale * m_positionOffset;
      m_stage.addNote(m_note);
      m_positionOffset = (m_positionOffset + 1) % 10;
      return true;
    }
    public void undo()
    {
      m_stage.deleteNote(m_note);
    }
    public void redo()
    {
      m_stage.IsNotesVisible = true;
      m_stage.addNote(m_note);
    }
    public string Name => "Com.Cmd.AddNote";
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
