/*
 * Groups strip fixtures on a stage into one composite and lets the grouping be undone and redone.
 * execute asks the stage to build the composite and keeps it. undo adds the original fixtures back
 * and deletes the composite, and redo does the reverse with the same objects. It never merges with
 * another command.
 */
using TalmeZa.Model;
using System.Collections.Generic;

namespace TalmeZa.Command.Stage
{
	public class GroupFixturesCommand : Command
	{
		public GroupFixturesCommand(Model.Stage stage, List<StripFixture> fixtures)
		{
			m_stage = stage;
			m_fixtures = fixtures;
		}

		public bool execute()
		{
			// With an empty list, execute returns false and m_composite stays null.
			if (m_fixtures.Count > 0)
			{
				m_composite = m_stage.groupFixtures(m_fixtures);
				return true;
			}
			return false;
		}

		public void undo()
		{
			foreach (StripFixture fixture in m_fixtures)
			{
				m_stage.addFixture(fixture);
			}
			m_stage.deleteFixture(m_composite);
		}

		public void redo()
		{
			foreach (StripFixture fixture in m_fixtures)
			{
				m_stage.deleteFixture(fixture);
			}
			m_stage.addFixture(m_composite);
		}

		public string Name
		{
			get { return "Group strips"; }
		}

		public StripFixtureComposite Composite
		{
			get { return m_composite; }
		}

		public List<StripFixture> Fixtures
		{
			get { return m_fixtures; }
		}

		public bool canMerge(Command other)
		{
			return false;
		}

		public void merge(Command other)
		{
		}

		private Model.Stage m_stage;
		private List<StripFixture> m_fixtures;
		private StripFixtureComposite m_composite;
	}
}
