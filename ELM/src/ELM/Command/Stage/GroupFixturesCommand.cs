/*
 * Groups a list of strip fixtures on a stage into one composite fixture, as an undoable command.
 * execute asks the stage to build the composite and keeps it. undo puts the original fixtures back
 * and deletes the composite, and redo reverses that. Redo reuses the same composite object instead
 * of building a new one.
 */
using ELM.Model;
using System.Collections.Generic;


namespace ELM.Command.Stage
{
	public class GroupFixturesCommand : FixtureCommand
	{
		private Model.Stage m_stage;

		private List<StripFixture> m_fixtures;
		private StripFixtureComposite m_composite;

		public GroupFixturesCommand(Model.Stage stage, List<StripFixture> fixtures)
		{
			m_stage = stage;
			m_fixtures = fixtures;
		}

		public IEnumerable<StripFixture> OriginalFixtures
		{
			get { return m_fixtures; }
		}

		public IEnumerable<StripFixture> ModifiedFixtures
		{
			// Before a successful execute, m_composite is null, so this array holds a single null.
			get { return new StripFixture[] {m_composite}; }
		}

		public bool execute()
		{
			// An empty list creates no composite and returns false.
			if (m_fixtures.Count > 0)
			{
				m_composite = m_stage.groupFixtures(m_fixtures);

				return true;
			}

			return false;
		}

		/// <summary>
		/// undo and redo depend on the m_composite that a successful execute stored.
		/// </summary>
		public void undo()
		{
			// add the fixtures back to the stage
			m_stage.addFixtures(m_fixtures, false);

			// remove the composite fixtures from the stage
			m_stage.deleteFixtures(new StripFixture[]{m_composite});
		}


		public void redo()
		{
			// remove the fixtures from the stage
			m_stage.deleteFixtures(m_fixtures);

			// add back the composite fixture
			m_stage.addFixtures(new StripFixture[]{m_composite}, false);
		}

		public string Name { get { return awe.jlw(677131); } }
		public StripFixtureComposite Composite { get { return m_composite; } }

		public List<StripFixture> Fixtures { get { return m_fixtures; } }

		/// <summary>
		/// Grouping commands never merge.
		/// </summary>
		public bool canMerge(Command other)
		{
			return false;
		}

		public void merge(Command other)
		{
		}
	}
}
