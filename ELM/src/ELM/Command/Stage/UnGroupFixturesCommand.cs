/*
 * Undoable command that splits fixture composites on a stage into their member fixtures. execute
 * asks the stage to ungroup each composite and collects every fixture returned. undo deletes those
 * fixtures and re-adds the composites; redo adds the fixtures back and deletes the composites.
 * OriginalFixtures are the composites and ModifiedFixtures the ungrouped result.
 */
using ELM.Model;

namespace ELM.Command.Stage
{
	public class UnGroupFixturesCommand : FixtureCommand
	{

		//	Input: Fixture composites for quick redo
		private List<StripFixtureComposite> m_composites = new();
		//	Input: stage to delete/recreate fixtures
		private Model.Stage m_stage;
		//	Output: un-grouped fixtures
		private List<StripFixture> m_fixtures = new();

		public UnGroupFixturesCommand (Model.Stage stage, List<StripFixtureComposite> composites)
		{
			m_stage = stage;
			// Keeps the caller's list itself rather than a copy, so later changes the caller makes
			// to that list show up here.
			m_composites = composites;
		}

		// Interface
		public IEnumerable<StripFixture> OriginalFixtures
		{
			get
			{
				return m_composites;
			}
		}

		// Interface
		public IEnumerable<StripFixture> ModifiedFixtures
		{
			get
			{
				return m_fixtures;
			}
		}

		// Interface
		public bool execute ()
		{
			// Reset first so a repeated execute does not append to an earlier result; with no
			// composites it returns false and leaves the list empty.
			m_fixtures = new();
			if (m_composites.Count > 0)
			{
				foreach (StripFixtureComposite t in m_composites)
				{
					m_fixtures.AddRange(m_stage.ungroupFixtures(t));
				}
				return true;
			}
			return false;
		}

		// Interface
		public void undo ()
		{
			// Removes the ungrouped fixtures before the composites return; redo does the same two
			// steps in the reverse order.
			m_stage.deleteFixtures(m_fixtures);
			m_stage.addFixtures(m_composites, false);
		}

		// Interface
		public void redo ()
		{
			m_stage.addFixtures(m_fixtures, false);
			m_stage.deleteFixtures(m_composites);
		}

		//	Interface
		public string Name
		{
			get
			{
				return "GROUP_UNGROUP";
			}
		}

		public List<StripFixture> Fixtures
		{
			get
			{
				return m_fixtures;
			}
		}

		// Interface
		public bool canMerge (Command other)
		{
			return false;
		}

		// Interface
		public void merge (Command other)
		{
		}
	}
}
