/*
 * Two undoable stage commands that add or delete a fixed list of strip fixtures. Each undoes by
 * applying the opposite stage operation over the same list and redoes by running execute again.
 * Neither merges with other commands, so each becomes its own undo entry.
 */
using System.Collections.Generic;
using TalmeZa.Model;

namespace TalmeZa.Command.Stage
{
    public class AddFixturesRawCommand : Command
    {
        Model.Stage m_stage;
        List<StripFixture> m_fixtures;

        public AddFixturesRawCommand(Model.Stage stage, List<StripFixture> fixtures)
        {
            m_stage = stage;
            m_fixtures = fixtures;
        }
        public bool execute()
        {
            foreach (StripFixture fixture in m_fixtures)
                m_stage.addFixture(fixture);
            // Success only for a non-empty list, so an empty add leaves no undo entry and does not
            // clear redo history.
            return m_fixtures.Count > 0;
        }
        public void undo()
        {
            foreach (StripFixture fixture in m_fixtures)
                m_stage.deleteFixture(fixture);
        }
        public void redo()
        {
            execute();
        }

        public string Name { get { return "Add strips raw"; } }

        public bool canMerge(Command other) { return false; }
        public void merge(Command other) { }
    }
    public class DeleteFixturesCommand : Command
    {
        Model.Stage m_stage;
        List<StripFixture> m_fixtures;

        public DeleteFixturesCommand(Model.Stage stage, List<StripFixture> fixtures)
        {
            m_stage = stage;
            m_fixtures = fixtures;
        }
        public bool execute()
        {
            foreach (StripFixture fixture in m_fixtures)
                m_stage.deleteFixture(fixture);
            // Always reports success, so even an empty list leaves an undo entry and clears the
            // redo history.
            return true;
        }
        public void undo()
        {
            foreach (StripFixture fixture in m_fixtures)
                m_stage.addFixture(fixture);
        }
        public void redo()
        {
            execute();
        }

        public string Name { get { return "Delete strips"; } }

        public bool canMerge(Command other) { return false; }
        public void merge(Command other) { }
    }
}
