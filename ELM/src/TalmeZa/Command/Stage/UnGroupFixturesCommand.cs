/*
 * Breaks stage composites back into their strip fixtures, with undo and redo. execute gathers into
 * one list every fixture the stage returns while ungrouping each composite. undo deletes those
 * fixtures and re-adds the composites, and redo adds the fixtures and deletes the composites.
 * Merging is never allowed.
 */
using TalmeZa.Model;
using TalmeZa.ViewModel.Stage;
using TalmeZa.ViewModel.Stage.Control;
using System.Collections.Generic;

namespace TalmeZa.Command.Stage
{
	public class UnGroupFixturesCommand : Command
	{
		public UnGroupFixturesCommand(Model.Stage stage, List<StripFixtureComposite> composites)
		{
			m_stage = stage;
			m_composites = composites;
		}

		public bool execute()
		{
			// The list is rebuilt on each execute, so a second call replaces the first run's
			// fixtures instead of adding to them.
			m_fixtures = new List<StripFixture>();

			// With no composites, execute returns false and leaves the fixture list empty.
			if (m_composites.Count > 0)
			{
				foreach (var composite in m_composites)
				{
					m_fixtures.AddRange(m_stage.ungroupFixtures(composite));
				}
				
				return true;
			}
			return false;
		}

		public void undo()
		{
			foreach (StripFixture fixture in m_fixtures)
			{
				m_stage.deleteFixture(fixture);
			}
			foreach (var composite in m_composites)
			{
				m_stage.addFixture(composite);
			}
		}

		public void redo()
		{
			foreach (StripFixture fixture in m_fixtures)
			{
				m_stage.addFixture(fixture);
			}
			foreach (var composite in m_composites) 
			{
				m_stage.deleteFixture(composite);
			}
		}

		public string Name
		{
			get { return "UnGroup strips"; }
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
		private List<StripFixtureComposite> m_composites = new List<StripFixtureComposite>();
		private List<StripFixture> m_fixtures = new List<StripFixture>();		
	}
}
