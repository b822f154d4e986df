/*
 * Removes a given list of fixtures from the stage under the fixtures lock and puts the same
 * objects back on undo; redo repeats execute.
 */
using ELM.Model;
using System.Collections.Generic;

namespace ELM.Command.Stage
{
  public class DeleteFixturesCommand : FixtureCommand, Command
  {
    private ELM.Model.Stage m_stage;
    private List<ELM.Model.StripFixture> m_fixtures;

    public DeleteFixturesCommand(ELM.Model.Stage stage, List<ELM.Model.StripFixture> fixtures)
    {
      m_stage = stage;
      // Held by reference, so changes to the caller's list also change what undo and redo act on.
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
      lock (m_stage.FixturesLock)
      {
        m_stage.deleteFixtures(m_fixtures);
      }
      // Reports success however many fixtures were removed.
      return true;
    }
    public void undo()
    {
      lock (m_stage.FixturesLock)
      {
        m_stage.addFixtures(m_fixtures, false);
      }
    }
    public void redo()
    {
      execute();
    }
    public string Name => "Fix.Cmd.Delete";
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
