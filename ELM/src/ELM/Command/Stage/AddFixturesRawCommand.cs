/*
 * Adds an already built list of fixtures to the stage as an undoable step. undo deletes the same
 * objects, and redo simply runs execute again.
 */
using ELM.Model;
using System.Collections.Generic;

namespace ELM.Command.Stage
{
  public class AddFixturesRawCommand : FixtureCommand, Command
  {
    private ELM.Model.Stage m_stage;
    private List<ELM.Model.StripFixture> m_fixtures;

    public AddFixturesRawCommand(ELM.Model.Stage stage, List<ELM.Model.StripFixture> fixtures)
    {
      m_stage = stage;
      // The caller's list is kept by reference, not copied.
      m_fixtures = fixtures;
    }

    #region FixtureCommand
    public IEnumerable<StripFixture> OriginalFixtures => new List<StripFixture>();
    public IEnumerable<StripFixture> ModifiedFixtures
    {
      get
      {
        return m_fixtures;
      }
    }
    #endregion FixtureCommand

    #region Command
    public bool execute()
    {
      // No fixtures lock is taken here.
      m_stage.addFixtures(m_fixtures, false);
      return m_fixtures.Count > 0;
    }
    public void undo()
    {
      m_stage.deleteFixtures(m_fixtures);
    }
    public void redo()
    {
      execute();
    }
    public string Name { get { return "Fix.Cmd.AddRaw"; } }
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
